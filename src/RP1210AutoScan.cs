/*
 * Scans a fixed list of RP1210 protocols and bauds for a vehicle, on a BackgroundWorker that the
 * constructor starts. DoWork walks each protocol, each channel the vendor INI gives for the
 * device, and each listed baud the vendor supports. For each one it writes the settings into the
 * view model and sends a progress report, and ProgressChanged then disconnects and reconnects with
 * those settings. DoWork waits until the view model's TestActive clears, records a results row
 * through ProgressChanged, and moves to the next channel once a vehicle is found. The useBaud and
 * showDeviceInfo fields are shared between the two handlers.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using VDAValidationTool.RP1210;
using VDAValidationTool.ViewModels;

namespace VDAValidationTool
{
    public class RP1210AutoScan : BackgroundWorker
    {
        RP1210StatusViewModel viewModel;
        Boolean useBaud;
        /// <summary>
        /// updateAddRow carries an AutoScanResultsRow; any other code carries scan text and
        /// triggers a reconnect.
        /// </summary>
        private const Int32 updateAddRow = 1;
        private const Int32 updateProgress = 2;
        /// <summary>
        /// Passed as true only on the first reconnect, so device info is requested once per scan.
        /// </summary>
        Boolean showDeviceInfo = true;

        /// <summary>
        /// Marks auto-scan as active before starting the worker; completion clears that flag along
        /// with the long-op flag.
        /// </summary>
        public RP1210AutoScan(RP1210StatusViewModel vm)
        {
            viewModel = vm;
            WorkerReportsProgress = true;
            WorkerSupportsCancellation = true;
            this.DoWork += new DoWorkEventHandler(RP1210AutoScan_DoWork);
            this.ProgressChanged += new ProgressChangedEventHandler(RP1210AutoScan_ProgressChanged);
            this.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RP1210AutoScan_RunWorkerCompleted);
            viewModel.AutoScanActive = true;
            this.RunWorkerAsync();
        }

        /// <summary>
        /// A scan that stopped on an error says so, with the error, in place of complete.
        /// </summary>
        private void RP1210AutoScan_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
                viewModel.AppendNetworkMsgs("\n\n\nAutoScan failed - " + e.Error.Message + "\n");
            else
                viewModel.AppendNetworkMsgs("\n\n\nAutoScan Complete\n");
            viewModel.updateLongOp_AutoScan = false;
            viewModel.AutoScanActive = false;
        }

        private void RP1210AutoScan_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                switch (e.ProgressPercentage)
                {
                    // The result of one combination goes to the results popup's rows.
                    case updateAddRow:
                        RP1210AutoScanResultsViewModel.GetViewModel().Rows.Add((AutoScanResultsRow)e.UserState);
                        break;

                    // The scan text is shown, then the connection is rebuilt with the settings
                    // DoWork just wrote; DoWork set useBaud just before making this report.
                    default:
                        {
                            viewModel.AppendNetworkMsgs(e.UserState.ToString());
                            viewModel.RP1210Disconnect();
                            viewModel.ConnectAndCheckForComms(useBaud, showDeviceInfo);
                            showDeviceInfo = false;
                        }
                        break;
                }
            }
            catch (RP1210Exception)
            {
                // A failed reconnect is reported after the scan text instead of stopping the
                // worker; DoWork still waits on TestActive and records a row.
                viewModel.AppendNetworkMsgs(e.UserState.ToString() + "AutoScan failed\n");
            }
        }

        private void RP1210AutoScan_DoWork(object sender, DoWorkEventArgs e)
        {
            // Each entry is a protocol name and a comma-separated baud list; "n/a" means connect
            // without a baud.
            String[][] protocolsToScan = {
                new String[] { "J1708", "n/a" },
                new String[] { "CAN", "Auto,125,250,500,666,1000" },
                new String[] { "J1850VPW:J1850_104k", "n/a" },
                new String[] { "J1850PWM:J1850_416k", "n/a" },
                new String[] { "ISO9141", "n/a" },
                new String[] { "KWP2000", "n/a" } };
            RP1210VendorIniFile vendorIni = new RP1210VendorIniFile(viewModel.RP1210Vendor);
            int deviceID = viewModel.RP1210DeviceID;

            foreach (String[] scanEntry in protocolsToScan)
            {
                String protocolToScan = scanEntry[0];
                Regex r = new Regex(@",");
                // Splitting on commas gives one "n/a" entry for most protocols and six entries for
                // CAN: Auto, 125, 250, 500, 666 and 1000.
                String[] baudsToScan = r.Split(scanEntry[1]);

                int num_ch = vendorIni.NumberOfChannels(deviceID, protocolToScan);
                for (int channel = 1; channel <= num_ch; channel++)
                {
                    viewModel.RP1210Channel = channel.ToString();
                    int protocolID = vendorIni.ProtocolID(protocolToScan, deviceID);
                    // A negative protocol ID skips the channel and records no row.
                    if (protocolID >= 0)
                    {
                        viewModel.RP1210ProtocolID = protocolID.ToString();
                        String[] bauds = vendorIni.BaudList(protocolID);

                        foreach (String findBaud in baudsToScan)
                        { 
                            // A baud is tried only if the vendor's baud list holds it, and "n/a"
                            // is always tried. Example: CAN with a vendor list holding only "250"
                            // and "500" tries those two, in that order.
                            if ((bauds.Contains(findBaud) || (findBaud == "n/a")))
                            {
                                String scanInfo = "Scanning " + protocolToScan + " channel " + channel;
                                if (findBaud == "n/a")
                                {
                                    useBaud = false;
                                }
                                else
                                {
                                    useBaud = true;
                                    viewModel.RP1210Baud = findBaud;
                                    scanInfo += (" " + findBaud + " baud");
                                }
                                ReportProgress(updateProgress, "\n" + scanInfo);
                                viewModel.updateLongOp_AutoScan = true;

                                // Wait for the initial connect request to initiate the long op
                                System.Threading.Thread.Sleep(1000);

                                // DoWork blocks here, polling once a second while the reconnect's
                                // test runs; the row is recorded only after TestActive drops.
                                while (viewModel.TestActive == true)
                                {
                                    // Wait for the test scan to complete
                                    System.Threading.Thread.Sleep(1000);
                                }
                                viewModel.updateLongOp_AutoScan = false;

                                bool vehicleConnected = viewModel.IsVehicleConnected();
                                ReportProgress(updateAddRow, new AutoScanResultsRow(protocolToScan, channel.ToString(), findBaud, vehicleConnected ? "Vehicle found" : "No vehicle"));

                                // A found vehicle skips the remaining bauds for this channel;
                                // later channels and protocols are still scanned.
                                if (vehicleConnected == true)
                                    break;
                            }
                        }
                    } 
                }
            }
        }
    }
}
