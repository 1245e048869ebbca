using System;
using System.Runtime.InteropServices;
using Symbol.WinApi;

namespace Symbol.PnP {
    /// <summary>
    /// A device interface, known by its path.
    /// </summary>
    public class Device {
        private string path;

        public Device(string devicePath) {
            path = devicePath;
        }

        public string Path { get { return path; } }

        /// <summary>
        /// Walks the present device interfaces of one class through SetupDi.
        /// </summary>
        public class Enumerator : IDisposable {
            private IntPtr deviceInfoSet;
            private Guid classGuid;
            private uint index;
            private Device current;

            /// <summary>
            /// Enumerates the HID class.
            /// </summary>
            public Enumerator() {
                Native.HidD_GetHidGuid(out classGuid);
                deviceInfoSet = Native.SetupDiGetClassDevs(ref classGuid, null, IntPtr.Zero, DiGetClassFlags.Present | DiGetClassFlags.DeviceInterface);
            }

            public Enumerator(Guid interfaceClass) {
                classGuid = interfaceClass;
                deviceInfoSet = Native.SetupDiGetClassDevs(ref classGuid, null, IntPtr.Zero, DiGetClassFlags.Present | DiGetClassFlags.DeviceInterface);
            }

            ~Enumerator() {
                Dispose(false);
            }

            public Object Current { get { return current; } }

            /// <summary>
            /// Moves to the next device interface; false past the last one.
            /// </summary>
            public virtual Boolean MoveNext() {
                SpDeviceInterfaceData data = new SpDeviceInterfaceData();
                data.Size = (uint)Marshal.SizeOf(data);
                if (!Native.SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref classGuid, index, ref data))
                    return false;
                index++;

                // The first call only asks for the size of the detail data, which is its cbSize
                // field (8 bytes in a 64 bit process, 6 in a 32 bit one) and the UTF-16 path.
                uint size;
                Native.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref data, IntPtr.Zero, 0, out size, IntPtr.Zero);
                IntPtr detail = Marshal.AllocHGlobal((int)size);
                try {
                    Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                    if (!Native.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref data, detail, size, out size, IntPtr.Zero))
                        return false;
                    current = new Device(Marshal.PtrToStringUni(detail + 4));
                } finally {
                    Marshal.FreeHGlobal(detail);
                }
                return true;
            }

            public void Dispose() {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(Boolean disposing) {
                if (deviceInfoSet != IntPtr.Zero && deviceInfoSet != Native.INVALID_HANDLE_VALUE)
                    Native.SetupDiDestroyDeviceInfoList(deviceInfoSet);
                deviceInfoSet = IntPtr.Zero;
            }
        }
    }
}
