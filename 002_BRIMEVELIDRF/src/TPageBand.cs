using System;
using System.Text;
using BRIMEVEL.COMMON.BinaryFormat;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// A band of a page, its header (THeader) or its footer (TFooter); the two differ only in
    /// their binary tags and the prefix of their names.
    /// </summary>
    [Serializable]
    public abstract class TPageBand : IDocumentElement, ISaveable, IDisposable
    {
        #region Binary Tags

        private const int HeaderSize = 20;
        private const int TagElementLocation = 0x06000000;
        private const int TagElementFlags = 0x05000000;

        #endregion

        #region Fields

        private readonly int m_tagScope;                      // the band's own tags.
        private readonly int m_tagElementName;
        private readonly int m_tagAngle;
        private IDocumentElement m_parentElement;
        private TLocation m_location;                         // the band on its page.
        private TDocument m_parent;                           // the TDocument that owns the page.
        private TElementFlags m_elementFlags;
        private string m_name;                                // <prefix><page index>, unique per page.
        private float m_angle;
        private T2DNode m_TreeNode;

        private bool m_IsDisposing = false;

        #endregion

        #region Properties

        /// <summary>
        /// Element Level: the band holds every element inside it, so it sits above them all.
        /// </summary>
        public int ElementLevel
        {
            get { return 6; }
        }

        /// <summary>
        /// The height of the band.
        /// </summary>
        public float Height
        {
            get { return m_location.Height; }
        }

        public IDocumentElement ParentElement
        {
            get { return m_parentElement; }
            set { m_parentElement = value; }
        }

        public TElementFlags ElementFlags
        {
            get { return m_elementFlags; }
            set { m_elementFlags = value; }
        }

        public TLocation Location
        {
            get { return m_location; }
            set { m_location = value; }
        }

        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public float Angle
        {
            get { return m_angle; }
            set { m_angle = value; }
        }

        public TDocument Parent
        {
            get { return m_parent; }
            set { m_parent = value; }
        }

        public T2DNode TreeNode
        {
            get { return m_TreeNode; }
            set { m_TreeNode = value; }
        }

        public InternalNode OldNodeBegin
        {
            get { return new InternalNode(m_location.Top, m_location.StartPage, m_parent); }
        }

        public InternalNode OldNodeEnd
        {
            get { return new InternalNode(m_location.Bottom, m_location.EndPage, m_parent); }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// An empty band (zero height). It is made with its page, before the page is added to the
        /// document, so the document's page count is the index of that page.
        /// </summary>
        /// <param name="Parent">The owning document, may be null.</param>
        protected TPageBand(TDocument Parent, string NamePrefix, int TagScope, int TagElementName, int TagAngle)
        {
            int l_page = Parent == null ? 0 : Parent.PagesCount;
            m_tagScope = TagScope;
            m_tagElementName = TagElementName;
            m_tagAngle = TagAngle;
            m_parent = Parent;
            m_elementFlags = new TElementFlags(this);
            m_location = new TLocation(0, 0, 0, 0, l_page, l_page);
            m_name = NamePrefix + l_page;
        }

        #endregion

        #region Methods

        public override string ToString()
        {
            return m_name;
        }

        #endregion

        #region Persistence

        /// <summary>
        /// Returns an array of bytes that represent the band: location, flags, name and angle.
        /// </summary>
        public byte[] ToArray()
        {
            ElementWriter writer = new ElementWriter();

            byte[] l_locationBuffer = m_location.ToArray();
            byte[] l_elementFlagsBuffer = m_elementFlags.ToArray();
            byte[] l_nameBuffer = Encoding.Unicode.GetBytes(m_name);
            byte[] l_angle = BitConverter.GetBytes(m_angle);

            int l_headerSize = writer.GetExpectedBufferLength(new byte[][] { l_locationBuffer, l_elementFlagsBuffer, l_nameBuffer, l_angle });

            byte[] buffer = writer.AllocateMemory(l_headerSize, 0);

            writer.SetRunningOffset(0);
            writer.WriteHeader(buffer, m_tagScope, l_headerSize, 0, m_location.StartPage, m_location.EndPage);

            writer.SetRunningOffset(HeaderSize);
            writer.WriteDataElement(l_locationBuffer, buffer, TagElementLocation);
            writer.WriteDataElement(l_elementFlagsBuffer, buffer, TagElementFlags);
            writer.WriteDataElement(l_nameBuffer, buffer, m_tagElementName);
            writer.WriteDataElement(l_angle, buffer, m_tagAngle);

            return buffer;
        }

        /// <summary>
        /// The document BinRes holds, if any; a band read from a buffer is given it.
        /// </summary>
        protected static TDocument DocumentOf(IDRFBinaryProcessor BinRes)
        {
            TDocument l_TDocument = null;
            if (BinRes != null && BinRes.ContainsInitializedEntry("TDocument", BinRes.Mode))
                lock (BinRes.Mode.CommonLockObject)
                {
                    l_TDocument = BinRes.GetReference("TDocument") as TDocument;
                }
            return l_TDocument;
        }

        /// <summary>
        /// Restores the given new band from its byte representation; null unless location, flags
        /// and name were read.
        /// </summary>
        protected static T Read<T>(T band, byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count) where T : TPageBand
        {
            if (Buffer == null || Start < 0 || Count < HeaderSize || Start > Buffer.Length - HeaderSize ||
                BitConverter.ToInt32(Buffer, Start) != band.m_tagScope)
                return null;

            int headerSize = BitConverter.ToInt32(Buffer, Start + sizeof(int));
            int endHeader = (int)Math.Min((long)Start + HeaderSize + headerSize, (long)Start + Count);

            TLocation l_location = null;
            TElementFlags l_elementFlags = null;
            string l_name = null;
            float l_angle = 0;

            int pos = Start + HeaderSize;
            while (pos <= endHeader - 2 * sizeof(int))
            {
                int tag = BitConverter.ToInt32(Buffer, pos);
                if (tag == 0)
                    break;

                int dataSize = BitConverter.ToInt32(Buffer, pos + sizeof(int));
                if (dataSize < 0 || dataSize > endHeader - pos - 2 * sizeof(int))
                    break;

                int dataStart = pos + 2 * sizeof(int);
                // Empty and unknown tags are skipped by their stored length.
                if (dataSize != 0)
                {
                    if (tag == TagElementLocation)
                        l_location = TLocation.FromArray(Buffer, BinRes, dataStart, dataSize);
                    else if (tag == TagElementFlags)
                        l_elementFlags = TElementFlags.FromArray(Buffer, BinRes, dataStart, dataSize);
                    else if (tag == band.m_tagElementName)
                        l_name = Encoding.Unicode.GetString(Buffer, dataStart, dataSize);
                    else if (tag == band.m_tagAngle)
                        l_angle = BitConverter.ToSingle(Buffer, dataStart);
                }

                pos += dataSize + 2 * sizeof(int);
            }

            if (l_location == null || l_elementFlags == null || l_name == null)
                return null;

            band.m_location = l_location;
            band.m_elementFlags = l_elementFlags;
            band.m_elementFlags.Parent = band;
            band.m_name = l_name;
            band.m_angle = l_angle;

            return band;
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
                m_TreeNode = null;
            }
        }

        #endregion
    }
}
