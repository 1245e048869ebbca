using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Symbol.SnapiStruct;

namespace Symbol
{
    public partial class UsbSnapiImagingScanner
    {
        /// <summary>
        /// Reads a bulk channel: each ImageHeader, then its content, which goes to OnBulkReceipt while
        /// the scanner is in Capture or Video mode and is dropped otherwise.
        /// </summary>
        /// <param name="channel">The channel's handle</param>
        protected void BulkChannelThread(Object channel) {
            IntPtr handle = (IntPtr)channel;
            byte[] chunk = new byte[0x10000];
            EventWaitHandle readEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            NativeOverlapped readOv = new NativeOverlapped();
            readOv.EventHandle = readEvent.Handle;
            try {
                MemoryStream header = new MemoryStream();
                while (ReadBulk(handle, chunk, ref readOv, header, Marshal.SizeOf(typeof(ImageHeader)))) {
                    ImageHeader info = (ImageHeader)FromBytes(header.ToArray(), typeof(ImageHeader));
                    MemoryStream content = new MemoryStream();
                    if (!ReadBulk(handle, chunk, ref readOv, content, (int)info.size))
                        break;
                    content.Position = 0;
                    if (bulkActive)
                        OnBulkReceipt(info.format, content);
                    header.SetLength(0);
                }
            } finally {
                readEvent.Close();
            }
        }

        // Reads exactly count bytes of a bulk channel into dest; false when a read fails.
        private static bool ReadBulk(IntPtr handle, byte[] chunk, ref NativeOverlapped ov, Stream dest, int count) {
            uint read;
            for (int done = 0; done < count; done += (int)read) {
                if (!OverlappedRead(handle, chunk, Math.Min(chunk.Length, count - done), ref ov, UsePolledBulkReader, out read))
                    return false;
                dest.Write(chunk, 0, (int)read);
            }
            return true;
        }

        /// <summary>
        /// Uploads an image as raw pixels, one grey byte a pixel, row by row.
        /// </summary>
        /// <param name="state">An UploadImageInfo</param>
        protected void UploadThread(Object state) {
            UploadImageInfo info = (UploadImageInfo)state;
            Bitmap image = info.Image;
            byte[] pixels = new byte[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++) {
                for (int x = 0; x < image.Width; x++) {
                    Color c = image.GetPixel(x, y);
                    pixels[y * image.Width + x] = (byte)((c.R * 299 + c.G * 587 + c.B * 114) / 1000);
                }
            }
            UploadImageHeader header = new UploadImageHeader();
            header.width = (ushort)image.Width;
            header.height = (ushort)image.Height;
            header.flags = (byte)info.SessionControl;
            SendUpload(header, new MemoryStream(pixels));
        }

        /// <summary>
        /// Uploads an ImageKit file; a header without width and height says it is not raw pixels.
        /// </summary>
        /// <param name="state">The file's Stream</param>
        protected void UploadImgKitThread(Object state) {
            SendUpload(new UploadImageHeader(), (Stream)state);
        }

        // Sends the header, then the content, on the image channel, one upload at a time, and posts
        // UploadProgress after each part. A failed write ends the upload.
        private void SendUpload(UploadImageHeader header, Stream content) {
            uploadMutex.WaitOne();
            try {
                int total = (int)content.Length;
                header.size = (uint)total;
                // The timeout byte counts 20 ms steps, so the 5000 ms limit gives 250.
                header.timeout = (byte)(uploadTimeLimit / 20);
                header.padding = new byte[12];
                byte[] bytes = ToBytes(header);
                OverlappedWrite(bulkHandle, bytes, bytes.Length, ref bulkWriteOv);

                byte[] chunk = new byte[0x10000];
                int sent = 0, n;
                while ((n = content.Read(chunk, 0, chunk.Length)) > 0) {
                    OverlappedWrite(bulkHandle, chunk, n, ref bulkWriteOv);
                    sent += n;
                    asyncOp.Post(new SendOrPostCallback(AsyncProgress), new ProgressInfo(sent, total));
                }
            } catch (SnapiScannerIoException) {
            } finally {
                uploadMutex.ReleaseMutex();
            }
        }

        private static Object FromBytes(byte[] bytes, Type type) {
            GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try {
                return Marshal.PtrToStructure(pin.AddrOfPinnedObject(), type);
            } finally {
                pin.Free();
            }
        }

        private static byte[] ToBytes(Object structure) {
            byte[] bytes = new byte[Marshal.SizeOf(structure)];
            GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try {
                Marshal.StructureToPtr(structure, pin.AddrOfPinnedObject(), false);
            } finally {
                pin.Free();
            }
            return bytes;
        }
    }

    internal partial class StatusInReport
    {
        // Status reports answer an output report and need no response.
        public StatusInReport(byte id, byte status) : base(id) {
            cmd_status = status;
        }
    }

    internal partial class ImageDecodeInReport
    {
        // The first packet of a successful decode.
        public ImageDecodeInReport(byte id, int frame, int numPackets, int codeType, int decodeTime, byte[] raw) : base(id, frame, numPackets, codeType, raw) {
            usec = decodeTime;
        }

        // A failed decode: a single packet with no data.
        public ImageDecodeInReport(byte id, int decodeStatus, int decodeTime) : base(id, 0, 1, 0, new byte[0]) {
            status = decodeStatus;
            usec = decodeTime;
        }

        // A later packet: data only.
        public ImageDecodeInReport(byte id, int frame, int numPackets, byte[] raw) : base(id, frame, numPackets, 0, raw) {
        }
    }
}
