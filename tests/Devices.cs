using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The tests share STUB_DEVICES, the folder the stand-in plays devices from.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Symbol.Tests
{
    /// <summary>
    /// Lays out device folders for the stand-in in a fresh folder, appends what a device sends to
    /// its `in` and reads what it was sent from its `out`.
    /// </summary>
    public sealed class Devices : IDisposable
    {
        public const string HidClass = "#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        public const string ImagerClass = "#{9c1a6a7a-ac6b-4cf2-b498-14cf12eef356}";
        public const int ReportLength = 64;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "snapi-" + Guid.NewGuid().ToString("N"));

        public Devices()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("STUB_DEVICES", Root);
        }

        // A HID device with its report lengths, serial number and base information feature reports.
        public string Hid(string name, string serial, string version = "NBRXXAAD", string modes = "Decode Image Video Upload")
        {
            string dir = Dir(name + HidClass);
            File.WriteAllText(Path.Combine(dir, "caps"), ReportLength + " " + ReportLength + " 32");
            File.WriteAllText(Path.Combine(dir, "serial"), serial);
            File.WriteAllBytes(Path.Combine(dir, "feature-49"), Feature(49, version));
            File.WriteAllBytes(Path.Combine(dir, "feature-53"), Feature(53, modes));
            File.WriteAllBytes(Path.Combine(dir, "feature-54"), Feature(54, "IK-2"));
            return @"\\?\" + name + HidClass;
        }

        // An imaging device with its serial number and its Image and Video channels.
        public string Imager(string name, string serial)
        {
            string dir = Dir(name + ImagerClass);
            File.WriteAllText(Path.Combine(dir, "serial"), serial);
            Directory.CreateDirectory(Path.Combine(dir, "Image"));
            Directory.CreateDirectory(Path.Combine(dir, "Video"));
            return @"\\?\" + name + ImagerClass;
        }

        public string Dir(string deviceName)
        {
            string dir = Path.Combine(Root, deviceName.Replace(@"\\?\", "").Replace('\\', '/'));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Appends one input report, zero padded to the report length.
        public void Report(string path, params byte[] report)
        {
            Array.Resize(ref report, ReportLength);
            Send(path, report);
        }

        public void Send(string path, byte[] data)
        {
            using (FileStream f = new FileStream(Path.Combine(Dir(path), "in"), FileMode.Append))
                f.Write(data, 0, data.Length);
        }

        public byte[] Out(string path)
        {
            string file = Path.Combine(Dir(path), "out");
            return File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
        }

        // The output reports a HID device was sent, each cut to its first bytes.
        public byte[][] OutReports(string path, int length = 4)
        {
            byte[] all = Out(path);
            return Enumerable.Range(0, all.Length / ReportLength).Select(i => all.Skip(i * ReportLength).Take(length).ToArray()).ToArray();
        }

        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 500 && !condition(); i++)
                Thread.Sleep(10);
            Assert.True(condition());
        }

        static byte[] Feature(byte id, string text)
        {
            byte[] report = new byte[32];
            report[0] = id;
            for (int i = 0; i < text.Length; i++)
                report[i + 1] = (byte)text[i];
            return report;
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
