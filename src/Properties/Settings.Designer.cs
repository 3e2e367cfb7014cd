//------------------------------------------------------------------------------
// Settings class for Settings.settings: one user-scoped string a setting, with no default,
// so each reads null until it is saved.
//------------------------------------------------------------------------------

namespace VDAValidationTool.Properties {


    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string LastDLLAccess {
            get {
                return ((string)(this["LastDLLAccess"]));
            }
            set {
                this["LastDLLAccess"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string RP1210VendorEntry {
            get {
                return ((string)(this["RP1210VendorEntry"]));
            }
            set {
                this["RP1210VendorEntry"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string RP1210DeviceEntry {
            get {
                return ((string)(this["RP1210DeviceEntry"]));
            }
            set {
                this["RP1210DeviceEntry"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string RP1201ProtocolEntry {
            get {
                return ((string)(this["RP1201ProtocolEntry"]));
            }
            set {
                this["RP1201ProtocolEntry"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string RP1210ChannelEntry {
            get {
                return ((string)(this["RP1210ChannelEntry"]));
            }
            set {
                this["RP1210ChannelEntry"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string RP1210BaudEntry {
            get {
                return ((string)(this["RP1210BaudEntry"]));
            }
            set {
                this["RP1210BaudEntry"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string UpdateCheckUrl {
            get {
                return ((string)(this["UpdateCheckUrl"]));
            }
            set {
                this["UpdateCheckUrl"] = value;
            }
        }
    }
}
