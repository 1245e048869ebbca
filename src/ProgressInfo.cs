/*
 * Event arguments that carry a count of bytes sent and a total byte count, both set once in the
 * constructor and read-only afterwards.
 */
using System;

namespace Symbol
{
	public class ProgressInfo : EventArgs
	{
		// Fields
		private int sent;
		private int total;

		// Constructors
		public ProgressInfo(int bytesSent, int totalBytes)
		{
			this.sent = bytesSent;
			this.total = totalBytes;
		}

		// Properties
		public int BytesSent
		{
			get
			{
				return this.sent;
			}
		}

		public int TotalBytes
		{
			get
			{
				return this.total;
			}
		}
	}
}
