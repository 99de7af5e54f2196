/*
 * Refers to a document element by its name and type name rather than by the object, so the
 * reference can be saved as a small binary packet and turned back into the element through
 * TDocument lookups. ToArray writes an edtS3TN header followed by the name (edtS3NN) and the type
 * name (edtS3ND) as UTF-16 data elements. FromArray reads that layout back into a wrapper with no
 * document set, so Tree must be assigned before a non-sentinel element is resolved.
 * FirstSiblingName uses these wrappers to follow a multi-run chain back to its first element.
 */
using System;
using System.Text;
using BRIMEVEL.COMMON.BinaryFormat;

namespace BRIMEVEL.IDRF
{
	public class TElementWrapper : ISaveable
	{
		private string m_name;
		private string m_type;
		private TDocument m_document;

		/// <summary>
		/// Used only by FromArray, which sets the name and type afterwards.
		/// </summary>
		private TElementWrapper()
		{
			m_name = String.Empty;
		}

		public TElementWrapper(IDocumentElement de, TDocument document)
		{
			// A sentinel is stored with an empty name, because GetElement recreates it from the
			// type alone.
			m_name = de is TSentinel ? String.Empty : de.Name;
			m_type = de.GetType().Name;
			m_document = document;
		}

		public TElementWrapper(string name, Type type, TDocument document)
		{
			m_name = name;
			m_type = type.Name;
			m_document = document;
		}

		/// <summary>
		/// Dispatches on the stored type name to the matching typed getter of the document. A
		/// sentinel is recreated as a new object on each call, and any type name not listed returns
		/// null.
		/// </summary>
		public IDocumentElement GetElement()
		{
			if (m_type == typeof(TSentinel).Name)
				return new TSentinel();
			else if (m_type == typeof(TKeyword).Name)
				return m_document.GetKeyword(m_name);
			else if (m_type == typeof(TAnchor).Name)
				return m_document.GetAnchor(m_name);
			else if (m_type == typeof(TTable).Name)
				return m_document.GetTable(m_name);
			else if (m_type == typeof(TGraph).Name)
				return m_document.GetGraph(m_name);
			else if (m_type == typeof(TTextBox).Name)
				return m_document.GetTextBox(m_name);
			else if (m_type == typeof(TImage).Name)
				return m_document.GetImage(m_name);
			else
				return null;
		}

	    /// <summary>
	    /// Same dispatch as GetElement, but each lookup goes through
	    /// GetIDocumentElementWithoutRestoring with the element's Type.
	    /// </summary>
	    public IDocumentElement GetElementWithoutRestoring()
	    {
	        if (m_type == typeof(TSentinel).Name)
	            return new TSentinel();
	        if (m_type == typeof(TKeyword).Name)
	            return m_document.GetIDocumentElementWithoutRestoring(typeof(TKeyword), m_name);
	        if (m_type == typeof(TAnchor).Name)
	            return m_document.GetIDocumentElementWithoutRestoring(typeof(TAnchor), m_name);
	        if (m_type == typeof(TTable).Name)
	            return m_document.GetIDocumentElementWithoutRestoring(typeof(TTable), m_name);
	        if (m_type == typeof(TGraph).Name)
	            return m_document.GetIDocumentElementWithoutRestoring(typeof(TGraph), m_name);
	        if (m_type == typeof(TTextBox).Name)
	            return m_document.GetIDocumentElementWithoutRestoring(typeof(TTextBox), m_name);
	        if (m_type == typeof(TImage).Name)
	            return m_document.GetIDocumentElementWithoutRestoring(typeof(TImage), m_name);
	        return null;
	    }

		public string ElementName { get { return m_name; } set { m_name = value; } }
		public TDocument Tree { get { return m_document; } set { m_document = value; } }

		public bool IsTSentinel()
		{
			return m_type == typeof(TSentinel).Name;
		}

		/// <summary>
		/// Walks back over the previous-sibling wrappers of a multi-run chain without restoring
		/// elements, stopping at a sentinel or a missing link, and returns the name of the first
		/// element. The element passed in must have a previous sibling.
		/// </summary>
		internal static string FirstSiblingName(IMultirunElement element)
		{
			IMultirunElement first = element;
			// Each step replaces first with its predecessor. For example, in a chain A, B, C whose
			// A points back to a sentinel, calling this on C visits B and then A, and returns A's
			// name.
			IMultirunElement previous = element.PrevSiblingEW.GetElementWithoutRestoring() as IMultirunElement;
			while (previous != null && !(previous is TSentinel))
			{
				first = previous;
				if (first.PrevSiblingEW == null)
					break;
				previous = first.PrevSiblingEW.GetElementWithoutRestoring() as IMultirunElement;
			}
			return (first as IDocumentElement).Name;
		}

		public byte[] ToArray()
		{
            ElementWriter elmwriter = new ElementWriter();

			//prepare sub-element - binary data
			byte[] name = Encoding.Unicode.GetBytes(m_name == null ? String.Empty : m_name);
			byte[] type = Encoding.Unicode.GetBytes(m_type);

			int pktLength = elmwriter.GetExpectedBufferLength(name, type);
			byte[] ToReturn = elmwriter.AllocateMemory(pktLength, 0);

			elmwriter.SetRunningOffset(0);
			// The header is written at offset 0, then the running offset is moved past the header
			// so the two data elements follow it.
			elmwriter.WriteHeader(ToReturn, (int)IDRFElementBinTypes.edtS3TN, pktLength, 0, 0, 0);
			elmwriter.SetRunningOffset(ElementWriter.CWDHeaderLength);

			elmwriter.WriteDataElement(name, ToReturn, (int)IDRFElementBinTypes.edtS3NN);
			elmwriter.WriteDataElement(type, ToReturn, (int)IDRFElementBinTypes.edtS3ND);

			return ToReturn;
		}

		#region Static Methods

		/// <summary>
		/// Performs deserializing
		/// </summary>
		/// <param name="Buffer">Bytes collection that contain TElementWrapper content</param>
        /// <param name="BinRes"></param>
		/// <returns>A new TElementWrapper</returns>
		internal static TElementWrapper FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
		{
			return FromArray(Buffer, BinRes, 0, Buffer.Length);
		}

		/// <summary>
		/// Deserializing a IDRF element from collection to element
		/// </summary>
		/// <param name="Buffer">Bytes collection that contain TElementWrapper content</param>
		/// <param name="Start">Element start in collection</param>
		/// <param name="Count">Element length in collection</param>
        /// <param name="BinRes"></param>
		/// <returns>A new TElementWrapper</returns>
		internal static TElementWrapper FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
		{
            if ((Buffer == null) || (Count < ElementReader.ExpectedEntityLength))
				return null;

			if (BitConverter.ToInt32(Buffer, Start) != (int)IDRFElementBinTypes.edtS3TN)
				return null;

			// The stored length counts only the bytes after the header, so the header size is
			// added back; the result must fit in the buffer from Start.
			int Content_Length = BitConverter.ToInt32(Buffer, Start + sizeof(int)) + ElementReader.ExpectedEntityLength;
			if ((Content_Length < ElementReader.ExpectedEntityLength) || (Content_Length > Buffer.Length - Start))
				return null;
			int endpos = Start + Content_Length;
			int nextpos = Start + ElementReader.ExpectedEntityLength;

            const int binname = (int)IDRFElementBinTypes.edtS3NN;
            const int bintype = (int)IDRFElementBinTypes.edtS3ND;

			string name = null;
			string type = null;

			// Each sub-element is a 4-byte type, a 4-byte length and that many payload bytes; for
			// example, a two-character UTF-16 name has length 4, so nextpos advances 4 + 8 = 12. A
			// type of 0 ends the scan, unknown types are skipped, and a bad length rejects the
			// whole packet.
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
					case binname:
						if ((ElLength = ReadElementLength(Buffer, nextpos, endpos)) < 0)
							return null;
						if (ElLength != 0)
							name = Encoding.Unicode.GetString(Buffer, nextpos + 2 * sizeof(Int32), ElLength);
						break;
					case bintype:
						if ((ElLength = ReadElementLength(Buffer, nextpos, endpos)) < 0)
							return null;
						if (ElLength != 0)
							type = Encoding.Unicode.GetString(Buffer, nextpos + 2 * sizeof(Int32), ElLength);
						break;
				}
				if (toBreak)
				{
					break;
				}
				nextpos += ElLength + 2 * sizeof(Int32);
			}

			// A type name is required. The name may be absent only for a sentinel, and then
			// becomes an empty string. A repeated name or type sub-element overwrites the earlier
			// one.
			if (type != null && (name != null || type == "TSentinel"))
			{
				TElementWrapper ToReturn = new TElementWrapper();
				ToReturn.m_name = name == null ? String.Empty : name;
				ToReturn.m_type = type;
				return ToReturn;
			}

			return null;
		}

		/// <summary>
		/// Returns the payload length of the sub-element at pos, or -1 when its 8-byte prefix or
		/// its payload would run past endpos.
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
