using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using VDAValidationTool.RP1210;

namespace J2534
{
    /// <summary>
    /// A unit attached through one pass-thru interface, found through the interface's device
    /// discovery exports PassThruScanForDevices and PassThruGetNextDevice.
    /// </summary>
    class J2534Device
    {
        private readonly J2534Dll _dll;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct SDEVICE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string DeviceName;
            public UInt32 DeviceAvailable;
            public UInt32 DeviceDLLFWStatus;
            public UInt32 DeviceConnectMedia;
            public UInt32 DeviceConnectSpeed;
            public UInt32 DeviceSignalQuality;
            public UInt32 DeviceSignalStrength;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DelegatePassThruScanForDevices(out UInt32 pDeviceCount);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DelegatePassThruGetNextDevice(out SDEVICE psDevice);

        /// <summary>
        /// deviceNumber is which unit this stands for, as the interface numbers them from 1;
        /// listing the attached units' names does not depend on it.
        /// </summary>
        public J2534Device(J2534Dll dll, int deviceNumber)
        {
            _dll = dll;
        }

        /// <summary>
        /// The names of the units attached through the interface. An interface that is not
        /// installed, does not load or has no discovery exports finds none.
        /// </summary>
        public IList<string> CoreGetConnectedDeviceNames()
        {
            List<string> names = new List<string>();
            if (_dll == null)
                return names;

            IntPtr pDll = KernelFunctions.LoadLibrary(_dll.FunctionLibrary);
            if (pDll == IntPtr.Zero)
                return names;

            IntPtr pScan = KernelFunctions.GetProcAddress(pDll, "PassThruScanForDevices");
            IntPtr pNext = KernelFunctions.GetProcAddress(pDll, "PassThruGetNextDevice");
            if (pScan == IntPtr.Zero || pNext == IntPtr.Zero)
                return names;

            DelegatePassThruScanForDevices scan = (DelegatePassThruScanForDevices)Marshal.GetDelegateForFunctionPointer(pScan, typeof(DelegatePassThruScanForDevices));
            DelegatePassThruGetNextDevice next = (DelegatePassThruGetNextDevice)Marshal.GetDelegateForFunctionPointer(pNext, typeof(DelegatePassThruGetNextDevice));

            UInt32 count;
            if (scan(out count) != (int)J2534Err.STATUS_NOERROR)
                return names;

            SDEVICE device;
            for (UInt32 i = 0; i < count && next(out device) == (int)J2534Err.STATUS_NOERROR; i++)
                names.Add(device.DeviceName);
            return names;
        }
    }
}
