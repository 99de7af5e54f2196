using System;
using System.Text;
using BRIMEVEL.COMMON.BinaryFormat;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// A rectangular text area of a page, placed between an upper and a lower anchor so it can be
    /// found again (reconstructed) on other documents of the same form.
    /// </summary>
    [Serializable]
    public class TTextBox : IDocumentElement, ISaveable, IDisposable, IReconstructableType, INativeElement, IMultirunElement
    {
        #region Binary Tags

        private const int HeaderSize = 20;
        private const int TagScope = 0x18000000;
        private const int TagElementLocation = 0x06000000;
        private const int TagElementFlags = 0x05000000;
        private const int TagElementName = 0x18010000;
        private const int TagAngleInt = 0x18020000;
        private const int TagAngle = 0x18020100;
        private const int TagIsManuallyCreated = 0x18040000;
        private const int TagReconstructionHints = 0x09000000;
        private const int TagPrevSiblingWrapper = 0x18E000FE;
        private const int TagNextSiblingWrapper = 0x18E000FF;
        private const int TagUpperAnchor = 0x18D00000;
        private const int TagLowerAnchor = 0x18D10000;
        private const int TagPrevSiblingName = 0x18E00000;
        private const int TagNextSiblingName = 0x18E10000;
        private const int TagParentElement = 0x18F00000;

        #endregion

        #region Fileds

        private IDocumentElement m_parentElement;

        private TLocation m_location;                         // collects all location data, page and coordinates.
        private TDocument m_parent;                           // pointer to the TDocument that owns this text box.
        private TElementFlags m_elementFlags;                 // flags reflect element state - user defined and/or system defined.
        private string m_name;                                // unique name assigned by the system (TTextBox_1 for example).
        private float m_angle;                                // angle of inclination of the text box (skew).
        private TAnchor m_upperAnchor;                        // anchor that binds this text box's beginning point.
        private TAnchor m_lowerAnchor;                        // anchor that binds this text box's end point.
        private TElementWrapper m_previousSibling;            // the next/previous TTextBox at the same hierarchic level.
        private TElementWrapper m_nextSibling;                // the next/previous TTextBox at the same hierarchic level.
        private T2DNode m_TreeNode;                           // the tree node holding this text box.

        private bool m_isManuallyCreated;
        private TGenericReconstructionHints m_BuildReconstructionHints; // the hints as built, the ones saved.
        private TGenericReconstructionHints m_ReconstructionHints;      // the hints in use.

        private bool m_IsDisposing = false;

        #endregion

        #region Properties

        /// <summary>
        /// Element Level: a text box is not part of the word/paragraph hierarchy.
        /// </summary>
        public int ElementLevel
        {
            get { return -1; }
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
                m_ReconstructionHints = value as TGenericReconstructionHints;
                // A separate clone of the assigned hints is kept as the build-time copy, which is
                // the one saved.
                m_BuildReconstructionHints = m_ReconstructionHints == null ?
                     null : (TGenericReconstructionHints)m_ReconstructionHints.Clone();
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
        /// The string prefix used when auto-generating a unique name for a text box.
        /// </summary>
        public static String IndexingNamePrefix
        {
            get { return "TTextBox" + "_"; }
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
                // The document rename and sibling update run only when the text box is attached to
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
        /// Used to access the wrapper of previous sibling.
        /// </summary>
        public TElementWrapper PrevSiblingEW
        {
            get { return m_previousSibling; }
            set { m_previousSibling = value; }
        }

        /// <summary>
        /// Used to access the wrapper of next sibling.
        /// </summary>
        public TElementWrapper NextSiblingEW
        {
            get { return m_nextSibling; }
            set { m_nextSibling = value; }
        }

        /// <summary>
        /// Travels back to the first sibling and returns it (this text box when it has none).
        /// </summary>
        public IMultirunElement MRBaseElement()
        {
            // The first element of the chain is fetched by name from the document.
            if (PrevSiblingEW == null)
                return this;

            return m_parent.GetTextBox(TElementWrapper.FirstSiblingName(this));
        }

        /// <summary>
        /// The tree node holding this text box.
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
            get { return new InternalNode(m_location.Top, m_location.StartPage, m_parent); }
        }

        /// <summary>
        /// For TestingOnly.
        /// </summary>
        public InternalNode OldNodeEnd
        {
            get { return new InternalNode(m_location.Bottom, m_location.EndPage, m_parent); }
        }

        #endregion

        #region Methods

        internal void SetParent(TDocument doc)
        {
            m_parent = doc;
        }

        public override string ToString()
        {
            return m_name;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Completes the internal fields of the element and generates a name for it. The creation
        /// boundaries of the hints record the location given here.
        /// </summary>
        /// <param name="Location"></param>
        /// <param name="Parent">The owning document; must not be null.</param>
        public TTextBox(TLocation Location, TDocument Parent)
        {
            m_elementFlags = new TElementFlags(this);
            m_parent = Parent;
            m_name = Parent.GetNewName(this);
            m_location = Location;

            m_previousSibling = null;
            m_nextSibling = null;
            m_isManuallyCreated = false;

            TGenericReconstructionHints l_hints = new TGenericReconstructionHints();
            l_hints.CreationBoundaries = new TCreationBoundaries(Location.Left, Location.Top, Location.Right, Location.Bottom);
            ReconstructionHints = l_hints;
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

            byte[] l_locationBuffer = m_location.ToArray();
            byte[] l_elementFlagsBuffer = m_elementFlags.ToArray();
            byte[] l_nameBuffer = Encoding.Unicode.GetBytes(m_name);
            byte[] l_angle = BitConverter.GetBytes(m_angle);
            byte[] l_isManuallyCreated = BitConverter.GetBytes(m_isManuallyCreated);
            byte[] l_BuildReconstructionHints = m_BuildReconstructionHints == null ? new byte[0] : m_BuildReconstructionHints.ToArray();

            byte[] l_upperAnchorName = m_upperAnchor == null ? new byte[0] : Encoding.Unicode.GetBytes(m_upperAnchor.Name);
            byte[] l_lowerAnchorName = m_lowerAnchor == null ? new byte[0] : Encoding.Unicode.GetBytes(m_lowerAnchor.Name);

            byte[] l_prevSibling = m_previousSibling == null ? new byte[0] : m_previousSibling.ToArray();
            byte[] l_nextSibling = m_nextSibling == null ? new byte[0] : m_nextSibling.ToArray();

            byte[] l_parent = m_parentElement == null ? new byte[0] : Encoding.Unicode.GetBytes(m_parentElement.Name);

            int l_headerSize = writer.GetExpectedBufferLength(new byte[][] { l_locationBuffer, l_elementFlagsBuffer, l_nameBuffer, l_angle,
                l_isManuallyCreated, l_BuildReconstructionHints, l_prevSibling, l_nextSibling });
            int l_dataBodySize = writer.GetExpectedBufferLength(new byte[][] { l_upperAnchorName, l_lowerAnchorName, l_parent });

            byte[] buffer = writer.AllocateMemory(l_headerSize, l_dataBodySize);

            // HEADER START
            writer.SetRunningOffset(0);
            writer.WriteHeader(buffer, TagScope, l_headerSize, l_dataBodySize, Location.StartPage, Location.EndPage);
            // HEADER END

            // DATA HEADER START
            writer.SetRunningOffset(HeaderSize);

            writer.WriteDataElement(l_locationBuffer, buffer, TagElementLocation);
            writer.WriteDataElement(l_elementFlagsBuffer, buffer, TagElementFlags);
            writer.WriteDataElement(l_nameBuffer, buffer, TagElementName);
            writer.WriteDataElement(l_angle, buffer, TagAngle);
            writer.WriteDataElement(l_isManuallyCreated, buffer, TagIsManuallyCreated);
            writer.WriteDataElement(l_BuildReconstructionHints, buffer, TagReconstructionHints);
            writer.WriteDataElement(l_prevSibling, buffer, TagPrevSiblingWrapper);
            writer.WriteDataElement(l_nextSibling, buffer, TagNextSiblingWrapper);
            // DATA HEADER END

            // DATA BODY START
            writer.SetRunningOffset(HeaderSize + l_headerSize);

            writer.WriteDataElement(l_upperAnchorName, buffer, TagUpperAnchor);
            writer.WriteDataElement(l_lowerAnchorName, buffer, TagLowerAnchor);
            writer.WriteDataElement(l_parent, buffer, TagParentElement);
            // DATA BODY END

            return buffer;
        }

        /// <summary>
        /// Restores a text box from its byte representation.
        /// </summary>
        internal static TTextBox FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
        {
            return FromArray(Buffer, BinRes, 0, Buffer.Length);
        }

        /// <summary>
        /// Restores a text box from its byte representation. Anchors, parent and siblings that are
        /// not restored yet are enrolled with BinRes and linked once the page is read.
        /// </summary>
        internal static TTextBox FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            if (Buffer == null || Count < HeaderSize ||
                BitConverter.ToInt32(Buffer, Start) != TagScope ||
                !BinRes.ContainsInitializedEntry("TDocument", BinRes.Mode))
                return null;

            int headerSize = BitConverter.ToInt32(Buffer, Start + sizeof(int));
            int dataBodySize = BitConverter.ToInt32(Buffer, Start + 2 * sizeof(int));

            int startData = headerSize + Start + HeaderSize;
            int endData = dataBodySize + startData;

            if (headerSize + dataBodySize > 0)
            {
                TLocation l_location = null;
                TElementFlags l_elementFlags = null;
                string l_name = null;
                float l_angle = 0;
                bool l_isManuallyCreated = false;
                TGenericReconstructionHints l_BuildReconstructionHints = null;
                TAnchor l_upperAnchor = null;
                TAnchor l_lowerAnchor = null;
                TElementWrapper l_prevSibling = null;
                TElementWrapper l_nextSibling = null;
                IDocumentElement l_prevSib = null;
                IDocumentElement l_nextSib = null;
                IDocumentElement l_parent = null;

                int pos = Start + HeaderSize;
                int dataSize;
                while (pos < startData)
                {
                    dataSize = 0;
                    int outer = BitConverter.ToInt32(Buffer, pos);
                    bool exitLoop = false;

                    switch (outer)
                    {
                        case 0:
                            exitLoop = true;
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

                        case TagAngleInt:
                            if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                                l_angle = (float)BitConverter.ToInt32(Buffer, pos + 2 * sizeof(int));
                            break;

                        case TagAngle:
                            if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                                l_angle = BitConverter.ToSingle(Buffer, pos + 2 * sizeof(int));
                            break;

                        case TagIsManuallyCreated:
                            if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                                l_isManuallyCreated = BitConverter.ToBoolean(Buffer, pos + 2 * sizeof(int));
                            break;

                        case TagReconstructionHints:
                            if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                                l_BuildReconstructionHints = TGenericReconstructionHints.FromArray(Buffer, BinRes, pos + 2 * sizeof(int), dataSize);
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

                    if (exitLoop)
                        break;

                    pos += dataSize + 2 * sizeof(int);
                }

                // READ ELEMENT DATA (links, resolved by name)
                int dataPos = startData;
                while (dataPos < endData)
                {
                    int dataSizeInner = 0;
                    int innerItem = BitConverter.ToInt32(Buffer, dataPos);
                    bool exitLoop = false;
                    IDocumentElement l_linked = null;

                    switch (innerItem)
                    {
                        case 0:
                            exitLoop = true;
                            break;

                        case TagUpperAnchor:
                        case TagLowerAnchor:
                        case TagParentElement:
                        case TagPrevSiblingName:
                        case TagNextSiblingName:
                            if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                            {
                                string str = Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner);
                                // A sibling named "TSentinel" is a new sentinel; any other linked
                                // element not restored yet is enrolled under this text box's name.
                                if (str == "TSentinel" && (innerItem == TagPrevSiblingName || innerItem == TagNextSiblingName))
                                    l_linked = new TSentinel();
                                else
                                    l_linked = BinRes.GetReferenceOrEnroll(str, l_name, innerItem) as IDocumentElement;
                            }
                            break;

                        default:
                            dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int));
                            break;
                    }
                    if (exitLoop)
                        break;

                    if (l_linked != null)
                        switch (innerItem)
                        {
                            case TagUpperAnchor: l_upperAnchor = l_linked as TAnchor; break;
                            case TagLowerAnchor: l_lowerAnchor = l_linked as TAnchor; break;
                            case TagParentElement: l_parent = l_linked; break;
                            case TagPrevSiblingName: l_prevSib = l_linked; break;
                            case TagNextSiblingName: l_nextSib = l_linked; break;
                        }

                    dataPos += dataSizeInner + 2 * sizeof(int);
                }

                // Location, flags and name are required; everything else is optional.
                if (l_location != null && l_elementFlags != null && l_name != null)
                {
                    TDocument l_TDocument;
                    lock (BinRes.Mode.CommonLockObject)
                    {
                        l_TDocument = BinRes.GetReference("TDocument") as TDocument;
                    }

                    TTextBox t = new TTextBox(l_location, l_TDocument);
                    t.ElementFlags = l_elementFlags;
                    t.ElementFlags.Parent = t;
                    // Set while TreeNode is null, so only the field changes.
                    t.Name = l_name;
                    t.Angle = l_angle;
                    t.IsManuallyCreated = l_isManuallyCreated;
                    // The saved hints replace the ones built from the location; the property also
                    // keeps a separate clone as the build-time copy.
                    t.ReconstructionHints = l_BuildReconstructionHints;
                    t.UpperAnchor = l_upperAnchor;
                    t.LowerAnchor = l_lowerAnchor;
                    t.PreviousSibling = l_prevSib;
                    t.NextSibling = l_nextSib;
                    t.ParentElement = l_parent;

                    // A wrapper read from the file takes precedence over the sibling resolved by
                    // name, and gets the restored document so it can look the element up later.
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

                    return t;
                }
            }
            return null;
        }

        #endregion

        void ChangeNameInMultirun(string Name)
        {
            // Sibling links are corrected only where the neighbour does not already point to this
            // text box under the new name; sentinel neighbours are left alone.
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
            // Repeated calls do nothing; after disposal every reference is null.
            if (!m_IsDisposing)
            {
                m_IsDisposing = true;

                m_parentElement = null;
                m_location = null;
                m_parent = null;
                m_elementFlags = null;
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
}
