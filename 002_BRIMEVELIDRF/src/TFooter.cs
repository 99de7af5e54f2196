using System;
using System.Text;
using BRIMEVEL.COMMON.BinaryFormat;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// The footer band of a page: from Location.Top down to the bottom of the page (Bottom the page height), so its height is the footer height.
    /// </summary>
    [Serializable]
    public class TFooter : IDocumentElement, ISaveable, IDisposable
    {
        #region Binary Tags

        private const int HeaderSize = 20;
        private const int TagScope = 0x1A000000;
        private const int TagElementLocation = 0x06000000;
        private const int TagElementFlags = 0x05000000;
        private const int TagElementName = 0x1A010000;
        private const int TagAngle = 0x1A020100;

        #endregion

        #region Fields

        private IDocumentElement m_parentElement;
        private TLocation m_location;                         // the band on its page: Top the page height less the footer height, Bottom the page height.
        private TDocument m_parent;                           // the TDocument that owns the page.
        private TElementFlags m_elementFlags;
        private string m_name;                                // TFooter_<page index>, unique per page.
        private float m_angle;
        private T2DNode m_TreeNode;

        private bool m_IsDispsing = false;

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
        /// The string prefix of the band's name.
        /// </summary>
        public static String IndexingNamePrefix
        {
            get { return "TFooter" + "_"; }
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
        public TFooter(TDocument Parent)
        {
            int l_page = Parent == null ? 0 : Parent.PagesCount;
            m_parent = Parent;
            m_elementFlags = new TElementFlags(this);
            m_location = new TLocation(0, 0, 0, 0, l_page, l_page);
            m_name = IndexingNamePrefix + l_page;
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
            writer.WriteHeader(buffer, TagScope, l_headerSize, 0, m_location.StartPage, m_location.EndPage);

            writer.SetRunningOffset(HeaderSize);
            writer.WriteDataElement(l_locationBuffer, buffer, TagElementLocation);
            writer.WriteDataElement(l_elementFlagsBuffer, buffer, TagElementFlags);
            writer.WriteDataElement(l_nameBuffer, buffer, TagElementName);
            writer.WriteDataElement(l_angle, buffer, TagAngle);

            return buffer;
        }

        internal static TFooter FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
        {
            return FromArray(Buffer, BinRes, 0, Buffer.Length);
        }

        /// <summary>
        /// Restores a band from its byte representation; null unless location, flags and name were
        /// read. The band is given the document BinRes holds, if any.
        /// </summary>
        internal static TFooter FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            if (Buffer == null || Start < 0 || Count < HeaderSize || Start > Buffer.Length - HeaderSize ||
                BitConverter.ToInt32(Buffer, Start) != TagScope)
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

                if (dataSize != 0)
                    switch (tag)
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

                        // Unknown tags are skipped by their stored length.
                    }

                pos += dataSize + 2 * sizeof(int);
            }

            if (l_location == null || l_elementFlags == null || l_name == null)
                return null;

            TDocument l_TDocument = null;
            if (BinRes != null && BinRes.ContainsInitializedEntry("TDocument", BinRes.Mode))
                lock (BinRes.Mode.CommonLockObject)
                {
                    l_TDocument = BinRes.GetReference("TDocument") as TDocument;
                }

            TFooter band = new TFooter(l_TDocument);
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
            if (!m_IsDispsing)
            {
                m_IsDispsing = true;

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
