using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;


namespace VDAValidationTool.RP1210
{
    /// <summary>
    /// This class parses a vendor's RP1210 ini file and reads the vendor,
    /// device and protocol information from it.
    /// </summary>
    public class RP1210VendorIniFile : WindowsSystemIniFile
    {
        /// <summary>
        /// vendor is the ini file name handed to the base class.
        /// </summary>
        public RP1210VendorIniFile(string vendor) : base(vendor)
        {
        }

        /// <summary>
        /// Entries are not trimmed, and an empty value yields one empty entry.
        /// </summary>
        public string[] DeviceList
        {
            get
            {
                //split the parts by comma
                Regex regEx = new Regex(",");
                string tmpStr = Read("VendorInformation", "Devices");
                return regEx.Split(tmpStr);
            }
        }


        /// <summary>
        /// int.Parse allows surrounding whitespace but throws on an empty or non-numeric entry.
        /// Nothing catches that here, so it reaches the callers.
        /// </summary>
        public int[] ProtocolIDList
        {
            get
            {
                //split the parts by comma
                Regex regEx = new Regex(",");
                string tmpStr = Read("VendorInformation", "Protocols");
                return (Array.ConvertAll(regEx.Split(tmpStr), int.Parse));
            }
        }

        public string VendorName
        {
            get
            {
                return Read("VendorInformation", "Name");
            }
        }

        //Get supported protocol Id for the device.
        //Will return empty list if the device does not have any supported protocols
        public int[] SupportedProtocolIDList(int deviceID)
        {
            List<int> list = new List<int>();

            foreach (int i in this.ProtocolIDList)
            {
                if (this.DeviceIDListForProtocol(i).Contains(deviceID))
                {
                    list.Add(i);
                }
            }

            return list.ToArray();
        }

        // Get supported protocol strings for the device.
        // Will return empty list if the device does not have any supported protocols
        public string[] SupportedProtocolStrings(int deviceID)
        {
            List<string> list = new List<string>();

            foreach (int i in this.ProtocolIDList)
            {
                if (this.DeviceIDListForProtocol(i).Contains(deviceID))
                {
                    list.Add(this.ProtocolString(i));
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// For example, protocolID 3 reads section "ProtocolInformation3".
        /// </summary>
        public string ProtocolString(int protocolID)
        {
            string section = "ProtocolInformation" + protocolID;

            return Read(section, "ProtocolString");
        }

        // Look up the correct protocol Id given the protocol string and the device connected
        // -1 is returned if there is no protocol id found that is supported by the device
        // with the given protocol string.
        public int ProtocolID(string protocolString, int deviceID)
        {
            Regex regEx = new Regex(":");
            string[] protocol = regEx.Split(protocolString);

            foreach (int i in this.ProtocolIDList)
            {
                List<int> protocols = new List<int>(this.DeviceIDListForProtocol(i));

                if (protocols.Contains(deviceID))
                {
                    foreach (string p in protocol)
                    {
                        if (this.ProtocolString(i) == p)
                        {
                            return i;
                        }
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// One unparsable entry or a missing value discards the whole list and yields an empty
        /// array.
        /// </summary>
        public int[] DeviceIDListForProtocol(int protocolID)
        {
            string section = "ProtocolInformation" + protocolID;

            //split the parts by comma
            Regex regEx = new Regex(",");

            try
            {
                return (Array.ConvertAll(regEx.Split(Read(section, "Devices")), int.Parse));
            }
            catch (Exception)
            {
                return new int[0];
            }
        }

        public string DeviceDescription(string device)
        {
            string section = "DeviceInformation" + device;

            return Read(section, "DeviceDescription");
        }

        /// <summary>
        /// Defaults to 1. Only the exact names "CAN", "J1939" and "ISO15765" consult the ini, and a
        /// non-numeric value there makes Convert.ToInt32 throw.
        /// </summary>
        public int NumberOfChannels(int deviceID, string protocol)
        {
            string section = "DeviceInformation" + deviceID;
            int returnVal = 1;

            if (protocol == "CAN")
            {
                string tmpStr = this.Read(section, "MultiCANChannels");
                if (tmpStr != "")
                    returnVal = Convert.ToInt32(tmpStr);
            }
            else if (protocol == "J1939")
            {
                string tmpStr = this.Read(section, "MultiJ1939Channels");
                if (tmpStr != "")
                    returnVal = Convert.ToInt32(tmpStr);
            }
            else if (protocol == "ISO15765")
            {
                string tmpStr = this.Read(section, "MultiISO15765Channels");
                if (tmpStr != "")
                    returnVal = Convert.ToInt32(tmpStr);
            }
            return returnVal;
        }

        /// <summary>
        /// Speeds are returned as raw strings, neither parsed nor trimmed.
        /// </summary>
        public string[] BaudList(int protocolID)
        {
            string section = "ProtocolInformation" + protocolID;

            //split the parts by comma
            Regex regEx = new Regex(",");

            return regEx.Split(Read(section, "ProtocolSpeed"));
        }

    }
}
