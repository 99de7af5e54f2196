/*
 * Holds six boolean processing flags for a document and saves them as a binary packet: an
 * edtTTState header with one edtTTStateBinary data element that carries all the flags packed into
 * a 4-byte integer. FromArray parses that layout and rebuilds the flags from the bits, returning
 * null when the packet is malformed or carries no flag data.
 */
using System;
using System.Text;
using BRIMEVEL.COMMON.BinaryFormat;

namespace BRIMEVEL.IDRF
{
	/// <summary>
	/// Contains the processing states of a document in document tree.
	/// </summary>
	[Serializable]
	public class TState: ISaveable
	{
		/// <summary>
		/// CONSTRUCTOR.
		/// </summary>
		public TState() {}

		private bool m_isScreenshotGenerated;
		private bool m_isHeaderRecognized;
		private bool m_isPreprocessed;
		private bool m_isTablePreprocessed;
		private bool m_isTableRecognized;
		private bool m_isWordWeighted;

		public bool IsScreenshotGenerated { get { return m_isScreenshotGenerated; } set { m_isScreenshotGenerated = value; } }
		public bool IsHeaderRecognized { get { return m_isHeaderRecognized; } set { m_isHeaderRecognized = value; } }
		public bool IsPreprocessed { get { return m_isPreprocessed; } set { m_isPreprocessed = value; } }
		public bool IsTablePreprocessed { get { return m_isTablePreprocessed; } set { m_isTablePreprocessed = value; } }
		public bool IsTableRecognized { get { return m_isTableRecognized; } set { m_isTableRecognized = value; } }
		public bool IsWordWeighted { get { return m_isWordWeighted; } set { m_isWordWeighted = value; } }

		public byte[] ToArray()
		{
            ElementWriter elmwriter = new ElementWriter();

			//prepare sub-element - binary data in TTState
			int bindata = 0;
			// Masking Byte.MaxValue, which has all eight low bits set, with a single bit yields
			// that bit when the flag is true and 0 otherwise; for example, screenshot generated
			// plus table recognized gives 1 | 16 = 17.
			bindata |= 1 & (m_isScreenshotGenerated ? Byte.MaxValue : 0);
			bindata |= 2 & (m_isHeaderRecognized ? Byte.MaxValue : 0);
			bindata |= 4 & (m_isPreprocessed ? Byte.MaxValue : 0);
			bindata |= 8 & (m_isTablePreprocessed ? Byte.MaxValue : 0);
			bindata |= 16 & (m_isTableRecognized ? Byte.MaxValue : 0);
			bindata |= 32 & (m_isWordWeighted ? Byte.MaxValue : 0);
			// BitConverter writes the integer in the machine's byte order, and FromArray reads it
			// back with BitConverter as well.
			byte[] STState = BitConverter.GetBytes(bindata);

			int pktLength = elmwriter.GetExpectedBufferLength(STState);
			byte[] ToReturn = elmwriter.AllocateMemory(pktLength, 0);

			elmwriter.SetRunningOffset(0);

			elmwriter.WriteHeader(ToReturn, (int)IDRFElementBinTypes.edtTTState, pktLength, 0, 0, 0);
			elmwriter.SetRunningOffset(ElementWriter.CWDHeaderLength);

			elmwriter.WriteDataElement(STState, ToReturn, (int)IDRFElementBinTypes.edtTTStateBinary);

			return ToReturn;
		}

		#region Static Methods

		/// <summary>
		/// Performs deserializing
		/// </summary>
		/// <param name="Buffer">Bytes collection that contain TState content</param>
        /// <param name="BinRes"></param>
		/// <returns></returns>
		internal static TState FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
		{
			return FromArray(Buffer, BinRes, 0, Buffer.Length);
		}

		/// <summary>
		/// Deserializing a IDRF element from collection to element
		/// </summary>
		/// <param name="Buffer">Bytes collection that contain TState content</param>
		/// <param name="Start">Element start in collection</param>
		/// <param name="Count">Element length in collection</param>
        /// <param name="BinRes"></param>
		/// <returns></returns>
		internal static TState FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
		{
            if ((Buffer == null) || (Count < ElementReader.ExpectedEntityLength))
				return null;

			if (BitConverter.ToInt32(Buffer, Start) != (int)IDRFElementBinTypes.edtTTState)
				return null;

			// The stored length excludes the header, so the header size is added back before
			// checking that the element fits in the buffer from Start.
			int Content_Length = BitConverter.ToInt32(Buffer, Start + sizeof(int)) + ElementReader.ExpectedEntityLength;
			if ((Content_Length < ElementReader.ExpectedEntityLength) || (Content_Length > Buffer.Length - Start))
				return null;
			int endpos = Start + Content_Length;
			int nextpos = Start + ElementReader.ExpectedEntityLength;

            const int bindatalen = (int)IDRFElementBinTypes.edtTTStateBinary;

			int? bindata = null;

			// Walks sub-elements made of a 4-byte type, a 4-byte length and the payload. A type of
			// 0 stops the walk, other unknown types are skipped by their length, and any length
			// that is negative or overruns the element makes the whole result null.
			while (nextpos < endpos)
			{
				Int32 ElLength = 0;
				if (endpos - nextpos < sizeof(Int32))
					break;
				int ElType = BitConverter.ToInt32(Buffer, nextpos);

				bool toBreak = false;
				switch (ElType) //element skip
				{
					default:
						if ((ElLength = ReadElementLength(Buffer, nextpos, endpos)) < 0)
							return null;
						break;
					case 0:
						toBreak = true;
						break;
					case bindatalen:
						if ((ElLength = ReadElementLength(Buffer, nextpos, endpos)) < 0)
							return null;
						// A payload shorter than 4 bytes is skipped without setting flags; if
						// several flag elements appear, the last usable one wins.
						if (ElLength >= sizeof(Int32))
						{
							bindata = BitConverter.ToInt32(Buffer, nextpos + 2 * sizeof(Int32));
						}
						break;
				}
				if (toBreak)
				{
					break;
				}
				nextpos += ElLength + 2 * sizeof(Int32);
			}

			// Each flag is read back from its own bit, so bits above 32 are ignored; for example,
			// a stored 17 sets only IsScreenshotGenerated and IsTableRecognized.
			if (bindata != null)
			{
				TState ToReturn = new TState();
				ToReturn.IsScreenshotGenerated = (bindata & 1) == 1;
				ToReturn.IsHeaderRecognized = (bindata & 2) == 2;
				ToReturn.IsPreprocessed = (bindata & 4) == 4;
				ToReturn.IsTablePreprocessed = (bindata & 8) == 8;
				ToReturn.IsTableRecognized = (bindata & 16) == 16;
				ToReturn.IsWordWeighted = (bindata & 32) == 32;
				return ToReturn;
			}

			return null;
		}

		/// <summary>
		/// Returns -1 when fewer than 8 bytes remain at pos, or when the declared payload is
		/// negative or extends past endpos.
		/// </summary>
		private static int ReadElementLength(byte[] Buffer, int pos, int endpos)
		{
			if (endpos - pos < 2 * sizeof(Int32))
				return -1;
			int length = BitConverter.ToInt32(Buffer, pos + sizeof(Int32));
			if ((length < 0) || (length > endpos - pos - 2 * sizeof(Int32)))
				return -1;
			return length;
		}

		#endregion
	}
}
