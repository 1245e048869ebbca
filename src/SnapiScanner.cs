using System;
using System.ComponentModel;
using System.Threading;

namespace Symbol
{
	/// <summary>
	/// Base of the SNAPI scanners: opening and closing, the Dispose pattern, the Report event raised
	/// with each report read, and the Decode event posted to the caller's context.
	/// </summary>
	public abstract class SnapiScanner : IDisposable
	{
		// Fields
		protected AsyncOperation asyncOp;

		// Raised on the reading thread with an InReportHandler for each report read.
		public event EventHandler Report;

		// Raised with each decode, in the context that built the scanner.
		public delegate void DecodeHandler(Object sender, DecodeInfo e);
		public event DecodeHandler Decode;

		// Constructors
		protected SnapiScanner()
		{
			this.asyncOp = AsyncOperationManager.CreateOperation(null);
		}

		~SnapiScanner()
		{
			this.Dispose(false);
		}

		// Methods
		public abstract void Open();

		public abstract void Close();

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Completing the operation tells the caller's context that no more events will come.
			if (disposing && (this.asyncOp != null))
			{
				this.asyncOp.OperationCompleted();
				this.asyncOp = null;
			}
		}

		protected void raise_Report(Object sender, EventArgs e)
		{
			EventHandler handler = this.Report;
			if (handler != null)
			{
				handler(sender, e);
			}
		}

		protected void OnDecode(int symbology, byte[] data)
		{
			this.OnDecode(DecodeResults.Decoded, symbology, 0, data);
		}

		protected void OnDecode(DecodeResults result, int symbology, int decodeTime, byte[] data)
		{
			this.asyncOp.Post(new SendOrPostCallback(this.AsyncDecode), new DecodeInfo(result, symbology, decodeTime, data));
		}

		private void AsyncDecode(Object state)
		{
			DecodeHandler handler = this.Decode;
			if (handler != null)
			{
				handler(this, (DecodeInfo)state);
			}
		}
	}
}
