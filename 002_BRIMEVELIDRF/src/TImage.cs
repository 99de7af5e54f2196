using System;
using System.Text;
using BRIMEVEL.COMMON.BinaryFormat;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// An image placed on the document: the PNG picture and the rectangle it covers. An image can
    /// repeat over runs (multirun), linked to its copies through previous/next siblings.
    /// </summary>
    [Serializable]
    public class TImage : IDocumentElement, ISaveable, IDisposable, IReconstructableType, INativeElement, IAnchorableType, IMultirunElement
    {
        #region Binary Tags

        private const int HeaderSize = 20;
        private const int TagScope = 0x11000000;
        private const int TagElementLocation = 0x06000000;
        private const int TagElementFlags = 0x05000000;
        private const int TagElementName = 0x11010000;
        private const int TagAngleInt = 0x11020000;
        private const int TagAngle = 0x11020100;
        private const int TagIsManuallyCreated = 0x11040000;
        private const int TagReconstructionHints = 0x0B000000;
        private const int TagPrevSiblingWrapper = 0x11E000FE;
        private const int TagNextSiblingWrapper = 0x11E000FF;
        private const int TagPicture = 0x11A00000;
        private const int TagUpperAnchor = 0x11D00000;
        private const int TagLowerAnchor = 0x11D10000;
        private const int TagPrevSiblingName = 0x11E00000;
        private const int TagNextSiblingName = 0x11E10000;
        private const int TagParentElement = 0x11F00000;

        #endregion

        #region Fields

        private IDocumentElement m_parentElement;

        private TLocation m_location;                         // location data, page and coordinates.
        private TDocument m_parent;                           // the TDocument that owns this image.
        private TElementFlags m_elementFlags;                 // user and/or system defined state flags.
        private PNGMemoryStream m_picture;                    // the image itself, PNG encoded.
        private string m_name;                                // unique name assigned by the document (TImage_3 for example).
        private float m_angle;                                // angle of inclination of the image (skew).
        private TAnchor m_upperAnchor;                        // point that binds the image's beginning.
        private TAnchor m_lowerAnchor;                        // point that binds the image's end.
        private TElementWrapper m_previousSibling;            // the previous copy of this image (multirun).
        private TElementWrapper m_nextSibling;                // the next copy of this image (multirun).
        private T2DNode m_TreeNode;                           // the node holding this image in the page tree.
        private bool m_isManuallyCreated;
        private TGenericReconstructionHints m_ReconstructionHints;

        private bool m_IsDisposing = false;

        #endregion

        #region Properties

        /// <summary>
        /// Element Level
        /// </summary>
        public int ElementLevel
        {
            get { return -1; }
        }

        /// <summary>
        /// The string prefix used when auto-generating a unique name for an image.
        /// </summary>
        public static String IndexingNamePrefix
        {
            get { return "TImage" + "_"; }
        }

        /// <summary>
        /// The picture of the element, PNG encoded.
        /// </summary>
        public PNGMemoryStream Picture
        {
            get { return m_picture; }
        }

        public bool IsManuallyCreated
        {
            get { return m_isManuallyCreated; }
            set { m_isManuallyCreated = value; }
        }

        public IReconstructionHints ReconstructionHints
        {
            get { return m_ReconstructionHints; }
            set { m_ReconstructionHints = value as TGenericReconstructionHints; }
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
        /// The element's unique name; while the image is in a tree, a rename is also made in the
        /// document and in the sibling links.
        /// </summary>
        public String Name
        {
            get { return m_name; }
            set
            {
                if (TreeNode != null)
                    Parent.ChangeName(m_name, value);

                m_name = value;

                if (TreeNode != null)
                    ChangeNameInMultirun(value);
            }
        }

        /// <summary>
        /// The previous copy of this image (on the tree this is the left sibling).
        /// </summary>
        public IDocumentElement PreviousSibling
        {
            get { return m_previousSibling == null ? null : m_previousSibling.GetElement(); }
            set { m_previousSibling = value == null ? null : new TElementWrapper(value, m_parent); }
        }

        /// <summary>
        /// The next copy of this image (on the tree this is the right sibling).
        /// </summary>
        public IDocumentElement NextSibling
        {
            get { return m_nextSibling == null ? null : m_nextSibling.GetElement(); }
            set { m_nextSibling = value == null ? null : new TElementWrapper(value, m_parent); }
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
        /// Used to store a pointer to the tree node holding this image.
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

        /// <summary>
        /// Travels back to the first sibling and returns it; the image itself when it has no
        /// previous sibling.
        /// </summary>
        public IMultirunElement MRBaseElement()
        {
            if (PrevSiblingEW == null)
                return this;

            return m_parent.GetImage(TElementWrapper.FirstSiblingName(this));
        }

        internal void SetParent(TDocument doc)
        {
            m_parent = doc;
        }

        public override string ToString()
        {
            return m_name;
        }

        void ChangeNameInMultirun(string Name)
        {
            // The neighbours' links are corrected only where they do not already carry the new
            // name; sentinel neighbours are left alone.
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

        #endregion

        #region Constructors

        /// <summary>
        /// Completes the internal fields of the element and generates a name for it.
        /// </summary>
        /// <param name="Picture">The image, PNG encoded.</param>
        /// <param name="Location">Coordinates.</param>
        /// <param name="Parent">The owning document; must not be null, the name comes from it.</param>
        public TImage(PNGMemoryStream Picture, TLocation Location, TDocument Parent)
        {
            m_elementFlags = new TElementFlags(this);
            m_parent = Parent;
            m_picture = Picture;
            m_name = Parent.GetNewName(this);
            m_location = Location;
            m_previousSibling = null;
            m_nextSibling = null;
            m_isManuallyCreated = false;
        }

        #endregion

        #region Persistence

        /// <summary>
        /// Returns an array of bytes that represent the element.
        /// </summary>
        public byte[] ToArray()
        {
            ElementWriter writer = new ElementWriter();

            byte[] l_locationBuffer = m_location.ToArray();
            byte[] l_elementFlagsBuffer = m_elementFlags.ToArray();
            byte[] l_nameBuffer = Encoding.Unicode.GetBytes(m_name);
            byte[] l_angle = BitConverter.GetBytes(m_angle);
            byte[] l_isManuallyCreated = BitConverter.GetBytes(m_isManuallyCreated);
            byte[] l_reconstructionHints = m_ReconstructionHints == null ? new byte[0] : m_ReconstructionHints.ToArray();
            byte[] l_prevSibling = m_previousSibling == null ? new byte[0] : m_previousSibling.ToArray();
            byte[] l_nextSibling = m_nextSibling == null ? new byte[0] : m_nextSibling.ToArray();

            byte[] l_picture = m_picture == null ? new byte[0] : m_picture.ToArray();
            byte[] l_upperAnchorName = m_upperAnchor == null ? new byte[0] : Encoding.Unicode.GetBytes(m_upperAnchor.Name);
            byte[] l_lowerAnchorName = m_lowerAnchor == null ? new byte[0] : Encoding.Unicode.GetBytes(m_lowerAnchor.Name);
            byte[] l_parent = m_parentElement == null ? new byte[0] : Encoding.Unicode.GetBytes(m_parentElement.Name);

            int l_headerSize = writer.GetExpectedBufferLength(new byte[][] { l_locationBuffer, l_elementFlagsBuffer, l_nameBuffer,
                l_angle, l_isManuallyCreated, l_reconstructionHints, l_prevSibling, l_nextSibling });
            int l_dataBodySize = writer.GetExpectedBufferLength(new byte[][] { l_picture, l_upperAnchorName, l_lowerAnchorName, l_parent });

            byte[] buffer = writer.AllocateMemory(l_headerSize, l_dataBodySize);

            // HEADER: the start and end page go into the two reserved values.
            writer.SetRunningOffset(0);
            writer.WriteHeader(buffer, TagScope, l_headerSize, l_dataBodySize, m_location.StartPage, m_location.EndPage);

            // DATA HEADER
            writer.SetRunningOffset(HeaderSize);
            writer.WriteDataElement(l_locationBuffer, buffer, TagElementLocation);
            writer.WriteDataElement(l_elementFlagsBuffer, buffer, TagElementFlags);
            writer.WriteDataElement(l_nameBuffer, buffer, TagElementName);
            writer.WriteDataElement(l_angle, buffer, TagAngle);
            writer.WriteDataElement(l_isManuallyCreated, buffer, TagIsManuallyCreated);
            writer.WriteDataElement(l_reconstructionHints, buffer, TagReconstructionHints);
            writer.WriteDataElement(l_prevSibling, buffer, TagPrevSiblingWrapper);
            writer.WriteDataElement(l_nextSibling, buffer, TagNextSiblingWrapper);

            // DATA BODY: the picture, then the links to other elements, by name.
            writer.SetRunningOffset(HeaderSize + l_headerSize);
            writer.WriteDataElement(l_picture, buffer, TagPicture);
            writer.WriteDataElement(l_upperAnchorName, buffer, TagUpperAnchor);
            writer.WriteDataElement(l_lowerAnchorName, buffer, TagLowerAnchor);
            writer.WriteDataElement(l_parent, buffer, TagParentElement);

            return buffer;
        }

        /// <summary>
        /// Restores an image from its byte representation.
        /// </summary>
        internal static TImage FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
        {
            return FromArray(Buffer, BinRes, 0, Buffer.Length);
        }

        /// <summary>
        /// Restores an image from its byte representation. Returns null unless the document entry
        /// is initialized and location, flags, name, angle and picture were all read. Links to
        /// elements not restored yet are enrolled with BinRes under the image's name.
        /// </summary>
        internal static TImage FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            if (Buffer == null || Count < HeaderSize ||
                BitConverter.ToInt32(Buffer, Start) != TagScope ||
                !BinRes.ContainsInitializedEntry("TDocument", BinRes.Mode))
                return null;

            int headerSize = BitConverter.ToInt32(Buffer, Start + sizeof(int));
            int dataBodySize = BitConverter.ToInt32(Buffer, Start + 2 * sizeof(int));

            int startData = headerSize + Start + HeaderSize;
            int endData = dataBodySize + startData;

            if (headerSize + dataBodySize <= 0)
                return null;

            TLocation l_location = null;
            TElementFlags l_elementFlags = null;
            string l_name = null;
            float? l_angle = null;
            bool? l_isManuallyCreated = null;
            TGenericReconstructionHints l_reconstructionHints = null;
            byte[] l_picture = null;
            TAnchor l_upperAnchor = null;
            TAnchor l_lowerAnchor = null;
            TElementWrapper l_prevSibling = null;
            TElementWrapper l_nextSibling = null;
            IDocumentElement l_prevSib = null;
            IDocumentElement l_nextSib = null;
            IDocumentElement l_parent = null;

            // READ ELEMENT HEADER
            int pos = Start + HeaderSize;
            while (pos < startData)
            {
                int dataSize = 0;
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

                    // The integer form of the angle is still accepted; ToArray writes the float form.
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
                            l_reconstructionHints = TGenericReconstructionHints.FromArray(Buffer, BinRes, pos + 2 * sizeof(int), dataSize);
                        break;

                    case TagPrevSiblingWrapper:
                        if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                            l_prevSibling = TElementWrapper.FromArray(Buffer, BinRes, pos + 2 * sizeof(int), dataSize);
                        break;

                    case TagNextSiblingWrapper:
                        if ((dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int))) != 0)
                            l_nextSibling = TElementWrapper.FromArray(Buffer, BinRes, pos + 2 * sizeof(int), dataSize);
                        break;

                    // Unknown tags are skipped by their stored length.
                    default:
                        dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int));
                        break;
                }

                if (exitLoop)
                    break;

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
                        exitLoop = true;
                        break;

                    case TagPicture:
                        if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                        {
                            l_picture = new byte[dataSizeInner];
                            System.Buffer.BlockCopy(Buffer, dataPos + 2 * sizeof(int), l_picture, 0, dataSizeInner);
                        }
                        break;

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

                    // Sibling names are not written by ToArray (it writes the wrappers) but are
                    // still read; the sentinel name yields a new TSentinel.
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
                            string str = Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner);
                            l_parent = BinRes.GetReferenceOrEnroll(str, l_name, innerItem) as IDocumentElement;
                        }
                        break;

                    default:
                        dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int));
                        break;
                }

                if (exitLoop)
                    break;

                dataPos += dataSizeInner + 2 * sizeof(int);
            }

            if (l_location == null || l_elementFlags == null || l_name == null || l_angle == null || l_picture == null)
                return null;

            TDocument l_TDocument;
            lock (BinRes.Mode.CommonLockObject)
            {
                l_TDocument = BinRes.GetReference("TDocument") as TDocument;
            }

            TImage img = new TImage(new PNGMemoryStream(l_picture), l_location, l_TDocument);
            img.ElementFlags = l_elementFlags;
            img.ElementFlags.Parent = img;
            // TreeNode is still null, so the saved name replaces the generated one without
            // touching the document.
            img.Name = l_name;
            img.Angle = l_angle.Value;
            img.IsManuallyCreated = l_isManuallyCreated ?? false;
            img.ReconstructionHints = l_reconstructionHints;
            img.UpperAnchor = l_upperAnchor;
            img.LowerAnchor = l_lowerAnchor;
            img.PreviousSibling = l_prevSib;
            img.NextSibling = l_nextSib;
            img.ParentElement = l_parent;

            // Wrappers read from the file take precedence over siblings resolved by name.
            if (l_prevSibling != null)
            {
                l_prevSibling.Tree = l_TDocument;
                img.m_previousSibling = l_prevSibling;
            }
            if (l_nextSibling != null)
            {
                l_nextSibling.Tree = l_TDocument;
                img.m_nextSibling = l_nextSibling;
            }

            return img;
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            if (!m_IsDisposing)
            {
                m_IsDisposing = true;

                m_parentElement = null;
                m_location = null;
                m_parent = null;
                m_elementFlags = null;
                if (m_picture != null)
                {
                    m_picture.Dispose();
                    m_picture = null;
                }
                m_upperAnchor = null;
                m_lowerAnchor = null;
                m_previousSibling = null;
                m_nextSibling = null;
                m_TreeNode = null;
                m_ReconstructionHints = null;
            }
        }

        #endregion
    }
}
