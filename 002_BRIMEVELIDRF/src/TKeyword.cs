using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Compression;
using System.Drawing.Imaging;
using BRIMEVEL.General;
using BRIMEVEL.COMMON.BinaryFormat;
using System.Xml.Serialization;
using System.Windows.Forms;

namespace BRIMEVEL.IDRF
{
    #region enums classes

    [Serializable]
    public class TKeyword : IDocumentElement, ISaveable, IDisposable, IReconstructableType, INativeElement, IAnchorableType, IMultirunElement
    {
        #region Binary Tags

        private const int HeaderSize = 20;
        private const int TagScope = 0x14000000;
        private const int TagElementLocation = 0x06000000;
        private const int TagElementFlags = 0x05000000;
        private const int TagElementName = 0x14010000;
        private const int TagAngleInt = 0x14020000;
        private const int TagAngle = 0x14020100;
        private const int TagKeyPosition = 0x1402000E;
        private const int TagCellIndex = 0x14030000;
        private const int TagIsManuallyCreated = 0x14040000;
        private const int TagReconstructionHints = 0x09000000;
        private const int TagPrevSiblingWrapper = 0x14E000FE;
        private const int TagNextSiblingWrapper = 0x14E000FF;
        private const int TagKeyWord = 0x14A00000;
        private const int TagValueWord = 0x14A10000;
        private const int TagKeyName = 0x14A20000;
        private const int TagValueName = 0x14A30000;
        private const int TagUpperAnchor = 0x14D00000;
        private const int TagLowerAnchor = 0x14D10000;
        private const int TagPrevSiblingName = 0x14E00000;
        private const int TagNextSiblingName = 0x14E10000;
        private const int TagParentElement = 0x14F00000;

        #endregion

        #region Fileds

        private IDocumentElement m_parentElement;

        private TLocation m_location;                         // collects all location data, page and coordinates.
        private TDocument m_parent;                           // pointer to the TDocument that owns this Keyword.
        protected TElementFlags m_elementFlags;                     // flags reflect element state - user defined and/or system defined.
        private List<TWord> m_keyList;                        // list TWord (TWord) that contain the key/identifier of the keyword.
        private List<TWord> m_valueList;                      // list TWord (TWord) that contain the value of the keyword.
        private List<string> m_keysNamesList;      // list strings (TWords Names) that contain the key/identifier of the keyword.
        private List<string> m_valuesNamesList;    // list strings (TWords Names) that contain the value of the keyword.
        private string m_name;                                // unique name assigned by the system (SF1.TKeyword_111 for example).
        private float m_angle;                                // angle of inclination of keyword (skew).
        private int m_cellIndex;                              // the index of the forms form cell inside the byte array.
        private TAnchor m_upperAnchor;                        // point within the document that binds this Keyword's beginning point to.
        private TAnchor m_lowerAnchor;                        // point within the document that binds this Keyword's end point to.
        private TElementWrapper m_previousSibling;            // the next/previous TKeyword at the same hierarchic level.
        private TElementWrapper m_nextSibling;                // the next/previous TKeyword at the same hierarchic level.

        private T2DNode m_TreeNode;                           // pointer/reference to the following: if DP, a TSet node of level 0
                                                              // in a D-tree, if FRP - the TSet or TParagraph that this keyword belongs to,
                                                              // used for navigation from a tree to the document.

        private bool m_isManuallyCreated;                     // must be false when Split occurred.
        private TKeywordReconstructionHints m_BuildReconstructionHints; // used when restoration happens on a TKeyword from a specific run.
        private TKeywordReconstructionHints m_ReconstructionHints;      // used when restoration happens on a TKeyword from its own RunningPath.
        private int m_KeyPosition; // fake member for on-disk use

        private bool m_IsDisposing = false;

        #endregion

        #region Refactoring Methods  and Properties

        /// <summary>
        /// Element Level
        /// </summary>
        public int ElementLevel
        {
            get
            {
                return 2;
            }
        }

        /// <summary>
        /// Keyword Value as String
        /// </summary>
        public string ValueString
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                for (int i = 0; i < Values.Count; i++)
                    sb.Append(Values[i].ToString()).Append(" ");

                return sb.ToString().Trim();
            }
        }

        /// <summary>
        /// KeyPosition - the rotation index of this keyword in its parent form
        /// change this value to cycle thro the alternative keywords
        /// the key position can be kept if clicking on another keyword/cell
        /// </summary>
        public int KeyPosition
        {
            get 
            {
                return m_KeyPosition;
            }
            set
            {
                // The stored position is whatever the keyword processor returns, which can differ
                // from the requested value; Parent must be set.
                m_KeyPosition = Parent.IKeyWordProcessor.ChangeKeyPosition(this, value);
            }
        }

        public bool IsManuallyCreated
        {
            get { return m_isManuallyCreated; }
            set { m_isManuallyCreated = value; }
        }

        public IReconstructionHints ReconstructionHints
        {
            get { return m_ReconstructionHints; }
            set 
            {
                m_ReconstructionHints = value as TKeywordReconstructionHints;
                // A separate clone of the assigned hints is kept as the build-time copy so
                // RestoreReconstructionHints can bring them back after the active hints change.
                m_BuildReconstructionHints = m_ReconstructionHints == null ?
                     null : (TKeywordReconstructionHints)m_ReconstructionHints.Clone();
            }
        }

        /// <summary>
        /// Parent Document Element
        /// </summary>
        public IDocumentElement ParentElement
        {
            get { return m_parentElement; }
            set { m_parentElement = value; }
        }

        #endregion

        #region Properties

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
        /// The string prefix used when auto-generating a unique name for a keyword.
        /// </summary>
        public static String IndexingNamePrefix
        {
            get { return "TKeyword" + "_"; }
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
        /// The words that make up the keyword's key/identifier - get
        /// to set use SetKeys method.
        /// </summary>
        public List<TWord> Keys
        {
            get
            {
                // Lazy rebuild: with the word list cleared but names kept, words inside the
                // keyword's location whose text is still among the names are matched in reading
                // order. Each name is removed once matched, so duplicate texts match as many words
                // as there are names. The result is cached.
                if (m_keyList == null && m_keysNamesList != null)
                {
                    List<TWord> l_keyList = new List<TWord>();

                    List<TWord> l_words = m_parent.GetWordsInLocationDoNotOpen(m_location);

                    // Vertical creation orders candidates by X, column-wise; otherwise by rows,
                    // which changes which of several equal-text words is picked first.
                    if (m_ReconstructionHints != null && m_ReconstructionHints.CreationMethod == TKeywordCreationMethod.Vertical)//column stripes
                        l_words.Sort(Compare.CompareByX);
                    else
                        l_words.Sort(Compare.CompareByRows);

                    List<string> l_keysNamesList = new List<string>(m_keysNamesList);
                    for (int i = 0; i < l_words.Count && l_keysNamesList.Count > 0; i++)
                        if (l_keysNamesList.Contains(l_words[i].ToString()))
                        {
                            l_keyList.Add(l_words[i]);

                            l_keysNamesList.Remove(l_words[i].ToString());
                        }

                    // Whatever the matching order, the returned list is always ordered by rows.
                    if (l_keyList.Count > 0)
                        l_keyList.Sort(Compare.CompareByRows);

                    m_keyList = l_keyList;

                    return l_keyList;
                }
                return m_keyList;
            }

            set
            {
                // Setting null while words are loaded first snapshots their text as names, so the
                // next get can rebuild the list; setting null when no words are loaded keeps the
                // old names.
                if (value == null && m_keyList != null)
                {
                    m_keysNamesList = new List<string>();
                    foreach (TWord l_word in m_keyList)
                        m_keysNamesList.Add(l_word.ToString());
                }
                m_keyList = value;
            }
        }

        /// <summary>
        /// The words that make up the keyword's value - get to set use SetValues method.
        /// </summary>
        public List<TWord> Values
        {
            get
            {
                if (m_valueList == null && m_valuesNamesList != null)
                {
                    List<TWord> l_valueList = new List<TWord>();

                    List<TWord> l_words = m_parent.GetWordsInLocationDoNotOpen(m_location);

                    if (m_ReconstructionHints != null && m_ReconstructionHints.CreationMethod == TKeywordCreationMethod.Vertical)//column stripes
                        l_words.Sort(Compare.CompareByX);
                    else
                        l_words.Sort(Compare.CompareByRows);

                    List<string> l_valuesNamesList = new List<string>(m_valuesNamesList);
                    // Values are matched scanning from the end of the sorted words backwards, so
                    // among equal texts the later words win, unlike Keys which scans forwards.
                    for (int i = l_words.Count - 1; i >= 0 && l_valuesNamesList.Count > 0; i--)
                        if (l_valuesNamesList.Contains(l_words[i].ToString()))
                        {
                            l_valueList.Add(l_words[i]);
                            l_valuesNamesList.Remove(l_words[i].ToString());
                        }

                    if (l_valueList.Count > 0)
                        l_valueList.Sort(Compare.CompareByRows);

                    m_valueList = l_valueList;

                    return l_valueList;
                }
                return m_valueList;
            }

            set
            {
                if (value == null && m_valueList != null)
                {
                    m_valuesNamesList = new List<string>();
                    foreach (TWord l_word in m_valueList)
                        m_valuesNamesList.Add(l_word.ToString());
                }
                m_valueList = value;
            }
        }

        /// <summary>
        /// The element's upper anchor.
        /// </summary>
        public TAnchor UpperAnchor
        {
            get { return m_upperAnchor; }
            set { m_upperAnchor = value; }
        }

        /// <summary>
        /// The element's lower anchor.
        /// </summary>
        public TAnchor LowerAnchor
        {
            get { return m_lowerAnchor; }
            set
            { m_lowerAnchor = value; }
        }

        /// <summary>
        /// The element's unique name - get to set use SetName method.
        /// </summary>
        public String Name
        {
            set
            {
                // The document rename and sibling update run only when the keyword is attached to
                // a tree node; otherwise only the field changes.
                if (TreeNode != null)
                    Parent.ChangeName(m_name, value);

                m_name = value;

                if (TreeNode != null)
                    ChangeNameInMultirun(value);
            }

            get
            {
                return m_name;
            }
        }

        /// <summary>
        /// The element's unique name with check whether the document contains the specified name
        /// </summary>
        public String SetNameCheckDuplicate
        {
            set
            {
                // If the document already holds the requested name, the set is silently ignored
                // and the old name stays.
                if (m_parent.ContainsName(value)) return;

                if (TreeNode != null)
                    Parent.ChangeName(m_name, value);

                m_name = value;

                if (TreeNode != null)
                    ChangeNameInMultirun(value);
            }

            get
            {
                return m_name;
            }
        }

        /// <summary>
        /// Used to store previous sibling ordered pre-traversal (on the tree this is the left sibling) until processed by the parent.
        /// </summary>
        public IDocumentElement PreviousSibling
        {
            get
            {
                return m_previousSibling == null ? null : m_previousSibling.GetElement();
            }
            set
            {
                // A null value clears the link; any other value is wrapped with this keyword's
                // current parent document.
                m_previousSibling = value == null ? null : (m_previousSibling = new TElementWrapper(value, m_parent));
            }
        }

        /// <summary>
        /// Used to store next sibling ordered pre-traversal (on the tree this is the right sibling) until processed by the parent.
        /// </summary>
        public IDocumentElement NextSibling
        {
            get
            {
                return m_nextSibling == null ? null : m_nextSibling.GetElement();
            }
            set
            {
                m_nextSibling = value == null ? null : (m_nextSibling = new TElementWrapper(value, m_parent));
            }
        }

        /// <summary>
        /// Used to access the wrapper of previous sibling ordered pre-traversal (on the tree this is the left sibling) until processed by the parent.
        /// </summary>
        public TElementWrapper PrevSiblingEW
        {
            get
            {
                return m_previousSibling;
            }
            set
            {
                m_previousSibling = value;
            }
        }

        /// <summary>
        /// Used to access the wrapper of next sibling ordered pre-traversal (on the tree this is the right sibling) until processed by the parent.
        /// </summary>
        public TElementWrapper NextSiblingEW
        {
            get
            {
                return m_nextSibling;
            }
            set
            {
                m_nextSibling = value;
            }
        }

        /// <summary>
        /// Travels back to first sibling and returns it,
        /// for example for A20 in document: TSet_1(A1 A2 TSet_2( A20 A21 ))
        /// will return A1 
        /// </summary>
        /// <returns>Fisrt sibling If found, null if not</returns>
        public IMultirunElement MRBaseElement()
        {
            // The first element of the chain is fetched by name from the document.
            if (PrevSiblingEW == null)
                return this;
            else
                return m_parent.GetKeyword(TElementWrapper.FirstSiblingName(this));
        }

        /// <summary>
        /// Used to store a pointer to a tree node or paragraph (in order to sync between web document and doc tree).
        /// </summary>
        public T2DNode TreeNode
        {
            get
            {
                return m_TreeNode;
            }
            set
            {
                m_TreeNode = value;
            }
        }

        /// <summary>
        ///  For TestingOnly.
        /// </summary>
        public InternalNode OldNodeBegin
        {
            get
            {
                return new InternalNode(
                    m_location.Top, m_location.StartPage, m_parent);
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

        internal void SetParent(TDocument doc)
        {
            m_parent = doc;
        }

        /// <summary>
        /// Returns a human-readable version of the keyword (text words without spaces).
        /// </summary>
        /// <returns>The words registered as the keyword, as a string.</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // Keys may rebuild the word list on first access, so the document and location must
            // still be set.
            for (int i = 0; i < this.Keys.Count; i++)
            {
                sb.Append(Keys[i].Text);

                if (Keys.Count - 1 > i)
                    sb.Append(" ");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Restores the reconstruction hints from the ones kept at build time.
        /// </summary>
        public void RestoreReconstructionHints()
        {
            m_ReconstructionHints = m_BuildReconstructionHints == null ?
             null : (TKeywordReconstructionHints)m_BuildReconstructionHints.Clone();
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Completes the internal fields of the element, generates a name for it.
        /// </summary>
        /// <param name="Location"></param>
        /// <param name="KeyList"></param>
        /// <param name="ValueList"></param>
        /// <param name="Parent"></param>
        public TKeyword(TLocation Location, List<TWord> KeyList, List<TWord> ValueList, TDocument Parent)
        {
            m_elementFlags = new TElementFlags(this);
            m_parent = Parent;
            m_keyList = KeyList;
            m_valueList = ValueList;

            m_keysNamesList = new List<string>();
            if (m_keyList != null)
                foreach (TWord l_word in m_keyList)
                    m_keysNamesList.Add(l_word.ToString());

            m_valuesNamesList = new List<string>();
            if (m_valueList != null)
                foreach (TWord l_word in m_valueList)
                    m_valuesNamesList.Add(l_word.ToString());

            // Needs a non-null Parent: the name comes from the document.
            m_name = Parent.GetNewName(this);

            m_location = Location;

            m_previousSibling = null;
            m_nextSibling = null;
            m_cellIndex = 0;

            m_isManuallyCreated = false;
        }

        #endregion

        #region Persistence

        /// <summary>
        /// Returns an array of bytes that represent the element.
        /// </summary>
        /// <returns>A representation byte array.</returns>
        public byte[] ToArray()
        {
            ElementWriter writer = new ElementWriter();

            // The element's data.
            byte[] l_locationBuffer = m_location.ToArray();
            byte[] l_keyPosition = BitConverter.GetBytes(m_KeyPosition);
            byte[] l_elementFlagsBuffer = m_elementFlags.ToArray();
            byte[] l_nameBuffer = Encoding.Unicode.GetBytes(m_name);
            byte[] l_angle = BitConverter.GetBytes(m_angle);
            byte[] l_cellIndex = BitConverter.GetBytes(m_cellIndex);
            byte[] l_isManuallyCreated = BitConverter.GetBytes(m_isManuallyCreated);
            byte[] l_BuildReconstructionHints = m_BuildReconstructionHints == null ? new byte[0] : m_BuildReconstructionHints.ToArray();

            byte[] l_upperAnchorName = m_upperAnchor == null ? new byte[0] : Encoding.Unicode.GetBytes(m_upperAnchor.Name);
            byte[] l_lowerAnchorName = m_lowerAnchor == null ? new byte[0] : Encoding.Unicode.GetBytes(m_lowerAnchor.Name);

            byte[] l_prevSibling = m_previousSibling == null ? new byte[0] : m_previousSibling.ToArray();
            byte[] l_nextSibling = m_nextSibling == null ? new byte[0] : m_nextSibling.ToArray();

            byte[] l_parent = m_parentElement == null ? new byte[0] : Encoding.Unicode.GetBytes(m_parentElement.Name);

            // Copmputing the sizes.
            int l_headerSize = writer.GetExpectedBufferLength(new byte[][] { l_locationBuffer, l_elementFlagsBuffer, l_nameBuffer, l_angle,
				l_keyPosition, l_cellIndex, l_isManuallyCreated, l_BuildReconstructionHints,
				l_prevSibling, l_nextSibling });
            int l_dataBodySize = writer.GetExpectedBufferLength(new byte[][] { l_upperAnchorName, l_lowerAnchorName, l_parent });

            // TKeywords are keywords have keys and values. Each can be many words.
            // Save time! Keep converted buffers at hand.
            List<byte[]> saveTime_Keys = new List<byte[]>();
            List<byte[]> saveTime_Values = new List<byte[]>();

            // Names are refreshed from the loaded word lists before writing; if the words were
            // never rebuilt, the stored names are written unchanged.
            if (m_keyList != null)
            {
                m_keysNamesList = new List<string>();
                foreach (TWord l_word in m_keyList)
                    m_keysNamesList.Add(l_word.ToString());
            }

            foreach (string l_key in m_keysNamesList)
            {
                byte[] l_button = Encoding.Unicode.GetBytes(l_key);
                saveTime_Keys.Add(l_button);
                // Each body element costs its payload plus 8 bytes for its tag and length; for
                // example, a 5-character key in UTF-16 adds 10 + 8 = 18 bytes.
                l_dataBodySize += l_button.Length + 2 * sizeof(int);
            }

            if (m_valueList != null)
            {
                m_valuesNamesList = new List<string>();
                foreach (TWord l_word in m_valueList)
                    m_valuesNamesList.Add(l_word.ToString());
            }

            foreach (string l_val in m_valuesNamesList)
            {
                byte[] l_listItem = Encoding.Unicode.GetBytes(l_val);
                saveTime_Values.Add(l_listItem);
                l_dataBodySize += l_listItem.Length + 2 * sizeof(int);
            }

            byte[] buffer = writer.AllocateMemory(l_headerSize, l_dataBodySize);

            // HEADER START

            writer.SetRunningOffset(0);
            writer.WriteHeader(buffer, TagScope, // scope tag
                    l_headerSize, l_dataBodySize, Location.StartPage, Location.EndPage); // write the header to the buffer

            // HEADER END

            // DATA HEADER START

            writer.SetRunningOffset(HeaderSize);

            writer.WriteDataElement(l_locationBuffer, buffer, TagElementLocation);
            writer.WriteDataElement(l_elementFlagsBuffer, buffer, TagElementFlags);
            writer.WriteDataElement(l_nameBuffer, buffer, TagElementName);
            writer.WriteDataElement(l_angle, buffer, TagAngle);
            writer.WriteDataElement(l_keyPosition, buffer, TagKeyPosition);
            writer.WriteDataElement(l_cellIndex, buffer, TagCellIndex);
            writer.WriteDataElement(l_isManuallyCreated, buffer, TagIsManuallyCreated);
            writer.WriteDataElement(l_BuildReconstructionHints, buffer, TagReconstructionHints);
            writer.WriteDataElement(l_prevSibling, buffer, TagPrevSiblingWrapper);
            writer.WriteDataElement(l_nextSibling, buffer, TagNextSiblingWrapper);

            // DATA HEADER END

            // DATA BODY START

            writer.SetRunningOffset(HeaderSize + l_headerSize);

            foreach (byte[] l_button in saveTime_Keys)
                writer.WriteDataElement(l_button, buffer, TagKeyName);

            foreach (byte[] l_listItem in saveTime_Values)
                writer.WriteDataElement(l_listItem, buffer, TagValueName);

            writer.WriteDataElement(l_upperAnchorName, buffer, TagUpperAnchor);
            writer.WriteDataElement(l_lowerAnchorName, buffer, TagLowerAnchor);
            writer.WriteDataElement(l_parent, buffer, TagParentElement);

            // DATA BODY END

            return buffer;
        }

        /// <summary>
        /// Restores a keyword from its byte representation.
        /// </summary>
        /// <param name="Buffer"></param>
        /// <param name="BinRes"></param>
        /// <returns></returns>
        internal static TKeyword FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
        {
            return FromArray(Buffer, BinRes, 0, Buffer.Length);
        }

        internal static TKeyword FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            // Make sure starting key is indeed as expected
            if (Buffer == null || Count < HeaderSize ||
            BitConverter.ToInt32(Buffer, Start) != TagScope ||
                // NOTE: if documents are cached with small (<10 pages data) files,
                // the TDocument is not yet in BinRes catalogue - thus cache is not reconstructed...
            !BinRes.ContainsInitializedEntry("TDocument", BinRes.Mode))
                return null;

            // INDEXES
            int headerSize = BitConverter.ToInt32(Buffer, Start + sizeof(int));
            int dataBodySize = BitConverter.ToInt32(Buffer, Start + 2 * sizeof(int));

            // Layout: a 20-byte fixed header, then headerSize bytes of tagged header elements,
            // then dataBodySize bytes of tagged body elements. For Start 0, headerSize 100 and
            // dataBodySize 60, header elements span 20..119 and the body spans 120..179.
            int startData = headerSize + Start + HeaderSize;
            int endData = dataBodySize + startData;
            // INDEXES

            if (headerSize + dataBodySize > 0)
            {
                //... initialize the element.
                TLocation l_location = null;
                TElementFlags l_elementFlags = null;
                string l_name = null;
                float? l_angle = null;
                int? l_keyPosition = null, l_cellIndex = null;
                bool? l_isManuallyCreated = null;
                TKeywordReconstructionHints l_BuildReconstructionHints = null;
                List<string> l_keysNamesList = new List<string>();
                List<string> l_valuesNamesList = new List<string>();
                List<TWord> l_keyList = new List<TWord>();
                List<TWord> l_valueList = new List<TWord>();
                TAnchor l_upperAnchor = null;
                TAnchor l_lowerAnchor = null;
                TElementWrapper l_prevSibling = null;
                TElementWrapper l_nextSibling = null;
                IDocumentElement l_prevSib = null;
                IDocumentElement l_nextSib = null;
                IDocumentElement l_parent = null;

                int pos = Start + HeaderSize;
                int dataSize;
                int endOfDocument = 0;
                // Each element is a 4-byte tag, a 4-byte length and the payload, so the cursor
                // advances by length + 8; a zero tag ends the section early.
                while (pos < startData)
                {
                    dataSize = 0;
                    int outer = BitConverter.ToInt32(Buffer, pos);

                    switch (outer)
                    {
                        case 0:
                            endOfDocument = 1;
                            break;

                        case TagElementLocation:
                            if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                                l_location = TLocation.FromArray(Buffer, BinRes, pos + 2 * sizeof(int), dataSize);
                            break;

                        case TagElementFlags:
                            if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                                l_elementFlags = TElementFlags.FromArray(Buffer, BinRes, pos + 2 * sizeof(int), dataSize);
                            break;

                        case TagElementName:
                            if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                                l_name = Encoding.Unicode.GetString(Buffer, pos + 2 * sizeof(int), dataSize);
                            break;

                        // An integer-encoded angle tag is still accepted and converted to float;
                        // ToArray writes only the float form under TagAngle.
                        case TagAngleInt:
                            if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                                l_angle = (float)BitConverter.ToInt32(Buffer, pos + 2 * sizeof(int));
                            break;

                        case TagAngle:
                            if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                                l_angle = BitConverter.ToSingle(Buffer, pos + 2 * sizeof(int));
                            break;

                        case TagKeyPosition:
                            if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                                l_keyPosition = BitConverter.ToInt32(Buffer, pos + 2 * sizeof(int));
                            break;

                        case TagCellIndex:
                            if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                                l_cellIndex = BitConverter.ToInt32(Buffer, pos + 2 * sizeof(int));
                            break;

                        case TagIsManuallyCreated:
                            if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                                l_isManuallyCreated = BitConverter.ToBoolean(Buffer, pos + 2 * sizeof(int));
                            break;

                        case TagReconstructionHints:
                            if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                                l_BuildReconstructionHints = TKeywordReconstructionHints.FromArray(Buffer, BinRes, pos + 2 * sizeof(int), dataSize);
                            break;

                        case TagPrevSiblingWrapper:
                            if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                                l_prevSibling = TElementWrapper.FromArray(Buffer, BinRes, pos + 2 * sizeof(int), dataSize);
                            break;

                        case TagNextSiblingWrapper:
                            if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                                l_nextSibling = TElementWrapper.FromArray(Buffer, BinRes, pos + 2 * sizeof(int), dataSize);
                            break;

                        // Unknown tags are skipped using their stored length, so newer tags do not
                        // break the reader.
                        default:
                            dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int));
                            break;
                    }

                    if (endOfDocument == 1)
                        break;  // no more data to read.

                    pos += dataSize + 2 * sizeof(int);
                }

                // READ ELEMENT DATA
                int dataPos = startData;
                while (dataPos < endData)
                {
                    int dataSizeInner = 0;
                    int innerItem = BitConverter.ToInt32(Buffer, dataPos);
                    bool exitLoop = false;

                    switch (innerItem)
                    {
                        case 0:
                            exitLoop = true; // no more data to read.
                            break;

                        // keys values of key/value pair
                        case TagKeyName:
                            if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                                l_keysNamesList.Add(Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner));
                            break;

                        // values
                        case TagValueName:
                            if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                                l_valuesNamesList.Add(Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner));
                            break;

                        // upper anchors
                        case TagUpperAnchor:
                            if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                            {
                                string str = Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner);
                                // The anchor may not be restored yet; in that case a pending link
                                // naming this keyword and the tag is registered so BinRes can
                                // connect it later. Check and registration share one lock so
                                // another reader cannot initialize the entry in between.
                                lock (BinRes.Mode.CommonLockObject)
                                {
                                    if (BinRes.ContainsInitializedEntry(str, BinRes.Mode))
                                        l_upperAnchor = BinRes.GetReference(str) as TAnchor;
                                    else
                                        BinRes.AddLinkToEnroll(str, l_name, innerItem);
                                }
                            }
                            break;

                        // lower anchors
                        case TagLowerAnchor:
                            if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                            {
                                string str = Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner);
                                lock (BinRes.Mode.CommonLockObject)
                                {
                                    if (BinRes.ContainsInitializedEntry(str, BinRes.Mode))
                                        l_lowerAnchor = BinRes.GetReference(str) as TAnchor;
                                    else
                                        BinRes.AddLinkToEnroll(str, l_name, innerItem);
                                }
                            }
                            break;

                        // previous sibling 
                        case TagPrevSiblingName:
                            if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                            {
                                string str = Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner);
                                // The sentinel name is recognised literally and yields a new
                                // TSentinel instead of a catalogue lookup.
                                if (str == "TSentinel")
                                    l_prevSib = new TSentinel();
                                else
                                    lock (BinRes.Mode.CommonLockObject)
                                    {
                                        if (BinRes.ContainsInitializedEntry(str, BinRes.Mode))
                                            l_prevSib = BinRes.GetReference(str) as IDocumentElement;
                                        else
                                            BinRes.AddLinkToEnroll(str, l_name, innerItem);
                                    }
                            }
                            break;

                        // next sibling 
                        case TagNextSiblingName:
                            if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                            {
                                string str = Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner);
                                if (str == "TSentinel")
                                    l_nextSib = new TSentinel();
                                else
                                    lock (BinRes.Mode.CommonLockObject)
                                    {
                                        if (BinRes.ContainsInitializedEntry(str, BinRes.Mode))
                                            l_nextSib = BinRes.GetReference(str) as IDocumentElement;
                                        else
                                            BinRes.AddLinkToEnroll(str, l_name, innerItem);
                                    }
                            }
                            break;

                        // parent element
                        case TagParentElement:
                            if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                            {
                                string l_parentName = Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner);
                                lock (BinRes.Mode.CommonLockObject)
                                {
                                    if (BinRes.ContainsInitializedEntry(l_parentName, BinRes.Mode))
                                        l_parent = BinRes.GetReference(l_parentName) as IDocumentElement;
                                    else
                                        BinRes.AddLinkToEnroll(l_parentName, l_name, innerItem);
                                }
                            }
                            break;


                        // ToArray never writes this tag; it is read for data that stored word
                        // references instead of word names.
                        case TagKeyWord:
                            if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                            {
                                string str = Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner);
                                bool b = false;
                                lock (BinRes.Mode.CommonLockObject)
                                {
                                    if (BinRes.ContainsInitializedEntry(str, BinRes.Mode))
                                    {
                                        TWord l_tword = BinRes.GetReference(str) as TWord;
                                        // first open the document and write th words,
                                        // next reading from hard disk it will be serialized again
                                        // the order in the file is according to CompareByName by indexing name
                                        // but the list must be ordered by rows otherwise SetKeys and restoration will break
                                        if (l_tword != null)
                                            if (BinRes.RunningRestored != null)
                                            {
                                                l_keyList.Add(l_tword);
                                                BinRes.RunningRestored.Document.AddParagraph(new List<TWord> { l_tword });
                                            }
                                    }
                                    else
                                        b = true;
                                }
                                // If a referenced word is not yet initialized, the whole keyword
                                // restoration returns null instead of building a keyword with
                                // missing words.
                                if (b == true)
                                    return null;
                            }
                            break;

                        case TagValueWord:
                            if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                            {
                                string str = Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner);
                                bool b = false;
                                lock (BinRes.Mode.CommonLockObject)
                                {
                                    if (BinRes.ContainsInitializedEntry(str, BinRes.Mode))
                                    {
                                        TWord l_tword = BinRes.GetReference(str) as TWord;
                                        // first open the document and write th words,
                                        // next reading from hard disk it will be serialized again
                                        // the order in the file is according to CompareByName by indexing name
                                        // but the list must be ordered by rows otherwise SetKeys and restoration will break
                                        if (l_tword != null)
                                            if (BinRes.RunningRestored != null)
                                            {
                                                l_valueList.Add(l_tword);
                                                BinRes.RunningRestored.Document.AddParagraph(new List<TWord> { l_tword });
                                            }
                                    }
                                    else
                                        b = true;
                                }
                                if (b == true)
                                    return null;
                            }
                            break;

                        default:
                            dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int));
                            break;
                    }
                    if (exitLoop == true)
                        break;  // no more data to read.

                    dataPos += dataSizeInner + 2 * sizeof(int);
                }

                // Key position, anchors, siblings and parent are optional; location, flags, name,
                // angle, cell index and the manual-creation flag must all have been read or no
                // keyword is returned.
                if (l_location != null && l_elementFlags != null && l_name != null &&
                    l_angle != null && l_cellIndex != null && l_isManuallyCreated != null)
                {
                    TDocument l_TDocument;
                    lock (BinRes.Mode.CommonLockObject)
                    {
                        l_TDocument = BinRes.GetReference("TDocument") as TDocument;
                    }

                    // Passing null key and value lists makes the constructor build empty names
                    // lists, which the branch below then replaces or leaves empty.
                    TKeyword k = new TKeyword(l_location, null, null, l_TDocument);

                    // When the saved data held no word names, the restored word lists are assigned
                    // directly; otherwise only the names are kept and the Keys/Values getters
                    // rebuild the words lazily from the document on first access.
                    if ((l_keysNamesList.Count + l_valuesNamesList.Count) == 0)
                    {
                        // Assigning through the Keys/Values setters with non-null lists leaves the
                        // names lists as the constructor made them, which is empty because null
                        // lists were passed.
                        k.Keys = l_keyList;
                        k.Values = l_valueList;
                    }
                    else
                    {
                        k.m_keysNamesList = l_keysNamesList;
                        k.m_valuesNamesList = l_valuesNamesList;
                    }
                    // Element flags are already known to be non-null here, so the fallback never
                    // applies; the flags are re-parented to the new keyword.
                    k.ElementFlags = l_elementFlags ?? new TElementFlags(null);
                    k.ElementFlags.Parent = k;
                    // Name is set after construction so the saved name overrides the one
                    // GetNewName generated; the setter also renames in the document and updates
                    // siblings only when TreeNode is set, which it is not on a freshly restored
                    // keyword.
                    k.Name = l_name;
                    k.Angle = l_angle.Value;
                    // Older data without a key position tag restores as position 0; the field is
                    // set directly so the KeyPosition setter does not call the keyword processor.
                    k.m_KeyPosition = l_keyPosition == null ? 0 : l_keyPosition.Value;
                    // Assigning the hints through the property also stores a separate clone as the
                    // build-time hints, so later changes to the active hints can be undone by
                    // RestoreReconstructionHints.
                    k.ReconstructionHints = l_BuildReconstructionHints;
                    k.IsManuallyCreated = l_isManuallyCreated.Value;
                    k.UpperAnchor = l_upperAnchor;
                    k.LowerAnchor = l_lowerAnchor;
                    // These setters wrap the resolved elements in new TElementWrapper objects; the
                    // wrappers read from the file, when present, replace them just below.
                    k.PreviousSibling = l_prevSib;
                    k.NextSibling = l_nextSib;
                    k.ParentElement = l_parent;

                    // A wrapper read from the file takes precedence over the sibling resolved by
                    // name, and gets the restored document as its tree so it can look the element
                    // up later.
                    if (l_prevSibling != null)
                    {
                        l_prevSibling.Tree = l_TDocument;
                        k.m_previousSibling = l_prevSibling;
                    }
                    if (l_nextSibling != null)
                    {
                        l_nextSibling.Tree = l_TDocument;
                        k.m_nextSibling = l_nextSibling;
                    }

                    return k;
                }
            }
            return null;
        }

        #endregion


        void ChangeNameInMultirun(string Name)
        {

            // Sibling links are corrected only where the neighbour does not already point to this
            // keyword under the new name; sentinel neighbours are left alone.
            if (m_previousSibling != null && !m_previousSibling.IsTSentinel())
            {
                IMultirunElement ime = m_previousSibling.GetElementWithoutRestoring() as IMultirunElement;

                if (ime != null)
                    if (ime.NextSiblingEW == null || ime.NextSiblingEW.ElementName != Name)
                        (m_previousSibling.GetElement() as IMultirunElement).NextSibling = this;
            }

            if (m_nextSibling != null && !m_nextSibling.IsTSentinel())
            {
                IMultirunElement ime = m_nextSibling.GetElementWithoutRestoring() as IMultirunElement;

                if (ime != null)
                    if (ime.PrevSiblingEW == null || ime.PrevSiblingEW.ElementName != Name)
                        (NextSibling as IMultirunElement).PreviousSibling = this;
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Repeated calls do nothing; after disposal every reference is null and the keyword
            // must not be used.
            if (!m_IsDisposing)
            {
                m_IsDisposing = true;

                m_parentElement = null;

                m_location = null;
                m_parent = null;
                m_elementFlags = null;
                m_keyList = null;
                m_valueList = null;
                m_keysNamesList = null;
                m_valuesNamesList = null;
                m_upperAnchor = null;
                m_lowerAnchor = null;
                m_previousSibling = null;
                m_nextSibling = null;
                m_TreeNode = null;
                m_BuildReconstructionHints = null;
                m_ReconstructionHints = null;
            }
        }

        #endregion
    }


    /// <summary>
    /// A DRP type keyword.
    /// 
    /// NOTE - these classes did not show correct to clients while
    /// depending on the services assembly.
    /// These two classes lacked by the IDR libs and thus malfunction with the web client.
    /// Wherever the serialization/deserialization can be found, the info should remain here
    /// just for back compatibility purpose.
    /// </summary>
    [Serializable]
    public class TDRPKeyword : TKeyword
    {
        /// <summary>
        /// Complete the internal fields of the element, generates a name for it,
        /// and marks it as a DRP keyword.
        /// </summary>
        /// <param name="Location"></param>
        /// <param name="KeyList"></param>
        /// <param name="ValueList"></param>
        /// <param name="Parent"></param>
        public TDRPKeyword(TLocation Location, List<TWord> KeyList, List<TWord> ValueList, TDocument Parent)
            : base(Location, KeyList, ValueList, Parent)
        {
            ElementFlags.FunctionalityMode = FunctionalityModeEnum.DRP;
        }
    }

    /// <summary>
    /// An FRP type keyword.
    /// 
    /// NOTE - these classes did not show correct to clients while
    /// depending on the services assembly.
    /// These two classes lacked by the IDR libs and thus malfunction with the web client.
    /// Wherever the serialization/deserialization can be found, the info should remain here
    /// just for back compatibility purpose.
    /// </summary>
    [Serializable]
    public class TFRPKeyword : TKeyword
    {
        /// <summary>
        /// Complete the internal fields of the element, generates a name for it,
        /// and marks it as an FRP keyword.
        /// </summary>
        /// <param name="Location"></param>
        /// <param name="KeyList"></param>
        /// <param name="ValueList"></param>
        /// <param name="Parent"></param>
        public TFRPKeyword(TLocation Location, List<TWord> KeyList, List<TWord> ValueList, TDocument Parent)
            : base(Location, KeyList, ValueList, Parent)
        {
            ElementFlags.FunctionalityMode = FunctionalityModeEnum.FRP;
        }
    }

    #endregion
}
