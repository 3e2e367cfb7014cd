/*
 * Gathers host details as display strings. OS name and architecture, processor name and installed
 * RAM come from WMI queries; the Java version comes from running "java -version" in a hidden
 * console; installed .NET Framework versions come from walking the NDP registry keys. The methods
 * are static and independent, and GetDotNetInfo forwards to GetDotNetVersionFromRegistry, which
 * appends the 4.5-and-later release check at the end.
 */
using System;
using System.Linq;
using System.Management;
using System.Diagnostics;
using Microsoft.Win32;

namespace VDAValidationTool
{
    public class SystemInformation
    {
        /// <summary>
        /// Gets information about the Operating System
        /// </summary>
        /// <returns>Operating System and Architecture</returns>
        public static string GetSystemInfo_OS()
        {
            // Text from every returned instance is concatenated without a separator; each instance
            // adds its caption, a space and its architecture.
            string value = "";
            ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");

            foreach (ManagementObject managementObject in mos.Get())
            {
                value += managementObject.Properties["Caption"].Value.ToString() + " " + managementObject.Properties["OSArchitecture"].Value.ToString();
            }
            return value;
        }

        /// <summary>
        /// Gets information about the Processor
        /// </summary>
        /// <returns>Processor as a string</returns>
        public static string GetSystemInfo_Processor()
        {
            string value = "";
            ManagementObjectSearcher mos = new ManagementObjectSearcher("select * from Win32_Processor");

            foreach (ManagementObject managementObject in mos.Get())
            {
                // With more than one processor instance, the names are joined with no separator.
                value += managementObject["Name"].ToString();
            }
            return value;
        }

        /// <summary>
        /// Gets total physical memory size
        /// </summary>
        /// <returns>Total physical ram in gigabytes as string</returns>
        public static string GetSystemInfo_Memory()
        {
            string value = "";
            ManagementObjectSearcher Search = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory");
            ulong ram = 0;
            foreach (ManagementObject memoryModule in Search.Get())
            {
                // Capacities are summed in bytes across modules; two modules of 8589934592 bytes
                // give 17179869184 bytes, shown as "16.00 GB".
                ram += Convert.ToUInt64(memoryModule.Properties["Capacity"].Value);
            }
            value += ((ram / 1024.0) / 1024 / 1024).ToString("0.00") + " GB";
            return value;
        }

        /// <summary>
        /// Get installed .Net version from registry
        /// </summary>
        /// <returns>String using installed .NET versions</returns>
        public static string GetDotNetInfo()
        {
            return SystemInformation.GetDotNetVersionFromRegistry();
        }

        /// <summary>
        /// Get installed Java Runtime Environment Info
        /// </summary>
        public static string GetJavaInfo()
        {
            string acquiredCommand = string.Empty;

            // Runs java -version through cmd /C without a window. That command writes its version
            // text to standard error, so standard error is read whenever standard output comes
            // back empty.
            ProcessStartInfo processInfo = new ProcessStartInfo("cmd", string.Format("/C \"{0}\"", "java -version"))
            {
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };

            using (Process process = new Process())
            {
                process.StartInfo = processInfo;
                process.Start();
                // Output is read to the end before WaitForExit, so the method waits for the child
                // to close the stream before waiting on the process.
                acquiredCommand = process.StandardOutput.ReadToEnd();
                if (acquiredCommand == "")
                {
                    acquiredCommand = process.StandardError.ReadToEnd();
                }
                process.WaitForExit();
            }
            return "Java Runtime\n" + acquiredCommand;
        }

        /// <summary>
        /// Get installed .NET Framework Info
        /// </summary>
        public static string GetDotNetVersionFromRegistry()
        {
            string result = string.Empty;
            using (RegistryKey baseKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, ""))
            using (RegistryKey ndpKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
            {
                // Only subkeys whose names start with "v" are read. A key with a direct Version is
                // listed with no service pack when it has no Install value, or with "SP" and its
                // number when Install is 1 and SP is set.
                foreach(string versionKeyName in ndpKey.GetSubKeyNames())
                {
                    if (versionKeyName.StartsWith("v"))
                    using (RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName))
                    {
                        string version = (string)versionKey.GetValue("Version", "");
                        string servicePack = versionKey.GetValue("SP", "").ToString();
                        string install = versionKey.GetValue("Install", "").ToString();
                        if (install == "") 
                            result += "\n  " + versionKeyName + "  " + version;
                        else if (servicePack != "" && install == "1")
                            result += "\n" + "  " + versionKeyName + "  " + version + "  SP" + servicePack;


                        // Keys without a direct Version are listed per child key. A child with no
                        // Install value lists the parent name; Install 1 lists the child name and
                        // version, adding the service pack when one is set.
                        if (version == "")
                        {
                            foreach (string subKeyName in versionKey.GetSubKeyNames())
                            using (RegistryKey subKey = versionKey.OpenSubKey(subKeyName))
                            {
                                // servicePack keeps the parent's value when a child has no
                                // Version.
                                version = (string)subKey.GetValue("Version", "");
                                if (version != "")
                                    servicePack = subKey.GetValue("SP", "").ToString();
                                install = subKey.GetValue("Install", "").ToString();
                                if (install == "") //no install info, must be later.
                                    result += "\n" + "  " + versionKeyName + "  " + version;
                                else if (servicePack != "" && install == "1")
                                    result += "\n" + "    " + subKeyName + "  " + version + "  SP" + servicePack;
                                else if (install == "1")
                                    result += "\n" + "    " + subKeyName + "  " + version;
                            }
                        }
                    }
                }
            }

            result += Get45or451FromRegistry();
            return result;
        }

        public static string Get45or451FromRegistry()
        {
            string result = string.Empty;

            // Reads Release from the 32-bit view of v4\Full; a missing key or value leaves the
            // result empty. The value is cast to int, so it must be stored as a DWORD.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey ndpKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
            {
                if (ndpKey != null && ndpKey.GetValue("Release") != null)
                {
                    result += "\n  " + "Version: "+ CheckFor45DotVersion((int)ndpKey.GetValue("Release"));
                }
            }
            return result;
        }

        // Checking the version using >= enables forward compatibility.
        public static string CheckFor45DotVersion(int releaseKey)
        {
            // Thresholds are checked from highest to lowest, so the first match is the newest
            // range. For example, 379893 returns "4.5.2 or later", 378675 returns "4.5.1 or
            // later", and anything below 378389 reaches the final message.
            if (releaseKey >= 393295)
            {
                return ("4.6 or later");
            }
            if ((releaseKey >= 379893))
            {
                return ("4.5.2 or later");
            }
            if ((releaseKey >= 378675))
            {
                return ("4.5.1 or later");
            }
            if ((releaseKey >= 378389))
            {
                return ("4.5 or later");

            }
            // This code should never execute. A non-null release key should mean
            // that 4.5 or later is installed.
            return "No 4.5 or later version detected";
        }
    }
}
