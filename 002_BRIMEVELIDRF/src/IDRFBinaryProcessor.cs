/*
 * Reads and writes the binary IDRF format: a 103-byte prologue whose 64-byte slot holds a SHA-256
 * of the rest, then elements whose 20-byte headers give tag, data length, properties length and
 * first and last page. GetStreamBuffer writes either a single body, deflated with images kept raw
 * after it unless uncompressed, or per-page root, page, image, element and table blocks;
 * ReplacePage and DeleteTableFromBinaryBuffer splice blocks and reseal the hash. Parsing walks
 * blocks recursively, inflating containers, registering restored objects by name in m_rt and
 * enrolling unresolved references in m_links, which are resolved after the walk; deferred anchors
 * are added last.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.XPath;
using System.Xml.Serialization;
using BRIMEVEL.General;
using BRIMEVEL.COMMON.BinaryFormat;
using BRIMEVEL.General.CryptoWrappers;

namespace BRIMEVEL.IDRF
{
/// <summary>
/// Performs the binary processing of IDRF structures. It's the generic class that performs parsing and generation of IDRFs.
/// \see BRIMEVEL::IDRF::TIDRF.
/// </summary>
public class IDRFBinaryProcessor
{
  #region Private members and privately accessible methods
  
  // Element type identifiers of the binary format
  private const int EXT_DOCUMENT_HEADER = 0x01000000;
  private const int EXT_DOCUMENT_BODY = 0x04000000;
  private const int EXT_BARE_PAGE = 0x07000000;
  /// <summary>
  /// Tags from EXT_CHARACTER_WIDTH to EXT_COUNTERS_METATAGS, and EXT_TPAGE_HEADER and
  /// EXT_TPAGE_FOOTER, are short records inside a page container: a 4-byte tag, a 4-byte value
  /// length and then the value, so CreateFrameIDRF steps over each one by its length plus 8.
  /// </summary>
  private const int EXT_CHARACTER_WIDTH = 0x07010000;
  private const int EXT_CHARACTER_HEIGHT = 0x07020000;
  private const int EXT_METRICS_PAGE_GRAPHICS = 0x07030000;
  private const int EXT_COUNTERS_ANCHORS = 0x07040000;
  private const int EXT_COUNTERS_IMAGES = 0x07050000;
  private const int EXT_COUNTERS_WORDS = 0x07060000;
  private const int EXT_COUNTERS_PARAGRAPHS = 0x07070000;
  private const int EXT_COUNTERS_TABLES = 0x07080000;
  private const int EXT_COUNTERS_TEXTBOXES = 0x07090000;
  private const int EXT_COUNTERS_GRAPHS = 0x070A0000;
  private const int EXT_COUNTERS_KEYWORDS = 0x070B0000;
  private const int EXT_COUNTERS_METATAGS = 0x070C0000;
  /// <summary>
  /// Tags EXT_WORD to EXT_TEXTBOX, except EXT_TABLE_NAME, head full elements: the 20-byte header
  /// holds the tag, the data length, the properties length and the first and last page, and the
  /// element spans 20 bytes plus both lengths.
  /// </summary>
  private const int EXT_WORD = 0x10000000;
  private const int EXT_IMAGE = 0x11000000;
  private const int EXT_PARAGRAPH = 0x12000000;
  private const int EXT_TABLE = 0x13000000;
  private const int EXT_TABLE_NAME = 0x13010000;
  private const int EXT_KEYWORD = 0x14000000;
  private const int EXT_METATAG = 0x15000000;
  private const int EXT_ANCHOR = 0x16000000;
  private const int EXT_GRAPH = 0x17000000;
  private const int EXT_TEXTBOX = 0x18000000;
  private const int EXT_TPAGE_HEADER = 0x19000000;
  private const int EXT_TPAGE_FOOTER = 0x1A000000;
  /// <summary>
  /// The 0x7F tags describe deflated containers: the container header is followed at offset 20 by a
  /// content tag (EXT_CE_DATA, EXT_CP_BODY, EXT_CP_NONBODY or EXT_CT_BODY), at 24 by the compressed
  /// length and from 28 by the deflated bytes, the layout that DecompressBlock and every inline
  /// inflate below expect. EXT_PAGE_COUNTERS instead heads the uncompressed counter records placed
  /// after a page body.
  /// </summary>
  private const int EXT_COMPRESSED_ELEMENT = 0x7F000000;
  private const int EXT_CE_DATA = 0x7F010000;
  private const int EXT_COMPRESSED_PAGE = 0x7F020000;
  private const int EXT_CP_NONBODY = 0x7F030000;
  private const int EXT_COMPRESSED_TABLE = 0x7F040000;
  private const int EXT_CT_BODY = 0x7F050000;
  private const int EXT_PAGE_BODY = 0x7F060000;
  private const int EXT_CP_BODY = 0x7F070000;
  private const int EXT_PAGE_COUNTERS = 0x7F080000;
  
  /// <summary>
  /// Milliseconds taken by the last GetStreamBuffer or ParseBinaryIDRF run, measured with
  /// Environment.TickCount; stays -1 until one of them completes.
  /// </summary>
  private int m_duration = -1;
  /// <summary>
  /// Restoration table mapping each element name to its restored object. A key with a null value
  /// means the name is reserved but not yet bound; ContainsInitializedEntry treats only non-null
  /// entries as restored, which decides whether a reference is resolved at once or enrolled for
  /// later.
  /// </summary>
  private Dictionary<string, ISaveable> m_rt = new Dictionary<string, ISaveable>();
  /// <summary>
  /// Pending references keyed by the name of the object being referred to; each LinkEnrollmentInfo
  /// names the requester and the property identifier to set once both objects are bound in m_rt.
  /// </summary>
  private Dictionary<string, List<LinkEnrollmentInfo>> m_links = new Dictionary<string, List<LinkEnrollmentInfo>>();
  /// <summary>
  /// Anchors restored during a walk are held here and added to the document only after link
  /// resolution, so their Elements and AttachedElements lists are already filled when AddAnchor
  /// receives them.
  /// </summary>
  private List<TAnchor> m_anchors = new List<TAnchor>();
  
  /// <summary>
  /// Only affects m_modeText, the prefix of every message sent through GetConsoleMessage.
  /// </summary>
  private bool m_drpMode = false;
  private string m_modeText = "IDRF";
    
  /// <summary>
  /// Set when a document header element is parsed: true when a random ID was read or per-page
  /// processing is off. Every body element case in ParseByteBuffer ends with IDRF set to null while
  /// it is false, so the header must come before body elements in the stream.
  /// </summary>
  private bool m_idrfBodyWasInitialized = false;
  
  /// <summary>
  /// One worker queue and one AutoResetEvent per thread, created together in ParseBinaryIDRF so the
  /// same index refers to the same worker; a single-page block for page p goes to queue p modulo
  /// Mode.ThreadsCapacity.
  /// </summary>
  private List<BinaryProcessorThreadQueue> m_queueList = new List<BinaryProcessorThreadQueue>();
  private List<System.Threading.AutoResetEvent> m_queueListARE = new List<System.Threading.AutoResetEvent>();
  
  // Mode the IDRF component is currently operating in
  private BinaryProcessorDecoderMode m_mode = null;
  
  // Current random binary randomization ID 
  private ulong? m_random_id = null;
  
  // In case a parsing thread fails, this property would be updated with the page it was working on
  private int? m_multiThreadedError = null;
  /// <summary>
  /// Guards m_multiThreadedError, which the first failing worker sets to its page number; workers
  /// read it before inflating and before each element and abort their own thread once it is set.
  /// </summary>
  private object m_multiThreadErrorStatusLockObject = new object();
  
  // In case we need to know which TIDRF object we are currently in the process of building or merging
  private TIDRF m_runningRestored = null;
  /// <summary>
  /// Set to the TIDRF restored from the most recent document header element, in both
  /// ParseByteBuffer and ParseDividedBinaryRoot.
  /// </summary>
  internal TIDRF RunningRestored {
    get {
      return m_runningRestored;
    }
    set {
      m_runningRestored = value;
    }
  }
  
  // ============================================================
  // Diagnostics functions block start -->
  
  private static int m_runningOffset = 0;
  
  // <-- Diagnostics functions block end
  // ============================================================
  
  // ============================================================
  // Header processing functions block start -->
  
  private static readonly int IDRF_VERSION = 0x01000000;
  
  // <-- Header processing functions block end
  // ============================================================
  
  public delegate void ProgressInfoDlg(int PercentageToCompletion, int PageCompleted, int TimeElapsedInTicks);
  /// <summary>
  /// Raised once per page by per-page GetStreamBuffer with a percentage, the page index and an
  /// Environment.TickCount difference, and once more at the end with 100 and page -1.
  /// </summary>
  public event ProgressInfoDlg ProgressInfoEvt;
  
  /// <summary>
  /// WriteToConsole raises this for each warning and error; with no subscriber the messages are
  /// dropped and failures show only as null results.
  /// </summary>
  public event BRIMEVEL.General.SendToConsole GetConsoleMessage;
    
  /// <summary>
  /// Parses the specified IDRF byte array (must contain a complete saved IDRF) into a TIDRF object and returns it.
  /// \param[in] SavedIDRF The IDRF contents to parse.
  /// \returns Parsed IDRF object.
  /// \see BRIMEVEL::IDRF::TIDRF
  /// </summary>
  public static TIDRF CreateFrameIDRF(byte[] SavedIDRF)
  {
    // Builds a frame TIDRF: the header, the document properties, one closed page per page
    // container with its character size and per-type element counts, and the divided binary
    // itself, without restoring any element. Returns null when a legacy page container lacks the
    // character width or height.
    TIDRF IDRF = new TIDRF();
    DividedBinary d = new DividedBinary();
    d.BuildDividedBinary(SavedIDRF);
    bool tmpIDRFWasJustCreated = false;
    { // Root elements processor block
      MemoryStream src_root = null;
      // The root needs at least a full 20-byte element header; only a deflated
      // EXT_COMPRESSED_ELEMENT root is read, and any other root leaves IDRF's header and
      // properties as the constructor made them.
      if (d.Root.Length >= 20) 
      { 
        int elementDataLength = BitConverter.ToInt32(d.Root, 4);  
        int elementPropertiesLength = BitConverter.ToInt32(d.Root, 8);
        int elementTotalLength = 20 + elementDataLength + elementPropertiesLength;
        int curRootType = BitConverter.ToInt32(d.Root, 0);
        
        if (curRootType == EXT_COMPRESSED_ELEMENT && (src_root = DecompressBlockStatic(d.Root, -1)) != null)
        {
          byte[] array_root = src_root.ToArray();
          
          int ctrRoot = 0;

          // The walk stops exactly at the end of the inflated root or at the first element whose
          // length fails IsElementLengthValid, such as a header claiming more bytes than remain.
          while (ctrRoot != array_root.Length) 
          {
            elementDataLength = BitConverter.ToInt32(array_root, ctrRoot + 4);
            elementPropertiesLength = BitConverter.ToInt32(array_root, ctrRoot + 8);
            elementTotalLength = 20 + elementDataLength + elementPropertiesLength;
            if (!IsElementLengthValid(elementTotalLength, ctrRoot, array_root.Length))
              break;
            int elementType = BitConverter.ToInt32(array_root, ctrRoot);
            switch (elementType) 
            {
              case EXT_DOCUMENT_HEADER: // TID
                bool unusedWasRestored = false;
                // The header restore receives no processor; its return value becomes
                // BinaryRandomID and its restored flag is ignored here.
                IDRF.BinaryRandomID = TIDRF.FromArray(array_root, ref IDRF, ref unusedWasRestored, null, ctrRoot, elementTotalLength);
                break;
              case EXT_DOCUMENT_BODY: // TDC
                TDocument doc = TDocument.FromArray(array_root, null, ctrRoot, elementTotalLength, false);
                // Only the document properties are copied from the parsed TDocument; none of its
                // elements are brought into IDRF.
                IDRF.Document.AddDocumentProperties(doc.GetDocumentProperties());
                break;
            }
            ctrRoot += elementTotalLength;
          } 
        }
      }
      if (src_root != null)
        src_root.Close();
    }
    for (int i = 0; i != d.PagesCount; ++i) 
    {
      BinaryPageGroup g = d.GetPageDataGroup(i);
      
      // dynamicCounters stays true when the page container carries no stored counters, in which
      // case the compressed page block is inflated further down and its elements are counted one
      // by one.
      bool dynamicCounters = true;

      tmpIDRFWasJustCreated = false;
      
      int wordCounter = 0;
      int paragraphCounter = 0;
      int tableCounter = 0;
      int metatagCounter = 0;
      int graphCounter = 0;
      int textboxCounter = 0;
      int anchorCounter = 0;
      int keywordCounter = 0;
      int imgCounter = 0;
      
      THeader curheader = null;
      TFooter curfooter = null;
      
      if (BitConverter.ToInt32(g.Container, 0) == EXT_PAGE_BODY) 
      {
        // The page container is a compressed element whose deflated length sits at offset 24 and
        // whose data starts at 28, so dataOffset is the first byte after the payload; with a
        // compressed length of 400 it is 428. ReplacePageDivided appends the counters block
        // exactly there.
        int dataOffset = BitConverter.ToInt32(g.Container, 24) + 28;
        float charWidth = -1, charHeight = -1;
        
        // An EXT_PAGE_COUNTERS block right after the payload means the counts, character size,
        // header and footer can be read from plain records without inflating anything.
        if (g.Container.Length > dataOffset 
          && BitConverter.ToInt32(g.Container, dataOffset) == EXT_PAGE_COUNTERS) 
        {
          dynamicCounters = false;
          
          // A throwaway processor holding only the document, under the name TDocument, is passed
          // to the THeader and TFooter restores so their references to the document can be looked
          // up.
          IDRFBinaryProcessor binaryProcessor = new IDRFBinaryProcessor();
          
          // Here we need to add a special TDocument entry so the parser could find it
          binaryProcessor.AddWholeEntry("TDocument", IDRF.Document);
          
          binaryProcessor.Mode = new BinaryProcessorDecoderMode();

          tmpIDRFWasJustCreated = true;

          // p starts after the 20-byte header of the counters block. Each record is tag, length
          // and value; a known tag with zero length keeps the local at its initial value and
          // advances by 8. For example a words record of length 4 at p = 448 sets wordCounter from
          // offset 456 and moves p to 460.
          for (int p = 20 + dataOffset; p < g.Container.Length; )
          {
            int l = 0;
            switch (BitConverter.ToInt32(g.Container, p))
            {
              case EXT_CHARACTER_WIDTH:
                if ((l = BitConverter.ToInt32(g.Container, p + 4)) != 0)
                  charWidth = BitConverter.ToSingle(g.Container, p + 8);
                break;
              case EXT_CHARACTER_HEIGHT:
                if ((l = BitConverter.ToInt32(g.Container, p + 4)) != 0)
                  charHeight = BitConverter.ToSingle(g.Container, p + 8);
                break;
              case EXT_METRICS_PAGE_GRAPHICS:
                l = BitConverter.ToInt32(g.Container, p + 4);
                break;
              case EXT_COUNTERS_ANCHORS:
                if ((l = BitConverter.ToInt32(g.Container, p + 4)) != 0)
                  anchorCounter = BitConverter.ToInt32(g.Container, p + 8);
                break;
              case EXT_COUNTERS_GRAPHS:
                if ((l = BitConverter.ToInt32(g.Container, p + 4)) != 0)
                  graphCounter = BitConverter.ToInt32(g.Container, p + 8);
                break;
              case EXT_COUNTERS_IMAGES:
                if ((l = BitConverter.ToInt32(g.Container, p + 4)) != 0)
                  imgCounter = BitConverter.ToInt32(g.Container, p + 8);
                break;
              case EXT_COUNTERS_KEYWORDS:
                if ((l = BitConverter.ToInt32(g.Container, p + 4)) != 0)
                  keywordCounter = BitConverter.ToInt32(g.Container, p + 8);
                break;
              case EXT_COUNTERS_METATAGS:
                if ((l = BitConverter.ToInt32(g.Container, p + 4)) != 0)
                  metatagCounter = BitConverter.ToInt32(g.Container, p + 8);
                break;
              case EXT_COUNTERS_PARAGRAPHS:
                if ((l = BitConverter.ToInt32(g.Container, p + 4)) != 0)
                  paragraphCounter = BitConverter.ToInt32(g.Container, p + 8);
                break;
              case EXT_COUNTERS_TABLES:
                if ((l = BitConverter.ToInt32(g.Container, p + 4)) != 0)
                  tableCounter = BitConverter.ToInt32(g.Container, p + 8);
                break;
              case EXT_COUNTERS_TEXTBOXES:
                if ((l = BitConverter.ToInt32(g.Container, p + 4)) != 0)
                  textboxCounter = BitConverter.ToInt32(g.Container, p + 8);
                break;
              case EXT_COUNTERS_WORDS:
                if ((l = BitConverter.ToInt32(g.Container, p + 4)) != 0)
                  wordCounter = BitConverter.ToInt32(g.Container, p + 8);
                break;
              case EXT_TPAGE_HEADER:
                if ((l = BitConverter.ToInt32(g.Container, p + 4)) != 0)
                  curheader = THeader.FromArray(g.Container, binaryProcessor, p + 8, l);
                break;
              case EXT_TPAGE_FOOTER:
                if ((l = BitConverter.ToInt32(g.Container, p + 4)) != 0)
                  curfooter = TFooter.FromArray(g.Container, binaryProcessor, p + 8, l);
                break;
              default:
                l = BitConverter.ToInt32(g.Container, p + 4);
                break;
            }
            // A negative length or one running past the container ends the scan; values already
            // read are kept.
            if (l < 0 || l > g.Container.Length - p - 8)
              break;
            p += l + 8;
          }
        }
        else// Legacy
        {
          // Legacy containers hold the size and counter records inside the deflated page body
          // instead of after it, so the whole container is inflated to read them. If inflating
          // fails nothing is read and a closed page is still added with both sizes at -1.
          MemoryStream src_header = DecompressBlockStatic(g.Container, -1);
            
          if (src_header != null) 
          {
            byte[] array_header = src_header.ToArray();
            src_header.Close();
            // Only the data part of the inflated element, from offset 20 up to 20 plus its data
            // length, holds these records; the properties part is not scanned.
            int header_length = 20 + BitConverter.ToInt32(array_header, 4);
            
            for (int q = 20; q < header_length; )
            {
              int l = 0;
              int curTypeIdent = BitConverter.ToInt32(array_header, q);
              bool shouldBreak = false;
              switch (curTypeIdent)
              {
                // A zero tag ends the record list before any length is read or checked.
                case 0:
                  shouldBreak = true;
                  break;
                case EXT_CHARACTER_WIDTH:
                  if ((l = BitConverter.ToInt32(array_header, q + 4)) != 0)
                    charWidth = BitConverter.ToSingle(array_header, q + 8);
                  break;
                case EXT_CHARACTER_HEIGHT:
                  if ((l = BitConverter.ToInt32(array_header, q + 4)) != 0)
                    charHeight = BitConverter.ToSingle(array_header, q + 8);
                  break;
                case EXT_COUNTERS_ANCHORS:
                  // Finding any counter record switches off dynamic counting, so a legacy page
                  // with stored counters is not inflated a second time for counting below.
                  dynamicCounters = false;
                  if ((l = BitConverter.ToInt32(array_header, q + 4)) != 0)
                    anchorCounter = BitConverter.ToInt32(array_header, q + 8);
                  break;
                case EXT_COUNTERS_GRAPHS:
                  dynamicCounters = false;
                  if ((l = BitConverter.ToInt32(array_header, q + 4)) != 0)
                    graphCounter = BitConverter.ToInt32(array_header, q + 8);
                  break;
                case EXT_COUNTERS_IMAGES:
                  dynamicCounters = false;
                  if ((l = BitConverter.ToInt32(array_header, q + 4)) != 0)
                    imgCounter = BitConverter.ToInt32(array_header, q + 8);
                  break;
                case EXT_COUNTERS_KEYWORDS:
                  dynamicCounters = false;
                  if ((l = BitConverter.ToInt32(array_header, q + 4)) != 0)
                    keywordCounter = BitConverter.ToInt32(array_header, q + 8);
                  break;
                case EXT_COUNTERS_METATAGS:
                  dynamicCounters = false;
                  if ((l = BitConverter.ToInt32(array_header, q + 4)) != 0)
                    metatagCounter = BitConverter.ToInt32(array_header, q + 8);
                  break;
                case EXT_COUNTERS_PARAGRAPHS:
                  dynamicCounters = false;
                  if ((l = BitConverter.ToInt32(array_header, q + 4)) != 0)
                    paragraphCounter = BitConverter.ToInt32(array_header, q + 8);
                  break;
                case EXT_COUNTERS_TABLES:
                  dynamicCounters = false;
                  if ((l = BitConverter.ToInt32(array_header, q + 4)) != 0)
                    tableCounter = BitConverter.ToInt32(array_header, q + 8);
                  break;
                case EXT_COUNTERS_TEXTBOXES:
                  dynamicCounters = false;
                  if ((l = BitConverter.ToInt32(array_header, q + 4)) != 0)
                    textboxCounter = BitConverter.ToInt32(array_header, q + 8);
                  break;
                case EXT_COUNTERS_WORDS:
                  dynamicCounters = false;
                  if ((l = BitConverter.ToInt32(array_header, q + 4)) != 0)
                    wordCounter = BitConverter.ToInt32(array_header, q + 8);
                  break;
                default:
                  l = BitConverter.ToInt32(array_header, q + 4);
                  break;
              }
              if (shouldBreak) break;
              if (l < 0 || l > array_header.Length - q - 8) break;
              q += l + 8;
            }
            // Both character dimensions are required in the legacy format; a missing one makes the
            // whole method return null rather than a partial frame.
            if (charWidth == -1 || charHeight == -1)
              return null;
          }
        }
        
        // Add blank page instance with the right dimensions.
        IDRF.Document.AddClosedPage(charWidth, charHeight, 0, 0);
      }

      // Counters should be calculated
      if (dynamicCounters && BitConverter.ToInt32(g.Page, 0) == EXT_COMPRESSED_PAGE) 
      {
        // Only pages without stored counters reach here: the non-body block is inflated and every
        // element header is read for its tag, stepping by its total length, to count elements by
        // type. Unknown tags are stepped over uncounted.
        MemoryStream src_page = DecompressBlockStatic(g.Page, -1);

        if (src_page != null) 
        {
          byte[] array_page = src_page.ToArray();
          src_page.Close();
          int ctrPage = 0;
          while (ctrPage < array_page.Length) 
          {
            int elementDataLength = BitConverter.ToInt32(array_page, ctrPage + 4);
            int elementPropertiesLength = BitConverter.ToInt32(array_page, ctrPage + 8);
            int elementTotalLength = 20 + elementDataLength + elementPropertiesLength;
            if (!IsElementLengthValid(elementTotalLength, ctrPage, array_page.Length))
              break;
            int elementType = BitConverter.ToInt32(array_page, ctrPage);
            switch (elementType) 
            {
              case EXT_WORD:
                // Words are counted straight onto the page's ElementCounts, while the other kinds
                // go into locals that are written after the loop.
                ++IDRF.Document.GetPageWithoutRestoring(i).ElementCounts.WordsCount;
                break;
              case EXT_IMAGE:
                ++imgCounter;
                break;
              case EXT_PARAGRAPH:
                ++paragraphCounter;
                break;
              case EXT_KEYWORD:
                ++keywordCounter;
                break;
              case EXT_TABLE:
                ++tableCounter;
                break;
              case EXT_METATAG:
                ++metatagCounter;
                break;
              case EXT_GRAPH:
                ++graphCounter;
                break;
              case EXT_TEXTBOX:
                ++textboxCounter;
                break;
              case EXT_ANCHOR:
                ++anchorCounter;
                break;
            }
            ctrPage += elementTotalLength;
          }
        }
      }
      
      // With stored counters the word count comes from its record; with dynamic counting it was
      // already incremented on the page above, so it is not overwritten here.
      if (!dynamicCounters)
        IDRF.Document.GetPageWithoutRestoring(i).ElementCounts.WordsCount = wordCounter;
      
      // Header and footer are set only for the counters-block format; legacy containers provide
      // neither.
      if (tmpIDRFWasJustCreated) {
        IDRF.Document.GetPageWithoutRestoring(i).Header = curheader;
        IDRF.Document.GetPageWithoutRestoring(i).Footer = curfooter;
      }
      
      // Every other kind is written for each page, so a page with none of a kind gets an explicit
      // count of zero.
      IDRF.Document.GetPageWithoutRestoring(i).ElementCounts.SetCount(typeof(TImage), imgCounter);
      
      IDRF.Document.GetPageWithoutRestoring(i).ElementCounts.SetCount(typeof(TParagraph), paragraphCounter);
      IDRF.Document.GetPageWithoutRestoring(i).ElementCounts.SetCount(typeof(TKeyword), keywordCounter);
      IDRF.Document.GetPageWithoutRestoring(i).ElementCounts.SetCount(typeof(TTable), tableCounter);
      IDRF.Document.GetPageWithoutRestoring(i).ElementCounts.SetCount(typeof(TMetaTag), metatagCounter);
      IDRF.Document.GetPageWithoutRestoring(i).ElementCounts.SetCount(typeof(TGraph), graphCounter);
      IDRF.Document.GetPageWithoutRestoring(i).ElementCounts.SetCount(typeof(TTextBox), textboxCounter);
      IDRF.Document.GetPageWithoutRestoring(i).ElementCounts.SetCount(typeof(TAnchor), anchorCounter);
    }
    // The page containers
    IDRF.Document.ForceSetDividedBinary(d);
    return IDRF;
  }
  
  /// Instructs the parser to run in DRP or IDRF mode, depending on the supplied argument
  public bool DRPMode {
  get {
      return m_drpMode;
    }
    set 
    {
      // Setting the mode only changes the message prefix used by WriteToConsole.
      m_drpMode = value;         
      m_modeText = (value) ? "DRP (IDRF)" : "IDRF";
    }
  }

  /// A symbolic representation of the mode the IDRF component is currently operating in.
  /// See BRIMEVEL::IDRF::BinaryProcessorDecoderMode.
  public BinaryProcessorDecoderMode Mode {
    // GetReferenceOrEnroll locks on this mode's CommonLockObject, so it must be non-null whenever
    // element restores call back into the processor; ParseBinaryIDRF sets it from its argument.
    get {
      return m_mode;
    }
    set {
      m_mode = value;
    }
  }
  
  // ============================================================
  // Delayed scheduling for first pass functions block start -->
  
  /// <summary>
  /// Specifies the current object that requires the object reference by the the second argument in some tree-ordering manner. This method should be called only from within the BRIMEVEL::COMMON::BinaryFormat::ISaveable::SetPropertyValue method supplied by an object of BRIMEVEL::COMMON::BinaryFormat::ISaveable type.
  /// \param[in] RequiredObjectName The name of the element being assisgned as value.
  /// \param[in] Requester The name of the object requesting the required element.
  /// \param[in] Identifier The property identifier of the required element. 
  /// </summary>
  public void AddLinkToEnroll(string RequiredObjectName, string Requester, int Identifier)
  {
    // The first request for a name creates its list; further requests, even repeated ones from the
    // same requester, are appended, and each one is applied when links are resolved.
    if (!m_links.ContainsKey(RequiredObjectName))
      m_links.Add(RequiredObjectName, new List<LinkEnrollmentInfo>());
    m_links[RequiredObjectName].Add(new LinkEnrollmentInfo(Requester, Identifier));
  }

  /// <summary>
  /// Returns the object restored under RequiredObjectName; when it isn't restored yet, registers
  /// the link (see AddLinkToEnroll) and returns null. Check and registration share one lock, so
  /// another reader cannot restore the object in between.
  /// </summary>
  internal ISaveable GetReferenceOrEnroll(string RequiredObjectName, string Requester, int Identifier)
  {
    // ContainsInitializedEntry takes the same lock again on this thread; C# locks are re-entrant,
    // so the nested lock does not block.
    lock (Mode.CommonLockObject)
    {
      if (ContainsInitializedEntry(RequiredObjectName, Mode))
        return GetReference(RequiredObjectName);
      AddLinkToEnroll(RequiredObjectName, Requester, Identifier);
      return null;
    }
  }

  // <-- Delayed scheduling for first pass functions block end
  // ============================================================
  
  // ============================================================
  // Profiling features block start -->
  
  /// <summary>
  /// The number of milliseconds the last BRIMEVEL::IDRF::IDRFBinaryProcessor::GetStreamBuffer or BRIMEVEL::IDRF::IDRFBinaryProcessor::GetBinaryBuffer operation took. Returns -1 if a saving operation hasn't been executed yet.
  /// </summary>
  public int LastOperationDuration 
  {
    // ParseBinaryIDRF also writes m_duration, so right after a parse this reports the parse time.
    get {
      return m_duration;
    }
  }

  // <-- Profiling features block end
  // ============================================================
  
  /// <summary>
  /// Returns the IDRF version compiled into the BRIMEVEL::IDRF::IDRFBinaryProcessor object.
  /// </summary>
  public int GetIDRFVersion() {
    return IDRF_VERSION;
  }

  /// <summary>
  /// Serializes the supplied IDRF.
  /// \param[in] IDRF IDRF object to save.
  /// \param[in] BinaryProcessorFlags Output processing options as listed in BRIMEVEL::IDRF::BinaryProcessorFlagsEnum.
  /// \returns A byte array containing the binary IDRF data.
  /// \see BRIMEVEL::IDRF::TIDRF
  /// </summary>
  public byte[] GetBinaryBuffer(TIDRF IDRF, BinaryProcessorFlagsEnum BinaryProcessorFlags)
  {
    // A null stream from GetStreamBuffer, which stands for any exception during saving, becomes a
    // null array.
    MemoryStream out_buffer = GetStreamBuffer(IDRF, BinaryProcessorFlags);
    return (out_buffer != null) ? out_buffer.ToArray() : null;
  }

  /// <summary>
  /// Serializes the supplied IDRF.
  /// \param[in] IDRF IDRF object to save.
  /// \param[in] BinaryProcessorFlags Output processing options as listed in BRIMEVEL::IDRF::BinaryProcessorFlagsEnum.
  /// \returns A MemoryStream object containing the binary IDRF data.
  /// \see BRIMEVEL::IDRF::TIDRF
  /// </summary>
  public MemoryStream GetStreamBuffer(TIDRF IDRF, BinaryProcessorFlagsEnum BinaryProcessorFlags)
  {
    // Every exception thrown while saving is caught at the end and turned into a null result; no
    // message is sent.
    try
    {
      // Environment.TickCount is in milliseconds; the difference is stored in m_duration at each
      // successful return.
      int m_begin = Environment.TickCount;

      int firstSignature = 0;

      int v = GetIDRFVersion();
      byte[] ver = BitConverter.GetBytes(v);

      // DateTime.ToBinary yields a long, so the timestamp takes 8 bytes.
      byte[] t_marker = BitConverter.GetBytes(DateTime.Now.ToBinary());
      // Only the low 16 bits of the flags are kept, widened back to 4 bytes; readers cast the
      // stored int to short the same way before testing flags.
      byte[] flags = BitConverter.GetBytes((int)(short)BinaryProcessorFlags);

      // The tag is 5 ASCII bytes including its terminator; oflag is 14 bytes.
      byte[] idrf_project = Encoding.ASCII.GetBytes("IDRF\0");
      byte[] oflag = Encoding.ASCII.GetBytes("SR\0PP\0SOLDEZO\0");
      // s_int32 counts the prologue bytes after the tag and this length field: 4 + 8 + 4 + 14 + 64
      // = 94. Readers add 9 (5 for the tag, 4 for this field) to get 103, where the elements
      // begin.
      byte[] s_int32 = BitConverter.GetBytes(ver.Length + t_marker.Length + flags.Length + oflag.Length + 64);

      // preTotalLength is the full prologue, 103 bytes: tag at 0, length at 5, version at 9,
      // timestamp at 13, flags at 21, a 64-byte signature slot at 25 and oflag at 89. The
      // integrity hash covers only the bytes from 103 on.
      int preTotalLength = idrf_project.Length + s_int32.Length + ver.Length
        + t_marker.Length + flags.Length + oflag.Length + 64;

      bool isPerPage = ((BinaryProcessorFlags & BinaryProcessorFlagsEnum.PerPageProcessing) 
        == BinaryProcessorFlagsEnum.PerPageProcessing);
      
      // The header and the document are serialized once here and used by both layouts.
      byte[] idrfheader = IDRF.ToArray();

      byte[] document = IDRF.Document.ToArray();
      
      int pages = IDRF.Document.PagesCount;
      int tables = IDRF.Document.TablesCount;
      int images = IDRF.Document.ImagesCount;
      
      int prevRootLength = 0;

      // Single-block layout: all records are gathered first so the total size is known before any
      // output buffer is allocated.
      if (!((BinaryProcessorFlags & BinaryProcessorFlagsEnum.PerPageProcessing) 
        == BinaryProcessorFlagsEnum.PerPageProcessing))
      {
        byte[] outDump = null;
        List<byte[]> pagesRecords = new List<byte[]>();
        int pagesLength = 0;
        int dumpLength = 0;
        int imagesStartID = 0;

        byte[] tmpBufferFirst;

        // Two records per page, the page and its counters, so the images start at index 2 × pages;
        // with 3 pages they begin at index 6.
        for (int i = 0; i != pages; ++i) 
        {
          tmpBufferFirst = IDRF.Document.GetPageWithoutRestoring(i).ToArray();
          
          pagesRecords.Add(tmpBufferFirst);
          
          pagesLength += tmpBufferFirst.Length;

          byte[] tmpBufferSecond = IDRF.Document.GetPageWithoutRestoring(i).GetCountersArray();

          pagesRecords.Add(tmpBufferSecond);
          
          pagesLength += tmpBufferSecond.Length;
        }

        int ParagraphsCount = IDRF.Document.ParagraphsCount;
        int KeywordsCount = IDRF.Document.KeywordsCount;
        int MetaTagsCount = IDRF.Document.MetaTagsCount;
        int GraphsCount = IDRF.Document.GraphsCount;
        int TextBoxsCount = IDRF.Document.TextBoxsCount;
        int AnchorsCount = IDRF.Document.AnchorsCount;
        int WordsCount = 0;
        
        for (int i = 0; i != IDRF.Document.WordsCount; ++i) {
          WordsCount++;
        }
        
        // imagesStartID marks where image records begin in pagesRecords, which the compressed
        // branch uses to keep images out of the deflated part.
        imagesStartID = pagesRecords.Count;

        // Image sizes are summed into dumpLength as well, the size of the raw image tail placed
        // after the deflated body.
        List<TImage> curImageSet = IDRF.Document.GetAllElementsByType<TImage>();

        foreach (TImage img in curImageSet) 
        {
          byte[] bi = img.ToArray();
          pagesRecords.Add(bi);
          pagesLength += bi.Length;
          dumpLength += bi.Length;
        }
        
        // The remaining kinds follow in a fixed order: paragraphs, keywords, tables, metatags,
        // graphs, textboxes and anchors; a reader of this layout meets them in that order.
        List<TParagraph> curParagraphsSet = IDRF.Document.GetAllElementsByType<TParagraph>();

        foreach (TParagraph p in curParagraphsSet)
        {
          byte[] tmpBuf = p.ToArray();
          pagesRecords.Add(tmpBuf);
          pagesLength += tmpBuf.Length;
        }

        List<TKeyword> curKeywordsSet = IDRF.Document.GetAllElementsByType<TKeyword>();

        foreach (TKeyword kw in curKeywordsSet) 
        {
          byte[] tmpBuf = kw.ToArray();
          pagesRecords.Add(tmpBuf);
          pagesLength += tmpBuf.Length;
        }

        List<TTable> curTableSet = IDRF.Document.GetAllElementsByType<TTable>();

        foreach (TTable tbl in curTableSet)
        {
          byte[] tmpBuf = tbl.ToArray();
          pagesRecords.Add(tmpBuf);
          pagesLength += tmpBuf.Length;
        }

        List<TMetaTag> curMetaTagsSet = IDRF.Document.GetAllElementsByType<TMetaTag>();

        foreach (TMetaTag mt in curMetaTagsSet)
        {
          byte[] tmpBuf = mt.ToArray();
          pagesRecords.Add(tmpBuf);
          pagesLength += tmpBuf.Length;
        }

        List<TGraph> curGraphSet = IDRF.Document.GetAllElementsByType<TGraph>();

        foreach (TGraph tg in curGraphSet)
        {
          byte[] tmpBuf = tg.ToArray();
          pagesRecords.Add(tmpBuf);
          pagesLength += tmpBuf.Length;
        }

        List<TTextBox> curTextbox = IDRF.Document.GetAllElementsByType<TTextBox>();
        
        foreach (TTextBox tb in curTextbox)
        {
          byte[] tmpBuf = tb.ToArray();
          pagesRecords.Add(tmpBuf);
          pagesLength += tmpBuf.Length;
        }
        
        List<TAnchor> curAnchorSet = IDRF.Document.GetAllElementsByType<TAnchor>();

        foreach (TAnchor ta in curAnchorSet)
        {
          byte[] tmpBuf = ta.ToArray();
          pagesRecords.Add(tmpBuf);
          pagesLength += tmpBuf.Length;
        }

        prevRootLength = 0;

        // Deflate unless the uncompressed format is asked for; forced image compression deflates
        // in any case.
        if ((BinaryProcessorFlags & BinaryProcessorFlagsEnum.ForceTImageCompression) 
          == BinaryProcessorFlagsEnum.ForceTImageCompression 
          || (BinaryProcessorFlags & BinaryProcessorFlagsEnum.SaveUncompressed) 
          != BinaryProcessorFlagsEnum.SaveUncompressed)
        {
          // Deflate everything except the images
          outDump = new byte[idrfheader.Length + document.Length + pagesLength - dumpLength];

          // Here the body starts at offset 0 with no prologue space, because this buffer is
          // deflated as a whole and the prologue is placed in front of the compressed result
          // afterwards. Its size leaves out dumpLength, as the images are copied elsewhere.
          Buffer.BlockCopy(idrfheader, 0, outDump, 0, idrfheader.Length);

          Buffer.BlockCopy(document, 0, outDump, idrfheader.Length, document.Length);
          prevRootLength = idrfheader.Length + document.Length;

          // Page and counter records, indices 0 to imagesStartID − 1, go straight after the header
          // and document.
          for (int i = 0; i < imagesStartID; ++i)
          {
            Buffer.BlockCopy(pagesRecords[i], 0, outDump, prevRootLength, pagesRecords[i].Length);
            prevRootLength += pagesRecords[i].Length;
          }
          
          // Keep the images (typically incompressible) apart
          byte[] outDumpCompressed = new byte[dumpLength];

          int iter = 0;
          // hardLimit relies on ImagesCount matching the number of image records added above; with
          // 2 pages and 3 images, indices 4 to 6 are copied into outDumpCompressed, the raw image
          // tail.
          int hardLimit = imagesStartID + images;
          for (int i = imagesStartID; i < hardLimit; ++i) {
            Buffer.BlockCopy(pagesRecords[i], 0, outDumpCompressed, iter, pagesRecords[i].Length);
            iter += pagesRecords[i].Length;
          }

          // finally, compress them with the deflate
          for (int i = hardLimit; i < pagesRecords.Count; ++i) 
          {
            // Records after the images continue the body right where the page records ended, so
            // the deflated data reads header, document, pages, then the other element kinds
            // without images.
            Buffer.BlockCopy(pagesRecords[i], 0, outDump, prevRootLength, pagesRecords[i].Length);
            prevRootLength += pagesRecords[i].Length;
          }
          
          // Closing the DeflateStream flushes its last block into ms; MemoryStream.ToArray still
          // works after the stream is closed.
          MemoryStream ms = new MemoryStream();
          DeflateStream zs = new DeflateStream(ms, CompressionMode.Compress); 

          zs.Write(outDump, 0, outDump.Length);
          zs.Flush(); 
          zs.Close();
            
          byte[] tmpBuf = ms.ToArray();
          ElementWriter ew = new ElementWriter();
          
          // outLen is the size ElementWriter reports for a data element holding the deflated
          // bytes; it serves as the container's data length and sizes the final buffer.
          int outLen = ew.GetExpectedBufferLength(new byte[][] {tmpBuf});
                
          // Final size is prologue + container header + data element + raw images; for example 103
          // + 20 + 5000 + 12000 = 17123 bytes.
          outDump = new byte[preTotalLength + 20 + outLen + dumpLength];
          
          // The container header goes right after the prologue with zero properties length and
          // page range 0 to 0; its data element follows at preTotalLength + 20.
          ew.SetRunningOffset(preTotalLength);
          
          ew.WriteHeader(outDump, 
            EXT_COMPRESSED_ELEMENT, 
            outLen, 
            0, 0, 0);
  
          // mark the compressed element
          ew.SetRunningOffset(preTotalLength + 20);
          ew.WriteDataElement(tmpBuf, outDump, 
            EXT_CE_DATA
             );
  
          // finally, append incompressable images
          Buffer.BlockCopy(outDumpCompressed, 0, 
            outDump, preTotalLength + 20 + outLen, outDumpCompressed.Length);
        }
        else
        {
          // No compression
          outDump = new byte[preTotalLength + idrfheader.Length + document.Length + pagesLength];

          // Uncompressed layout: header, document, then every record in pagesRecords order, images
          // included, directly after the prologue space.
          prevRootLength = preTotalLength;

          Buffer.BlockCopy(idrfheader, 0, outDump, prevRootLength, idrfheader.Length);
        
          prevRootLength += idrfheader.Length;

          Buffer.BlockCopy(document, 0, outDump, prevRootLength, document.Length);
          
          prevRootLength += document.Length;
          
          foreach(byte[] bTmp in pagesRecords) {
            Buffer.BlockCopy(bTmp, 0, outDump, prevRootLength, bTmp.Length);
            prevRootLength += bTmp.Length;
          }
        }
        
        // Both branches leave the first preTotalLength bytes zero, so the prologue is written last
        // over that space.
        prevRootLength = 0;
        
        // Populate the header block.
        Buffer.BlockCopy(idrf_project, 0, outDump, prevRootLength, idrf_project.Length);
        prevRootLength += idrf_project.Length;
        Buffer.BlockCopy(s_int32, 0, outDump, prevRootLength, s_int32.Length);
        prevRootLength += s_int32.Length;
        Buffer.BlockCopy(ver, 0, outDump, prevRootLength, ver.Length);
        prevRootLength += ver.Length;
        Buffer.BlockCopy(t_marker, 0, outDump, prevRootLength, t_marker.Length);
        prevRootLength += t_marker.Length;
        Buffer.BlockCopy(flags, 0, outDump, prevRootLength, flags.Length);
        // firstSignature is 25, the start of the 64-byte signature slot; oflag goes 64 bytes
        // later, at 89.
        firstSignature = prevRootLength + flags.Length;

        prevRootLength = firstSignature + 64;

        Buffer.BlockCopy(oflag, 0, outDump, prevRootLength, oflag.Length);

        if (!((BinaryProcessorFlags & BinaryProcessorFlagsEnum.IgnoreIntegrityCheck) 
          == BinaryProcessorFlagsEnum.IgnoreIntegrityCheck)) 
        {
          // The SHA-256 digest of everything after the prologue fills the first 32 bytes of the
          // signature slot; ParseBinaryIDRF and SealIntegrityHash use the same range and offset.
          // With IgnoreIntegrityCheck the slot stays zero.
          byte[] md5 = new SHA2Cw(SHA2CwHashVariant.SHA256).ComputeHash(outDump, preTotalLength, 
            outDump.Length - preTotalLength);
          Buffer.BlockCopy(md5, 0, outDump, firstSignature, md5.Length);
        }
        m_duration = Environment.TickCount - m_begin;

        return new MemoryStream(outDump);
      }
      else
      {
        MemoryStream ms = null;
        try
        {
          // perPageBegin times the page loop for the progress events, separately from m_begin.
          int perPageBegin = Environment.TickCount;
          
          ms = new MemoryStream();
          
          // Automatic decompression is enabled under the BinaryProcessor_GetStreamBuffer owner for
          // the whole save and released in the finally below, also when serialization throws.
          IDRF.Document.SetAutoDecompression(MutexProcessors.BinaryProcessor_GetStreamBuffer);
          
          int ctr = 0;
          
          // The prologue is written in the same order and at the same offsets as in the
          // single-block layout; ctr ends at 25, the signature position.
          ms.Write(idrf_project, 0, idrf_project.Length);
          ctr += idrf_project.Length;
          
          ms.Write(s_int32, 0, s_int32.Length);
          ctr += s_int32.Length;
          
          ms.Write(ver, 0, ver.Length);
          ctr += ver.Length;
          
          ms.Write(t_marker, 0, t_marker.Length);
          ctr += t_marker.Length;
          
          ms.Write(flags, 0, flags.Length);
          firstSignature = ctr += flags.Length;
          
          // postSignature, offset 57, is where the page count is stored at the end, in the second
          // half of the signature slot.
          int postSignature = firstSignature + 32;
          
          // 64 zero bytes reserve the signature slot; the hash and the page count are written into
          // it after all elements.
          ms.Write(new byte[64], 0, 64);
          
          ms.Write(oflag, 0, oflag.Length);
          
          ElementWriter ew = new ElementWriter();
          // The root container holds the header and the document and is marked as covering pages 0
          // to PagesCount − 1.
          ew.WriteCompressedElement(ms, EXT_COMPRESSED_ELEMENT, EXT_CE_DATA, 0, IDRF.Document.PagesCount - 1, new byte[][] { idrfheader, document });
          
          // Integer percentage per page: 95 / 10 pages gives 9, so page i reports 9 × i; beyond 95
          // pages the step is 0. The final event reports 100.
          int progressTicks = (pages == 0) ? 100 : Convert.ToInt32((95 / pages));
          for (int i = 0; i != pages; ++i) {

            TPage curPage = IDRF.Document.GetPageWithoutRestoring(i);
            byte[] curbin = curPage.ToArray();
            
            // The page mutex is released as soon as the page body has been serialized.
            IDRF.Document.MutexRelease(i, MutexProcessors.BinaryProcessor_GetStreamBuffer);
            
            ew.WriteCompressedElement(ms, EXT_PAGE_BODY, EXT_CP_BODY, i, i, new byte[][] { curbin });
          }

          // Images are written raw, without a container, between the page bodies and the per-page
          // compressed blocks.
          List<TImage> curImageSet = IDRF.Document.GetAllElementsByType<TImage>();

          foreach (TImage img in curImageSet) 
          {
            byte[] curbin = img.ToArray();
            ms.Write(curbin, 0, curbin.Length);
          }

          // Next, remaining elements.
          for (int i = 0; i != pages; ++i) 
          {
            // Each page's words, paragraphs, keywords, graphs, textboxes, anchors and metatags are
            // gathered into one stream in that order, the same order ReplacePage uses, and written
            // as one compressed EXT_CP_NONBODY block covering that single page.
            MemoryStream elstr = new MemoryStream();
            TElementsCollection curCollection = IDRF.Document.GetElementsCollectionForPage(i);
            
            foreach (TWord w in curCollection.Words) 
            {
              byte[] curbin = w.ToArray();
              elstr.Write(curbin, 0, curbin.Length);
            }

            foreach (TParagraph p in curCollection.Paragraphs) 
            {
              byte[] curbin = p.ToArray();
              elstr.Write(curbin, 0, curbin.Length);
            }
            
            foreach (TKeyword kw in curCollection.Keywords) 
            {
              byte[] curbin = kw.ToArray();
              elstr.Write(curbin, 0, curbin.Length);
            }
            
            foreach (TGraph graph in curCollection.Graphs) 
            {
              byte[] curbin = graph.ToArray();
              elstr.Write(curbin, 0, curbin.Length);
            }

            foreach (TTextBox textbox in curCollection.Textboxes)
            {
              byte[] curbin = textbox.ToArray();
              elstr.Write(curbin, 0, curbin.Length);
            }
            
            foreach (TAnchor anchor in curCollection.Anchors)
            {
              byte[] curbin = anchor.ToArray();
              elstr.Write(curbin, 0, curbin.Length);
            }

            foreach (TMetaTag metaTag in curCollection.Metatags) 
            {
              byte[] curbin = metaTag.ToArray();
              elstr.Write(curbin, 0, curbin.Length);
            }

            IDRF.Document.MutexRelease(i, MutexProcessors.BinaryProcessor_GetStreamBuffer);
            ew.WriteCompressedElement(ms, EXT_COMPRESSED_PAGE, EXT_CP_NONBODY, i, i, elstr);
            int progressTime = Environment.TickCount - perPageBegin;
            // Progress for page i is raised after its block is written, with the time elapsed
            // since perPageBegin.
            if (ProgressInfoEvt != null)
              ProgressInfoEvt(progressTicks * i, i, progressTime);
          }
          
          // Each table becomes its own compressed block carrying its start and end page, so
          // ReplacePage and DeleteTableFromBinaryBuffer can find tables by the start page at
          // offset 12 without inflating them.
          List<TTable> curTableSet = IDRF.Document.GetAllElementsByType<TTable>();

          foreach (TTable tab in curTableSet) 
          {
            byte[] curbin = tab.ToArray();
            ew.WriteCompressedElement(ms, EXT_COMPRESSED_TABLE, EXT_CT_BODY, tab.Location.StartPage, tab.Location.EndPage, new byte[][] { curbin });
          }
          
          // perPageBegin is reset just before the final event, so its time argument covers only
          // the gap between these two statements.
          perPageBegin = Environment.TickCount;
          if (ProgressInfoEvt != null)
            ProgressInfoEvt(100, -1, Environment.TickCount - perPageBegin);
          
          if (!((BinaryProcessorFlags & BinaryProcessorFlagsEnum.IgnoreIntegrityCheck) 
            == BinaryProcessorFlagsEnum.IgnoreIntegrityCheck)) 
          {
            // Hash everything that follows the header.
            ms.Seek(preTotalLength, SeekOrigin.Begin);
            // ComputeHash reads the stream from the current position, 103, to its end, the same
            // range the parser checks.
            byte[] md5 = new SHA2Cw(SHA2CwHashVariant.SHA256).ComputeHash(ms);

            ms.Seek(firstSignature, SeekOrigin.Begin);
            ms.Write(md5, 0, md5.Length);
          }
          
          // Finally, append seal information
          ms.Seek(postSignature, SeekOrigin.Begin);

          // The page count is written after hashing; it lies inside the prologue, outside the
          // hashed range, so the stored hash stays valid.
          ms.Write(BitConverter.GetBytes(IDRF.Document.PagesCount), 0, sizeof(int));
          
          // The stream is rewound so the caller reads from the first byte.
          ms.Seek(0, SeekOrigin.Begin);
          m_duration = Environment.TickCount - m_begin;

          return ms;
          
        }
        finally
        {
          IDRF.Document.ReleaseAutoDecompression(MutexProcessors.BinaryProcessor_GetStreamBuffer);
        }
      }
    }
    catch (Exception)
    {
      return null;
    }

  }

  /// <summary>
  /// Deletes a TTable block from the byte-buffer IDRF. Only page-based IDRFs are supported.
  /// \param[in] ByteBuffer The original binary IDRF.
  /// \param[in] TableName The name of the table to purge.
  /// \param[in] TableStartPage The table start page coordinate.
  /// \param[in] TableEndPage The table end page coordinate. 
  /// </summary>
  public byte[] DeleteTableFromBinaryBuffer(byte[] ByteBuffer, string TableName, int TableStartPage, int TableEndPage)
  {
    // 40 bytes is the smallest accepted buffer, and the first four bytes must read IDRF; anything
    // else yields null.
    if (ByteBuffer == null || ByteBuffer.Length < 40)
      return null;

    if (Encoding.ASCII.GetString(ByteBuffer, 0, 
      "IDRF".Length) != "IDRF")
      return null;
    
    try
    {
      // HEADER SIZE: lets calculate the header length.
      BinaryProcessorFlagsEnum flags = (BinaryProcessorFlagsEnum)(short) BitConverter.ToInt32(ByteBuffer, 21);
      
      // Separate table blocks exist only in the per-page layout; single-block buffers are rejected
      // with null.
      if (!((flags & BinaryProcessorFlagsEnum.PerPageProcessing) 
        == BinaryProcessorFlagsEnum.PerPageProcessing))
        return null;
        
      // The length field at offset 5 plus 9 gives the prologue size, 103 for buffers written by
      // GetStreamBuffer.
      int idrf_header_length = BitConverter.ToInt32(ByteBuffer, 5) + 9;
      int ctr = idrf_header_length;

      // Top-level blocks are walked by their total length, 20 plus data length plus properties
      // length.
      while (ctr < ByteBuffer.Length) 
      {
        int data_length = BitConverter.ToInt32(ByteBuffer, ctr + 4);
        int tables_length = BitConverter.ToInt32(ByteBuffer, ctr + 8);
        
        int doc_element_length = 20 + data_length + tables_length;
          
        int curElem = BitConverter.ToInt32(ByteBuffer, ctr);
        switch (curElem) 
        {       
          case EXT_COMPRESSED_TABLE:
            // Only compressed tables with EXT_CT_BODY content whose page range equals both given
            // pages are inflated and checked by name.
            if (BitConverter.ToInt32(ByteBuffer, ctr + 20) == EXT_CT_BODY) 
            {
              int tblStart = BitConverter.ToInt32(ByteBuffer, ctr + 12);
              int tblEnd = BitConverter.ToInt32(ByteBuffer, ctr + 16);
              // Last check
              if (tblStart == TableStartPage && tblEnd == TableEndPage)
              {
                // Compressed length at +24 and deflated bytes from +28, as in every container.
                int cmpLength = BitConverter.ToInt32(ByteBuffer, ctr + 20 + sizeof(int));
                int dataStart = ctr + 20 + sizeof(int) * 2;
                byte[] bufpartdec = null;
                
                try
                {
                  DeflateStream gzip = new DeflateStream(
                    new MemoryStream(ByteBuffer, dataStart, 
                      cmpLength), 
                    CompressionMode.Decompress);
                  
                  MemoryStream data = new MemoryStream();
                    
                  byte[] buffer = new byte[8192];
                  int len;
                  while ((len = gzip.Read(buffer, 0, 1024)) != 0) 
                    data.Write(buffer, 0, len);

                  bufpartdec = data.ToArray();
                  gzip.Close(); data.Close();
                  
                  // ELEMENTS
                  int idrf_elem_length = BitConverter.ToInt32(bufpartdec, sizeof(int));
                  // The inflated table element's data part spans offsets 20 to 20 plus its data
                  // length; only that range is scanned for the name record, and an element with
                  // neither data nor properties is skipped.
                  int idrf_elem_props_length = BitConverter.ToInt32(bufpartdec, sizeof(int) * 2);
                  int idrf_elt_length = idrf_elem_length + sizeof(int) * 5;
                  
                  int idrf_element_length = idrf_elt_length + idrf_elem_props_length;
                  
                  if (idrf_elem_length + idrf_elem_props_length > 0)
                  {
                    int ctr_idrf_elements = 20;
                    while (ctr_idrf_elements < idrf_elt_length)
                    {
                      int cur_tbl_elem_length = 0, cur_tbl_elem_type = 0;
                      cur_tbl_elem_type = BitConverter.ToInt32(bufpartdec, ctr_idrf_elements);
                      bool shouldBreak = false;
                      switch (cur_tbl_elem_type)
                      {
                        case EXT_TABLE_NAME:
                          // Records here are tag, byte length and value; the table name is UTF-16,
                          // so a 5-character name has a length of 10.
                          if ((cur_tbl_elem_length = BitConverter.ToInt32(bufpartdec, ctr_idrf_elements + 4)) != 0)
                          {
                            // The stored name must equal TableName exactly, by ordinal string
                            // comparison.
                            if (Encoding.Unicode.GetString(bufpartdec, ctr_idrf_elements + 8, 
                              cur_tbl_elem_length) == TableName)
                            {
                              // We need to purge this one.
                              byte[] purgedByteBuffer = new byte[ByteBuffer.Length - doc_element_length];
                              
                              // The whole top-level block is cut out: bytes before ctr are kept
                              // and the tail after the block slides down. With a 1000-byte buffer
                              // and a 200-byte block at 600, the result is 800 bytes, the old
                              // bytes 800–999 now at 600.
                              Buffer.BlockCopy(ByteBuffer, 0, purgedByteBuffer, 0, ctr);
                              
                              Buffer.BlockCopy(ByteBuffer, ctr + doc_element_length, 
                                purgedByteBuffer, ctr, ByteBuffer.Length - doc_element_length - ctr);
              
                              // The hash is recomputed, since the parser checks it over the
                              // changed body.
                              return SealIntegrityHash(purgedByteBuffer);
                            }
                            else
                              shouldBreak = true;
                          }
                          break;
                        default:
                          cur_tbl_elem_length = BitConverter.ToInt32(bufpartdec, ctr_idrf_elements + 4);
                          break;
                      }
                      
                      // The first name record decides: a different name ends the scan of this
                      // table and the walk moves on to the next block.
                      if (shouldBreak)
                        break;
                      
                      // A record length that leaves the inflated data aborts with null.
                      if (cur_tbl_elem_length < 0 || cur_tbl_elem_length > bufpartdec.Length - ctr_idrf_elements - 8)
                        return null;
                      ctr_idrf_elements += cur_tbl_elem_length + 8;
                    }
                  }
                }
                catch (Exception) { return null; }
              }
            }
            break;
        }
        // A total length under 20 would not move ctr past the header, so the walk gives up with
        // null.
        if (doc_element_length < 20)
          return null;
        ctr += doc_element_length;
      }
    }
    catch (Exception)
    {
      return null;
    }
    // When no table matched, the input array itself is returned, unchanged and not resealed.
    return ByteBuffer;    
  }

  /// <summary>
  /// Writes the SHA-256 of everything after the prologue into the signature at offset 25, as
  /// GetStreamBuffer does, so a changed buffer passes the parser's integrity check. A buffer whose
  /// flags ignore the check is left as it is.
  /// </summary>
  internal static byte[] SealIntegrityHash(byte[] Buffer, int Length)
  {
    // Flags are read from offset 21 and narrowed to 16 bits exactly as GetStreamBuffer wrote them.
    BinaryProcessorFlagsEnum flags = (BinaryProcessorFlagsEnum)(short) BitConverter.ToInt32(Buffer, 21);
    if ((flags & BinaryProcessorFlagsEnum.IgnoreIntegrityCheck) != BinaryProcessorFlagsEnum.IgnoreIntegrityCheck)
    {
      // Hashing starts after the prologue and covers Length minus the prologue size, so a caller
      // may seal just the first Length bytes of a larger array.
      int idrf_header_length = BitConverter.ToInt32(Buffer, 5) + 9;
      byte[] sha256 = new SHA2Cw(SHA2CwHashVariant.SHA256).ComputeHash(Buffer, idrf_header_length, Length - idrf_header_length);
      System.Buffer.BlockCopy(sha256, 0, Buffer, 25, sha256.Length);
    }
    return Buffer;
  }

  /// <summary>
  /// Seals the whole array.
  /// </summary>
  static byte[] SealIntegrityHash(byte[] Buffer)
  {
    return SealIntegrityHash(Buffer, Buffer.Length);
  }

  // ============================================================
  // Divided binary processing methods block begin -->
  /// <summary>
  /// Creates a BRIMEVEL::IDRF::DividedBinary container object from the supplied byte array. Does not perform any integrity checks on the supplied data. Divided binaries are used in incremental IDRF modification.
  /// \param[in] ByteBuffer IDRF to divide.
  /// \returns A valid BRIMEVEL::IDRF::DividedBinary object on successful initialization; null otherwise.
  /// </summary>
  public DividedBinary BuildDividedBinary(byte[] ByteBuffer)
  {
    // The DividedBinary does its own splitting; no tag, size or hash is checked here.
    DividedBinary d = new DividedBinary();
    d.BuildDividedBinary(ByteBuffer);
    return d;
  }
  
  /// <summary>
  /// Replaces the contents of the divided binary IDRF in memory at the given page, pulling the contents from the source TIDRF.
  /// \param[in] Source The source IDRF to pull contents from when updating the divided binary.
  /// \param[in] DividedBuffer The divided binary to modify.
  /// \param[in] PageIndex Zero-based page index in the source IDRF and the divided binary to update.
  /// \returns The modified divided binary containing the updated IDRF contents.
  /// \see ::IDRF::DividedBinary
  /// </summary>
  public DividedBinary ReplacePageDivided(TIDRF Source, DividedBinary DividedBuffer, int PageIndex)
  {
    // Null inputs or a negative page give null before any lock is taken.
    if (Source == null || DividedBuffer == null 
      || PageIndex < 0)
      return null;
    
    // Auto decompression is enabled under the P000 owner and removed again in the inner finally.
    Source.Document.SetAutoDecompression(MutexProcessors.P000);
    
    try
    {
      try
      {
        ElementWriter ew = new ElementWriter();
        
        byte[] idrfheader = Source.ToArray();
        
        byte[] document = Source.Document.ToArray();
        
        {
          // The root block is rebuilt from the current Source header and document on every call,
          // whichever page is replaced, and swapped in whole.
          MemoryStream ms = new MemoryStream();
        
          ew.WriteCompressedElement(ms, EXT_COMPRESSED_ELEMENT, EXT_CE_DATA, 0, Source.Document.PagesCount - 1, new byte[][] { idrfheader, document });
        
          DividedBuffer.UpdateRoot(ms.ToArray());
          ms.Close();
        }
        
        // The running offset is reset so the writes that follow start from zero.
        ew.SetRunningOffset(0);

        // The page mutex is held and ActiveCompressors raised while this page's blocks are
        // replaced; the outer finally lowers the count and releases the mutex.
        DividedBuffer.GetMutex(PageIndex).WaitOne();
        DividedBuffer.ActiveCompressors++;
        try 
        {
          { 
            // The page body is written as a compressed EXT_PAGE_BODY block with the uncompressed
            // counters array appended after it; CreateFrameIDRF finds that array through its
            // EXT_PAGE_COUNTERS tag right after the payload.
            MemoryStream ms = new MemoryStream();
            TPage curPage = Source.Document.GetPageWithoutRestoring(PageIndex);
            byte[] curbin = curPage.ToArray();
            
            ew.WriteCompressedElement(ms, EXT_PAGE_BODY, EXT_CP_BODY, PageIndex, PageIndex, new byte[][] { curbin });
            
            byte[] bin = curPage.GetCountersArray();
            ms.Write(bin, 0, bin.Length);
            
            DividedBuffer.ReplacePageData(PageIndex, ms.ToArray(), EXT_PAGE_BODY);
            
            ms.Close();
          }

          // The page's old elements and tables are cleared first, so the writes below replace them
          // instead of adding to them.
          DividedBuffer.ClearElementsForPage(PageIndex);
          DividedBuffer.ClearTablesForPage(PageIndex);

          {
            MemoryStream ms = new MemoryStream();
            // Keywords go after the paragraphs that hold their key words, as GetStreamBuffer writes them.
            List<IDocumentElement> curPageTree = Source.Document[PageIndex].FlattenTree(Dimention.X).OrderBy(e => e is TKeyword).ToList();
            {
              MemoryStream nonBodyStream = new MemoryStream();
              foreach (IDocumentElement curElement in curPageTree) 
              {
                // A table is stored only with the page where it starts, so a table spanning pages
                // 2 to 4 is written once, when page 2 is replaced.
                if (curElement is TTable) {
                  TTable curTable = (TTable) curElement;
                  if (curTable.Location.StartPage == PageIndex)
                  {
                    byte[] bin = curTable.ToArray();
                    
                    MemoryStream ts = new MemoryStream();
                  
                    ew.WriteCompressedElement(ts, EXT_COMPRESSED_TABLE, EXT_CT_BODY, curTable.Location.StartPage, curTable.Location.EndPage, new byte[][] { bin });
                    
                    DividedBuffer.ReplaceTableData(PageIndex, ts.ToArray());
                    ts.Close();
                  }
                }
                else if (curElement is TImage) 
                  DividedBuffer.ReplacePageData(PageIndex, ((TImage) curElement).ToArray(), EXT_IMAGE);
                else
                {
                  // Images went out as raw records through ReplacePageData; everything that is
                  // neither a table nor an image goes into the page's single non-body block.
                  byte[] curbin = curElement.ToArray();
                  nonBodyStream.Write(curbin, 0, curbin.Length);
                }
              }
              
              ew.WriteCompressedElement(ms, EXT_COMPRESSED_PAGE, EXT_CP_NONBODY, PageIndex, PageIndex, nonBodyStream);
            }
            DividedBuffer.ReplacePageData(PageIndex, ms.ToArray(), EXT_COMPRESSED_PAGE);
            ms.Close();
          }
        }
        finally
        {
          Source.Document.RemoveFromAutoDecompressionQueue(MutexProcessors.P000);
        }
      }
      catch (Exception) { return null; }
    }
    finally
    {
      DividedBuffer.ActiveCompressors--;
      DividedBuffer.GetMutex(PageIndex).ReleaseMutex();
    }
    return DividedBuffer;
  }
  
/// <summary>
/// Replaces the given page within the byte-buffer IDRF with the contents of the source IDRF. Only page-based IDRFs are supported.
/// \param[in] Source The source IDRF to pull contents from when updating the ByteBuffer.
/// \param[in] ByteBuffer The original binary IDRF.
/// \param[in] PageIndex The index of the page to replace in the input, zero-based.
/// </summary>
  public byte[] ReplacePage(TIDRF Source, byte[] ByteBuffer, int PageIndex)
  {
    // 40 bytes is the smallest accepted buffer, and it must begin with IDRF; otherwise the result
    // is null.
    if (ByteBuffer == null || ByteBuffer.Length < 40)
      return null;

    if (Encoding.ASCII.GetString(ByteBuffer, 0, 
      "IDRF".Length) != "IDRF")
      return null;
    
    // targPage ends up as the first page of the last non-body block seen in the walk; it decides
    // at the end whether a page with no block may be appended.
    int targPage = -1;
    int pageBodyStart = -1;
    int TargetPage = -1;
    // needParent stays true until a page body for PageIndex has been replaced or inserted, so at
    // most one body is written per call.
    bool needParent = true;

    ElementWriter ew = new ElementWriter();
    try
    {
      // HEADER SIZE: lets calculate the header length.
      
      BinaryProcessorFlagsEnum flags = (BinaryProcessorFlagsEnum)(short) BitConverter.ToInt32(ByteBuffer, 21);
      
      if (!((flags & BinaryProcessorFlagsEnum.PerPageProcessing) 
        == BinaryProcessorFlagsEnum.PerPageProcessing))
        return null;
        
      int idrf_header_length = BitConverter.ToInt32(ByteBuffer, 5) + 9;
      int ctr = idrf_header_length;

      while (ctr < ByteBuffer.Length) 
      {
        int data_length = BitConverter.ToInt32(ByteBuffer, ctr + 4);
        int tables_length = BitConverter.ToInt32(ByteBuffer, ctr + 8);
        
        int doc_element_length = 20 + data_length + tables_length;
          
        int curElem = BitConverter.ToInt32(ByteBuffer, ctr);
        switch (curElem) 
        {       
          case EXT_COMPRESSED_PAGE:
            if (BitConverter.ToInt32(ByteBuffer, ctr + 20) 
              == EXT_CP_NONBODY) 
            {
              // Offsets 12 and 16 hold the block's first and last page; only a single-page block
              // for PageIndex is replaced.
              int low = BitConverter.ToInt32(ByteBuffer, ctr + 12);
              int high = BitConverter.ToInt32(ByteBuffer, ctr + 16);
              targPage = low;
              if (low == high && low == PageIndex)
              {
                int cmpLength = BitConverter.ToInt32(ByteBuffer, ctr + 20 + sizeof(int));
                int dataStart = ctr + 20 + sizeof(int) * 2;
                
                try
                {
                  // The new non-body content comes from Source's elements for the page, in the
                  // same kind order as per-page GetStreamBuffer.
                  TElementsCollection curCollection = 
                    Source.Document.GetElementsCollectionForPage(PageIndex);
                  
                  MemoryStream ms = new MemoryStream();

                  using (MemoryStream tempStreamCompressed = new MemoryStream())
                  {
                    using (MemoryStream elstr = new MemoryStream())
                    {
                      foreach (TWord w in curCollection.Words) 
                      {
                        byte[] curbin = w.ToArray();
                        elstr.Write(curbin, 0, curbin.Length);
                      }

                      foreach (TParagraph p in curCollection.Paragraphs) 
                      {
                        byte[] curbin = p.ToArray();
                        elstr.Write(curbin, 0, curbin.Length);
                      }
                      
                      foreach (TKeyword kw in curCollection.Keywords) 
                      {
                        byte[] curbin = kw.ToArray();
                        elstr.Write(curbin, 0, curbin.Length);
                      }
                      
                      foreach (TGraph graph in curCollection.Graphs) 
                      {
                        byte[] curbin = graph.ToArray();
                        elstr.Write(curbin, 0, curbin.Length);
                      }

                      foreach (TTextBox textbox in curCollection.Textboxes)
                      {
                        byte[] curbin = textbox.ToArray();
                        elstr.Write(curbin, 0, curbin.Length);
                      }
                      
                      foreach (TAnchor anchor in curCollection.Anchors)
                      {
                        byte[] curbin = anchor.ToArray();
                        elstr.Write(curbin, 0, curbin.Length);
                      }

                      foreach (TMetaTag metaTag in curCollection.Metatags) 
                      {
                        byte[] curbin = metaTag.ToArray();
                        elstr.Write(curbin, 0, curbin.Length);
                      }
                    
                      ew.WriteCompressedElement(tempStreamCompressed, 
                        EXT_COMPRESSED_PAGE, EXT_CP_NONBODY, PageIndex, PageIndex, elstr);
                    }

                    // Output so far is the buffer before the old block, then the new block.
                    ms.Write(ByteBuffer, 0, ctr);
                    tempStreamCompressed.WriteTo(ms);
                  }
                  
                  // Copy the blocks that follow, skipping every table that starts on the replaced page
                  for (int pos = ctr + doc_element_length; pos < ByteBuffer.Length; )
                  {
                    // Each following block is copied whole except compressed tables whose start
                    // page is PageIndex; a malformed length aborts with null.
                    int blockLength = 20 + BitConverter.ToInt32(ByteBuffer, pos + 4) + BitConverter.ToInt32(ByteBuffer, pos + 8);
                    if (!IsElementLengthValid(blockLength, pos, ByteBuffer.Length))
                      return null;
                    if (BitConverter.ToInt32(ByteBuffer, pos) != EXT_COMPRESSED_TABLE || BitConverter.ToInt32(ByteBuffer, pos + 12) != PageIndex)
                      ms.Write(ByteBuffer, pos, blockLength);
                    pos += blockLength;
                  }
                  
                  // The page's tables are written again from Source at the end, so they move
                  // behind all other blocks.
                  foreach (TTable tab in curCollection.Tables) 
                  {
                    if (tab.Location.StartPage == PageIndex)
                    {
                      byte[] curbin = tab.ToArray();
                      ew.WriteCompressedElement(ms, EXT_COMPRESSED_TABLE, EXT_CT_BODY, tab.Location.StartPage, tab.Location.EndPage, new byte[][] { curbin });
                    }
                  }
                  
                  ms.Seek(0, SeekOrigin.Begin);
                  // The rebuilt buffer is resealed and returned at once; the rest of the walk is
                  // not needed.
                  return SealIntegrityHash(ms.ToArray());
                }
                catch (Exception)
                {
                  // Any failure while building the replacement is reported with the block offset
                  // in hex and yields null.
                  string tx = m_modeText 
                    + " Parser binary processor error: could not decompress a compressed IDRF page stream at 0x" 
                    + ctr.ToString("X").PadLeft(8, '0') + ". This situation is not permitted, aborting...";
                    
                  WriteToConsole(tx);
                  return null;
                }
              }
            }
            break;
          case EXT_PAGE_BODY:
            if (needParent && BitConverter.ToInt32(ByteBuffer, ctr + 20) 
              == EXT_CP_BODY) 
            {
              // A page body for PageIndex is replaced in place in ByteBuffer and the walk
              // continues in the new array.
              int low = BitConverter.ToInt32(ByteBuffer, ctr + 12);
              int high = BitConverter.ToInt32(ByteBuffer, ctr + 16);
              
              if (low == high)
              {
                if (low == PageIndex)
                {
                  MemoryStream ms = new MemoryStream();
                  TPage curPage = Source.Document.GetPageWithoutRestoring(PageIndex);
                  byte[] curbin = curPage.ToArray();

                  ms.Write(ByteBuffer, 0, ctr);
                  
                  int ln = Convert.ToInt32(ms.Length);
                  
                  ew.WriteCompressedElement(ms, EXT_PAGE_BODY, EXT_CP_BODY, PageIndex, PageIndex, new byte[][] { curbin });
                  
                  int ln_ = Convert.ToInt32(ms.Length) - ln;
                  
                  ms.Write(ByteBuffer, ctr + doc_element_length, 
                    ByteBuffer.Length - (ctr + doc_element_length));
                  
                  ByteBuffer = ms.ToArray();
                  
                  // ctr is moved so the shared ctr += doc_element_length lands after the new
                  // block: an old 100-byte block at 500 replaced by 120 bytes gives 500 + 20, then
                  // + 100 = 620.
                  ctr += ln_ - doc_element_length;
                  
                  needParent = false;
                  
                  break;
                }
                else
                {
                  // For a body of another page, a body for PageIndex may be inserted right after
                  // it.
                  TargetPage = low;
                  
                  // This break leaves the switch, not the loop; ctr then passes the end and the
                  // walk stops.
                  if (ctr + doc_element_length == ByteBuffer.Length)
                    break;
                  
                  int next_curElem = BitConverter.ToInt32(ByteBuffer, ctr + doc_element_length);
                  int next_low = BitConverter.ToInt32(ByteBuffer, ctr + doc_element_length + 12);
                  int next_high = BitConverter.ToInt32(ByteBuffer, ctr + doc_element_length + 16);
                  
                  // Insertion happens when the next block is not a page body, or when it is a
                  // single-page body and PageIndex lies strictly between this page and the next;
                  // with bodies for pages 2 and 5, a body for page 3 is inserted after page 2.
                  if (next_curElem != EXT_PAGE_BODY || (next_low == next_high && PageIndex > low && PageIndex < next_high))
                  { 
                    MemoryStream ms = new MemoryStream();
                    TPage curPage = Source.Document.GetPageWithoutRestoring(PageIndex);
                    byte[] curbin = curPage.ToArray();

                    ms.Write(ByteBuffer, 0, ctr + doc_element_length);
                    
                    int ctre = Convert.ToInt32(ms.Length);
                    
                    ew.WriteCompressedElement(ms, EXT_PAGE_BODY, EXT_CP_BODY, PageIndex, PageIndex, new byte[][] { curbin });
                    
                    int ctre_ = Convert.ToInt32(ms.Length) - ctre;
                    
                    ms.Write(ByteBuffer, ctr + doc_element_length, 
                      ByteBuffer.Length - (ctr + doc_element_length));
                    
                    ByteBuffer = ms.ToArray();
                    
                    // ctr skips the inserted block here, and the shared step after the switch
                    // skips the current one.
                    ctr += ctre_;
                    
                    needParent = false;
                  }
                }
              }
            }
            break;
          case EXT_COMPRESSED_ELEMENT:
            pageBodyStart = ctr + doc_element_length;
            break;
          default:
            break;
        }
        // A total length under 20 would stop ctr from advancing past the header, so the walk gives
        // up with null.
        if (doc_element_length < 20)
          return null;
        ctr += doc_element_length;
      }
    }
    catch (Exception)
    {
      return null;
    }

    // No non-body block for the page was found. One is appended only when PageIndex is past the
    // last non-body page seen, or none was seen; otherwise the result is null.
    if (PageIndex > targPage)
    {
      TElementsCollection curCollection = Source.Document.GetElementsCollectionForPage(PageIndex);
      
          MemoryStream tempCollec = new MemoryStream();
          MemoryStream ms = new MemoryStream();

          ms.Write(ByteBuffer, 0, ByteBuffer.Length);

          // With no non-body blocks at all, the page body is appended too, and the page's images
          // go inside the non-body block instead of as raw records.
          if (targPage == -1)
          {
            TPage curPage = Source.Document.GetPageWithoutRestoring(PageIndex);
            byte[] curbin = curPage.ToArray();
            ew.WriteCompressedElement(ms, EXT_PAGE_BODY, EXT_CP_BODY, PageIndex, PageIndex, new byte[][] { curbin });
            foreach (TImage img in curCollection.Images) 
            {
              byte[] curbin_ = img.ToArray();
              tempCollec.Write(curbin_, 0, curbin_.Length);
            }
          }

          foreach (TWord w in curCollection.Words) 
          {
            byte[] curbin = w.ToArray();
            tempCollec.Write(curbin, 0, curbin.Length);
          }

          foreach (TParagraph p in curCollection.Paragraphs) 
          {
            byte[] curbin = p.ToArray();
            tempCollec.Write(curbin, 0, curbin.Length);
          }
          
          foreach (TKeyword kw in curCollection.Keywords) 
          {
            byte[] curbin = kw.ToArray();
            tempCollec.Write(curbin, 0, curbin.Length);
          }
          
          foreach (TGraph graph in curCollection.Graphs) 
          {
            byte[] curbin = graph.ToArray();
            tempCollec.Write(curbin, 0, curbin.Length);
          }

          foreach (TTextBox textbox in curCollection.Textboxes)
          {
            byte[] curbin = textbox.ToArray();
            tempCollec.Write(curbin, 0, curbin.Length);
          }
          
          foreach (TAnchor anchor in curCollection.Anchors)
          {
            byte[] curbin = anchor.ToArray();
            tempCollec.Write(curbin, 0, curbin.Length);
          }

          foreach (TMetaTag metaTag in curCollection.Metatags) 
          {
            byte[] curbin = metaTag.ToArray();
            tempCollec.Write(curbin, 0, curbin.Length);
          }
                
          // The non-body block and the tables starting on the page are appended at the end, and
          // the buffer is resealed.
          ew.WriteCompressedElement(ms, EXT_COMPRESSED_PAGE, EXT_CP_NONBODY, PageIndex, PageIndex, tempCollec);
          tempCollec.Close();
          
          foreach (TTable tab in curCollection.Tables) 
          {
            if (tab.Location.StartPage == PageIndex)
            {
              byte[] curbin = tab.ToArray();
              ew.WriteCompressedElement(ms, EXT_COMPRESSED_TABLE, EXT_CT_BODY, tab.Location.StartPage, tab.Location.EndPage, new byte[][] { curbin });
            }
          }
          
          ms.Seek(0, SeekOrigin.Begin);
          return SealIntegrityHash(ms.ToArray());
    } else
      return null;
  }
    
  public byte[] ReplacePageRange(TIDRF Source, byte[] Buffer, int PageStartIndex, int PageEndIndex)
  {
    // Pages are replaced one at a time, each call working on the previous result; one failure
    // gives null, and an empty range (start past end) also gives null because no call is made.
    byte[] ret = null;
    for (int i = PageStartIndex; i <= PageEndIndex; ++i)
    {
      ret = ReplacePage(Source, ret ?? Buffer, i);
      if (ret == null)
        return null;
    }
    return ret;
  }
  public byte[] ReplacePageRange(TIDRF Source, byte[] Buffer, List<int> PageIndicesList)
  {
    // Same chaining over an explicit list, in list order; an empty list gives null.
    byte[] ret = null;
    foreach (int i in PageIndicesList)
    {
      ret = ReplacePage(Source, ret ?? Buffer, i);
      if (ret == null)
        return null;
    }
    return ret;
  }

  // <-- Divided binary processing methods block end
  // ============================================================
  
  /// <summary>
  /// Parses the provided IDRF container into a valid TIDRF object instance.
  /// \param[in] Stream The input IDRF stream.
  /// \param[out] IDRF The output IDRF (equals to null if an error occurred).
  /// \param[in] Mode The mode of processing (used to set TIDRF::BinaryRandomID on object creation with threaded processing, limit the number of tables per page etc).
  /// \see BRIMEVEL::IDRF::BinaryProcessorDecoderMode 
  /// </summary>
  public void ParseBinaryIDRF(MemoryStream Stream, ref TIDRF IDRF, BinaryProcessorDecoderMode Mode)
  {
    // ToArray copies the whole stream regardless of its current position.
    ParseBinaryIDRF(Stream.ToArray(), ref IDRF, Mode);
  }
  
  /// <summary>
  /// Parses the provided IDRF container into a valid TIDRF object instance.
  /// \param[in] Buffer The input IDRF contents.
  /// \param[out] IDRF The output IDRF (equals to NULL if an error occurred).
  /// \param[in] Mode The mode of processing (used to set TIDRF::BinaryRandomID on object creation with threaded processing, limit the number of tables per page etc).
  /// \see BRIMEVEL::IDRF::BinaryProcessorDecoderMode 
  /// </summary>
  public void ParseBinaryIDRF(byte[] Buffer, ref TIDRF IDRF, 
    BinaryProcessorDecoderMode Mode)
  {
    // IDRF must be non-null on entry, since its Document is used before any check; the matching
    // release in finally runs only if IDRF is still non-null at the end.
    IDRF.Document.SetAutoDecompression(MutexProcessors.P000);
    
    try 
    {
      // A buffer under 40 bytes or without the IDRF tag sets IDRF to null without a message.
      if (Buffer == null || Buffer.Length < 40)
      {
        IDRF = null;
      
        return;
      } else if (Encoding.ASCII.GetString(Buffer, 0, 
        "IDRF".Length) != "IDRF") 
      {
        IDRF = null;
        
        return;
      }
      
      int m_begin = Environment.TickCount;
      
      // The name table, links and deferred anchors are cleared before and after the parse, so no
      // state carries over between parses on the same processor.
      m_rt.Clear();
      m_links.Clear();
      m_anchors.Clear();
      
      m_mode = Mode;
      // The worker error is reset so a failure recorded by an earlier parse does not abort this
      // one.
      m_multiThreadedError = null;
      
      // Prologue size from the length field at offset 5, plus 9.
      int idrf_header_length = BitConverter.ToInt32(Buffer, 5) + 9;
      
      if (!Mode.FlagsIgnoreIntegrityCheck)
      {
        byte[] md5 = new SHA2Cw(SHA2CwHashVariant.SHA256).ComputeHash(Buffer, 
          idrf_header_length, Buffer.Length - idrf_header_length);
        
        // The stored digest at offset 25 is compared byte by byte with a fresh SHA-256 over
        // everything after the prologue; one differing byte rejects the buffer.
        for (int i = 0; i != md5.Length; ++i) 
        {
          if (md5[i] != Buffer[25 + i]) 
          {
            WriteToConsole("IDRF Parser binary processor error: the IDRF data is corrupted, aborting... ");
            IDRF = null;
            return;
          }
        }
      }
      
      // Queues and their events are recreated for each parse, one pair per thread, each queue
      // calling ParseByteBufferThreaded for the blocks it receives.
      if (Mode.MultiThreaded) 
      {
        m_queueList.Clear();
        m_queueListARE.Clear();

        for (int i = 0; i != Mode.ThreadsCapacity; ++i)
        {
          System.Threading.AutoResetEvent are = new System.Threading.AutoResetEvent(false);
          m_queueListARE.Add(are);
          m_queueList.Add(new BinaryProcessorThreadQueue(
            Mode, 
            new BinaryProcessorThreadQueue.ProcessorFunctionDlg(this.ParseByteBufferThreaded),
            are));
        }
      }
      
      // The walk starts after the prologue; a nonzero Start marks it as the outer walk, which
      // alone may hold containers, hand blocks to the queues and resolve links.
      ParseByteBuffer(Buffer, ref IDRF, idrf_header_length, Buffer.Length - idrf_header_length, Mode, false);
      
      // An early return of ParseByteBuffer leaves the queues open; their workers must still end.
      foreach (BinaryProcessorThreadQueue queue in m_queueList)
        queue.SignalNoMoreTasks();
      
      if (IDRF != null)
      {
        // The random ID read from the document header is applied only here, after parsing, and
        // InitPreparation runs with the existing conditions or a new TConditions.
        IDRF.BinaryRandomID = m_random_id;
        IDRF.InitPreparation(IDRF.Conditions ?? new TConditions(), false);
      }
      
      m_rt.Clear();
      m_links.Clear();
      m_anchors.Clear();
      
      m_duration = Environment.TickCount - m_begin;
      IDRF.Document.SavedIDRF = Buffer;
    }
    catch (Exception)
    {
      // Any exception ends the parse with IDRF null after resetting the mode's buffer stream.
      WriteToConsole("Fatal error during the parsing of an IDRF file, parsing was aborted.");
      Mode.ResetBufferStream();
      IDRF = null;
      return;
    }
    finally
    {
      if (IDRF != null)
        IDRF.Document.ReleaseAutoDecompression(MutexProcessors.P000);
    }
  }
  // ============================================================
  // Divided binary processing pipeline methods block start -->

  public void ParseDividedBinaryRoot(DividedBinary DividedBuffer, 
    ref TIDRF IDRF)
  {
    // Does nothing when IDRF is null or already has a BinaryRandomID, so an object whose ID is set
    // is not read from a root again.
    if (IDRF == null || IDRF.BinaryRandomID != null) 
      return;
    
    List<string> removed_list = new List<string>();
    
    MemoryStream src_root = null;
    if (DividedBuffer.Root.Length >= 20) 
    { 
      int elementDataLength = BitConverter.ToInt32(DividedBuffer.Root, 4);  
      int elementPropertiesLength = BitConverter.ToInt32(DividedBuffer.Root, 8);
      int elementTotalLength = 20 + elementDataLength + elementPropertiesLength;
      int curRootType = BitConverter.ToInt32(DividedBuffer.Root, 0);

      // Only a deflated EXT_COMPRESSED_ELEMENT root is read; its inner elements are walked as in
      // CreateFrameIDRF, but with this processor, so restores can use its name table.
      if (curRootType == EXT_COMPRESSED_ELEMENT && (src_root = 
        DecompressBlock(DividedBuffer.Root, -1)) != null)
      {
        byte[] array_root = src_root.ToArray();
        
        int ctrRoot = 0;

        while (ctrRoot != array_root.Length) 
        {
          elementDataLength = BitConverter.ToInt32(array_root, ctrRoot + 4);
          elementPropertiesLength = BitConverter.ToInt32(array_root, ctrRoot + 8);
          elementTotalLength = 20 + elementDataLength + elementPropertiesLength;
          if (!IsElementLengthValid(elementTotalLength, ctrRoot, array_root.Length))
            break;
          int elementType = BitConverter.ToInt32(array_root, ctrRoot);
          switch (elementType) 
          {
            case EXT_DOCUMENT_HEADER: // TID
              bool unusedWasRestored = false;
              // Unlike CreateFrameIDRF, the header restore gets this processor, and
              // RunningRestored is pointed at IDRF.
              IDRF.BinaryRandomID = TIDRF.FromArray(array_root, ref IDRF, ref unusedWasRestored, this, ctrRoot, elementTotalLength);
              if (unusedWasRestored) {
                WriteToConsole(m_modeText + " Parser binary processor error: an attempt to merge two different documents into the same IDRF object was detected. This situation is not permitted, aborting...");
              }
              RunningRestored = IDRF;
              break;
            case EXT_DOCUMENT_BODY: // TDC
              // m_idrfBodyWasInitialized is set only by ParseByteBuffer's header case, so it
              // reflects the last full parse on this processor. A failed document restore aborts
              // with IDRF null.
              if (!IDRF.BinaryRandomID.HasValue && m_idrfBodyWasInitialized) {
                if (TDocument.FromArray(array_root, this, ctrRoot, elementTotalLength, true) == null) {
                  WriteToConsole(m_modeText + " Parser binary processor error: could not restore a the TDocument element at 0x" + ctrRoot.ToString("X").PadLeft(8, '0') + ". This situation is not permitted, aborting...");
                  IDRF = null;
                  return;
                }
              }
              break;
          }
          ctrRoot += elementTotalLength;
        } 
      }
    }
    if (src_root != null)
      src_root.Close();
  }
  
  /// <summary>
  /// Bare variant: only the page's graphics are set on an existing page, and no pages are created.
  /// </summary>
  public void ParseDividedBinaryPageBare(DividedBinary DividedBuffer, 
    ref TIDRF IDRF, int PageIndex)
  {
    ParseDividedBinaryPage(DividedBuffer, ref IDRF, PageIndex, true);
  }
  
  public void ParseDividedBinaryPage(DividedBinary DividedBuffer, 
    ref TIDRF IDRF, int PageIndex)
  {
    ParseDividedBinaryPage(DividedBuffer, ref IDRF, PageIndex, false);
  }
  
  private void ParseDividedBinaryPage(DividedBinary DividedBuffer, 
    ref TIDRF IDRF, int PageIndex, bool BareParsing)
  {
    if (IDRF == null)
      return;
      
    // The page's mutex is held for the whole method and released in finally, the early returns
    // included.
    DividedBuffer.GetMutex(PageIndex).WaitOne();

    // RemovedNames is copied before anything is added and assigned back in finally when IDRF is
    // still non-null, so changes made to it during this parse are replaced by the copy.
    List<string> removed_list = (IDRF.Document.RemovedNames != null) ? new List<string>(
            IDRF.Document.RemovedNames) : new List<string>();
    
    try {
    
    MemoryStream src_container = null, src_page = null, src_table = null;
    
    // TDocument is registered without the duplicate check, rebinding the name if an earlier page
    // already added it.
    AddWholeEntry("TDocument", IDRF.Document, false);
    
    bool createdMode = false;
    
    // A temporary default mode is created when none is set and cleared again at the end of a run
    // that completes.
    if (m_mode == null) 
    {
      m_mode = new BinaryProcessorDecoderMode();
      createdMode = true;
    }

    // A missing page group skips all restoring and ends with just the mutex release.
    BinaryPageGroup bpg = DividedBuffer.GetPageDataGroup(PageIndex);
    
    if (bpg != null) 
    {
      if (bpg.Container != null && bpg.Container.Length >= 20) 
      { 
        int elementDataLength = BitConverter.ToInt32(bpg.Container, 4);  
        int elementPropertiesLength = BitConverter.ToInt32(bpg.Container, 8);
        int elementTotalLength = 20 + elementDataLength + elementPropertiesLength;
        int curBodyType = BitConverter.ToInt32(bpg.Container, 0);

        // The container must be a compressed EXT_PAGE_BODY that inflates; otherwise IDRF becomes
        // null.
        if (curBodyType == EXT_PAGE_BODY
          && (src_container = DecompressBlock(bpg.Container, PageIndex)) != null)
        {
          byte[] array_bare_page = src_container.ToArray();
          if (BitConverter.ToInt32(array_bare_page, 0) == EXT_BARE_PAGE) 
          {
            int idf = BitConverter.ToInt32(array_bare_page, 12);
            int idt = BitConverter.ToInt32(array_bare_page, 16);
            // A bare page must cover exactly one page.
            if (idf != idt) 
            {
              IDRF = null;
              return;
            }
            
            TPage curBarePage = TPage.FromArray(src_container.ToArray(), this);
            if (curBarePage == null) 
            {
              WriteToConsole(m_modeText + " Parser binary processor error: could not restore a TPage element. This situation is not permitted, aborting...");
              IDRF = null;
              return;
            }
            
            // First, bare page prepopulation is performed (we need counters to be created
            // in order to place events right.
            if (!BareParsing) 
            {
              // Full parsing rebuilds the page list: the parsed page gets its real height, width,
              // header, footer and graphics and is injected, while every other index gets an 800
              // by 600 page whose mutex is released at once.
              for (int i = 0; i != DividedBuffer.PagesCount; ++i) 
              {
                if (i == curBarePage.Index)
                {
                  TPage tmpPage = IDRF.Document.AddPage(curBarePage.Height, 
                    curBarePage.Width, 0, 0);
                  
                  tmpPage.Header = curBarePage.Header;
                  tmpPage.Footer = curBarePage.Footer;

                  tmpPage.Graphics = curBarePage.Graphics;

                  IDRF.Document.InjectPage(curBarePage.Index);
                } else {
                  IDRF.Document.AddPage(800, 600, 0, 0);
                  IDRF.Document.MutexRelease(i, MutexProcessors.BinaryProcessor_ParseDividedBinaryPage);
                }
              }
            } else
            {
              IDRF.Document.GetPageWithoutRestoring(PageIndex).Graphics
                = curBarePage.Graphics;
            }
          }
        }
        else
        {
          IDRF = null;
          return;
        }
      }
      if (bpg.Page != null && bpg.Page.Length >= 20) 
      { 
        int elementDataLength = BitConverter.ToInt32(bpg.Page, 4);  
        int elementPropertiesLength = BitConverter.ToInt32(bpg.Page, 8);
        int elementTotalLength = 20 + elementDataLength + elementPropertiesLength;
        int curBodyTypePage = BitConverter.ToInt32(bpg.Page, 0);
        // The non-body block must be a compressed EXT_COMPRESSED_PAGE that inflates; its elements
        // are walked by total length, and a bad length aborts the whole page with IDRF null.
        if (curBodyTypePage == EXT_COMPRESSED_PAGE && (src_page = DecompressBlock(bpg.Page, PageIndex)) != null)
        {
          byte[] array_body_page = src_page.ToArray();
          int elementParsingOffset = 0;
          while (elementParsingOffset < array_body_page.Length) 
          {
            elementDataLength = BitConverter.ToInt32(array_body_page, elementParsingOffset + 4);  
            elementPropertiesLength = BitConverter.ToInt32(array_body_page, elementParsingOffset + 8);
            elementTotalLength = 20 + elementDataLength + elementPropertiesLength;
            if (!IsElementLengthValid(elementTotalLength, elementParsingOffset, array_body_page.Length))
            {
              IDRF = null;
              return;
            }
            curBodyTypePage = BitConverter.ToInt32(array_body_page, elementParsingOffset);
            int elementType = BitConverter.ToInt32(array_body_page, elementParsingOffset);
            switch (elementType) 
            {
              case EXT_WORD:
                TWord w = TWord.FromArray(array_body_page, this, elementParsingOffset, elementTotalLength);
                if (w != null) {
                  // Words are recreated through AddWord and the parsed properties copied across,
                  // with ElementFlags.Parent pointed at the new object. The name is registered
                  // only if not yet present, so the first object with a given name keeps it.
                  TWord cw = IDRF.Document.AddWord(w.Location, w.Text);
                  cw.FontStyle = w.FontStyle;
                  cw.FontColour = w.FontColour;
                  cw.FontName = w.FontName;
                  cw.Name = w.Name;
                  cw.FontSize = w.FontSize;
                  cw.Angle = w.Angle;
                  cw.Weight = w.Weight;
                  cw.CharSpacing = w.CharSpacing;
                  cw.ElementFlags = w.ElementFlags;
                  cw.ElementFlags.Parent = cw;
                  if (!ContainsName(cw.Name))
                    AddWholeEntry(cw.Name, cw);
                } else {
                  WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TWord element at 0x" + elementParsingOffset.ToString("X").PadLeft(8, '0') + ", skipping...");
                }
                break;
              case EXT_PARAGRAPH:
                TParagraph p = TParagraph.FromArray(array_body_page, this, elementParsingOffset, elementTotalLength);
                if (p != null) {
                  // AddParagraph may return null, which is reported as a skipped paragraph just
                  // like a failed restore.
                  TParagraph cp = IDRF.Document.AddParagraph(p.Location, p.Words);
                  if (cp != null)
                  {
                    cp.ElementFlags = p.ElementFlags;
                    cp.ElementFlags.Parent = cp;
                    cp.Name = p.Name;
                    cp.Angle = p.Angle;
                    cp.CellIndex = p.CellIndex;
                    cp.ParentElement = p.ParentElement;
                    if (!ContainsName(cp.Name))
                      AddWholeEntry(cp.Name, cp);
                  } else {
                    WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TParagraph element at 0x" + elementParsingOffset.ToString("X").PadLeft(8, '0') + ", skipping...");
                  }
                } else {
                  WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TParagraph element at 0x" + elementParsingOffset.ToString("X").PadLeft(8, '0') + ", skipping...");
                }
                break;
              case EXT_KEYWORD:
                TKeyword keyword = TKeyword.FromArray(array_body_page, this, elementParsingOffset, elementTotalLength);
                if (keyword != null) {
                  // The keyword gets the document as parent before AddKeyword; the name read from
                  // the stream is saved first and assigned again after the add, so the serialized
                  // name is kept.
                  keyword.SetParent(IDRF.Document);
                  string tLastName = keyword.Name;
                  IDRF.Document.AddKeyword(keyword);
                  keyword.Name = tLastName;
                  keyword.ElementFlags.Parent = keyword;
                  if (!ContainsName(keyword.Name))
                    AddWholeEntry(keyword.Name, keyword);
                }  else {
                  WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TKeyword element at 0x" + elementParsingOffset.ToString("X").PadLeft(8, '0') + ", skipping...");
                }
                break;
              case EXT_METATAG:
                TMetaTag metatag = TMetaTag.FromArray(array_body_page, this, elementParsingOffset, elementTotalLength);
                if (metatag != null) {
                  string tLastName = metatag.Name;
                  TMetaTag metatag1 = IDRF.Document.AddMetaTag(metatag);
                  metatag.Name = tLastName;
                  if (!ContainsName(metatag1.Name))
                    AddWholeEntry(metatag1.Name, metatag1);
                } else {
                  WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TMetatag element at 0x" + elementParsingOffset.ToString("X").PadLeft(8, '0') + ", skipping...");
                }
                break;
              case EXT_GRAPH:
                TGraph graph = TGraph.FromArray(array_body_page, this, elementParsingOffset, elementTotalLength);
                if (graph != null) {
                  string tLastName = graph.Name;
                  graph = IDRF.Document.AddGraph(graph);
                  graph.Name = tLastName;
                  if (!ContainsName(graph.Name))
                    AddWholeEntry(graph.Name, graph);
                } else {
                  WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TGraph element at 0x" + elementParsingOffset.ToString("X").PadLeft(8, '0') + ", skipping...");
                }
                break;
              case EXT_TEXTBOX:
                TTextBox textbox = TTextBox.FromArray(array_body_page, this, elementParsingOffset, elementTotalLength);
                if (textbox != null) {
                  string tLastName = textbox.Name;
                  textbox = IDRF.Document.AddTextBox(textbox);
                  textbox.Name = tLastName;
                  if (!ContainsName(textbox.Name))
                    AddWholeEntry(textbox.Name, textbox);
                } else {
                  WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TTextbox element at 0x" + elementParsingOffset.ToString("X").PadLeft(8, '0') + ", skipping...");
                }
                break;
              case EXT_ANCHOR:
                TAnchor anchor = TAnchor.FromArray(array_body_page, this, elementParsingOffset, elementTotalLength);
                if (anchor != null) {
                  // Anchors are only collected here; they are added to the document after links
                  // are resolved.
                  m_anchors.Add(anchor);
                  if (!ContainsName(anchor.Name))
                    AddWholeEntry(anchor.Name, anchor);
                } else {
                  WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TAnchor element at 0x" + elementParsingOffset.ToString("X").PadLeft(8, '0') + ", skipping...");
                }
                break;
              // Unknown tags are reported and stepped over by their stated length.
              default:
                string tm = m_modeText 
                    + " Parser binary processor error: an unrecognized element was detected at 0x" 
                    + elementParsingOffset.ToString("X").PadLeft(8, '0') + ", skipping...";
                WriteToConsole(tm);
                break;
            }
            elementParsingOffset += elementTotalLength;
          }
        }
        else
        {
          IDRF = null;
          return;
        }
      }
      // Raw element records of the page group, such as images, each carry their own 20-byte header
      // and must cover a single page; records under 20 bytes are skipped and an unknown tag aborts
      // with IDRF null.
      foreach (byte[] data_body in bpg.Elements) 
      { 
        if (data_body.Length < 20)
          continue;
        
        int elementDataLength = BitConverter.ToInt32(data_body, 4);  
        int elementPropertiesLength = BitConverter.ToInt32(data_body, 8);
        int elementTotalLength = 20 + elementDataLength + elementPropertiesLength;
        int curBodyType = BitConverter.ToInt32(data_body, 0);
        
        int idf = BitConverter.ToInt32(data_body, 12);
        int idt = BitConverter.ToInt32(data_body, 16);
        if (idf != idt) 
        {
          IDRF = null;
          return;
        }
        
        if (curBodyType == EXT_IMAGE) {
          // Image
          TImage ti = TImage.FromArray(data_body, this, 0, data_body.Length);
          if (ti != null) 
          {
            string tLastName = ti.Name;
            IDRF.Document.AddImage(ti);
            ti.Name = tLastName;
            if (!ContainsName(ti.Name))
              AddWholeEntry(ti.Name, ti);
          } else {
            WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TImage element at, skipping...");
          }
        } else if (curBodyType == EXT_TEXTBOX) {
          // Textbox
          TTextBox ttbx = TTextBox.FromArray(data_body, this, 0, data_body.Length);
          if (ttbx != null) {
            string tLastName = ttbx.Name;
            IDRF.Document.AddTextBox(ttbx);
            ttbx.Name = tLastName;
          } else {
            WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TImage element at, skipping...");
          }
        } else if (curBodyType == EXT_METATAG) {
          TMetaTag metatag = TMetaTag.FromArray(data_body, this, 0, data_body.Length);
          if (metatag != null) {
            string tLastName = metatag.Name;
            IDRF.Document.AddMetaTag(metatag);
            metatag.Name = tLastName;
          } else {
            WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TImage element at, skipping...");
          }
        } else if (curBodyType == EXT_KEYWORD) {
          TKeyword tkw = TKeyword.FromArray(data_body, this, 0, data_body.Length);
          if (tkw != null) {
            string tLastName = tkw.Name;
            IDRF.Document.AddKeyword(tkw);
            tkw.Name = tLastName;
          } else {
            WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TImage element at, skipping...");
          }
        } else if (curBodyType == EXT_GRAPH) {
          TGraph tg = TGraph.FromArray(data_body, this, 0, data_body.Length);
          if (tg != null) {
            string tLastName = tg.Name;
            IDRF.Document.AddGraph(tg);
            tg.Name = tLastName;
          } else {
            WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TImage element at, skipping...");
          }
        } else if (curBodyType == EXT_ANCHOR) {
          TAnchor ta = TAnchor.FromArray(data_body, this, 0, data_body.Length);
          if (ta != null) {
            string tLastName = ta.Name;
            IDRF.Document.AddAnchor(ta);
            ta.Name = tLastName;
          } else {
            WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TImage element at, skipping...");
          }
        } else {
          IDRF = null;
          return;
        }
      }
      // Tables come from the divided binary by start page, so a table is restored only with the
      // page it starts on; each must be a compressed table that inflates.
      List<byte[]> tables = DividedBuffer.GetTablesForStartingPage(PageIndex);
      foreach (byte[] data_table in tables) 
      { 
        if (data_table.Length < 20)
          continue;
        int elementDataLength = BitConverter.ToInt32(data_table, 4);  
        int elementPropertiesLength = BitConverter.ToInt32(data_table, 8);
        int elementTotalLength = 20 + elementDataLength + elementPropertiesLength;
        int curBodyType = BitConverter.ToInt32(data_table, 0);
        if (curBodyType == EXT_COMPRESSED_TABLE && (src_table = DecompressBlock(data_table, PageIndex)) != null)
        {
          byte[] array_body_table = src_table.ToArray();
          if (BitConverter.ToInt32(array_body_table, 0) == EXT_TABLE) 
          {
            int idf = BitConverter.ToInt32(array_body_table, 12);
            int idt = BitConverter.ToInt32(array_body_table, 16);
              
            TTable ct = TTable.FromArray(array_body_table, this, 0, array_body_table.Length);
            if (ct != null) {
              string tLastName = ct.Name;
              TTable ct_2 = IDRF.Document.AddTable(ct);
              ct.SetNameFromSerialization(tLastName);
              ct_2.ElementFlags.Parent = ct_2;
              if (!ContainsName(ct_2.Name))
                AddWholeEntry(ct_2.Name, ct_2);
            } else {
              WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TTable element, skipping...");
            }
          }
        }
        else
        {
          IDRF = null;
          return;
        }
      }

      // Finally, resolve the enrolled links
      foreach (KeyValuePair<string, List<LinkEnrollmentInfo>> rl in m_links) 
      {
        // Link resolution: a required name missing from m_rt or still bound to null is reported as
        // orphaned and its requests are dropped.
        if (!ContainsInitializedEntry(rl.Key, Mode)) 
        {
          WriteToConsole(m_modeText + " Parser resolver warning: could not re-link the element \"" + rl.Key + "\" as it does not appear to be associated with the document - possibly being an orphaned element, skipping...");
          continue; 
        }
        ISaveable requiredElement = GetReference(rl.Key);
        foreach (LinkEnrollmentInfo requesterInfo in rl.Value) 
        {
          // The requester must be bound to a non-null object; a null aborts the page with IDRF
          // null.
          ISaveable requestedElement = m_rt[requesterInfo.Requester];
          if (requestedElement == null) 
          {
            WriteToConsole(m_modeText + " Parser resolver error: could not fetch the element \"" + requesterInfo.Requester + "\" as it does not appear to be associated with the document. Orphaned elements are not permitted to reference other document objects, aborting...");
            IDRF = null;
            return;
          }
          // The property is chosen from the requester's type and the identifier recorded by
          // AddLinkToEnroll; anchor links add to the Elements or AttachedElements lists, the other
          // cases assign one property.
          bool suppressMessage = false;
          if (requestedElement is TWord) {
            switch (requesterInfo.Identifier) 
            {
              // ParentElement
              case 0x10F10000:
                (requestedElement as TWord).ParentElement = requiredElement as IDocumentElement;
                break;
              // ParentParagraph
              case 0x10F00000:
                (requestedElement as TWord).ParentParagraph = requiredElement as TParagraph;
                break;
              // TWord (no sibling)
              default:
                suppressMessage = true;
                break;
            }
          } else if (requestedElement is TImage) {
            switch (requesterInfo.Identifier) 
            {
              // UpperAnchor
              case 0x11D00000:
                (requestedElement as TImage).UpperAnchor = requiredElement as TAnchor;
                break;
              // LowerAnchor
              case 0x11D10000:
                (requestedElement as TImage).LowerAnchor = requiredElement as TAnchor;
                break;
              // ParentElement
              case 0x11F00000:
                (requestedElement as TImage).ParentElement = requiredElement as IDocumentElement;
                break;
              // PrevSimilarEW
              case 0x11E00000:
                (requestedElement as TImage).PreviousSibling = requiredElement as IDocumentElement;
                break;
              // NextSimilarEW
              case 0x11E10000:
                (requestedElement as TImage).NextSibling = requiredElement as IDocumentElement;
                break;
              // TImage (no sibling)
              default:
                suppressMessage = true;
                break;
            }
          } else if (requestedElement is TParagraph) {
            switch (requesterInfo.Identifier) 
            {
              // ParentElement
              case 0x12F00000:
                (requestedElement as TParagraph).ParentElement = requiredElement as IDocumentElement;
                break;
              // TParagraph (no sibling)
              default:
                suppressMessage = true;
                break;
            }
          } else if (requestedElement is TKeyword) {
            switch (requesterInfo.Identifier) 
            {
              // UpperAnchor
              case 0x14D00000:
                (requestedElement as TKeyword).UpperAnchor = requiredElement as TAnchor;
                break;
              // LowerAnchor
              case 0x14D10000:
                (requestedElement as TKeyword).LowerAnchor = requiredElement as TAnchor;
                break;
              // ParentElement
              case 0x14F00000:
                (requestedElement as TKeyword).ParentElement = requiredElement as IDocumentElement;
                break;
              // PrevSimilarEW
              case 0x14E00000:
                (requestedElement as TKeyword).PreviousSibling = requiredElement as IDocumentElement;
                break;
              // NextSimilarEW
              case 0x14E10000:
                (requestedElement as TKeyword).NextSibling = requiredElement as IDocumentElement;
                break;
              // TKeyword (no sibling)
              default:
                suppressMessage = true;
                break;
            }
          } else if (requestedElement is TTable) {
            switch (requesterInfo.Identifier) 
            {
              // UpperAnchor
              case 0x13D00000:
                (requestedElement as TTable).UpperAnchor = requiredElement as TAnchor;
                break;
              // LowerAnchor
              case 0x13D10000:
                (requestedElement as TTable).LowerAnchor = requiredElement as TAnchor;
                break;
              // ParentElement
              case 0x13F00000:
                (requestedElement as TTable).ParentElement = requiredElement as IDocumentElement;
                break;
              // PrevSimilarEW
              case 0x13E00000:
                (requestedElement as TTable).PreviousSibling = requiredElement as IDocumentElement;
                break;
              // PrevSimilar
              case 0x13F20000:
                (requestedElement as TTable).PrevSimilar = requiredElement as TTable;
                break;
              // NextSimilar
              case 0x13F30000:
                (requestedElement as TTable).NextSimilar = requiredElement as TTable;
                break;
              // TTable (no sibling)
              default:
                suppressMessage = true;
                break;
            }
          } else if (requestedElement is TMetaTag) {
            switch (requesterInfo.Identifier) 
            {
              // ParentElement
              case 0x15F00000:
                (requestedElement as TMetaTag).ParentElement = requiredElement as IDocumentElement;
                break;
              // TMetaTag (no sibling)
              default:
                suppressMessage = true;
                break;
            }
          } else if (requestedElement is TGraph) {
            switch (requesterInfo.Identifier) 
            {
              // UpperAnchor
              case 0x17D00000:
                (requestedElement as TGraph).UpperAnchor = requiredElement as TAnchor;
                break;
              // LowerAnchor
              case 0x17D10000:
                (requestedElement as TGraph).LowerAnchor = requiredElement as TAnchor;
                break;
              // ParentElement
              case 0x17F00000:
                (requestedElement as TGraph).ParentElement = requiredElement as IDocumentElement;
                break;
              // PrevSimilarEW
              case 0x17E00000:
                (requestedElement as TGraph).PreviousSibling = requiredElement as IDocumentElement;
                break;
              // NextSimilarEW
              case 0x17E10000:
                (requestedElement as TGraph).NextSibling = requiredElement as IDocumentElement;
                break;
              // TGraph (no sibling)
              default:
                suppressMessage = true;
                break;
            }
          } else if (requestedElement is TTextBox) {
            switch (requesterInfo.Identifier) 
            {
              // UpperAnchor
              case 0x18D00000:
                (requestedElement as TTextBox).UpperAnchor = requiredElement as TAnchor;
                break;
              // LowerAnchor
              case 0x18D10000:
                (requestedElement as TTextBox).LowerAnchor = requiredElement as TAnchor;
                break;
              // ParentElement
              case 0x18F00000:
                (requestedElement as TTextBox).ParentElement = requiredElement as IDocumentElement;
                break;
              // PrevSimilarEW
              case 0x18E00000:
                (requestedElement as TTextBox).PreviousSibling = requiredElement as IDocumentElement;
                break;
              // NextSimilarEW
              case 0x18E10000:
                (requestedElement as TTextBox).NextSibling = requiredElement as IDocumentElement;
                break;
              // TTextBox (no sibling)
              default:
                suppressMessage = true;
                break;
            }
          } else if (requestedElement is TAnchor) {
            switch (requesterInfo.Identifier) 
            {
              // Elements
              case 0x16020000:
                (requestedElement as TAnchor).Elements.Add(requiredElement as IAnchorableType);
                break;
              // AttachedElements
              case 0x16030000:
                (requestedElement as TAnchor).AttachedElements.Add(requiredElement as IReconstructableType);
                break;
              // ParentElement
              case 0x16F00000:
                (requestedElement as TAnchor).ParentElement = requiredElement as IDocumentElement;
                break;
              // PrevSimilarEW
              case 0x16E00000:
                (requestedElement as TAnchor).PreviousSibling = requiredElement as IDocumentElement;
                break;
              // NextSimilarEW
              case 0x16E10000:
                (requestedElement as TAnchor).NextSibling = requiredElement as IDocumentElement;
                break;
              // TAnchor (no sibling)
              default:
                suppressMessage = true;
                break;
            }
          } else if (requestedElement != null) {
            WriteToConsole(m_modeText + " Parser resolver warning: the referencing element is of an unknown type, skipping...");
          }
          // suppressMessage is set only for identifiers not handled above; it triggers this
          // warning and the link stays unapplied.
          if (suppressMessage) {
            WriteToConsole(m_modeText + " Parser resolver warning: the associated field within the referencing value (0x" 
              + requesterInfo.Identifier.ToString("X").PadLeft(8, '0') 
              + ") was not recognized, skipping...");
          }
        }
      }
      // Deferred anchors are added last, keeping their serialized name; the list is then cleared
      // for the next page.
      foreach (TAnchor ta in m_anchors) {
        string tLastName = ta.Name;
        TAnchor ta_2 = IDRF.Document.AddAnchor(ta);
        if (ta_2 != null) {
          ta_2.Name = tLastName;
        }
      }
      m_anchors.Clear();
    }
    
    // The temporary mode created above is dropped so the processor returns to having none.
    if (createdMode)
      m_mode = null;
    
    } finally {
      if (IDRF != null)
        IDRF.Document.RemovedNames
        = removed_list;
      DividedBuffer.GetMutex(PageIndex).ReleaseMutex();
    }
  }
  
  /// <summary>
  /// Inflates a container whose compressed length is at offset 24 and whose data starts at 28,
  /// reading 8 KB at a time into a new stream. A failure is reported with PageIndex (-1 for the
  /// root) and yields null.
  /// </summary>
  internal MemoryStream DecompressBlock(byte[] Block, int PageIndex)
  {
    int cdl = BitConverter.ToInt32(Block, 24);
    int oc = 28; // data_offset
    MemoryStream mst = new MemoryStream();
    try
    {
      using (MemoryStream s = new MemoryStream(Block, oc, cdl)) {
        // leaveOpen is true, so closing the DeflateStream leaves the source stream to the using
        // block.
        DeflateStream gzip = new DeflateStream(s, CompressionMode.Decompress, true);
        byte[] buffer = new byte[8192];
        int len;
        while ((len = gzip.Read(buffer, 0, 8192)) != 0) 
          mst.Write(buffer, 0, len);
        gzip.Close();
      }
    }
    catch (Exception)
    {
      string tx = m_modeText 
        + " Parser binary processor error: could not decompress compressed page numner " 
        + PageIndex.ToString() 
        + ". This situation is not permitted, aborting...";
      WriteToConsole(tx);

      return null;
    }
    return mst;
  }
  
  /// <summary>
  /// Same inflate without a console message, callable from the static CreateFrameIDRF.
  /// </summary>
  internal static MemoryStream DecompressBlockStatic(byte[] Block, int PageIndex)
  {
    int cdl = BitConverter.ToInt32(Block, 24);
    int oc = 28; // data_offset
    MemoryStream mst = new MemoryStream();
    try
    {
      using (MemoryStream s = new MemoryStream(Block, oc, cdl)) {
        DeflateStream gzip = new DeflateStream(s, CompressionMode.Decompress, true);
        byte[] buffer = new byte[8192];
        int len;
        while ((len = gzip.Read(buffer, 0, 8192)) != 0) 
          mst.Write(buffer, 0, len);
        gzip.Close();
      }
    }
    catch (Exception)
    {
      return null;
    }
    return mst;
  }
  
  /// <summary>
  /// Accepts an element only if its total length covers at least the 20-byte header and fits in
  /// what remains: at offset 90 in a 100-byte buffer, 20 bytes fails because 20 &gt; 10. A sum that
  /// overflowed to a negative value also fails.
  /// </summary>
  private static bool IsElementLengthValid(int ElementLength, int Offset, int BufferLength)
  {
    return ElementLength >= 20 && Offset >= 0 && ElementLength <= BufferLength - Offset;
  }
  
  /// <summary>
  /// Queue entry point: unpacks the block parameters. The IDRF result lands in a local copy only,
  /// so a worker reports failure through its return value and m_multiThreadedError.
  /// </summary>
  internal bool ParseByteBufferThreaded(BinaryProcessorBlockParameters Parameters)
  {
    TIDRF newTidrf = Parameters.IDRF;
    return ParseByteBufferThreaded(Parameters.Buffer, ref newTidrf, Parameters.Start, Parameters.Count, Parameters.Index, Parameters.Specifier, Parameters.Mode);
  }
  
  internal bool ParseByteBufferThreaded(byte[] Buffer, ref TIDRF IDRF, int Start, int Count, int Index, int Specifier, BinaryProcessorDecoderMode Mode)
  {
    int tpage = -1, tpage_col = -1;
    
    try
    {
      // Start is the outer walk's start, passed along in the parameters; a zero Start or a mode
      // without per-page processing is refused.
      if (Start == 0 || !Mode.FlagsPerPageProcessing) {
        IDRF = null;
        return false;
      }

      if (Mode.MultiThreaded) 
      {
        // Only non-body page blocks are handled here; offsets 12 and 16 give the page range.
        if (BitConverter.ToInt32(Buffer, Index + 20) == EXT_CP_NONBODY) 
        {
          tpage = BitConverter.ToInt32(Buffer, Index + 12);
          tpage_col = BitConverter.ToInt32(Buffer, Index + 16);
          if (Mode.ShouldProcessGivenBlock(tpage, tpage_col, Specifier)) 
          {
            int cmpLength = BitConverter.ToInt32(Buffer, Index + 20 + sizeof(int));
            int dataStart = Index + 20 + sizeof(int) * 2;

            byte[] bufpartdec = null;
            // If another worker has already failed, this thread aborts itself before doing work;
            // the abort is caught and reset below.
            lock (m_multiThreadErrorStatusLockObject)
              if (m_multiThreadedError.HasValue) Thread.CurrentThread.Abort();
            try
            {
              DeflateStream gzip = new DeflateStream(
                new MemoryStream(Buffer, dataStart, 
                  cmpLength), 
                CompressionMode.Decompress);
            
              MemoryStream data = new MemoryStream();
                
              byte[] buffer = new byte[8192];
              int len;
              while ((len = gzip.Read(buffer, 0, 1024)) != 0) 
                data.Write(buffer, 0, len);
            
              bufpartdec = data.ToArray();
              gzip.Close(); data.Close();
            }
            catch (Exception)
            {
              string tx = m_modeText 
                + " Parser binary processor error: could not decompress a compressed IDRF page stream at 0x" 
                  + Index.ToString("X").PadLeft(8, '0') 
                  + ". This situation is not permitted, aborting...";
                
              WriteToConsole(tx);
              
              // Only the first failing page is recorded; later failures leave it unchanged.
              lock (m_multiThreadErrorStatusLockObject)
                if (!m_multiThreadedError.HasValue) m_multiThreadedError = tpage;
              IDRF = null;
              
              return false;
            }
            // Only the inflating runs side by side: the elements' constructors and the document
            // they are added to are shared by all the queues.
            lock (Mode.CommonLockObject)
              ParseByteBuffer(bufpartdec, ref IDRF, 0, bufpartdec.Length, Mode, true);
            // The inflated elements are parsed while holding Mode.CommonLockObject for the whole
            // block; ParseByteBuffer takes the same lock again inside, which is allowed because C#
            // locks are re-entrant.
            if (IDRF == null) 
            {
              WriteToConsole(m_modeText + " Error parsing an IDRF Page at 0x" + Index.ToString("X").PadLeft(8, '0') + ", aborting...");
              lock (m_multiThreadErrorStatusLockObject)
                if (!m_multiThreadedError.HasValue) m_multiThreadedError = tpage;             
              return false;
            }
          }
        }
      }
    }
    catch (System.Exception ex) 
    {
       // Thread.ResetAbort cancels the self-abort so it does not propagate past this handler; any
       // other exception records the page as failed.
       if (ex is ThreadAbortException)
         Thread.ResetAbort();
       else
         lock (m_multiThreadErrorStatusLockObject)
           if (!m_multiThreadedError.HasValue) m_multiThreadedError = tpage;
      return false;
    }
    return true;
  }
  
  /// <summary>
  /// Walks elements from Start to the end of Buffer, inflating containers and recursing into them
  /// with Start 0, and restores each element into IDRF. Only the outer call (nonzero Start) waits
  /// for worker queues, resolves enrolled links and adds the deferred anchors. Any failure leaves
  /// IDRF null.
  /// </summary>
  private void ParseByteBuffer(byte[] Buffer, ref TIDRF IDRF, int Start, int Count, 
    BinaryProcessorDecoderMode Mode, bool ThreadedExecution)
  {
    try
    {
      int elementParsingOffset = Start;
      while (elementParsingOffset < Buffer.Length)
      {
        int elementDataLength = BitConverter.ToInt32(Buffer, elementParsingOffset + 4);  
        int elementPropertiesLength = BitConverter.ToInt32(Buffer, elementParsingOffset + 8);
        int elementTotalLength = 20 + elementDataLength + elementPropertiesLength;
        
        // A bad element length stops the walk with IDRF null.
        if (!IsElementLengthValid(elementTotalLength, elementParsingOffset, Buffer.Length))
        {
          IDRF = null;
          return;
        }
        
        int elementType = BitConverter.ToInt32(Buffer, elementParsingOffset);
        
        // Workers read the shared error before every element and abort once any page has failed.
        if (ThreadedExecution) 
        {
          lock (m_multiThreadErrorStatusLockObject) {
            if (m_multiThreadedError.HasValue) Thread.CurrentThread.Abort();
          }
        }
        
        switch (elementType) 
        {
          case EXT_COMPRESSED_ELEMENT:
          case EXT_COMPRESSED_TABLE:
          case EXT_PAGE_BODY:
            // Containers belong only to the outer walk; met inside inflated data, where Start is
            // 0, they set IDRF to null.
            if (Start == 0) {
              IDRF = null;
            }
            
            // Only the three content tags are inflated; any other container content is stepped
            // over unread.
            int contentType = BitConverter.ToInt32(Buffer, elementParsingOffset + 20);
            if (contentType == EXT_CE_DATA || 
              contentType == EXT_CT_BODY ||
              contentType == EXT_CP_BODY) 
            {
              int cmpLength = BitConverter.ToInt32(Buffer, elementParsingOffset + 20 + sizeof(int));
              int dataStart = elementParsingOffset + 20 + sizeof(int) * 2;

              byte[] bufpartdec = null;
              try
              {
                DeflateStream gzip = new DeflateStream(
                  new MemoryStream(Buffer, dataStart, 
                    cmpLength), 
                  CompressionMode.Decompress);
                
                MemoryStream data = new MemoryStream();
                  
                byte[] buffer = new byte[8192];
                int len;
                while ((len = gzip.Read(buffer, 0, 1024)) != 0) 
                  data.Write(buffer, 0, len);
              
                bufpartdec = data.ToArray();
                gzip.Close(); data.Close();
              }
              catch (Exception)
              {
                string tx = m_modeText 
                  + " Parser binary processor error: could not decompress the compressed IDRF document stream at 0x" 
                    + elementParsingOffset.ToString("X").PadLeft(8, '0') 
                    + ". This situation is not permitted, aborting...";
                WriteToConsole(tx);
                IDRF = null;
                return;
              }
              
              // The inflated content is walked recursively; a null IDRF afterwards is reported and
              // ends this walk.
              ParseByteBuffer(bufpartdec, ref IDRF, 0, bufpartdec.Length, Mode, ThreadedExecution);
              
              if (IDRF == null) 
              {
                WriteToConsole(m_modeText + " Parser binary processor error: could not decompress the compressed IDRF document stream at 0x" + elementParsingOffset.ToString("X").PadLeft(8, '0') + ". This situation is not permitted, aborting...");
                return;
              }
            }
            break;
          case EXT_COMPRESSED_PAGE: // compressed page segment
          
            // Non-body page blocks require the outer walk and per-page flags; otherwise the parse
            // fails.
            if (Start == 0 || !Mode.FlagsPerPageProcessing) {
              IDRF = null;
              return;
            }
          
            if (BitConverter.ToInt32(Buffer, elementParsingOffset + 20) == EXT_CP_NONBODY) 
            {
              int blockStartPage = BitConverter.ToInt32(Buffer, elementParsingOffset + 12);
              int blockEndPage = BitConverter.ToInt32(Buffer, elementParsingOffset + 16);
              
              // With several threads each single-page block is queued to worker blockStartPage
              // modulo ThreadsCapacity (page 6 with 4 threads goes to queue 2) and parsed later by
              // ParseByteBufferThreaded; multi-page blocks are not queued, and a capacity of 0
              // queues nothing.
              if (Mode.MultiThreaded && Mode.ThreadsCapacity != 1)
              {
                if (blockStartPage == blockEndPage && Mode.ThreadsCapacity != 0) 
                {
                  BinaryProcessorBlockParameters tmpParams = 
                    new BinaryProcessorBlockParameters(Buffer, IDRF, 
                      Start, Count, elementParsingOffset, elementType, Mode);
                  m_queueList[blockStartPage % Mode.ThreadsCapacity].EnqueueTask(
                    tmpParams);
                }
              } else
                if (Mode.ShouldProcessGivenBlock(blockStartPage, blockEndPage, elementType)) 
                {
                  // Serial path: the block is inflated and walked in place when the mode accepts
                  // its page range.
                  int cmpLength = BitConverter.ToInt32(Buffer, elementParsingOffset + 20 + sizeof(int));
                  int dataStart = elementParsingOffset + 20 + sizeof(int) * 2;

                  byte[] bufpartdec = null;
                  try
                  {
                    DeflateStream gzip = new DeflateStream(
                      new MemoryStream(Buffer, dataStart, 
                        cmpLength), 
                      CompressionMode.Decompress);
                    
                    MemoryStream data = new MemoryStream();
                      
                    byte[] buffer = new byte[8192];
                    int len;
                    while ((len = gzip.Read(buffer, 0, 1024)) != 0) 
                      data.Write(buffer, 0, len);
                  
                    bufpartdec = data.ToArray();
                    gzip.Close(); data.Close();
                  }
                  catch (Exception)
                  {
                    string tx = m_modeText 
                      + " Parser binary processor error: could not decompress a compressed IDRF page stream at 0x" 
                        + elementParsingOffset.ToString("X").PadLeft(8, '0') 
                        + ". This situation is not permitted, aborting...";
                    WriteToConsole(tx);
                    IDRF = null;
                    return;
                  }
                  
                  ParseByteBuffer(bufpartdec, ref IDRF, 0, bufpartdec.Length, Mode, ThreadedExecution);
                  
                  if (IDRF == null) 
                  {
                    WriteToConsole(m_modeText + " Parser binary processor error: could not decompress a compressed IDRF page stream at 0x" + elementParsingOffset.ToString("X").PadLeft(8, '0') + ". This situation is not permitted, aborting...");
                    return;
                  }
                }
            }
            break;
          case EXT_DOCUMENT_HEADER:
            bool wasRestored = false;
            // The header restore returns the random ID, kept in m_random_id until ParseBinaryIDRF
            // copies it onto the result.
            m_random_id = TIDRF.FromArray(Buffer, ref IDRF, ref wasRestored, this, elementParsingOffset, elementTotalLength);
            RunningRestored = IDRF;
            // The body counts as initialized when a random ID was read or per-page processing is
            // off; the element cases below refuse to run before this.
            m_idrfBodyWasInitialized = m_random_id != null || !Mode.FlagsPerPageProcessing;
            // In per-page mode a header without a random ID, on an IDRF that has none, is fatal. A
            // header merged into an already restored IDRF only produces a warning and parsing
            // continues.
            if (IDRF.BinaryRandomID == null && !m_idrfBodyWasInitialized && Mode.FlagsPerPageProcessing) 
            {
              WriteToConsole(m_modeText + " Parser binary processor error: could not restore a the TIDRF contaienr element at 0x" + elementParsingOffset.ToString("X").PadLeft(8, '0') + ". This situation is not permitted, aborting...");
              IDRF = null;
              return;
            } else if (wasRestored) {
              WriteToConsole(m_modeText + " Parser binary processor error: an attempt to merge two different documents into the same IDRF object was detected. This situation is not permitted, aborting...");
            }
            break;
          case EXT_DOCUMENT_BODY:
            // The document is restored from the stream only when IDRF has no random ID and the
            // body is initialized; otherwise the existing document is just registered under the
            // name TDocument.
            if (IDRF.BinaryRandomID == null && m_idrfBodyWasInitialized) {
              if (TDocument.FromArray(Buffer, this, elementParsingOffset, elementTotalLength, true) == null) {
                WriteToConsole(m_modeText + " Parser binary processor error: could not restore a the TDocument element at 0x" + elementParsingOffset.ToString("X").PadLeft(8, '0') + ". This situation is not permitted, aborting...");
                IDRF = null;
                return;
              }
            } else
              AddWholeEntry("TDocument", IDRF.Document);
            break;
          case EXT_WORD:
            if (!m_idrfBodyWasInitialized) {
              IDRF = null;
              return;
            }
          
            TWord w = TWord.FromArray(Buffer, this, elementParsingOffset, elementTotalLength);
            if (w != null) {
              TWord cw;
              // Document changes and the name table are touched under Mode.CommonLockObject
              // because workers share them; the property copies in between only touch the new
              // word.
              lock (Mode.CommonLockObject) {
                cw = IDRF.Document.AddWord(w.Location, w.Text);
              }
              cw.FontStyle = w.FontStyle;
              cw.FontColour = w.FontColour;
              cw.FontName = w.FontName;
              cw.Name = w.Name;
              cw.FontSize = w.FontSize;
              cw.Angle = w.Angle;
              cw.Weight = w.Weight;
              cw.CharSpacing = w.CharSpacing;
              cw.ElementFlags = w.ElementFlags;
              cw.ElementFlags.Parent = cw;
              lock (Mode.CommonLockObject) {
                if (!ContainsName(cw.Name))
                  AddWholeEntry(cw.Name, cw);
              }
            } else {
              WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TWord element at 0x" + elementParsingOffset.ToString("X").PadLeft(8, '0') + ", skipping...");
            }
            break;
          case EXT_IMAGE:
            if (!m_idrfBodyWasInitialized) {
              IDRF = null;
              return;
            }
          
            // Images must cover a single page and are restored only when the mode accepts that
            // page.
            int sf = BitConverter.ToInt32(Buffer, elementParsingOffset + 12);
            int st = BitConverter.ToInt32(Buffer, elementParsingOffset + 16);
            if (sf != st) {
              IDRF = null;
              return;
            }
            if (Mode.ShouldProcessGivenBlock(sf, st, elementType)) 
            {
              TImage ti = TImage.FromArray(Buffer, this, elementParsingOffset, elementTotalLength);
              // The image is recreated through AddImage from picture and location, then the parsed
              // properties are copied; the sibling links only overwrite when the parsed image has
              // them.
              TImage ti_2 = (ti != null) ? IDRF.Document.AddImage(ti.Picture, ti.Location) : null;
              if (ti_2 != null) {
                ti_2.ElementFlags = ti.ElementFlags;
                ti_2.ElementFlags.Parent = ti_2;
                ti_2.Name = ti.Name;
                ti_2.Angle = ti.Angle;
                ti_2.UpperAnchor = ti.UpperAnchor;
                ti_2.LowerAnchor = ti.LowerAnchor;
                ti_2.ParentElement = ti.ParentElement;
                if (ti.PrevSiblingEW != null) ti_2.PrevSiblingEW = ti.PrevSiblingEW;
                if (ti.NextSiblingEW != null) ti_2.NextSiblingEW = ti.NextSiblingEW;
                if (!ContainsName(ti_2.Name))
                  AddWholeEntry(ti_2.Name, ti_2);
              } else {
                WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TImage element at 0x" + elementParsingOffset.ToString("X").PadLeft(8, '0') + ", skipping...");
              }
            }
            break;
          case EXT_PARAGRAPH:
            if (!m_idrfBodyWasInitialized) {
              IDRF = null;
              return;
            }
          
            TParagraph p = TParagraph.FromArray(Buffer, this, elementParsingOffset, 
              elementTotalLength);
            if (p != null) {
              TParagraph cp;
              lock (Mode.CommonLockObject) {
                cp = IDRF.Document.AddParagraph(p.Location, p.Words);
              }
              
              {
                cp.ElementFlags = p.ElementFlags;
                cp.ElementFlags.Parent = cp;
                cp.Name = p.Name;
                cp.Angle = p.Angle;
                cp.CellIndex = p.CellIndex;
                cp.ParentElement = p.ParentElement;
                lock (Mode.CommonLockObject) {
                  if (!ContainsName(cp.Name))
                    AddWholeEntry(cp.Name, cp);
                }
              }
            } else {
              WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TParagraph element at 0x" + elementParsingOffset.ToString("X").PadLeft(8, '0') + ", skipping...");
            }
            break;
          case EXT_KEYWORD:
            if (!m_idrfBodyWasInitialized) {
              IDRF = null;
              return;
            }
          
            TKeyword keyword = TKeyword.FromArray(Buffer, this, elementParsingOffset, elementTotalLength);
            if (keyword != null) {
              keyword.SetParent(IDRF.Document);
              string tLastName_ = keyword.Name;
              lock (Mode.CommonLockObject) {
                IDRF.Document.AddKeyword(keyword);
              }
              keyword.Name = tLastName_;
              keyword.ElementFlags.Parent = keyword;
              lock (Mode.CommonLockObject) {
                if (!ContainsName(keyword.Name))
                  AddWholeEntry(keyword.Name, keyword);
              }
            } else {
              WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TKeyword element at 0x" + elementParsingOffset.ToString("X").PadLeft(8, '0') + ", skipping...");
            }
            break;
          case EXT_TABLE:
            if (!m_idrfBodyWasInitialized) {
              IDRF = null;
              return;
            }
          
            int sf_ = BitConverter.ToInt32(Buffer, elementParsingOffset + 12);
            int st_ = BitConverter.ToInt32(Buffer, elementParsingOffset + 16);
            if (Mode.ShouldProcessGivenBlock(sf_, st_, elementType)) 
            {
              TTable ct;
              // For tables the restore itself also runs under the lock.
              lock (Mode.CommonLockObject) {
                ct = TTable.FromArray(Buffer, this, elementParsingOffset, elementTotalLength);
              }
              if (ct != null) {
                string tLastName_ = ct.Name;
                lock (Mode.CommonLockObject) {
                  TTable ct_2 = IDRF.Document.AddTable(ct);
                  ct_2.ElementFlags.Parent = ct_2;
                  ct_2.SetNameFromSerialization(tLastName_);
                  if (!ContainsName(ct_2.Name))
                    AddWholeEntry(ct_2.Name, ct_2);
                }
              } else {
                WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TTable element at 0x" + elementParsingOffset.ToString("X").PadLeft(8, '0') + ", skipping...");
              }
            }
            break;
          case EXT_METATAG:
            if (!m_idrfBodyWasInitialized) {
              IDRF = null;
              return;
            }
          
            TMetaTag metatag = TMetaTag.FromArray(Buffer, this, elementParsingOffset, elementTotalLength);
            if (metatag != null) {
              TMetaTag metatag_2;
              lock (Mode.CommonLockObject) {
                string tLastName_ = metatag.Name;
                metatag_2 = IDRF.Document.AddMetaTag(metatag);
                metatag_2.Name = tLastName_;
              }
              lock (Mode.CommonLockObject) {
                if (!ContainsName(metatag_2.Name))
                  AddWholeEntry(metatag_2.Name, metatag_2);
              }
            } else {
              WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TMetatag element at 0x" + elementParsingOffset.ToString("X").PadLeft(8, '0') + ", skipping...");
            }
            break;
          case EXT_GRAPH:
            if (!m_idrfBodyWasInitialized) {
              IDRF = null;
              return;
            }
          
            TGraph graph = TGraph.FromArray(Buffer, this, elementParsingOffset, elementTotalLength);
            if (graph != null) {
              string tLastName_ = graph.Name;
              lock (Mode.CommonLockObject) {
                graph = IDRF.Document.AddGraph(graph);
              }
              graph.Name = tLastName_;
              lock (Mode.CommonLockObject) {
                if (!ContainsName(graph.Name))
                  AddWholeEntry(graph.Name, graph);
              }
            } else {
              WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TGraph element at 0x" + elementParsingOffset.ToString("X").PadLeft(8, '0') + ", skipping...");
            }
            break;
          case EXT_TEXTBOX:
            if (!m_idrfBodyWasInitialized) {
              IDRF = null;
              return;
            }
          
            TTextBox textbox = TTextBox.FromArray(Buffer, this, elementParsingOffset, elementTotalLength);
            if (textbox != null) {
              string tLastName_ = textbox.Name;
              lock (Mode.CommonLockObject) {
                textbox = IDRF.Document.AddTextBox(textbox);
              }
              textbox.Name = tLastName_;
              lock (Mode.CommonLockObject) {
                if (!ContainsName(textbox.Name))
                  AddWholeEntry(textbox.Name, textbox);
              }
            } else {
              WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TTextbox element at 0x" + elementParsingOffset.ToString("X").PadLeft(8, '0') + ", skipping...");
            }
            break;
          case EXT_ANCHOR:
            // Anchors need no initialized body here; they are collected and added after link
            // resolution.
            TAnchor anchor = TAnchor.FromArray(Buffer, this, elementParsingOffset, elementTotalLength);
            if (anchor != null) {
              lock (Mode.CommonLockObject) {
                m_anchors.Add(anchor);
                if (!ContainsName(anchor.Name))
                  AddWholeEntry(anchor.Name, anchor);
              }
            } else {
              WriteToConsole(m_modeText + " Parser binary processor warning: could not restore a TAnchor element at 0x" + elementParsingOffset.ToString("X").PadLeft(8, '0') + ", skipping...");
            }
            break;
          case EXT_BARE_PAGE:
            if (!m_idrfBodyWasInitialized) {
              IDRF = null;
              return;
            }
            
            // A bare page must cover exactly one page; shouldProcess tells TPage.FromArray whether
            // the mode wants this page.
            int idf = BitConverter.ToInt32(Buffer, elementParsingOffset + 12);
            int idt = BitConverter.ToInt32(Buffer, elementParsingOffset + 16);
            if (idf != idt) 
            {
              IDRF = null;
              return;
            }

            bool shouldProcess = Mode.ShouldProcessGivenBlock(idf, idt, elementType);

            TPage page = TPage.FromArray(Buffer, this, elementParsingOffset, elementTotalLength, 
              shouldProcess);
            if (page != null) 
            {
              // First, bare page prepopulation is performed (we need counters to be created
              // in order to place events right.
              TPage tmpPage = null;
              // Without per-page processing, or when IDRF has no random ID, a new page is added
              // with the parsed size, header, footer and graphics. Otherwise the existing page at
              // page.Index receives only the graphics, and only when the mode accepts it.
              if (!Mode.FlagsPerPageProcessing || IDRF.BinaryRandomID == null) 
              {
                tmpPage = IDRF.Document.AddPage(page.Height, 
                  page.Width, 0, 0);
                
                tmpPage.Header = page.Header;
                tmpPage.Footer = page.Footer;
                tmpPage.Graphics = page.Graphics;
              } else if (shouldProcess)
              {
                tmpPage = IDRF.Document.GetPageWithoutRestoring(page.Index);
                
                tmpPage.Graphics = page.Graphics;
              }
            } else {
              WriteToConsole(m_modeText + " Parser binary processor error: could not restore a TPage element at 0x" + elementParsingOffset.ToString("X").PadLeft(8, '0') + ". This situation is not permitted, aborting...");
              IDRF = null;
              return;
            }
            break;
          default:
            // Unknown tags produce a message and are skipped by their stated length.
            string tm = m_modeText 
              + " Parser binary processor error: an unrecognized element was detected at 0x" 
                + elementParsingOffset.ToString("X").PadLeft(8, '0') 
                + ", skipping...";
            WriteToConsole(tm);
            break;
        }
        elementParsingOffset += elementTotalLength;
      }
      
      // Only the outer walk finishes the parse; recursive and worker walks pass Start 0 and skip
      // this part.
      if (Start != 0) 
      {
        if (Mode.MultiThreaded) 
        {
          // Queues are told no more tasks follow, then each event is awaited, so all workers have
          // finished before their error is checked or links are resolved.
          foreach (BinaryProcessorThreadQueue e in m_queueList)
            e.SignalNoMoreTasks();
          
          foreach (System.Threading.AutoResetEvent are in m_queueListARE)
            are.WaitOne();
          
          // A recorded worker failure fails the whole parse, with the page number in the message.
          if (m_multiThreadedError.HasValue) 
          {
            string tmp = m_modeText 
              + " Parser binary processor error: fatal error parsing page " 
                + Convert.ToInt32(m_multiThreadedError) 
                + ", aborting...";
            WriteToConsole(tmp);
            IDRF = null;
            return;
          }
        }
      
        Mode.SetAllPagesAsPreviouslyParsed();
        
        foreach (KeyValuePair<string, List<LinkEnrollmentInfo>> rl in m_links) 
        {
          // Same resolution as in ParseDividedBinaryPage, applied to every link enrolled during
          // the whole parse, those from worker threads included.
          if (!ContainsInitializedEntry(rl.Key, Mode)) 
          {
            WriteToConsole(m_modeText + " Parser resolver warning: could not re-link the element \"" + rl.Key + "\" as it does not appear to be associated with the document - possibly being an orphaned element, skipping...");
            continue; 
          }
          ISaveable requiredElement = GetReference(rl.Key);
          foreach (LinkEnrollmentInfo requesterInfo in rl.Value) 
          {
            ISaveable requestedElement = m_rt[requesterInfo.Requester];
            if (requestedElement == null) 
            {
              WriteToConsole(m_modeText + " Parser resolver error: could not fetch the element \"" + requesterInfo.Requester + "\" as it does not appear to be associated with the document. Orphaned elements are not permitted to reference other document objects, aborting...");
              IDRF = null;
              return;
            }
            bool suppressMessage = false;
            if (requestedElement is TWord) {
              switch (requesterInfo.Identifier) 
              {
                // ParentElement
                case 0x10F10000:
                  (requestedElement as TWord).ParentElement = requiredElement as IDocumentElement;
                  break;
                // ParentParagraph
                case 0x10F00000:
                  (requestedElement as TWord).ParentParagraph = requiredElement as TParagraph;
                  break;
                // TWord (no sibling)
                default:
                  suppressMessage = true;
                  break;
              }
            } else if (requestedElement is TImage) {
              switch (requesterInfo.Identifier) 
              {
                // UpperAnchor
                case 0x11D00000:
                  (requestedElement as TImage).UpperAnchor = requiredElement as TAnchor;
                  break;
                // LowerAnchor
                case 0x11D10000:
                  (requestedElement as TImage).LowerAnchor = requiredElement as TAnchor;
                  break;
                // ParentElement
                case 0x11F00000:
                  (requestedElement as TImage).ParentElement = requiredElement as IDocumentElement;
                  break;
                // PrevSimilarEW
                case 0x11E00000:
                  (requestedElement as TImage).PreviousSibling = requiredElement as IDocumentElement;
                  break;
                // NextSimilarEW
                case 0x11E10000:
                  (requestedElement as TImage).NextSibling = requiredElement as IDocumentElement;
                  break;
                // TImage (no sibling)
                default:
                  suppressMessage = true;
                  break;
              }
            } else if (requestedElement is TParagraph) {
              switch (requesterInfo.Identifier) 
              {
                // ParentElement
                case 0x12F00000:
                  (requestedElement as TParagraph).ParentElement = requiredElement as IDocumentElement;
                  break;
                // TParagraph (no sibling)
                default:
                  suppressMessage = true;
                  break;
              }
            } else if (requestedElement is TKeyword) {
              switch (requesterInfo.Identifier) 
              {
                // UpperAnchor
                case 0x14D00000:
                  (requestedElement as TKeyword).UpperAnchor = requiredElement as TAnchor;
                  break;
                // LowerAnchor
                case 0x14D10000:
                  (requestedElement as TKeyword).LowerAnchor = requiredElement as TAnchor;
                  break;
                // ParentElement
                case 0x14F00000:
                  (requestedElement as TKeyword).ParentElement = requiredElement as IDocumentElement;
                  break;
                // PrevSimilarEW
                case 0x14E00000:
                  (requestedElement as TKeyword).PreviousSibling = requiredElement as IDocumentElement;
                  break;
                // NextSimilarEW
                case 0x14E10000:
                  (requestedElement as TKeyword).NextSibling = requiredElement as IDocumentElement;
                  break;
                // TKeyword (no sibling)
                default:
                  suppressMessage = true;
                  break;
              }
            } else if (requestedElement is TTable) {
              switch (requesterInfo.Identifier) 
              {
                // UpperAnchor
                case 0x13D00000:
                  (requestedElement as TTable).UpperAnchor = requiredElement as TAnchor;
                  break;
                // LowerAnchor
                case 0x13D10000:
                  (requestedElement as TTable).LowerAnchor = requiredElement as TAnchor;
                  break;
                // ParentElement
                case 0x13F00000:
                  (requestedElement as TTable).ParentElement = requiredElement as IDocumentElement;
                  break;
                // PrevSimilarEW
                case 0x13E00000:
                  (requestedElement as TTable).PreviousSibling = requiredElement as IDocumentElement;
                  break;
                // PrevSimilar
                case 0x13F20000:
                  (requestedElement as TTable).PrevSimilar = requiredElement as TTable;
                  break;
                // NextSimilar
                case 0x13F30000:
                  (requestedElement as TTable).NextSimilar = requiredElement as TTable;
                  break;
                // TTable (no sibling)
                default:
                  suppressMessage = true;
                  break;
              }
            } else if (requestedElement is TMetaTag) {
              switch (requesterInfo.Identifier) 
              {
                // ParentElement
                case 0x15F00000:
                  (requestedElement as TMetaTag).ParentElement = requiredElement as IDocumentElement;
                  break;
                // TMetaTag (no sibling)
                default:
                  suppressMessage = true;
                  break;
              }
            } else if (requestedElement is TGraph) {
              switch (requesterInfo.Identifier) 
              {
                // UpperAnchor
                case 0x17D00000:
                  (requestedElement as TGraph).UpperAnchor = requiredElement as TAnchor;
                  break;
                // LowerAnchor
                case 0x17D10000:
                  (requestedElement as TGraph).LowerAnchor = requiredElement as TAnchor;
                  break;
                // ParentElement
                case 0x17F00000:
                  (requestedElement as TGraph).ParentElement = requiredElement as IDocumentElement;
                  break;
                // PrevSimilarEW
                case 0x17E00000:
                  (requestedElement as TGraph).PreviousSibling = requiredElement as IDocumentElement;
                  break;
                // NextSimilarEW
                case 0x17E10000:
                  (requestedElement as TGraph).NextSibling = requiredElement as IDocumentElement;
                  break;
                // TGraph (no sibling)
                default:
                  suppressMessage = true;
                  break;
              }
            } else if (requestedElement is TTextBox) {
              switch (requesterInfo.Identifier) 
              {
                // UpperAnchor
                case 0x18D00000:
                  (requestedElement as TTextBox).UpperAnchor = requiredElement as TAnchor;
                  break;
                // LowerAnchor
                case 0x18D10000:
                  (requestedElement as TTextBox).LowerAnchor = requiredElement as TAnchor;
                  break;
                // ParentElement
                case 0x18F00000:
                  (requestedElement as TTextBox).ParentElement = requiredElement as IDocumentElement;
                  break;
                // PrevSimilarEW
                case 0x18E00000:
                  (requestedElement as TTextBox).PreviousSibling = requiredElement as IDocumentElement;
                  break;
                // NextSimilarEW
                case 0x18E10000:
                  (requestedElement as TTextBox).NextSibling = requiredElement as IDocumentElement;
                  break;
                // TTextBox (no sibling)
                default:
                  suppressMessage = true;
                  break;
              }
            } else if (requestedElement is TAnchor) {
              switch (requesterInfo.Identifier) 
              {
                // Elements
                case 0x16020000:
                  (requestedElement as TAnchor).Elements.Add(requiredElement as IAnchorableType);
                  break;
                // AttachedElements
                case 0x16030000:
                  (requestedElement as TAnchor).AttachedElements.Add(requiredElement as IReconstructableType);
                  break;
                // ParentElement
                case 0x16F00000:
                  (requestedElement as TAnchor).ParentElement = requiredElement as IDocumentElement;
                  break;
                // PrevSimilarEW
                case 0x16E00000:
                  (requestedElement as TAnchor).PreviousSibling = requiredElement as IDocumentElement;
                  break;
                // NextSimilarEW
                case 0x16E10000:
                  (requestedElement as TAnchor).NextSibling = requiredElement as IDocumentElement;
                  break;
                // TAnchor (no sibling)
                default:
                  suppressMessage = true;
                  break;
              }
            } else if (requestedElement != null) {
              WriteToConsole(m_modeText + " Parser resolver warning: the referencing element is of an unknown type, skipping...");
            }
            if (suppressMessage) {
              WriteToConsole(m_modeText + " Parser resolver warning: the associated field within the referencing value (0x" 
                + requesterInfo.Identifier.ToString("X").PadLeft(8, '0') 
                + ") was not recognized, skipping...");
            }
          }
        }
        
        // Deferred anchors are added last; the initialized check inside the loop is reached only
        // when at least one anchor was collected.
        foreach(TAnchor t in m_anchors) 
        {
          if (!m_idrfBodyWasInitialized) {
            IDRF = null;
            return;
          }
          string tLastName_ = t.Name;
          IDRF.Document.AddAnchor(t);
          t.Name = tLastName_;
        }
      }
    }
    catch (Exception)
    {
      // Any exception in the walk leaves IDRF null without a message.
      IDRF = null;
    }
  }
  
  // renders the console output message
  private void WriteToConsole(String Message) {
    if (GetConsoleMessage != null)
      GetConsoleMessage(Message);
  }

  internal void ClearAllReferences()
  {
    // Keeps the reference of the first key in the dictionary's enumeration order and sets every
    // other value to null; the names stay, so ContainsName remains true while
    // ContainsInitializedEntry turns false for them. The keys are copied to a list first so values
    // can be written during the loop.
    bool addedOnce = true;
    foreach (string key in new List<string>(m_rt.Keys)) {
      if (addedOnce) {
        addedOnce = false;
      } else {
        m_rt[key] = null;
      }
    }
  }
  
  internal bool RemoveReference(string Name)
  {
    // Removes the name together with its reference; returns false if it was not present.
    return m_rt.Remove(Name);
  }

  internal void ClearRestorationTable() 
  {
    m_rt.Clear();
  }
  
  internal bool AddName(string Name)
  {
    // Reserves a name with a null reference; a name already present is left untouched and false is
    // returned.
    bool retval = true;
    if (!m_rt.ContainsKey(Name))
      m_rt.Add(Name, null);
    else
      retval = false;
    return retval;
  }
  
  internal bool SetReference(string Name, ISaveable Reference)
  {
    // Binds a reference only to a name already reserved; an unknown name returns false and adds
    // nothing.
    bool retval = true;
    if (m_rt.ContainsKey(Name))
      m_rt[Name] = Reference;
    else
      retval = false;
    return retval;
  }

  internal bool AddWholeEntry(string Name, ISaveable Reference)
  {
    return AddWholeEntry(Name, Reference, true);
  }
  
  internal bool AddWholeEntry(string Name, ISaveable Reference, bool CheckExisting)
  {
    // With CheckExisting true an existing name keeps its object and false is returned; with false
    // the new reference overwrites it and the result is true.
    bool retval = AddName(Name);
    if (CheckExisting && !retval)
      return false;
    retval = SetReference(Name, Reference);
    return retval;
  }
  
  internal bool ContainsName(string Name)
  {
    return m_rt.ContainsKey(Name);
  }
  
  internal bool ContainsInitializedEntry(string Name, BinaryProcessorDecoderMode Mode)
  {
    bool retval;
    // True only when the name is present and bound to a non-null object, read under
    // Mode.CommonLockObject so a worker cannot bind it midway.
    lock (Mode.CommonLockObject) {
      retval = ContainsName(Name) && m_rt[Name] != null;
    }
    return retval;
  }
  
  internal ISaveable GetReference(string Name)
  {
    // Throws KeyNotFoundException for an unregistered name, so callers check
    // ContainsInitializedEntry first.
    return m_rt[Name];
  }
  // <-- Divided binary processing pipeline methods block end
  // ============================================================
  
  #endregion
}
}
