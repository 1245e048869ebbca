using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Symbol.WinApi;

namespace Symbol.PnP {
    /// <summary>
    /// Registers a window for device interface broadcasts. The window hands over each
    /// WM_DEVICECHANGE it receives, and an interface arrival or removal raises Arrival or Removal
    /// with the device path.
    /// </summary>
    public class DeviceNotifier : IDisposable {
        public const int WM_DEVICECHANGE = 0x0219;
        private const uint DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 4;
        private IntPtr notification;

        public event DeviceAction Arrival;
        public event DeviceAction Removal;

        public DeviceNotifier(IntPtr windowHandle) {
            // The filter is a broadcast header for interfaces, a class GUID (unused for all
            // classes) and an empty name.
            byte[] filter = new byte[32];
            BitConverter.GetBytes(filter.Length).CopyTo(filter, 0);
            BitConverter.GetBytes((int)DeviceType.Interface).CopyTo(filter, 4);
            notification = Native.RegisterDeviceNotification(windowHandle, filter, DEVICE_NOTIFY_ALL_INTERFACE_CLASSES);
            if (notification == IntPtr.Zero)
                throw new Win32Exception();
        }

        /// <summary>
        /// Takes the wParam (the event) and lParam (the broadcast) of a WM_DEVICECHANGE.
        /// </summary>
        public void HandleDeviceChange(IntPtr wParam, IntPtr lParam) {
            DeviceEvent action = (DeviceEvent)wParam.ToInt32();
            DeviceAction handler = (action == DeviceEvent.Arrival) ? Arrival : (action == DeviceEvent.RemoveComplete) ? Removal : null;
            if (handler == null)
                return;
            BroadcastHeader header = (BroadcastHeader)Marshal.PtrToStructure(lParam, typeof(BroadcastHeader));
            if (header.Type != DeviceType.Interface)
                return;
            // The device path follows the header and the interface class GUID.
            handler(Marshal.PtrToStringUni(lParam + Marshal.SizeOf(typeof(BroadcastHeader)) + 16));
        }

        public void Dispose() {
            if (notification != IntPtr.Zero)
                Native.UnregisterDeviceNotification(notification);
            notification = IntPtr.Zero;
        }
    }
}
