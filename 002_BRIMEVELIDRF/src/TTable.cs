using System;
using System.Collections.Generic;
using System.Text;
using BRIMEVEL.COMMON.BinaryFormat;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// A table of the document: its location, the locations of its rows and columns, the anchors
    /// that bind it, the similar tables found after it (NextSimilar/PrevSimilar) and its multirun
    /// siblings (NextSibling/PreviousSibling).
    /// </summary>
    [Serializable]
    public class TTable : IDocumentElement, ISaveable, IDisposable, IReconstructableType, INativeElement, IAnchorableType, IMultirunElement
    {
        #region Binary Tags

        private const int HeaderSize = 20;
        private const int TagScope = 0x13000000;
        private const int TagElementLocation = 0x06000000;
        private const int TagElementFlags = 0x05000000;
        private const int TagElementName = 0x13010000;
        private const int TagAngle = 0x13020100;
        private const int TagIsManuallyCreated = 0x13040000;
        private const int TagKeyColumn = 0x13050000;
        private const int TagRepeatRange = 0x13060000;
        private const int TagIsCreatedByBorder = 0x13070000;
        private const int TagReconstructionHints = 0x09000000;
        private const int TagPrevSiblingWrapper = 0x13E000FE;
        private const int TagNextSiblingWrapper = 0x13E000FF;
        private const int TagRow = 0x13A00000;
        private const int TagCol = 0x13A10000;
        private const int TagUpperAnchor = 0x13D00000;
        private const int TagLowerAnchor = 0x13D10000;
        private const int TagPrevSiblingName = 0x13E00000;
        private const int TagNextSiblingName = 0x13E10000;
        private const int TagParentElement = 0x13F00000;
        private const int TagPrevSimilar = 0x13F20000;
        private const int TagNextSimilar = 0x13F30000;

        /// <summary>
        /// Similar tables are named after the first table of their chain: "TTable_2" is followed
        /// by "TTable_2_Similar1", "TTable_2_Similar2" and so on.
        /// </summary>
        private const string SimilarNameInfix = "_Similar";

        #endregion

        #region Fileds

        private IDocumentElement m_parentElement;

        private TLocation m_location;                         // collects all location data, page and coordinates.
        private TDocument m_parent;                           // pointer to the TDocument that owns this table.
        private TElementFlags m_elementFlags;                 // flags reflect element state - user defined and/or system defined.
        private List<TLocation> m_rows;                       // locations of the table rows, top to bottom.
        private List<TLocation> m_cols;                       // locations of the table columns, left to right.
        private string m_name;                                // unique name assigned by the system (TTable_3 for example).
        private float m_angle;                                // angle of inclination of the table (skew).
        private int m_keyColumn;                              // the column rows are grouped by, -1 when none.
        private int m_repeatRange;                            // columns in one repeat group of a horizontally repeating table, 0 when none.
        private bool m_isCreatedByBorder;                     // the table was built from the drawn borders.
        private TAnchor m_upperAnchor;                        // point within the document that binds this table's beginning point to.
        private TAnchor m_lowerAnchor;                        // point within the document that binds this table's end point to.
        private TElementWrapper m_previousSibling;            // the next/previous TTable of the multirun at the same hierarchic level.
        private TElementWrapper m_nextSibling;
        private TElementWrapper m_prevSimilar;                // the previous/next table of the similar tables chain.
        private TElementWrapper m_nextSimilar;

        private T2DNode m_TreeNode;                           // the node holding this table in its page tree.

        private bool m_isManuallyCreated;
        private TTableReconstructionHints m_BuildReconstructionHints; // the hints the table was built with.
        private TTableReconstructionHints m_ReconstructionHints;      // the hints currently in use.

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
                return 3;
            }
        }

        public bool IsManuallyCreated
        {
            get { return m_isManuallyCreated; }
            set { m_isManuallyCreated = value; }
        }

        /// <summary>
        /// The hints currently in use. Assigning them also keeps a separate clone as the build
        /// hints, which RestoreReconstructionHints brings back.
        /// </summary>
        public IReconstructionHints ReconstructionHints
        {
            get { return m_ReconstructionHints; }
            set
            {
                m_ReconstructionHints = value as TTableReconstructionHints;
                if (m_ReconstructionHints != null)
                    m_ReconstructionHints.Parent = this;
                m_BuildReconstructionHints = m_ReconstructionHints == null ?
                     null : (TTableReconstructionHints)m_ReconstructionHints.Clone();
            }
        }

        /// <summary>
        /// The hints the table was built with.
        /// </summary>
        public IReconstructionHints BuildReconstructionHints
        {
            get { return m_BuildReconstructionHints; }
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
        /// The string prefix used when auto-generating a unique name for a table.
        /// </summary>
        public static String IndexingNamePrefix
        {
            get { return "TTable" + "_"; }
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
        /// The locations of the table rows.
        /// </summary>
        public List<TLocation> Rows
        {
            get { return m_rows; }
        }

        /// <summary>
        /// The locations of the table columns.
        /// </summary>
        public List<TLocation> Cols
        {
            get { return m_cols; }
        }

        /// <summary>
        /// The index of the column the rows are grouped by; -1 when the rows are not grouped by a
        /// column.
        /// </summary>
        public int KeyColumn
        {
            get { return m_keyColumn; }
            set { m_keyColumn = value; }
        }

        /// <summary>
        /// For a horizontally repeating table, the number of columns in one repeat group; 0 when
        /// the columns do not repeat.
        /// </summary>
        public int RepeatRange
        {
            get { return m_repeatRange; }
            set { m_repeatRange = value; }
        }

        /// <summary>
        /// Whether the table was built from the borders drawn on the page.
        /// </summary>
        public bool IsCreatedByBorder
        {
            get { return m_isCreatedByBorder; }
            set { m_isCreatedByBorder = value; }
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
            set { m_lowerAnchor = value; }
        }

        /// <summary>
        /// The element's unique name.
        /// </summary>
        public String Name
        {
            set
            {
                // The document rename, the multi-page wrappers and the linked tables are updated
                // only when the table is attached to a tree node; otherwise only the field changes.
                if (TreeNode != null)
                {
                    Parent.ChangeName(m_name, value);
                    Parent.ChangeMiddleElementName(this, value);
                }

                m_name = value;

                if (TreeNode != null)
                {
                    ChangeNameInMultirun(value);
                    ChangeNameInSimilar(value);
                    ChangeSimilarName(value);
                }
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
                m_previousSibling = value == null ? null : new TElementWrapper(value, m_parent);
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
                m_nextSibling = value == null ? null : new TElementWrapper(value, m_parent);
            }
        }

        /// <summary>
        /// The wrapper of the previous sibling.
        /// </summary>
        public TElementWrapper PrevSiblingEW
        {
            get { return m_previousSibling; }
            set { m_previousSibling = value; }
        }

        /// <summary>
        /// The wrapper of the next sibling.
        /// </summary>
        public TElementWrapper NextSiblingEW
        {
            get { return m_nextSibling; }
            set { m_nextSibling = value; }
        }

        /// <summary>
        /// The table before this one in the chain of similar tables, looked up by name in the
        /// document.
        /// </summary>
        public TTable PrevSimilar
        {
            get
            {
                return m_prevSimilar == null ? null : m_prevSimilar.GetElement() as TTable;
            }
            set
            {
                m_prevSimilar = value == null ? null : new TElementWrapper(value, m_parent);
            }
        }

        /// <summary>
        /// The table after this one in the chain of similar tables, looked up by name in the
        /// document.
        /// </summary>
        public TTable NextSimilar
        {
            get
            {
                return m_nextSimilar == null ? null : m_nextSimilar.GetElement() as TTable;
            }
            set
            {
                m_nextSimilar = value == null ? null : new TElementWrapper(value, m_parent);
            }
        }

        /// <summary>
        /// The wrapper of the previous similar table; it can be tested without restoring pages.
        /// </summary>
        public TElementWrapper PrevSimilarEW
        {
            get { return m_prevSimilar; }
            set { m_prevSimilar = value; }
        }

        /// <summary>
        /// The wrapper of the next similar table.
        /// </summary>
        public TElementWrapper NextSimilarEW
        {
            get { return m_nextSimilar; }
            set { m_nextSimilar = value; }
        }

        /// <summary>
        /// Travels back to the first sibling and returns it.
        /// </summary>
        /// <returns>The first sibling, or this table when it has none.</returns>
        public IMultirunElement MRBaseElement()
        {
            // The first element of the chain is fetched by name from the document.
            if (PrevSiblingEW == null)
                return this;

            return m_parent.GetTable(TElementWrapper.FirstSiblingName(this));
        }

        /// <summary>
        /// The node holding this table in its page tree; null while the page is compressed or the
        /// table is not in the document.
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

        internal void SetParent(TDocument doc)
        {
            m_parent = doc;
        }

        /// <summary>
        /// Gives the table back the name it was saved with, after the document may have renamed it
        /// while adding it. Only the document's name index follows; the linked tables already
        /// refer to the saved name.
        /// </summary>
        internal void SetNameFromSerialization(string Name)
        {
            if (Name == null || Name == m_name)
                return;

            if (TreeNode != null && m_parent != null)
                m_parent.ChangeName(m_name, Name);

            m_name = Name;
        }

        /// <summary>
        /// Renames the similar tables that follow this one after the given name: Name_Similar1,
        /// Name_Similar2 and so on, and refreshes the links of the chain to the new names. Only
        /// the first table of a chain names it.
        /// </summary>
        public void ChangeSimilarName(string Name)
        {
            if (m_prevSimilar != null || m_nextSimilar == null)
                return;

            // The chain is collected before any rename, because the links are kept by name. It is
            // renamed from its tail, so a table put into the middle of a chain never takes a name
            // that a later table still holds.
            List<TTable> chain = new List<TTable> { this };
            for (TTable next = NextSimilar; next != null && !chain.Contains(next); next = next.NextSimilar)
                chain.Add(next);

            for (int i = chain.Count - 1; i > 0; i--)
                if (chain[i].Name != Name + SimilarNameInfix + i)
                    chain[i].Name = Name + SimilarNameInfix + i;

            for (int i = 1; i < chain.Count; i++)
            {
                chain[i - 1].NextSimilar = chain[i];
                chain[i].PrevSimilar = chain[i - 1];
            }
        }

        /// <summary>
        /// Restores the reconstruction hints from the ones kept at build time.
        /// </summary>
        public void RestoreReconstructionHints()
        {
            m_ReconstructionHints = m_BuildReconstructionHints == null ?
             null : (TTableReconstructionHints)m_BuildReconstructionHints.Clone();
        }

        /// <summary>
        /// Returns the table's name.
        /// </summary>
        public override string ToString()
        {
            return m_name;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Completes the internal fields of the element and generates a name for it. The
        /// reconstruction hints start as the defaults bounded by the table's location.
        /// </summary>
        /// <param name="Location"></param>
        /// <param name="Rows"></param>
        /// <param name="Cols"></param>
        /// <param name="Parent"></param>
        public TTable(TLocation Location, List<TLocation> Rows, List<TLocation> Cols, TDocument Parent)
        {
            m_elementFlags = new TElementFlags(this);
            m_parent = Parent;
            m_rows = Rows ?? new List<TLocation>();
            m_cols = Cols ?? new List<TLocation>();

            // Needs a non-null Parent: the name comes from the document.
            m_name = Parent.GetNewName(this);

            m_location = Location;

            m_keyColumn = -1;
            m_repeatRange = 0;
            m_isCreatedByBorder = false;
            m_isManuallyCreated = false;

            m_previousSibling = null;
            m_nextSibling = null;
            m_prevSimilar = null;
            m_nextSimilar = null;

            TTableReconstructionHints hints = new TTableReconstructionHints();
            hints.CreationBoundaries = new TCreationBoundaries(Location.Left, Location.Top, Location.Right, Location.Bottom);
            ReconstructionHints = hints;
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
            byte[] l_elementFlagsBuffer = m_elementFlags.ToArray();
            byte[] l_nameBuffer = Encoding.Unicode.GetBytes(m_name);
            byte[] l_angle = BitConverter.GetBytes(m_angle);
            byte[] l_isManuallyCreated = BitConverter.GetBytes(m_isManuallyCreated);
            byte[] l_keyColumn = BitConverter.GetBytes(m_keyColumn);
            byte[] l_repeatRange = BitConverter.GetBytes(m_repeatRange);
            byte[] l_isCreatedByBorder = BitConverter.GetBytes(m_isCreatedByBorder);
            byte[] l_BuildReconstructionHints = m_BuildReconstructionHints == null ? new byte[0] : m_BuildReconstructionHints.ToArray();

            byte[] l_prevSibling = m_previousSibling == null ? new byte[0] : m_previousSibling.ToArray();
            byte[] l_nextSibling = m_nextSibling == null ? new byte[0] : m_nextSibling.ToArray();

            byte[] l_upperAnchorName = m_upperAnchor == null ? new byte[0] : Encoding.Unicode.GetBytes(m_upperAnchor.Name);
            byte[] l_lowerAnchorName = m_lowerAnchor == null ? new byte[0] : Encoding.Unicode.GetBytes(m_lowerAnchor.Name);
            byte[] l_parent = m_parentElement == null ? new byte[0] : Encoding.Unicode.GetBytes(m_parentElement.Name);
            byte[] l_prevSimilar = m_prevSimilar == null ? new byte[0] : Encoding.Unicode.GetBytes(m_prevSimilar.ElementName);
            byte[] l_nextSimilar = m_nextSimilar == null ? new byte[0] : Encoding.Unicode.GetBytes(m_nextSimilar.ElementName);

            List<byte[]> l_rows = new List<byte[]>();
            foreach (TLocation l_row in m_rows)
                l_rows.Add(l_row.ToArray());

            List<byte[]> l_cols = new List<byte[]>();
            foreach (TLocation l_col in m_cols)
                l_cols.Add(l_col.ToArray());

            // Computing the sizes.
            int l_headerSize = writer.GetExpectedBufferLength(new byte[][] { l_locationBuffer, l_elementFlagsBuffer, l_nameBuffer, l_angle,
                l_isManuallyCreated, l_keyColumn, l_repeatRange, l_isCreatedByBorder, l_BuildReconstructionHints,
                l_prevSibling, l_nextSibling });
            int l_dataBodySize = writer.GetExpectedBufferLength(new byte[][] { l_upperAnchorName, l_lowerAnchorName, l_parent,
                l_prevSimilar, l_nextSimilar })
                + writer.GetExpectedBufferLength(l_rows.ToArray())
                + writer.GetExpectedBufferLength(l_cols.ToArray());

            byte[] buffer = writer.AllocateMemory(l_headerSize, l_dataBodySize);

            // HEADER START

            writer.SetRunningOffset(0);
            writer.WriteHeader(buffer, TagScope, // scope tag
                    l_headerSize, l_dataBodySize, m_location.StartPage, m_location.EndPage); // write the header to the buffer

            // HEADER END

            // DATA HEADER START

            writer.SetRunningOffset(HeaderSize);

            writer.WriteDataElement(l_locationBuffer, buffer, TagElementLocation);
            writer.WriteDataElement(l_elementFlagsBuffer, buffer, TagElementFlags);
            writer.WriteDataElement(l_nameBuffer, buffer, TagElementName);
            writer.WriteDataElement(l_angle, buffer, TagAngle);
            writer.WriteDataElement(l_isManuallyCreated, buffer, TagIsManuallyCreated);
            writer.WriteDataElement(l_keyColumn, buffer, TagKeyColumn);
            writer.WriteDataElement(l_repeatRange, buffer, TagRepeatRange);
            writer.WriteDataElement(l_isCreatedByBorder, buffer, TagIsCreatedByBorder);
            writer.WriteDataElement(l_BuildReconstructionHints, buffer, TagReconstructionHints);
            writer.WriteDataElement(l_prevSibling, buffer, TagPrevSiblingWrapper);
            writer.WriteDataElement(l_nextSibling, buffer, TagNextSiblingWrapper);

            // DATA HEADER END

            // DATA BODY START

            writer.SetRunningOffset(HeaderSize + l_headerSize);

            foreach (byte[] l_row in l_rows)
                writer.WriteDataElement(l_row, buffer, TagRow);

            foreach (byte[] l_col in l_cols)
                writer.WriteDataElement(l_col, buffer, TagCol);

            writer.WriteDataElement(l_upperAnchorName, buffer, TagUpperAnchor);
            writer.WriteDataElement(l_lowerAnchorName, buffer, TagLowerAnchor);
            writer.WriteDataElement(l_parent, buffer, TagParentElement);
            writer.WriteDataElement(l_prevSimilar, buffer, TagPrevSimilar);
            writer.WriteDataElement(l_nextSimilar, buffer, TagNextSimilar);

            // DATA BODY END

            return buffer;
        }

        /// <summary>
        /// Restores a table from its byte representation.
        /// </summary>
        /// <param name="Buffer"></param>
        /// <param name="BinRes"></param>
        /// <returns></returns>
        internal static TTable FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
        {
            return FromArray(Buffer, BinRes, 0, Buffer.Length);
        }

        internal static TTable FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            // Make sure starting key is indeed as expected
            if (Buffer == null || Count < HeaderSize ||
                BitConverter.ToInt32(Buffer, Start) != TagScope ||
                !BinRes.ContainsInitializedEntry("TDocument", BinRes.Mode))
                return null;

            // INDEXES
            int headerSize = BitConverter.ToInt32(Buffer, Start + sizeof(int));
            int dataBodySize = BitConverter.ToInt32(Buffer, Start + 2 * sizeof(int));

            // Layout: a 20-byte fixed header, then headerSize bytes of tagged header elements,
            // then dataBodySize bytes of tagged body elements.
            int startData = headerSize + Start + HeaderSize;
            int endData = dataBodySize + startData;
            // INDEXES

            if (headerSize + dataBodySize <= 0)
                return null;

            //... initialize the element.
            TLocation l_location = null;
            TElementFlags l_elementFlags = null;
            string l_name = null;
            float l_angle = 0;
            bool l_isManuallyCreated = false;
            int l_keyColumn = -1;
            int l_repeatRange = 0;
            bool l_isCreatedByBorder = false;
            TTableReconstructionHints l_BuildReconstructionHints = null;
            List<TLocation> l_rows = new List<TLocation>();
            List<TLocation> l_cols = new List<TLocation>();
            TAnchor l_upperAnchor = null;
            TAnchor l_lowerAnchor = null;
            TElementWrapper l_prevSibling = null;
            TElementWrapper l_nextSibling = null;
            IDocumentElement l_prevSib = null;
            IDocumentElement l_nextSib = null;
            IDocumentElement l_parent = null;
            string l_prevSimilarName = null;
            string l_nextSimilarName = null;

            int pos = Start + HeaderSize;
            int dataSize;
            bool endOfDocument = false;
            // Each element is a 4-byte tag, a 4-byte length and the payload; a zero tag ends the
            // section early.
            while (pos < startData)
            {
                dataSize = 0;
                int outer = BitConverter.ToInt32(Buffer, pos);

                switch (outer)
                {
                    case 0:
                        endOfDocument = true;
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

                    case TagAngle:
                        if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                            l_angle = BitConverter.ToSingle(Buffer, pos + 2 * sizeof(int));
                        break;

                    case TagIsManuallyCreated:
                        if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                            l_isManuallyCreated = BitConverter.ToBoolean(Buffer, pos + 2 * sizeof(int));
                        break;

                    case TagKeyColumn:
                        if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                            l_keyColumn = BitConverter.ToInt32(Buffer, pos + 2 * sizeof(int));
                        break;

                    case TagRepeatRange:
                        if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                            l_repeatRange = BitConverter.ToInt32(Buffer, pos + 2 * sizeof(int));
                        break;

                    case TagIsCreatedByBorder:
                        if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                            l_isCreatedByBorder = BitConverter.ToBoolean(Buffer, pos + 2 * sizeof(int));
                        break;

                    case TagReconstructionHints:
                        if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                            l_BuildReconstructionHints = TTableReconstructionHints.FromArray(Buffer, BinRes, pos + 2 * sizeof(int), dataSize);
                        break;

                    case TagPrevSiblingWrapper:
                        if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                            l_prevSibling = TElementWrapper.FromArray(Buffer, BinRes, pos + 2 * sizeof(int), dataSize);
                        break;

                    case TagNextSiblingWrapper:
                        if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                            l_nextSibling = TElementWrapper.FromArray(Buffer, BinRes, pos + 2 * sizeof(int), dataSize);
                        break;

                    // Unknown tags are skipped using their stored length.
                    default:
                        dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int));
                        break;
                }

                if (endOfDocument)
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

                    case TagRow:
                        if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                        {
                            TLocation l_row = TLocation.FromArray(Buffer, BinRes, dataPos + 2 * sizeof(int), dataSizeInner);
                            if (l_row != null)
                                l_rows.Add(l_row);
                        }
                        break;

                    case TagCol:
                        if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                        {
                            TLocation l_col = TLocation.FromArray(Buffer, BinRes, dataPos + 2 * sizeof(int), dataSizeInner);
                            if (l_col != null)
                                l_cols.Add(l_col);
                        }
                        break;

                    // The anchors and the parent may not be restored yet; a pending link naming
                    // this table and the tag is then registered so BinRes can connect it later.
                    case TagUpperAnchor:
                        if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                        {
                            string str = Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner);
                            l_upperAnchor = BinRes.GetReferenceOrEnroll(str, l_name, innerItem) as TAnchor;
                        }
                        break;

                    case TagLowerAnchor:
                        if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                        {
                            string str = Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner);
                            l_lowerAnchor = BinRes.GetReferenceOrEnroll(str, l_name, innerItem) as TAnchor;
                        }
                        break;

                    // Sibling names: ToArray writes the sibling wrappers instead; these tags are
                    // read for data that stored names.
                    case TagPrevSiblingName:
                        if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                        {
                            string str = Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner);
                            if (str == "TSentinel")
                                l_prevSib = new TSentinel();
                            else
                                l_prevSib = BinRes.GetReferenceOrEnroll(str, l_name, innerItem) as IDocumentElement;
                        }
                        break;

                    case TagNextSiblingName:
                        if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                        {
                            string str = Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner);
                            if (str == "TSentinel")
                                l_nextSib = new TSentinel();
                            else
                                l_nextSib = BinRes.GetReferenceOrEnroll(str, l_name, innerItem) as IDocumentElement;
                        }
                        break;

                    case TagParentElement:
                        if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                        {
                            string l_parentName = Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner);
                            l_parent = BinRes.GetReferenceOrEnroll(l_parentName, l_name, innerItem) as IDocumentElement;
                        }
                        break;

                    // Similar tables are linked by name through a wrapper, so the link is kept
                    // whether or not the other table is restored yet.
                    case TagPrevSimilar:
                        if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                            l_prevSimilarName = Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner);
                        break;

                    case TagNextSimilar:
                        if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                            l_nextSimilarName = Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner);
                        break;

                    default:
                        dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int));
                        break;
                }
                if (exitLoop)
                    break;  // no more data to read.

                dataPos += dataSizeInner + 2 * sizeof(int);
            }

            // Location, flags and name are required; everything else keeps its default when
            // absent.
            if (l_location == null || l_elementFlags == null || l_name == null)
                return null;

            TDocument l_TDocument;
            lock (BinRes.Mode.CommonLockObject)
            {
                l_TDocument = BinRes.GetReference("TDocument") as TDocument;
            }

            TTable t = new TTable(l_location, l_rows, l_cols, l_TDocument);

            t.ElementFlags = l_elementFlags;
            t.ElementFlags.Parent = t;
            // Set while TreeNode is null, so only the field changes.
            t.Name = l_name;
            t.Angle = l_angle;
            t.IsManuallyCreated = l_isManuallyCreated;
            t.KeyColumn = l_keyColumn;
            t.RepeatRange = l_repeatRange;
            t.IsCreatedByBorder = l_isCreatedByBorder;
            // Data without hints keeps the default hints made by the constructor.
            if (l_BuildReconstructionHints != null)
                t.ReconstructionHints = l_BuildReconstructionHints;
            t.UpperAnchor = l_upperAnchor;
            t.LowerAnchor = l_lowerAnchor;
            t.PreviousSibling = l_prevSib;
            t.NextSibling = l_nextSib;
            t.ParentElement = l_parent;

            // A wrapper read from the file takes precedence over the sibling resolved by name.
            if (l_prevSibling != null)
            {
                l_prevSibling.Tree = l_TDocument;
                t.m_previousSibling = l_prevSibling;
            }
            if (l_nextSibling != null)
            {
                l_nextSibling.Tree = l_TDocument;
                t.m_nextSibling = l_nextSibling;
            }

            if (l_prevSimilarName != null)
                t.m_prevSimilar = new TElementWrapper(l_prevSimilarName, typeof(TTable), l_TDocument);
            if (l_nextSimilarName != null)
                t.m_nextSimilar = new TElementWrapper(l_nextSimilarName, typeof(TTable), l_TDocument);

            return t;
        }

        #endregion

        /// <summary>
        /// Repairs the back links of the neighbouring runs whenever the name they hold no longer
        /// matches this one. A TSentinel neighbour is skipped.
        /// </summary>
        void ChangeNameInMultirun(string Name)
        {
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

        /// <summary>
        /// Repairs the similar links of the neighbouring tables whenever the name they hold no
        /// longer matches this one.
        /// </summary>
        void ChangeNameInSimilar(string Name)
        {
            TTable prev = PrevSimilar;
            if (prev != null && prev != this && (prev.m_nextSimilar == null || prev.m_nextSimilar.ElementName != Name))
                prev.NextSimilar = this;

            TTable next = NextSimilar;
            if (next != null && next != this && (next.m_prevSimilar == null || next.m_prevSimilar.ElementName != Name))
                next.PrevSimilar = this;
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Repeated calls do nothing; after disposal every reference is null and the table
            // must not be used.
            if (!m_IsDisposing)
            {
                m_IsDisposing = true;

                m_parentElement = null;

                m_location = null;
                m_parent = null;
                m_elementFlags = null;
                m_rows = null;
                m_cols = null;
                m_upperAnchor = null;
                m_lowerAnchor = null;
                m_previousSibling = null;
                m_nextSibling = null;
                m_prevSimilar = null;
                m_nextSimilar = null;
                m_TreeNode = null;
                m_BuildReconstructionHints = null;
                m_ReconstructionHints = null;
            }
        }

        #endregion
    }
}
