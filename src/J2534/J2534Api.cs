using System;
using System.Runtime.InteropServices;
using System.Text;
using VDAValidationTool.RP1210;

namespace J2534
{
    /// <summary>
    /// Wraps a J2534 04.04 pass-thru DLL loaded from a path. Each public call calls the bound
    /// export and turns a failing status into a J2534Exception that carries the DLL's
    /// PassThruGetLastError text.
    /// </summary>
    class J2534Api
    {
        public const UInt32 FIVE_BAUD_INIT = 0x04;
        public const UInt32 FAST_INIT = 0x05;

        /// <summary>
        /// LoadLibrary counts its loads, so every instance of the same path shares one module.
        /// </summary>
        private readonly IntPtr pDll;

        private readonly StringBuilder loadErrors = new StringBuilder();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DelegatePassThruOpen(IntPtr pName, out UInt32 pDeviceID);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DelegatePassThruConnect(UInt32 DeviceID, UInt32 ProtocolID, UInt32 Flags, UInt32 BaudRate, out UInt32 pChannelID);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DelegatePassThruDisconnect(UInt32 ChannelID);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DelegatePassThruReadMsgs(UInt32 ChannelID, IntPtr pMsg, ref UInt32 pNumMsgs, UInt32 Timeout);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DelegatePassThruWriteMsgs(UInt32 ChannelID, [In] PASSTHRU_MSG pMsg, ref UInt32 pNumMsgs, UInt32 Timeout);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DelegatePassThruStartMsgFilter(UInt32 ChannelID, UInt32 FilterType, [In] PASSTHRU_MSG pMaskMsg, [In] PASSTHRU_MSG pPatternMsg, [In] PASSTHRU_MSG pFlowControlMsg, out UInt32 pFilterID);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DelegatePassThruReadVersion(UInt32 DeviceID, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pFirmwareVersion, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pDllVersion, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pApiVersion);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DelegatePassThruGetLastError([MarshalAs(UnmanagedType.LPStr)] StringBuilder pErrorDescription);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DelegatePassThruIoctl(UInt32 ChannelID, UInt32 IoctlID, IntPtr pInput, IntPtr pOutput);

        private DelegatePassThruOpen delPassThruOpen;
        private DelegatePassThruConnect delPassThruConnect;
        private DelegatePassThruDisconnect delPassThruDisconnect;
        private DelegatePassThruReadMsgs delPassThruReadMsgs;
        private DelegatePassThruWriteMsgs delPassThruWriteMsgs;
        private DelegatePassThruStartMsgFilter delPassThruStartMsgFilter;
        private DelegatePassThruReadVersion delPassThruReadVersion;
        private DelegatePassThruGetLastError delPassThruGetLastError;
        private DelegatePassThruIoctl delPassThruIoctl;

        /// <summary>
        /// Binds every export it calls; one that is missing, or a library that does not load,
        /// throws ERR_FAILED with each failure named.
        /// </summary>
        public J2534Api(string dllPath)
        {
            pDll = KernelFunctions.LoadLibrary(dllPath);
            if (pDll == IntPtr.Zero)
                throw new J2534Exception(J2534Err.ERR_FAILED, "LoadLibrary failed - " + dllPath);

            delPassThruOpen = Bind<DelegatePassThruOpen>("PassThruOpen");
            delPassThruConnect = Bind<DelegatePassThruConnect>("PassThruConnect");
            delPassThruDisconnect = Bind<DelegatePassThruDisconnect>("PassThruDisconnect");
            delPassThruReadMsgs = Bind<DelegatePassThruReadMsgs>("PassThruReadMsgs");
            delPassThruWriteMsgs = Bind<DelegatePassThruWriteMsgs>("PassThruWriteMsgs");
            delPassThruStartMsgFilter = Bind<DelegatePassThruStartMsgFilter>("PassThruStartMsgFilter");
            delPassThruReadVersion = Bind<DelegatePassThruReadVersion>("PassThruReadVersion");
            delPassThruGetLastError = Bind<DelegatePassThruGetLastError>("PassThruGetLastError");
            delPassThruIoctl = Bind<DelegatePassThruIoctl>("PassThruIoctl");

            if (loadErrors.Length > 0)
                throw new J2534Exception(J2534Err.ERR_FAILED, loadErrors.ToString());
        }

        private T Bind<T>(string export) where T : class
        {
            IntPtr kernPtr = KernelFunctions.GetProcAddress(pDll, export);
            if (kernPtr != IntPtr.Zero)
                return Marshal.GetDelegateForFunctionPointer(kernPtr, typeof(T)) as T;

            if (loadErrors.Length > 0)
                loadErrors.Append(Environment.NewLine);
            loadErrors.Append("GetProcAddress failed - " + export);
            return null;
        }

        /// <summary>
        /// Throws for any status but STATUS_NOERROR, with the DLL's text for it.
        /// </summary>
        private void Check(int status)
        {
            J2534Err err = (J2534Err)status;
            if (err == J2534Err.STATUS_NOERROR)
                return;

            StringBuilder lastError = new StringBuilder(256);
            delPassThruGetLastError(lastError);
            throw new J2534Exception(err, lastError.ToString());
        }

        /// <summary>
        /// Opens the first device of the interface; channels are connected on its id.
        /// </summary>
        public void PassThruOpen(out UInt32 deviceId)
        {
            Check(delPassThruOpen(IntPtr.Zero, out deviceId));
        }

        public void PassThruConnect(UInt32 deviceId, ProtocolId protocolId, UInt32 flags, UInt32 baud, out UInt32 channelId)
        {
            Check(delPassThruConnect(deviceId, (UInt32)protocolId, flags, baud, out channelId));
        }

        public void PassThruDisconnect(UInt32 channelId)
        {
            Check(delPassThruDisconnect(channelId));
        }

        /// <summary>
        /// Reads up to msgs.Length messages into msgs and returns how many came in count. An empty
        /// buffer, or a timeout before all arrived, is no failure: count says what was read.
        /// </summary>
        public void PassThruReadMsgs(UInt32 channelId, ref PASSTHRU_MSG[] msgs, out UInt32 count, UInt32 timeout)
        {
            int size = Marshal.SizeOf(typeof(PASSTHRU_MSG));
            IntPtr pMsgs = Marshal.AllocHGlobal(size * msgs.Length);
            try
            {
                count = (UInt32)msgs.Length;
                int status = delPassThruReadMsgs(channelId, pMsgs, ref count, timeout);
                if ((J2534Err)status == J2534Err.ERR_BUFFER_EMPTY || (J2534Err)status == J2534Err.ERR_TIMEOUT)
                    status = (int)J2534Err.STATUS_NOERROR;
                else if (status != (int)J2534Err.STATUS_NOERROR)
                    count = 0;

                for (int i = 0; i < count; i++)
                    msgs[i] = (PASSTHRU_MSG)Marshal.PtrToStructure(pMsgs + i * size, typeof(PASSTHRU_MSG));
                Check(status);
            }
            finally
            {
                Marshal.FreeHGlobal(pMsgs);
            }
        }

        public void PassThruWriteMsgs(UInt32 channelId, PASSTHRU_MSG msg, out UInt32 count, UInt32 timeout)
        {
            count = 1;
            Check(delPassThruWriteMsgs(channelId, msg, ref count, timeout));
        }

        /// <summary>
        /// The flow control message goes to the DLL only with a FLOW_CONTROL_FILTER; the standard
        /// wants none with the other filter types.
        /// </summary>
        public void PassThruStartMsgFilter(UInt32 channelId, FilterDef filterType, PASSTHRU_MSG mask, PASSTHRU_MSG pattern, PASSTHRU_MSG flowControl, out UInt32 filterId)
        {
            if (filterType != FilterDef.FLOW_CONTROL_FILTER)
                flowControl = null;
            Check(delPassThruStartMsgFilter(channelId, (UInt32)filterType, mask, pattern, flowControl, out filterId));
        }

        /// <summary>
        /// Each buffer needs room for the DLL's 80 characters.
        /// </summary>
        public void PassThruReadVersion(UInt32 deviceId, StringBuilder firmware, StringBuilder dll, StringBuilder api)
        {
            Check(delPassThruReadVersion(deviceId, firmware, dll, api));
        }

        /// <summary>
        /// Five-baud init: msg holds the target address, and resp receives the key bytes, as far
        /// as it has room; the rest of resp is left as it was.
        /// </summary>
        public void J2534_Ioctl_FIVE_BAUD_INIT(UInt32 channelId, byte[] msg, ref byte[] resp)
        {
            RP1210Api.SBYTE_ARRAY input = new RP1210Api.SBYTE_ARRAY();
            RP1210Api.SBYTE_ARRAY output = new RP1210Api.SBYTE_ARRAY();
            input.Init(msg);
            output.Init(resp);
            IntPtr pInput = Marshal.AllocHGlobal(Marshal.SizeOf(input));
            IntPtr pOutput = Marshal.AllocHGlobal(Marshal.SizeOf(output));
            try
            {
                Marshal.StructureToPtr(input, pInput, false);
                Marshal.StructureToPtr(output, pOutput, false);
                int status = delPassThruIoctl(channelId, FIVE_BAUD_INIT, pInput, pOutput);

                // The DLL writes the count of key bytes into the output array's numBytes.
                int received = Math.Min(Marshal.ReadInt32(pOutput), resp.Length);
                Marshal.Copy(output.bytes, resp, 0, received);
                Check(status);
            }
            finally
            {
                Marshal.FreeHGlobal(pInput);
                Marshal.FreeHGlobal(pOutput);
                input.Destroy();
                output.Destroy();
            }
        }

        /// <summary>
        /// Fast init on ISO14230: msg is sent as the start message, and resp receives the
        /// response's data bytes, as far as it has room.
        /// </summary>
        public void J2534_Ioctl_FAST_INIT(UInt32 channelId, byte[] msg, ref byte[] resp)
        {
            PASSTHRU_MSG input = new PASSTHRU_MSG((UInt32)msg.Length);
            PASSTHRU_MSG output = new PASSTHRU_MSG();
            input.ProtocolID = (UInt32)ProtocolId.ISO14230;
            Array.Copy(msg, input.Data, msg.Length);

            int size = Marshal.SizeOf(typeof(PASSTHRU_MSG));
            IntPtr pInput = Marshal.AllocHGlobal(size);
            IntPtr pOutput = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(input, pInput, false);
                Marshal.StructureToPtr(output, pOutput, false);
                int status = delPassThruIoctl(channelId, FAST_INIT, pInput, pOutput);

                output = (PASSTHRU_MSG)Marshal.PtrToStructure(pOutput, typeof(PASSTHRU_MSG));
                Array.Copy(output.Data, resp, Math.Min((int)output.DataSize, resp.Length));
                Check(status);
            }
            finally
            {
                Marshal.FreeHGlobal(pInput);
                Marshal.FreeHGlobal(pOutput);
            }
        }
    }
}
