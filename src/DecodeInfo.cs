/*
 * Holds one decode's result, symbology, time and data, set by the constructor and read through
 * get-only properties; SnapiScanner.OnDecode builds one and posts it to Decode handlers.
 */
using System;

namespace Symbol
{
	/// <summary>
	/// Carries one decode: its result, symbology, decode time and data.
	/// </summary>
	public class DecodeInfo : EventArgs
	{
		// Fields
		private DecodeResults result;
		private int symbology;
		/// <summary>
		/// Zero when the decode comes through the OnDecode overload that takes no time.
		/// </summary>
		private int time;
		private byte[] data;

		// Constructors
		public DecodeInfo(DecodeResults decodeResult, int codeType, int decodeTime, byte[] content)
		{
			this.result = decodeResult;
			this.symbology = codeType;
			this.time = decodeTime;
			this.data = content;
		}

		// Properties
		public DecodeResults Result
		{
			get
			{
				return this.result;
			}
		}

		public int Symbology
		{
			get
			{
				return this.symbology;
			}
		}

		public int DecodeTime
		{
			get
			{
				return this.time;
			}
		}

		public byte[] Data
		{
			get
			{
				// The constructor's array itself, not a copy.
				return this.data;
			}
		}
	}
}
