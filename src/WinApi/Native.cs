/*
 * Declares the Win32 entry points and constants that the device classes call through P/Invoke.
 * Calls marked SetLastError let callers read Marshal.GetLastWin32Error afterwards, and the
 * overlapped read and write helpers depend on that to tell a queued operation from a failed one.
 * CharSet.Unicode makes the runtime bind the wide variants of the string-taking functions, so
 * paths and serial numbers travel as UTF-16.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Symbol.WinApi {
    /// <summary>
    /// The Win32 calls of kernel32, hid, setupapi and user32 that the scanner classes make.
    /// </summary>
    internal static class Native {
        /// <summary>
        /// CreateFile and SetupDiGetClassDevs return this on failure, so callers compare against it
        /// rather than against zero.
        /// </summary>
        static internal readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        /// <summary>
        /// ERROR_IO_PENDING from ReadFile or WriteFile means the overlapped operation was queued
        /// rather than failed. ERROR_IO_INCOMPLETE is what GetOverlappedResult reports with wait
        /// false while the operation is still running, which lets the polled reader sleep and
        /// retry.
        /// </summary>
        internal const int ERROR_IO_INCOMPLETE = 996;
        internal const int ERROR_IO_PENDING = 997;
        internal const uint FILE_FLAG_OVERLAPPED = 0x40000000;

        // kernel32
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static internal extern IntPtr CreateFile(string fileName, AccessRights access, ShareMode share, IntPtr security, Disposition disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        static internal extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        static internal extern bool ReadFile(IntPtr handle, byte[] buffer, uint count, out uint read, ref NativeOverlapped overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static internal extern bool WriteFile(IntPtr handle, byte[] buffer, uint count, out uint written, ref NativeOverlapped overlapped);

        /// <summary>
        /// With wait true it blocks until the operation ends; the transferred count is valid only
        /// when it returns true.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static internal extern bool GetOverlappedResult(IntPtr handle, ref NativeOverlapped overlapped, out uint transferred, bool wait);

        // hid
        [DllImport("hid.dll")]
        static internal extern void HidD_GetHidGuid(out Guid hidGuid);

        [DllImport("hid.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static internal extern bool HidD_GetSerialNumberString(IntPtr handle, StringBuilder buffer, uint bufferLength);

        [DllImport("hid.dll", SetLastError = true)]
        static internal extern bool HidD_GetPreparsedData(IntPtr handle, out IntPtr preparsedData);

        [DllImport("hid.dll", SetLastError = true)]
        static internal extern bool HidD_FreePreparsedData(IntPtr preparsedData);

        /// <summary>
        /// Returns an NTSTATUS, not a BOOL, hence int.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        static internal extern int HidP_GetCaps(IntPtr preparsedData, out HidCaps caps);

        /// <summary>
        /// The first byte of report must hold the report id before the call, as ReadFeatureString
        /// sets it.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        static internal extern bool HidD_GetFeature(IntPtr handle, byte[] report, uint reportLength);

        // setupapi
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static internal extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, string enumerator, IntPtr parent, DiGetClassFlags flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        static internal extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid classGuid, uint memberIndex, ref SpDeviceInterfaceData interfaceData);

        /// <summary>
        /// Called twice: with a null buffer and zero size it fails but fills requiredSize, which
        /// sizes the buffer for the second call.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static internal extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref SpDeviceInterfaceData interfaceData, IntPtr detailData, uint detailSize, out uint requiredSize, IntPtr deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        static internal extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        // user32
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static internal extern IntPtr RegisterDeviceNotification(IntPtr recipient, byte[] filter, uint flags);

        [DllImport("user32.dll", SetLastError = true)]
        static internal extern bool UnregisterDeviceNotification(IntPtr handle);
    }
}
