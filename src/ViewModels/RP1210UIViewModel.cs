/*
 * Drives five linked RP1210 selections: vendor, device, protocol, channel and baud rate. Data
 * comes from the RP1210 ini file and each vendor's own file. Assigning an entry stores the ID
 * parsed from it and calls the Init method for the next level, which rebuilds that list and
 * assigns its first item. Every level below vendor opens the vendor file by VendorEntryID. On
 * error it reports to the shared RP1210StatusViewModel, keeps the old list and sets the entry to
 * "". InitUI and SaveSettings copy the five entries from and to application settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Forms;
using VDAValidationTool.RP1210;
using J2534;

namespace VDAValidationTool.ViewModels
{
    public class RP1210UIViewModel : INotifyPropertyChanged
    {
        #region Constructor
        /// <summary>
        /// Does no work, so the lists stay empty until InitUI runs.
        /// </summary>
        public RP1210UIViewModel() { }

        ~RP1210UIViewModel() { }

        public void InitUI()
        {
            try
            {
                // Each assignment rebuilds every level beneath it, so the saved values must be
                // applied top-down: vendor, then device, protocol, channel, baud. A saved text
                // missing from the rebuilt list is stored anyway, because no setter checks
                // membership. An exception skips the remaining restores and leaves the defaults
                // chosen by the cascade.
                InitVendorEntries();
                VendorEntry = Properties.Settings.Default.RP1210VendorEntry;
                DeviceEntry = Properties.Settings.Default.RP1210DeviceEntry;
                ProtocolEntry = Properties.Settings.Default.RP1201ProtocolEntry;
                ChannelEntry = Properties.Settings.Default.RP1210ChannelEntry;
                BaudEntry = Properties.Settings.Default.RP1210BaudEntry;
            }
            catch (Exception) { }
        }

        public void SaveSettings()
        {
            // Only copies the values into the in-memory settings object. Writing them to disk
            // requires Properties.Settings.Default.Save.
            Properties.Settings.Default.RP1210VendorEntry = VendorEntry;
            Properties.Settings.Default.RP1210DeviceEntry = DeviceEntry;
            Properties.Settings.Default.RP1201ProtocolEntry = ProtocolEntry;
            Properties.Settings.Default.RP1210ChannelEntry = ChannelEntry;
            Properties.Settings.Default.RP1210BaudEntry = BaudEntry;
        }
        #endregion Constructor

        #region Members
        private CollectionView _vendorEntries;
        private string _vendorEntry;
        private string _vendorEntryID;
        private CollectionView _deviceEntries;
        private string _deviceEntry;
        private int _deviceEntryID;
        private CollectionView _protocolEntries;
        private string _protocolEntry;
        private int _protocolEntryID;
        private string _protocolEntryString;
        private CollectionView _channelEntries;
        private string _channelEntry;
        private int _channelEntryID;
        private CollectionView _baudEntries;
        private string _baudEntry;
        /// <summary>
        /// Filled only by InitConnectedFensaVios, and _connectedDeviceEntry holds its selection or
        /// "".
        /// </summary>
        private CollectionView _connectedDevices;
        private string _connectedDeviceEntry;
        /// <summary>
        /// Collapsed until InitConnectedFensaVios finds more than one attached unit.
        /// </summary>
        private Visibility _connectedDevicesVisibility = Visibility.Collapsed;
        #endregion Members

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        public static RP1210UIViewModel GetViewModel()
        {
            return System.Windows.Application.Current.Resources["RP1210UIViewModel"] as RP1210UIViewModel;
        }
        /// <summary>
        /// Every setter here except Rows-style defaults passes alwaysUpdate true, so an identical
        /// reselection or rebuilt list still notifies the view.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, bool alwaysUpdate = false, [CallerMemberName]string propertyName = null)
        {
            if (Equals(storage, value) && !alwaysUpdate)
            {
                return false;
            }

            storage = value;
            OnPropertyChanged(propertyName);

            return true;
        }
        private void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            var propertyChanged = PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion Events

        #region Properties
        public CollectionView ConnectedDevices
        {
            get { return _connectedDevices; }
            set { SetProperty(ref _connectedDevices, value, true); }
        }
        public Visibility ConnectedDevicesVisibility
        {
            get { return _connectedDevicesVisibility; }
            set { SetProperty(ref _connectedDevicesVisibility, value, true); }
        }
        public string ConnectedDeviceEntry
        {
            get { return _connectedDeviceEntry; }
            set { SetProperty(ref _connectedDeviceEntry, value, true); }
        }
        public string BaudEntry
        {
            get { return _baudEntry; }
            set { SetProperty(ref _baudEntry, value, true); }
        }
        public CollectionView BaudEntries
        {
            get { return _baudEntries; }
            set { SetProperty(ref _baudEntries, value, true); }
        }
        public int ChannelEntryID
        {
            get { return _channelEntryID; }
        }
        public string ChannelEntry
        {
            get { return _channelEntry; }
            set 
            {
                // Channel entries are "1" to "n", so the ID equals the channel number. The "" set
                // after a vendor-file error gives -1.
                string tempEntry = value.Split(' ')[0];
                try 
                { 
                    _channelEntryID = Convert.ToInt32(tempEntry);
                } 
                catch (Exception) { _channelEntryID = -1; }
                SetProperty(ref _channelEntry, value, true); 
                // InitBaudEntries queries rates by ProtocolEntryID, not by channel, so the channel
                // only triggers the rebuild.
                InitBaudEntries();
            }
        }
        public CollectionView ChannelEntries
        {
            get { return _channelEntries; }
            set { SetProperty(ref _channelEntries, value, true); }
        }
        public string ProtocolEntryString
        {
            get { return _protocolEntryString; }
        }
        public int ProtocolEntryID
        {
            get { return _protocolEntryID; }
        }
        public string ProtocolEntry
        {
            get { return _protocolEntry; }
            set
            {
                // Split(' ') on "5 - J1939" yields "5", "-", "J1939", so the ID is 5 and
                // ProtocolEntryString is "J1939". A protocol name containing spaces keeps only its
                // first word. With fewer than three words, such as the "" of an empty list, the
                // string is "" and the ID -1.
                string tempEntry = value.Split(' ')[0];
                try
                { 
                    _protocolEntryID = Convert.ToInt32(tempEntry); 
                }
                catch (Exception) { _protocolEntryID = -1; }
                _protocolEntryString = (value.Split(' ').Length > 2) ? value.Split(' ')[2] : "";
                SetProperty(ref _protocolEntry, value, true);
                InitChannelEntries();
            }
        }
        public CollectionView ProtocolEntries
        {
            get { return _protocolEntries; }
            set { SetProperty(ref _protocolEntries, value, true); }
        }
        public int DeviceEntryID
        {
            get { return _deviceEntryID; }
        }
        public string DeviceEntry
        {
            get { return _deviceEntry; }
            set
            {
                // Device entries read "ID - description", so "3 - some adapter" gives
                // DeviceEntryID 3. InitProtocolEntries and InitChannelEntries use that ID to query
                // the vendor file.
                string tempEntry = value.Split(' ')[0];
                try
                { 
                    _deviceEntryID = Convert.ToInt32(tempEntry);
                }
                catch (Exception) { _deviceEntryID = -1; }
                
                SetProperty(ref _deviceEntry, value, true);
                InitProtocolEntries();
            }
        }
        public CollectionView DeviceEntries
        {
            get { return _deviceEntries; }
            set { SetProperty(ref _deviceEntries, value, true); }
        }
        public string VendorEntryID
        {
            get { return _vendorEntryID; }
        }
        public string VendorEntry
        {
            get { return _vendorEntry; }
            set 
            { 
                // Vendor entries read "ID - name", and the first word is kept as a string because
                // it is passed as text to RP1210VendorIniFile. The ID is stored before
                // InitDeviceEntries, which reads it.
                _vendorEntryID = value.Split(' ')[0];
                SetProperty(ref _vendorEntry, value, true); 
                InitDeviceEntries();
            }
        }
        public CollectionView VendorEntries
        {
            get { return _vendorEntries; }
            set { SetProperty(ref _vendorEntries, value, true); }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Lists the attached units for the installed DLL named "FensaVio". The picker is made
        /// visible only when there is more than one unit. Otherwise the entry is set to "" and the
        /// visibility is left as it was.
        /// </summary>
        public void InitConnectedFensaVios()
        {
            string firstEntry = "";
            // The DLL is looked up by a fixed name and wrapped in a J2534Device to ask for the
            // names of attached units.
            IList<string> connectedDevices = new J2534Device(J2534InstalledDlls.FindByName("FensaVio"), 1).CoreGetConnectedDeviceNames();
            // The list is replaced even when there is one unit or none, so the view never shows
            // names from an earlier scan.
            ConnectedDevices = new CollectionView(connectedDevices);
            if (connectedDevices.Count > 1)
            {
                ConnectedDevicesVisibility = Visibility.Visible;
                firstEntry = connectedDevices[0];
            }
            ConnectedDeviceEntry = firstEntry;
        }
        public void InitBaudEntries()
        {
            // Each rebuild of the baud list also resets the status view's device and vehicle
            // connection indicators.
            RP1210StatusViewModel.GetViewModel().InitDeviceConnectStatus();
            RP1210StatusViewModel.GetViewModel().InitVehicleConnectStatus();
            string firstEntry = "";
            // Each Init method constructs its own RP1210VendorIniFile from the current
            // VendorEntryID rather than sharing one.
            RP1210VendorIniFile vendorInfo = new RP1210VendorIniFile(VendorEntryID);
            // On error BaudEntries keeps its previous list while BaudEntry becomes "", so the
            // selection need not match the list shown.
            if (vendorInfo.IsError)
            {
                RP1210StatusViewModel.GetViewModel().VendorIniFileState(false);
                RP1210StatusViewModel.GetViewModel().VendorInfo = vendorInfo.Error;
            }
            else
            {
                IList<string> baudRates = new List<string>();
                foreach (string baudRate in vendorInfo.BaudList(ProtocolEntryID))
                {
                    // Any rate containing "all", in any letter case, is dropped. For example,
                    // "All" is skipped while "500" is kept and, as the first kept rate, selected.
                    if (!baudRate.ToLower().Contains("all"))
                    {
                        baudRates.Add(baudRate);
                        if (firstEntry == "")
                        {
                            firstEntry = baudRate;
                        }
                    }
                }
                BaudEntries = new CollectionView(baudRates);
            }
            BaudEntry = firstEntry;
        }
        public void InitChannelEntries()
        {
            RP1210StatusViewModel.GetViewModel().InitDeviceConnectStatus();
            RP1210StatusViewModel.GetViewModel().InitVehicleConnectStatus();
            string firstEntry = "";
            RP1210VendorIniFile vendorInfo = new RP1210VendorIniFile(VendorEntryID);
            if (vendorInfo.IsError)
            {
                RP1210StatusViewModel.GetViewModel().VendorIniFileState(false);
                RP1210StatusViewModel.GetViewModel().VendorInfo = vendorInfo.Error;
            }
            else
            {
                IList<string> channels = new List<string>();
                // A count of 2 gives entries "1" and "2" with "1" selected. A count of 0 or less
                // gives an empty list and ChannelEntry "", which means ID -1.
                int numOfChannels = vendorInfo.NumberOfChannels(DeviceEntryID, ProtocolEntryString);
                for (int i = 1; i <= numOfChannels; i++)
                {
                    string tempChannel = i.ToString();
                    channels.Add(tempChannel);
                    if (firstEntry == "")
                    {
                        firstEntry = tempChannel;
                    }
                }
                ChannelEntries = new CollectionView(channels);
            }
            ChannelEntry = firstEntry;
        }
        public void InitProtocolEntries()
        {
            // Protocol rebuilds follow every device change, so each device change also clears the
            // status view's comms test text and network messages.
            RP1210StatusViewModel.GetViewModel().CommsTestStatusText = "";
            RP1210StatusViewModel.GetViewModel().NetworkMsgs = "";
            RP1210StatusViewModel.GetViewModel().InitDeviceConnectStatus();
            RP1210StatusViewModel.GetViewModel().InitVehicleConnectStatus();
            string firstEntry = "";
            RP1210VendorIniFile vendorInfo = new RP1210VendorIniFile(VendorEntryID);
            if (vendorInfo.IsError)
            {
                RP1210StatusViewModel.GetViewModel().VendorIniFileState(false);
                RP1210StatusViewModel.GetViewModel().VendorInfo = vendorInfo.Error;
            }
            else
            {
                IList<string> protocols = new List<string>();
                foreach (int protocolID in vendorInfo.SupportedProtocolIDList(DeviceEntryID))
                {
                    // Each entry reads "ID - name" using the vendor's ProtocolString. The
                    // ProtocolEntry setter splits the name back out as its third word.
                    string tempValue = protocolID + " - " + vendorInfo.ProtocolString(protocolID);
                    protocols.Add(tempValue);
                    if (firstEntry == "")
                    {
                        firstEntry = tempValue;
                    }
                }
                ProtocolEntries = new CollectionView(protocols);
            }
            ProtocolEntry = firstEntry;
        }
        public void InitDeviceEntries()
        {
            string firstEntry = "";
            RP1210VendorIniFile vendorInfo = new RP1210VendorIniFile(VendorEntryID);
            if (vendorInfo.IsError)
            {
                RP1210StatusViewModel.GetViewModel().VendorIniFileState(false);
                RP1210StatusViewModel.GetViewModel().VendorInfo = vendorInfo.Error;
            }
            else
            {
                IList<string> devices = new List<string>();
                foreach (string deviceID in vendorInfo.DeviceList)
                {
                    string tempValue = deviceID + " - " + vendorInfo.DeviceDescription(deviceID);
                    devices.Add(tempValue);
                    if (firstEntry == "")
                    {
                        firstEntry = tempValue;
                    }
                    // The connected-unit picker follows the first listed device. It is filled only
                    // when that entry's text contains "FensaVio"; otherwise it is hidden and
                    // cleared.
                    if (firstEntry.Contains("FensaVio"))
                    {
                        InitConnectedFensaVios();
                    }
                    else
                    {
                        ConnectedDevicesVisibility = Visibility.Collapsed;
                        ConnectedDeviceEntry = "";
                    }
                }
                DeviceEntries = new CollectionView(devices);
            }
            // DeviceEntry is assigned even after an error, as "". That gives DeviceEntryID -1 and
            // still runs InitProtocolEntries.
            DeviceEntry = firstEntry;

            // Runs after the whole cascade under DeviceEntry has finished, so the status view
            // receives the vendor ID last.
            RP1210StatusViewModel.GetViewModel().RP1210Vendor = VendorEntryID;
        }
        public void InitVendorEntries()
        {
            string firstEntry = "";
            RP1210IniFile rp1210File = new RP1210IniFile();
            if (rp1210File.IsError)
            {
                RP1210StatusViewModel.GetViewModel().VendorIniFileState(false);
                RP1210StatusViewModel.GetViewModel().VendorInfo = rp1210File.Error;
            }
            else
            {
                if (rp1210File.NeedsToBeFixed)
                {
                    // The hidden topmost Form exists only as the dialog's owner so the question
                    // appears above other windows. The using block disposes it. Yes writes the
                    // list back through SaveVendorList, and No continues with the list as read.
                    using (Form owner = new Form { TopMost = true })
                    {
                        if (System.Windows.Forms.MessageBox.Show(owner, "Errors were found in the RP1210.ini file that must be fixed. Would you like VVT to fix them now?", "Errors Detected",
                            MessageBoxButtons.YesNo) == DialogResult.Yes)
                        {
                            rp1210File.SaveVendorList();
                        }
                    }
                }

                IList<string> vendors = new List<string>();
                foreach (string vendorID in rp1210File.VendorList)
                {
                    // Each vendor's file is opened only to read VendorName, trimmed of surrounding
                    // whitespace.
                    RP1210VendorIniFile vendorInfo = new RP1210VendorIniFile(vendorID);
                    string tempValue = vendorID + " - " + vendorInfo.VendorName.Trim();
                    vendors.Add(tempValue);
                    if (firstEntry == "")
                    {
                        firstEntry = tempValue;
                    }
                }
                VendorEntries = new CollectionView(vendors);
            }
            // With an error or no vendors this is "". Its first word, also "", becomes
            // VendorEntryID, which InitDeviceEntries then passes to RP1210VendorIniFile.
            VendorEntry = firstEntry;
        }
        #endregion Methods
    }
}
