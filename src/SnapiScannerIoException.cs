using System.IO;

namespace Symbol
{
	/// <summary>
	/// A failed device call; HResult holds its Win32 error code.
	/// </summary>
	public class SnapiScannerIoException : IOException
	{
		// Constructors
		public SnapiScannerIoException(string message, uint errorCode) : base(message, (int)errorCode)
		{
		}
	}
}
