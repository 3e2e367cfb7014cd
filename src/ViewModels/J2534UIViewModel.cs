/*
 * Drives four linked selection lists for a J2534 pass-thru interface: device, protocol, channel
 * and baud rate. Assigning an entry stores the number parsed from its first word, then calls the
 * Init method for the next level. That method rebuilds the level's list and assigns its first
 * item, so one DeviceEntry assignment refills and reselects every level below it. Devices come
 * from J2534InstalledDlls and protocols from the chosen DLL. The channel list always holds just
 * "1", and baud rates come from a fixed table keyed by protocol.
 */
using J2534;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;

namespace VDAValidationTool.ViewModels
{
    public class J2534UIViewModel : INotifyPropertyChanged
    {
        #region Constructor
        /// <summary>
        /// Runs the whole cascade once. An exception while listing DLLs or building lists is caught
        /// and discarded, which leaves whatever levels had been set before it.
        /// </summary>
        public J2534UIViewModel()
        {
            try
            {
                InitDeviceEntries();
            }
            catch (Exception) { }
        }

        ~J2534UIViewModel() { }

        /// <summary>
        /// Repeats the cascade from the top, replacing every current selection with the first entry
        /// at each level.
        /// </summary>
        public void InitUI()
        {
            try
            {
                InitDeviceEntries();
            }
            catch (Exception) { }
        }

        public void SaveSettings()
        {
        }

        #endregion Constructor

        #region Members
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
        #endregion Members

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Returns the shared instance stored under the key "J2534UIViewModel" in application
        /// resources. The as cast yields null if that resource is not of this type.
        /// </summary>
        public static J2534UIViewModel GetViewModel()
        {
            return Application.Current.Resources["J2534UIViewModel"] as J2534UIViewModel;
        }
        /// <summary>
        /// With alwaysUpdate true, the value is stored and PropertyChanged raised even when it is
        /// equal. Every list and entry setter here passes true, so a rebuilt list or a reselected
        /// identical entry still reaches the view.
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
                // The ID is set before SetProperty and InitBaudEntries run, so anything reacting
                // to the change sees the ID that matches the new text. The only channel entry,
                // "1", gives ID 1, and a non-numeric first word gives -1.
                string tempEntry = value.Split(' ')[0];
                try
                { 
                    _channelEntryID = Convert.ToInt32(tempEntry);
                }
                catch (Exception) { _channelEntryID = -1; }
                SetProperty(ref _channelEntry, value, true);
                // InitBaudEntries reads ProtocolEntryID, not the channel, so the baud list depends
                // only on the protocol chosen above.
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
                // "5 - J1939" gives ID 5 and ProtocolEntryString "J1939". With fewer than three
                // space-separated words, such as the "" of an empty list, the string is "".
                string tempEntry = value.Split(' ')[0];
                try
                {
                    // Convert.ToInt32("") throws FormatException, so the "" of an empty protocol
                    // list lands in the catch and gives ID -1.
                    _protocolEntryID = Convert.ToInt32(tempEntry); 
                }
                catch (Exception) { _protocolEntryID = -1; }
                _protocolEntryString = (value.Split(' ').Length > 2) ? value.Split(' ')[2] : "";
                SetProperty(ref _protocolEntry, value, true);
                // The ID and string must already be stored here. InitChannelEntries sets
                // ChannelEntry, whose setter calls InitBaudEntries, and that reads
                // ProtocolEntryID.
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
                // DeviceEntryID is -1 whenever the name does not begin with an integer word.
                // InitProtocolEntries does not use the ID; it looks the DLL up by the full
                // DeviceEntry text.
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
        #endregion Properties

        #region Methods
        /// <summary>
        /// The J2534 baud rates of the chosen protocol, the usual OBD rate first.
        /// </summary>
        public void InitBaudEntries()
        {
            string firstEntry = "";
            IList<string> baudRates = new List<string>();
            // The ID is cast back to ProtocolId. An ID of -1, or any value not listed below,
            // matches no case, so the list stays empty and BaudEntry becomes "". For example,
            // ISO15765 gives three rates with "500000" selected.
            switch ((ProtocolId)ProtocolEntryID)
            {
                case ProtocolId.J1850VPW:
                    baudRates = new List<string> { "10400", "41600" };
                    break;
                case ProtocolId.J1850PWM:
                    baudRates = new List<string> { "41600", "83300" };
                    break;
                case ProtocolId.ISO9141:
                case ProtocolId.ISO14230:
                    baudRates = new List<string> { "10400" };
                    break;
                case ProtocolId.CAN:
                case ProtocolId.ISO15765:
                    baudRates = new List<string> { "500000", "250000", "125000" };
                    break;
                case ProtocolId.SCI_A_ENGINE:
                case ProtocolId.SCI_A_TRANS:
                case ProtocolId.SCI_B_ENGINE:
                case ProtocolId.SCI_B_TRANS:
                    baudRates = new List<string> { "7812", "62500" };
                    break;
            }
            if (baudRates.Count > 0)
            {
                firstEntry = baudRates[0];
            }
            // A new CollectionView is built on every call, so the view rebinds to a fresh list
            // rather than a modified one.
            BaudEntries = new CollectionView(baudRates);
            BaudEntry = firstEntry;
        }
        /// <summary>
        /// A J2534 04.04 interface connects each protocol on one channel.
        /// </summary>
        public void InitChannelEntries()
        {
            // Assigning ChannelEntry runs InitBaudEntries, so every protocol change ends with the
            // baud list rebuilt. This holds even with no protocol selected, when the channel list
            // still holds "1".
            string firstEntry = "1";
            ChannelEntries = new CollectionView(new List<string> { firstEntry });
            ChannelEntry = firstEntry;
        }
        /// <summary>
        /// Lists the protocols that the chosen interface supports as "ID - NAME", the ID being the
        /// ProtocolId value, and selects the first.
        /// </summary>
        public void InitProtocolEntries()
        {
            string firstEntry = "";
            IList<string> protocols = new List<string>();
            // When FindByName returns null, for example for the "" of an empty device list, the
            // protocol list stays empty. ProtocolEntry is then set to "", with ID -1.
            J2534Dll dll = J2534InstalledDlls.FindByName(DeviceEntry);
            if (dll != null)
            {
                foreach (ProtocolId protocol in dll.SupportedProtocols)
                {
                    // An enum member X with numeric value n becomes "n - X". The ProtocolEntry
                    // setter parses n back out, and InitBaudEntries casts it back to ProtocolId.
                    string tempValue = (uint)protocol + " - " + protocol;
                    protocols.Add(tempValue);
                    if (firstEntry == "")
                    {
                        firstEntry = tempValue;
                    }
                }
            }
            ProtocolEntries = new CollectionView(protocols);
            ProtocolEntry = firstEntry;
        }
        public void InitDeviceEntries()
        {
            string firstEntry = "";
            IList<string> devices = new List<string>();
            // Entries use LongName in DllList order, and the first becomes the selection. With no
            // DLLs installed, the device and protocol lists are empty, the channel list is "1" and
            // the baud list is empty.
            foreach (J2534Dll device in J2534InstalledDlls.DllList)
            {
                devices.Add(device.LongName);
                if (firstEntry == "")
                {
                    firstEntry = device.LongName;
                }
            }
            DeviceEntries = new CollectionView(devices);
            DeviceEntry = firstEntry;
        }
        #endregion Methods
    }
}
