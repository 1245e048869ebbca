/*
 * Packed image header that marshals to exactly 32 bytes with no alignment gaps.
 */
using System.Runtime.InteropServices;

namespace Symbol.SnapiStruct {
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct ImageHeader {
        public uint size;

        public ushort width;

        public ushort height;

        public byte format;
        public byte flags;
        public ushort framenum;
        public ushort crc;
        /// <summary>
        /// The 14 bytes of fields above plus these 18 make 32.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=18)]
        public byte[] padding;
    }
}
