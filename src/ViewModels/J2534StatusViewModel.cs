/*
 * Holds the state behind a WPF status panel for a J2534 pass-through connection test: the vendor
 * ini and DLL checks, the device and vehicle link indicators, a growing network message log, and
 * whether the settings controls are enabled. One instance is shared through the application
 * resources, and every bound property raises PropertyChanged through SetProperty. A connect starts
 * in J2534Connect, which clears the indicators, closes any earlier connection and builds a
 * J2534ConnectWorker from the vendor, device id, protocol id and baud, passing this object as its
 * target. J2534ConnectDone or J2534ConnectFailed then set the link arrows, and may start a receive
 * comms check or show the result popup. A 100 ms thread-pool timer appends dots to the log while a
 * long-operation flag is set, which is why the log append takes a lock.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VDAValidationTool.Test_Control;
using J2534;

namespace VDAValidationTool.ViewModels
{
    /// <summary>
    /// Implements IJ2534ConnectDone and is handed as this to J2534ConnectWorker and
    /// J2534RxCommsChecker. Connect outcomes are handled in J2534ConnectDone and J2534ConnectFailed
    /// below.
    /// </summary>
    public class J2534StatusViewModel : INotifyPropertyChanged, IJ2534ConnectDone
    {
        /// <summary>
        /// Set only by J2534CommsCheck. The cancel and busy checks treat null as no check running.
        /// </summary>
        J2534RxCommsChecker rxCommsCheck = null;

        /// <summary>
        /// Replaced by each J2534Connect without the earlier worker being read or stopped.
        /// </summary>
        J2534ConnectWorker connectWorker = null;
        /// <summary>
        /// Stored by J2534Connect and read once in J2534ConnectDone, which then clears it.
        /// J2534ConnectFailed also clears it, so a failed connect cannot leave a comms check
        /// pending for the next success.
        /// </summary>
        bool checkForCommsUponConnect = false;
        /// <summary>
        /// Read by ReadDeviceVersion to decide whether the version text is also appended to the
        /// network log.
        /// </summary>
        bool addDeviceDetailsToLogUponConnect = false;
        /// <summary>
        /// While either flag is true, Timer_Tick appends a dot every 100 ms. updateLongOp is set by
        /// ConnectAndCheckForComms and cleared by both J2534ConnectDone and J2534ConnectFailed.
        /// These fields are read on the timer thread without a lock.
        /// </summary>
        public bool updateLongOp_AutoScan;
        public bool updateLongOp;
        /// <summary>
        /// Kept in a field so the timer stays referenced and keeps firing for the life of the view
        /// model.
        /// </summary>
        System.Threading.Timer updateTimer;
        /// <summary>
        /// Only AppendNetworkMsgs takes this lock. The NetworkMsgs and LastNetworkMsgLine setters
        /// write the same fields without it.
        /// </summary>
        readonly object networkMsgsLock = new object();

        public event PropertyChangedEventHandler PropertyChanged;

        #region Singleton

        /// <summary>
        /// Looks up the entry keyed J2534StatusViewModel in the application resources. The as cast
        /// yields null if that entry is missing or holds another type, so every caller shares the
        /// one instance created there.
        /// </summary>
        public static J2534StatusViewModel GetViewModel()
        {
            return Application.Current.Resources["J2534StatusViewModel"] as J2534StatusViewModel;
        }

        #endregion

        #region PropertyChanged
        /// <summary>
        /// Returns true when it stored the value and raised PropertyChanged for the calling
        /// property name. With alwaysUpdate false, a value equal by object.Equals changes nothing
        /// and raises no event. With true, the event fires even for an unchanged value, so bindings
        /// re-read getters such as EnableTest that are computed from other flags.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, bool alwaysUpdate = false, [CallerMemberName] String propertyName = null)
        {
            if (object.Equals(storage, value) && !alwaysUpdate)
                return false;

            storage = value;
            // Ensure subscribers are handled properly.
            this.OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged([CallerMemberName] String propertyName = null)
        {
            // Copies the delegate first, so a handler removed on another thread between the null
            // check and the call cannot leave a null to invoke.
            PropertyChangedEventHandler eh = PropertyChanged;
            if (eh != null)
                eh(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Constructor/Destructor

        /// <summary>
        /// Starts the dot timer first, then seeds the display state. Assigning the empty strings
        /// runs the SystemInfo and FullSystemInfo setters, which build the real text. An exception
        /// in any step skips the remaining steps and is not rethrown, so those properties keep
        /// their field defaults.
        /// </summary>
        public J2534StatusViewModel()
        {
            try
            {
                //init update timer. used for displaying activity for long ops
                updateTimer = new System.Threading.Timer(Timer_Tick, null, 100, 100);
                updateLongOp = false;
                updateLongOp_AutoScan = false;

                // Both setters ignore the assigned value and query SystemInformation instead.
                SystemInfo = "";
                FullSystemInfo = "";
                SystemInfoColor = ElroLioGreen;

                // Setting false runs the collapse branch, which also loads the right-chevron image
                // and the show text.
                AdvancedShowHideState = false;

                // Setting false makes the advanced toggle button visible and lets protocol
                // selection follow the test flags alone.
                AutoScanMode = false;

                LastNetworkMsgLine = "";
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Finalizer; closes any open client connection through Cleanup. A failure is dropped
        /// here, as an exception on the finalizer thread would end the process.
        /// </summary>
        ~J2534StatusViewModel()
        {
            try
            {
                Cleanup();
            }
            catch (Exception) { }
        }


        #endregion

        public Visibility ShowSummaryButton
        {
            get { return _showSummaryButton; }
            set
            {
                // Always raises the change notice, even when the same visibility is set again.
                SetProperty(ref _showSummaryButton, value, true);
            }
        }

        #region Config State Controls
        /// <summary>
        /// The getter combines three flags, so the bound value is false during a test or an auto
        /// scan whatever was stored. The setter forwards the same value to the five selection
        /// setters. Their getters ignore the stored fields and compute from the activity flags; the
        /// protocol, channel and baud setters always notify, while vendor and device notify only
        /// when their stored value changes.
        /// </summary>
        public bool EnableTest
        {
            get { return _EnableTest && !_TestActive && !_AutoScanActive; }
            set
            {
                SetProperty(ref _EnableTest, value, true);

                EnableVendorSelection = value;
                EnableDeviceSelection = value;
                EnableProtocolSelection = value;
                EnableChannelSelection = value;
                EnableBaudSelection = value;
            }
        }

        /// <summary>
        /// Setting it re-derives EnableTest, which cascades to every selection control. Example:
        /// TestActive = true with AutoScanActive false sets EnableTest false, and all five
        /// selection getters then return false.
        /// </summary>
        public bool TestActive
        {
            get { return _TestActive; }
            set
            {
                SetProperty(ref _TestActive, value, true);

                EnableTest = !value && !AutoScanActive;
            }
        }

        /// <summary>
        /// Mirrors TestActive. Both setters recompute EnableTest from the same pair of flags, so
        /// either order of changes ends in the same state.
        /// </summary>
        public bool AutoScanActive
        {
            get { return _AutoScanActive; }
            set
            {
                SetProperty(ref _AutoScanActive, value, true);

                EnableTest = !TestActive && !value;
            }
        }

        /// <summary>
        /// Only the activity flags decide the result; _EnableVendorSelection is written but never
        /// read. The device, channel and baud selections follow the same pattern.
        /// </summary>
        public bool EnableVendorSelection
        {
            get { return !AutoScanActive && !TestActive; }
            set
            {
                SetProperty(ref _EnableVendorSelection, value);
            }
        }

        public bool EnableDeviceSelection
        {
            get { return !AutoScanActive && !TestActive; }
            set
            {
                SetProperty(ref _EnableDeviceSelection, value);
            }
        }

        /// <summary>
        /// Also false in auto-scan mode, so choosing that mode locks the protocol choice even while
        /// nothing is running.
        /// </summary>
        public bool EnableProtocolSelection
        {
            get { return !AutoScanMode && !AutoScanActive && !TestActive; }
            set
            {
                SetProperty(ref _EnableProtocolSelection, value, true);
            }
        }

        public bool EnableChannelSelection
        {
            get { return !AutoScanActive && !TestActive; }
            set
            {
                SetProperty(ref _EnableChannelSelection, value, true);
            }
        }

        public bool EnableBaudSelection
        {
            get { return !AutoScanActive && !TestActive; }
            set
            {
                SetProperty(ref _EnableBaudSelection, value, true);
            }
        }

        /// <summary>
        /// Turning the mode on closes the advanced panel and hides its toggle button. Turning it
        /// off only shows the button again and leaves the panel closed.
        /// </summary>
        public bool AutoScanMode
        {
            get { return _AutoScanMode; }
            set
            {
                SetProperty(ref _AutoScanMode, value);

                EnableProtocolSelection = !value;

                if (value)
                {
                    AdvancedShowHideState = false;
                    AdvancedButtonVisibility = Visibility.Collapsed;
                }
                else
                    AdvancedButtonVisibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Drives panel visibility, chevron image and toggle text together. J2534Connect also reads
        /// this flag to decide whether the channel and baud go into the connection string.
        /// </summary>
        public bool AdvancedShowHideState
        {
            get { return _AdvancedShowHideState; }
            set
            {
                SetProperty(ref _AdvancedShowHideState, value);

                if (value)
                {
                    AdvancedVisibility = Visibility.Visible;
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

        public string AdvancedShowHideText
        {
            get { return _AdvancedShowHideText; }
            set { SetProperty(ref _AdvancedShowHideText, value); }
        }

        public ImageSource AdvancedShowHideImage
        {
            get { return _AdvancedShowHideImage; }
            set { SetProperty(ref _AdvancedShowHideImage, value); }
        }

        public Visibility AdvancedVisibility
        {
            get { return _AdvancedVisibility; }
            set
            {
                SetProperty(ref _AdvancedVisibility, value);
            }
        }

        public Visibility AdvancedButtonVisibility
        {
            get { return _AdvancedButtonVisibility; }
            set
            {
                SetProperty(ref _AdvancedButtonVisibility, value);
            }
        }

        // System Info
        string _SystemInfo;
        /// <summary>
        /// Example: on each set the stored text becomes the OS line, a newline, then processor and
        /// memory joined by a comma.
        /// </summary>
        public string SystemInfo
        {
            get { return _SystemInfo; }
            set
            {
                SetProperty(ref _SystemInfo, SystemInformation.GetSystemInfo_OS()
                    + "\n" + SystemInformation.GetSystemInfo_Processor()
                    + "," + SystemInformation.GetSystemInfo_Memory());
            }
        }

        Visibility _AdvancedVisibility;
        ImageSource _AdvancedShowHideImage;
        string _AdvancedShowHideText;
        bool _AdvancedShowHideState;
        Visibility _AdvancedButtonVisibility;

        bool _AutoScanMode = false;

        bool _EnableVendorSelection;
        bool _EnableDeviceSelection;
        bool _EnableProtocolSelection;
        bool _EnableChannelSelection;
        bool _EnableBaudSelection;
        bool _EnableTest;
        bool _TestActive;
        bool _AutoScanActive;

        #endregion // Config Control


        #region Health Indictors

        ImageSource vendorIniStatus;
        ImageSource vendorDLLStatus;
        ImageSource vendorDeviceStatus;
        ImageSource vendorVehicleStatus;

        Visibility showIniDetailsButton;
        Visibility showDLLDetailsButton;
        Visibility showDeviceDetailsButton;
        Visibility showVehicleDetailsButton;

        ImageSource _PCToDeviceStatusImage;
        ImageSource _DeviceToPCStatusImage;
        ImageSource _DeviceToVehicleStatusImage;
        ImageSource _VehicleToDeviceStatusImage;

        Visibility _showPCToDeviceDetailsButton;
        Visibility _ShowDeviceToPCDetailsButton;
        Visibility _showDeviceToVehicleDetailsButton;
        Visibility _showVehicleToDeviceDetailsButton;
        Visibility _showSummaryButton;

        Visibility _showDebugDetails;

        SolidColorBrush _PCToDeviceDetailsColor;
        SolidColorBrush _DeviceToPCDetailsColor;
        SolidColorBrush _DeviceToVehicleDetailsColor;
        SolidColorBrush _VehicleToDeviceDetailsColor;

        string _J2534Vendor;        // j2534 vendor (PEAK, etc)
        string _VendorFileName;     // full ppath to vendor ini file
        ProtocolId _J2534ProtocolID;
        string _Baud;
        string _channel;

        int _VendorDebugLevel;
        string _VendorDebugFileName;
        int _VendorDebugMode;
        int _VendorDebugFileSize;

        /// <summary>
        /// 65535 marks "no open connection". J2534Disconnect compares against it and writes it back
        /// after closing.
        /// </summary>
        uint _J2534ClientConnectionID = 65535u;    // returned from PassThruConnect();
        uint _J2534DeviceID = 65535u;              // parameter for PassThruConnect();

        /// <summary>
        /// Grows without limit as messages and timer dots are appended.
        /// </summary>
        string _NetworkMsgs = string.Empty;

        SolidColorBrush _SystemInfoColor;
        SolidColorBrush _VendorInfoColor;
        SolidColorBrush _DLLInfoColor;
        SolidColorBrush _DeviceInfoColor;
        SolidColorBrush _VehicleConnectionInfoColor;

        string _CommsTestStatusText = string.Empty;
        string _LastNetworkMsgLine = string.Empty;
        string _FullSystemInfo = string.Empty;

        // detailed info
        string _VendorInfo = string.Empty;
        string _DLLInfo = string.Empty;
        string _DeviceDetails = string.Empty;
        string _VehicleConnectionDetails = string.Empty;

        // shown in Verbose log
        string _PCToVDADetails = string.Empty;
        string _VDAToPCDetails = string.Empty;
        string _VDAToVehicleDetails = string.Empty;
        string _VehicleToVDADetails = string.Empty;

        /// <summary>
        /// Pass and fail colours for every indicator. Status checks in this class compare brushes
        /// by reference against these exact instances, so indicator colours must be assigned from
        /// these fields to count as a pass.
        /// </summary>
        public static SolidColorBrush ElroLioGreen = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF05954B"));
        public static SolidColorBrush ElroLioRed = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFA1260C"));

        public SolidColorBrush SystemInfoColor
        {
            get { return _SystemInfoColor; }
            set
            {
                SetProperty(ref _SystemInfoColor, value);
            }
        }

        /// <summary>
        /// When the application resource UpdateCheckTextColor holds a brush, it overrides the
        /// stored value, and what the setter stores is not shown until that resource is absent.
        /// </summary>
        public SolidColorBrush VendorInfoColor
        {
            get
            {
                SolidColorBrush color = (SolidColorBrush)Application.Current.Resources["UpdateCheckTextColor"];
                if (color != null)
                    return color;

                return _VendorInfoColor;
            }
            set
            {
                SetProperty(ref _VendorInfoColor, value);
            }
        }

        public SolidColorBrush DLLInfoColor
        {
            get { return _DLLInfoColor; }
            set
            {
                SetProperty(ref _DLLInfoColor, value);
            }
        }

        public SolidColorBrush DeviceInfoColor
        {
            get { return _DeviceInfoColor; }
            set
            {
                SetProperty(ref _DeviceInfoColor, value);
            }
        }

        public SolidColorBrush VehicleConnectionInfoColor
        {
            get { return _VehicleConnectionInfoColor; }
            set
            {
                SetProperty(ref _VehicleConnectionInfoColor, value);
            }
        }

        /// <summary>
        /// Replaces the whole log without networkMsgsLock and without updating LastNetworkMsgLine.
        /// </summary>
        public string NetworkMsgs
        {
            get { return _NetworkMsgs; }
            set
            {
                SetProperty(ref _NetworkMsgs, value);
            }
        }

        public string LastNetworkMsgLine
        {
            get { return _LastNetworkMsgLine; }
            set
            {
                SetProperty(ref _LastNetworkMsgLine, value);
            }
        }

        /// <summary>
        /// Writes the fields directly and raises both notifications every time, even when nothing
        /// changes. Timer_Tick also calls this from a thread-pool thread, so each append holds
        /// networkMsgsLock.
        /// </summary>
        public void AppendNetworkMsgs(string msgs)
        {
            lock (networkMsgsLock)
            {
                _NetworkMsgs += msgs;
                OnPropertyChanged("NetworkMsgs");

                // Takes the text from the last newline onward and turns newlines into spaces.
                // Example: "a\nConnecting (X).." becomes " Connecting (X)..". With no newline,
                // LastIndexOf gives -1, Math.Max raises it to 0, and the whole log is used.
                var s = _NetworkMsgs.Substring(Math.Max(_NetworkMsgs.LastIndexOf("\n"), 0)).Replace('\n', ' ');

                _LastNetworkMsgLine = s;

                OnPropertyChanged("LastNetworkMsgLine");
            }
        }

        public string CommsTestStatusText
        {
            get { return _CommsTestStatusText; }
            set
            {
                SetProperty(ref _CommsTestStatusText, value);
            }
        }

        public void AppendCommsTestStatusText(string text)
        {
            // Neither append method takes a lock, and each raises a change only for
            // CommsTestStatusText.
            _CommsTestStatusText += text;
            OnPropertyChanged("CommsTestStatusText");
        }

        public void AppendCommsTestStatusTextLine(string text)
        {
            _CommsTestStatusText = _CommsTestStatusText + text + "\n";
            OnPropertyChanged("CommsTestStatusText");
        }






        /////////////////

        public ImageSource VendorIniStatus
        {
            get { return vendorIniStatus; }
            set
            {
                // A null image means not checked yet. It sets the details button to Hidden, which
                // keeps its layout space, and any image makes it Visible. The DLL, device and
                // vehicle status setters below follow the same rule.
                SetProperty(ref vendorIniStatus, value);

                ShowIniDetailsButton = (value == null) ? Visibility.Hidden : Visibility.Visible;
            }
        }

        public ImageSource VendorDLLStatus
        {
            get { return vendorDLLStatus; }
            set
            {
                SetProperty(ref vendorDLLStatus, value);

                ShowDLLDetailsButton = (value == null) ? Visibility.Hidden : Visibility.Visible;
            }
        }

        public ImageSource VendorDeviceStatus
        {
            get { return vendorDeviceStatus; }
            set
            {
                SetProperty(ref vendorDeviceStatus, value);

                ShowDeviceDetailsButton = (value == null) ? Visibility.Hidden : Visibility.Visible;
            }
        }

        public ImageSource VendorVehicleStatus
        {
            get { return vendorVehicleStatus; }
            set
            {
                SetProperty(ref vendorVehicleStatus, value);

                ShowVehicleDetailsButton = (value == null) ? Visibility.Hidden : Visibility.Visible;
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





        public ImageSource PCToDeviceStatusImage
        {
            get { return _PCToDeviceStatusImage; }
            set
            {
                // Same null-to-hidden rule for the four link arrows. Their button setters notify
                // even when the visibility is unchanged.
                SetProperty(ref _PCToDeviceStatusImage, value);

                ShowPCToDeviceDetailsButton = ((value == null) ? Visibility.Hidden : Visibility.Visible);
            }
        }

        public ImageSource DeviceToPCStatusImage
        {
            get { return _DeviceToPCStatusImage; }
            set
            {
                SetProperty(ref _DeviceToPCStatusImage, value);

                ShowDeviceToPCDetailsButton = ((value == null) ? Visibility.Hidden : Visibility.Visible);
            }
        }

        public ImageSource DeviceToVehicleStatusImage
        {
            get { return _DeviceToVehicleStatusImage; }
            set
            {
                SetProperty(ref _DeviceToVehicleStatusImage, value);

                ShowDeviceToVehicleDetailsButton = ((value == null) ? Visibility.Hidden : Visibility.Visible);
            }
        }

        public ImageSource VehicleToDeviceStatusImage
        {
            get { return _VehicleToDeviceStatusImage; }
            set
            {
                SetProperty(ref _VehicleToDeviceStatusImage, value);

                ShowVehicleToDeviceDetailsButton = ((value == null) ? Visibility.Hidden : Visibility.Visible);
            }
        }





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

        public Visibility showDebugDetails
        {
            get { return _showDebugDetails; }
            set
            {
                SetProperty(ref _showDebugDetails, value);
            }
        }



        public SolidColorBrush PCToDeviceDetailsColor
        {
            get { return _PCToDeviceDetailsColor; }
            set { SetProperty(ref _PCToDeviceDetailsColor, value); }
        }

        public SolidColorBrush DeviceToPCDetailsColor
        {
            get { return _DeviceToPCDetailsColor; }
            set { SetProperty(ref _DeviceToPCDetailsColor, value); }
        }

        public SolidColorBrush DeviceToVehicleDetailsColor
        {
            get { return _DeviceToVehicleDetailsColor; }
            set { SetProperty(ref _DeviceToVehicleDetailsColor, value); }
        }

        public SolidColorBrush VehicleToDeviceDetailsColor
        {
            get { return _VehicleToDeviceDetailsColor; }
            set { SetProperty(ref _VehicleToDeviceDetailsColor, value); }
        }


        /// <summary>
        /// Clears all four link arrows, which hides their details buttons. The PC-to-device step
        /// also hides the summary button.
        /// </summary>
        public void InitAllStatus()
        {
            InitPCToDeviceState();
            InitDeviceToPCState();
            InitDeviceToVehicleState();
            InitVehicleToDeviceState();
        }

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
        /// Picks a green or red arrow image by pass and sets the matching details colour to one of
        /// the shared brushes, which DisplayTestResults later compares. The top image serves the
        /// PC-to-device and device-to-vehicle links; the bottom image serves the two reverse
        /// directions.
        /// </summary>
        public void PCToDeviceState(bool pass)
        {
            string imageFileName = (pass ? "VVT_arrows_green-top.png" : "VVT_arrows_red-top.png");
            PCToDeviceStatusImage = new BitmapImage(new Uri("pack://application:,,,/Images/" + imageFileName));

            PCToDeviceDetailsColor = (pass ? ElroLioGreen : ElroLioRed);
        }

        public void DeviceToPCState(bool pass)
        {
            string imageFileName = (pass ? "VVT_arrows_green-bottom.png" : "VVT_arrows_red-bottom.png");
            DeviceToPCStatusImage = new BitmapImage(new Uri("pack://application:,,,/Images/" + imageFileName));

            DeviceToPCDetailsColor = (pass ? ElroLioGreen : ElroLioRed);
        }

        public void DeviceToVehicleState(bool pass)
        {
            string imageFileName = (pass ? "VVT_arrows_green-top.png" : "VVT_arrows_red-top.png");
            DeviceToVehicleStatusImage = new BitmapImage(new Uri("pack://application:,,,/Images/" + imageFileName));

            DeviceToVehicleDetailsColor = (pass ? ElroLioGreen : ElroLioRed);
        }

        public void VehicleToDeviceState(bool pass)
        {
            string imageFileName = (pass ? "VVT_arrows_green-bottom.png" : "VVT_arrows_red-bottom.png");
            VehicleToDeviceStatusImage = new BitmapImage(new Uri("pack://application:,,,/Images/" + imageFileName));

            VehicleToDeviceDetailsColor = (pass ? ElroLioGreen : ElroLioRed);
        }

        #endregion // Health Indictors

        #region Inits

        public void GetDebugInfoForVendor(string vendor)
        {
        }

        #endregion // Inits

        #region DLL Parameters

        /// <summary>
        /// The getter throws for null or empty, so every connect, disconnect and version read needs
        /// a vendor set first. J2534Connect and ReadDeviceVersion load the DLL named after it, for
        /// example vendor X loads X.dll.
        /// </summary>
        public string J2534Vendor
        {
            get
            {
                if ((_J2534Vendor == null) || (_J2534Vendor == ""))
                {
                    throw new Exception("J2534 Vendor not assigned");
                }
                return _J2534Vendor;
            }
            set
            {
                SetProperty(ref _J2534Vendor, value);
                // Takes the parent of the system folder. Example: with the system folder at
                // C:\Windows\System32 and vendor X, this gives C:\Windows\X.ini.
                VendorFileName = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.System)) + "\\" + value + ".ini";
                try
                {
                    // A missing file, or an exception from the check, marks both the ini and the
                    // DLL indicators failed, because VendorIniFileState passes its result on to
                    // DllAccessState. Only the missing-file case writes VendorInfo; a pass clears
                    // it.
                    if (!File.Exists(VendorFileName))
                    {
                        VendorInfo = "Failed reading vendor ini file " + VendorFileName;
                        VendorIniFileState(false);
                    }
                    else
                    {
                        VendorInfo = "";
                        VendorIniFileState(true);
                    }
                }
                catch (Exception)
                {
                    VendorIniFileState(false);
                }
            }
        }

        public string VendorFileName
        {
            get { return _VendorFileName; }
            set
            {
                SetProperty(ref _VendorFileName, value);
            }
        }

        public string VendorInfo
        {
            get { return _VendorInfo; }
            set
            {
                SetProperty(ref _VendorInfo, value);
            }
        }

        public string FullSystemInfo
        {
            get { return _FullSystemInfo; }
            set
            {
                // Ignores the assigned value. Each set rebuilds a longer text than SystemInfo,
                // with OS, processor and memory on separate lines followed by the .NET and Java
                // sections.
                SetProperty(ref _FullSystemInfo, SystemInformation.GetSystemInfo_OS()
                    + "\n" + SystemInformation.GetSystemInfo_Processor()
                    + "\n" + SystemInformation.GetSystemInfo_Memory()
                    + "\n\n.NET" + SystemInformation.GetDotNetInfo()
                    + "\n\n" + SystemInformation.GetJavaInfo());
            }
        }

        public int VendorDebugLevel
        {
            get { return _VendorDebugLevel; }
            set
            {
                SetProperty(ref _VendorDebugLevel, value);
            }
        }

        public string VendorDebugFileName
        {
            get { return _VendorDebugFileName; }
            set
            {
                SetProperty(ref _VendorDebugFileName, value);
            }
        }

        public int VendorDebugMode
        {
            get { return _VendorDebugMode; }
            set
            {
                SetProperty(ref _VendorDebugMode, value);
            }
        }

        public int VendorDebugFileSize
        {
            get { return _VendorDebugFileSize; }
            set
            {
                SetProperty(ref _VendorDebugFileSize, value);
            }
        }


        public string DLLInfo
        {
            get { return _DLLInfo; }
            set
            {
                SetProperty(ref _DLLInfo, value);
            }
        }

        // Device Connect details
        public string DeviceDetails
        {
            get { return _DeviceDetails; }
            set
            {
                SetProperty(ref _DeviceDetails, value);
            }
        }

        public string VehicleConnectionDetails
        {
            get { return _VehicleConnectionDetails; }
            set
            {
                SetProperty(ref _VehicleConnectionDetails, value);
            }
        }





        // Validation Details
        public string PCToVDADetails
        {
            get { return _PCToVDADetails; }
            set
            {
                SetProperty(ref _PCToVDADetails, value);
            }
        }

        public string VDAToPCDetails
        {
            get { return _VDAToPCDetails; }
            set
            {
                SetProperty(ref _VDAToPCDetails, value);
            }
        }

        public string VDAToVehicleDetails
        {
            get { return _VDAToVehicleDetails; }
            set
            {
                SetProperty(ref _VDAToVehicleDetails, value);
            }
        }

        public string VehicleToVDADetails
        {
            get { return _VehicleToVDADetails; }
            set
            {
                SetProperty(ref _VehicleToVDADetails, value);
            }
        }

        public uint J2534ClientConnectionID
        {
            get { return _J2534ClientConnectionID; }
            set
            {
                SetProperty(ref _J2534ClientConnectionID, value);
            }
        }

        public uint J2534DeviceID
        {
            get
            {
                if (_J2534DeviceID < 0)
                {
                    throw new Exception("RP1210 Device ID not assigned");
                }
                return _J2534DeviceID;
            }
            set
            {
                SetProperty(ref _J2534DeviceID, value);
            }
        }

        /// <summary>
        /// Fixed text. ReadDeviceVersion puts it at the head of the device details.
        /// </summary>
        public string J2534DeviceName
        {
            get
            {
                return "Not Implemented";
            }
        }

        /// <summary>
        /// Any nonzero id, including the 65535 reset value, calls J2534Disconnect before the new
        /// value is stored, even if the value is unchanged; only a real connection is closed. The
        /// same applies to J2534Baud and J2534Channel.
        /// </summary>
        public ProtocolId J2534ProtocolID
        {
            get { return _J2534ProtocolID; }
            set
            {
                if (_J2534ClientConnectionID > 0)
                    J2534Disconnect();

                SetProperty(ref _J2534ProtocolID, value);
            }
        }

        public string J2534ProtocolString
        {
            get
            {
                // The enum member name of the protocol id. J2534Connect uses it as the base of the
                // connection string and checks whether it starts with NULL.
                return _J2534ProtocolID.ToString();
            }
        }

        public string J2534Baud
        {
            // Held as text. J2534Connect converts it with Convert.ToUInt32 on every connect, even
            // when baud is left out of the connection string. A null value converts to 0, and
            // non-numeric text throws there.
            get { return _Baud; }
            set
            {
                if (_J2534ClientConnectionID > 0)
                    J2534Disconnect();

                SetProperty(ref _Baud, value);
            }
        }

        /// <summary>
        /// Throws while unset or empty. J2534Connect reads this only in advanced or auto-scan
        /// mode.
        /// </summary>
        public string J2534Channel
        {
            get
            {
                if ((_channel == null) || (_channel == ""))
                {
                    throw new Exception("Channel not assigned");
                }

                return _channel;
            }

            set
            {
                if (_J2534ClientConnectionID > 0)
                    J2534Disconnect();

                SetProperty(ref _channel, value);
            }
        }
        #endregion // DLL Parameters

        #region J2534 Control

        /// <summary>
        /// Locks the settings and starts the dots before connecting. J2534ConnectFailed clears
        /// both, also when the connect itself throws. On success, only the dots stop in
        /// J2534ConnectDone.
        /// </summary>
        public void ConnectAndCheckForComms(bool useBaud = false, bool addDeviceDetailsToLog = true)
        {
            // Set before connecting, so EnableTest and every selection getter already report false
            // while the worker runs.
            TestActive = true;

            updateLongOp = true;

            try
            {
                // Any exception, including a missing vendor or a baud that will not convert, ends
                // in J2534ConnectFailed, which resets TestActive and the dots.
                J2534Connect(true, useBaud, addDeviceDetailsToLog);
            }
            catch (Exception ex)
            {
                J2534ConnectFailed("J2534 Connection Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a protocol connection string for the log and the PC-to-device details, then
        /// creates the worker that makes the connection. It does not wait for the result, which
        /// arrives in J2534ConnectDone or J2534ConnectFailed.
        /// </summary>
        public void J2534Connect(bool checkForComms = false, bool useBaud = false, bool addDeviceDetailsToLog = true)
        {
            // Clearing all link arrows first means a connect that fails early leaves no pass
            // arrows from an earlier run.
            InitAllStatus();

            ShowSummaryButton = Visibility.Hidden;  // will show when test complete

            // use flag to store check for comms to do. We don't want to call J2534CommsCheck()
            // from within connect in case connect failed it will stop test and return

            checkForCommsUponConnect = checkForComms;

            addDeviceDetailsToLogUponConnect = addDeviceDetailsToLog;

            string safeDetails = "";

            // MUST CLOSE DEVICE BEFORE START. So dont even ask client id, just close it. 
            // Will try to close each time to make sure not bad client in the background
            //
            if (_J2534ClientConnectionID >= 0)
                J2534Disconnect();

            // J2534Vendor throws here when no vendor is set.
            J2534Api j2534 = new J2534Api(J2534Vendor + ".dll");

            string channelString = "";
            // The channel is added only in advanced or auto-scan mode. Reading J2534Channel there
            // throws if it is unset.
            if ((AdvancedShowHideState) || (AutoScanMode))
            {
                if ((J2534Channel != "") && (J2534Channel != "1")) // this if for 2.0 (and not 4.04), AdvancedShowHideState==true if PQM
                    channelString = ",Channel=" + J2534Channel;
            }

            string baudString = "";
            // Baud is added in advanced mode, or when the caller asks for it with useBaud.
            if (AdvancedShowHideState || useBaud)
                baudString = ":Baud=" + J2534Baud;

            string protocolConnectionString = J2534ProtocolString;
            // Example: protocol CAN, baud 500000 and channel 2 in advanced mode give
            // "CAN:Baud=500000,Channel=2". A protocol name starting with NULL stays bare.
            if (!J2534ProtocolString.StartsWith("NULL"))
            {
                protocolConnectionString = protocolConnectionString + baudString + channelString; // because CAN can have a baud and can have no baud
            }

            safeDetails = "J2534 Protocol Connection String - " + protocolConnectionString + "\n";

            // Starts a new log line; the timer dots then follow on that line, which
            // LastNetworkMsgLine shows.
            AppendNetworkMsgs("\nConnecting (" + protocolConnectionString + ")");

            // The connection string above is only logged and stored in PCToVDADetails. The worker
            // receives the vendor, device id, protocol id and baud.
            connectWorker = new J2534ConnectWorker(this, J2534Vendor, J2534DeviceID, J2534ProtocolID, Convert.ToUInt32(J2534Baud));

            PCToVDADetails = safeDetails;
        }

        /// <summary>
        /// Calls PassThruDisconnect only for a real connection, not for the 65535 marker. The id
        /// goes back to 65535 only after PassThruDisconnect returns. If it throws a
        /// J2534Exception, the id and the vehicle indicators stay unchanged.
        /// </summary>
        public void J2534Disconnect()
        {
            try
            {
                uint clientConnectionID = J2534ClientConnectionID;
                if (clientConnectionID != 65535u)
                {
                    J2534Api j2534 = new J2534Api(J2534Vendor + ".dll");

                    j2534.PassThruDisconnect(clientConnectionID);
                    J2534ClientConnectionID = 65535u;
                }
            }
            catch (J2534Exception ex)
            {
                throw ex;
            }
            // Runs on every call that does not throw, including when no connection was open. The
            // vehicle indicator and both vehicle arrows are therefore cleared each time.
            InitVehicleConnectStatus();
        }

        /// <summary>
        /// Casting a short to the enum does not check the value. ToString gives the member name for
        /// a defined code and the plain number otherwise; for example, an undefined 999 yields
        /// "999".
        /// </summary>
        public string J2534GetErrorMsg(short err)
        {
            try
            {
                J2534Err rxErr = (J2534Err)err;
                return rxErr.ToString();
            }
            catch (Exception ex)
            {
                return "J2534GetErrorMsg: " + ex.ToString();
            }
        }

        public bool J2534CommsCheck()
        {
            // Starts a new checker bound to this view model; any checker still running is not
            // cancelled first. The true return says nothing about the check's result.
            rxCommsCheck = new J2534RxCommsChecker(this, true);

            return true;
        }

        public void J2534CancelCommsCheck()
        {
            // CancelAsync is requested only while the checker is busy; a finished or absent
            // checker is left alone.
            if ((rxCommsCheck != null) && rxCommsCheck.IsBusy)
                rxCommsCheck.CancelAsync();
        }

        public bool J2534CommsCheckBusy()
        {
            // False when no check was ever started.
            return ((rxCommsCheck != null) && rxCommsCheck.IsBusy);
        }
        #endregion // J2534 Control

        #region All indicator statii

        public bool J2534RunAutoScan()
        {
            return true;
        }

        public void InitIniAccessStatus()
        {
            // Clearing the ini indicator also clears the DLL indicator, matching
            // VendorIniFileState, which sets both.
            VendorIniStatus = null;
            InitDllAccessStatus();
        }

        public void InitDllAccessStatus()
        {
            VendorDLLStatus = null;
        }

        public void InitDeviceConnectStatus()
        {
            // Clears the device indicator and both PC-device arrows; the vehicle indicators are
            // left as they are.
            VendorDeviceStatus = null;
            InitPCToDeviceState();
            InitDeviceToPCState();
        }

        public void InitVehicleConnectStatus()
        {
            // Called by every J2534Disconnect, and after a successful device version read, so the
            // vehicle side starts unknown on each new connection.
            VendorVehicleStatus = null;
            InitDeviceToVehicleState();
            InitVehicleToDeviceState();
        }

        public bool IsVehicleConnected()
        {
            // SolidColorBrush has no == overload, so this is a reference check. A status counts as
            // connected only if it was set from the ElroLioGreen field, not from an equal brush
            // built elsewhere.
            return ((VendorVehicleStatus != null) && (VehicleConnectionInfoColor == ElroLioGreen));
        }

        public void VendorIniFileState(bool pass)
        {
            // A pass shows the green check and the shared pass brush, a fail shows the cancel icon
            // and the fail brush. DllAccessState is then given the same result, so the DLL
            // indicator always matches the ini indicator.
            string imageFileName = (pass ? "VSO_Checkmark_green_20x_24x.png" : "Cancel.ico");
            VendorIniStatus = new BitmapImage(new Uri("pack://application:,,,/Images/" + imageFileName));

            VendorInfoColor = (pass ? ElroLioGreen : ElroLioRed);

            DllAccessState(pass);
        }

        public void DllAccessState(bool pass)
        {
            string imageFilename = (pass ? "VSO_Checkmark_green_20x_24x.png" : "Cancel.ico");
            VendorDLLStatus = new BitmapImage(new Uri("pack://application:,,,/Images/" + imageFilename));

            DLLInfoColor = (pass ? ElroLioGreen : ElroLioRed);

            // A DLL pass enables the test controls only when no auto scan is running. A fail
            // disables them and collapses the debug details.
            EnableTest = pass && (!AutoScanActive);

            showDebugDetails = ((pass) ? Visibility.Visible : Visibility.Collapsed);
        }

        public void DeviceConnectState(bool pass)
        {
            // Sets the device indicator; only J2534ConnectDone and J2534ConnectFailed call this.
            string imageFileName = (pass ? "VSO_Checkmark_green_20x_24x.png" : "Cancel.ico");
            VendorDeviceStatus = new BitmapImage(new Uri("pack://application:,,,/Images/" + imageFileName));

            DeviceInfoColor = (pass ? ElroLioGreen : ElroLioRed);
        }

        public void VehicleConnectState(bool pass)
        {
            string imageFileName = (pass ? "VSO_Checkmark_green_20x_24x.png" : "Cancel.ico");
            VendorVehicleStatus = new BitmapImage(new Uri("pack://application:,,,/Images/" + imageFileName));

            // IsVehicleConnected reports true only after a pass here, because only then does the
            // colour hold the shared pass instance.
            VehicleConnectionInfoColor = (pass ? ElroLioGreen : ElroLioRed);
        }

        #endregion

        #region Activity sanity display (update msg "..." during RP1210 Connect, Scan, etc)

        /// <summary>
        /// Runs on a thread-pool thread every 100 ms, first after 100 ms, from the timer created in
        /// the constructor.
        /// </summary>
        private void Timer_Tick(Object sender)
        {
            // during certain long slow RP1210 calls we update "..." on the network miss field every 100ms
            if (updateLongOp || updateLongOp_AutoScan)
            {
                AppendNetworkMsgs(".");
            }
        }
        #endregion

        #region Test summary pop-up 

        public void DisplayTestResults()
        {
            // The colours are compared by reference, so a link counts as passed only if it holds
            // the shared ElroLioGreen instance. Both links passed gives the good popup. Only
            // PC-to-device passed gives the warning popup. Every other case gives the bad popup,
            // including vehicle-to-device passed without PC-to-device.
            bool pass1 = (PCToDeviceStatusImage != null) && (PCToDeviceDetailsColor == ElroLioGreen);
            bool pass2 = (VehicleToDeviceStatusImage != null) && (VehicleToDeviceDetailsColor == ElroLioGreen);

            Window resultDetailsWindow = null;

            if (pass1 && pass2)
            {
                resultDetailsWindow = new ResultPopupGoodControl();
            }
            else if (pass1 && !pass2)
            {
                resultDetailsWindow = new ResultPopupWarningControl();
            }
            else
            {
                resultDetailsWindow = new ResultPopupBadControl();
            }

            if (resultDetailsWindow != null)
            {
                resultDetailsWindow.Owner = Application.Current.MainWindow;
                // The popup shows this run's verdict, links, details and log.
                resultDetailsWindow.DataContext = this;
                // ShowDialog blocks until the popup closes; only then does the summary button
                // become visible.
                resultDetailsWindow.ShowDialog();

                ShowSummaryButton = Visibility.Visible;
            }
        }

        #endregion

        #region IJ2534ConnectDone
        /// <summary>
        /// Reads firmware, DLL and API versions for the stored device id. On success it fills
        /// DeviceDetails and VDAToPCDetails, and appends to the log when the connect asked for it.
        /// Any exception gives false, and the details stay unchanged.
        /// </summary>
        public bool ReadDeviceVersion()
        {
            try
            {
                J2534Api j2534 = new J2534Api(J2534Vendor + ".dll");

                // Output buffers for PassThruReadVersion, each created with a capacity of 100
                // characters.
                StringBuilder firmwareVersion = new StringBuilder(100);
                StringBuilder dllVersion = new StringBuilder(100);
                StringBuilder apiVersion = new StringBuilder(100);

                j2534.PassThruReadVersion(J2534DeviceID, firmwareVersion, dllVersion, apiVersion);

                string details = "Device Name: " + J2534DeviceName + "\nAPI = " + apiVersion + "\nDLL = " + dllVersion + "\nFW = " + firmwareVersion;
                DeviceDetails = details;

                if (addDeviceDetailsToLogUponConnect)
                    AppendNetworkMsgs(details + "\n\n");

                VDAToPCDetails = details;

                return true;
            }
            catch (J2534Exception)
            {
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Stores the new connection id first, so a later setting change or Cleanup closes it. A
        /// successful version read marks the device and both PC-device arrows as passed and clears
        /// the vehicle side; a failed read leaves the arrows cleared by J2534Connect. TestActive is
        /// not reset here.
        /// </summary>
        public void J2534ConnectDone(uint connectionID)
        {
            J2534ClientConnectionID = connectionID;

            if (ReadDeviceVersion()) // be sure device is connected an good. 
            {
                DeviceConnectState(true);
                PCToDeviceState(true);
                DeviceToPCState(true);
                InitVehicleConnectStatus();
            }

            // Runs whether or not the version read succeeded.
            if (checkForCommsUponConnect)
                J2534CommsCheck();

            checkForCommsUponConnect = false;

            updateLongOp = false;
        }

        /// <summary>
        /// Stops the dots, unlocks the settings, marks the device and the PC-to-device arrow
        /// failed, and clears the other arrows. The error text goes to the log and to
        /// PCToVDADetails.
        /// </summary>
        public void J2534ConnectFailed(string error)
        {
            checkForCommsUponConnect = false;

            TestActive = false;

            updateLongOp = false;

            DeviceConnectState(false);

            PCToDeviceState(false);

            InitDeviceToPCState();

            InitVehicleConnectStatus();

            string errorMsg = error + "\n";

            AppendNetworkMsgs(errorMsg);

            PCToVDADetails = errorMsg;

            // Outside auto scan this shows the bad popup, since the PC-to-device arrow was just
            // set red.
            if (AutoScanActive == false)
                DisplayTestResults();
        }

        /// <summary>
        /// Also called from the finalizer. A J2534Exception from the disconnect propagates to
        /// whoever calls this directly.
        /// </summary>
        public void Cleanup()
        {
            J2534Disconnect();
        }


        #endregion

    }
}
