/*
 * Runs a one-shot vehicle network check on a background thread as soon as it is constructed.
 * DoWork sets the adapter's receive filters for the selected protocol and listens up to three
 * seconds for unsolicited traffic. If nothing arrives, it sends a SAE J1979 mode 1 PID 0 request
 * and listens up to three more seconds. Apart from reading its settings at the start, the worker
 * changes the view model only through ReportProgress codes, which ProgressChanged turns into view
 * model updates on the thread that created the worker. The view model's updateLongOp flag pairs
 * start and stop messages so that an open status line gets its line break.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using VDAValidationTool.RP1210;
using VDAValidationTool.ViewModels;

namespace VDAValidationTool
{
    /* This class wraps the DLL and extends the ability to monitor and analyze vehicle network communications. Or if any communications are present
     * when the tool initially connects. It then informs the user of any recognized information so it may be shared with the vehicle manufacturer
     */
    public class RP1210RxCommsChecker : BackgroundWorker
    {
        /// <summary>
        /// Codes passed to ReportProgress in place of a percentage; ProgressChanged switches on
        /// them, so each value must stay unique.
        /// </summary>
        private const int updateRxMessage = 1;
            private const int updateStatus = 2;
        private const int updateStartLongOp = 3;
        private const int updateStopLongOp = 4;
        private const int updateDeviceToVehicleSuccess = 5;
        private const int updateDeviceToVehicleFail = 6;
        private const int updateVehicleToDeviceSuccess = 7;
        private const int updateVehicleToDeviceFail = 8;

        /// <summary>
        /// Command numbers passed as the first argument of RP1210_SendCommand.
        /// </summary>
        private const int cmdSetAllFiltersToPass = 3;
        private const int cmdSetMessageFilteringForCAN = 5;
        private const int cmdSetMessageFilteringForJ1850 = 8;
        private const int cmdSetMessageFilteringForISO15765 = 9;
        private const int cmdGetProtocolConnectionSpeed = 45;

        /// <summary>
        /// True when only the first received message is wanted: it caps ReadAllAvailableMessages at
        /// one message and ends each listen window at the first hit.
        /// </summary>
        private Boolean oneMsgOnly;
        /// <summary>
        /// Speed text from the adapter when an auto baud setting was used; DoWork clears it at the
        /// start of each run, and a non-empty value counts as a successful connection even when no
        /// messages arrived.
        /// </summary>
        private String resultingAutoBaud;

        private RP1210StatusViewModel viewModel;

        /// <summary>
        /// Starts the worker at once, so the handlers must be attached before RunWorkerAsync;
        /// auto-scan mode forces single-message behaviour whatever oneRxMsgOnly says.
        /// </summary>
        public RP1210RxCommsChecker(RP1210StatusViewModel vm, Boolean oneRxMsgOnly = false)
        {
            this.viewModel = vm;
            this.oneMsgOnly = vm.AutoScanMode || oneRxMsgOnly;
            this.WorkerReportsProgress = true;
            this.WorkerSupportsCancellation = true;
            this.DoWork += new DoWorkEventHandler(RP1210RxListener_DoWork);
            this.ProgressChanged += new ProgressChangedEventHandler(RP1210RxListener_ProgressChanged);
            this.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RP1210RxListener_RunWorkerCompleted);
            this.RunWorkerAsync();

            this.viewModel.TestActive = true;
        }

        private void RP1210RxListener_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.viewModel.TestActive = false;

            // An error that left DoWork, such as a filter command the adapter rejected while
            // preparing, ends the long operation with its text, as a read error is shown.
            if (e.Error != null)
            {
                RP1210Exception rpex = e.Error as RP1210Exception;
                this.ReportLongOpEndingStatus((rpex != null) ? rpex.lastErrorString + " (" + rpex.rp1210ErrorCode + ")" : e.Error.Message);
            }
            // Whenever VendorVehicleStatus is null, the vehicle connection state is set to false
            // when the run ends.
            if (this.viewModel.VendorVehicleStatus == null)
            {
                this.viewModel.VehicleConnectState(false);
            }
            // In auto-scan mode the results view is not opened here.
            if (!this.viewModel.AutoScanMode)
            {
                this.viewModel.DisplayTestResults();
            }
        }

        /// <summary>
        /// Closes a status line opened by updateStartLongOp. It ends the open line first, adds
        /// statusMsg on its own line when that text is not empty, and always clears the flag. For
        /// example, a start of "Initiating Fast Init" followed by a stop of "Fast init success -
        /// response ..." shows as two lines, each ending in a newline.
        /// </summary>
        private void ReportLongOpEndingStatus(String statusMsg)
        {
            if (this.viewModel.updateLongOp)
            {
                this.viewModel.AppendNetworkMsgs("\n");
            }
            if (statusMsg.Length > 0)
            {
                this.viewModel.AppendNetworkMsgs(statusMsg + "\n");
            }
            this.viewModel.updateLongOp = false;
        }
        /// <summary>
        /// Every case calls ToString on e.UserState, so each ReportProgress call must pass non-null
        /// text.
        /// </summary>
        private void RP1210RxListener_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            switch (e.ProgressPercentage)
            {
                // A received message closes any open long-op line with the message text and marks
                // both the vehicle connection and the vehicle-to-device direction as working.
                case updateRxMessage:
                    this.ReportLongOpEndingStatus(e.UserState.ToString());
                    this.viewModel.VehicleConnectState(true);
                    this.viewModel.VehicleToDeviceState(true);
                    break;

                case updateStatus:
                    this.viewModel.AppendNetworkMsgs(e.UserState.ToString());
                    break;

                // The text is appended without a newline, so the matching stop or receive message
                // completes the line.
                case updateStartLongOp:
                    this.viewModel.AppendNetworkMsgs(e.UserState.ToString());
                    this.viewModel.updateLongOp = true;
                    break;

                case updateStopLongOp:
                    this.ReportLongOpEndingStatus(e.UserState.ToString());
                    break;
                case updateDeviceToVehicleSuccess:
                    this.viewModel.DeviceToVehicleState(true);
                    this.viewModel.VDAToVehicleDetails = e.UserState.ToString();

                    break;
                case updateDeviceToVehicleFail:
                    this.viewModel.DeviceToVehicleState(false);
                    this.viewModel.VDAToVehicleDetails = e.UserState.ToString();
                    break;
                case updateVehicleToDeviceSuccess:
                    this.viewModel.VehicleToDeviceState(true);
                    this.viewModel.VehicleToVDADetails = e.UserState.ToString();
                    break;

                case updateVehicleToDeviceFail:
                    this.viewModel.VehicleToDeviceState(false);
                    this.viewModel.VehicleToVDADetails = e.UserState.ToString();
                    break;
            }
        }

        /// <summary>
        /// Both sends use the same 11-byte block, all zero apart from byte 0 on the second call. An
        /// RP1210Exception here is not caught: it reaches RunWorkerCompleted as e.Error, because
        /// PrepareComms runs outside DoWork's try.
        /// </summary>
        private void InitISO15765(RP1210Api api, short clientID)
        {
            Byte[] mcmd = new Byte[11];

            // Set all filters to pass mode
            api.RP1210_SendCommand(cmdSetMessageFilteringForISO15765, clientID, mcmd, (short)mcmd.Length);
            // Same filter with the first byte set to 1
            mcmd[0] = 1;
            api.RP1210_SendCommand(cmdSetMessageFilteringForISO15765, clientID, mcmd, (short)mcmd.Length);
        }
        /// <summary>
        /// Same pattern as InitISO15765, with a 9-byte block and the CAN filtering command.
        /// </summary>
        private void InitCAN(RP1210Api api, short clientID)
        {
            Byte[] mcmd = new Byte[9];

            // Set all filters to pass mode
            api.RP1210_SendCommand(cmdSetMessageFilteringForCAN, clientID, mcmd, (short)mcmd.Length);
            // Same filter with the first byte set to 1
            mcmd[0] = 1;
            api.RP1210_SendCommand(cmdSetMessageFilteringForCAN, clientID, mcmd, (short)mcmd.Length);
        }

        // for protocols ISO9141 and ISO14230
        private Boolean FiveBaudInit(RP1210Api api, short clientID)
        {
            try
            {
                // The one-byte tout block is handed to the IOCTL, which fills keyWords; a zero
                // first byte after the call counts as failure.
                Byte[] tout = new byte[] { 0x33 };
                Byte[] keyWords = new byte[2];

                ReportProgress(updateStartLongOp, "Initiating Five Baud Init");
                api.RP1210_Ioctl_FIVE_BAUD_INIT(clientID, tout, ref keyWords);

                if (keyWords[0] == 0)
                {
                    String resultMsg = "Five baud init failed for ISO9141";
                    ReportProgress(updateStopLongOp, resultMsg);
                    return false;
                }

                ReportProgress(updateStopLongOp, "Five baud init success - keyword " + BitConverter.ToString(keyWords));
                return true;
            }
            catch (RP1210Exception rpex)
            {
                // Adapter errors become a false result instead of an exception, which lets
                // PrepareComms fall back to FastInit for KWP2000 and ISO14230.
                String resultMsg = "Five baud init failed for (" + rpex.rp1210ErrorCode + ")";
                ReportProgress(updateStopLongOp, resultMsg);
                return false;
            }
        }
        // for protocols ISO9141 and ISO14230
        private Boolean FastInit(RP1210Api api, short clientID)
        {
            try
            {
                // The five-byte request goes out through the fast-init IOCTL, which writes the
                // adapter's reply into output.
                Byte[] txMsg = new Byte[] { 0x03, 0xC1, 0x33, 0xF1, 0x81 };
                Byte[] output = new byte[100];

                ReportProgress(updateStartLongOp, "Initiating Fast Init");
                api.RP1210_Ioctl_FAST_INIT(clientID, txMsg, ref output);
                ReportProgress(updateStopLongOp, "Fast init success - response " + BitConverter.ToString(output));

                // output[0] is read as a count of leading bytes, so the response starts right
                // after them. For example, output[0] = 2 puts the response byte at index 3, the
                // key bytes at 4 and 5, and the format byte at 5.
                int responseStartByte = output[0] + 1;
                int keyWordsStart = responseStartByte + 1;
                int formatByteIndex = responseStartByte + 2;

                // Only a reply whose first response byte is 0xC1 counts as success; the success
                // line above is already shown before this check, so a failure message follows it.
                if(output[responseStartByte] != 0xC1)
                {
                    ReportProgress(updateStopLongOp, "response not formatted properly");
                    return false;
                }
                // The keyword is printed as the byte at the format position followed by the first
                // key byte, each as two hex digits; with the trace above, that is output[5] then
                // output[4].
                ReportProgress(updateStopLongOp, "key bytes " + BitConverter.ToString(output,keyWordsStart, 2) + " keyword $" + output[formatByteIndex].ToString("X2") + output[keyWordsStart].ToString("X2"));

                return true;
            }
            catch (RP1210Exception rpex)
            {
                String resultMsg = "Fast init failed for (" + rpex.rp1210ErrorCode + ")";
                ReportProgress(updateStopLongOp, resultMsg);
                return false;
            }
        }
        // shared by many protocols
        private Boolean PrepareComms(RP1210Api api, short clientID, String protocol)
        {
            if (protocol.Contains("J1939"))
            {
                api.RP1210_SendCommand(cmdSetAllFiltersToPass, clientID, null, 0);
            }
            else if (protocol.Contains("ISO15765"))
            {
                 InitISO15765(api, clientID);
            }
            else if (protocol.Contains("CAN"))
            {
                InitCAN(api, clientID);
            }
            else if (protocol.Contains("ISO9141"))
            {
                api.RP1210_SendCommand(cmdSetAllFiltersToPass, clientID, null, 0);
                // The five baud result is not used for ISO9141, and no fast-init fallback is
                // tried.
                FiveBaudInit(api, clientID);
            }
            else if (protocol.Contains("KWP2000") || protocol.Contains("ISO14230"))
            {
                api.RP1210_SendCommand(cmdSetAllFiltersToPass, clientID, null, 0);
                // Fast init is tried only when five baud init reports failure.
                if (!FiveBaudInit(api, clientID))
                {
                    FastInit(api, clientID);
                }
            }
                else if (protocol.Contains("J1850_104") || protocol.Contains("J1850_416") || protocol.Contains("J1850VPW") || protocol.Contains("J1850PWM"))
            {
                // Six zero bytes are sent with the J1850 filtering command.
                Byte[] mcmd = new Byte[6];
                    // Set all filters to pass mode
                    api.RP1210_SendCommand(cmdSetMessageFilteringForJ1850, clientID, mcmd, (short)mcmd.Length);
            }
            else
            {
                // Any other protocol name gets the plain pass-all command with no data.
                api.RP1210_SendCommand(cmdSetAllFiltersToPass, clientID, null, 0);
            }

            return true;
        }

        /* Polls the VDA and stops if it finds a message, and returns the result as text */
        private String CheckForSingleRxMessage(RP1210Api api, short clientID)
        {
            // The first four bytes of a received message are read as a big-endian timestamp and
            // the rest as payload.
            Byte[] msgReadBuffer = new Byte[100];
            short msgReadLen = 0x0;

            try
            {
                msgReadLen = api.RP1210_ReadMessage(clientID, msgReadBuffer, (short)msgReadBuffer.Length, 0);
            }
            catch (RP1210Exception rpex)
            {
                // A read error is shown and the method carries on as if nothing was read. A
                // non-responding adapter is the exception: it is rethrown and ends DoWork through
                // its catch.
                this.ReportProgress(updateStatus, "\nRP1210_ReadMessage error - " + rpex.lastErrorString + " (" + rpex.rp1210ErrorCode + ")");
                if (rpex.rp1210ErrorCode == RP1210Err.ERR_HARDWARE_NOT_RESPONDING)
                {
                    throw rpex;
                }
            }

            if (msgReadLen > 0)
            {
                // For example, leading bytes 00 00 01 02 give 258. The uint cast prints a set high
                // bit as unsigned, so FF FF FF FF shows as 4294967295 rather than -1.
                int timeStampValue = (msgReadBuffer[0] << 24) | (msgReadBuffer[1] << 16) | (msgReadBuffer[2] << 8) | (msgReadBuffer[3]);

                // The payload is msgReadLen - 4 bytes copied from index 4; a length of 10 gives a
                // six-byte payload.
                Byte[] CanData = new Byte[msgReadLen - 4];
                System.Buffer.BlockCopy(msgReadBuffer, 4, CanData, 0, msgReadLen - 4);

                return (uint)timeStampValue + " : " + BitConverter.ToString(CanData);
            }

            // An empty string means nothing was read, and callers use it as their stop signal.
            return "";
        }

        /// <summary>
        /// Passes a 17-byte buffer with the connection speed command and reads it back as ASCII,
        /// removing trailing NULs and then surrounding whitespace; for example, "500000" followed
        /// by zero bytes becomes "500000".
        /// </summary>
        private String ReportBaudRate(RP1210Api api, short clientID)
        {
            Byte[] msgReadBuffer = new Byte[17];
            api.RP1210_SendCommand(cmdGetProtocolConnectionSpeed, clientID, msgReadBuffer, 17);
            String buffAsStr = Encoding.ASCII.GetString(msgReadBuffer, 0, msgReadBuffer.Length);
            buffAsStr = buffAsStr.TrimEnd('\0');
            return buffAsStr.Trim();
        }

        /// <summary>
        /// Collects up to ten messages, or one when oneMsgOnly is set, and joins them as "RX: ..."
        /// lines separated by newlines. The loop also stops at the first empty read, after sleeping
        /// 50 ms, so a quiet bus returns an empty string after a single read.
        /// </summary>
        private String ReadAllAvailableMessages(RP1210Api api, short clientID, String baud = "")
        {

            // With an auto baud setting, the adapter speed is checked on every call. A speed of
            // "0" returns at once with no messages read; any other speed is stored in
            // resultingAutoBaud for DoWork.
            if (baud.ToLower().Contains("auto"))
            {
                String resultingBaud = ReportBaudRate(api, clientID);
                
                if (resultingBaud == "0")
                {
                    return "";
                }
                this.resultingAutoBaud = resultingBaud;
            }

            StringBuilder foundMessage = new StringBuilder();
            // Seeded with a non-empty value so that the loop reads at least once.
            String result = "not empty";
            var cnt = 0;
            while (result != "" && cnt < (oneMsgOnly ? 1 : 10))
            {
                result = CheckForSingleRxMessage(api, clientID);
                if (result != "")
                {
                    if (foundMessage.Length > 0)
                    {
                        foundMessage.Append("\n");
                    }
                    foundMessage.Append("RX: " + result);
                    cnt++;
                }
                else
                {
                    Thread.Sleep(50);
                }
            }

            return foundMessage.ToString();
        }

        // ... After establishing communication with the vehicle and no other vehicle traffic is noticed, compose and send a valid PID 00 command. 
        // ... I.e., Mode 1 PID 00 for pass-thru, Mode 01 PID 00 for J1939, Mode 01 PID 00 for ISO, Mode 01 PID 00 for CAN, etc
        private Boolean RequestPID0(RP1210Api api, short clientID, String protocol)
        {
            // try formulating a J1979 PID request and watch the rx messages

            Byte[] PIDRequest;
            // Branches are tested in the same order as in PrepareComms, so ISO15765 names never
            // reach the CAN frame.
            if (protocol.Contains("ISO15765"))
            {
                PIDRequest = new Byte[13]
                {
                    0x00, // message type - standard CAN
                    0x00, // CAN ID
                    0x00, // CAN ID
                    0x07, // CAN ID
                    0xDF, // CAN ID request for all modules
                    0x00, // extended address
                    0x01, // SAE J1979 - mode 1
                    0x00, // SAE J1979 - pid 0
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00
                };
            }
            else if (protocol.Contains("CAN"))
            {
                PIDRequest = new Byte[11]
                {
                    0x00, // message type - standard CAN
                    0x07, // CAN ID
                    0xDF, // CAN ID request for all modules
                    0x02, // length of all following bytes
                    0x01, // SAE J1979 - mode 1
                    0x00, // SAE J1979 - pid 0 
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00
                };
            }
            else if (protocol.Contains("J1850_104") || protocol.Contains("J1850VPW"))
            {
                PIDRequest = new Byte[5]
                {
                    0x68, // header - priority and type
                    0x6A, // functional target - all modules
                    0xf1, // test device address
                    0x01, //  service 1 
                    0x00 // pid 0
                };
            }
            else if (protocol.Contains("J1850_416") || protocol.Contains("J1850PWM"))
            {
                PIDRequest = new Byte[5]
                {
                    0x61, // header - priority and type
                    0x6A, // functional target - all modules
                    0xf1, // test device address
                    0x01, //  service 1 
                    0x00 // pid 0
                };
            }
            else if (protocol.Contains("ISO9141"))
            {
                PIDRequest = new Byte[6]
                {
                    0x03,
                    0x68, // header
                    0x6A, // request all nodes 
                    0xf1, // requestor - aka tester address
                    0x01, // mode 1
                    0x00 // pid 0
                };
            }
            else if (protocol.Contains("KWP2000") || protocol.Contains("ISO14230"))
            {
                PIDRequest = new Byte[6]
                {
                    0x03,
                    0xC2, // format byte
                    0x33, // request all nodes
                    0xF1, // requestor - aka tester address
                    0x01, // mode 1
                    0x00 // pid 0
                };
            }
            else
            {
                // For unlisted protocols, only a status line is shown and true is returned without
                // sending anything, so DoWork still runs its second listen window.
                PIDRequest = new Byte[1];
                this.ReportProgress(updateStatus, "Unsupported protocol, requesting J1979 PID0");
                return true;
                }

                // The same TX text goes to the status log and to the device-to-vehicle details,
                // and the send is marked successful before it is attempted; a failure then
                // overwrites both the state and the details.
                String pidMsgAsString = "TX: " + BitConverter.ToString(PIDRequest);
            this.ReportProgress(updateStatus, pidMsgAsString);
            this.ReportProgress(updateDeviceToVehicleSuccess, pidMsgAsString);
            try
            {
                api.RP1210_SendMessage(clientID, PIDRequest, (short)PIDRequest.Length, 0);
            }
            catch (RP1210Exception rpex)
            {
                String msg = "\nRP1210_SendMessage err - " + rpex.lastErrorString + "(" + rpex.rp1210ErrorCode + ")";
                this.ReportProgress(updateStatus, msg);
                this.ReportProgress(updateDeviceToVehicleFail, pidMsgAsString + "\n" + msg);
                // Returning false makes DoWork stop with a failed-send message and skip the second
                // listen window.
                return false;
            }
            return true;
        }

        private void RP1210RxListener_DoWork(object sender, DoWorkEventArgs e)
        {
            // Loads the vendor DLL named after RP1210Vendor and uses the view model's existing
            // client connection ID; no connection is opened here.
            RP1210Api api = new RP1210Api(this.viewModel.RP1210Vendor + ".dll");
            String protocol = this.viewModel.RP1210ProtocolString;
            short clientID = this.viewModel.RP1210ClientConnectionID;
            String baud = "";
            // A baud setting is read only in the advanced state, so auto baud detection can only
            // happen then.
            if (this.viewModel.AdvancedShowHideState)
            {
                baud = this.viewModel.RP1210Baud;
            }

            // Cleared on every run so that a speed from an earlier run is not taken as this run's
            // result.
            resultingAutoBaud = "";

            // PrepareComms runs outside the try, so its exceptions end the worker through e.Error
            // rather than the catch below.
            if (PrepareComms(api, clientID, protocol))
            {
                try
                {
                    Stopwatch stopWatch = new Stopwatch();
                    stopWatch.Start();
                    Boolean rx = false;

                        ReportProgress(updateStartLongOp, "\nListening for unsolicited vehicle comms.");
                    // First window: up to 3000 ms of unsolicited traffic, with cancellation
                    // checked on every pass. Each non-empty batch is reported together with the
                    // current speed and, in single-message mode, ends the window.
                    while ((stopWatch.ElapsedMilliseconds < 3000) && (CancellationPending != true))
                    {
                        String foundResult = ReadAllAvailableMessages(api, clientID, baud);
                        if (foundResult.Length > 0)
                        {
                            this.ReportProgress(updateVehicleToDeviceSuccess, foundResult + "\nConnected baud rate: " + ReportBaudRate(api, clientID));
                            
                            rx = true;
                            this.ReportProgress(updateRxMessage, foundResult);
                            if (oneMsgOnly)
                            {
                                break;
                            }
                        }
                        else
                        {
                            Thread.Sleep(100); //don't flood CPU
                        }
                    }

                    if (rx)
                    {
                        this.ReportProgress(updateStatus, "Connected baud rate: " + ReportBaudRate(api, clientID) + "\n");
                    }

                        // A detected auto baud counts as success even with no messages, so the PID
                        // request is skipped.
                        if (this.resultingAutoBaud != "")
                        {
                            ReportProgress(updateVehicleToDeviceSuccess, "no messages received\nConnected baud rate: " + this.resultingAutoBaud);
                            this.ReportProgress(updateRxMessage, "\nAuto Baud result: " + resultingAutoBaud + ", no messages received\n");
                        rx = true;
                        }

                    // Success or cancellation ends the run here; the PID request goes out only
                    // after a silent first window.
                    if (rx || CancellationPending)
                    {
                        return;
                    }

                    // The stop code closes the open "Listening" line before the request text is
                    // shown.
                    ReportProgress(updateStopLongOp, "Requesting Supported PIDs.");
                    if (RequestPID0(api, clientID, protocol))
                    {
                        ReportProgress(updateStartLongOp, "\nListening for responses.");
                        //sometimes the vehicle doesn't respond instantly to the request
                        stopWatch.Reset();
                        stopWatch.Start();

                        // The second window uses the default empty baud, so no further auto baud
                        // checks run.
                        while ((stopWatch.ElapsedMilliseconds < 3000) && (CancellationPending != true))
                        {

                            String foundResult = ReadAllAvailableMessages(api, clientID);
                            if (foundResult.Length > 0)
                            {
                                this.ReportProgress(updateVehicleToDeviceSuccess, foundResult + "\nConnected baud rate: " + ReportBaudRate(api, clientID));
                                rx = true;
                                this.ReportProgress(updateRxMessage, foundResult);
                                if (oneMsgOnly)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                Thread.Sleep(100); //don't flood CPU
                            }
                        }
                    }
                    else
                    {
                        ReportProgress(updateStopLongOp, "\nFailed sending request to vehicle.");
                        return;
                    }

                    if (rx)
                    {
                        this.ReportProgress(updateStatus, "Connected baud rate: " + ReportBaudRate(api, clientID) + "\n");
                    }
                    // Traffic is reported missing only when neither window received anything and
                    // the run was not cancelled.
                    if (rx == false && CancellationPending != true)
                    {
                        //No network traffic detected
                        this.ReportProgress(updateVehicleToDeviceFail, "Failed to detect network traffic.");
                        ReportProgress(updateStopLongOp, "\nFailed to detect network traffic.");
                    }
                }
                catch (RP1210Exception rpex)
                {
                    // Errors from the listen phase, including a rethrown non-responding adapter,
                    // close the open line with the error code's text.
                    ReportProgress(updateStopLongOp, rpex.rp1210ErrorCode);
                }
            }
        }
    }
}
