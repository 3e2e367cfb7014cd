using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;


namespace VDAValidationTool.RP1210
{
    /// <summary>
    /// This class parses the rp121032.ini file and reads the list of
    /// installed RP1210 vendor implementations from it.
    /// </summary>
    public class RP1210IniFile : WindowsSystemIniFile
    {
        private List<string> _vendorList = new List<string>();
        private bool _needsToBeFixed = false;

        /// <summary>
        /// Reads the comma list of installed vendors from the "rp121032" system ini file.
        /// </summary>
        public RP1210IniFile() : base("rp121032")
        {
            string tmpStr = Read("RP1210Support", "APIImplementations");

            // An empty value leaves the list empty and NeedsToBeFixed false.
            if (tmpStr != "")
            {
                //split the parts by comma
                Regex regEx = new Regex(",");
                string[] parts = regEx.Split(tmpStr);

                _vendorList.Clear();
                foreach (string s in parts)
                {
                    //At times there are spaces or empty entries in the ini vendor string.
                    //They are removed here and the list is flagged so the
                    //correctly formed string can be saved
                    string sTrim = s.Replace(" ", string.Empty);
                    if (sTrim != s)
                    {
                        _needsToBeFixed = true;
                    }

                    if (!string.IsNullOrEmpty(sTrim))
                    {
                        _vendorList.Add(sTrim);
                    }
                    else
                    {
                        _needsToBeFixed = true;
                    }
                }
            }
        }

        public String[] VendorList
        {
            get
            {
                return _vendorList.ToArray();
            }
        }

        public bool NeedsToBeFixed
        {
            get
            {
                return _needsToBeFixed;
            }
        }

        /// <summary>
        /// Deletes the key and then writes the cleaned list joined by commas with no spaces.
        /// NeedsToBeFixed is left unchanged.
        /// </summary>
        public void SaveVendorList()
        {
            DeleteKey("RP1210Support", "APIImplementations");
            Write("RP1210Support", "APIImplementations", String.Join(",", _vendorList));
        }

    }
}
