using System;
using System.Collections.Generic;
using System.Text;
using BRIMEVEL.COMMON.BinaryFormat;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// The metadata of a TIDRF: an ordered list of named fields (TMetaField), whether the document
    /// comes from a multirun, and the format of its source. Saved with the root under
    /// ElementTypes.TMetaDataElementType.
    /// </summary>
    [Serializable]
    public class TMetaData : ISaveable, IDisposable
    {
        #region Binary Tags

        // Scope 0x1E is used by TMetaData and TMetaField only (TMetaField.TagScope = 0x1E100000).
        private const int HeaderSize = 20;
        internal const int TagScope = 0x1E000000;
        private const int TagFlags = 0x1E010000;
        private const int TagSourceFormat = 0x1E020000;
        private const int TagField = 0x1E030000;

        // Bits of the flags element; FlagHasSourceFormat tells an empty source format (written
        // as no element) from a null one.
        private const int FlagMultirun = 1;
        private const int FlagHasSourceFormat = 2;

        #endregion

        #region Fields

        private List<TMetaField> m_fields;  // the fields, in the order they were added.
        private bool m_multirun;            // true when the document comes from a multirun.
        private string m_sourceFormat;      // the format of the source the document was built from.

        private bool m_IsDisposing = false;

        #endregion

        #region Construction

        public TMetaData()
        {
            m_fields = new List<TMetaField>();
        }

        #endregion

        #region Public Methods and Properties

        /// <summary>
        /// Appends a field to the list.
        /// </summary>
        public void AddMetaData(TMetaField Field)
        {
            m_fields.Add(Field);
        }

        /// <summary>
        /// The number of fields.
        /// </summary>
        public int ElementCount { get { return m_fields.Count; } }

        /// <summary>
        /// The field at the given position, in the order of addition.
        /// </summary>
        public TMetaField this[int Index] { get { return m_fields[Index]; } }

        /// <summary>
        /// True when the document comes from a multirun.
        /// </summary>
        public bool Multirun
        {
            get { return m_multirun; }
            set { m_multirun = value; }
        }

        /// <summary>
        /// The format of the source the document was built from.
        /// </summary>
        public string SourceFormat
        {
            get { return m_sourceFormat; }
            set { m_sourceFormat = value; }
        }

        /// <summary>
        /// Removes every field and clears Multirun and SourceFormat.
        /// </summary>
        public void ResetMetaData()
        {
            m_fields.Clear();
            m_multirun = false;
            m_sourceFormat = null;
        }

        public override string ToString()
        {
            return "TMetaData: " + m_fields.Count + " field(s)";
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            if (!m_IsDisposing)
            {
                m_IsDisposing = true;
                if (m_fields != null)
                {
                    m_fields.Clear();
                    m_fields = null;
                }
                m_sourceFormat = null;
            }
        }

        #endregion

        #region ISaveable

        /// <summary>
        /// A 20-byte header with TagScope; the header part holds the flags and the source format,
        /// the body part one TagField element per field, each a TMetaField record, in list order.
        /// </summary>
        public byte[] ToArray()
        {
            ElementWriter writer = new ElementWriter();
            int flags = (m_multirun ? FlagMultirun : 0) | (m_sourceFormat != null ? FlagHasSourceFormat : 0);
            byte[] l_flags = BitConverter.GetBytes(flags);
            byte[] l_sourceFormat = m_sourceFormat == null ? new byte[0] : Encoding.Unicode.GetBytes(m_sourceFormat);
            byte[][] l_fields = new byte[m_fields.Count][];
            for (int i = 0; i < m_fields.Count; i++)
                l_fields[i] = m_fields[i] == null ? new byte[0] : m_fields[i].ToArray();

            int l_headerSize = writer.GetExpectedBufferLength(l_flags, l_sourceFormat);
            int l_bodySize = writer.GetExpectedBufferLength(l_fields);
            byte[] buffer = writer.AllocateMemory(l_headerSize, l_bodySize);

            writer.SetRunningOffset(0);
            writer.WriteHeader(buffer, TagScope, l_headerSize, l_bodySize, 0, 0);
            writer.SetRunningOffset(HeaderSize);
            writer.WriteDataElement(l_flags, buffer, TagFlags);
            writer.WriteDataElement(l_sourceFormat, buffer, TagSourceFormat);
            writer.SetRunningOffset(HeaderSize + l_headerSize);
            foreach (byte[] l_field in l_fields)
                writer.WriteDataElement(l_field, buffer, TagField);
            return buffer;
        }

        internal static TMetaData FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
        {
            return FromArray(Buffer, BinRes, 0, Buffer.Length);
        }

        /// <summary>
        /// Restores metadata written by ToArray. Returns null when the bytes are not a metadata
        /// record, a length runs past the record, or a field record is damaged. Unknown tags are
        /// skipped by their length; a zero tag ends a part.
        /// </summary>
        internal static TMetaData FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            if (Buffer == null || Start < 0 || Count < HeaderSize || Count > Buffer.Length - Start ||
                BitConverter.ToInt32(Buffer, Start) != TagScope)
                return null;
            int headerSize = BitConverter.ToInt32(Buffer, Start + 4);
            int bodySize = BitConverter.ToInt32(Buffer, Start + 8);
            if (headerSize < 0 || bodySize < 0 || (long)headerSize + bodySize > Count - HeaderSize)
                return null;

            int startBody = Start + HeaderSize + headerSize;
            int endBody = startBody + bodySize;
            int flags = 0;
            string sourceFormat = null;
            TMetaData result = new TMetaData();

            // Header part, then body part; both use the same element layout.
            for (int part = 0; part < 2; part++)
            {
                int pos = part == 0 ? Start + HeaderSize : startBody;
                int end = part == 0 ? startBody : endBody;
                while (pos <= end - 8)
                {
                    int tag = BitConverter.ToInt32(Buffer, pos);
                    if (tag == 0)
                        break;
                    int length = BitConverter.ToInt32(Buffer, pos + 4);
                    if (length < 0 || length > end - pos - 8)
                        return null;
                    switch (tag)
                    {
                        case TagFlags:
                            if (length >= sizeof(int))
                                flags = BitConverter.ToInt32(Buffer, pos + 8);
                            break;
                        case TagSourceFormat:
                            sourceFormat = Encoding.Unicode.GetString(Buffer, pos + 8, length);
                            break;
                        case TagField:
                            TMetaField field = TMetaField.FromArray(Buffer, BinRes, pos + 8, length);
                            if (field == null)
                                return null;
                            result.AddMetaData(field);
                            break;
                        default:
                            break;
                    }
                    pos += length + 8;
                }
            }

            if (sourceFormat == null && (flags & FlagHasSourceFormat) != 0)
                sourceFormat = string.Empty;
            result.Multirun = (flags & FlagMultirun) != 0;
            result.SourceFormat = sourceFormat;
            return result;
        }

        #endregion
    }
}
