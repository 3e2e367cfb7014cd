using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using J2534;
using VDAValidationTool.ViewModels;

namespace VDAValidationTool
{
    #region LDVControl
    /// <summary>
    /// The J2534 check: the interface and protocol chosen in J2534UIViewModel, run through
    /// J2534StatusViewModel.
    /// </summary>
    public partial class LightDutyValidationControl
    {
        /// <summary>
        /// The device id that PassThruOpen gave each interface's library; each is opened once.
        /// </summary>
        private readonly Dictionary<string, uint> openedDevices = new Dictionary<string, uint>();

        public LightDutyValidationControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Closes the old connection, copies the selection into the status view model and starts
        /// the check. A failure on the way is reported as a failed connection.
        /// </summary>
        private void RunTestButton_Click(object sender, RoutedEventArgs e)
        {
            J2534StatusViewModel status = J2534StatusViewModel.GetViewModel();
            J2534UIViewModel ui = J2534UIViewModel.GetViewModel();

            status.NetworkMsgs = "";
            status.AppendNetworkMsgs("Begin Validation\n\n");
            try
            {
                status.J2534Disconnect();
                // J2534Api loads J2534Vendor + ".dll": the interface's library path without its
                // extension.
                status.J2534Vendor = Path.ChangeExtension(J2534InstalledDlls.FindByName(ui.DeviceEntry).FunctionLibrary, null);

                // A J2534 04.04 DLL connects on an opened device.
                uint deviceID;
                if (!openedDevices.TryGetValue(status.J2534Vendor, out deviceID))
                {
                    new J2534Api(status.J2534Vendor + ".dll").PassThruOpen(out deviceID);
                    openedDevices[status.J2534Vendor] = deviceID;
                }
                status.J2534DeviceID = deviceID;
                status.J2534ProtocolID = (ProtocolId)ui.ProtocolEntryID;
                status.J2534Baud = ui.BaudEntry;
                status.J2534Channel = ui.ChannelEntry;

                status.ConnectAndCheckForComms();
            }
            catch (Exception ex)
            {
                status.J2534ConnectFailed("J2534 Connection Error: " + ex.Message);
            }

            e.Handled = true;
        }
    }
    #endregion
}
