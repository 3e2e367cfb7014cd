/*
 * Holds the state behind an RP1210 adapter validation screen and drives a connection test through
 * a vendor's RP1210 DLL. Choosing a vendor reads that vendor's INI file from the parent of the
 * Windows system folder, then finds and loads the vendor DLL, and sets pass or fail icons with
 * green or red brushes for the INI, DLL, device and vehicle rows. The chosen device, protocol,
 * baud and channel are then built into a connection string. RP1210Connect hands that string to an
 * RP1210ConnectWorker and returns at once; the outcome arrives through RP1210ConnectDone or
 * Rp1210ConnectFailed, which set the link arrows and may start an RP1210RxCommsChecker or open a
 * result popup. A 100 ms timer adds dots to the shared network log while a long-operation flag is
 * set, so that log is guarded by a lock, and a client connection ID of -1 means no open
 * connection.
 */
using System;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using VDAValidationTool.RP1210;
using System.Threading;
using System.Windows.Media.Imaging;
using VDAValidationTool.Test_Control;
using System.Windows;

using System.Diagnostics;

namespace VDAValidationTool.ViewModels
    {
    /// <summary>
    /// Implements IRP1210ConnectDone so that RP1210Connect can pass this object to
    /// RP1210ConnectWorker as the target for its result. GetViewModel returns the instance kept in
    /// the application resources.
    /// </summary>
    public class RP1210StatusViewModel : INotifyPropertyChanged, IRP1210ConnectDone
        {

        #region global variables

        /// <summary>
        /// -1 marks no open client connection. RP1210Disconnect, RP1210Connect and the protocol ID,
        /// baud and channel setters all test for 0 or more before disconnecting, and a successful
        /// disconnect writes -1 back.
        /// </summary>
        private short _RP1210ClientConnectionID = -1;	// don't init to 0 since this can be valid
        /// <summary>
        /// Stays -1 until a device is chosen. The RP1210DeviceID getter throws while this is
        /// negative, so every INI lookup that uses the device ID fails until it is set.
        /// </summary>
        private short _RP1210DeviceID = -1;
        /// <summary>
        /// Latest receive check started by RP1210CommsCheck, kept so that RP1210CancelCommsCheck
        /// and RP1210CommsCheckBusy can reach it.
        /// </summary>
        private RP1210RxCommsChecker rxCommsCheck;
        /// <summary>
        /// Latest auto scan started by RP1210RunAutoScan; each call replaces it.
        /// </summary>
        private RP1210AutoScan autoScan;
        /// <summary>
        /// Worker for the connect in progress, replaced by each connect attempt that gets as far as
        /// building its connection string.
        /// </summary>
        private RP1210ConnectWorker connectWorker;
        /// <summary>
        /// Set by RP1210Connect and read in RP1210ConnectDone, because the connect result arrives
        /// later through the callback. Both completion paths reset it to false.
        /// </summary>
        private bool checkForCommsUponConnect;
        /// <summary>
        /// Also captured at connect time. ReadDeviceVersion reads it to decide whether the device
        /// version text goes into the network log.
        /// </summary>
        private bool addDeviceDetailsToLogUponConnect;
        /// <summary>
        /// Only the constructor sets this in this class. While it is true, Timer_Tick keeps adding
        /// dots, independently of updateLongOp.
        /// </summary>
        public bool updateLongOp_AutoScan;
        /// <summary>
        /// Set by ConnectAndCheckForComms and cleared by both connect outcomes. While it is true,
        /// Timer_Tick adds a dot every 100 ms.
        /// </summary>
        public bool updateLongOp;

        #endregion

        /// <summary>
        /// Starts the 100 ms dot timer first, then sets the initial display state through the
        /// property setters, so each one raises its change notification and runs its side effects.
        /// For example, AdvancedShowHideState = false also collapses the advanced panel and loads
        /// the right-pointing chevron.
        /// </summary>
        public RP1210StatusViewModel()
            {
            try
                {
                // Update timer 100 ms periodic
                updateTimer = new Timer(Timer_Tick, null, 100, 100);
                updateLongOp = false;
                updateLongOp_AutoScan = false;
                // The SystemInfo and FullSystemInfo setters ignore the assigned value and build
                // the text from SystemInformation, so assigning an empty string here fills both.
                SystemInfo = "";
                FullSystemInfo = "";
                SystemInfoColor = ElroLioGreen;
                AdvancedShowHideState = false;
                // AutoScanMode = false also enables protocol selection and shows the advanced
                // settings button.
                AutoScanMode = false;
                LastNetworkMsgLine = "";
                }
            catch (System.Exception e)
                {
                // An exception during setup stops the remaining assignments, leaving those
                // properties at their field defaults, and the object is still constructed.
                return;
                }
            }

        /// <summary>
        /// Runs on the finalizer thread. Cleanup only calls into the vendor DLL while a client
        /// connection ID of 0 or more is held; a failed disconnect is dropped here, as an
        /// exception on the finalizer thread would end the process.
        /// </summary>
        ~RP1210StatusViewModel() { try { Cleanup(); } catch (Exception) { } }  // destructor

        #region INotifyPropertyChanged base
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Looks up the instance registered in the application resources under the key
        /// RP1210StatusViewModel; the as cast gives null if that entry is some other type. Calls
        /// made through it reach this object only when this is the instance stored there.
        /// </summary>
        public static RP1210StatusViewModel GetViewModel()
            {
            return Application.Current.Resources["RP1210StatusViewModel"] as RP1210StatusViewModel;
            }

        /// <summary>
        /// Stores the value, raises PropertyChanged and returns true, unless the value equals the
        /// stored one, in which case it returns false and raises nothing. alwaysUpdate forces the
        /// notification anyway. EnableTest, EnableProtocolSelection, EnableChannelSelection and
        /// EnableBaudSelection pass true because their getters compute from other flags, so the
        /// bound value can change while the stored field does not.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, bool alwaysUpdate = false, [CallerMemberName] string propertyName = null)
            {
            if (Equals(storage, value) && !alwaysUpdate)
                return false;
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
            }

        /// <summary>
        /// Copies the event to a local before the null check, so a handler removed on another
        /// thread between the check and the call cannot cause a null reference. The timer thread
        /// reaches this method through AppendNetworkMsgs.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
            var handler = PropertyChanged;

            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));

            }
        #endregion

        #region Dynamic Variables
        /// <summary>
        /// Notifies on every set. It is hidden by each new connect and by InitPCToDeviceState, and
        /// made visible after a results dialog closes.
        /// </summary>
        public Visibility ShowSummaryButton { get { return _showSummaryButton; } set { SetProperty(ref _showSummaryButton, value, true); } }
        /// <summary>
        /// The getter returns false while a test or auto scan runs, whatever was stored. The setter
        /// also writes the five selection flags; their getters ignore the stored values and compute
        /// from TestActive, AutoScanActive and, for protocol, AutoScanMode, so those writes serve
        /// to raise change notifications.
        /// </summary>
        public bool EnableTest { get { return _EnableTest && !_TestActive && !_AutoScanActive; } set { SetProperty(ref _EnableTest, value, true); EnableVendorSelection = value; EnableDeviceSelection = value; EnableProtocolSelection = value; EnableChannelSelection = value; EnableBaudSelection = value; } }
        /// <summary>
        /// Setting TestActive recomputes EnableTest, which in turn refreshes the selection flags.
        /// For example, TestActive = true with no auto scan stores EnableTest as false and sends
        /// false to the selection controls.
        /// </summary>
        public bool TestActive { get { return _TestActive; } set { SetProperty(ref _TestActive, value, true); EnableTest = !value && !AutoScanActive; } }
        /// <summary>
        /// Mirrors TestActive: a change here recomputes EnableTest from both flags.
        /// </summary>
        public bool AutoScanActive { get { return _AutoScanActive; } set { SetProperty(ref _AutoScanActive, value, true); EnableTest = !TestActive && !value; } }
        /// <summary>
        /// Selection is allowed only while neither an auto scan nor a test is running.
        /// </summary>
        public bool EnableVendorSelection { get {return !(AutoScanActive || TestActive); } set { SetProperty(ref _EnableVendorSelection, value); } }
        public bool EnableDeviceSelection { get { return !(AutoScanActive || TestActive); } set { SetProperty(ref _EnableDeviceSelection, value); } }
        /// <summary>
        /// Protocol selection is also locked whenever auto scan mode is on, not only while a scan
        /// is running.
        /// </summary>
        public bool EnableProtocolSelection { get { return ! (AutoScanMode || AutoScanActive || TestActive); } set { SetProperty(ref _EnableProtocolSelection, value, true); } }
        public bool EnableChannelSelection { get { return !(AutoScanActive || TestActive); } set { SetProperty(ref _EnableChannelSelection, value, true); } }
        public bool EnableBaudSelection { get { return !(AutoScanActive || TestActive); } set { SetProperty(ref _EnableBaudSelection, value, true); } }

        /// <summary>
        /// Turning auto scan mode on also closes the advanced settings and hides their toggle
        /// button. Turning it off shows the button again and leaves the panel state as it is.
        /// </summary>
        public bool AutoScanMode { 
            get { return _AutoScanMode; } 
            set {
                    SetProperty(ref _AutoScanMode, value);
                    EnableProtocolSelection = !value;  // if making autoScan true - disable protocol selection.  if false - enable protocol selection
                    if (value == true)
                        {
                        AdvancedShowHideState = false;
                        AdvancedButtonVisibility = Visibility.Collapsed;
                        }
                    else
                        AdvancedButtonVisibility = Visibility.Visible;
                    } 
            }
        /// <summary>
        /// Each set, even with an unchanged value, reapplies the panel visibility, chevron image
        /// and button text for that state, because the statements after SetProperty run whatever it
        /// returns.
        /// </summary>
        public bool AdvancedShowHideState 
            { 
            get { return _AdvancedShowHideState; } 
            set 
                { SetProperty(ref _AdvancedShowHideState, value);
                if (value == true)
                    {
                    AdvancedVisibility = Visibility.Visible;
                    // Pack URIs load the chevron images from the application's own Images
                    // resources, and a new BitmapImage is built on each toggle.
                    AdvancedShowHideImage = new BitmapImage(new Uri("pack://application:,,,/Images/ExpandChevronDownGroup_16x20.png"));
                    AdvancedShowHideText = "Hide Advanced Settings";
                    }
                else
                    {
                    AdvancedVisibility = Visibility.Collapsed;
                    AdvancedShowHideImage = new BitmapImage(new Uri("pack://application:,,,/Images/ExpandChevronRightGroup_20x.png"));
                    AdvancedShowHideText = "Show Advanced Settings";
                    }
                } 
            }
        public string AdvancedShowHideText { get { return _AdvancedShowHideText; } set { SetProperty(ref _AdvancedShowHideText, value); } }
        public ImageSource AdvancedShowHideImage { get { return _AdvancedShowHideImage; } set { SetProperty(ref _AdvancedShowHideImage, value); } }
        public Visibility AdvancedVisibility { get { return _AdvancedVisibility; } set { SetProperty(ref _AdvancedVisibility, value); } }
        public Visibility AdvancedButtonVisibility { get { return _AdvancedButtonVisibility; } set { SetProperty(ref _AdvancedButtonVisibility, value); } }
        /// <summary>
        /// The assigned value is ignored. Any set rebuilds the text as the OS, a newline, then
        /// processor and memory joined by a comma, and notifies only if that text differs from the
        /// stored one.
        /// </summary>
        public string SystemInfo { get { return _SystemInfo; } set { SetProperty(ref _SystemInfo, SystemInformation.GetSystemInfo_OS() + "\n" + SystemInformation.GetSystemInfo_Processor() 
            + "," + SystemInformation.GetSystemInfo_Memory()); } }
        public SolidColorBrush SystemInfoColor { get { return _SystemInfoColor; } set { SetProperty(ref _SystemInfoColor, value); } }
        public SolidColorBrush VendorInfoColor { get { return _VendorInfoColor; } set { SetProperty(ref _VendorInfoColor, value); } }
        public SolidColorBrush DLLInfoColor { get { return _DLLInfoColor; } set { SetProperty(ref _DLLInfoColor, value); } }
        public SolidColorBrush DeviceInfoColor { get { return _DeviceInfoColor; } set { SetProperty(ref _DeviceInfoColor, value); } }
        public SolidColorBrush VehicleConnectionInfoColor { get { return _VehicleConnectionInfoColor; } set { SetProperty(ref _VehicleConnectionInfoColor, value); } }

        /// <summary>
        /// Replacing the whole log here does not update LastNetworkMsgLine; AppendNetworkMsgs
        /// updates both under networkMsgsLock.
        /// </summary>
        public string NetworkMsgs { get { return _NetworkMsgs; } set { SetProperty(ref _NetworkMsgs, value); } }
        public string LastNetworkMsgLine { get { return _LastNetworkMsgLine; } set { SetProperty(ref _LastNetworkMsgLine, value); } }
        /// <summary>
        /// Appends to the full log and recomputes the last line for the status bar. For example,
        /// with a log of "a\nConnecting (x)", the last newline is at index 1. The line becomes "
        /// Connecting (x)", because the newline is kept and then turned into a space. With no
        /// newline, the whole log is used. The timer's dots extend this same line, from a
        /// thread-pool thread, so each append holds networkMsgsLock.
        /// </summary>
        public void AppendNetworkMsgs(string msgs)
            {
            // The lock serialises appends from UI code and from the timer thread, so a dot cannot
            // be lost between reading and writing _NetworkMsgs.
            lock (networkMsgsLock)
                {
                _NetworkMsgs += msgs;
                OnPropertyChanged("NetworkMsgs");
                int lastNewline = _NetworkMsgs.LastIndexOf("\n");
                int startIndex = Math.Max(lastNewline, 0);
                string msg = _NetworkMsgs.Substring(startIndex);
                msg = msg.Replace('\n', ' ');
                // The backing fields are written directly and both notifications are raised by
                // hand, so all the work stays inside the lock and every append notifies.
                _LastNetworkMsgLine = msg;
                OnPropertyChanged("LastNetworkMsgLine");
                }
            }

        public string CommsTestStatusText { get { return _CommsTestStatusText; } set { SetProperty(ref _CommsTestStatusText, value); } }
        /// <summary>
        /// Takes no lock, unlike AppendNetworkMsgs; Timer_Tick never writes this text.
        /// </summary>
        public void AppendCommsTestStatusText(string text)
            {
            _CommsTestStatusText += text;
            OnPropertyChanged("CommsTestStatusText");
            }
        /// <summary>
        /// Adds a trailing newline so that each call forms one line. The vendor setter logs the
        /// ReadVersion result through this method.
        /// </summary>
        public void AppendCommsTestStatusTextLine(string text)
            {
            _CommsTestStatusText += text + "\n";
            OnPropertyChanged("CommsTestStatusText");
            }

        /// <summary>
        /// A null image means the check has not run yet. The details button is then Hidden, which
        /// keeps its layout space, rather than Collapsed.
        /// </summary>
        public ImageSource VendorIniStatus
            {
            get { return vendorIniStatus; }
            set
                {
                SetProperty(ref vendorIniStatus, value);
                ShowIniDetailsButton = value == null ? Visibility.Hidden : Visibility.Visible;
                }
            }

        /// <summary>
        /// Same rule for the DLL row, written by DllAccessState and cleared by InitDllAccessStatus.
        /// </summary>
        public ImageSource VendorDLLStatus
            {
            get { return vendorDLLStatus; }
            set
                {
                SetProperty(ref vendorDLLStatus, value);
                ShowDLLDetailsButton = value == null ? Visibility.Hidden : Visibility.Visible;
                }
            }

        /// <summary>
        /// Set by DeviceConnectState and cleared by InitDeviceConnectStatus.
        /// </summary>
        public ImageSource VendorDeviceStatus
            {
            get { return vendorDeviceStatus; }
            set
                {
                SetProperty(ref vendorDeviceStatus, value);
                ShowDeviceDetailsButton = value == null ? Visibility.Hidden : Visibility.Visible;
                }
            }

        /// <summary>
        /// Set by VehicleConnectState and cleared by InitVehicleConnectStatus. IsVehicleConnected
        /// treats null as not connected.
        /// </summary>
        public ImageSource VendorVehicleStatus
            {
            get { return vendorVehicleStatus; }
            set
                {
                SetProperty(ref vendorVehicleStatus, value);
                ShowVehicleDetailsButton = value == null ? Visibility.Hidden : Visibility.Visible;
                }
            }

        public Visibility ShowIniDetailsButton
            {
            get { return showIniDetailsButton; }
            set
                {
                SetProperty(ref showIniDetailsButton, value);
                }
            }

        public Visibility ShowDLLDetailsButton
            {
            get { return showDLLDetailsButton; }
            set
                {
                SetProperty(ref showDLLDetailsButton, value);
                }
            }

        public Visibility ShowDeviceDetailsButton
            {
            get { return showDeviceDetailsButton; }
            set
                {
                SetProperty(ref showDeviceDetailsButton, value);
                }
            }

        public Visibility ShowVehicleDetailsButton
            {
            get { return showVehicleDetailsButton; }
            set
                {
                SetProperty(ref showVehicleDetailsButton, value);
                }
            }

        /// <summary>
        /// The four link arrows follow the same rule as the status icons: a null image hides the
        /// matching details button.
        /// </summary>
        public ImageSource PCToDeviceStatusImage
            {
            get { return _PCToDeviceStatusImage; }
            set
                {
                SetProperty(ref _PCToDeviceStatusImage, value);
                ShowPCToDeviceDetailsButton = value == null ? Visibility.Hidden : Visibility.Visible;
                }
            }
        public ImageSource DeviceToPCStatusImage
            {
            get { return _DeviceToPCStatusImage; }
            set
                {
                SetProperty(ref _DeviceToPCStatusImage, value);
                ShowDeviceToPCDetailsButton = value == null ? Visibility.Hidden : Visibility.Visible;
                }
            }
        public ImageSource DeviceToVehicleStatusImage
            {
            get { return _DeviceToVehicleStatusImage; }
            set
                {
                SetProperty(ref _DeviceToVehicleStatusImage, value);
                ShowDeviceToVehicleDetailsButton = value == null ? Visibility.Hidden : Visibility.Visible;
                }
            }
        public ImageSource VehicleToDeviceStatusImage
            {
            get { return _VehicleToDeviceStatusImage; }
            set
                {
                SetProperty(ref _VehicleToDeviceStatusImage, value);
                ShowVehicleToDeviceDetailsButton = value == null ? Visibility.Hidden : Visibility.Visible;
                }
            }

        /// <summary>
        /// alwaysUpdate makes this notify on every set, including when an arrow image is replaced
        /// by another of the same kind.
        /// </summary>
        public Visibility ShowPCToDeviceDetailsButton
            {
            get { return _showPCToDeviceDetailsButton; }
            set
                {
                SetProperty(ref _showPCToDeviceDetailsButton, value, true);
                }
            }

        public Visibility ShowDeviceToPCDetailsButton
            {
            get { return _ShowDeviceToPCDetailsButton; }
            set
                {
                SetProperty(ref _ShowDeviceToPCDetailsButton, value, true);
                }
            }

        public Visibility ShowDeviceToVehicleDetailsButton
            {
            get { return _showDeviceToVehicleDetailsButton; }
            set
                {
                SetProperty(ref _showDeviceToVehicleDetailsButton, value, true);
                }
            }

        public Visibility ShowVehicleToDeviceDetailsButton
            {
            get { return _showVehicleToDeviceDetailsButton; }
            set
                {
                SetProperty(ref _showVehicleToDeviceDetailsButton, value, true);
                }
            }

        /// <summary>
        /// Made visible when the DLL check passes and collapsed when it fails, in DllAccessState.
        /// </summary>
        public Visibility showDebugDetails
            {
            get { return _showDebugDetails; }
            set
                {
                SetProperty(ref _showDebugDetails, value);
                }
            }

        /// <summary>
        /// DisplayTestResults compares this brush by reference with ElroLioGreen to judge the PC
        /// link.
        /// </summary>
        public SolidColorBrush PCToDeviceDetailsColor
            {
            get { return _PCToDeviceDetailsColor; }
            set
                {
                SetProperty(ref _PCToDeviceDetailsColor, value);
                }
            }
        public SolidColorBrush DeviceToPCDetailsColor
            {
            get { return _DeviceToPCDetailsColor; }
            set
                {
                SetProperty(ref _DeviceToPCDetailsColor, value);
                }
            }
        public SolidColorBrush DeviceToVehicleDetailsColor
            {
            get { return _DeviceToVehicleDetailsColor; }
            set
                {
                SetProperty(ref _DeviceToVehicleDetailsColor, value);
                }
            }
        /// <summary>
        /// DisplayTestResults compares this brush with ElroLioGreen to decide the vehicle part of
        /// the verdict.
        /// </summary>
        public SolidColorBrush VehicleToDeviceDetailsColor
            {
            get { return _VehicleToDeviceDetailsColor; }
            set
                {
                SetProperty(ref _VehicleToDeviceDetailsColor, value);
                }
            }


        /// <summary>
        /// Clears all four link arrows; each clear also hides that arrow's details button through
        /// the image setters.
        /// </summary>
        public void InitAllStatus()
            {
            InitPCToDeviceState();
            InitDeviceToPCState();
            InitDeviceToVehicleState();
            InitVehicleToDeviceState();
            }
        /// <summary>
        /// Also hides the summary button, so a new connect removes it until DisplayTestResults
        /// shows it again.
        /// </summary>
        public void InitPCToDeviceState()
            {
            PCToDeviceStatusImage = null;
            ShowSummaryButton = Visibility.Hidden;
            }
        public void InitDeviceToPCState()
            {
            DeviceToPCStatusImage = null;
            }
        public void InitDeviceToVehicleState()
            {
            DeviceToVehicleStatusImage = null;
            }
        public void InitVehicleToDeviceState()
            {
            VehicleToDeviceStatusImage = null;
            }
        /// <summary>
        /// The "-top" arrows are used for outbound links (PC to device, device to vehicle) and the
        /// "-bottom" arrows for the return links. The pass result is later read back by comparing
        /// the brush with ElroLioGreen.
        /// </summary>
        public void PCToDeviceState(bool pass)
            {
            string passfail = pass == true ? "VVT_arrows_green-top.png" : "VVT_arrows_red-top.png";
            PCToDeviceStatusImage = new BitmapImage(new Uri("pack://application:,,,/Images/" + passfail));
            PCToDeviceDetailsColor = pass == true ? ElroLioGreen : ElroLioRed;
            }
        /// <summary>
        /// This is the return link from the device, so it uses the bottom arrow. In this class it
        /// is called only from RP1210ConnectDone, after the device version is read.
        /// </summary>
        public void DeviceToPCState(bool pass)
            {
            string passfail = pass == true ? "VVT_arrows_green-bottom.png" : "VVT_arrows_red-bottom.png";
            DeviceToPCStatusImage = new BitmapImage(new Uri("pack://application:,,,/Images/" + passfail));
            DeviceToPCDetailsColor = pass == true ? ElroLioGreen : ElroLioRed;
            }
        /// <summary>
        /// Uses the top arrow, like PCToDeviceState. InitVehicleConnectStatus clears it, so every
        /// disconnect resets it.
        /// </summary>
        public void DeviceToVehicleState(bool pass)
            {
            string passfail = pass == true ? "VVT_arrows_green-top.png" : "VVT_arrows_red-top.png";
            DeviceToVehicleStatusImage = new BitmapImage(new Uri("pack://application:,,,/Images/" + passfail));
            DeviceToVehicleDetailsColor = pass == true ? ElroLioGreen : ElroLioRed;
            }

        /// <summary>
        /// A green brush here counts as the vehicle pass in DisplayTestResults; a red or cleared
        /// arrow leads to the warning or bad popup.
        /// </summary>
        public void VehicleToDeviceState(bool pass)
            {
            string passfail = pass == true ? "VVT_arrows_green-bottom.png" : "VVT_arrows_red-bottom.png";
            VehicleToDeviceStatusImage = new BitmapImage(new Uri("pack://application:,,,/Images/" + passfail));
            VehicleToDeviceDetailsColor = pass == true ? ElroLioGreen : ElroLioRed;
            }


        /// <summary>
        /// Loads the four debug settings for the vendor, with defaults of 0 for level and mode and
        /// 1024 for file size. It calls SetProperty on the backing fields with explicit names
        /// instead of using the public setters, because those setters would mark the settings
        /// dirty. The flag is then cleared, since the shown values match the file.
        /// </summary>
        public void GetDebugInfoForVendor(string vendor)
            {
            RP1210VendorIniFile iniFile = new RP1210VendorIniFile(vendor);
            SetProperty(ref _VendorDebugLevel, iniFile.Read("VendorInformation", "DebugLevel", 0), false, "VendorDebugLevel");
            SetProperty(ref _VendorDebugFileName, iniFile.Read("Vendorinformation", "DebugFile"), false, "VendorDebugFileName");
            SetProperty(ref _VendorDebugMode, iniFile.Read("Vendorinformation", "DebugMode", 0), false, "VendorDebugMode");
            SetProperty(ref _VendorDebugFileSize, iniFile.Read("Vendorinformation", "DebugFileSize", 1024), false, "VendorDebugFileSize");
            VendorSettingsDirty = false;
            }
        /// <summary>
        /// Writes the four debug settings back, each as a [Section]Key=Value string passed to
        /// RP1210VendorIniFile.Write. Any exception is caught, including the RP1210Vendor getter
        /// throwing when no vendor is set, and VendorSettingsDirty then stays true because its
        /// reset is skipped.
        /// </summary>
        public void SetDebugInfoForVendor()
            {
            try
                {
                RP1210VendorIniFile iniFile = new RP1210VendorIniFile(RP1210Vendor);
                iniFile.Write(new string[] { "[VendorInformation]DebugLevel=" + VendorDebugLevel.ToString(),
                "[VendorInformation]DebugFile=" + VendorDebugFileName,
                "[VendorInformation]DebugMode=" + VendorDebugMode.ToString(),
                "[VendorInformation]DebugFileSize=" + VendorDebugFileSize.ToString()});
                VendorSettingsDirty = false;
                }
            catch (Exception e)
                {
                return;
                }
            }
        /// <summary>
        /// Reading throws while no vendor is assigned, so every lookup built on the vendor fails
        /// until one is set.
        /// </summary>
        public string RP1210Vendor
            {
            get
                {
                if (_RP1210Vendor == null || _RP1210Vendor == "")
                    throw new Exception("RP1210 Vendor not assigned");
                return _RP1210Vendor;
                }
            // Setting the vendor runs the whole INI and DLL check, and fills VendorInfo, DLLInfo
            // and the status rows from it.
            set
                {
                SetProperty(ref _RP1210Vendor, value);
                // The INI file sits in the parent of the system folder. With the system folder at
                // C:\Windows\System32 and a vendor named ABC, the path is C:\Windows\ABC.ini.
                VendorFileName = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.System)) + @"\" + value + @".ini";
                try
                    {
                    // A missing file fails the INI row, and VendorIniFileState then also fails the
                    // DLL row and disables the test.
                    if (!File.Exists(VendorFileName))
                        {
                        VendorInfo = "Failed reading vendor ini file " + VendorFileName;
                        VendorIniFileState(false);
                        }
                    else
                        {
                        RP1210VendorIniFile rp1210 = new RP1210VendorIniFile(value);
                        // Debug settings are loaded before the info text is built, and reading
                        // them also clears VendorSettingsDirty.
                        GetDebugInfoForVendor(value);

                        string info = rp1210.Read("VendorInformation", "Name") + "\n"
                            + rp1210.Read("VendorInformation", "Address1") + "\n"
                            + rp1210.Read("VendorInformation", "Address2") + "\n"
                            + rp1210.Read("VendorInformation", "City") + ", "
                            + rp1210.Read("VendorInformation", "State") + " "
                            + rp1210.Read("VendorInformation", "Country") + " "
                            + rp1210.Read("VendorInformation", "Postal") + "\n"
                            + "Telephone: " + rp1210.Read("VendorInformation", "Telephone") + "\n"
                            + "API Version " + rp1210.Read("VendorInformation", "Version") + "\n"
                            + "RP1210 Version " + rp1210.Read("VendorInformation", "RP1210");

                        VendorInfo = info;
                        // Marks the INI row green. Through VendorIniFileState this also marks the
                        // DLL row green and enables the test, until the DLL search below confirms
                        // or overturns that.
                        VendorIniFileState(true);

                        // A 256-character buffer receives the full path found by the search.
                        // KernelFunctions.SearchPath is given the vendor name and the .dll
                        // extension, and a return of 0 is taken as not found.
                        StringBuilder outPath = new StringBuilder(256);
                        if (KernelFunctions.SearchPath(IntPtr.Zero, new StringBuilder(value), new StringBuilder(".dll"),
                            outPath.Capacity, outPath, IntPtr.Zero)==0)
                            {
                            DLLInfo = "Failed accessing vendor " + value + " RP1210 DLL " + outPath;
                            DllAccessState(false);
                            }
                        else
                            {
                            try
                                {
                                // Loading the DLL and calling RP1210_ReadVersion shows that it can
                                // be used, not only found. Its two version pairs go both to the
                                // comms status log and into DLLInfo.
                                RP1210Api rp = new RP1210Api(value + ".dll");
                                StringBuilder dllV1 = new StringBuilder();
                                StringBuilder dllV2 = new StringBuilder();
                                StringBuilder apiV1 = new StringBuilder();
                                StringBuilder apiV2 = new StringBuilder();
                                rp.RP1210_ReadVersion(dllV1, dllV2, apiV1, apiV2);
                                GetViewModel().AppendCommsTestStatusTextLine("RP1210_ReadVersion - DLL Version = " + dllV1 + "." + dllV2 + ", APT Version = " + apiV1 + "." + apiV2);
                                // The version resource fields are read from the file at the path
                                // that SearchPath returned.
                                FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(outPath.ToString());

                                DLLInfo =  "File Description: " + myFileVersionInfo.FileDescription + "\n"
                                    + "File Version: " + myFileVersionInfo.FileVersion + "\n"
                                    + "Copyright: " + myFileVersionInfo.LegalCopyright + "\n"
                                    + "Original Filename: " + myFileVersionInfo.OriginalFilename + "\n"
                                    + "Product Name: " + myFileVersionInfo.ProductName + "\n"
                                    + "Product Version: " + myFileVersionInfo.ProductVersion + "\n"
                                    + "RP1210_ReadVersion - DLL Version = " + dllV1 + "." + dllV2 + ", API Version = " + apiV1 + "." + apiV2 + "\n" ;
                                }
                            catch (RP1210Exception e)
                                {
                                // An RP1210 failure adds the error text it carries. Returning here
                                // skips the DllAccessState(true) call below.
                                DLLInfo = "Failed accessing vendor " + value + " RP1210 DLL " + outPath + Environment.NewLine + e.lastErrorString;
                                DllAccessState(false);
                                return;
                                }
                            catch (Exception e)
                                {
                                // Any other failure in this block, such as one from
                                // FileVersionInfo, fails the DLL row with no extra detail.
                                DLLInfo = "Failed accessing vendor " + value + " RP1210 DLL " + outPath;
                                DllAccessState(false);
                                return;
                                }
                            // Reached only when loading the DLL, reading its version and reading
                            // its file info all succeeded.
                            DllAccessState(true);
                            } // Dll file found
                        }
                    }
                catch (Exception e)
                    {
                    // Any exception outside the DLL block, for example one raised while reading
                    // the INI file, fails the INI row and with it the DLL row.
                    VendorIniFileState(false);
                    return;
                    }
                }
            }
        public string VendorFileName { get { return _VendorFileName; } set { SetProperty(ref _VendorFileName, value); } }
        public string VendorInfo { get { return _VendorInfo; } set { SetProperty(ref _VendorInfo, value); } }
        /// <summary>
        /// As with SystemInfo, the assigned value is ignored. The text is OS, processor and memory
        /// on separate lines, then the .NET and Java details after blank lines.
        /// </summary>
        public string FullSystemInfo
            {
            get { return _FullSystemInfo; }
            set { SetProperty(ref _FullSystemInfo, 
                SystemInformation.GetSystemInfo_OS() + "\n" + SystemInformation.GetSystemInfo_Processor() + "\n" + SystemInformation.GetSystemInfo_Memory() 
                + "\n\n" + ".NET" + SystemInformation.GetDotNetInfo() 
                + "\n\n" + SystemInformation.GetJavaInfo()); }
            }
        /// <summary>
        /// Each debug setting setter marks the settings dirty even when the value did not change,
        /// because VendorSettingsDirty = true runs after SetProperty whatever it returns.
        /// </summary>
        public int VendorDebugLevel { get { return _VendorDebugLevel; } set { SetProperty(ref _VendorDebugLevel, value); VendorSettingsDirty = true; } }
        public string VendorDebugFileName { get { return _VendorDebugFileName; } set { SetProperty(ref _VendorDebugFileName, value); VendorSettingsDirty = true; } }
        public int VendorDebugMode { get { return _VendorDebugMode; } set { SetProperty(ref _VendorDebugMode, value); VendorSettingsDirty = true; } }
        public int VendorDebugFileSize { get { return _VendorDebugFileSize; } set { SetProperty(ref _VendorDebugFileSize, value); VendorSettingsDirty = true; } }
        /// <summary>
        /// Cleared by GetDebugInfoForVendor and by a successful SetDebugInfoForVendor.
        /// </summary>
        public bool VendorSettingsDirty { get { return _VendorSettingsDirty; } set { SetProperty(ref _VendorSettingsDirty, value); } }
        public string DLLInfo { get { return _DLLInfo; } set { SetProperty(ref _DLLInfo, value); } }
        public string DeviceDetails
            {
            get { return _DeviceDetails; }
            set { SetProperty(ref _DeviceDetails, value); }
        }
        public string VehicleConnectionDetails
            {
            get { return _VehicleConnectionDetails; }
            set { SetProperty(ref _VehicleConnectionDetails, value); }
        }
        public string PCToVDADetails { get { return _PCToVDADetails; } set { SetProperty(ref _PCToVDADetails, value); } }
        public string VDAToPCDetails { get { return _VDAToPCDetails; } set { SetProperty(ref _VDAToPCDetails, value); } }
        public string VDAToVehicleDetails { get { return _VDAToVehicleDetails; } set { SetProperty(ref _VDAToVehicleDetails, value); } }
        public string VehicleToVDADetails { get { return _VehicleToVDADetails; } set { SetProperty(ref _VehicleToVDADetails, value); } }

        /// <summary>
        /// This getter has no guard, unlike the others: -1 is returned as is and means not
        /// connected.
        /// </summary>
        public Int16 RP1210ClientConnectionID
            {
            get
                {
                return _RP1210ClientConnectionID;
                }
            set
                {
                SetProperty(ref _RP1210ClientConnectionID, value);
                }
            }

        /// <summary>
        /// Throws while the ID is negative; a device ID of 0 is accepted.
        /// </summary>
        public Int16 RP1210DeviceID
            {
            get
                {
                if (_RP1210DeviceID < 0)
                    throw new Exception("RP1210 Device ID not assigned");
                return _RP1210DeviceID;
                }
            set
                {
                SetProperty(ref _RP1210DeviceID, value);
                }
            }

        /// <summary>
        /// Reads DeviceName from the section for the current device, for example DeviceInformation2
        /// for device 2. It throws through the getters if the vendor or device is unset.
        /// </summary>
        public string RP1210DeviceName
            {
            get
                {
                IniFile devInfo = new RP1210VendorIniFile(RP1210Vendor);
                return devInfo.Read("DeviceInformation" + RP1210DeviceID, "DeviceName");
                }
            }

        /// <summary>
        /// Throws while unset. The ID is assigned either directly or, by protocol string, through
        /// RP1210ProtocolString.
        /// </summary>
        public string RP1210ProtocolID
            {
            get
                {

                if (_RP1210ProtocolID == null || _RP1210ProtocolID == "")
                    throw new Exception("Protocol ID not assigned");
                return _RP1210ProtocolID;
                }
            set
                {
                // Any open connection is closed first, even if the new ID is then rejected below.
                if (_RP1210ClientConnectionID >= 0)
                    RP1210Disconnect();
                IniFile devInfo = new RP1210VendorIniFile(RP1210Vendor);
                Regex delimiter = new Regex(",");
                // The protocol's Devices entry is split on commas and each part is matched as an
                // exact string against the device ID. With Devices = 1,2 and device 2, "2" is
                // found and the ID is stored. An empty entry yields one empty string, which
                // matches no device.
                string[] dev = delimiter.Split(devInfo.Read("ProtocolInformation" + value, "Devices"));
                if (dev.Contains(RP1210DeviceID.ToString()))
                    {
                    SetProperty(ref _RP1210ProtocolID, value);
                    return;
                    }
                // A mismatch leaves the previous protocol ID in place and throws.
                throw new Exception("Protcol ID (" + value + ") not valid for device (" + RP1210DeviceName + ")");
                }
            }

        /// <summary>
        /// Reverse of RP1210ProtocolID: the getter reads ProtocolString from the chosen protocol's
        /// section, and the setter finds the protocol ID whose string matches.
        /// </summary>
        public string RP1210ProtocolString
            {
            get
                {
                IniFile devInfo = new RP1210VendorIniFile(RP1210Vendor);
                return devInfo.Read("ProtocolInformation" + RP1210ProtocolID, "ProtocolString");
                }
            // Unlike the RP1210ProtocolID setter, this does not close an open connection first.
            set
                {
                IniFile devInfo = new RP1210VendorIniFile(RP1210Vendor);
                Regex delimiter = new Regex(",");
                // Walks the vendor's Protocols list in order and keeps the first protocol whose
                // Devices list holds this device and whose ProtocolString equals the value
                // exactly. For example, with Protocols = 1,2 where only section 2 lists device 2
                // and has that string, the ID becomes 2.
                string[] protocols = delimiter.Split(devInfo.Read("VendorInformation", "Protocols"));
                string device = "DeviceInformation" + RP1210DeviceID;

                foreach (var p in protocols)
                    {
                    string proto = "ProtocolInformation" + p;
                    string[] dev = delimiter.Split(devInfo.Read(proto, "Devices"));
                    string pStr = devInfo.Read(proto, "ProtocolString");
                    if (dev.Contains(_RP1210DeviceID.ToString()) && pStr == value)
                        {
                        // Stored through SetProperty inside this setter, so the change
                        // notification names RP1210ProtocolString rather than RP1210ProtocolID.
                        SetProperty(ref _RP1210ProtocolID, p);
                        return;
                        }
                    }
                // No match leaves the previous protocol ID in place and throws.
                throw new Exception("Protocol (" + value + ") not supported for device (" + RP1210DeviceName + ")");
                }
            }

        /// <summary>
        /// Throws while unset. RP1210Connect reads it only when the advanced panel is shown or
        /// useBaud is true.
        /// </summary>
        public string RP1210Baud
            {
            get
                {
                if (_Baud == null || _Baud == "")
                    throw new Exception("Baud Rate not assigned");
                return _Baud;
                }
            set
                {
                // Changing baud or channel closes any open connection first, so the next connect
                // uses the new value.
                if (_RP1210ClientConnectionID >= 0)
                    RP1210Disconnect();
                SetProperty(ref _Baud, value);
                }
            }
        /// <summary>
        /// Throws while unset. RP1210Connect reads it only when the advanced panel is shown or auto
        /// scan mode is on.
        /// </summary>
        public string RP1210Channel
            {
            get
                {
                if (_channel == null || _channel == "")
                    throw new Exception("Channel not assigned");
                return _channel;
                }
            set
                {
                if (_RP1210ClientConnectionID >= 0)
                    RP1210Disconnect();
                SetProperty(ref _channel, value);
                }
            }
        /// <summary>
        /// Optional; when it is not empty, RP1210Connect appends it as a Name= option.
        /// </summary>
        public string SpecificDeviceName { get { return _specificDeviceName; } set { SetProperty(ref _specificDeviceName, value); } }
        /// <summary>
        /// Marks a test as active, which locks the selection controls, and starts the progress
        /// dots, then connects with a receive check requested. On failure, Rp1210ConnectFailed
        /// clears TestActive again.
        /// </summary>
        public void ConnectAndCheckForComms(bool useBaud = false, bool addDeviceDetailsToLog = true)
            {
            TestActive = true;
            updateLongOp = true;
            RP1210Connect(true, useBaud, addDeviceDetailsToLog);
            }
        /// <summary>
        /// Builds the connection string from the current settings and hands it to a new
        /// RP1210ConnectWorker, with this object as the callback target; it returns before the
        /// connect completes. Any exception while building the string, including an unset vendor,
        /// device, protocol, baud or channel getter throwing, is reported through
        /// Rp1210ConnectFailed with its message.
        /// </summary>
        public void RP1210Connect(bool checkForComms = false, bool useBaud = false, bool addDeviceDetailsToLog = true)
            {
            try
                {
                InitAllStatus();
                ShowSummaryButton = Visibility.Hidden;
                // The two flags are stored because RP1210ConnectDone and ReadDeviceVersion run
                // later and need them.
                checkForCommsUponConnect = checkForComms;
                addDeviceDetailsToLogUponConnect = addDeviceDetailsToLog;
                // Any held connection is closed first, so the new connect does not leave the old
                // client ID open.
                if (RP1210ClientConnectionID >= 0)
                    RP1210Disconnect();
                RP1210Api rp = new RP1210Api(RP1210Vendor + ".dll");

                // If AutoScanMode is true (advanced shwoing) ... use the user specified Channel setting as the channel number to probe, else, something > 0 (default value of 1)
                string channelParameter = "";
                // A channel is added only when advanced settings are shown or auto scan mode is
                // on, and never for channel 1. An unset channel makes the getter throw here
                // instead, which ends in Rp1210ConnectFailed.
                if (AdvancedShowHideState || AutoScanMode)
                    {
                    if (!RP1210Channel.Equals("") && !RP1210Channel.Equals("1"))
                        channelParameter = ",Channel=" + RP1210Channel;
                    }
                // if advanced shown - use specified baud ... else use default baud
                string baudParameter = "";
                // Baud is appended with a colon, the channel and name options with commas.
                // Protocol string J1939 with baud 500, channel 2 and name ABC gives
                // J1939:Baud=500,Channel=2,Name=ABC.
                if (AdvancedShowHideState || useBaud)
                    baudParameter = ":Baud=" + RP1210Baud;
                string cs = RP1210ProtocolString;
                // A protocol string that starts with NULL gets no baud or channel options, but a
                // device name is still appended.
                if (!RP1210ProtocolString.StartsWith("NULL"))
                    cs += baudParameter + channelParameter;
                if (!string.IsNullOrEmpty(SpecificDeviceName))
                    cs += ",Name=" + SpecificDeviceName;
                string PCtoDeviceNetworkMsg = "RP1210 Protocol Connection String - " + cs + "\n";
                // The leading newline starts a fresh status-bar line, which the timer's dots then
                // extend while the connect runs.
                AppendNetworkMsgs("\nConnecting (" + cs + ")");
                connectWorker = new RP1210ConnectWorker(this, RP1210Vendor, RP1210DeviceID, cs);
                PCToVDADetails = PCtoDeviceNetworkMsg;  // put into indicator bar
                }
            catch (System.Exception e)
                {
                Rp1210ConnectFailed(e.Message);
                }
            }

        /// <summary>
        /// Calls the DLL only while a client ID of 0 or more is held, and writes -1 afterwards.
        /// With no connection, it only clears the vehicle status.
        /// </summary>
        public void RP1210Disconnect()
            {
            try
                {
                short clientID = RP1210ClientConnectionID;
                if (clientID >= 0)
                    {
                    RP1210Api rp = new RP1210Api(RP1210Vendor + ".dll");
                    rp.RP1210_ClientDisconnect(clientID);
                    RP1210ClientConnectionID = -1;
                    }
                }
            catch (RP1210Exception e)
                {
                // An RP1210Exception reaches the caller, leaving the client ID unchanged and
                // skipping the vehicle status reset below.
                throw e;
                }
            // clear vehicle connect state on each disconnect and reconnect
            InitVehicleConnectStatus();
            }

        /// <summary>
        /// Returns the DLL's text for an error code. Failures are turned into a message string
        /// rather than thrown, so callers can always display the result.
        /// </summary>
        public string RP1210GetErrorMsg(Int16 err)
            {
            try
                {
                RP1210Api rp = new RP1210Api(RP1210Vendor + ".dll");
                return rp.RP1210_GetErrorMsg(err);
                }
            catch (RP1210Exception e)
                {
                return "RP1210GetErrorMsg: " + e.rp1210ErrorCode;
                }
            catch (Exception e)
                {
                return "RP1210GetErrorMsg: " + e.ToString();
                }
            }

        /// <summary>
        /// Starts a new receive check on this view model and always returns true; the result of the
        /// check is not returned here. The checker replaces any earlier one held in rxCommsCheck.
        /// </summary>
        public bool RP1210CommsCheck()
            {
            rxCommsCheck = new RP1210RxCommsChecker(this, true);
            return true;
            }
        /// <summary>
        /// Cancellation is only requested, and only when a check exists and is still busy.
        /// </summary>
        public void RP1210CancelCommsCheck()
            {
            if (rxCommsCheck != null && rxCommsCheck.IsBusy)
                rxCommsCheck.CancelAsync();
            }
        public bool RP1210CommsCheckBusy()
            {
            if (rxCommsCheck != null && rxCommsCheck.IsBusy)
                return true;
            return false;
            }

        /// <summary>
        /// Always returns true. The new RP1210AutoScan replaces any earlier one held in autoScan.
        /// </summary>
        public bool RP1210RunAutoScan()
            {
            autoScan = new RP1210AutoScan(this);
            return true;
            }
        
        /// <summary>
        /// Clearing the INI status also clears the DLL status, in the same way that
        /// VendorIniFileState always sets both.
        /// </summary>
        public void InitIniAccessStatus()
            {
            VendorIniStatus = null;
            InitDllAccessStatus();
            }
        public void InitDllAccessStatus()
            {
            VendorDLLStatus = null;
            }
        /// <summary>
        /// Clears the device icon and the two PC links.
        /// </summary>
        public void InitDeviceConnectStatus()
            {
            VendorDeviceStatus = null;
            InitPCToDeviceState();
            InitDeviceToPCState();
            }
        /// <summary>
        /// Clears the vehicle icon and both vehicle links. It is called on every disconnect and
        /// after a successful connect.
        /// </summary>
        public void InitVehicleConnectStatus()
            {
            VendorVehicleStatus = null;
            InitDeviceToVehicleState();
            InitVehicleToDeviceState();
            }
        public bool IsVehicleConnected()
            {
            // Compares the brush by reference with ElroLioGreen, so the status must have been set
            // through VehicleConnectState.
            return VendorVehicleStatus != null && (VehicleConnectionInfoColor == ElroLioGreen);
            }
        /// <summary>
        /// A green INI status also enables the test through DllAccessState; the vendor setter
        /// relies on its later DLL check to revert that when the DLL fails.
        /// </summary>
        public void VendorIniFileState(bool pass)
            {
            string passfail = pass == true ? "VSO_Checkmark_green_20x_24x.png" : "Cancel.ico";
            VendorIniStatus = new BitmapImage(new Uri("pack://application:,,,/Images/" + passfail));
            VendorInfoColor = pass == true ? ElroLioGreen : ElroLioRed;
            DllAccessState(pass);  // set DLL status based on INI status so we don't try to open DLL of bad path
            }
        /// <summary>
        /// Besides the icon and brush, this decides whether a test may start. EnableTest becomes
        /// true only when the DLL passed and no auto scan is running, and its setter refreshes the
        /// selection controls. Debug details are shown only on a pass.
        /// </summary>
        public void DllAccessState(bool pass)
            {
            string passfail = pass == true ? "VSO_Checkmark_green_20x_24x.png" : "Cancel.ico";
            VendorDLLStatus = new BitmapImage(new Uri("pack://application:,,,/Images/" + passfail));
            DLLInfoColor = pass == true ? ElroLioGreen : ElroLioRed;
            EnableTest = pass && !AutoScanActive;
            showDebugDetails = (pass == true) ? Visibility.Visible : Visibility.Collapsed;
            }
        /// <summary>
        /// Sets the device icon and brush. RP1210ConnectDone sets a pass after the version read,
        /// and Rp1210ConnectFailed sets a fail.
        /// </summary>
        public void DeviceConnectState(bool pass)
            {
            string passfail = pass == true ? "VSO_Checkmark_green_20x_24x.png" : "Cancel.ico";
            VendorDeviceStatus = new BitmapImage(new Uri("pack://application:,,,/Images/" + passfail));
            DeviceInfoColor = pass == true ? ElroLioGreen : ElroLioRed;
            }
        /// <summary>
        /// The brush set here is the one IsVehicleConnected compares with ElroLioGreen.
        /// </summary>
        public void VehicleConnectState(bool pass)
            {
            string passfail = pass == true ? "VSO_Checkmark_green_20x_24x.png" : "Cancel.ico";
            VendorVehicleStatus = new BitmapImage(new Uri("pack://application:,,,/Images/" + passfail));
            VehicleConnectionInfoColor = pass == true ? ElroLioGreen : ElroLioRed;
            }



        #endregion
        #region variables



        /// <summary>
        /// Shared static brushes. Pass checks compare brushes by reference, so a new brush of the
        /// same colour would not count as green.
        /// </summary>
        public static SolidColorBrush ElroLioGreen = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF05954B"));
        public static SolidColorBrush ElroLioRed = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFA1260C"));

        /// <summary>
        /// Held in a field so that the System.Threading.Timer stays referenced, and keeps ticking,
        /// for the life of the view model. Ticks run on thread-pool threads.
        /// </summary>
        private Timer updateTimer;
        /// <summary>
        /// Guards _NetworkMsgs and _LastNetworkMsgLine in AppendNetworkMsgs.
        /// </summary>
        private readonly object networkMsgsLock = new object();

        private ImageSource vendorIniStatus;
        private ImageSource vendorDLLStatus;
        private ImageSource vendorDeviceStatus;
        private ImageSource vendorVehicleStatus;
        private Visibility showIniDetailsButton;
        private Visibility showDLLDetailsButton;
        private Visibility showDeviceDetailsButton;
        private Visibility showVehicleDetailsButton;
        private ImageSource _PCToDeviceStatusImage;
        private ImageSource _DeviceToPCStatusImage;
        private ImageSource _DeviceToVehicleStatusImage;
        private ImageSource _VehicleToDeviceStatusImage;
        private Visibility _showPCToDeviceDetailsButton;
        private Visibility _ShowDeviceToPCDetailsButton;
        private Visibility _showDeviceToVehicleDetailsButton;
        private Visibility _showVehicleToDeviceDetailsButton;
        private Visibility _showSummaryButton;
        private Visibility _showDebugDetails;
        private SolidColorBrush _PCToDeviceDetailsColor;
        private SolidColorBrush _DeviceToPCDetailsColor;
        private SolidColorBrush _DeviceToVehicleDetailsColor;
        private SolidColorBrush _VehicleToDeviceDetailsColor;
        private string _RP1210Vendor;
        private string _VendorFileName;
        private string _RP1210ProtocolID;
        private string _Baud;
        private string _channel;
        private string _specificDeviceName;
        private int _VendorDebugLevel;
        private string _VendorDebugFileName;
        private int _VendorDebugMode;
        private int _VendorDebugFileSize;
        private bool _VendorSettingsDirty;
        private SolidColorBrush _SystemInfoColor;
        private SolidColorBrush _VendorInfoColor;
        private SolidColorBrush _DLLInfoColor;
        private SolidColorBrush _DeviceInfoColor;
        private SolidColorBrush _VehicleConnectionInfoColor;


        private string _SystemInfo;
        private string _NetworkMsgs = "";
        private string _CommsTestStatusText = "";
        private string _LastNetworkMsgLine = "";
        private string _FullSystemInfo = "";
        private string _VendorInfo = "";
        private string _DLLInfo = "";
        private string _DeviceDetails = "";
        private string _VehicleConnectionDetails = "";
        private string _PCToVDADetails = "";
        private string _VDAToPCDetails = "";
        private string _VDAToVehicleDetails = "";
        private string _VehicleToVDADetails = "";

        private Visibility _AdvancedVisibility;
        private ImageSource _AdvancedShowHideImage;
        private string _AdvancedShowHideText;
        private bool _AdvancedShowHideState;
        private Visibility _AdvancedButtonVisibility;

        private bool _AutoScanMode;
        private bool _EnableVendorSelection;
        private bool _EnableDeviceSelection;
        private bool _EnableProtocolSelection;
        private bool _EnableChannelSelection;
        private bool _EnableBaudSelection;
        private bool _EnableTest;
        private bool _TestActive;
        private bool _AutoScanActive;

        #endregion
        /// <summary>
        /// Runs every 100 ms on a thread-pool thread. While either long-operation flag is set it
        /// adds one dot, so a connect that takes 2 seconds adds about 20 dots to the current line.
        /// </summary>
        private void Timer_Tick(object sender)
            {
            if (updateLongOp || updateLongOp_AutoScan)
                AppendNetworkMsgs(".");
            }

        /// <summary>
        /// Picks the popup from two link results. PC and vehicle both green give the good popup; PC
        /// green with vehicle not green gives the warning popup; a failed or cleared PC link gives
        /// the bad popup whatever the vehicle shows. A link counts only if its arrow image is set
        /// and its brush is the ElroLioGreen instance.
        /// </summary>
        public void DisplayTestResults()
            {
            bool pcPass = PCToDeviceStatusImage != null && PCToDeviceDetailsColor == ElroLioGreen;
            bool vehiclePass = VehicleToDeviceStatusImage != null && VehicleToDeviceDetailsColor == ElroLioGreen;
            Window resultsWin = null;

            if (pcPass==true && vehiclePass==true)
                resultsWin = new ResultPopupGoodControl();
            else if (pcPass == true && vehiclePass == false)
                resultsWin = new ResultPopupWarningControl();
            else
                resultsWin = new ResultPopupBadControl();

            if (resultsWin != null)
                {
                // The popup is owned by the main window and shown modally, so this call blocks
                // until it closes, and the summary button appears only after that.
                resultsWin.Owner = Application.Current.MainWindow;
                // The popup shows this run's verdict, links, details and log.
                resultsWin.DataContext = this;
                resultsWin.ShowDialog();
                ShowSummaryButton = Visibility.Visible;
                }
            }

        /// <summary>
        /// Reads the API, DLL and firmware versions for the current client ID into 100-character
        /// buffers, and writes the combined text to DeviceDetails and VDAToPCDetails. Any exception
        /// yields false with no log entry, in which case RP1210ConnectDone leaves the device and
        /// link statuses cleared.
        /// </summary>
        public bool ReadDeviceVersion()
            {
            try
                {
                RP1210Api rp = new RP1210Api(RP1210Vendor + ".dll");
                StringBuilder apiVersion = new StringBuilder(100);
                StringBuilder dllVersion = new StringBuilder(100);
                StringBuilder fwVersion = new StringBuilder(100);
                rp.RP1210_ReadDetailedVersion(RP1210ClientConnectionID, apiVersion, dllVersion, fwVersion);
                string devDetail = "Device Name: " + RP1210DeviceName + "\nAPI = " + apiVersion + "\nDLL = " + dllVersion + "\nFW = " + fwVersion;
                DeviceDetails = devDetail;
                if (addDeviceDetailsToLogUponConnect)
                    AppendNetworkMsgs(devDetail + "\n\n");
                VDAToPCDetails = devDetail;
                return true;
                }
            catch (RP1210Exception e)
                {
                }
            catch (Exception e)
                {
                }
            return false;
            }
        /// <summary>
        /// Callback for a successful connect. It stores the client ID and, only if the device
        /// version can be read, marks the device and both PC links green and clears the vehicle
        /// status for a new check. A requested receive check starts even when the version read
        /// failed, and TestActive is not changed here.
        /// </summary>
        public void RP1210ConnectDone(Int16 connectionID)
            {
            RP1210ClientConnectionID = connectionID;
            if (ReadDeviceVersion())
                {
                DeviceConnectState(true);         
                PCToDeviceState(true);
                DeviceToPCState(true);
                InitVehicleConnectStatus();
                }
            if (checkForCommsUponConnect)
                {
                RP1210CommsCheck();
                }
            // Both flags are reset here, so the next connect starts clean and the dots stop.
            checkForCommsUponConnect = false;
            updateLongOp = false;
            }
        /// <summary>
        /// Failure path for a connect, also used by the catch in RP1210Connect. It ends the test,
        /// marks the device and the PC-to-device link red, clears the other links, logs the error
        /// as its own line and, outside an auto scan, opens the result popup. With the PC link red,
        /// DisplayTestResults always chooses the bad popup.
        /// </summary>
        public void Rp1210ConnectFailed(string error)
            {
            checkForCommsUponConnect = false;

            TestActive = false;
            updateLongOp = false;
            DeviceConnectState(false);
            PCToDeviceState(false);
            InitDeviceToPCState();
            InitVehicleConnectStatus();
            string networkMsg = error + "\n";
            AppendNetworkMsgs(networkMsg);
            PCToVDADetails = networkMsg;
            if (!AutoScanActive)
                DisplayTestResults();
            }



        /// <summary>
        /// Closes any open client connection. The finalizer calls this method, and an
        /// RP1210Exception from the disconnect reaches the caller.
        /// </summary>
        public void Cleanup()
            {
            RP1210Disconnect();
            }
        }
    }
