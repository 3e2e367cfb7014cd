/*
 * Wraps an RP1210 driver DLL: the constructor records the path in settings, loads the module and
 * turns every RP1210 export into a typed delegate, collecting each missing export into one error
 * text. The module handle and that error text are static, so all instances share one loaded
 * library, and FreeLibrary unloads it for all of them. Most wrappers check that a handle is held,
 * call their delegate, and turn a status other than NoErrors into an RP1210Exception carrying the
 * driver's text from RP1210_GetErrorMsg. The ioctl wrappers pass byte arrays through unmanaged
 * SBYTE_ARRAY blocks.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using VDAValidationTool.Properties;

namespace VDAValidationTool.RP1210
{
    class RP1210Api
    {
        /// <summary>
        /// Shared by all instances and cleared at the start of each load attempt, so it holds only
        /// the failures of the latest attempt, which the constructor hands to its exception.
        /// </summary>
        static StringBuilder loadErrors = new StringBuilder();

        /// <summary>
        /// Module handle shared by all instances; zero means nothing is loaded. A later instance
        /// reuses a held handle instead of loading its own path. After FreeLibrary resets it, every
        /// wrapper on every instance throws ERR_IO_ERROR.
        /// </summary>
        static IntPtr pDll = IntPtr.Zero;

        private readonly string importDll;

        public const string RP1210_INI = "rp121032.ini";

        public const byte BLOCKING_IO = 0x01;
        public const byte NON_BLOCKING_IO = 0x00;

        public const byte CONVERTED_MODE = 0x01;
        public const byte RAW_MODE = 0x00;

        public const uint MAX_J1708_MESSAGE_LENGTH = 508;
        public const uint MAX_J1939_MESSAGE_LENGTH = 1796;
        public const uint MAX_J1850_MESSAGE_LENGTH = 508;
        public const uint CAN_DATA_SIZE = 8;

        public const byte ECHO_OFF = 0;
        public const byte ECHO_ON = 1;

        public const byte RECEIVE_ON = 0x01;
        public const byte RECEIVE_OFF = 0x00;

        /// <summary>
        /// Each filter flag is a separate bit (1, 2, 4, 8), so flags can be combined with bitwise
        /// OR.
        /// </summary>
        public const uint FILTER_PGN = 0x01;
        public const uint FILTER_PRIORITY = 0x02;
        public const uint FILTER_SOURCE = 0x04;
        public const uint FILTER_DESTINATION = 0x08;

        public const byte SILENT_J1939_CLAIM = 0x00;
        public const byte PASS_J1939_CLAIM_MESSAGES = 0x01;

        public const byte STANDARD_CAN = 0x00;
        public const byte EXTENDED_CAN = 0x01;

        public const byte GET_CONFIG = 0x01;
        public const byte SET_CONFIG = 0x02;

        /// <summary>
        /// These two values are passed as ioctl IDs by RP1210_Ioctl_FAST_INIT and
        /// RP1210_Ioctl_FIVE_BAUD_INIT.
        /// </summary>
        public const byte FIVE_BAUD_INIT = 0x04;
        public const byte FAST_INIT = 0x05;

        /// <summary>
        /// Sequential layout, a 32-bit count followed by a pointer, so StructureToPtr can hand it
        /// to the driver's ioctl. The struct owns its unmanaged buffer from Init until Destroy.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential)]
        public struct SBYTE_ARRAY
        {
            // Client creates the array
            public UInt32 numBytes;
            public IntPtr bytes;

            /// <summary>
            /// Allocates an unmanaged block as long as the array and copies the array into it; a
            /// null array throws on Length.
            /// </summary>
            public void Init(byte[] array)
            {
                numBytes = (UInt32)array.Length;
                bytes = Marshal.AllocHGlobal(array.Length);
                Marshal.Copy(array, 0, bytes, array.Length);
            }

            /// <summary>
            /// Copies numBytes bytes out of the unmanaged block. After an ioctl, numBytes is
            /// whatever the driver left in the structure, so that count sets the result length.
            /// </summary>
            public byte[] getBytes()
            {
                byte[] chars = new byte[numBytes];
                Marshal.Copy(bytes, chars, 0, (int)numBytes);
                return chars;
            }

            /// <summary>
            /// Zeroing the pointer after freeing leaves the struct no reference to released memory.
            /// </summary>
            public void Destroy()
            {
                Marshal.FreeHGlobal(bytes);
                bytes = IntPtr.Zero;
            }
        };

        /// <summary>
        /// The driver exports use StdCall. Each StringBuilder parameter is marshalled as an ANSI
        /// buffer that the driver fills, so callers must give it enough capacity beforehand.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate short DelegateRP1210_ClientConnect(IntPtr hwndClient, short nDeviceId, [MarshalAs(UnmanagedType.LPStr)] StringBuilder fpchProtocol, [MarshalAs(UnmanagedType.I4)] int lSendBuffer, [MarshalAs(UnmanagedType.I4)] int lReceiveBuffer, [MarshalAs(UnmanagedType.I2)] short nIsAppPacketizingIncomingMsgs);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate short DelegateRP1210_ClientDisconnect(short nClientId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate short DelegateRP1210_GetErrorMsg(short err_code, [MarshalAs(UnmanagedType.LPStr)] StringBuilder fpchMessage);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate short DelegateRP1210_GetHardwareStatus(short nClientID, [MarshalAs(UnmanagedType.LPStr)] StringBuilder fpchClientInfo, short nInfoSize, short nBlockOnRequest);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate short DelegateRP1210_GetLastErrorMsg(short err_code, out int sub_err_code, [MarshalAs(UnmanagedType.LPStr)] StringBuilder fpchMessage, short nClientID);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate short DelegateRP1210_Ioctl(Int16 nClientID, int nIoctlID, IntPtr pInput, IntPtr pOutput);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate short DelegateRP1210_ReadDetailedVersion(short nClientID, [MarshalAs(UnmanagedType.LPStr)] StringBuilder fpchAPIVersionInfo, [MarshalAs(UnmanagedType.LPStr)] StringBuilder fpchDLLVersionInfo, [MarshalAs(UnmanagedType.LPStr)] StringBuilder fpchFWVersionInfo);

        /// <summary>
        /// The driver fills the caller's byte array and returns a byte count, or a negative error
        /// code.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate short DelegateRP1210_ReadMessage(short nClientID, [Out][MarshalAs(UnmanagedType.LPArray)] byte[] fpchAPIMessage, short nBufferSize, short nBlockOnSend);

        /// <summary>
        /// Winapi resolves to StdCall on Windows, matching the other delegates.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate short DelegateRP1210_ReadVersion([MarshalAs(UnmanagedType.LPStr)] StringBuilder fpchDLLMajorVersion, [MarshalAs(UnmanagedType.LPStr)] StringBuilder fpchDLLMinorVersion, [MarshalAs(UnmanagedType.LPStr)] StringBuilder fpchAPIMajorVersion, [MarshalAs(UnmanagedType.LPStr)] StringBuilder fpchAPIMinorVersion);

        /// <summary>
        /// This delegate returns int, unlike the others; the wrapper narrows it to short before
        /// reading it as a status.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DelegateRP1210_SendCommand(short nCommandNumber, short nClientID, byte[] fpchClientCommand, short nMessageSize);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate short DelegateRP1210_SendMessage(short nClientID, [MarshalAs(UnmanagedType.LPArray)] byte[] fpchClientMessage, short nMessageSize, short nNotifyStatusOnTx, short nBlockOnSend);

        private DelegateRP1210_ClientConnect delRP1210_ClientConnect;
        private DelegateRP1210_ClientDisconnect delRP1210_ClientDisconnect;
        private DelegateRP1210_SendMessage delRP1210_SendMessage;
        private DelegateRP1210_ReadMessage delRP1210_ReadMessage;
        private DelegateRP1210_ReadVersion delRP1210_ReadVersion;
        private DelegateRP1210_ReadDetailedVersion delRP1210_ReadDetailedVersion;
        private DelegateRP1210_GetErrorMsg delRP1210_GetErrorMsg;
        private DelegateRP1210_GetLastErrorMsg delRP1210_GetLastErrorMsg;
        private DelegateRP1210_GetHardwareStatus delRP1210_GetHardwareStatus;
        private DelegateRP1210_SendCommand delRP1210_SendCommand;
        private DelegateRP1210_Ioctl delRP1210_Ioctl;

        /// <summary>
        /// The path is saved to settings before loading, so it is recorded even when loading fails.
        /// On failure the shared handle is released and ERR_IO_ERROR is thrown with every collected
        /// load error.
        /// </summary>
        public RP1210Api(string pathDll)
        {
            Settings.Default.LastDLLAccess = pathDll;
            Settings.Default.Save();

            importDll = pathDll;

            if (!LoadRP1210Library(importDll))
            {
                FreeLibrary();
                throw new RP1210Exception(RP1210Err.ERR_IO_ERROR, loadErrors);
            }
        }

        /// <summary>
        /// Tests the shared static handle, so it is true whenever any instance holds the library,
        /// not just this one.
        /// </summary>
        public bool DidLoad()
        {
            return (IntPtr.Zero != pDll);
        }

        /// <summary>
        /// Entries are joined with newlines, with no leading newline before the first one.
        /// </summary>
        private void AddLoadError(string err) 
        { 
            if (loadErrors.Length > 0) 
                loadErrors.Append(Environment.NewLine); 
            loadErrors.Append(err); 
        }

        /// <summary>
        /// Resolves eleven exports independently. A missing one is recorded and its delegate stays
        /// null, but lookup carries on, so a single failure report lists every missing name.
        /// Returns false at once if the module cannot be loaded.
        /// </summary>
        private bool LoadRP1210Library(string path) 
        {
            bool success = true; 
            IntPtr kernPtr = IntPtr.Zero;

            // Clearing here keeps errors from an earlier attempt out of this one's report.
            loadErrors.Clear();

            if(IntPtr.Zero == pDll)
                pDll = KernelFunctions.LoadLibrary(this.importDll);
           
            // No error text is added on this path, so the constructor's exception then carries an
            // empty list.
            if (pDll == IntPtr.Zero)
                return false;

            // RP1210_ClientConnect
            kernPtr = KernelFunctions.GetProcAddress(pDll, "RP1210_ClientConnect");

            if (kernPtr != IntPtr.Zero)
                delRP1210_ClientConnect = (DelegateRP1210_ClientConnect)
                    Marshal.GetDelegateForFunctionPointer(kernPtr, typeof(DelegateRP1210_ClientConnect));
            else
            { AddLoadError("GetProcAddress failed - RP1210_ClientConnect"); success = false; }

            // RP1210_ClientDisconnect
            kernPtr = KernelFunctions.GetProcAddress(pDll, "RP1210_ClientDisconnect");

            if (kernPtr != IntPtr.Zero)
                delRP1210_ClientDisconnect = (DelegateRP1210_ClientDisconnect)
                    Marshal.GetDelegateForFunctionPointer(kernPtr, typeof(DelegateRP1210_ClientDisconnect));
            else
            { AddLoadError("GetProcAddress failed - RP1210_ClientDisconnect"); success = false; }

            // RP1210_SendMessage
            kernPtr = KernelFunctions.GetProcAddress(pDll, "RP1210_SendMessage");

            if (kernPtr != IntPtr.Zero)
                delRP1210_SendMessage = (DelegateRP1210_SendMessage)
                    Marshal.GetDelegateForFunctionPointer(kernPtr, typeof(DelegateRP1210_SendMessage));
            else
            { AddLoadError("GetProcAddress failed - RP1210_SendMessage"); success = false; }

            // RP1210_ReadMessage
            kernPtr = KernelFunctions.GetProcAddress(pDll, "RP1210_ReadMessage");

            if (kernPtr != IntPtr.Zero)
                delRP1210_ReadMessage = (DelegateRP1210_ReadMessage)
                    Marshal.GetDelegateForFunctionPointer(kernPtr, typeof(DelegateRP1210_ReadMessage));
            else
            { AddLoadError("GetProcAddress failed - RP1210_ReadMessage"); success = false; }

            // RP1210_ReadVersion
            kernPtr = KernelFunctions.GetProcAddress(pDll, "RP1210_ReadVersion");

            if (kernPtr != IntPtr.Zero)
                delRP1210_ReadVersion = (DelegateRP1210_ReadVersion)
                    Marshal.GetDelegateForFunctionPointer(kernPtr, typeof(DelegateRP1210_ReadVersion));
            else
            { AddLoadError("GetProcAddress failed - RP1210_ReadVersion"); success = false; }

            // RP1210_ReadDetailedVersion
            kernPtr = KernelFunctions.GetProcAddress(pDll, "RP1210_ReadDetailedVersion");

            if (kernPtr != IntPtr.Zero)
                delRP1210_ReadDetailedVersion = (DelegateRP1210_ReadDetailedVersion)
                    Marshal.GetDelegateForFunctionPointer(kernPtr, typeof(DelegateRP1210_ReadDetailedVersion));
            else 
            { AddLoadError("GetProcAddress failed - RP1210_ReadDetailedVersion"); success = false; }

            // RP1210_GetErrorMsg
            kernPtr = KernelFunctions.GetProcAddress(pDll, "RP1210_GetErrorMsg");

            if (kernPtr != IntPtr.Zero)
                delRP1210_GetErrorMsg = (DelegateRP1210_GetErrorMsg)
                    Marshal.GetDelegateForFunctionPointer(kernPtr, typeof(DelegateRP1210_GetErrorMsg));
            else 
            { AddLoadError("GetProcAddress failed - RP1210_GetErrorMsg"); success = false; }

            // RP1210_GetLastErrorMsg
            kernPtr = KernelFunctions.GetProcAddress(pDll, "RP1210_GetLastErrorMsg");

            if (kernPtr != IntPtr.Zero)
                delRP1210_GetLastErrorMsg = (DelegateRP1210_GetLastErrorMsg)
                    Marshal.GetDelegateForFunctionPointer(kernPtr, typeof(DelegateRP1210_GetLastErrorMsg));
            else 
            { AddLoadError("GetProcAddress failed - RP1210_GetLastErrorMsg"); success = false; }

            // RP1210_GetHardwareStatus
            kernPtr = KernelFunctions.GetProcAddress(pDll, "RP1210_GetHardwareStatus");

            if (kernPtr != IntPtr.Zero)
                delRP1210_GetHardwareStatus = (DelegateRP1210_GetHardwareStatus)
                    Marshal.GetDelegateForFunctionPointer(kernPtr, typeof(DelegateRP1210_GetHardwareStatus));
            else 
            { AddLoadError("GetProcAddress failed - RP1210_GetHardwareStatus"); success = false; }

            // RP1210_SendCommand
            kernPtr = KernelFunctions.GetProcAddress(pDll, "RP1210_SendCommand");

            if (kernPtr != IntPtr.Zero)
                delRP1210_SendCommand = (DelegateRP1210_SendCommand)
                    Marshal.GetDelegateForFunctionPointer(kernPtr, typeof(DelegateRP1210_SendCommand));
            else 
            { AddLoadError("GetProcAddress failed - RP1210_SendCommand"); success = false; }

            // RP1210_Ioctl
            kernPtr = KernelFunctions.GetProcAddress(pDll, "RP1210_Ioctl");

            if (kernPtr != IntPtr.Zero)
                delRP1210_Ioctl = (DelegateRP1210_Ioctl)
                    Marshal.GetDelegateForFunctionPointer(kernPtr, typeof(DelegateRP1210_Ioctl));
            else 
            { AddLoadError("GetProcAddress failed - RP1210_Ioctl"); success = false; }

            // False if any export was missing; the delegates that were found stay assigned.
            return success;
        }

        /// <summary>
        /// Static because the handle is shared. Returns the kernel result, or false when nothing is
        /// loaded. The handle is cleared even if unloading fails.
        /// </summary>
        public static bool FreeLibrary()
        {
            bool free = false;
            if (IntPtr.Zero != pDll)
            {
                free = KernelFunctions.FreeLibrary(pDll);
                pDll = IntPtr.Zero;
            }
            return free;
        }

        /// <summary>
        /// Passes a zero window handle. A result of 127 or less, negative values included, is
        /// returned unchanged as the client ID. Anything above 127 is read as an error code: for
        /// example, 3 is returned as client 3, while 130 becomes an exception carrying the driver's
        /// text for code 130.
        /// </summary>
        public short RP1210_ClientConnect(short device_id, StringBuilder protocol, int txBuffSize, int rxBuffSize, short appWillPacketize)
        {
            short retVal;

            if (!DidLoad())
                throw new RP1210Exception(RP1210Err.ERR_IO_ERROR);

            retVal = delRP1210_ClientConnect(IntPtr.Zero, device_id, protocol, txBuffSize, rxBuffSize, appWillPacketize);

            if (retVal > 127)
            {
                RP1210Err err = (RP1210Err)retVal;
                if (RP1210Err.NoErrors != err)
                    throw new RP1210Exception(err, new StringBuilder(RP1210_GetErrorMsg((short)err)));
            }

            return retVal;
        }

        /// <summary>
        /// Nothing is returned; any status other than NoErrors becomes an exception with the
        /// driver's message.
        /// </summary>
        public void RP1210_ClientDisconnect(short nClientId)
        {
            if (!DidLoad())
                throw new RP1210Exception(RP1210Err.ERR_IO_ERROR);

            RP1210Err err = (RP1210Err) delRP1210_ClientDisconnect(nClientId);

            if (RP1210Err.NoErrors != err)
                throw new RP1210Exception(err, new StringBuilder(RP1210_GetErrorMsg((short)err)));

        }

        /// <summary>
        /// The driver's status is ignored. Each buffer is then cut to its first character, so
        /// callers get one character per field. A buffer the driver left empty becomes a single
        /// null character, because lengthening a StringBuilder pads it with nulls.
        /// </summary>
        public void RP1210_ReadVersion(StringBuilder DLLMajor, StringBuilder DLLMinor, StringBuilder APIMajor, StringBuilder APIMinor)
        {
            if (!DidLoad())
                throw new RP1210Exception(RP1210Err.ERR_IO_ERROR);

            delRP1210_ReadVersion(DLLMajor, DLLMinor, APIMajor, APIMinor);
            DLLMajor.Length = 1;
            DLLMinor.Length = 1;
            APIMajor.Length = 1;
            APIMinor.Length = 1;
        }

        /// <summary>
        /// The three buffers are filled by the driver and must have capacity before the call.
        /// </summary>
        public void RP1210_ReadDetailedVersion(Int16 clientID, StringBuilder APIVersion, StringBuilder DLLVersion, StringBuilder FirmwareVersion)
        {
            if (!DidLoad())
                throw new RP1210Exception(RP1210Err.ERR_IO_ERROR);

            RP1210Err err = (RP1210Err)delRP1210_ReadDetailedVersion(clientID, APIVersion, DLLVersion, FirmwareVersion);
            if (RP1210Err.NoErrors != err)
                throw new RP1210Exception(err, new StringBuilder(RP1210_GetErrorMsg((short)err)));
        }

        /// <summary>
        /// Uses a 200-character buffer. If translation itself fails, it throws without message text
        /// rather than calling itself again.
        /// </summary>
        public string RP1210_GetErrorMsg(short err_code)
        {
            if (!DidLoad())
                throw new RP1210Exception(RP1210Err.ERR_IO_ERROR);

            StringBuilder msg = new StringBuilder(200);

            RP1210Err err = (RP1210Err) delRP1210_GetErrorMsg(err_code, msg);
            if (RP1210Err.NoErrors != err)
                throw new RP1210Exception(err);

            return msg.ToString();
        }

        /// <summary>
        /// The caller provides the message buffer; a failed lookup throws without driver text.
        /// </summary>
        public void RP1210_GetLastErrorMsg(short err_code, out int sub_err_code, StringBuilder last_error_str, short nClientID)
        {
            if (!DidLoad())
                throw new RP1210Exception(RP1210Err.ERR_IO_ERROR);

            RP1210Err err = (RP1210Err) delRP1210_GetLastErrorMsg(err_code, out sub_err_code, last_error_str, nClientID);
            if (RP1210Err.NoErrors != err)
                throw new RP1210Exception(err);
        }

        /// <summary>
        /// The int result is narrowed to short before being read as a status, so only its low 16
        /// bits count.
        /// </summary>
        public void RP1210_SendCommand(short nCommandNumber, short nClientID, byte[] fpchClientCommand, short nMessageSize)
        {
            if (!DidLoad())
                throw new RP1210Exception(RP1210Err.ERR_IO_ERROR);

            RP1210Err err = (RP1210Err)(short)delRP1210_SendCommand(nCommandNumber, nClientID, fpchClientCommand, nMessageSize);
            if (RP1210Err.NoErrors != err)
                throw new RP1210Exception(err, new StringBuilder(RP1210_GetErrorMsg((short)err)));
        }

        /// <summary>
        /// A non-negative result is the byte count and is returned unchanged. A negative one is a
        /// negated error code: -134 becomes code 134, which is thrown together with its driver
        /// text.
        /// </summary>
        public short RP1210_ReadMessage(short nClientID, byte[] fpchAPIMessage, short nBufferSize, short nBlockOnSend)
        {
            if (!DidLoad())
                throw new RP1210Exception(RP1210Err.ERR_IO_ERROR);

            short ret = delRP1210_ReadMessage(nClientID, fpchAPIMessage, nBufferSize, nBlockOnSend);
            if (ret < 0)
            {
                short err = (short)(ret * (-1));
                throw new RP1210Exception((RP1210Err)err, new StringBuilder(RP1210_GetErrorMsg(err)));
            }

            return ret;
        }

        /// <summary>
        /// The notify-on-transmit argument is always 0, and nBufferSize is passed as the message
        /// size.
        /// </summary>
        public void RP1210_SendMessage(short nClientID, byte[] fpchAPIMessage, short nBufferSize, short nBlockOnSend)
        {
            if (!DidLoad())
                throw new RP1210Exception(RP1210Err.ERR_IO_ERROR);

            RP1210Err err = (RP1210Err)delRP1210_SendMessage(nClientID, fpchAPIMessage, nBufferSize, 0, nBlockOnSend);

            if (RP1210Err.NoErrors != err)
                throw new RP1210Exception(err, new StringBuilder(RP1210_GetErrorMsg((short)err)));
        }

        /// <summary>
        /// Runs the shared ioctl path with FAST_INIT as the ioctl ID; resp is replaced with the
        /// driver's reply.
        /// </summary>
        public void RP1210_Ioctl_FAST_INIT(Int16 nClientID, byte[] msg, ref byte[] resp)
        {
            if (!DidLoad())
                throw new RP1210Exception(RP1210Err.ERR_IO_ERROR);

            RP1210_Ioctl_INIT(nClientID, FAST_INIT, msg, ref resp);
        }

        public void RP1210_Ioctl_FIVE_BAUD_INIT(Int16 nClientID, byte[] msg, ref byte[] resp)
        {
            if (!DidLoad())
                throw new RP1210Exception(RP1210Err.ERR_IO_ERROR);

            RP1210_Ioctl_INIT(nClientID, FIVE_BAUD_INIT, msg, ref resp);
        }

        /// <summary>
        /// Builds request and response SBYTE_ARRAYs, the response sized to resp's length. Each is
        /// copied into its own unmanaged block, calls the driver, replaces resp with the reply
        /// bytes and frees all unmanaged memory. Only after that does it throw on a failed status,
        /// so memory is released on both paths.
        /// </summary>
        public void RP1210_Ioctl_INIT(Int16 nClientID, long nIoctlID, byte[] msg, ref byte[] resp)
        {
            if (!DidLoad())
                throw new RP1210Exception(RP1210Err.ERR_IO_ERROR);

            SBYTE_ARRAY txBytes = new SBYTE_ARRAY();
            SBYTE_ARRAY rxBytes = new SBYTE_ARRAY();

            txBytes.Init(msg);
            rxBytes.Init(resp);
            rxBytes.numBytes = (uint)resp.Length;

            IntPtr pSendBytes = IntPtr.Zero;
            IntPtr pRecBytes = IntPtr.Zero;

            // An empty message leaves the pointer zero, so the driver receives no request
            // structure.
            if(msg.Length > 0)
            {
                // allocate a chunk of memory for the message
                pSendBytes = Marshal.AllocHGlobal(Marshal.SizeOf(txBytes));

                // copy the tx messages up
                Marshal.StructureToPtr(txBytes, pSendBytes, true);
            }

            if (resp.Length > 0)
            {
                // allocate another chunk of memory for the responses
                pRecBytes = Marshal.AllocHGlobal(Marshal.SizeOf(rxBytes));

                // copy the rx messages up
                Marshal.StructureToPtr(rxBytes, pRecBytes, true);
            }

            // The long ioctl ID is narrowed to int to match the export's signature.
            RP1210Err err = (RP1210Err)delRP1210_Ioctl(nClientID, (int)nIoctlID, pSendBytes, pRecBytes);

            if(pRecBytes != IntPtr.Zero)
            {
                // copy the receive bytes back out
                rxBytes = (SBYTE_ARRAY)Marshal.PtrToStructure(pRecBytes, typeof(SBYTE_ARRAY));

                Marshal.DestroyStructure(pRecBytes, rxBytes.GetType());
                Marshal.FreeHGlobal(pRecBytes);

                resp = rxBytes.getBytes();
            }
            // Init allocated both buffers, an empty one too, so both are released.
            rxBytes.Destroy();

            if(pSendBytes != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pSendBytes);
            }
            txBytes.Destroy();

            // Throwing only after cleanup keeps the unmanaged blocks from staying allocated on
            // error.
            if (RP1210Err.NoErrors != err)
                throw new RP1210Exception(err, new StringBuilder(RP1210_GetErrorMsg((short)err)));
        }
    }
}
