using System;
using System.Text;
using BRIMEVEL.COMMON.BinaryFormat;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// One named value of the document metadata (TMetaData), e.g. the locale of the system that
    /// produced the document.
    /// </summary>
    [Serializable]
    public class TMetaField : ISaveable
    {
        #region Binary Tags

        // The field record shares the 0x1E scope of TMetaData (see TMetaData.TagScope).
        private const int HeaderSize = 20;
        internal const int TagScope = 0x1E100000;
        private const int TagFlags = 0x1E110000;
        private const int TagName = 0x1E120000;
        private const int TagValue = 0x1E130000;

        // Bits of the flags element. An empty string is written as no element at all, so the
        // flags tell an empty name or value from a null one.
        private const int FlagUserDefined = 1;
        private const int FlagHasName = 2;
        private const int FlagHasValue = 4;

        #endregion

        #region Fields

        private string m_name;          // the name of the field, e.g. "SourceSystemLocale".
        private string m_value;         // the value of the field.
        private bool m_isUserDefined;   // false for the fields the library records itself.

        #endregion

        #region Construction

        /// <summary>
        /// Creates a metadata field.
        /// </summary>
        /// <param name="Name">The name of the field.</param>
        /// <param name="Value">The value of the field.</param>
        /// <param name="IsUserDefined">False for a field the system records by itself (such as
        /// the source locale), true for one a user added.</param>
        public TMetaField(string Name, string Value, bool IsUserDefined)
        {
            m_name = Name;
            m_value = Value;
            m_isUserDefined = IsUserDefined;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The name of the field.
        /// </summary>
        public string Name { get { return m_name; } }

        /// <summary>
        /// The value of the field.
        /// </summary>
        public string Value { get { return m_value; } }

        /// <summary>
        /// False for a field the system records by itself, true for one a user added.
        /// </summary>
        public bool IsUserDefined { get { return m_isUserDefined; } }

        #endregion

        public override string ToString()
        {
            return m_name + "=" + m_value;
        }

        #region ISaveable

        /// <summary>
        /// A 20-byte header with TagScope, then the flags, name and value elements.
        /// </summary>
        public byte[] ToArray()
        {
            ElementWriter writer = new ElementWriter();
            int flags = (m_isUserDefined ? FlagUserDefined : 0)
                | (m_name != null ? FlagHasName : 0)
                | (m_value != null ? FlagHasValue : 0);
            byte[] l_flags = BitConverter.GetBytes(flags);
            byte[] l_name = m_name == null ? new byte[0] : Encoding.Unicode.GetBytes(m_name);
            byte[] l_value = m_value == null ? new byte[0] : Encoding.Unicode.GetBytes(m_value);

            int l_headerSize = writer.GetExpectedBufferLength(l_flags, l_name, l_value);
            byte[] buffer = writer.AllocateMemory(l_headerSize, 0);
            writer.SetRunningOffset(0);
            writer.WriteHeader(buffer, TagScope, l_headerSize, 0, 0, 0);
            writer.SetRunningOffset(HeaderSize);
            writer.WriteDataElement(l_flags, buffer, TagFlags);
            writer.WriteDataElement(l_name, buffer, TagName);
            writer.WriteDataElement(l_value, buffer, TagValue);
            return buffer;
        }

        internal static TMetaField FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
        {
            return FromArray(Buffer, BinRes, 0, Buffer.Length);
        }

        /// <summary>
        /// Restores a field written by ToArray; null when the bytes are not a field record or the
        /// flags element is missing.
        /// </summary>
        internal static TMetaField FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            if (Buffer == null || Start < 0 || Count < HeaderSize || Count > Buffer.Length - Start ||
                BitConverter.ToInt32(Buffer, Start) != TagScope)
                return null;
            int headerSize = BitConverter.ToInt32(Buffer, Start + 4);
            int bodySize = BitConverter.ToInt32(Buffer, Start + 8);
            if (headerSize < 0 || bodySize < 0 || (long)headerSize + bodySize > Count - HeaderSize)
                return null;

            int? flags = null;
            string name = null, value = null;
            int end = Start + HeaderSize + headerSize + bodySize;
            for (int pos = Start + HeaderSize; pos <= end - 8; )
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
                    case TagName:
                        name = Encoding.Unicode.GetString(Buffer, pos + 8, length);
                        break;
                    case TagValue:
                        value = Encoding.Unicode.GetString(Buffer, pos + 8, length);
                        break;
                    default:
                        break;
                }
                pos += length + 8;
            }
            if (flags == null)
                return null;
            // A flagged string whose element was left out (because it was empty) is "".
            if (name == null && (flags.Value & FlagHasName) != 0) name = string.Empty;
            if (value == null && (flags.Value & FlagHasValue) != 0) value = string.Empty;
            return new TMetaField(name, value, (flags.Value & FlagUserDefined) != 0);
        }

        #endregion
    }
}
