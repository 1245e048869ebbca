/*
 * Wraps a HID device path as a SNAPI scanner. The constructor calls FillBaseInformation and
 * disposes the base if that throws. Open opens the path for overlapped read/write, starts a
 * background read thread, and prepares the write buffer, event and OVERLAPPED under a lock on the
 * instance. Close stops the thread and releases the handle and event under the same lock.
 * UnpackDecode joins the decode reports into one byte array and raises a decode event.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Symbol.WinApi;

namespace Symbol
{
	public partial class UsbSnapiScanner : SnapiScanner
	{
		// Fields
		protected bool supportsUpload;
		protected string hidPath;
		/// <summary>
		/// Holds Native.INVALID_HANDLE_VALUE while closed; IsOpen, Open and Close all test against
		/// it.
		/// </summary>
		protected IntPtr hidHandle;
		/// <summary>
		/// Open requires both report lengths to be nonzero, and the output length sizes
		/// writeBuffer.
		/// </summary>
		protected int OutputReportByteLength;
		protected int InputReportByteLength;
		protected string serialNumber;
		protected string softwareVersion;
		protected string imageKit;
		protected string modeString;
		protected byte[] featureStr;
		protected Thread readThread;
		protected EventWaitHandle writeEvent;
		protected byte[] writeBuffer;
		protected NativeOverlapped writeOv;

		// Constructors
		protected UsbSnapiScanner()
		{
			this.hidPath = null;
			this.hidHandle = Native.INVALID_HANDLE_VALUE;
			this.writeEvent = null;
			this.writeBuffer = null;
		}

		public UsbSnapiScanner(string DevicePath)
		{
			this.hidPath = DevicePath;
			this.hidHandle = Native.INVALID_HANDLE_VALUE;
			this.writeEvent = null;
			this.writeBuffer = null;
			// If FillBaseInformation throws, succeeded stays false, so base.Dispose(true) runs
			// before the exception propagates.
			bool succeeded = false;
			try
			{
				FillBaseInformation();
				succeeded = true;
			}
			finally
			{
				if (!succeeded)
				{
					base.Dispose(true);
				}
			}
		}

		// Methods
		private void CloseDevice()
		{
			this.Close();
		}

		/// <summary>
		/// string.Compare with ignoreCase true returns 0 on a case-insensitive match, so two null
		/// paths also count as equal.
		/// </summary>
		public virtual bool op_Equality(string name)
		{
			return string.Compare(name, this.hidPath, true) == 0;
		}

		// Properties
		public virtual bool IsOpen
		{
			get
			{
				return this.hidHandle != Native.INVALID_HANDLE_VALUE;
			}
		}

		public string SerialNumber
		{
			get
			{
				return this.serialNumber;
			}
		}

		public string SoftwareVersion
		{
			get
			{
				return this.softwareVersion;
			}
		}

		// Methods
		public override void Open()
		{
			if (!this.IsOpen)
			{
				// If either report length is zero, Open throws with code 0x20 instead of opening
				// the device.
				if ((this.OutputReportByteLength != 0) && (this.InputReportByteLength != 0))
				{
					// Overlapped I/O is requested, which the background read thread and the
					// event-backed write OVERLAPPED rely on.
					this.hidHandle = Native.CreateFile(this.hidPath, AccessRights.ReadWrite, ShareMode.ReadWrite, IntPtr.Zero, Disposition.OpenExisting, Native.FILE_FLAG_OVERLAPPED, IntPtr.Zero);
					if (this.hidHandle == Native.INVALID_HANDLE_VALUE)
					{
						throw new SnapiScannerIoException("CreateFile on " + this.hidPath + " failed", (uint)(Marshal.GetLastWin32Error()));
					}
					this.readThread = new Thread(this.ReadThread);
					this.readThread.Name = "SNAPICtl";
					this.readThread.Start();
					// Close takes the same lock on this instance, so preparing the write state and
					// tearing it down cannot interleave.
					Monitor.Enter(this);
				try
				{
					// Close does not clear writeBuffer, so the buffer is allocated only on the
					// first Open and reused after that.
					if (this.writeBuffer == null)
					{
						this.writeBuffer = new byte[this.OutputReportByteLength];
					}
					if (this.writeEvent == null)
					{
						this.writeEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
					}
					// Each Open binds writeOv to the current event, because Close discards the old
					// one, and resets the offsets to zero.
					this.writeOv.EventHandle = this.writeEvent.Handle;
					this.writeOv.OffsetHigh = 0;
					this.writeOv.OffsetLow = 0;
				}
				finally
				{
						Monitor.Exit(this);
				}
				}
				else
				{
					throw new SnapiScannerIoException("Scanner is locked; failed to obtain base USB information", 0x20);
				}
			}
		}

		public override void Close()
		{
			// The handle itself is tested: a subclass's IsOpen may look at another channel.
			if (this.hidHandle != Native.INVALID_HANDLE_VALUE)
			{
				Monitor.Enter(this);
				try
				{
					// The read thread is aborted and joined before the handle is closed, so the
					// handle is not released while that thread is still running.
					this.readThread.Abort();
					this.readThread.Join();
					Native.CloseHandle(this.hidHandle);
					// Open creates the write event again.
					this.writeEvent.Close();
					this.writeEvent = null;
					// Resetting to Native.INVALID_HANDLE_VALUE makes IsOpen false, so a second Close does nothing
					// and Open can run again.
					this.hidHandle = Native.INVALID_HANDLE_VALUE;
				}
				finally
				{
					Monitor.Exit(this);
				}
			}
		}

		/// <summary>
		/// Opens the path with no access rights just to query the serial number, and returns an
		/// empty string if the open fails. The buffer size is passed in bytes as Capacity &lt;&lt;
		/// 1, which is 0x80 wide chars giving 256.
		/// </summary>
		public static string GetDeviceSerialNumber(string hidPath)
		{
			string text = "";
			IntPtr ptr = Native.CreateFile(hidPath, AccessRights.None, ShareMode.None, IntPtr.Zero, Disposition.OpenExisting, 0, IntPtr.Zero);
			if (ptr != Native.INVALID_HANDLE_VALUE)
			{
				StringBuilder builder = new StringBuilder(0x80);
				Native.HidD_GetSerialNumberString(ptr, builder, (uint)(builder.Capacity << 1));
				text = builder.ToString();
				Native.CloseHandle(ptr);
			}
			return text;
		}

		public static Symbol.PnP.Device.Enumerator GetDeviceEnumerator()
		{
			return new Symbol.Snapi.SnapiEnumerator();
		}

		/// <summary>
		/// Sums the report lengths, then copies each report in order at a running offset; lengths
		/// 10 and 4 give a 14-byte array with the second report at offset 10. An empty list throws
		/// at list[0].
		/// </summary>
		protected void UnpackDecode(ArrayList list)
		{
			int totalLength = 0;
			for (int i = 0; i < list.Count; i++)
			{
				totalLength += ((DecodeInReport)list[i]).Length;
			}
			byte[] data = new byte[totalLength];
			int offset = 0;
			for (int i = 0; i < list.Count; i++)
			{
				DecodeInReport report = (DecodeInReport)list[i];
				report.CopyTo(data, offset);
				offset += report.Length;
			}
			// This is an exact type test, so a subclass of ImageDecodeInReport takes the plain
			// branch.
			if (list[0].GetType() == typeof(ImageDecodeInReport))
			{
				ImageDecodeInReport imageReport = list[0] as ImageDecodeInReport;
				DecodeResults result;
				// Status values 0 to 4 map to specific results, and any other value becomes
				// DecodeResults.Other.
				switch (imageReport.Status)
				{
					case 0:
						result = DecodeResults.Decoded;
						break;
					case 1:
						result = DecodeResults.NoDecode;
						break;
					case 2:
						result = DecodeResults.Timeout;
						break;
					case 3:
						result = DecodeResults.ImageFailure;
						break;
					case 4:
						result = DecodeResults.ImageKitError;
						break;
					default:
						result = DecodeResults.Other;
						break;
				}
				OnDecode(result, imageReport.Symbology, imageReport.DecodeTime, data);
			}
			else
			{
				OnDecode(((DecodeInReport)list[0]).Symbology, data);
			}
			list.Clear();
		}

		/// <summary>
		/// When disposing, base.Dispose(true) runs even if Close throws; the finalizer path skips
		/// Close.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					this.Close();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				base.Dispose(false);
			}
		}
	}
}
