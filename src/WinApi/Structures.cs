/*
 * Managed layouts of Windows HID, SetupDi and device-broadcast structures, used for marshalling
 * across native calls. Every struct except HidCaps starts with a Size field holding a byte count.
 * The SetupDi structs end in a pointer-sized field, so their size depends on process bitness.
 */
using System;
using System.Runtime.InteropServices;

namespace Symbol.WinApi {
    //----------------------------------------------------------------------
    //
    // HID structures.
    //
    //----------------------------------------------------------------------
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct HidAttributes {
        /// <summary>
        /// Ten bytes of fields, padded to 12 under Pack = 4.
        /// </summary>
        public uint Size;
        public ushort VendorID;
        public ushort ProductID;
        public ushort VersionNumber;
    }

    /// <summary>
    /// Five ushorts plus the 27-word array marshal to 64 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct HidCaps {
        public ushort Usage;
        public ushort UsagePage;
        public ushort InputReportByteLength;
        public ushort OutputReportByteLength;
        public ushort FeatureReportByteLength;
        /// <summary>
        /// The 17 reserved words and the 10 link collection and capability counts, unused here.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 27)]
        public ushort[] Reserved;
    }

    //----------------------------------------------------------------------
    //
    // SetupDi structures.
    //
    //----------------------------------------------------------------------
    public struct SpDeviceInterfaceData {
        /// <summary>
        /// Set this to the marshalled size before SetupDi calls: 28 bytes in a 32-bit process and
        /// 32 in a 64-bit one.
        /// </summary>
        public uint Size;
        public Guid InterfaceClassGuid;
        public uint Flags;
        public IntPtr Reserved;
    }

    public struct SpDevinfoData {
        public uint Size;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    //----------------------------------------------------------------------
    //
    // Device broadcast structures.
    //
    //----------------------------------------------------------------------
    public struct BroadcastHeader {
        /// <summary>
        /// Byte count of the whole broadcast message, including any data after this header.
        /// </summary>
        public int Size;
        public DeviceType Type;
        public int Reserved;
    }
}
