using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Symbol.Snapi;
using Symbol.WinApi;

namespace Symbol
{
	public partial class UsbSnapiScanner
	{
		// Methods
		/// <summary>
		/// Reads the report lengths, the software version, the supported modes and the ImageKit
		/// revision. When the device cannot be opened the lengths stay zero, and Open refuses the
		/// scanner as locked.
		/// </summary>
		protected void FillBaseInformation()
		{
			this.serialNumber = GetDeviceSerialNumber(this.hidPath);
			IntPtr handle = Native.CreateFile(this.hidPath, AccessRights.None, ShareMode.ReadWrite, IntPtr.Zero, Disposition.OpenExisting, 0, IntPtr.Zero);
			if (handle == Native.INVALID_HANDLE_VALUE)
			{
				return;
			}
			try
			{
				IntPtr preparsedData;
				if (Native.HidD_GetPreparsedData(handle, out preparsedData))
				{
					HidCaps caps;
					Native.HidP_GetCaps(preparsedData, out caps);
					Native.HidD_FreePreparsedData(preparsedData);
					this.InputReportByteLength = caps.InputReportByteLength;
					this.OutputReportByteLength = caps.OutputReportByteLength;
					this.featureStr = new byte[caps.FeatureReportByteLength];
					this.softwareVersion = this.ReadFeatureString(handle, SnapiConst.SNAPI_Report_Feature_Software_Version);
					this.modeString = this.ReadFeatureString(handle, SnapiConst.SNAPI_Report_Feature_Supported_Modes);
					this.imageKit = this.ReadFeatureString(handle, SnapiConst.SNAPI_Report_Feature_ImageKit_Revision);
					// The supported modes are text that names each mode, Upload among them.
					this.supportsUpload = this.modeString.IndexOf(ScannerModes.Upload.ToString(), StringComparison.OrdinalIgnoreCase) >= 0;
				}
			}
			finally
			{
				Native.CloseHandle(handle);
			}
		}

		/// <summary>
		/// Reads one feature report into featureStr; its text follows the id byte, up to the first
		/// zero. Empty when the report cannot be read.
		/// </summary>
		private string ReadFeatureString(IntPtr handle, byte reportId)
		{
			Array.Clear(this.featureStr, 0, this.featureStr.Length);
			this.featureStr[0] = reportId;
			if (!Native.HidD_GetFeature(handle, this.featureStr, (uint)this.featureStr.Length))
			{
				return "";
			}
			string text = Encoding.ASCII.GetString(this.featureStr, 1, this.featureStr.Length - 1);
			int end = text.IndexOf('\0');
			return (end < 0) ? text : text.Substring(0, end);
		}

		/// <summary>
		/// Reads the HID channel one report at a time: raises Report, gathers decode packets until
		/// the decode is complete and answers each report that requires a response. A failed read
		/// or write, or Close aborting the thread, ends it.
		/// </summary>
		protected void ReadThread()
		{
			byte[] buffer = new byte[this.InputReportByteLength];
			ArrayList packets = new ArrayList();
			EventWaitHandle readEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
			NativeOverlapped readOv = new NativeOverlapped();
			readOv.EventHandle = readEvent.Handle;
			try
			{
				uint count;
				while (OverlappedRead(this.hidHandle, buffer, buffer.Length, ref readOv, false, out count))
				{
					InReport report = InReportFactory.ParseReport(buffer, (int)count);
					this.raise_Report(this, new InReportHandler(report));
					DecodeInReport decode = report as DecodeInReport;
					if (decode != null)
					{
						// A first packet starts a new decode, dropping what is left of an unfinished one.
						if (decode.IsFirst)
						{
							packets.Clear();
						}
						packets.Add(decode);
						decode.SetResponse(ReportStatusType.Success);
						if (decode.IsComplete)
						{
							this.UnpackDecode(packets);
						}
					}
					if (report.RequiresResponse)
					{
						this.WriteReport(report.Response);
					}
				}
			}
			catch (SnapiScannerIoException)
			{
			}
			finally
			{
				readEvent.Close();
			}
		}

		/// <summary>
		/// Sends one output report, zero padded to OutputReportByteLength, on the HID channel.
		/// </summary>
		protected void WriteReport(byte[] report)
		{
			Monitor.Enter(this);
			try
			{
				Array.Clear(this.writeBuffer, 0, this.writeBuffer.Length);
				Array.Copy(report, this.writeBuffer, report.Length);
				OverlappedWrite(this.hidHandle, this.writeBuffer, this.writeBuffer.Length, ref this.writeOv);
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Reads once from a handle opened for overlapped I/O. Polled, it checks every 10 ms for the
		/// read to complete instead of waiting for it. False when the read fails.
		/// </summary>
		protected static bool OverlappedRead(IntPtr handle, byte[] buffer, int length, ref NativeOverlapped ov, bool polled, out uint count)
		{
			if (Native.ReadFile(handle, buffer, (uint)length, out count, ref ov))
			{
				return true;
			}
			if (Marshal.GetLastWin32Error() != Native.ERROR_IO_PENDING)
			{
				return false;
			}
			while (!Native.GetOverlappedResult(handle, ref ov, out count, !polled))
			{
				if (Marshal.GetLastWin32Error() != Native.ERROR_IO_INCOMPLETE)
				{
					return false;
				}
				Thread.Sleep(10);
			}
			return true;
		}

		/// <summary>
		/// Writes to a handle opened for overlapped I/O and waits for the write to complete.
		/// </summary>
		protected static void OverlappedWrite(IntPtr handle, byte[] buffer, int length, ref NativeOverlapped ov)
		{
			uint written;
			if (!Native.WriteFile(handle, buffer, (uint)length, out written, ref ov)
				&& ((Marshal.GetLastWin32Error() != Native.ERROR_IO_PENDING) || !Native.GetOverlappedResult(handle, ref ov, out written, true)))
			{
				throw new SnapiScannerIoException("WriteFile failed", (uint)(Marshal.GetLastWin32Error()));
			}
		}

		/// <summary>
		/// Puts the scanner into a mode; it answers with a mode event once it is there.
		/// </summary>
		public void SetMode(ScannerModes mode)
		{
			byte[] command;
			switch (mode)
			{
				case ScannerModes.Capture:
					command = StaticCommands.CaptureMode;
					break;
				case ScannerModes.Video:
					command = StaticCommands.VideoMode;
					break;
				case ScannerModes.Upload:
					command = StaticCommands.UploadMode;
					break;
				case ScannerModes.OneShot:
					command = StaticCommands.OneShotMode;
					break;
				case ScannerModes.LastDecode:
					command = StaticCommands.LastDecReq;
					break;
				case ScannerModes.LastAcquired:
					command = StaticCommands.LastAcqReq;
					break;
				default:
					command = StaticCommands.DecodeMode;
					break;
			}
			this.WriteReport(command);
		}

		public void PullTrigger()
		{
			this.WriteReport(StaticCommands.PullTrigger);
		}

		public void ReleaseTrigger()
		{
			this.WriteReport(StaticCommands.RelTrigger);
		}

		/// <summary>
		/// Sets a scanner parameter: the report carries the parameter number, low byte first, then
		/// its value.
		/// </summary>
		public void SetParameter(ParamIds param, byte value)
		{
			this.WriteReport(new byte[] { SnapiConst.Report_Out_Parameter_Control, (byte)param, (byte)((int)param >> 8), value });
		}
	}
}
