using System;
using System.Runtime.InteropServices;

namespace J2534
{
    /// <summary>
    /// Protocol ids of the SAE J2534 04.04 standard.
    /// </summary>
    public enum ProtocolId : uint
    {
        J1850VPW = 1,
        J1850PWM = 2,
        ISO9141 = 3,
        ISO14230 = 4,
        CAN = 5,
        ISO15765 = 6,
        SCI_A_ENGINE = 7,
        SCI_A_TRANS = 8,
        SCI_B_ENGINE = 9,
        SCI_B_TRANS = 10
    }

    /// <summary>
    /// Filter types of PassThruStartMsgFilter.
    /// </summary>
    public enum FilterDef : uint
    {
        PASS_FILTER = 1,
        BLOCK_FILTER = 2,
        FLOW_CONTROL_FILTER = 3
    }

    /// <summary>
    /// Return codes of the SAE J2534 04.04 standard.
    /// </summary>
    public enum J2534Err
    {
        STATUS_NOERROR = 0x00,
        ERR_NOT_SUPPORTED = 0x01,
        ERR_INVALID_CHANNEL_ID = 0x02,
        ERR_INVALID_PROTOCOL_ID = 0x03,
        ERR_NULL_PARAMETER = 0x04,
        ERR_INVALID_IOCTL_VALUE = 0x05,
        ERR_INVALID_FLAGS = 0x06,
        ERR_FAILED = 0x07,
        ERR_DEVICE_NOT_CONNECTED = 0x08,
        ERR_TIMEOUT = 0x09,
        ERR_INVALID_MSG = 0x0A,
        ERR_INVALID_TIME_INTERVAL = 0x0B,
        ERR_EXCEEDED_LIMIT = 0x0C,
        ERR_INVALID_MSG_ID = 0x0D,
        ERR_DEVICE_IN_USE = 0x0E,
        ERR_INVALID_IOCTL_ID = 0x0F,
        ERR_BUFFER_EMPTY = 0x10,
        ERR_BUFFER_FULL = 0x11,
        ERR_BUFFER_OVERFLOW = 0x12,
        ERR_PIN_INVALID = 0x13,
        ERR_CHANNEL_IN_USE = 0x14,
        ERR_MSG_PROTOCOL_ID = 0x15,
        ERR_INVALID_FILTER_ID = 0x16,
        ERR_NO_FLOW_CONTROL = 0x17,
        ERR_NOT_UNIQUE = 0x18,
        ERR_INVALID_BAUDRATE = 0x19,
        ERR_INVALID_DEVICE_ID = 0x1A
    }

    /// <summary>
    /// The J2534 04.04 message as the DLLs read and write it: six 32-bit fields, then 4128 data
    /// bytes, 4152 bytes in all. A class, so that new PASSTHRU_MSG() comes with its Data buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class PASSTHRU_MSG
    {
        public const int MaxDataSize = 4128;

        public UInt32 ProtocolID;
        public UInt32 RxStatus;
        public UInt32 TxFlags;
        public UInt32 Timestamp;
        public UInt32 DataSize;
        public UInt32 ExtraDataIndex;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxDataSize)]
        public Byte[] Data = new Byte[MaxDataSize];

        public PASSTHRU_MSG()
        {
        }

        public PASSTHRU_MSG(UInt32 dataSize)
        {
            DataSize = dataSize;
        }
    }

    /// <summary>
    /// Carries a J2534Err code in j2534ErrorCode and the DLL's PassThruGetLastError text in
    /// lastErrorString.
    /// </summary>
    class J2534Exception : Exception
    {
        public string lastErrorString = "";
        public J2534Err j2534ErrorCode;

        public J2534Exception(J2534Err code, string lastError) : base(code + " " + lastError)
        {
            j2534ErrorCode = code;
            lastErrorString = lastError;
        }
    }
}
