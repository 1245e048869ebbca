/*
 * Checks that DeviceNotifier passes on only interface arrivals and completed removals, with the
 * path read from the broadcast. It builds broadcasts in unmanaged memory and calls
 * HandleDeviceChange directly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Symbol.PnP;
using Symbol.WinApi;
using Xunit;

namespace Symbol.Tests
{
    public class DeviceNotifierTests
    {
        // A broadcast as Windows builds it: the header, the interface class GUID, then the path.
        static IntPtr Broadcast(DeviceType type, string path)
        {
            // The path starts at 28, which matches HandleDeviceChange only while BroadcastHeader
            // marshals to 12 bytes ahead of the 16-byte GUID. The path is UTF-16 plus a
            // terminating null, so "E" gives 28 + 4 = 32.
            int size = 28 + (path.Length + 1) * 2;
            IntPtr b = Marshal.AllocHGlobal(size);
            Marshal.Copy(new byte[size], 0, b, size);
            Marshal.WriteInt32(b, size);
            Marshal.WriteInt32(b, 4, (int)type);
            Marshal.Copy(path.ToCharArray(), 0, b + 28, path.Length);
            return b;
        }

        [Fact]
        public void InterfaceArrivalAndRemovalRaiseDeviceAction()
        {
            const string path = @"\\?\hid#vid_05e0&pid_1900#1#{4d1e55b2-f16f-11cf-88cb-001111000030}";
            IntPtr device = Broadcast(DeviceType.Interface, path), volume = Broadcast(DeviceType.Volume, "E");
            List<string> arrived = new List<string>(), removed = new List<string>();
            using (DeviceNotifier n = new DeviceNotifier(new IntPtr(1)))
            {
                n.Arrival += p => arrived.Add(p);
                n.Removal += p => removed.Add(p);
                n.HandleDeviceChange((IntPtr)DeviceEvent.Arrival, device);
                n.HandleDeviceChange((IntPtr)DeviceEvent.RemoveComplete, device);
                // QueryRemove has no handler and returns early, and the volume broadcast fails the
                // interface type check. Event 7 returns before lParam is read, so IntPtr.Zero is
                // never dereferenced.
                n.HandleDeviceChange((IntPtr)DeviceEvent.QueryRemove, device);
                n.HandleDeviceChange((IntPtr)DeviceEvent.Arrival, volume);
                n.HandleDeviceChange((IntPtr)7, IntPtr.Zero);    // devnodes changed: no broadcast
            }
            Marshal.FreeHGlobal(device);
            Marshal.FreeHGlobal(volume);
            Assert.Equal(new[] { path }, arrived);
            Assert.Equal(new[] { path }, removed);
        }
    }
}
