/*
 * Splits an IDRF byte buffer into its prologue, a root block, per-page groups and table blocks,
 * lets other code replace those pieces page by page, and joins them back into one buffer.
 * BuildDividedBinary walks the buffer block by block and files a copy of each block under the page
 * number read from its header. The internal accessors read or swap pieces. GetBinaryStream writes
 * the pieces out in a fixed order and reseals the integrity hash. Each BinaryPageGroup carries a
 * Mutex and a pending-compressor count, and GetBinaryStream holds every group's mutex, with its
 * count at zero, before it reads.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;

namespace BRIMEVEL.IDRF
{
    public class DividedBinary
    {
        /// <summary>
        /// Keyed by the page number read at offset 12 of a block header; a page's container, page
        /// block and element blocks share one group.
        /// </summary>
        private Dictionary<int, BinaryPageGroup> m_pageData;
        /// <summary>
        /// Keyed by the first page of a table's range; one key can hold several table blocks, kept
        /// in the order they were added.
        /// </summary>
        private Dictionary<int, List<byte[]>> m_tableData;
        /// <summary>
        /// Both stay null until BuildDividedBinary finds them or UpdateRoot sets the root.
        /// </summary>
        private byte[] m_root, m_prologue;
        private int m_ActiveCompressors;

        public DividedBinary()
        {
            m_pageData = new Dictionary<int, BinaryPageGroup>();
            m_tableData = new Dictionary<int, List<byte[]>>();
            m_root = m_prologue = null;
        }

        public int ActiveCompressors
        {
            get { return m_ActiveCompressors; }
            set { m_ActiveCompressors = value; }
        }

        internal byte[] Root
        {
            get { return m_root; }
        }

        internal byte[] Prologue
        {
            get { return m_prologue; }
        }

        internal int PagesCount
        {
            get { return m_pageData.Count; }
        }

        public void BuildDividedBinary(byte[] ByteBuffer)
        {
            // A null buffer, one shorter than 40 bytes or one not beginning with the ASCII text
            // "IDRF" leaves the object empty.
            if (ByteBuffer == null || ByteBuffer.Length < 40 || ASCIIEncoding.ASCII.GetString(ByteBuffer, 0, 4) != "IDRF")
                return;

            try
            {
                // The prologue length is an Int32 at offset 5, read by BitConverter in the
                // machine's byte order, and counts the bytes after a 9-byte lead-in; the check
                // below keeps the copy inside the buffer.
                int prologue_length = BitConverter.ToInt32(ByteBuffer, 5);
                if (prologue_length < 0 || prologue_length > ByteBuffer.Length - 9)
                    return;

                // Example: a length of 31 gives a 40-byte prologue, bytes 0 to 39, and block
                // parsing starts at offset 40.
                int prologue_size = prologue_length + 9;
                m_prologue = new byte[prologue_size];
                Buffer.BlockCopy(ByteBuffer, 0, m_prologue, 0, prologue_size);

                int index = prologue_size;

                // When too few bytes are left after index for a header field, BitConverter throws
                // and the empty catch ends parsing, keeping the blocks already stored.
                while (index < ByteBuffer.Length)
                {
                    // A block header holds the type at offset 0, two sizes at 4 and 8, a first and
                    // last page at 12 and 16, and a second tag at 20; the whole block spans 20 +
                    // size + asize bytes.
                    int size = BitConverter.ToInt32(ByteBuffer, index + 4);
                    int asize = BitConverter.ToInt32(ByteBuffer, index + 8);
                    // The sum is done as a long so that sizes near int.MaxValue cannot wrap to a
                    // small or negative total. A negative size, or a block running past the end,
                    // stops the walk.
                    long total = 20L + size + asize;
                    if (size < 0 || asize < 0 || total > ByteBuffer.Length - index)
                        break;
                    // The cast keeps every bit because total was just checked against the
                    // remaining length. Example: size 100 and asize 8 give 128, so the next header
                    // is read 128 bytes on.
                    int rsize = (int)total; // total size

                    // Blocks of any other type are not stored but are still skipped by their size.
                    switch (BitConverter.ToInt32(ByteBuffer, index))
                    {
                        case 0x7F000000:
                            // Only the first root block is kept; later ones are passed over.
                            if (m_root == null)
                            {
                                m_root = new byte[rsize];
                                Buffer.BlockCopy(ByteBuffer, index, m_root, 0, rsize);
                            }
                            break;
                        case 0x7F060000:
                            // The block is stored only when its second tag matches and it covers a
                            // single page, with the first page equal to the last; a later
                            // container for the same page replaces the earlier copy.
                            if (BitConverter.ToInt32(ByteBuffer, index + 20) == 0x7F070000)
                            {
                                int bot = BitConverter.ToInt32(ByteBuffer, index + 12);
                                int top = BitConverter.ToInt32(ByteBuffer, index + 16);

                                if (bot == top)
                                {
                                    if (!m_pageData.ContainsKey(bot))
                                        m_pageData.Add(bot, new BinaryPageGroup());

                                    m_pageData[bot].Container = new byte[rsize];
                                    Buffer.BlockCopy(ByteBuffer, index, m_pageData[bot].Container, 0, rsize);
                                }
                            }
                            break;
                        // Appends the whole block after the page's existing container, so it is
                        // dropped when no container for that page came before it.
                        case 0x7F080000:
                            int bot2 = BitConverter.ToInt32(ByteBuffer, index + 12);
                            int top2 = BitConverter.ToInt32(ByteBuffer, index + 16);
                            if (bot2 == top2 && m_pageData.ContainsKey(bot2) && m_pageData[bot2].Container != null)
                            {
                                byte[] newData = new byte[m_pageData[bot2].Container.Length + rsize];
                                Buffer.BlockCopy(m_pageData[bot2].Container, 0, newData, 0, m_pageData[bot2].Container.Length);
                                Buffer.BlockCopy(ByteBuffer, index, newData, m_pageData[bot2].Container.Length, rsize);
                                m_pageData[bot2].Container = newData;
                            }
                            break;
                        case 0x7F020000:
                            // The same single-page rule applies as for the container, and a later
                            // page block replaces the earlier one.
                            if (BitConverter.ToInt32(ByteBuffer, index + 20) == 0x7F030000)
                            {
                                int bot3 = BitConverter.ToInt32(ByteBuffer, index + 12);
                                int top3 = BitConverter.ToInt32(ByteBuffer, index + 16);

                                if (bot3 == top3)
                                {
                                    if (!m_pageData.ContainsKey(bot3))
                                        m_pageData.Add(bot3, new BinaryPageGroup());

                                    m_pageData[bot3].Page = new byte[rsize];
                                    Buffer.BlockCopy(ByteBuffer, index, m_pageData[bot3].Page, 0, rsize);
                                }
                            }
                            break;
                        case 0x7F040000:
                            // Tables are filed by their first page only, may span several pages,
                            // and every matching block is kept.
                            if (BitConverter.ToInt32(ByteBuffer, index + 20) == 0x7F050000 && m_tableData != null)
                            {
                                int bot7 = BitConverter.ToInt32(ByteBuffer, index + 12);
                                if (!m_tableData.ContainsKey(bot7))
                                    m_tableData.Add(bot7, new List<byte[]>());

                                byte[] table = new byte[rsize];
                                Buffer.BlockCopy(ByteBuffer, index, table, 0, rsize);
                                m_tableData[bot7].Add(table);
                            }
                            break;
                        case 0x11000000:
                        case 0x14000000:
                        case 0x15000000:
                        case 0x16000000:
                        case 0x17000000:
                        case 0x18000000:
                            // Element blocks of all six types go into one list per page in the
                            // order they appear; blocks covering more than one page are skipped.
                            int bot4 = BitConverter.ToInt32(ByteBuffer, index + 12);
                            int top4 = BitConverter.ToInt32(ByteBuffer, index + 16);

                            if (bot4 == top4)
                            {
                                if (!m_pageData.ContainsKey(bot4))
                                    m_pageData.Add(bot4, new BinaryPageGroup());

                                byte[] element = new byte[rsize];
                                Buffer.BlockCopy(ByteBuffer, index, element, 0, rsize);
                                m_pageData[bot4].Elements.Add(element);
                            }
                            break;
                    }

                    index += rsize;
                }
            }
            catch (Exception) { }
        }

        public byte[] GetBinaryBuffer()
        {
            // Returns null when the stream could not be built, otherwise an array trimmed to the
            // written length.
            MemoryStream ms = GetBinaryStream();
            return (ms != null) ? ms.ToArray() : null;
        }

        public MemoryStream GetBinaryStream()
        {
            MemoryStream ms = new MemoryStream();
            lock (m_pageData)
            {
                // Takes every page group's mutex, whatever the page keys are.
                foreach (BinaryPageGroup bpg in m_pageData.Values)
                {
                    // Each group's mutex is taken in turn. While compressors are still pending on
                    // a group, its mutex is released and retaken so they can reach it and finish,
                    // and the loop moves on holding it with a count of zero.
                    bpg.BPGMutex.WaitOne();
                    while (bpg.CompressorsPending > 0)
                    {
                        bpg.BPGMutex.ReleaseMutex();
                        bpg.BPGMutex.WaitOne();
                    }
                }

                try
                {
                    // The output order is prologue, root, the container and page of each group,
                    // all element blocks, then all table blocks, each set in dictionary
                    // enumeration order, which need not match the input order.
                    ms.Write(m_prologue, 0, m_prologue.Length);
                    ms.Write(m_root, 0, m_root.Length);
                    foreach (KeyValuePair<int, BinaryPageGroup> kvp in m_pageData)
                    {
                        // When a group has no Container or Page, such as one created by GetMutex,
                        // Write throws and the method returns null.
                        ms.Write(kvp.Value.Container, 0, kvp.Value.Container.Length);
                        ms.Write(kvp.Value.Page, 0, kvp.Value.Page.Length);
                    }
                    foreach (KeyValuePair<int, BinaryPageGroup> kvp in m_pageData)
                        foreach (byte[] element in kvp.Value.Elements)
                            ms.Write(element, 0, element.Length);
                    foreach (KeyValuePair<int, List<byte[]>> kvp in m_tableData)
                        foreach (byte[] table in kvp.Value)
                            ms.Write(table, 0, table.Length);
                    // The blocks are rejoined in another order and may have been replaced, so the
                    // integrity hash is written again.
                    IDRFBinaryProcessor.SealIntegrityHash(ms.GetBuffer(), (int)ms.Length);
                }
                catch (Exception)
                {
                    return null;
                }
                finally
                {
                    // Also runs on the null return, so every mutex taken above is released by this
                    // same thread, as a Mutex requires.
                    foreach (KeyValuePair<int, BinaryPageGroup> kvp in m_pageData)
                        kvp.Value.BPGMutex.ReleaseMutex();
                }
            }

            // The stream is returned with Position at its end, so a reader must set it back to 0
            // first.
            return ms;
        }

        public bool ContainsPage(int PageIndex)
        {
            return m_pageData.ContainsKey(PageIndex);
        }

        internal void UpdateRoot(byte[] Root)
        {
            m_root = Root;
        }

        internal BinaryPageGroup GetPageDataGroup(int PageIndex)
        {
            // An unknown page gives null and, unlike GetMutex, creates no group.
            return m_pageData.ContainsKey(PageIndex) ? m_pageData[PageIndex] : null;
        }

        internal List<byte[]> GetTablesForPage(int PageIndex)
        {
            List<byte[]> retval = new List<byte[]>();
            foreach (KeyValuePair<int, List<byte[]>> kvp in m_tableData)
                foreach (byte[] table in kvp.Value)
                {
                    // Reads the page range from each stored table's own header, so a table is
                    // returned for every page from its first to its last: one spanning pages 2 to
                    // 4 is returned for 2, 3 and 4.
                    int bot = BitConverter.ToInt32(table, 12);
                    int top = BitConverter.ToInt32(table, 16);
                    if (PageIndex >= bot && PageIndex <= top)
                        retval.Add(table);
                }
            return retval;
        }

        internal List<byte[]> GetTablesForStartingPage(int PageIndex)
        {
            // Returns the stored list itself, so a caller's changes alter the stored tables; for
            // an unknown page it returns a new empty list that is not stored.
            return m_tableData.ContainsKey(PageIndex) ? m_tableData[PageIndex] : new List<byte[]>();
        }

        internal void ClearElementsForPage(int PageIndex)
        {
            if (m_pageData.ContainsKey(PageIndex))
                m_pageData[PageIndex].Elements.Clear();
        }

        internal void ClearTablesForPage(int PageIndex)
        {
            // Empties the list but keeps the key.
            if (m_tableData.ContainsKey(PageIndex))
                m_tableData[PageIndex].Clear();
        }

        /// <summary>
        /// Container and page blocks replace what the page had, while element blocks are appended,
        /// so replacing a page's elements takes a ClearElementsForPage call before the adds. Any
        /// other DataType still creates an empty group.
        /// </summary>
        internal void ReplacePageData(int PageIndex, byte[] Data, int DataType)
        {
            if (!m_pageData.ContainsKey(PageIndex))
                m_pageData.Add(PageIndex, new BinaryPageGroup());

            switch (DataType)
            {
                // Container
                case 0x7F060000: m_pageData[PageIndex].Container = Data; break;
                // Page                              
                case 0x7F020000: m_pageData[PageIndex].Page = Data; break;
                // Elements
                case 0x11000000:
                case 0x14000000:
                case 0x15000000:
                case 0x16000000:
                case 0x17000000:
                case 0x18000000: m_pageData[PageIndex].Elements.Add(Data); break;
            }
        }

        /// <summary>
        /// Appends under the given first page; tables already there stay unless ClearTablesForPage
        /// is called.
        /// </summary>
        internal void ReplaceTableData(int PageIndex, byte[] Data)
        {
            if (!m_tableData.ContainsKey(PageIndex))
                m_tableData.Add(PageIndex, new List<byte[]>());
            m_tableData[PageIndex].Add(Data);
        }

        internal Mutex GetMutex(int PageIndex)
        {
            // Creates an empty group for an unknown page so that a mutex exists to wait on; from
            // then on ContainsPage and PagesCount include that page.
            if (!m_pageData.ContainsKey(PageIndex))
                m_pageData.Add(PageIndex, new BinaryPageGroup());

            return m_pageData[PageIndex].BPGMutex;
        }
    }

    /// <summary>
    /// One page's blocks, together with the Mutex and the CompressorsPending counter that
    /// GetBinaryStream waits on.
    /// </summary>
    internal class BinaryPageGroup
    {
        internal Mutex BPGMutex;
        /// <summary>
        /// GetBinaryStream reads a group only when this count is zero while it holds BPGMutex.
        /// </summary>
        internal int CompressorsPending;
        private byte[] m_container, m_page;
        private List<byte[]> m_elements;

        internal BinaryPageGroup()
        {
            m_container = m_page = null;
            m_elements = new List<byte[]>();
            BPGMutex = new Mutex();
            CompressorsPending = 0;
        }

        internal byte[] Container
        {
            get { return m_container; }
            set { m_container = value; }
        }

        internal byte[] Page
        {
            get { return m_page; }
            set { m_page = value; }
        }

        internal List<byte[]> Elements
        {
            get { return m_elements; }
            set { m_elements = value; }
        }
    }

    /// <summary>
    /// Carries the buffer, document and range values for one block of work. The buffer is held by
    /// reference, so later changes to that array are seen through Buffer.
    /// </summary>
    internal class BinaryProcessorBlockParameters
    {
        private byte[] m_buffer;
        private int m_start, m_count, m_index, m_specifier;
        private BinaryProcessorDecoderMode m_mode;
        private TIDRF m_idrf;

        public BinaryProcessorBlockParameters(byte[] Buffer, TIDRF IDRF, int Start, int Count, int Index, int Specifier, BinaryProcessorDecoderMode Mode)
        {
            m_buffer = Buffer;
            m_idrf = IDRF;
            m_start = Start;
            m_count = Count;
            m_index = Index;
            m_specifier = Specifier;
            m_mode = Mode;
        }

        public byte[] Buffer
        {
            get { return m_buffer; }
        }

        public TIDRF IDRF
        {
            get { return m_idrf; }
        }

        public int Start
        {
            get { return m_start; }
        }

        public int Count
        {
            get { return m_count; }
        }

        public int Index
        {
            get { return m_index; }
        }

        public int Specifier
        {
            get { return m_specifier; }
        }

        public BinaryProcessorDecoderMode Mode
        {
            get { return m_mode; }
        }
    }
}
