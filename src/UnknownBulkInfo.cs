/*
 * Event arguments that pair an integer content id with a stream, both set once in the constructor
 * and exposed through read-only properties.
 */
using System.IO;
using System;

namespace Symbol
{
	public class UnknownBulkInfo : EventArgs
	{
		// Fields
		private int id;
		private Stream raw;

		// Constructors
		public UnknownBulkInfo(int contentId, Stream content)
		{
			this.id = contentId;
			this.raw = content;
		}

		// Properties
		public int ContentId
		{
			get
			{
				return this.id;
			}
		}

		public Stream Content
		{
			get
			{
				return this.raw;
			}
		}
	}
}
