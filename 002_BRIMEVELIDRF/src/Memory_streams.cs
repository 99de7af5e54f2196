using System;
using System.IO;

namespace BRIMEVEL.IDRF
{
	[Serializable]
    public class IDRFMemoryStream : MemoryStream
    {
        public IDRFMemoryStream() : base() {}
        public IDRFMemoryStream(byte[] array) : base(array) {}
    }

	/// <summary>
	/// Class for storing document page image saved by PNG storage algorythm.
	/// </summary>
	[Serializable]
	public class PNGMemoryStream : MemoryStream
	{
		public PNGMemoryStream() : base() {}
		public PNGMemoryStream(byte[] array) : base(array) {}
		public PNGMemoryStream(byte[] array, int index, int count) : base(array, index, count) {}

		/// <summary>
		/// Checks validity of PNG header.
		/// </summary>
		/// <returns>True if valid, false if invalid.</returns>
		public bool IsValidPNG()
		{
			// A stream of four bytes or fewer is reported as not PNG.
			if (Length > 4)
			{
				byte[] signature = new Byte[4];
				// Reading starts at the beginning of the stream, and the Position is
				// restored afterwards.
				long position = Position;
				Position = 0;
				Read(signature, 0, 4);
				Position = position;
				if ((signature[0] == 0x89) && (signature[1] == 0x50) && (signature[2] == 0x4E) && (signature[3] == 0x47))
					return true;
			}
			return false;
		}
	}
}
