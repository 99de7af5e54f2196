using System;
using System.Collections.Generic;
using System.Text;
using BRIMEVEL.COMMON.BinaryFormat;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// A region of a page that binds a group of anchorable elements (paragraphs, images, keywords,
    /// tables) together. Reconstructable elements (tables, graphs, text boxes, keywords) refer to
    /// anchors as their upper and lower anchor; those elements are the anchor's attached elements.
    /// </summary>
    [Serializable]
    public class TAnchor : IDocumentElement, ISaveable, IDisposable, IMultirunElement
    {
        #region Binary Tags

        private const int HeaderSize = 20;
        private const int TagScope = 0x16000000;
        private const int TagElementLocation = 0x06000000;
        private const int TagElementFlags = 0x05000000;
        private const int TagElementName = 0x16010000;
        private const int TagAngleInt = 0x16040000;
        private const int TagAngle = 0x16040100;
        private const int TagPrevSiblingWrapper = 0x16E000FE;
        private const int TagNextSiblingWrapper = 0x16E000FF;
        private const int TagElements = 0x16020000;
        private const int TagAttachedElements = 0x16030000;
        private const int TagPrevSiblingName = 0x16E00000;
        private const int TagNextSiblingName = 0x16E10000;
        private const int TagParentElement = 0x16F00000;

        #endregion

        #region Fileds

        private IDocumentElement m_parentElement;

        private TLocation m_location;                         // the region covered by the bound elements.
        private TDocument m_parent;                           // pointer to the TDocument that owns this anchor.
        private TElementFlags m_elementFlags;                 // flags reflect element state - user defined and/or system defined.
        private List<IAnchorableType> m_elements;             // the elements bound by this anchor.
        private List<string> m_elementsNames;                 // names of the bound elements, kept while the list is dropped.
        private List<IReconstructableType> m_attachedElements; // the elements whose upper/lower anchor this is.
        private string m_name;                                // unique name assigned by the system (TAnchor_1 for example).
        private float m_angle;                                // angle of inclination of the anchor (skew).
        private TElementWrapper m_previousSibling;            // the next/previous TAnchor at the same hierarchic level.
        private TElementWrapper m_nextSibling;                // the next/previous TAnchor at the same hierarchic level.
        private T2DNode m_TreeNode;                           // the tree node holding this anchor.

        private bool m_IsDisposing = false;

        #endregion

        #region Properties

        /// <summary>
        /// Element Level: an anchor binds paragraphs, keywords and tables, so only an element of
        /// level 5 or above can be its parent.
        /// </summary>
        public int ElementLevel
        {
            get { return 4; }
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
        /// The string prefix used when auto-generating a unique name for an anchor.
        /// </summary>
        public static String IndexingNamePrefix
        {
            get { return "TAnchor" + "_"; }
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
        /// The elements bound by this anchor.
        /// </summary>
        public List<IAnchorableType> Elements
        {
            get
            {
                // Lazy rebuild: the document drops the list when a page is compressed; the
                // anchorable elements inside the anchor's location are then matched by the names
                // kept at that moment, in their stored order. The result is cached.
                if (m_elements == null && m_elementsNames != null && m_parent != null && m_location != null)
                {
                    List<IAnchorableType> l_elements = new List<IAnchorableType>();
                    // Cached first: the search reads the Elements of anchors wrapped on following
                    // pages, which can be this anchor.
                    m_elements = l_elements;

                    List<IAnchorableType> l_found = m_parent.GetAnchorableElementsInLocationDoNotOpen(m_location);
                    foreach (string l_name in m_elementsNames)
                        foreach (IAnchorableType l_elem in l_found)
                        {
                            IDocumentElement l_de = l_elem as IDocumentElement;
                            if (l_de != null && l_de.Name == l_name && !l_elements.Contains(l_elem))
                            {
                                l_elements.Add(l_elem);
                                break;
                            }
                        }
                }
                return m_elements;
            }
            set
            {
                // Setting null while elements are loaded first snapshots their names, so the next
                // get can rebuild the list.
                if (value == null && m_elements != null)
                    m_elementsNames = GetNames(m_elements);
                m_elements = value;
            }
        }

        /// <summary>
        /// The elements that use this anchor as their upper or lower anchor.
        /// </summary>
        public List<IReconstructableType> AttachedElements
        {
            get { return m_attachedElements; }
            set { m_attachedElements = value; }
        }

        /// <summary>
        /// The element's unique name.
        /// </summary>
        public String Name
        {
            set
            {
                // The document rename and sibling update run only when the anchor is attached to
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
        /// Travels back to the first sibling and returns it (this anchor when it has none).
        /// </summary>
        public IMultirunElement MRBaseElement()
        {
            // The first element of the chain is fetched by name from the document.
            if (PrevSiblingEW == null)
                return this;

            return m_parent.GetAnchor(TElementWrapper.FirstSiblingName(this));
        }

        /// <summary>
        /// The tree node holding this anchor.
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

        private static List<string> GetNames(List<IAnchorableType> Elements)
        {
            List<string> l_names = new List<string>();
            foreach (IAnchorableType l_elem in Elements)
            {
                IDocumentElement l_de = l_elem as IDocumentElement;
                if (l_de != null && l_de.Name != null)
                    l_names.Add(l_de.Name);
            }
            return l_names;
        }

        /// <summary>
        /// The smallest location holding all the elements: from the highest top on the first
        /// start page to the lowest bottom on the last end page.
        /// </summary>
        private static TLocation GetBoundingLocation(List<IAnchorableType> Elements)
        {
            TLocation l_location = null;
            foreach (IAnchorableType l_elem in Elements)
            {
                if (l_elem == null || l_elem.Location == null)
                    continue;
                TLocation l = l_elem.Location;
                if (l_location == null)
                {
                    l_location = l.Clone() as TLocation;
                    continue;
                }
                if (l.StartPage < l_location.StartPage || (l.StartPage == l_location.StartPage && l.Top < l_location.Top))
                {
                    l_location.StartPage = l.StartPage;
                    l_location.Top = l.Top;
                }
                if (l.EndPage > l_location.EndPage || (l.EndPage == l_location.EndPage && l.Bottom > l_location.Bottom))
                {
                    l_location.EndPage = l.EndPage;
                    l_location.Bottom = l.Bottom;
                }
                l_location.Left = Math.Min(l.Left, l_location.Left);
                l_location.Right = Math.Max(l.Right, l_location.Right);
            }
            return l_location;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Binds the elements, takes their bounding box as the anchor's location and generates a
        /// name for the anchor.
        /// </summary>
        /// <param name="Parent">The owning document; must not be null.</param>
        /// <param name="Elements">The elements to bind.</param>
        public TAnchor(TDocument Parent, List<IAnchorableType> Elements)
        {
            m_elementFlags = new TElementFlags(this);
            m_parent = Parent;
            m_elements = Elements ?? new List<IAnchorableType>();
            m_attachedElements = new List<IReconstructableType>();
            m_location = GetBoundingLocation(m_elements);

            m_name = Parent.GetNewName(this);

            m_previousSibling = null;
            m_nextSibling = null;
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
            byte[] l_prevSibling = m_previousSibling == null ? new byte[0] : m_previousSibling.ToArray();
            byte[] l_nextSibling = m_nextSibling == null ? new byte[0] : m_nextSibling.ToArray();
            byte[] l_parent = m_parentElement == null ? new byte[0] : Encoding.Unicode.GetBytes(m_parentElement.Name);

            int l_headerSize = writer.GetExpectedBufferLength(new byte[][] { l_locationBuffer, l_elementFlagsBuffer, l_nameBuffer, l_angle,
                l_prevSibling, l_nextSibling });
            int l_dataBodySize = writer.GetExpectedBufferLength(new byte[][] { l_parent });

            // The bound and attached elements are written by name, one body element each; the
            // names kept for a dropped list are written when the list is not loaded.
            List<byte[]> l_elementsNames = new List<byte[]>();
            foreach (string l_name in (m_elements != null ? GetNames(m_elements) : m_elementsNames ?? new List<string>()))
            {
                byte[] l_item = Encoding.Unicode.GetBytes(l_name);
                if (l_item.Length == 0)
                    continue;
                l_elementsNames.Add(l_item);
                l_dataBodySize += l_item.Length + 2 * sizeof(int);
            }

            List<byte[]> l_attachedNames = new List<byte[]>();
            foreach (IReconstructableType l_elem in m_attachedElements)
            {
                IDocumentElement l_de = l_elem as IDocumentElement;
                if (l_de == null || String.IsNullOrEmpty(l_de.Name))
                    continue;
                byte[] l_item = Encoding.Unicode.GetBytes(l_de.Name);
                l_attachedNames.Add(l_item);
                l_dataBodySize += l_item.Length + 2 * sizeof(int);
            }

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
            writer.WriteDataElement(l_prevSibling, buffer, TagPrevSiblingWrapper);
            writer.WriteDataElement(l_nextSibling, buffer, TagNextSiblingWrapper);
            // DATA HEADER END

            // DATA BODY START
            writer.SetRunningOffset(HeaderSize + l_headerSize);

            foreach (byte[] l_item in l_elementsNames)
                writer.WriteDataElement(l_item, buffer, TagElements);

            foreach (byte[] l_item in l_attachedNames)
                writer.WriteDataElement(l_item, buffer, TagAttachedElements);

            writer.WriteDataElement(l_parent, buffer, TagParentElement);
            // DATA BODY END

            return buffer;
        }

        /// <summary>
        /// Restores an anchor from its byte representation.
        /// </summary>
        internal static TAnchor FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
        {
            return FromArray(Buffer, BinRes, 0, Buffer.Length);
        }

        /// <summary>
        /// Restores an anchor from its byte representation. Bound, attached, parent and sibling
        /// elements that are not restored yet are enrolled with BinRes, which adds them once the
        /// whole page is read; the anchor itself is added to the document after that.
        /// </summary>
        internal static TAnchor FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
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
                List<IAnchorableType> l_elements = new List<IAnchorableType>();
                List<IReconstructableType> l_attachedElements = new List<IReconstructableType>();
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

                    switch (innerItem)
                    {
                        case 0:
                            exitLoop = true;
                            break;

                        case TagElements:
                            if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                            {
                                string str = Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner);
                                IAnchorableType l_elem = BinRes.GetReferenceOrEnroll(str, l_name, innerItem) as IAnchorableType;
                                if (l_elem != null)
                                    l_elements.Add(l_elem);
                            }
                            break;

                        case TagAttachedElements:
                            if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                            {
                                string str = Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner);
                                IReconstructableType l_elem = BinRes.GetReferenceOrEnroll(str, l_name, innerItem) as IReconstructableType;
                                if (l_elem != null)
                                    l_attachedElements.Add(l_elem);
                            }
                            break;

                        // ToArray writes sibling wrappers; sibling names are still read.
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

                        default:
                            dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int));
                            break;
                    }
                    if (exitLoop)
                        break;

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

                    TAnchor a = new TAnchor(l_TDocument, l_elements);
                    // The stored location replaces the bounding box of the elements resolved so
                    // far; the enrolled ones are added to the lists later.
                    a.Location = l_location;
                    a.AttachedElements = l_attachedElements;
                    a.ElementFlags = l_elementFlags;
                    a.ElementFlags.Parent = a;
                    // Set while TreeNode is null, so only the field changes.
                    a.Name = l_name;
                    a.Angle = l_angle;
                    a.PreviousSibling = l_prevSib;
                    a.NextSibling = l_nextSib;
                    a.ParentElement = l_parent;

                    // A wrapper read from the file takes precedence over the sibling resolved by
                    // name, and gets the restored document so it can look the element up later.
                    if (l_prevSibling != null)
                    {
                        l_prevSibling.Tree = l_TDocument;
                        a.m_previousSibling = l_prevSibling;
                    }
                    if (l_nextSibling != null)
                    {
                        l_nextSibling.Tree = l_TDocument;
                        a.m_nextSibling = l_nextSibling;
                    }

                    return a;
                }
            }
            return null;
        }

        #endregion

        void ChangeNameInMultirun(string Name)
        {
            // Sibling links are corrected only where the neighbour does not already point to this
            // anchor under the new name; sentinel neighbours are left alone.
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
                m_elements = null;
                m_elementsNames = null;
                m_attachedElements = null;
                m_previousSibling = null;
                m_nextSibling = null;
                m_TreeNode = null;
            }
        }

        #endregion
    }
}
