using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace J2534
{
    /// <summary>
    /// One pass-thru interface registered under PassThruSupport.04.04.
    /// </summary>
    class J2534Dll
    {
        /// <summary>
        /// The interface's registry key name.
        /// </summary>
        public string Name;

        /// <summary>
        /// The interface's own Name value, or the key name where it has none.
        /// </summary>
        public string LongName;

        public string Vendor;

        /// <summary>
        /// Full path of the pass-thru DLL.
        /// </summary>
        public string FunctionLibrary;

        public List<ProtocolId> SupportedProtocols = new List<ProtocolId>();
    }

    /// <summary>
    /// The pass-thru interfaces that the registry lists, read once.
    /// </summary>
    static class J2534InstalledDlls
    {
        private static List<J2534Dll> _dllList;

        private static readonly string[] PassThruSupportKeys = {
            @"SOFTWARE\PassThruSupport.04.04",
            @"SOFTWARE\Wow6432Node\PassThruSupport.04.04" };

        public static List<J2534Dll> DllList
        {
            get
            {
                if (_dllList == null)
                    _dllList = ReadDllList();
                return _dllList;
            }
        }

        /// <summary>
        /// The interface whose key name or long name is name, or null.
        /// </summary>
        public static J2534Dll FindByName(string name)
        {
            return DllList.Find(dll => dll.Name == name || dll.LongName == name);
        }

        /// <summary>
        /// Both keys may show the same interfaces to a 32-bit program, so each key name is listed
        /// once. A protocol counts as supported where its value is 1.
        /// </summary>
        private static List<J2534Dll> ReadDllList()
        {
            List<J2534Dll> dlls = new List<J2534Dll>();
            foreach (string keyName in PassThruSupportKeys)
            {
                using (RegistryKey passThruSupport = Registry.LocalMachine.OpenSubKey(keyName))
                {
                    if (passThruSupport == null)
                        continue;

                    foreach (string interfaceName in passThruSupport.GetSubKeyNames())
                    {
                        using (RegistryKey key = passThruSupport.OpenSubKey(interfaceName))
                        {
                            string library = Convert.ToString(key.GetValue("FunctionLibrary", ""));
                            if (library == "" || dlls.Exists(dll => dll.Name == interfaceName))
                                continue;

                            J2534Dll found = new J2534Dll();
                            found.Name = interfaceName;
                            found.LongName = Convert.ToString(key.GetValue("Name", interfaceName));
                            found.Vendor = Convert.ToString(key.GetValue("Vendor", ""));
                            found.FunctionLibrary = library;
                            foreach (ProtocolId protocol in Enum.GetValues(typeof(ProtocolId)))
                            {
                                if (Convert.ToString(key.GetValue(protocol.ToString(), "0")) == "1")
                                    found.SupportedProtocols.Add(protocol);
                            }
                            dlls.Add(found);
                        }
                    }
                }
            }
            return dlls;
        }
    }
}
