/*
 * Tests the imaging scanner, which pairs the HID channel for reports and commands with a USB
 * device that has Image and Video bulk channels. Open creates both fake devices with serial S1 and
 * opens a probe on the USB path. SetMode changes the mode by injecting a 0x24 report carrying 16
 * plus the mode number and waiting until the probe shows it. Tests then push bulk content with
 * Bulk, or upload through the scanner and read back the Image channel's out file. ImagingProbe
 * exposes mode, upload support, the HID handle and the worker threads so tests can check state
 * after Open, Close and a failed Open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Symbol.Tests
{
    /// <summary>
    /// Opened on the USB path only. The HID path is found from it, as Open's use of the Hid
    /// constant for reports depends on.
    /// </summary>
    class ImagingProbe : UsbSnapiImagingScanner
    {
        public ImagingProbe(string usbPath) : base(usbPath) { }
        public ScannerModes Mode { get { return currMode; } }
        public bool SupportsUpload { get { return supportsUpload; } }
        /// <summary>
        /// A handle of -1 counts as closed. Any other value means the HID channel is open.
        /// </summary>
        public bool HidOpen { get { return hidHandle != new IntPtr(-1); } }
        /// <summary>
        /// True while any of the read, bulk or video threads is running. A thread that was never
        /// created counts as stopped.
        /// </summary>
        public bool ThreadsAlive { get { return new[] { readThread, bulkThread, videoThread }.Any(t => t != null && t.IsAlive); } }
    }

    public class ImagingTests
    {
        /// <summary>
        /// Written out in full because Open discards the paths that d.Hid and d.Imager return;
        /// Report and OutReports calls on these constants depend on them being the same.
        /// </summary>
        const string Hid = @"\\?\hid#vid_05e0&pid_1900#1" + Devices.HidClass;
        const string Usb = @"\\?\usb#vid_05e0&pid_1900#1" + Devices.ImagerClass;

        static ImagingProbe Open(Devices d)
        {
            d.Hid("hid#vid_05e0&pid_1900#1", "S1");
            d.Imager("usb#vid_05e0&pid_1900#1", "S1");
            ImagingProbe s = new ImagingProbe(Usb);
            s.Open();
            return s;
        }

        static void SetMode(Devices d, ImagingProbe s, ScannerModes mode)
        {
            // For example, SetModeThenUploadAnImageKitFile injects 19 and then waits for Upload. A
            // plain decode event of 2 stays below 16 and leaves the mode unchanged.
            d.Report(Hid, 0x24, (byte)(16 + (int)mode));
            Devices.WaitFor(() => s.Mode == mode);
        }

        // Bulk content after its ImageHeader: size, width, height, format, then zeros.
        static void Bulk(Devices d, string channel, byte format, byte[] content)
        {
            // Width and height stay zero. The content length is written in the machine's byte
            // order at offset 0.
            byte[] header = new byte[32];
            BitConverter.GetBytes(content.Length).CopyTo(header, 0);
            header[8] = format;
            d.Send(Usb + "\\" + channel, header.Concat(content).ToArray());
        }

        static byte[] Png(int width, int height)
        {
            // A blank bitmap encoded as PNG, so the scanner can decode it back into an Image whose
            // Size the tests compare.
            using (Bitmap b = new Bitmap(width, height))
            using (MemoryStream m = new MemoryStream())
            {
                b.Save(m, ImageFormat.Png);
                return m.ToArray();
            }
        }

        [Fact]
        public void ModeEventsSetTheMode()
        {
            using (Devices d = new Devices())
            using (ImagingProbe s = Open(d))
            {
                SetMode(d, s, ScannerModes.Capture);
                SetMode(d, s, ScannerModes.Video);
                SetMode(d, s, ScannerModes.Upload);
                d.Report(Hid, 0x24, 2);      // a decode event is no mode change
                SetMode(d, s, ScannerModes.Decode);
                // The first answer is the Ok acknowledgement for the Capture mode event.
                Assert.Equal(new byte[] { 1, 0x24, 1, 0 }, d.OutReports(Hid)[0]);
            }
        }

        [Fact]
        public void OpenAndCloseAllChannels()
        {
            using (Devices d = new Devices())
            {
                ImagingProbe s = Open(d);
                Assert.True(s.IsOpen && s.HidOpen && s.ThreadsAlive);
                s.Close();
                Assert.False(s.IsOpen || s.HidOpen || s.ThreadsAlive);

                // Removing the Video channel makes reopening fail with code 2. The probe must then
                // have released the HID handle and stopped every thread it had started.
                Directory.Delete(Path.Combine(d.Dir(Usb), "Video"));
                Assert.Equal(2, Assert.Throws<SnapiScannerIoException>(() => s.Open()).HResult);
                Assert.False(s.IsOpen || s.HidOpen || s.ThreadsAlive);
                // Disposed by hand because s was created outside a using block.
                s.Dispose();
            }
        }

        [Fact]
        public void BulkContentRaisesItsEventInCaptureAndVideoModes()
        {
            using (Devices d = new Devices())
            using (ImagingProbe s = Open(d))
            {
                List<Image> images = new List<Image>(), videos = new List<Image>();
                List<UnknownBulkInfo> unknown = new List<UnknownBulkInfo>();
                s.Image += (o, i) => { lock (images) images.Add(i); };
                s.Video += (o, i) => { lock (videos) videos.Add(i); };
                s.UnknownBulk += (o, u) => { lock (unknown) unknown.Add(u); };

                Bulk(d, "Image", 1, Png(5, 5));     // read and dropped in Decode mode
                // Gives the bulk reader time to drop the decode-mode image before the mode
                // changes. Otherwise it could turn up as a second image.
                Thread.Sleep(300);
                SetMode(d, s, ScannerModes.Capture);
                Bulk(d, "Image", 1, Png(4, 3));
                // Format 9 is not an image, so it raises UnknownBulk with the raw bytes in a
                // MemoryStream.
                Bulk(d, "Image", 9, new byte[] { 1, 2, 3 });
                Bulk(d, "Video", 1, Png(2, 2));
                Devices.WaitFor(() => unknown.Count == 1 && images.Count == 1 && videos.Count == 1);
                Assert.Equal(new Size(4, 3), images[0].Size);
                Assert.Equal(9, unknown[0].ContentId);
                Assert.Equal(new byte[] { 1, 2, 3 }, ((MemoryStream)unknown[0].Content).ToArray());
                Assert.Equal(new Size(2, 2), videos[0].Size);
            }
        }

        [Fact]
        public void UploadSendsRawPixels()
        {
            using (Devices d = new Devices())
            using (ImagingProbe s = Open(d))
            using (Bitmap image = new Bitmap(3, 2))
            {
                image.SetPixel(0, 0, Color.White);
                List<ProgressInfo> progress = new List<ProgressInfo>();
                List<DecodeInfo> decodes = new List<DecodeInfo>();
                s.UploadProgress += (o, p) => { lock (progress) progress.Add(p); };
                s.Decode += (o, e) => { lock (decodes) decodes.Add(e); };
                s.UploadTimeLimit = 1000;
                // 6000 is not accepted; the limit stays at 1000.
                s.UploadTimeLimit = 6000;
                Assert.Equal(1000, s.UploadTimeLimit);
                // Upload returns false while the scanner is still in Decode mode.
                Assert.False(s.Upload(image));

                SetMode(d, s, ScannerModes.Upload);
                Assert.True(s.Upload(image, SessionControls.FirstInSession));
                Devices.WaitFor(() => progress.Any(p => p.BytesSent == 6 && p.TotalBytes == 6));
                byte[] sent = File.ReadAllBytes(Path.Combine(d.Dir(Usb + "\\Image"), "out"));
                // A 3×2 bitmap gives six pixels, one byte each, after the 32-byte header.
                Assert.Equal(32 + 6, sent.Length);
                Assert.Equal(6u, BitConverter.ToUInt32(sent, 0));
                // Width 3 and height 2 follow the length as two-byte little-endian values.
                Assert.Equal(new byte[] { 3, 0, 2, 0, 1, 50 }, sent.Skip(4).Take(6).ToArray());
                // Only the pixel set to white becomes 255. The untouched pixels of a new Bitmap
                // become 0, and the first byte is pixel (0,0).
                Assert.Equal(new byte[] { 255, 0, 0, 0, 0, 0 }, sent.Skip(32).ToArray());

                // A decode result with status 1 after an upload is reported as NoDecode.
                d.Report(Hid, 0x28, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0);
                Devices.WaitFor(() => decodes.Count == 1);
                Assert.Equal(DecodeResults.NoDecode, decodes[0].Result);
            }
        }

        [Fact]
        public void SetModeThenUploadAnImageKitFile()
        {
            using (Devices d = new Devices())
            using (ImagingProbe s = Open(d))
            {
                string file = Path.Combine(d.Root, "kit.elf");
                // 100000 bytes cycling through 0 to 255, large enough to need more than one
                // progress report.
                byte[] kit = Enumerable.Range(0, 100000).Select(i => (byte)i).ToArray();
                File.WriteAllBytes(file, kit);
                List<ProgressInfo> progress = new List<ProgressInfo>();
                s.UploadProgress += (o, p) => { lock (progress) progress.Add(p); };
                // Fails before Upload mode is reached.
                Assert.False(s.UploadElf(file));

                s.SetMode(ScannerModes.Upload);
                // SetMode only sends the command, whose first two bytes are 3 and 10. The mode
                // changes once the device confirms with the 0x24 event.
                Assert.Equal(new byte[] { 3, 10 }, d.OutReports(Hid, 2)[0]);
                d.Report(Hid, 0x24, 19);
                Devices.WaitFor(() => s.Mode == ScannerModes.Upload);
                Assert.True(s.UploadElf(file));
                Devices.WaitFor(() => progress.Any(p => p.BytesSent == kit.Length));
                Assert.Equal(kit.Length, progress.Last(p => true).TotalBytes);
                // The total stays the file length, and at least two progress reports come before
                // the last byte is sent.
                Assert.True(progress.Count >= 2);
                byte[] sent = File.ReadAllBytes(Path.Combine(d.Dir(Usb + "\\Image"), "out"));
                Assert.Equal((uint)kit.Length, BitConverter.ToUInt32(sent, 0));
                // Unlike a raw-pixel upload, the header carries no width or height. The file bytes
                // follow unchanged after offset 32.
                Assert.Equal(0u, BitConverter.ToUInt32(sent, 4));
                Assert.Equal(kit, sent.Skip(32).ToArray());
            }
        }
    }
}
