/*
 * Wraps the Win32 private-profile functions to read, write and delete keys in an INI file whose
 * path is set at construction and can be changed through FilePath. Entries can also be packed into
 * single "[section]key=value" strings and unpacked again, so several writes can be passed around
 * as one string array. WindowsSystemIniFile targets an INI file in the directory above the system
 * folder. When the process lacks administrator rights, it hands writes to an external IniWrite.exe
 * started with elevation, passing the path and packed entries as quoted command-line arguments.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Security.Principal;


namespace VDAValidationTool
{
    public class IniFile
    {
        /// <summary>
        /// Every read and write through the instance uses this path; only the four-argument Write
        /// can target another file.
        /// </summary>
        private string filePath;
        private string _error;

        #region Kernal32.dll DllImport Methods
        [DllImport("kernel32")]
        private static extern int WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileInt(string section, string key, int def, string filePath);
        #endregion

        #region Public Class Methods
        /// <summary>
        /// A missing file only sets Error; the instance stays usable, and a later Write can create
        /// the file through the profile API.
        /// </summary>
        public IniFile(string filePath)
        {
            this.filePath = filePath;
            if (!File.Exists(filePath))
            {
                Error = "File does not exist: " + filePath;
                return;
            }
            Error = "";
        }

        public void DeleteKey(string section, string key)
        {
            // Passing null as the value makes the profile API remove the key from the section.
            IniFile.WritePrivateProfileString(section, key, null, this.filePath);
        }

        public void Write(string section, string key, string value)
        {
            this.Write(section, key, value, this.filePath);
        }

        public void Write(string section, string key, string value, string filePath)
        {
            IniFile.WritePrivateProfileString(section, key, value, filePath);
        }

        public string PackSectionKeyValueEntry(string section, string key, string value)
        {
            // Example: ("Mail", "MAPI", "1") gives "[Mail]MAPI=1", which
            // UnPackSectionKeyValueEntry splits back into its three parts.
            return "[" + section + "]" + key + "=" + value;
        }

        public string[] UnPackSectionKeyValueEntry(string entry)
        {
            //[section]key=value
            Regex reg = new Regex(@"\[(?<section>.+)\](?<key>.+)=(?<value>.+)");
            // All three groups are greedy, so "[s]k=a=b" splits into section "s", key "k=a" and
            // value "b".
            Match match = reg.Match(entry);
            if (match.Groups.Count == 4)
            {
                return new string[] { match.Groups["section"].Value, match.Groups["key"].Value, match.Groups["value"].Value };
            }
            else
            {
                return new string[] { "", "", "" };
            }
        }

        public void Write(string[] sectionKeyValues)
        {
            foreach (string entry in sectionKeyValues)
            {
                string[] sskv = UnPackSectionKeyValueEntry(entry);
                // Each entry becomes its own profile call, in array order.
                this.Write(sskv[0], sskv[1], sskv[2]);
            }
        }

        public string Read(string section, string key)
        {
            // Values longer than the 255-character buffer come back truncated, and a missing key
            // yields the empty default.
            StringBuilder temp = new StringBuilder(255);
            IniFile.GetPrivateProfileString(section, key, "", temp, 255, this.filePath);
            return temp.ToString();
        }

        /// <summary>
        /// A call with only section and key binds to the string overload, so this one is reached
        /// only when def is passed; a missing key returns def.
        /// </summary>
        public int Read(string section, string key, int def = 0)
        {
            return IniFile.GetPrivateProfileInt(section, key, def, this.filePath);
        }
        #endregion

        #region Public Class Properties
        public string FilePath
        {
            get
            {
                return filePath;
            }

            set
            {
                filePath = value;
            }
        }

        public string Error
        {
            get { return _error; }
            set { _error = value; }
        }

        public Boolean IsError
        {
            get
            {
                // Error is "" only when the constructor found the file, unless it is set again
                // later.
                return Error != "";
            }
        }
        #endregion
    }

    public class WindowsSystemIniFile : IniFile
    {
        /// <summary>
        /// The file sits in the parent of the system folder and is named name plus ".ini".
        /// </summary>
        public WindowsSystemIniFile(string name)
            : base(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.System)) + "\\" + name + ".ini")
        {
        }


        public static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);

        }

        /// <summary>
        /// Quotes one argument so the Windows command-line parser returns it unchanged: backslashes
        /// before a quote are doubled and the quote escaped, other backslashes stay as they are,
        /// and trailing backslashes are doubled before the closing quote. Example: a\"b becomes
        /// "a\\\"b", C:\dir\ becomes "C:\dir\\", and null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                }
                else if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                    backslashes = 0;
                }
                else
                {
                    sb.Append('\\', backslashes);
                    sb.Append(c);
                    backslashes = 0;
                }
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// The new modifier hides the base method, so calls through an IniFile reference skip this
        /// check. Without administrator rights, IniWrite.exe is started with the runas verb, which
        /// asks for elevation; Process.Start does not wait for it, so the value may not be written
        /// yet when this returns.
        /// </summary>
        public new void Write(string section, string key, string value)
        {
            if (IsAdministrator())
            {
                base.Write(section, key, value);
            }
            else
            {
                ProcessStartInfo si = new ProcessStartInfo("IniWrite.exe", QuoteArgument(this.FilePath) + " " + QuoteArgument(PackSectionKeyValueEntry(section, key, value)));
                si.Verb = "runas";
                Process.Start(si);
            }
        }

        public new void Write(string[] sectionKeyValues)
        {
            if (IsAdministrator())
            {
                base.Write(sectionKeyValues);
            }
            else
            {
                // Each packed entry becomes its own quoted argument after the file path, separated
                // by single spaces.
                string arguments = string.Empty;
                foreach (string s in sectionKeyValues)
                {
                    if (!String.IsNullOrEmpty(arguments))
                        arguments += " ";
                    arguments += QuoteArgument(s);
                }

                ProcessStartInfo si = new ProcessStartInfo("IniWrite.exe", QuoteArgument(this.FilePath) + " " + arguments);
                si.Verb = "runas";
                Process.Start(si);
            }
        }
    }
}
