/*
 * Packed 32-byte upload header carrying image size, flags, a timeout and a finder rectangle given
 * by its four edges.
 */
using System.Runtime.InteropServices;

namespace Symbol.SnapiStruct {
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    internal struct UploadImageHeader {
        public uint size;
        public ushort width;
        public ushort height;
        public byte flags;
        public byte timeout;
        public byte finder_strategy;
        /// <summary>
        /// Under Pack=1 the edges sit unaligned at offsets 11, 13, 15 and 17.
        /// </summary>
        public ushort finder_top;
        public ushort finder_left;
        public ushort finder_bottom;
        public ushort finder_right;
        public byte finder_flags;
        /// <summary>
        /// The 20 bytes of fields above plus these 12 make 32.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=12)]
        public byte[] padding;
    }
}
