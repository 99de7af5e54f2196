using System;
using System.Collections.Generic;
using System.Text;
using BRIMEVEL.COMMON.BinaryFormat;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// A paragraph: a run of words (TWord) that the document keeps in its page tree as one element.
    /// The words themselves are not in the tree; they are reached through their paragraph.
    /// </summary>
    [Serializable]
    public class TParagraph : IDocumentElement, ISaveable, IDisposable, INativeElement, IAnchorableType
    {
        #region Binary Tags

        private const int HeaderSize = 20;
        private const int TagScope = 0x12000000;
        private const int TagElementLocation = 0x06000000;
        private const int TagElementFlags = 0x05000000;
        private const int TagElementName = 0x12010000;
        private const int TagAngle = 0x12020100;
        private const int TagCellIndex = 0x12030000;
        private const int TagWordName = 0x12A00000;
        private const int TagParentElement = 0x12F00000;

        // The words are written as their own word records (scope 0x10000000) in front of the
        // paragraph record, each with the link entries TWord.FromArray reads back.
        private const int TagWordScope = 0x10000000;
        private const int TagWordParentParagraph = 0x10F00000;
        private const int TagWordParentElement = 0x10F10000;

        #endregion

        #region Fileds

        private IDocumentElement m_parentElement;

        private TLocation m_location;                         // collects all location data, page and coordinates.
        private TDocument m_parent;                           // pointer to the TDocument that owns this paragraph.
        private TElementFlags m_elementFlags;                 // flags reflect element state - user defined and/or system defined.
        private List<TWord> m_words;                          // the words of the paragraph, in reading order.
        private string m_name;                                // unique name assigned by the system (TParagraph_XXXXXXX for example).
        private float m_angle;                                // angle of inclination of the paragraph (skew).
        private int m_cellIndex;                              // the index of the forms form cell inside the byte array.
        private T2DNode m_TreeNode;                           // the node holding this paragraph in its page tree.

        private bool m_IsDisposing = false;

        #endregion

        #region Properties

        /// <summary>
        /// Element Level: above a word, below a keyword.
        /// </summary>
        public int ElementLevel
        {
            get { return 1; }
        }

        /// <summary>
        /// Parent Document Element
        /// </summary>
        public IDocumentElement ParentElement
        {
            get { return m_parentElement; }
            set { m_parentElement = value; }
        }

        /// <summary>
        /// Element Flags
        /// </summary>
        public TElementFlags ElementFlags
        {
            get { return m_elementFlags; }
            set { m_elementFlags = value; }
        }

        /// <summary>
        /// Angle of inclination.
        /// </summary>
        public float Angle
        {
            get { return m_angle; }
            set { m_angle = value; }
        }

        /// <summary>
        /// The string prefix used when auto-generating a unique name for a paragraph.
        /// </summary>
        public static String IndexingNamePrefix
        {
            get { return "TParagraph" + "_"; }
        }

        /// <summary>
        /// The element's location on the document.
        /// </summary>
        public TLocation Location
        {
            get { return m_location; }
            set { m_location = value; }
        }

        /// <summary>
        /// The element's parent TDocument.
        /// </summary>
        public TDocument Parent
        {
            get { return m_parent; }
            set { m_parent = value; }
        }

        /// <summary>
        /// The words of the paragraph, in reading order.
        /// </summary>
        public List<TWord> Words
        {
            get { return m_words; }
        }

        /// <summary>
        /// The index of the form cell the paragraph belongs to.
        /// </summary>
        public int CellIndex
        {
            get { return m_cellIndex; }
            set { m_cellIndex = value; }
        }

        /// <summary>
        /// The element's unique name.
        /// Paragraphs are not kept in the document's name dictionaries (see TDocument.AddElement),
        /// so there is no entry to rename there, and a rename through TDocument.ChangeName would
        /// only walk (and restore) every page looking for the old name. The field is set directly.
        /// </summary>
        public String Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        /// <summary>
        /// Used to store a pointer to the tree node that holds this paragraph.
        /// </summary>
        public T2DNode TreeNode
        {
            get { return m_TreeNode; }
            set { m_TreeNode = value; }
        }

        /// <summary>
        ///  For TestingOnly.
        /// </summary>
        public InternalNode OldNodeBegin
        {
            get
            {
                return new InternalNode(m_location.Top, m_location.StartPage, m_parent);
            }
        }

        /// <summary>
        /// For TestingOnly.
        /// </summary>
        public InternalNode OldNodeEnd
        {
            get
            {
                return new InternalNode(m_location.Bottom, m_location.EndPage, m_parent);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the index of the first word whose text equals Word, or -1 when no word does.
        /// </summary>
        public int ContainsWord(string Word)
        {
            for (int i = 0; i < m_words.Count; i++)
                if (m_words[i].Text == Word)
                    return i;
            return -1;
        }

        /// <summary>
        /// Returns the text of the paragraph with its words joined by single spaces.
        /// </summary>
        public string ToStringWithSpaces()
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < m_words.Count; i++)
            {
                if (i > 0)
                    sb.Append(" ");
                sb.Append(m_words[i].Text);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the text of the paragraph with its words run together (no spaces added);
        /// see ToStringWithSpaces.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            foreach (TWord l_word in m_words)
                sb.Append(l_word.Text);

            return sb.ToString();
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Completes the internal fields of the element, generates a name for it.
        /// </summary>
        /// <param name="Location">The paragraph's box.</param>
        /// <param name="Words">Its words in reading order; the list is copied, null gives none.</param>
        /// <param name="Parent">The owning document; it gives the generated name. May be null, then
        /// the name is left for the caller to set.</param>
        public TParagraph(TLocation Location, List<TWord> Words, TDocument Parent)
        {
            m_elementFlags = new TElementFlags(this);
            m_parent = Parent;
            m_words = Words == null ? new List<TWord>() : new List<TWord>(Words);

            // Paragraphs have no name dictionary, so GetNewName gives nothing for them; the
            // document's unique namer is used instead, as for words.
            m_name = Parent == null ? null : Parent.GetElementUniqueName(typeof(TParagraph));

            m_location = Location;
            m_angle = 0.0f;
            m_cellIndex = 0;
        }

        #endregion

        #region Persistence

        /// <summary>
        /// Returns an array of bytes that represent the element.
        /// The words go first, each as a word record (TWord.ToArray) extended by two link entries:
        /// 0x10F00000 with this paragraph's name and 0x10F10000 with the word's parent element
        /// name. The paragraph record follows, naming its words in order, so that a reader
        /// restores the words before the paragraph that links them by name.
        /// </summary>
        /// <returns>A representation byte array.</returns>
        public byte[] ToArray()
        {
            ElementWriter writer = new ElementWriter();

            // The element's data.
            byte[] l_locationBuffer = m_location.ToArray();
            byte[] l_elementFlagsBuffer = m_elementFlags.ToArray();
            byte[] l_nameBuffer = Encoding.Unicode.GetBytes(m_name);
            byte[] l_angle = BitConverter.GetBytes(m_angle);
            byte[] l_cellIndex = BitConverter.GetBytes(m_cellIndex);

            byte[] l_parent = m_parentElement == null || m_parentElement.Name == null ? new byte[0] : Encoding.Unicode.GetBytes(m_parentElement.Name);

            // The word records, and the word names for the paragraph's own body.
            List<byte[]> l_wordRecords = new List<byte[]>();
            List<byte[]> l_wordNames = new List<byte[]>();
            int l_wordRecordsSize = 0;
            foreach (TWord l_word in m_words)
            {
                byte[] l_record = WordRecordWithLinks(l_word, l_nameBuffer);
                l_wordRecords.Add(l_record);
                l_wordRecordsSize += l_record.Length;
                l_wordNames.Add(Encoding.Unicode.GetBytes(l_word.Name));
            }

            // Computing the sizes.
            int l_headerSize = writer.GetExpectedBufferLength(new byte[][] { l_locationBuffer, l_elementFlagsBuffer, l_nameBuffer, l_angle, l_cellIndex });
            int l_dataBodySize = writer.GetExpectedBufferLength(l_parent) + writer.GetExpectedBufferLength(l_wordNames.ToArray());

            byte[] buffer = new byte[l_wordRecordsSize + HeaderSize + l_headerSize + l_dataBodySize];

            int l_offset = 0;
            foreach (byte[] l_record in l_wordRecords)
            {
                Buffer.BlockCopy(l_record, 0, buffer, l_offset, l_record.Length);
                l_offset += l_record.Length;
            }

            // HEADER START

            writer.SetRunningOffset(l_offset);
            writer.WriteHeader(buffer, TagScope, // scope tag
                    l_headerSize, l_dataBodySize, Location.StartPage, Location.EndPage);

            // HEADER END

            // DATA HEADER START

            writer.SetRunningOffset(l_offset + HeaderSize);

            writer.WriteDataElement(l_locationBuffer, buffer, TagElementLocation);
            writer.WriteDataElement(l_elementFlagsBuffer, buffer, TagElementFlags);
            writer.WriteDataElement(l_nameBuffer, buffer, TagElementName);
            writer.WriteDataElement(l_angle, buffer, TagAngle);
            writer.WriteDataElement(l_cellIndex, buffer, TagCellIndex);

            // DATA HEADER END

            // DATA BODY START

            writer.SetRunningOffset(l_offset + HeaderSize + l_headerSize);

            foreach (byte[] l_wordName in l_wordNames)
                writer.WriteDataElement(l_wordName, buffer, TagWordName);

            writer.WriteDataElement(l_parent, buffer, TagParentElement);

            // DATA BODY END

            return buffer;
        }

        /// <summary>
        /// The word's own record with its link part filled in: TWord.ToArray writes no links, and
        /// the parser sets a restored word's ParentParagraph and ParentElement only from these.
        /// </summary>
        private static byte[] WordRecordWithLinks(TWord Word, byte[] ParagraphName)
        {
            ElementWriter writer = new ElementWriter();

            byte[] l_wordRecord = Word.ToArray();
            byte[] l_wordParent = Word.ParentElement == null || Word.ParentElement.Name == null ? new byte[0] : Encoding.Unicode.GetBytes(Word.ParentElement.Name);

            int l_linksSize = writer.GetExpectedBufferLength(ParagraphName, l_wordParent);
            byte[] l_record = new byte[l_wordRecord.Length + l_linksSize];

            Buffer.BlockCopy(l_wordRecord, 0, l_record, 0, l_wordRecord.Length);
            // The link length sits at +8 of the record header.
            Buffer.BlockCopy(BitConverter.GetBytes(l_linksSize), 0, l_record, 2 * sizeof(int), sizeof(int));

            writer.SetRunningOffset(l_wordRecord.Length);
            writer.WriteDataElement(ParagraphName, l_record, TagWordParentParagraph);
            writer.WriteDataElement(l_wordParent, l_record, TagWordParentElement);

            return l_record;
        }

        /// <summary>
        /// Restores a paragraph from its byte representation; word records that ToArray put in
        /// front of the paragraph record are stepped over.
        /// </summary>
        /// <param name="Buffer"></param>
        /// <param name="BinRes"></param>
        /// <returns></returns>
        internal static TParagraph FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
        {
            if (Buffer == null)
                return null;

            int start = 0;
            while (start >= 0 && start <= Buffer.Length - HeaderSize && BitConverter.ToInt32(Buffer, start) == TagWordScope)
                start += HeaderSize + BitConverter.ToInt32(Buffer, start + sizeof(int)) + BitConverter.ToInt32(Buffer, start + 2 * sizeof(int));

            if (start < 0 || start > Buffer.Length)
                return null;

            return FromArray(Buffer, BinRes, start, Buffer.Length - start);
        }

        /// <summary>
        /// Restores a paragraph from the paragraph record at Start. Its words are looked up by name
        /// among the elements BinRes has already restored (the word records precede the paragraph
        /// record); a word that is not there is left out.
        /// </summary>
        internal static TParagraph FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            // Make sure starting key is indeed as expected
            if (Buffer == null || Count < HeaderSize || Start < 0 || Start > Buffer.Length - HeaderSize ||
                BitConverter.ToInt32(Buffer, Start) != TagScope)
                return null;

            // INDEXES
            int headerSize = BitConverter.ToInt32(Buffer, Start + sizeof(int));
            int dataBodySize = BitConverter.ToInt32(Buffer, Start + 2 * sizeof(int));

            if (headerSize < 0 || dataBodySize < 0 || HeaderSize + headerSize + dataBodySize > Count ||
                Start + HeaderSize + headerSize + dataBodySize > Buffer.Length)
                return null;

            // Layout: a 20-byte fixed header, then headerSize bytes of tagged header elements,
            // then dataBodySize bytes of tagged body elements.
            int startData = headerSize + Start + HeaderSize;
            int endData = dataBodySize + startData;
            // INDEXES

            if (headerSize + dataBodySize <= 0)
                return null;

            TLocation l_location = null;
            TElementFlags l_elementFlags = null;
            string l_name = null;
            float? l_angle = null;
            int? l_cellIndex = null;
            List<TWord> l_words = new List<TWord>();
            IDocumentElement l_parent = null;

            int pos = Start + HeaderSize;
            int dataSize;
            // Each element is a 4-byte tag, a 4-byte length and the payload, so the cursor
            // advances by length + 8; a zero tag ends the section early.
            while (pos < startData)
            {
                if (pos > startData - 2 * sizeof(int))
                    break;

                int outer = BitConverter.ToInt32(Buffer, pos);
                if (outer == 0)
                    break;  // no more data to read.

                dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int));
                if (dataSize < 0 || dataSize > startData - pos - 2 * sizeof(int))
                    return null;

                if (dataSize != 0)
                {
                    switch (outer)
                    {
                        case TagElementLocation:
                            l_location = TLocation.FromArray(Buffer, BinRes, pos + 2 * sizeof(int), dataSize);
                            break;

                        case TagElementFlags:
                            l_elementFlags = TElementFlags.FromArray(Buffer, BinRes, pos + 2 * sizeof(int), dataSize);
                            break;

                        case TagElementName:
                            l_name = Encoding.Unicode.GetString(Buffer, pos + 2 * sizeof(int), dataSize);
                            break;

                        case TagAngle:
                            l_angle = BitConverter.ToSingle(Buffer, pos + 2 * sizeof(int));
                            break;

                        case TagCellIndex:
                            l_cellIndex = BitConverter.ToInt32(Buffer, pos + 2 * sizeof(int));
                            break;

                        // Unknown tags are skipped using their stored length.
                        default:
                            break;
                    }
                }

                pos += dataSize + 2 * sizeof(int);
            }

            // The name is needed before the body: it is the requester of a pending parent link.
            if (l_name == null)
                return null;

            // READ ELEMENT DATA
            int dataPos = startData;
            while (dataPos < endData)
            {
                if (dataPos > endData - 2 * sizeof(int))
                    break;

                int innerItem = BitConverter.ToInt32(Buffer, dataPos);
                if (innerItem == 0)
                    break;  // no more data to read.

                int dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int));
                if (dataSizeInner < 0 || dataSizeInner > endData - dataPos - 2 * sizeof(int))
                    return null;

                if (dataSizeInner != 0)
                {
                    string str;
                    switch (innerItem)
                    {
                        // the words, by name, in reading order
                        case TagWordName:
                            str = Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner);
                            lock (BinRes.Mode.CommonLockObject)
                            {
                                if (BinRes.ContainsInitializedEntry(str, BinRes.Mode))
                                {
                                    TWord l_word = BinRes.GetReference(str) as TWord;
                                    if (l_word != null)
                                        l_words.Add(l_word);
                                }
                            }
                            break;

                        // parent element
                        case TagParentElement:
                            str = Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner);
                            // The parent may not be restored yet; then a pending link naming this
                            // paragraph and the tag is registered so BinRes can connect it later.
                            l_parent = BinRes.GetReferenceOrEnroll(str, l_name, innerItem) as IDocumentElement;
                            break;

                        default:
                            break;
                    }
                }

                dataPos += dataSizeInner + 2 * sizeof(int);
            }

            // Location, flags, name, angle and cell index must all have been read. TLocation's ==
            // operator answers true whenever one side is null, so the location is tested by
            // reference.
            if (ReferenceEquals(l_location, null) || l_elementFlags == null || l_angle == null || l_cellIndex == null)
                return null;

            // No document is given: the parser adds the paragraph to its document with
            // TDocument.AddParagraph, and copies the restored fields onto that one.
            TParagraph p = new TParagraph(l_location, l_words, null);

            p.ElementFlags = l_elementFlags;
            p.ElementFlags.Parent = p;
            p.Name = l_name;
            p.Angle = l_angle.Value;
            p.CellIndex = l_cellIndex.Value;
            p.ParentElement = l_parent;

            return p;
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Repeated calls do nothing; after disposal every reference is null and the paragraph
            // must not be used. The words are not disposed: keywords and anchors may still hold
            // them.
            if (!m_IsDisposing)
            {
                m_IsDisposing = true;

                m_parentElement = null;

                m_location = null;
                m_parent = null;
                m_elementFlags = null;
                m_words = null;
                m_TreeNode = null;
            }
        }

        #endregion
    }
}
