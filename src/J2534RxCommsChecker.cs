/*
 * Checks whether a J2534 pass-through device can hear, and then talk to, a vehicle, on a
 * BackgroundWorker that the constructor starts at once. DoWork reads its settings from the view
 * model and loads the vendor library. PrepareComms then sets filters and runs any protocol init.
 * DoWork listens for three seconds for unsolicited traffic, and only if none arrives does it send
 * a per-protocol request and listen three seconds more. The worker reports through coded
 * ReportProgress calls, which ProgressChanged turns into view-model updates. The view model's
 * updateLongOp flag ties an open progress line to its closing text: the start code sets it, and
 * ReportLongOpEndingStatus clears it.
 */
using J2534;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Threading;
using VDAValidationTool.ViewModels;

namespace VDAValidationTool
{
    public class J2534RxCommsChecker : BackgroundWorker
    {
        /// <summary>
        /// These ProgressPercentage values are message kinds, not percentages: each one selects a
        /// case in J2534RxListener_ProgressChanged, and UserState carries the text.
        /// </summary>
        private const Int32 updateRxMessage = 1;
        private const Int32 updateStatus = 2;
        private const Int32 updateStartLongOp = 3;
        private const Int32 updateStopLongOp = 4;
        private const Int32 updateDeviceToVehicleSuccess = 5;
        private const Int32 updateDeviceToVehicleFail = 6;
        private const Int32 updateVehicleToDeviceSuccess = 7;
        private const Int32 updateVehicleToDeviceFail = 8;
        /// <summary>
        /// True when the view model is in auto-scan mode or the caller asked for one message. In
        /// that case each read pass stops after one message, and each listening loop ends on its
        /// first reception.
        /// </summary>
        private Boolean oneMsgOnly;

        private J2534StatusViewModel viewModel;

        /// <summary>
        /// The three worker events are wired before RunWorkerAsync so that no report or completion
        /// is missed; completion clears TestActive again.
        /// </summary>
        public J2534RxCommsChecker(J2534StatusViewModel vm, Boolean oneRxMsgOnly = false)
        {
            viewModel = vm;
            oneMsgOnly = (viewModel.AutoScanMode) | oneRxMsgOnly;

            WorkerReportsProgress = true;
            WorkerSupportsCancellation = true;
            this.DoWork += new DoWorkEventHandler(J2534RxListener_DoWork);
            this.ProgressChanged += new ProgressChangedEventHandler(J2534RxListener_ProgressChanged);
            this.RunWorkerCompleted += new RunWorkerCompletedEventHandler(J2534RxListener_RunWorkerCompleted);
            this.RunWorkerAsync();
            viewModel.TestActive = true;
        }

        private void J2534RxListener_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            viewModel.TestActive = false;

            // An error that left DoWork, such as a filter the device refused while preparing, ends
            // the long operation with its text.
            if (e.Error != null)
                ReportLongOpEndingStatus(e.Error.Message);

            // The vehicle is marked not connected here only when VendorVehicleStatus is null;
            // otherwise the state set during the run stands.
            if (viewModel.VendorVehicleStatus == null)
                viewModel.VehicleConnectState(false);

            // Results are displayed only outside auto-scan mode.
            if (viewModel.AutoScanMode == false)
                viewModel.DisplayTestResults();
        }

        /// <summary>
        /// Closes a long operation. If one is open, its progress line is first ended with a
        /// newline, then any non-empty status goes on its own line, and the flag is cleared in
        /// every case. Example: an open op with status "Done" appends a newline and then "Done"
        /// plus a newline; a closed op with an empty status appends nothing.
        /// </summary>
        void ReportLongOpEndingStatus(String statusMsg)
        {
            if (viewModel.updateLongOp == true)
                viewModel.AppendNetworkMsgs("\n");

            if (statusMsg.Length > 0)
                viewModel.AppendNetworkMsgs(statusMsg + "\n");

            viewModel.updateLongOp = false;
        }

        /// <summary>
        /// Runs on the synchronization context captured when RunWorkerAsync was called, not on the
        /// DoWork thread, and maps each code to view-model calls. UserState is turned into text
        /// with ToString in every case.
        /// </summary>
        private void J2534RxListener_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            switch (e.ProgressPercentage)
            {
                // A received message ends any open long op by printing the RX text, then marks
                // both the vehicle connection and the vehicle-to-device link as up.
                case updateRxMessage:
                    ReportLongOpEndingStatus(e.UserState.ToString());

                    viewModel.VehicleConnectState(true);
                    viewModel.VehicleToDeviceState(true);
                    break;

                case updateStatus:
                    viewModel.AppendNetworkMsgs(e.UserState.ToString());
                    break;

                // Starts a long op. Its text is printed with no trailing newline, so the closing
                // text or the newline added by ReportLongOpEndingStatus finishes that line.
                case updateStartLongOp:
                    viewModel.AppendNetworkMsgs(e.UserState.ToString());
                    viewModel.updateLongOp = true;
                    break;

                case updateStopLongOp:
                    ReportLongOpEndingStatus(e.UserState.ToString());
                    break;

                // Device-to-vehicle codes set the link state and store, as details, the TX text,
                // with the error text added on failure.
                case updateDeviceToVehicleSuccess:
                    viewModel.DeviceToVehicleState(true);
                    viewModel.VDAToVehicleDetails = e.UserState.ToString();
                    break;

                case updateDeviceToVehicleFail:
                    viewModel.DeviceToVehicleState(false);
                    viewModel.VDAToVehicleDetails = e.UserState.ToString();
                    break;

                // Vehicle-to-device codes do the same for the receiving side, storing the RX text
                // or the failure text.
                case updateVehicleToDeviceSuccess:
                    viewModel.VehicleToDeviceState(true);
                    viewModel.VehicleToVDADetails = e.UserState.ToString();
                    break;

                case updateVehicleToDeviceFail:
                    viewModel.VehicleToDeviceState(false);
                    viewModel.VehicleToVDADetails = e.UserState.ToString();
                    break;
            }
        }

        /// <summary>
        /// Starts one PASS_FILTER whose mask and pattern carry the given protocol and DataSize.
        /// PrepareComms passes 4 for CAN, 3 for J1850PWM and 1 for the remaining protocols. The
        /// filter ID is discarded.
        /// </summary>
        private void SetPassAllFilter(J2534Api api, UInt32 clientID, ProtocolId protocol, UInt32 size)
        {
            UInt32 FilterID;
            PASSTHRU_MSG msgMask = new PASSTHRU_MSG(4);
            PASSTHRU_MSG msgPattern = new PASSTHRU_MSG(4);
            PASSTHRU_MSG msgFlowControl = new PASSTHRU_MSG(4);

            msgMask.ProtocolID = (UInt32)protocol;
            msgMask.DataSize = size;
            for (UInt32 i = 0; i < size; i++)
                msgMask.Data[1] = 0x00;

            msgPattern.ProtocolID = (UInt32)protocol;
            msgPattern.DataSize = size;
            for (UInt32 i = 0; i < size; i++)
                msgPattern.Data[1] = 0x00;
            
            api.PassThruStartMsgFilter(clientID, FilterDef.PASS_FILTER, msgMask, msgPattern, msgFlowControl, out FilterID);
        }

        /// <summary>
        /// Sets up ISO15765 reception with two filters built from the same three zeroed 4-byte
        /// messages: a FLOW_CONTROL_FILTER first, then a PASS_FILTER. With a zero mask, any 4-byte
        /// ID ANDs to zero and so equals the zero pattern. Both filter IDs are discarded.
        /// </summary>
        private void InitISO15765(J2534Api api, UInt32 clientID)
        {
            UInt32 FilterID;
            PASSTHRU_MSG msgMask = new PASSTHRU_MSG(4);
            PASSTHRU_MSG msgPattern = new PASSTHRU_MSG(4);
            PASSTHRU_MSG msgFlowControl = new PASSTHRU_MSG(4);

            msgMask.ProtocolID = (UInt32)J2534.ProtocolId.ISO15765;
            msgMask.DataSize = 4;
            msgMask.Data[0] = 0x00;
            msgMask.Data[1] = 0x00;
            msgMask.Data[2] = 0x00;
            msgMask.Data[3] = 0x00;

            msgPattern.ProtocolID = (UInt32)J2534.ProtocolId.ISO15765;
            msgPattern.DataSize = 4;
            msgPattern.Data[0] = 0x00;
            msgPattern.Data[1] = 0x00;
            msgPattern.Data[2] = 0x00;
            msgPattern.Data[3] = 0x00;

            msgFlowControl.ProtocolID = (UInt32)J2534.ProtocolId.ISO15765;
            msgFlowControl.DataSize = 4;
            msgFlowControl.Data[0] = 0x00;
            msgFlowControl.Data[1] = 0x00;
            msgFlowControl.Data[2] = 0x00;
            msgFlowControl.Data[3] = 0x00;

            api.PassThruStartMsgFilter(clientID, FilterDef.FLOW_CONTROL_FILTER, msgMask, msgPattern, msgFlowControl, out FilterID);
            api.PassThruStartMsgFilter(clientID, FilterDef.PASS_FILTER, msgMask, msgPattern, msgFlowControl, out FilterID);
        }

        /// <summary>
        /// Builds the same ISO15765 mask, pattern and flow-control messages, and starts the same
        /// filter pair, as InitISO15765.
        /// </summary>
        private void InitCAN(J2534Api api, UInt32 clientID)
        {
            UInt32 FilterID;
            PASSTHRU_MSG msgMask = new PASSTHRU_MSG(4);
            PASSTHRU_MSG msgPattern = new PASSTHRU_MSG(4);
            PASSTHRU_MSG msgFlowControl = new PASSTHRU_MSG(4);

            msgMask.ProtocolID = (UInt32)J2534.ProtocolId.ISO15765;
            msgMask.DataSize = 4;
            msgMask.Data[0] = 0x00;
            msgMask.Data[1] = 0x00;
            msgMask.Data[2] = 0x00;
            msgMask.Data[3] = 0x00;

            msgPattern.ProtocolID = (UInt32)J2534.ProtocolId.ISO15765;
            msgPattern.DataSize = 4;
            msgPattern.Data[0] = 0x00;
            msgPattern.Data[1] = 0x00;
            msgPattern.Data[2] = 0x00;
            msgPattern.Data[3] = 0x00;

            msgFlowControl.ProtocolID = (UInt32)J2534.ProtocolId.ISO15765;
            msgFlowControl.DataSize = 4;
            msgFlowControl.Data[0] = 0x00;
            msgFlowControl.Data[1] = 0x00;
            msgFlowControl.Data[2] = 0x00;
            msgFlowControl.Data[3] = 0x00;

            api.PassThruStartMsgFilter(clientID, FilterDef.FLOW_CONTROL_FILTER, msgMask, msgPattern, msgFlowControl, out FilterID);
            api.PassThruStartMsgFilter(clientID, FilterDef.PASS_FILTER, msgMask, msgPattern, msgFlowControl, out FilterID);
        }

        /// <summary>
        /// Runs the FIVE_BAUD_INIT ioctl with a one-byte address and a two-byte keyword buffer,
        /// wrapped in a long op whose closing text gives the outcome. A zero first keyword byte
        /// counts as failure, as does a J2534Exception, whose error code is added to the text. Each
        /// of the three outcomes closes the long op it opened. Example: keyword bytes 0x12, 0x34
        /// are shown as "keyword 12-34".
        /// </summary>
        private Boolean FiveBaudInit(J2534Api api, UInt32 clientID)
        {
            Byte[] u8_Addr = { 0x33 };
            Byte[] keyword = new Byte[2];

            try
            {
                ReportProgress(updateStartLongOp, "Initiating Five Baud Init");

                api.J2534_Ioctl_FIVE_BAUD_INIT(clientID, u8_Addr, ref keyword);
                if (keyword[0] == 0)
                {
                    String msg = "Five baud init failed for ISO9141";
                    ReportProgress(updateStopLongOp, msg);
                    return false;
                }
                ReportProgress(updateStopLongOp, "Five baud init success - keyword " + BitConverter.ToString(keyword));
            }
            catch (J2534Exception ex)
            {
                String msg = "Five baud init failed for ISO9141 (" + ex.j2534ErrorCode + ")";
                ReportProgress(updateStopLongOp, msg);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the FAST_INIT ioctl with a fixed five-byte message and a 100-byte keyword buffer. A
        /// zero first keyword byte or a J2534Exception returns false with nothing reported. On
        /// success the whole 100-byte buffer is printed in hex as closing text; no long op is
        /// opened here, and in PrepareComms this runs only after FiveBaudInit has already closed
        /// its own.
        /// </summary>
        private Boolean FastInit(J2534Api api, UInt32 clientID)
        {
            Byte[] FunctionalMessage = { 0x03, 0x81, 0x54, 0xF1, 0x81 };
            Byte[] keyword = new Byte[100];

            try
            {
                api.J2534_Ioctl_FAST_INIT(clientID, FunctionalMessage, ref keyword);
                if (keyword[0] == 0)
                    return false;

                ReportProgress(updateStopLongOp, "Fast init success - keyword " + BitConverter.ToString(keyword));
            }
            catch (J2534Exception ex)
            {
                String msg = "Fast init failed for (" + ex.j2534ErrorCode + ")";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets filters, and for the K-line protocols an init, according to the protocol. It
        /// returns true on every path that does not throw, so DoWork's listening phase follows
        /// whatever the init outcome was.
        /// </summary>
        private bool PrepareComms(J2534Api api, UInt32 clientID, ProtocolId protocol)
        {
            switch (protocol)
            {
                case J2534.ProtocolId.ISO15765:
                    InitISO15765(api, clientID);
                    break;

                case J2534.ProtocolId.CAN:
                    SetPassAllFilter(api, clientID, protocol, 4);
                    break;

                case J2534.ProtocolId.J1850PWM:
                    SetPassAllFilter(api, clientID, protocol, 3);
                    break;

                case J2534.ProtocolId.ISO9141:
                    SetPassAllFilter(api, clientID, protocol, 1);
                    if (!FiveBaudInit(api, clientID))
                        break;
                    break;

                // ISO14230 tries the five-baud init first; because && short-circuits, FastInit
                // runs only when the five-baud init returns false.
                case J2534.ProtocolId.ISO14230:
                    SetPassAllFilter(api, clientID, protocol, 1);
                    // Five Baud will fail for unsupported protocols, i.e. J1587, so only give up if fast init & five baud fail
                    if (!FiveBaudInit(api, clientID) && !FastInit(api, clientID))
                    {
                        break;
                    }
                    break;

                // Any other protocol gets a one-byte pass filter and no init.
                default:
                    SetPassAllFilter(api, clientID, protocol, 1);
                    break;
            }
            return true;
        }

        /// <summary>
        /// Reads with a 100 ms timeout into a 50-entry buffer and formats only the first message
        /// read, as its timestamp and hex bytes, copying just DataSize bytes. Example: timestamp
        /// 5000 with data 01 02 gives "5000 : 01-02". Returns an empty string when nothing is read
        /// or when the read fails for any reason other than a lost device.
        /// </summary>
        private string CheckForSingleRxMessage(J2534Api api, UInt32 clientID)
        {
            PASSTHRU_MSG[] readMsg = new PASSTHRU_MSG[50];
            UInt32 readMsgCount = 50;

            try
            {
                api.PassThruReadMsgs(clientID, ref readMsg, out readMsgCount, 100);
            }
            catch (J2534Exception ex)
            {
                // The error is shown in every case. A lost device then goes up to DoWork's catch,
                // which ends the long op with the error code, while any other error becomes an
                // empty read below, so the calling loops carry on.
                ReportProgress(updateStatus, "\nPassThruReadMsgs error - " + ex.lastErrorString + " (" + ex.j2534ErrorCode + ")");
                // If the device is no longer available, say so, else just bail from the check
                if (ex.j2534ErrorCode == J2534.J2534Err.ERR_DEVICE_NOT_CONNECTED)
                    throw ex;
                readMsgCount = 0;
            }
            if (readMsgCount > 0)
            {
                Byte[] dataBytes = new Byte[readMsg[0].DataSize];
                Buffer.BlockCopy(readMsg[0].Data, 0, dataBytes, 0, (int)readMsg[0].DataSize);
                return (readMsg[0].Timestamp.ToString() + " : " + BitConverter.ToString(dataBytes));
            }
            return "";
        }

        /// <summary>
        /// Collects messages one read at a time until a read comes back empty or the cap is
        /// reached: 1 with oneMsgOnly, else 10. rxMsg starts non-empty so that the loop runs at
        /// least once. Each message is prefixed "RX: " and the messages are joined by newlines.
        /// Example: reads A, B, then nothing give "RX: A" and "RX: B" on two lines after one 50 ms
        /// pause, while ten straight hits return with no pause.
        /// </summary>
        private string ReadAllAvailableMessages(J2534Api api, UInt32 clientID, String baud = "")
        {
            StringBuilder builder = new StringBuilder();
            String rxMsg = "not empty";
            int maxRxMsgs = oneMsgOnly ? 1 : 10, countRxMsgs = 0;

            while ((rxMsg != "") && (countRxMsgs < maxRxMsgs))
            {
                rxMsg = CheckForSingleRxMessage(api, clientID);
                if (rxMsg != "")
                {
                    // Report the data and keep trying for additional messages
                    if (builder.Length > 0)
                        builder.Append("\n");

                    builder.Append("RX: " + rxMsg);
                    countRxMsgs++;
                }
                else
                { 
                    // No messages, pause per recommendation in the SAE J2534 standard
                    System.Threading.Thread.Sleep(50);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Builds one request frame for the protocol and writes it with a 1000 ms timeout,
        /// returning false for an unsupported protocol or a write error. CAN and ISO15765 use the
        /// same 12 bytes, J1850VPW and ISO9141 share one 5-byte frame, and J1850PWM and ISO14230
        /// each have their own 5 bytes. DataSize is taken from index, which counts the bytes
        /// written.
        /// </summary>
        private Boolean RequestPID0(J2534Api api, UInt32 clientID, ProtocolId protocol)
        {
            PASSTHRU_MSG MsgSend = new PASSTHRU_MSG();
            uint index = 0;

            switch (protocol)
            {
                case J2534.ProtocolId.CAN:
                    MsgSend.ProtocolID = (uint)protocol;
                    MsgSend.Data[index++] = 0x00;
                    MsgSend.Data[index++] = 0x00;
                    MsgSend.Data[index++] = 0x07;
                    MsgSend.Data[index++] = 0xDF;
                    MsgSend.Data[index++] = 0x00;
                    MsgSend.Data[index++] = 0x01;
                    MsgSend.Data[index++] = 0;
                    MsgSend.Data[index++] = 0;
                    MsgSend.Data[index++] = 0;
                    MsgSend.Data[index++] = 0;
                    MsgSend.Data[index++] = 0;
                    MsgSend.Data[index++] = 0;
                    MsgSend.DataSize = index;
                    break;

                case J2534.ProtocolId.ISO15765:
                    MsgSend.ProtocolID = (uint)protocol;
                    MsgSend.Data[index++] = 0x00;
                    MsgSend.Data[index++] = 0x00;
                    MsgSend.Data[index++] = 0x07;
                    MsgSend.Data[index++] = 0xDF;
                    MsgSend.Data[index++] = 0x00;
                    MsgSend.Data[index++] = 0x01;
                    MsgSend.Data[index++] = 0;
                    MsgSend.Data[index++] = 0;
                    MsgSend.Data[index++] = 0;
                    MsgSend.Data[index++] = 0;
                    MsgSend.Data[index++] = 0;
                    MsgSend.Data[index++] = 0;
                    MsgSend.DataSize = index;
                    break;

                case J2534.ProtocolId.J1850PWM:
                    MsgSend.ProtocolID = (uint)protocol;
                    MsgSend.Data[index++] = 0x61;
                    MsgSend.Data[index++] = 0x6A;
                    MsgSend.Data[index++] = 0xF0;
                    MsgSend.Data[index++] = 0x01;
                    MsgSend.Data[index++] = 0x00;
                    MsgSend.DataSize = index;
                    break;

                case J2534.ProtocolId.J1850VPW:
                case J2534.ProtocolId.ISO9141:
                    MsgSend.ProtocolID = (uint)protocol;
                    MsgSend.Data[index++] = 0x68;
                    MsgSend.Data[index++] = 0x6A;
                    MsgSend.Data[index++] = 0xF0;
                    MsgSend.Data[index++] = 0x01;
                    MsgSend.Data[index++] = 0x00;
                    MsgSend.DataSize = index;
                    break;

                case J2534.ProtocolId.ISO14230:
                    MsgSend.ProtocolID = (uint)protocol;
                    MsgSend.Data[index++] = 0xC2;
                    MsgSend.Data[index++] = 0x33;
                    MsgSend.Data[index++] = 0xF0;
                    MsgSend.Data[index++] = 0x01;
                    MsgSend.Data[index++] = 0x00;
                    MsgSend.DataSize = index;
                    break;

                // Unsupported protocols send nothing and return false, which DoWork reports as a
                // failed request.
                default:
                    ReportProgress(updateStatus, "Unsupported protocol, requesting J1979 PID0");
                    return false;
            }

            // Converts only the DataSize bytes that are sent.
            string txMsg = "TX: " + BitConverter.ToString(MsgSend.Data, 0, (int)MsgSend.DataSize);

            // The TX text is shown, and the device-to-vehicle link is marked good, before the
            // write; a write failure then overrides that with the fail code and the error text.
            ReportProgress(updateStatus, txMsg);
            ReportProgress(updateDeviceToVehicleSuccess, txMsg);

            try
            {
                UInt32 numMsgs = 1;
                api.PassThruWriteMsgs(clientID, MsgSend, out numMsgs, 1000);
            }
            catch (J2534Exception ex)
            {
                string err = "\nPassThruWriteMsgs err - " + ex.lastErrorString + "(" + ex.j2534ErrorCode + ")";
                ReportProgress(updateStatus, err);
                ReportProgress(updateDeviceToVehicleFail, txMsg + "\n" + err);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads the vendor library named by J2534Vendor plus ".dll", and reads the protocol,
        /// connection ID and baud from the view model. PrepareComms runs outside the try. A
        /// J2534Exception raised inside the listening phases is caught below, and its code closes
        /// the long op.
        /// </summary>
        private void J2534RxListener_DoWork(object sender, DoWorkEventArgs e)
        {
            J2534Api api = new J2534Api(viewModel.J2534Vendor + ".dll");
            ProtocolId protocol = viewModel.J2534ProtocolID;
            UInt32 clientID = viewModel.J2534ClientConnectionID;
            String baud = viewModel.J2534Baud;

            if (PrepareComms(api, clientID, protocol))
            {
                try
                {
                    Stopwatch sw = new Stopwatch();
                    bool success = false;

                    sw.Start();
                    ReportProgress(updateStartLongOp, "\nListening for unsolicited vehicle comms.");
                    // Phase one polls for unsolicited traffic for up to 3000 ms, or until
                    // cancelled. An empty pass costs about 250 ms: the 100 ms read timeout, 50 ms
                    // inside ReadAllAvailableMessages and the 100 ms here. Without oneMsgOnly,
                    // hits keep the loop going until the time is up.
                    while ((sw.ElapsedMilliseconds < 3000) && (!CancellationPending))
                    {
                        String rxMsg = ReadAllAvailableMessages(api, clientID, baud);

                        if (rxMsg.Length > 0)
                        {
                            // Each hit first reports the vehicle-to-device details, then the RX
                            // code, which closes the long op with the RX text and marks the
                            // vehicle connected.
                            ReportProgress(updateVehicleToDeviceSuccess, rxMsg + "Connected\n");
                            success = true;
                            ReportProgress(updateRxMessage, rxMsg);

                            if (oneMsgOnly == true)
                                break;
                        }
                        else
                        {
                            // Pause between read checks (request 100ms)
                            Thread.Sleep(100);
                        }
                    }

                    if (success == true)
                        ReportProgress(updateStatus, "Connected\n");

                    // Heard traffic or a cancel ends the worker here; only silence leads on to the
                    // request phase.
                    if (success == true || CancellationPending == true)
                        return;

                    // The stop code closes the listening line with this text before RequestPID0
                    // reports the TX frame.
                    ReportProgress(updateStopLongOp, "Requesting Supported PIDs.");
                    if (RequestPID0(api, clientID, protocol))
                    {
                        ReportProgress(updateStartLongOp, "\nListening for responses.");

                        // The stopwatch restarts, so the response phase gets its own 3000 ms.
                        sw.Reset();
                        sw.Start();

                        while ((sw.ElapsedMilliseconds < 3000) && (!CancellationPending))
                        {
                            String rxMsg = ReadAllAvailableMessages(api, clientID);

                            if (rxMsg.Length > 0)
                            {
                                ReportProgress(updateVehicleToDeviceSuccess, rxMsg + "\nConnected");
                                success = true;

                                ReportProgress(updateRxMessage, rxMsg);
                                if (oneMsgOnly == true)
                                    break;
                            }
                            else
                            {
                                // Pause between read checks (request 100ms)
                                Thread.Sleep(100);
                            }
                        }
                    }
                    else
                    {
                        // A failed request closes the long op and ends the worker without the
                        // no-traffic report.
                        ReportProgress(updateStopLongOp, "\nFailed sending request to vehicle.");
                        return;
                    }

                    if (success == true)
                        ReportProgress(updateStatus, "Connected\n");

                    if (success == true || CancellationPending == true)
                        return;

                    // Reached only when neither phase heard anything and no cancel came: the
                    // vehicle-to-device link is marked failed, and the long op is closed with the
                    // same text.
                    ReportProgress(updateVehicleToDeviceFail, "Failed to detect network traffic.");
                    ReportProgress(updateStopLongOp, "\nFailed to detect network traffic.");
                }
                catch (J2534Exception exception)
                {
                    // A J2534Exception here, such as the lost-device error passed up from
                    // CheckForSingleRxMessage, closes the long op with its error code as the text.
                    ReportProgress(updateStopLongOp, exception.j2534ErrorCode);
                }
            }
        }
    }
}
