/*
 * Exercises the HID scanner class against fake devices built by Devices: enumeration, reading
 * serial number and version at construction, opening and closing the channel, turning input
 * reports into Decode and Report events, and writing commands as output reports. Each test creates
 * its devices inside a using block, builds a scanner on one returned path, then injects input
 * reports with d.Report and compares what the scanner wrote through d.OutReports or d.Out.
 * Handlers collect events under a lock or with Interlocked, and the tests poll with
 * Devices.WaitFor because events show up some time after a report is injected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Symbol.PnP;
using Xunit;

namespace Symbol.Tests
{
    /// <summary>
    /// Exposes the base class's supportsUpload and imageKit fields so tests can check what the
    /// constructor worked out from the device.
    /// </summary>
    class HidProbe : UsbSnapiScanner
    {
        public HidProbe(string path) : base(path) { }
        public bool SupportsUpload { get { return supportsUpload; } }
        public string ImageKit { get { return imageKit; } }
    }

    public class HidTests
    {
        /// <summary>
        /// Drains the enumerator into device paths in enumeration order and disposes it afterwards.
        /// An enumerator with no devices gives an empty list.
        /// </summary>
        static List<string> Paths(Device.Enumerator e)
        {
            List<string> paths = new List<string>();
            while (e.MoveNext())
                paths.Add(((Device)e.Current).Path);
            e.Dispose();
            return paths;
        }

        [Fact]
        public void EnumeratorsListScannersAndImagers()
        {
            using (Devices d = new Devices())
            {
                string scanner = d.Hid("HID#VID_05E0&PID_1900#1", "S1");
                // A HID device with a different vendor ID, which the scanner enumerator must leave
                // out.
                d.Hid("hid#vid_046d&pid_c077#1", "M1");
                // Shares serial S1 with the scanner. The HID enumerator should skip it, and the
                // imaging enumerator should list only this usb# path.
                string imager = d.Imager("usb#vid_05e0&pid_1900#1", "S1");
                Assert.Equal(new[] { scanner }, Paths(UsbSnapiScanner.GetDeviceEnumerator()));
                Assert.Equal(new[] { imager }, Paths(UsbSnapiImagingScanner.GetDeviceEnumerator()));
            }
        }

        [Fact]
        public void ConstructorsReadBaseInformation()
        {
            using (Devices d = new Devices())
            {
                // With the extra fourth argument, the constructor is expected to report image kit
                // IK-2 and no upload support.
                string hid1 = d.Hid("hid#vid_05e0&pid_1900#1", "S1", "V1", "Decode Image");
                string hid2 = d.Hid("hid#vid_05e0&pid_1900#2", "S2", "V2");
                string usb2 = d.Imager("usb#vid_05e0&pid_1900#2", "S2");
                // The serial is looked up from the USB path alone. It matches hid2's serial, which
                // is what pairs the two interfaces.
                Assert.Equal("S2", UsbSnapiScanner.GetDeviceSerialNumber(usb2));
                using (HidProbe s = new HidProbe(hid1))
                {
                    Assert.Equal("S1", s.SerialNumber);
                    Assert.Equal("V1", s.SoftwareVersion);
                    Assert.Equal("IK-2", s.ImageKit);
                    Assert.False(s.SupportsUpload);
                }
                // Imager gave no version, so V2 can only come from the HID device with the same
                // serial.
                using (ImagingProbe s = new ImagingProbe(usb2))
                {
                    Assert.Equal("S2", s.SerialNumber);
                    Assert.Equal("V2", s.SoftwareVersion);
                    Assert.True(s.SupportsUpload);
                    // op_Equality is called here as an instance method taking a path. It should
                    // match both interfaces of the same device even when the path is uppercased,
                    // and reject hid1, which has another serial.
                    Assert.True(s.op_Equality(hid2.ToUpper()));
                    Assert.True(s.op_Equality(usb2.ToUpper()));
                    Assert.False(s.op_Equality(hid1));
                }
                // Both paths are given directly, so no pairing by serial is needed.
                using (UsbSnapiImagingScanner s = new UsbSnapiImagingScanner(usb2, hid2))
                    Assert.Equal("V2", s.SoftwareVersion);
            }
        }

        [Fact]
        public void OpenAndCloseTheHidChannel()
        {
            using (Devices d = new Devices())
            {
                string hid = d.Hid("hid#vid_05e0&pid_1900#1", "S1");
                using (UsbSnapiScanner s = new UsbSnapiScanner(hid))
                {
                    s.Open();
                    Assert.True(s.IsOpen);
                    s.Close();
                    Assert.False(s.IsOpen);
                    s.Open();
                    Assert.True(s.IsOpen);
                    s.Close();
                    // Renaming the device directory makes the path vanish, so the next Open should
                    // fail with error code 2 and leave the scanner closed.
                    Directory.Move(d.Dir(hid), d.Dir(hid) + "-gone");
                    SnapiScannerIoException e = Assert.Throws<SnapiScannerIoException>(() => s.Open());
                    Assert.Equal(2, e.HResult);
                    Assert.False(s.IsOpen);
                }
                string locked = d.Hid("hid#vid_05e0&pid_1900#2", "S2");
                // Without the caps file, Open is expected to fail with a "Scanner is locked"
                // message instead of an I/O error code.
                File.Delete(Path.Combine(d.Dir(locked), "caps"));
                using (UsbSnapiScanner s = new UsbSnapiScanner(locked))
                    Assert.Contains("Scanner is locked", Assert.Throws<SnapiScannerIoException>(() => s.Open()).Message);
            }
        }

        [Fact]
        public void DecodesReachTheDecodeEvent()
        {
            using (Devices d = new Devices())
            {
                string hid = d.Hid("hid#vid_05e0&pid_1900#1", "S1");
                // A decode already waiting when the scanner opens.
                d.Report(hid, 0x22, 1, 0, 3, 0x03, 0x01, (byte)'A', (byte)'B', (byte)'C');
                using (UsbSnapiScanner s = new UsbSnapiScanner(hid))
                {
                    List<DecodeInfo> decodes = new List<DecodeInfo>();
                    int reports = 0;
                    s.Decode += (o, e) => { lock (decodes) decodes.Add(e); };
                    s.Report += (o, e) => Interlocked.Increment(ref reports);
                    s.Open();
                    Devices.WaitFor(() => decodes.Count == 1);
                    Assert.Equal(3, decodes[0].Symbology);
                    Assert.Equal("ABC", Encoding.ASCII.GetString(decodes[0].Data));

                    // Two packets of a larger decode, whose code type is read from its first data bytes.
                    d.Report(hid, 0x26, 2, 0, 0, 0, 2, (byte)'H', (byte)'I');
                    d.Report(hid, 0x26, 2, 0, 1, 0, 1, (byte)'!');
                    Devices.WaitFor(() => decodes.Count == 2);
                    Assert.Equal((int)'H', decodes[1].Symbology);
                    Assert.Equal("HI!", Encoding.ASCII.GetString(decodes[1].Data));

                    // An image decode result: code type 15, 1234 microseconds, "OK".
                    d.Report(hid, 0x28, 1, 0, 0, 0, 2, 0, 15, 0, 0xD2, 0x04, 0, 0, (byte)'O', (byte)'K');
                    Devices.WaitFor(() => decodes.Count == 3);
                    Assert.Equal(DecodeResults.Decoded, decodes[2].Result);
                    Assert.Equal(15, decodes[2].Symbology);
                    Assert.Equal(1234, decodes[2].DecodeTime);
                    Assert.Equal("OK", Encoding.ASCII.GetString(decodes[2].Data));

                    // A failed one: status 2 after 10000 microseconds.
                    d.Report(hid, 0x28, 1, 0, 0, 0, 0, 2, 0, 0, 0x10, 0x27, 0, 0);
                    Devices.WaitFor(() => decodes.Count == 4);
                    Assert.Equal(DecodeResults.Timeout, decodes[3].Result);
                    Assert.Equal(10000, decodes[3].DecodeTime);
                    Assert.Empty(decodes[3].Data);

                    // One Report event per injected input report. The two packets of the split
                    // decode count separately, giving five.
                    Assert.Equal(5, reports);
                    // Each accepted report gets its own answer of 1, the report type, 1, 0, so
                    // both 0x26 packets are acknowledged.
                    Devices.WaitFor(() => d.OutReports(hid).Length == 5);
                    Assert.Equal(new[] {
                        new byte[] { 1, 0x22, 1, 0 }, new byte[] { 1, 0x26, 1, 0 }, new byte[] { 1, 0x26, 1, 0 },
                        new byte[] { 1, 0x28, 1, 0 }, new byte[] { 1, 0x28, 1, 0 } }, d.OutReports(hid));
                }
            }
        }

        [Fact]
        public void AnswersFollowTheReportKind()
        {
            using (Devices d = new Devices())
            {
                string hid = d.Hid("hid#vid_05e0&pid_1900#1", "S1");
                using (UsbSnapiScanner s = new UsbSnapiScanner(hid))
                {
                    int decodes = 0;
                    s.Decode += (o, e) => Interlocked.Increment(ref decodes);
                    s.Open();
                    // The 0x21 status report gets no answer, so only three output reports are
                    // expected from four inputs.
                    d.Report(hid, 0x21, 3, 1);              // status of an output report: no answer
                    d.Report(hid, 0x30);                    // unknown report: rejected
                    d.Report(hid, 0x22, 1, 0, 200, 1, 0);   // a length past the report: rejected
                    d.Report(hid, 0x24, 1);                 // power-up event: answered Ok
                    Devices.WaitFor(() => d.OutReports(hid).Length == 3);
                    // The third byte is 3 for the two rejected reports and 1 for the accepted
                    // power-up event. The rejected 0x22 must also raise no Decode event.
                    Assert.Equal(new[] { new byte[] { 1, 0x30, 3, 0 }, new byte[] { 1, 0x22, 3, 0 }, new byte[] { 1, 0x24, 1, 0 } }, d.OutReports(hid));
                    Assert.Equal(0, decodes);
                }
            }
        }

        [Fact]
        public void CommandsReachTheDevice()
        {
            using (Devices d = new Devices())
            {
                string hid = d.Hid("hid#vid_05e0&pid_1900#1", "S1");
                using (UsbSnapiScanner s = new UsbSnapiScanner(hid))
                {
                    s.Open();
                    s.SetMode(ScannerModes.Capture);
                    s.SetMode(ScannerModes.LastDecode);
                    s.PullTrigger();
                    s.ReleaseTrigger();
                    s.SetParameter(ParamIds.ImageEnhance, 2);
                    // Each of the five commands fills a whole report of Devices.ReportLength
                    // bytes.
                    Assert.Equal(5 * Devices.ReportLength, d.Out(hid).Length);
                    // Only the first five bytes of each report are compared: mode commands start
                    // with 3 followed by the mode value, trigger commands start with 10 followed
                    // by 1 for pull or 0 for release, and the parameter command starts with 11.
                    Assert.Equal(new[] {
                        new byte[] { 3, 1, 0, 0, 0 }, new byte[] { 3, 3, 0, 0, 0 }, new byte[] { 10, 1, 0, 0, 0 },
                        new byte[] { 10, 0, 0, 0, 0 }, new byte[] { 11, 0x34, 2, 2, 0 } }, d.OutReports(hid, 5));
                }
            }
        }
    }
}
