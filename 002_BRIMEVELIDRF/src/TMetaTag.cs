using System;
using System.Collections.Generic;
using System.Text;
using BRIMEVEL.COMMON.BinaryFormat;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// A meta tag (metaword): a group of document elements, normally words, whose text
    /// identifies the document for the form-recognition patterns (TFRP).
    /// </summary>
    [Serializable]
    public class TMetaTag : IDocumentElement, ISaveable, IDisposable
    {
        #region Binary Tags

        private const int HeaderSize = 20;
        private const int TagScope = 0x15000000;
        private const int TagElementLocation = 0x06000000;
        private const int TagElementFlags = 0x05000000;
        private const int TagElementName = 0x15010000;
        private const int TagAngleInt = 0x15020000;
        private const int TagAngle = 0x15020100;
        private const int TagElements = 0x15A00000;
        private const int TagParentElement = 0x15F00000;

        #endregion

        #region Fileds

        private IDocumentElement m_parentElement;

        private TLocation m_location;                         // collects all location data, page and coordinates.
        private TDocument m_parent;                           // pointer to the TDocument that owns this meta tag.
        private TElementFlags m_elementFlags;                 // flags reflect element state - user defined and/or system defined.
        private List<IDocumentElement> m_elements;            // the elements (words) that make up the tag.
        private List<string> m_elementsNames;                 // names of the elements, kept while the list is dropped.
        private string m_name;                                // unique name assigned by the system (TMetaTag_1 for example).
        private float m_angle;                                // angle of inclination of the tag (skew).
        private T2DNode m_TreeNode;                           // the tree node holding this meta tag.

        private bool m_IsDisposing = false;

        #endregion

        #region Properties

        /// <summary>
        /// Element Level: a meta tag does not take part in the word/paragraph hierarchy.
        /// </summary>
        public int ElementLevel
        {
            get { return -1; }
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
        /// The string prefix used when auto-generating a unique name for a meta tag.
        /// </summary>
        public static String IndexingNamePrefix
        {
            get { return "TMetaTag" + "_"; }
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
        /// The elements (words) that make up the tag.
        /// </summary>
        public List<IDocumentElement> Elements
        {
            get
            {
                // Lazy rebuild: the document drops the list when a page is compressed; the words
                // and elements inside the tag's location are then matched by the names kept at
                // that moment, in their stored order. The result is cached.
                if (m_elements == null && m_elementsNames != null && m_parent != null && m_location != null)
                {
                    List<IDocumentElement> l_found = new List<IDocumentElement>();
                    foreach (TWord l_word in m_parent.GetWordsInLocationDoNotOpen(m_location))
                        l_found.Add(l_word);
                    l_found.AddRange(m_parent.GetElementsInLocationDoNotOpen(m_location, TDocument.ElementType.DocumentElement));

                    List<IDocumentElement> l_elements = new List<IDocumentElement>();
                    foreach (string l_name in m_elementsNames)
                        foreach (IDocumentElement l_elem in l_found)
                            if (l_elem.Name == l_name && !l_elements.Contains(l_elem))
                            {
                                l_elements.Add(l_elem);
                                break;
                            }

                    m_elements = l_elements;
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
        /// The element's unique name.
        /// </summary>
        public String Name
        {
            set
            {
                // The document rename runs only when the tag is attached to a tree node; otherwise
                // only the field changes.
                if (TreeNode != null)
                    Parent.ChangeName(m_name, value);

                m_name = value;
            }

            get
            {
                return m_name;
            }
        }

        /// <summary>
        /// The tree node holding this meta tag.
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
        /// Returns the text of the tag: its elements' text separated by spaces.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            List<IDocumentElement> l_elements = Elements;
            if (l_elements != null)
                for (int i = 0; i < l_elements.Count; i++)
                {
                    sb.Append(l_elements[i].ToString());
                    if (l_elements.Count - 1 > i)
                        sb.Append(" ");
                }
            return sb.ToString();
        }

        private static List<string> GetNames(List<IDocumentElement> Elements)
        {
            List<string> l_names = new List<string>();
            foreach (IDocumentElement l_elem in Elements)
                if (l_elem != null && l_elem.Name != null)
                    l_names.Add(l_elem.Name);
            return l_names;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Completes the internal fields of the element and generates a name for it.
        /// </summary>
        /// <param name="Location"></param>
        /// <param name="Elements">The elements (words) that make up the tag.</param>
        /// <param name="Parent">The owning document; must not be null.</param>
        public TMetaTag(TLocation Location, List<IDocumentElement> Elements, TDocument Parent)
        {
            m_elementFlags = new TElementFlags(this);
            m_parent = Parent;
            m_location = Location;
            m_elements = Elements ?? new List<IDocumentElement>();

            m_name = Parent.GetNewName(this);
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
            byte[] l_parent = m_parentElement == null ? new byte[0] : Encoding.Unicode.GetBytes(m_parentElement.Name);

            int l_headerSize = writer.GetExpectedBufferLength(new byte[][] { l_locationBuffer, l_elementFlagsBuffer, l_nameBuffer, l_angle });
            int l_dataBodySize = writer.GetExpectedBufferLength(new byte[][] { l_parent });

            // The elements are written by name, one body element each; the names kept for a
            // dropped list are written when the list is not loaded.
            List<byte[]> l_elementsNames = new List<byte[]>();
            foreach (string l_name in (m_elements != null ? GetNames(m_elements) : m_elementsNames ?? new List<string>()))
            {
                byte[] l_item = Encoding.Unicode.GetBytes(l_name);
                if (l_item.Length == 0)
                    continue;
                l_elementsNames.Add(l_item);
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
            // DATA HEADER END

            // DATA BODY START
            writer.SetRunningOffset(HeaderSize + l_headerSize);

            foreach (byte[] l_item in l_elementsNames)
                writer.WriteDataElement(l_item, buffer, TagElements);

            writer.WriteDataElement(l_parent, buffer, TagParentElement);
            // DATA BODY END

            return buffer;
        }

        /// <summary>
        /// Restores a meta tag from its byte representation.
        /// </summary>
        internal static TMetaTag FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
        {
            return FromArray(Buffer, BinRes, 0, Buffer.Length);
        }

        /// <summary>
        /// Restores a meta tag from its byte representation. The elements are taken from BinRes
        /// by name; when one is not restored yet, only the names are kept and the Elements getter
        /// rebuilds the list from the document on first access. A parent not restored yet is
        /// enrolled with BinRes.
        /// </summary>
        internal static TMetaTag FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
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
                List<string> l_elementsNames = new List<string>();
                List<IDocumentElement> l_elements = new List<IDocumentElement>();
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

                        // Unknown tags are skipped using their stored length.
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

                        case TagElements:
                            if ((dataSizeInner = BitConverter.ToInt32(Buffer, dataPos + sizeof(int))) != 0)
                            {
                                string str = Encoding.Unicode.GetString(Buffer, dataPos + 2 * sizeof(int), dataSizeInner);
                                l_elementsNames.Add(str);
                                lock (BinRes.Mode.CommonLockObject)
                                {
                                    if (BinRes.ContainsInitializedEntry(str, BinRes.Mode))
                                    {
                                        IDocumentElement l_elem = BinRes.GetReference(str) as IDocumentElement;
                                        if (l_elem != null)
                                            l_elements.Add(l_elem);
                                    }
                                }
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

                    TMetaTag m = new TMetaTag(l_location, l_elements, l_TDocument);
                    // With any element missing, only the names are kept and the getter rebuilds
                    // the list lazily.
                    if (l_elements.Count != l_elementsNames.Count)
                    {
                        m.m_elements = null;
                        m.m_elementsNames = l_elementsNames;
                    }
                    m.ElementFlags = l_elementFlags;
                    m.ElementFlags.Parent = m;
                    // Set while TreeNode is null, so only the field changes.
                    m.Name = l_name;
                    m.Angle = l_angle;
                    m.ParentElement = l_parent;

                    return m;
                }
            }
            return null;
        }

        #endregion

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
                m_TreeNode = null;
            }
        }

        #endregion
    }
}
