/*
 * Represents one page of a document and converts it to and from a tagged binary record. A page
 * holds its header, footer, graphics list, layout tree, size and index. The constructor sets a
 * default size of 800 by 600 and ties the header, footer and tree to the owning document. ToArray
 * writes a 20-byte record header followed by marker/length/data fields, and FromArray walks those
 * fields back, accepting both integer and float size fields and skipping markers it does not know.
 * GetCountersArray writes a smaller record with the size, the element counts, the header and the
 * footer, and Dispose releases the child objects once and clears every object reference the page
 * holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using BRIMEVEL.COMMON.BinaryFormat;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// This Class Represnts the Page Structure of the Document and all its Child elements
    /// </summary>
    [Serializable()]
    public class TPage : ISaveable, IDisposable
    {
        /// <summary>
        /// The main constructor creates a T2DTree for the owning document here, and the
        /// three-argument constructor can leave it null.
        /// </summary>
        private ITree m_Tree;

        /// <summary>
        /// Created unowned in the constructor; the setter lets callers replace it.
        /// </summary>
        private Mutex m_Mutex;

        /// <summary>
        /// Returns the Page Synchronization Mutex instance
        /// </summary>
        public Mutex Mutex
        {
            get { return m_Mutex; }
            set { m_Mutex = value; }
        }

        /// <summary>
        /// Starts as an empty list in the constructor.
        /// </summary>
        private List<MutexProcessors> m_Processors;

        /// <summary>
        /// Returns the list of processors using the Page Synchronization Mutex
        /// </summary>
        public List<MutexProcessors> Processors
        {
            get { return m_Processors; }
            set { m_Processors = value; }
        }


        /// <summary>
        /// Element Counts for the LayoutTree
        /// </summary>
        private ElementCountForT2DTree m_counts;

        /// <summary>
        /// ToArray and GetCountersArray do not read this field directly; they take the counts from
        /// the page the parent document returns for this page's index.
        /// </summary>
        public ElementCountForT2DTree ElementCounts
        {
            get { return m_counts; }
            set { m_counts = value; }
        }

        /// <summary>
        /// Starts null in the constructor; this class only stores it and clears it in Dispose.
        /// </summary>
        private TElementWrapper m_MultiPageTable;

        public TElementWrapper MultiPageTable
        {
            get { return m_MultiPageTable; }
            set { m_MultiPageTable = value; }
        }




        /// <summary>
        /// There is no public setter, so only code inside this class can assign it; Dispose clears
        /// it.
        /// </summary>
        private PNGMemoryStream m_Screenshot;

        /// <summary>
        /// Set once in the constructor. ToArray and GetCountersArray use it to look the page up
        /// again by index, and they write the counts only when it is non-null.
        /// </summary>
        private TDocument m_parentDocument;


        /// <summary>
        /// Contains the Page Header Object
        /// </summary>
        private THeader m_header;

        /// <summary>
        /// Contains the page Footer Object
        /// </summary>
        private TFooter m_footer;

        /// <summary>
        /// Both values default to 800 by 600 in the constructor and are written as 4-byte floats by
        /// BitConverter.
        /// </summary>
        private float m_pageHeight;
        private float m_pageWidth;

        /// <summary>
        /// Fixed at construction. It is written into the record header and also as its own field.
        /// </summary>
        private int m_index;

        /// <summary>
        /// the Page's Hierarchical Layout Tree 
        /// </summary>
        public ITree Tree
        {
            get { return m_Tree; }
            set { m_Tree = value; }
        }

        public PNGMemoryStream Screenshot
        {
            get { return m_Screenshot; }
        }

        /// <summary>
        /// the Header of this page
        /// </summary>
        public THeader Header
        {
            get { return m_header; }
            set { m_header = value; }
        }
        /// <summary>
        /// the Footer of this page
        /// </summary>
        public TFooter Footer
        {
            get { return m_footer; }
            set { m_footer = value; }
        }
        /// <summary>
        /// the Page Height
        /// </summary>
        public float Height
        {
            get { return m_pageHeight; }
            set { m_pageHeight = value; }
        }
        /// <summary>
        /// te Page Width
        /// </summary>
        public float Width
        {
            get { return m_pageWidth; }
            set { m_pageWidth = value; }
        }
        /// <summary>
        /// the Index of the Page inside the Parent Document
        /// </summary>
        public int Index
        {
            // There is no setter; FromArray sets the index by passing it to the constructor.
            get { return m_index; }
        }

        /// <summary>
        /// Returns the Page's Parent Document Object
        /// </summary>
        public TDocument Parent
        {
            // Returns null after Dispose.
            get { return m_parentDocument; }
        }

        /// <summary>
        /// Constructed with the page index. FromArray replaces it with the parsed graphics when
        /// graphics are processed.
        /// </summary>
        private TGraphics m_gfx;

        /// <summary>
        /// Returns the Page's Graphics Object
        /// </summary>
        public TGraphics Graphics
        {
            get { return m_gfx; }
            set { m_gfx = value; }
        }

        /// <summary>
        /// Add a Graphics Operator to the Page's Graphics List
        /// </summary>
        public void AddGraphicalOperation(TGraphics.IGraphicalOperation GraphicsOperation)
        {
            // Forwards to the graphics object, so it throws NullReferenceException if Graphics was
            // set to null or the page was disposed.
            m_gfx.AddOperatorToList(GraphicsOperation);
        }


        #region Construction/Destruction
        /// <summary>
        /// This Constructor Builds the Object with Initial member Values
        /// </summary>
        /// <param name="ParentDocument">A reference to the Document Object that Owns this Page</param>
        /// <param name="Index">The Index of the current Page Object in the Document</param>
        public TPage(TDocument ParentDocument, int Index)
        {
            // Every reference field except MultiPageTable and Screenshot gets an object here, so
            // the getters return non-null until Dispose or a setter changes them.
            m_Mutex = new Mutex();
            m_Processors = new List<MutexProcessors>();
            m_counts = new ElementCountForT2DTree();
            m_MultiPageTable = null;
            // These are only defaults; FromArray overwrites them with the size read from the
            // record.
            m_pageHeight = 800;
            m_pageWidth = 600;
            m_parentDocument = ParentDocument;
            // Header, footer and tree are bound to the parent document, while the graphics object
            // only gets the index.
            m_header = new THeader(ParentDocument);
            m_footer = new TFooter(ParentDocument);
            m_index = Index;
            m_gfx = new TGraphics(Index);
            m_Tree = new T2DTree(ParentDocument);
        }

        public TPage(TDocument ParentDocument, int Index, bool InitTree)
            : this(ParentDocument, Index)
        {
            // The full constructor has already run, so a tree was built; when InitTree is false it
            // is dropped and Tree stays null until a caller sets it.
            if (!InitTree)
                m_Tree = null;
        }

        #endregion

        /// <summary>
        /// a byte array that can contain the object in binary
        /// </summary>
        /// <returns></returns>
        public byte[] ToArray()
        {
            // Every part is serialized up front because the writer needs all field payloads to
            // size the buffer before anything is written.
            ElementWriter wr = new ElementWriter();
            byte[] bHeader = m_header.ToArray();
            byte[] bFooter = m_footer.ToArray();
            byte[] bGraphics = m_gfx.ToArray();
            byte[] bHeight = BitConverter.GetBytes(m_pageHeight);
            byte[] bWidth = BitConverter.GetBytes(m_pageWidth);
            byte[] bIndex = BitConverter.GetBytes(m_index);
            byte[] bpWordsCount = null;
            byte[] bpParagraphsCount = null;
            byte[] bpTablesCount = null;
            byte[] bpMetaTagsCount = null;
            byte[] bpGraphsCount = null;
            byte[] bpTextBoxCount = null;
            byte[] bpAnchorsCount = null;
            byte[] bpKeyWordsCount = null;
            byte[] bpImagesCount = null;
            bool flgDosyscounts = false;


            // The counts come from whatever page object the parent document returns for m_index
            // through GetPageWithoutRestoring, looked up again for each count. If there is no
            // parent or no such page, all nine count fields are left out of the record.
            if (m_parentDocument != null && this.Parent != null && m_parentDocument.GetPageWithoutRestoring(this.m_index) != null)
            {
                flgDosyscounts = true;
                bpWordsCount = BitConverter.GetBytes(m_parentDocument.GetPageWithoutRestoring(this.m_index).ElementCounts.WordsCount);
                bpParagraphsCount = BitConverter.GetBytes(m_parentDocument.GetPageWithoutRestoring(this.m_index).ElementCounts.ParagraphsCount);
                bpTablesCount = BitConverter.GetBytes(m_parentDocument.GetPageWithoutRestoring(this.m_index).ElementCounts.TablesCount);
                bpMetaTagsCount = BitConverter.GetBytes(m_parentDocument.GetPageWithoutRestoring(this.m_index).ElementCounts.MetaTagsCount);
                bpGraphsCount = BitConverter.GetBytes(m_parentDocument.GetPageWithoutRestoring(this.m_index).ElementCounts.GraphsCount);
                bpTextBoxCount = BitConverter.GetBytes(m_parentDocument.GetPageWithoutRestoring(this.m_index).ElementCounts.TextBoxCount);
                bpAnchorsCount = BitConverter.GetBytes(m_parentDocument.GetPageWithoutRestoring(this.m_index).ElementCounts.AnchorsCount);
                bpKeyWordsCount = BitConverter.GetBytes(m_parentDocument.GetPageWithoutRestoring(this.m_index).ElementCounts.KeyWordsCount);
                bpImagesCount = BitConverter.GetBytes(m_parentDocument.GetPageWithoutRestoring(this.m_index).ElementCounts.ImagesCount);
            }

            int totalSize;
            // The array passed to GetExpectedBufferLength must list exactly the payloads written
            // below, or the allocated size will not match the fields. Adding a field means adding
            // it both here and to the writes.
            if (!flgDosyscounts)

                totalSize = wr.GetExpectedBufferLength(new byte[][] { bGraphics, bHeader, bFooter, bHeight, bWidth, bIndex });
            else
                totalSize = wr.GetExpectedBufferLength(new byte[][] { bGraphics, bHeader, bFooter, bHeight, bWidth, bIndex, bpWordsCount, bpParagraphsCount, bpTablesCount, bpMetaTagsCount, bpGraphsCount, bpTextBoxCount, bpAnchorsCount, bpKeyWordsCount, bpImagesCount });

            byte[] pageRecord = wr.AllocateMemory(totalSize, 0);

            wr.SetRunningOffset(0);
            // Writes the record header with the mtPage marker and the total size; the index is
            // passed in two argument positions.
            wr.WriteHeader(pageRecord, (int)EFieldMarkers.mtPage, totalSize, 0, m_index, m_index);
            // Fields start after the 20-byte record header, which is where FromArray begins
            // reading them.
            wr.SetRunningOffset(20);
            // Each field goes out as marker, length and payload, in the order height, width,
            // header, footer, graphics, index. FromArray matches fields by marker, so it does not
            // depend on this order.
            wr.WriteDataElement(bHeight, pageRecord, (int)EFieldMarkers.mfPageHeight2);
            wr.WriteDataElement(bWidth, pageRecord, (int)EFieldMarkers.mfPageWidth2);
            wr.WriteDataElement(bHeader, pageRecord, (int)EFieldMarkers.mtPageHeader);
            wr.WriteDataElement(bFooter, pageRecord, (int)EFieldMarkers.mtPageFooter);
            wr.WriteDataElement(bGraphics, pageRecord, (int)EFieldMarkers.mtPageGfx);
            wr.WriteDataElement(bIndex, pageRecord, (int)EFieldMarkers.mfPageIndex);

            if (flgDosyscounts)
            {

                // FromArray has no case for these count markers, so it skips these fields by their
                // length when reading.
                wr.WriteDataElement(bpWordsCount, pageRecord, (int)EFieldMarkers.mfWordscount);
                wr.WriteDataElement(bpParagraphsCount, pageRecord, (int)EFieldMarkers.mfParagraphscount);
                wr.WriteDataElement(bpTablesCount, pageRecord, (int)EFieldMarkers.mfTablecount);
                wr.WriteDataElement(bpMetaTagsCount, pageRecord, (int)EFieldMarkers.mfMetaTagscount);
                wr.WriteDataElement(bpGraphsCount, pageRecord, (int)EFieldMarkers.mfGraphscount);
                wr.WriteDataElement(bpTextBoxCount, pageRecord, (int)EFieldMarkers.mfTextBoxcount);
                wr.WriteDataElement(bpAnchorsCount, pageRecord, (int)EFieldMarkers.mfAnchorcount);
                wr.WriteDataElement(bpKeyWordsCount, pageRecord, (int)EFieldMarkers.mfKeywordscount);
                wr.WriteDataElement(bpImagesCount, pageRecord, (int)EFieldMarkers.mfImagescount);

            }


            return pageRecord;
        }

        /// <summary>
        /// Builds a smaller record marked mtPageSize with the page size and, when the parent
        /// document returns a page for this index, its element counts plus the header and footer
        /// bytes. FromArray returns null for this record because it requires the mtPage marker.
        /// </summary>
        public byte[] GetCountersArray()
        {
            ElementWriter wr = new ElementWriter();
            byte[] bpHeight = BitConverter.GetBytes(m_pageHeight);
            byte[] bpWidth = BitConverter.GetBytes(m_pageWidth);
            byte[] bpWordsCount = null;
            byte[] bpParagraphsCount = null;
            byte[] bpTablesCount = null;
            byte[] bpMetaTagsCount = null;
            byte[] bpGraphsCount = null;
            byte[] bpTextBoxCount = null;
            byte[] bpAnchorsCount = null;
            byte[] bpKeyWordsCount = null;
            byte[] bpImagesCount = null;
            byte[] bHeader = null;
            byte[] bFooter = null;


            bool flg = false;
            // When this lookup fails, the header and footer are left out too, so the record
            // carries only the height and width.
            if ((m_parentDocument != null) && (this.Parent != null) && (m_parentDocument.GetPageWithoutRestoring(this.m_index) != null))
            {
                bpWordsCount = BitConverter.GetBytes(m_parentDocument.GetPageWithoutRestoring(this.m_index).ElementCounts.WordsCount);
                bpParagraphsCount = BitConverter.GetBytes(m_parentDocument.GetPageWithoutRestoring(this.m_index).ElementCounts.ParagraphsCount);
                bpTablesCount = BitConverter.GetBytes(m_parentDocument.GetPageWithoutRestoring(this.m_index).ElementCounts.TablesCount);
                bpMetaTagsCount = BitConverter.GetBytes(m_parentDocument.GetPageWithoutRestoring(this.m_index).ElementCounts.MetaTagsCount);
                bpGraphsCount = BitConverter.GetBytes(m_parentDocument.GetPageWithoutRestoring(this.m_index).ElementCounts.GraphsCount);
                bpTextBoxCount = BitConverter.GetBytes(m_parentDocument.GetPageWithoutRestoring(this.m_index).ElementCounts.TextBoxCount);
                bpAnchorsCount = BitConverter.GetBytes(m_parentDocument.GetPageWithoutRestoring(this.m_index).ElementCounts.AnchorsCount);
                bpKeyWordsCount = BitConverter.GetBytes(m_parentDocument.GetPageWithoutRestoring(this.m_index).ElementCounts.KeyWordsCount);
                bpImagesCount = BitConverter.GetBytes(m_parentDocument.GetPageWithoutRestoring(this.m_index).ElementCounts.ImagesCount);
                bHeader = m_header.ToArray();
                bFooter = m_footer.ToArray();
                flg = true;
            }

            int totalSize;
            // As in ToArray, the payload list used for sizing must match the fields written below.
            if (!flg)
                totalSize = wr.GetExpectedBufferLength(new byte[][] { bpHeight, bpWidth });
            else
                totalSize = wr.GetExpectedBufferLength(new byte[][] { bpHeight, bpWidth, bpWordsCount, bpParagraphsCount, bpTablesCount, bpMetaTagsCount, bpGraphsCount, bpTextBoxCount, bpAnchorsCount, bpKeyWordsCount, bpImagesCount, bHeader, bFooter });

            byte[] pageRecord = wr.AllocateMemory(totalSize, 0);

            wr.SetRunningOffset(0);
            // The record header carries the mtPageSize marker, not mtPage.
            wr.WriteHeader(pageRecord, (int)EFieldMarkers.mtPageSize, totalSize, 0, m_index, m_index);
            wr.SetRunningOffset(20);
            // The size is written as floats under the float markers, as ToArray writes it.
            wr.WriteDataElement(bpHeight, pageRecord, (int)EFieldMarkers.mfPageHeight2);
            wr.WriteDataElement(bpWidth, pageRecord, (int)EFieldMarkers.mfPageWidth2);

            if (flg)
            {

                wr.WriteDataElement(bpWordsCount, pageRecord, (int)EFieldMarkers.mfWordscount);
                wr.WriteDataElement(bpParagraphsCount, pageRecord, (int)EFieldMarkers.mfParagraphscount);
                wr.WriteDataElement(bpTablesCount, pageRecord, (int)EFieldMarkers.mfTablecount);
                wr.WriteDataElement(bpMetaTagsCount, pageRecord, (int)EFieldMarkers.mfMetaTagscount);
                wr.WriteDataElement(bpGraphsCount, pageRecord, (int)EFieldMarkers.mfGraphscount);
                wr.WriteDataElement(bpTextBoxCount, pageRecord, (int)EFieldMarkers.mfTextBoxcount);
                wr.WriteDataElement(bpAnchorsCount, pageRecord, (int)EFieldMarkers.mfAnchorcount);
                wr.WriteDataElement(bpKeyWordsCount, pageRecord, (int)EFieldMarkers.mfKeywordscount);
                wr.WriteDataElement(bpImagesCount, pageRecord, (int)EFieldMarkers.mfImagescount);
                wr.WriteDataElement(bHeader, pageRecord, (int)EFieldMarkers.mtPageHeader);
                wr.WriteDataElement(bFooter, pageRecord, (int)EFieldMarkers.mtPageFooter);

            }
            return pageRecord;
        }


        /// <summary>
        /// Creates a Page Object by Parsing the Buffer which contains this object in binary
        /// </summary>
        /// <param name="Buffer">the Buffer that can contains this object</param>
        /// <param name="BinRes">a reference to the Binary Resources manager</param>
        /// <returns>a new TPage Object from teh Binary Buffer</returns>
        internal static TPage FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
        {
            // Parses from the start of the buffer across its whole length.
            return FromArray(Buffer, BinRes, 0, Buffer.Length);
        }

        internal static TPage FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            // Processes graphics by default.
            return FromArray(Buffer, BinRes, Start, Count, true);

        }

        /// <summary>
        /// Reads an mtPage record at Start and returns a new page, or null when any bounds check
        /// fails or a required field is missing. Count is only checked to be at least 20; where the
        /// walk ends comes from the record's own length field.
        /// </summary>
        internal static TPage FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count, bool ProcessGraphics)
        {
            // There must be room for the 20-byte record header at Start, and its first four bytes
            // must hold the mtPage marker.
            if (Buffer == null || Start < 0 || !(Count >= 20) || Start > Buffer.Length - 20 || !(BitConverter.ToInt32(Buffer, Start) == (int)EFieldMarkers.mtPage))
                return null;


            // The length at offset 4 is taken as the size of the field area that follows the
            // 20-byte header.
            int RecordLength = BitConverter.ToInt32(Buffer, (Start + 4));
            if (RecordLength < 0)
                return null;
            // Worked example: Start 100, length 60 and a 1000-byte buffer give an end of 180, with
            // fields read from 120. A length reaching past the buffer is capped at Buffer.Length,
            // and the long arithmetic keeps the sum from overflowing.
            int RunningOffset = (int)Math.Min((long)Start + 20 + RecordLength, (long)Buffer.Length);
            THeader NewHeader = null;
            TFooter NewFooter = null;
            TGraphics NewGraphics = null;


            float? PageHeight = null;
            float? PageWidth = null;
            int? PageIndex = null;

            int iStart = Start + 20;
            // Each pass reads one field: a 4-byte marker, a 4-byte length, then the payload.
            while (iStart < RunningOffset)
            {
                int length = 0;
                // The marker itself must fit inside the buffer.
                if (iStart > Buffer.Length - 4)
                    return null;
                int data = BitConverter.ToInt32(Buffer, iStart);
                // A zero marker ends the walk and needs no length. Any other marker needs its
                // 4-byte length to fit, and the declared payload must lie inside the buffer.
                if (data != 0)
                {
                    if (iStart > Buffer.Length - 8)
                        return null;
                    int declaredLength = BitConverter.ToInt32(Buffer, iStart + 4);
                    if (declaredLength < 0 || declaredLength > Buffer.Length - iStart - 8)
                        return null;
                }
                bool _break = false;
                switch (data)
                {
                    // A zero marker leaves the loop before the offset advances.
                    case 0:
                        _break = true;
                        break;

                    // The header is parsed from the payload after the 8-byte field header, then
                    // registered in the binary resources under its name. The lock on
                    // CommonLockObject serializes this registration with other code that locks the
                    // same object. A zero length leaves NewHeader null, which makes the whole
                    // parse return null.
                    case (int)EFieldMarkers.mtPageHeader:
                        if ((length = BitConverter.ToInt32(Buffer, iStart + 4)) != 0)
                        {
                            NewHeader = THeader.FromArray(Buffer, BinRes, (iStart + 8), length);
                            lock (BinRes.Mode.CommonLockObject)
                            {
                                BinRes.AddWholeEntry(NewHeader.Name, NewHeader);
                            }
                        }
                        break;

                    // The footer follows the same steps as the header, including registration
                    // under the shared lock.
                    case (int)EFieldMarkers.mtPageFooter:
                        if ((length = BitConverter.ToInt32(Buffer, iStart + 4)) != 0)
                        {
                            NewFooter = TFooter.FromArray(Buffer, BinRes, (iStart + 8), length);
                            lock (BinRes.Mode.CommonLockObject)
                            {
                                BinRes.AddWholeEntry(NewFooter.Name, NewFooter);
                            }
                        }
                        break;

                    case (int)EFieldMarkers.mtPageGfx:
                        // The non-short-circuit & makes the length assignment run even when
                        // ProcessGraphics is false, so the field is still skipped by its true
                        // length.
                        if ((length = BitConverter.ToInt32(Buffer, iStart + 4)) != 0 & ProcessGraphics)
                            NewGraphics = TGraphics.FromArray(Buffer, BinRes, (iStart + 8), length);
                        break;

                    // Integer form of the height; it is widened to float. ToArray does not write
                    // this marker.
                    case (int)EFieldMarkers.mfPageHeight:
                        if ((length = BitConverter.ToInt32(Buffer, iStart + 4)) != 0)
                            PageHeight = BitConverter.ToInt32(Buffer, iStart + 8);
                        break;

                    // Float form of the height, which ToArray and GetCountersArray write.
                    case (int)EFieldMarkers.mfPageHeight2:
                        if ((length = BitConverter.ToInt32(Buffer, iStart + 4)) != 0)
                            PageHeight = BitConverter.ToSingle(Buffer, iStart + 8);
                        break;

                    // Integer form of the width, handled like the integer height.
                    case (int)EFieldMarkers.mfPageWidth:
                        if ((length = BitConverter.ToInt32(Buffer, iStart + 4)) != 0)
                            PageWidth = BitConverter.ToInt32(Buffer, iStart + 8);
                        break;

                    case (int)EFieldMarkers.mfPageWidth2:
                        if ((length = BitConverter.ToInt32(Buffer, iStart + 4)) != 0)
                            PageWidth = BitConverter.ToSingle(Buffer, iStart + 8);
                        break;


                    // When both integer and float forms of a size appear, the one read last wins.
                    case (int)EFieldMarkers.mfPageIndex:
                        if ((length = BitConverter.ToInt32(Buffer, iStart + 4)) != 0)
                            PageIndex = BitConverter.ToInt32(Buffer, iStart + 8);
                        break;

                    // Unknown markers, including the element count fields, are skipped by their
                    // declared length.
                    default:
                        length = BitConverter.ToInt32(Buffer, iStart + 4);
                        break;
                }

                if (_break)
                {
                    break;
                }
                // Moves past the 8-byte field header and the payload. Example: a 4-byte height
                // field at 120 moves the walk to 132, and a zero-length field moves it 8 bytes.
                iStart += (length + 8);
            }

            // Make Sure that we read all the Members
            if(((NewGraphics != null) || !ProcessGraphics))
            if ((NewHeader != null & NewFooter != null & PageHeight != null & PageWidth != null) && PageIndex != null)
            {

                // Reached only when header, footer, height, width and index were all found, and
                // graphics too when ProcessGraphics is true. The document comes from the resource
                // manager's "TDocument" reference, and the constructor builds a fresh header,
                // footer, graphics and tree; the parsed parts replace all of them except the tree.
                TPage page = new TPage(BinRes.GetReference("TDocument") as TDocument, Convert.ToInt32(PageIndex));

                page.Header = NewHeader;
                page.Footer = NewFooter;
                // When graphics were not processed, the page keeps the TGraphics the constructor
                // made for this index.
                if (NewGraphics != null) page.Graphics = NewGraphics;
                page.Height = Convert.ToSingle(PageHeight);
                page.Width = Convert.ToSingle(PageWidth);

                return page;
            }

            return null;
        }
        /// <summary>
        /// The m_IsDisposing flag makes later calls do nothing. Tree, header, footer and graphics
        /// are disposed and all other object references are cleared, so the object getters return
        /// null afterwards and AddGraphicalOperation throws.
        /// </summary>
        public void Dispose()
        {
            if (!m_IsDisposing)
            {
                m_IsDisposing = true;
                if (m_Tree != null)
                {
                    m_Tree.Dispose();
                    m_Tree = null;
                }
                m_Mutex = null;
                m_Processors = null;
                m_counts = null;
                m_MultiPageTable = null;
                m_Screenshot = null;
                m_parentDocument = null;
                if (m_header != null)
                {
                    m_header.Dispose();
                    m_header = null;
                }
                if (m_footer != null)
                {
                    m_footer.Dispose();
                    m_footer = null;
                }
                if (m_gfx != null)
                {
                    m_gfx.Dispose();
                    m_gfx = null;
                }
            }
        }
        /// <summary>
        /// Set on the first Dispose call and never reset.
        /// </summary>
        private bool m_IsDisposing;
    }
}
