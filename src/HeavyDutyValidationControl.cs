/*
 * Runs a validation pass from the validation screen and handles the screen's other buttons. A run
 * click clears the status and network text in the shared status view model, then logs the current
 * vendor and DLL info. It closes any open connection and copies the user's vendor, device,
 * protocol, baud, channel and device name from the UI view model into the status view model. Then
 * it takes one of two paths: an auto-scan that fills a modal results popup, or a single
 * connect-and-check. Both view models are reached through GetViewModel, so the state they hold
 * carries over between clicks.
 */
using System;
using System.Text;
using System.Windows;
using VDAValidationTool.RP1210;
using VDAValidationTool.ViewModels;

namespace VDAValidationTool
{
    #region HDVControl
    public partial class HeavyDutyValidationControl
    {
        public HeavyDutyValidationControl()
        {
            InitializeComponent();
        }

        #region Private Functionality
        #region Enable/Disable/SensorDiscovery Controls
        /// <summary>
        /// Uses the Win32 SearchPath call to look for "&lt;vendorID&gt;.dll" along the standard DLL
        /// search path, with a 256-character result buffer. A return of 0 means no match. In that
        /// case it logs the failure, marks DLL access as failed and returns false; any other return
        /// counts as found.
        /// </summary>
        private bool ShowDLLInfoForVendor(string vendorID)
        {
            StringBuilder sb = new StringBuilder(256);
            int cb = KernelFunctions.SearchPath(IntPtr.Zero, new StringBuilder(vendorID), new StringBuilder(".dll"), sb.Capacity, sb, IntPtr.Zero);

            if (cb == 0)
            {
                RP1210StatusViewModel.GetViewModel().AppendCommsTestStatusTextLine("Failed finding vendor RP1210 DLL " + vendorID + ".dll");
                RP1210StatusViewModel.GetViewModel().DllAccessState(false);
                return false;
            }

            return true;
        }
        #endregion

        #region UI Events
        #region Main Section
        private void RunTestButton_Click(object sender, RoutedEventArgs e)
        {
            RP1210StatusViewModel.GetViewModel().CommsTestStatusText = "";

            RP1210StatusViewModel.GetViewModel().NetworkMsgs = "";
            RP1210StatusViewModel.GetViewModel().AppendNetworkMsgs("Begin Validation\n\n");

            RP1210StatusViewModel.GetViewModel().AppendNetworkMsgs("Vendor Info:\n" + RP1210StatusViewModel.GetViewModel().VendorInfo + "\n\n");
            RP1210StatusViewModel.GetViewModel().AppendNetworkMsgs("DLL Info:\n" + RP1210StatusViewModel.GetViewModel().DLLInfo + "\n\n");
            // The open connection is closed before the connection settings below are replaced, so
            // the next connect starts from the new selection.
            RP1210StatusViewModel.GetViewModel().RP1210Disconnect();
            RP1210StatusViewModel.GetViewModel().RP1210Vendor = RP1210UIViewModel.GetViewModel().VendorEntryID;
            // This is an unchecked cast, so a device ID outside the short range would wrap rather
            // than throw.
            RP1210StatusViewModel.GetViewModel().RP1210DeviceID = (short)RP1210UIViewModel.GetViewModel().DeviceEntryID;
            RP1210StatusViewModel.GetViewModel().RP1210ProtocolString = RP1210UIViewModel.GetViewModel().ProtocolEntryString;
            RP1210StatusViewModel.GetViewModel().RP1210Baud = RP1210UIViewModel.GetViewModel().BaudEntry;
            RP1210StatusViewModel.GetViewModel().RP1210Channel = RP1210UIViewModel.GetViewModel().ChannelEntry;

            RP1210StatusViewModel.GetViewModel().VendorIniFileState(true);

            RP1210StatusViewModel.GetViewModel().SpecificDeviceName = RP1210UIViewModel.GetViewModel().ConnectedDeviceEntry;

            // The status view model's AutoScanMode flag picks the path: a scan across settings, or
            // one connect using the fields just copied.
            if (RP1210StatusViewModel.GetViewModel().AutoScanMode)
            {
                RunDiscoveryTest();
            }
            else
            {
                RunNormalTest();
            }

            // Marking the event handled stops the click from routing further up the element tree.
            e.Handled = true;
        }

        void RunDiscoveryTest()
        {
            // The scan runs in the background and adds a row for each protocol, channel and baud it
            // tries, so the popup fills in while it runs; the rows of an earlier scan go first.
            RP1210AutoScanResultsViewModel.GetViewModel().Rows.Clear();
            RP1210StatusViewModel.GetViewModel().RP1210RunAutoScan();

            // Open results popup
            AutoScanResultsPopup popup = new AutoScanResultsPopup();

            popup.Owner = App.Current.MainWindow;
            // Setting Owner keeps the popup above the main window. ShowDialog blocks this handler
            // until the popup closes, while the scan keeps adding rows behind it.
            popup.ShowDialog();
        }

        void RunNormalTest()
        {
            RP1210StatusViewModel.GetViewModel().ConnectAndCheckForComms(false, true);
        }
        #endregion

        #region Advanced Section
        private void VendorDetailsHyperLink_Click(object sender, RoutedEventArgs e)
        {
            VendorDetailsPopup.IsOpen = true;
        }

        #endregion

        private void ShowHideAdvanced_Click(object sender, RoutedEventArgs e)
        {
            // Only the shared flag is flipped here; showing or hiding the section follows from the
            // view model's state.
            bool shown = RP1210StatusViewModel.GetViewModel().AdvancedShowHideState;
            RP1210StatusViewModel.GetViewModel().AdvancedShowHideState = !shown;
        }

        private void VendorCombo_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
        #endregion
        #endregion
    }
    #endregion
}
