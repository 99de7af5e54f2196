/*
 * Keeps an IDRF document as a list of pages. Each page holds a two-dimensional node tree ordered
 * by Y and by X, and the document also keeps name-keyed registries for tables, keywords, images,
 * anchors, metatags, graphs and text boxes. Adding an element renames it, inserts it into its
 * start page's tree, counts it on that page and registers its name; removal reverses these steps
 * and pools generated names for reuse. Page trees can be serialized into a divided binary and
 * dropped. The indexer and GetPage go through MutexWait, which restores missing trees and keeps a
 * bounded queue of loaded pages, while MutexRelease and ReleaseAllPages write them back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

using CommonBO;
using SupportingWebServices;
using BRIMEVEL.TranslationManager;
using System.Windows.Forms;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// This is an object representation of an IDRF native document.
    /// It provides an API for helping parsers to create IDRF documents by supplying easy to use methods
    /// and also for reconstruction processors to retrieve and work with document elements.
    /// </summary>
    [Serializable]
    public class TDocument : COMMON.BinaryFormat.ISaveable, IDisposable
    {       
        /// <summary>
        /// The normal height of a page separator
        /// </summary>
        public const int VERTICAL_PAGE_SEPARATOR_HEIGHT = 2;

        #region private data members

        /// <summary>
        /// Used for the automatic generation of unique implicit names for elements
        /// </summary>
        private CommonBO.UniqueNamer m_Namer;

        /// <summary>
        /// The root object of the IDRF native structure
        /// </summary>
        private TIDRF m_idrfRoot;

        /// <summary>
        /// A pool of names of elements that were removed from the document and
        /// can be used for indexing for newly created elements
        /// </summary>
        private List<string> m_removedNames;

        /// <summary>
        /// Visualizes the selected detected MR in the document
        /// </summary>
        private VisualizationProcessor m_Visualizator;

        /// <summary>
        /// Detected document meta properties
        /// </summary>
        private Dictionary<string, DocumentProperty> m_docProperties;

        /// <summary>
        /// Saves the location of the MR
        /// </summary>
        private TLocation m_mrCoordinates;

        /// <summary>
        /// Used for saving the decompression requests for individual pages in a MUTEX-safe manner
        /// </summary>
        private Stack<MutexProcessors> m_AutoDecompressionStack;

        /// <summary>
        /// Saved copy of divided IDRF
        /// </summary>
        private DividedBinary m_savedDivIDRF;

        #endregion

        #region non-serializable private datamembers

        /// <summary>
        /// Holds information about single TPage in memory     
        /// </summary>
        private System.Collections.Generic.List<TPage> m_Pages;

        /// <summary>
        /// Not serialized, so a deserialized copy has no screenshot mutex until InitializeCloned
        /// creates one; the constructor creates the first.
        /// </summary>
        [NonSerialized()]
        private Mutex m_screenshotMutex;

        /// <summary>
        /// The processor hooks from here down to the table border processor are set and read
        /// through their public properties and cleared by Dispose; none of them is serialized with
        /// the document.
        /// </summary>
        [NonSerialized()]
        private ITreeFunctions m_treeFunctions;

        [NonSerialized()]
        private IKeywordProcessor m_keywordProcessor;

        [NonSerialized()]
        private ITableProcessor m_tableProcessor;

        [NonSerialized()]
        private IAncorsProcessor m_ancorProcessor;

        [NonSerialized()]
        private IMetaTagsProcessor m_metatagsProcessor;

        [NonSerialized()]
        private IHFProcessor m_HFProcessor;

        [NonSerialized()]
        private IMultirunProcessor m_MultirunProcessor;

        [NonSerialized()]
        private ITableBorderProcessor m_TableBordersProcessor;

        [NonSerialized()]
        private Mutex BWMutex;

        /// <summary>
        /// Holds the indices of the pages that are kept restored in memory
        /// </summary>
        [NonSerialized()]
        private Queue<int> PageCacheList;

        /// <summary>
        /// Used to generate IDRF binary
        /// </summary>
        [NonSerialized()]
        private IDRFBinaryProcessor m_pr;

        /// <summary>
        /// signals the Dispose status
        /// </summary>
        private bool m_IsDisposing;

        /// <summary>
        /// Name-keyed registries, one per element type, filled by AddName and trimmed by the
        /// removal paths. Lookups by name try these before any tree walk. Paragraphs and words have
        /// no registry, so their names can only be found by walking page trees.
        /// </summary>
        private Dictionary<string, TTable> m_tables;
        private Dictionary<string, TKeyword> m_keywords;
        private Dictionary<string, TImage> m_images;
        private Dictionary<string, TAnchor> m_anchors;
        private Dictionary<string, TMetaTag> m_metaTags;
        private Dictionary<string, TGraph> m_graphs;
        private Dictionary<string, TTextBox> m_textBoxs;

        public bool SimulationMode = false;

        #endregion

        #region Public properties

        public VisualizationProcessor Visualizator
        {
            get { return m_Visualizator; }
            set { m_Visualizator = value; }
        }

        /// <summary>
        /// The root handed to IDRFBinaryProcessor whenever a page is serialized into, or restored
        /// from, the divided binary.
        /// </summary>
        public TIDRF IDRFRoot
        {
            get { return m_idrfRoot; }
            set { m_idrfRoot = value; }
        }

        public Mutex ScreenshotMutex
        {
            get { return m_screenshotMutex; }
            set { m_screenshotMutex = value; }
        }

        /// <summary>
        /// Exposes the live pool rather than a copy. FromArray appends to it directly, and the
        /// Normalize methods take the first pooled name that carries their type's prefix.
        /// </summary>
        public List<string> RemovedNames
        {
            get { return m_removedNames; }
            set { m_removedNames = value; }
        }

        /// <summary>
        /// ToArray writes this as its own record and FromArray reads it back; a null value is
        /// written as an empty record.
        /// </summary>
        public TLocation MRCoordinates
        {
            get { return m_mrCoordinates; }
            set { m_mrCoordinates = value; }
        }

        public ITreeFunctions TreeFunctions
        {
            get { return m_treeFunctions; }
            set { m_treeFunctions = value; }
        }

        public IKeywordProcessor IKeyWordProcessor
        {
            get { return m_keywordProcessor; }
            set { m_keywordProcessor = value; }
        }

        public ITableProcessor ITableProcessor
        {
            get { return m_tableProcessor; }
            set { m_tableProcessor = value; }
        }

        public IAncorsProcessor IAnchorProcessor
        {
            get { return m_ancorProcessor; }
            set { m_ancorProcessor = value; }
        }

        public IMetaTagsProcessor IMetaTagsProcessor
        {
            get { return m_metatagsProcessor; }
            set { m_metatagsProcessor = value; }
        }

        public IHFProcessor IHFProcessor
        {
            get { return m_HFProcessor; }
            set { m_HFProcessor = value; }
        }

        public IMultirunProcessor IMultirunProcessor
        {
            get { return m_MultirunProcessor; }
            set { m_MultirunProcessor = value; }
        }

        public ITableBorderProcessor IBordersProcessor
        {
            get { return m_TableBordersProcessor; }
            set { m_TableBordersProcessor = value; }
        }

        public byte[] SavedIDRF
        {
            get
            {
                // Every page is first released under OVERRIDE_FORCE_FULL_COMPRESSION, so loaded
                // trees can be written into the divided binary before its bytes are read;
                // SerializePageSync keeps trees loaded for that processor.
                ReleaseAllPages(MutexProcessors.OVERRIDE_FORCE_FULL_COMPRESSION);
                return m_savedDivIDRF.GetBinaryBuffer();
            }
            set
            {
                // Rebuilds the divided binary from raw bytes; pages that are already loaded keep
                // their current trees.
                m_savedDivIDRF.BuildDividedBinary(value);
            }
        }

        /// <summary>
        /// Retrieves or sets the sparse tree for a specific page in this document
        /// </summary>
        public ITree this[int index]
        {
            get
            {
                // Holds the page's own mutex while MutexWait runs. A Mutex can be re-entered by
                // the thread that owns it, so the second WaitOne inside MutexWait does not block
                // here. An index outside the page list throws here, before any locking.
                m_Pages[index].Mutex.WaitOne();
                try {
                    // When the innermost entry on the auto-decompression stack is one of the
                    // listed processors, the page is locked under that processor's name; any other
                    // caller, or an empty stack, locks it under UNPROTECTED_ACCESS. Either way
                    // MutexWait restores a tree that had been serialized away.
                    if(m_AutoDecompressionStack.Count > 0) {
                        MutexProcessors Processor = m_AutoDecompressionStack.Peek();
                        if(Processor == MutexProcessors.PlainTextParserPG ||
                           Processor == MutexProcessors.PlainTextParserWD ||
                           Processor == MutexProcessors.PDFPARSER_MapDocument ||
                           Processor == MutexProcessors.OFFICE2007_FillingIDRF ||
                           Processor == MutexProcessors.P000    ||
                           Processor == MutexProcessors.ReportGenerator)
                            MutexWait(index, Processor);
                        else
                            MutexWait(index, MutexProcessors.UNPROTECTED_ACCESS);
                    } else {
                        MutexWait(index, MutexProcessors.UNPROTECTED_ACCESS);
                    }
                    // The tree is null only when no divided binary existed to restore from,
                    // because RestorePage then returns without building one. The finally releases
                    // the mutex once, matching the WaitOne above.
                    return m_Pages[index].Tree;
                } finally {
                    m_Pages[index].Mutex.ReleaseMutex();
                }
            }
        }

        public bool DictionarysEnable
        {
            get { return m_dictionarysEnable; }
            set { m_dictionarysEnable = value; }
        }

        /// <summary>
        /// Sums the per-page counters. AddElementTree raises them and RemoveIDocumentElement lowers
        /// them, always on the element's start page, and RestorePage resets a page's counters
        /// before its elements are added back. The other count properties below follow the same
        /// pattern.
        /// </summary>
        public int MetaTagsCount
        {
            get
                {
                    int nCount = 0;
                    for (int i = 0; i < m_Pages.Count; i++)
                        nCount += m_Pages[i].ElementCounts.MetaTagsCount;
                    return nCount;
                }
        }

        public int TextBoxsCount
        {
            get
            {
                int nCount = 0;
                for (int i = 0; i < m_Pages.Count; i++)
                    nCount += m_Pages[i].ElementCounts.TextBoxCount;
                return nCount;
            }
        }

        public int TablesCount
        {
            get
            {
                int nCount = 0;
                for (int i = 0; i < m_Pages.Count; i++)
                    nCount += m_Pages[i].ElementCounts.TablesCount;
                return nCount;
            }
        }

        public int KeywordsCount
        {
            get
            {
                int nCount = 0;
                for (int i = 0; i < m_Pages.Count; i++)
                    nCount += m_Pages[i].ElementCounts.KeyWordsCount;
                return nCount;
            }
        }

        public int GraphsCount
        {
            get
            {
                int nCount = 0;
                for (int i = 0; i < m_Pages.Count; i++)
                    nCount += m_Pages[i].ElementCounts.GraphsCount;
                return nCount;
            }
        }

        public int AnchorsCount
        {
            get
            {
                int nCount = 0;
                for (int i = 0; i < m_Pages.Count; i++)
                    nCount += m_Pages[i].ElementCounts.AnchorsCount;
                return nCount;
            }
        }

        /// <summary>
        /// Words are counted through the paragraphs that carry them, not as tree nodes;
        /// AddElementTree adds each paragraph's word count to its start page.
        /// </summary>
        public int WordsCount
        {
            get
            {
                int nCount = 0;
                for (int i = 0; i < m_Pages.Count; i++)
                    nCount += m_Pages[i].ElementCounts.WordsCount;
                return nCount;
            }
        }

        public int ImagesCount
        {
            get
            {
                int nCount = 0;
                for (int i = 0; i < m_Pages.Count; i++)
                    nCount += m_Pages[i].ElementCounts.ImagesCount;
                return nCount;
            }
        }

        /// <summary>
        /// Counts page objects, whether or not their trees are loaded.
        /// </summary>
        public int PagesCount
        {
            get { return m_Pages.Count; }
        }

        public int ParagraphsCount
        {
            get
            {
                int nCount = 0;
                for (int i = 0; i < m_Pages.Count; i++)
                    nCount += m_Pages[i].ElementCounts.ParagraphsCount;
                return nCount;
            }
        }

        /// <summary>
        /// Gets the words count for the page
        /// </summary>
        /// <param name="PageIndex"></param>
        /// <returns></returns>
        public int GetWordsCountForPage(int PageIndex)
        {
            // Reads the start-page counter directly; an index outside the page list throws
            // ArgumentOutOfRangeException from the list.
            return m_Pages[PageIndex].ElementCounts.WordsCount;
        }

        #endregion

        #region Document Property Accessors
        /// <summary>
        /// Each call asks the UniqueNamer made in the constructor for a new name for the given
        /// type; AddWord and NormalizeParagraph rely on it.
        /// </summary>
        public string GetElementUniqueName(Type type)
        {
            return m_Namer.GetUniquName(type);
        }

        /// <summary>
        /// Gets the document's property names.
        /// </summary>
        public string[] GetDocumentPropertyNames()
        {
            // Copies the keys into a fresh array, so callers cannot change the property table
            // through it; the order follows the dictionary's enumeration.
            string[] names = new string[m_docProperties.Keys.Count];
            m_docProperties.Keys.CopyTo(names, 0);

            return names;
        }

        /// <summary>
        /// Gets the document's property objects.
        /// </summary>
        /// <returns></returns>
        public DocumentProperty[] GetDocumentProperties()
        {
            DocumentProperty[] vals = new DocumentProperty[m_docProperties.Values.Count];
            m_docProperties.Values.CopyTo(vals, 0);

            return vals;
        }

        /// <summary>
        /// Gets the value of the property based on its name.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        public DocumentProperty GetDocumentProperty(string propertyName)
        {
            DocumentProperty prop = null;
            // A missing key leaves prop null, so null means no such property. A null name throws
            // from the dictionary.
            m_docProperties.TryGetValue(propertyName, out prop);

            return prop;
        }

        /// <summary>
        /// Adds a new property key and value.
        /// </summary>
        public bool AddDocumentProperty(DocumentProperty property)
        {
            // Rejects a null property, a null or empty key and a key already present, so the first
            // property stored under a key wins and later ones return false.
            if (property != null && !string.IsNullOrEmpty(property.Key) && !m_docProperties.ContainsKey(property.Key))
            {
                m_docProperties.Add(property.Key, property);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds a new property key and value.
        /// </summary>
        public bool AddDocumentProperties(DocumentProperty[] properties)
        {
            // Keeps adding after a failure; the result is true only when every property was added,
            // and an empty array gives true.
            bool retVal = true;
            foreach (DocumentProperty property in properties)
                retVal &= AddDocumentProperty(property);

            return retVal;
        }
        #endregion

        #region Document Data Management

        /// <summary>
        /// Registers an element's name in the appropriate list
        /// </summary>
        /// <param name="Element"></param>
        private void AddName(IDocumentElement element)
        {
            // The registry is chosen by the first type test that matches, and the element is
            // stored under its current Name, overwriting any element already under that key.
            // Paragraphs and words match none of the tests and are not registered.
            if (element is TTable)
                m_tables[element.Name] = element as TTable;
            else if (element is TKeyword)
                m_keywords[element.Name] = element as TKeyword;
            else if (element is TImage)
                m_images[element.Name] = element as TImage;
            else if (element is TAnchor)
                m_anchors[element.Name] = element as TAnchor;
            else if (element is TMetaTag)
                m_metaTags[element.Name] = element as TMetaTag;
            else if (element is TGraph)
                m_graphs[element.Name] = element as TGraph;
            else if (element is TTextBox)
                m_textBoxs[element.Name] = element as TTextBox;
        }

        /// <summary>
        /// Searched all key of element dictionary  and return true if found
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool ContainsName(string name)
        {
            // Only the registries are searched, so a paragraph or word name gives false even when
            // such an element exists.
            if (m_tables.ContainsKey(name))
                return true;
            if (m_keywords.ContainsKey(name))
                return true;
            if (m_anchors.ContainsKey(name))
                return true;
            if (m_metaTags.ContainsKey(name))
                return true;
            if (m_graphs.ContainsKey(name))
                return true;
            if (m_textBoxs.ContainsKey(name))
                return true;
            if (m_images.ContainsKey(name))
                return true;

            return false;
        }

        public string GetNewName(IDocumentElement element)
        {
            // Offers the first pooled name with this element's prefix but leaves it in the pool;
            // only the Normalize methods remove pooled names.
            string prefix = GetPrefixName(element);
            for(int i=0; i<m_removedNames.Count; i++)
                if(m_removedNames[i].StartsWith(prefix))
                    return m_removedNames[i];

            // Otherwise counts up from the registry size to the first unused prefix plus number.
            // Example: three anchors named prefix+0, prefix+1 and prefix+3 give a starting count
            // of 3, which is taken, so prefix+4 is returned.
            if(element is TAnchor) {
                int count = m_anchors.Count;
                while(m_anchors.ContainsKey(prefix + count)) count++;
                return prefix + count;
            }
            if(element is TKeyword) {
                int count = m_keywords.Count;
                while(m_keywords.ContainsKey(prefix + count)) count++;
                return prefix + count;
            }
            if(element is TImage) {
                int count = m_images.Count;
                while(m_images.ContainsKey(prefix + count)) count++;
                return prefix + count;
            }
            if(element is TTable) {
                int count = m_tables.Count;
                while(m_tables.ContainsKey(prefix + count)) count++;
                return prefix + count;
            }
            if(element is TGraph) {
                int count = m_graphs.Count;
                while(m_graphs.ContainsKey(prefix + count)) count++;
                return prefix + count;
            }
            if(element is TTextBox) {
                int count = m_textBoxs.Count;
                while(m_textBoxs.ContainsKey(prefix + count)) count++;
                return prefix + count;
            }
            if(element is TMetaTag) {
                int count = m_metaTags.Count;
                while(m_metaTags.ContainsKey(prefix + count)) count++;
                return prefix + count;
            }

            // Paragraphs and words have no branch here, so unless a pooled name matched they get
            // null.
            return null;
        }
        #endregion

        #region AddNewElements

        /// <summary>
        /// Creates a closed page with specific buondaries and adds it to the document.
        /// </summary>
        /// <param name="Height"></param>
        /// <param name="Width"></param>
        /// <param name="HeaderHeight"></param>
        /// <param name="FooterHeight"></param>
        public TPage AddClosedPage(float Height, float Width, float HeaderHeight, float FooterHeight)
        {
            // Lays out the page as AddPage does, but passes false as the third TPage argument.
            TPage page = new TPage(this, m_pagesIndex, false);
            page.Height = Height;
            page.Width = Width;
            // The header runs from the page top down to HeaderHeight and the footer ends at the
            // page bottom. Example: Height 800, HeaderHeight 50 and FooterHeight 40 give a header
            // bottom of 50 and a footer from 760 to 800.
            page.Header.Location.Bottom = HeaderHeight;
            page.Footer.Location.Bottom = page.Height;
            page.Footer.Location.Top = page.Height - FooterHeight;

            // m_pagesIndex is advanced only by this method and AddPage, so it tracks the list
            // position only while pages are created through them; AddPage(TPage) below stores by
            // Page.Index.
            m_pagesIndex++;

            AddPage(page);

            return page;
        }

        /// <summary>
        /// Creates a page with specific buondaries and adds it to the document.
        /// </summary>
        /// <param name="Height"></param>
        /// <param name="Width"></param>
        /// <param name="HeaderHeight"></param>
        /// <param name="FooterHeight"></param>
        public TPage AddPage(float Height, float Width, float HeaderHeight, float FooterHeight)
        {
            TPage page = new TPage(this, m_pagesIndex);
            page.Height = Height;
            page.Width = Width;
            page.Header.Location.Bottom = HeaderHeight;
            page.Footer.Location.Bottom = page.Height;
            page.Footer.Location.Top = page.Height - FooterHeight;

            m_pagesIndex++;

            AddPage(page);

            return page;
        }

        /// <summary>
        /// Adds an existing page to the document
        /// </summary>
        /// <param name="Page"></param>
        public void AddPage(TPage Page)
        {
            // An index inside the list replaces the page there and an index equal to the count
            // appends; any larger index is dropped without notice.
            if(Page.Index < m_Pages.Count) {
                m_Pages[Page.Index] = Page;
            } else if(Page.Index == m_Pages.Count) {
                m_Pages.Add(Page);
            }
        }

        /// <summary>
        /// Creates a new TImage object and adds it to the document
        /// </summary>
        /// <param name="Picture">The Image</param>
        /// <param name="Location">Coordinates</param>
        public TImage AddImage(PNGMemoryStream Picture, TLocation Location)
        {
            // A null or zero-length stream yields null without building an image.
            if(Picture != null && Picture.Length > 0) {
                TImage elem = new TImage(Picture, Location, this);

                // IDRF doesn't know anything about images <= 1 pixel or lower than 2
                if (elem.Location.Height < 2 || elem.Location.Width < 2)
                    return null;

                return AddImage(elem);
            } else
                return null;
        }

        /// <summary>
        /// Adds an image to the document
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public TImage AddImage(TImage element)
        {
            // Repeats the size rule for images built elsewhere. Example: an image 1.5 wide and 40
            // high is rejected; one 2 by 2 is kept.
            if (element == null || element.Location.Height < 2 || element.Location.Width < 2)
                return null;

            element.SetParent(this);
            // AddElement returns its argument, so the cast hands back the same image.
            return AddElement(element) as TImage;
        }

        public TWord AddWord(TLocation Location, string Word)
        {
            // Builds and names the word only; nothing is placed in a page tree or counted here,
            // because words enter the counters through the paragraph that holds them.
            TWord NewWord = new TWord(Location, Word, this, m_wordsIndex);
            NewWord.Name = GetElementUniqueName(NewWord.GetType());
            return NewWord;
        }

        /// <summary>
        /// Adds a new metatag to the document
        /// </summary>
        /// <param name="MetaTag"></param>
        public TMetaTag AddMetaTag(TMetaTag MetaTag)
        {
            return AddElement(MetaTag) as TMetaTag;
        }

        public TTable AddTable(TLocation location, List<TParagraph> elements, List<TLocation> rows, List<TLocation> cols)
        {
            return AddTable(new TTable(location, rows, cols, this));            
        }

        /// <summary>
        /// Adds a new table to the document
        /// </summary>
        /// <param name="Element"></param>
        public TTable AddTable(TTable element)
        {
            element.SetParent(this);
            return AddElement(element) as TTable;
        }

        /// <summary>
        /// Creates a new TParagraph object from a list of words and their location and adds it to the document
        /// </summary>
        /// <param name="Location"></param>
        /// <param name="Words"></param>
        public TParagraph AddParagraph(TLocation Location, List<TWord> Words)
        {
            // Returns null only when the width is under 1 and the box is also inverted or under 1
            // high. Example: width 0.5 with height 0 is rejected, while width 0.5 with height 10
            // and the top above the bottom is kept.
            if ((Location.Top > Location.Bottom || Location.Height < 1) &&
                Location.Width < 1)
                return null;

            return AddParagraph(new TParagraph(Location, Words, this));
        }

        /// <summary>
        /// Creates a new TParagraph object from a list of words and calculates the location of the paragraph
        /// </summary>
        /// <param name="Locations"></param>
        /// <param name="Words"></param>
        public TParagraph AddParagraph(List<TWord> Words)
        {
            // An empty list yields null; a null list throws.
            if (Words.Count == 0)
                return null;

            // Clones the first word's box so that growing it does not move that word.
            TLocation paragraphLoc = (Words[0].Location.Clone() as TLocation);

            // Grows the box to cover every word and the full page span. Example: words at top 10,
            // left 5, bottom 20, right 30 and at top 12, left 40, bottom 22, right 70 give top 10,
            // left 5, bottom 22, right 70.
            for (int i = 1; i != Words.Count; ++i)
            {
                paragraphLoc.Top = Math.Min(Words[i].Location.Top, paragraphLoc.Top);
                paragraphLoc.Left = Math.Min(Words[i].Location.Left, paragraphLoc.Left);
                paragraphLoc.StartPage = Math.Min(Words[i].Location.StartPage, paragraphLoc.StartPage);
                paragraphLoc.Right = Math.Max(Words[i].Location.Right, paragraphLoc.Right);
                paragraphLoc.Bottom = Math.Max(Words[i].Location.Bottom, paragraphLoc.Bottom);
                paragraphLoc.EndPage = Math.Max(Words[i].Location.EndPage, paragraphLoc.EndPage);
            }

            return AddParagraph(paragraphLoc, Words);
        }

        /// <summary>
        /// adds a paragraph to the document
        /// </summary>
        /// <param name="element"></param>
        public TParagraph AddParagraph(TParagraph element)
        {
            element.Parent = this;
            return AddElement(element) as TParagraph;
        }

        public TTextBox AddTextBox(TTextBox element)
        {
            element.SetParent(this);
            return AddElement(element) as TTextBox;
        }

        public TKeyword AddKeyword(List<TWord> Keys, List<TWord> Values)
        {
            if (Keys.Count == 0)
                return null;

            // Starts from an inverted box with top and left at float.MaxValue and bottom and right
            // at 0, so the first word sets all four edges. The page span is taken from the first
            // key only; values on other pages do not widen it.
            TLocation elementLoc = new TLocation(float.MaxValue, float.MaxValue, 0, 0, Keys[0].Location.StartPage,
                                            Keys[0].Location.EndPage);
            foreach (TWord wrd in Keys)
            {
                elementLoc.Left = Math.Min(wrd.Location.Left, elementLoc.Left);
                elementLoc.Right = Math.Max(wrd.Location.Right, elementLoc.Right);
                elementLoc.Top = Math.Min(wrd.Location.Top, elementLoc.Top);
                elementLoc.Bottom = Math.Max(wrd.Location.Bottom, elementLoc.Bottom);
            }

            // Values widen the same box; an empty value list leaves the box as the keys made it.
            foreach (TWord wrd in Values)
            {
                elementLoc.Left = Math.Min(wrd.Location.Left, elementLoc.Left);
                elementLoc.Right = Math.Max(wrd.Location.Right, elementLoc.Right);
                elementLoc.Top = Math.Min(wrd.Location.Top, elementLoc.Top);
                elementLoc.Bottom = Math.Max(wrd.Location.Bottom, elementLoc.Bottom);
            }
            return AddKeyword(elementLoc, Keys, Values);
        }

        public TKeyword AddKeyword(TLocation Location, List<TWord> Keys, List<TWord> Values)
        {
            // A keyword needs at least one key word; an empty list yields null.
            if (Keys.Count < 1)
                return null;

            TKeyword keyword = new TKeyword(Location, Keys, Values, this);
            return AddKeyword(keyword);

        }

        public TKeyword AddKeyword(TKeyword element)
        {
            element.SetParent(this);
            return AddElement(element) as TKeyword;
        }

        public TAnchor AddAnchor(List<IAnchorableType> Elems)
        {
            if (Elems.Count == 0)
                return null;

            // Every kept element must start on the first element's page; a mismatch anywhere
            // rejects the whole anchor.
            int pageindex = Elems[0].Location.StartPage;
            // Walks backwards so RemoveAt does not skip the following entry; nulls are removed
            // from the caller's own list.
            for (int i = Elems.Count - 1; i >= 0; i--)
            {
                if (Elems[i] == null)
                    Elems.RemoveAt(i);
                else if (Elems[i].Location.StartPage != pageindex)
                    return null;
            }
            if (Elems.Count == 0)
                return null;

            TAnchor elem = new TAnchor(this, Elems);

            return AddAnchor(elem);
        }

        public TAnchor AddAnchor(TAnchor element)
        {
            // An anchor with no elements is not added.
            if (element.Elements.Count == 0)
                return null;

            element.SetParent(this);
            return AddElement(element) as TAnchor;
        }

        public TGraph AddGraph(TGraph graph)
        {
            graph.SetParent(this);
            return AddElement(graph) as TGraph;
        }

        private IDocumentElement AddElement(IDocumentElement Element)
        {
            // A null element comes back as null without touching any page.
            if (Element == null)
                return null;

            // Processes the element and, while dictionaries are enabled, each multirun NextSibling
            // after it, so one call adds a whole sibling chain.
            IDocumentElement currentElem = Element;
            do
            {
                // Normalization renames the element and relinks parents before insertion, so the
                // tree and the registry both see the final name. The type tests run in this order
                // and the first match wins.
                if (currentElem is TAnchor)
                    NormalizeAnchor(currentElem as TAnchor);
                else if (currentElem is TMetaTag)
                    NormalizeMetaTag(currentElem as TMetaTag);
                else if (currentElem is TKeyword)
                    NormalizeKeyword(currentElem as TKeyword);
                else if (currentElem is TImage)
                    NormalizeImage(currentElem as TImage);
                else if (currentElem is TTable)
                    NormalizeTable(currentElem as TTable);
                else if (currentElem is TGraph)
                    NormalizeGraph(currentElem as TGraph);
                else if (currentElem is TTextBox)
                    NormalizeTextBox(currentElem as TTextBox);
                else if (currentElem is TParagraph)
                    NormalizeParagraph(currentElem as TParagraph);

                // Inserts into the start page's tree, marks wrappers on the following pages and
                // updates the start page's counters.
                AddElementTree(currentElem);

                // Paragraphs and words have no registry, so only the other types are registered
                // here.
                if (!(currentElem is TParagraph) && !(currentElem is TWord))
                    AddName(currentElem);

                // While dictionaries are enabled, a table also passes its name to
                // ChangeSimilarName.
                TTable tbl = currentElem as TTable;
                if (tbl != null && m_dictionarysEnable)
                    tbl.ChangeSimilarName(tbl.Name);

                // With dictionaries disabled, as during RestorePage, siblings are not followed, so
                // each stored element is added on its own.
                if (m_dictionarysEnable && currentElem is IMultirunElement)
                    currentElem = (currentElem as IMultirunElement).NextSibling;
                else
                    currentElem = null;
            }
            while (currentElem != null);
            // Registers the first element once more under its final name; AddName stores by key,
            // so this overwrites the earlier entry with the same object.
            AddName(Element);
            return Element;
        }

        private void AddElementTree(IDocumentElement Element)
        {
            TLocation loc = null;
            if (Element != null)
            {
                // The element's page span decides which trees and wrappers change.
                loc = Element.Location;
                int startpage = loc.StartPage;
                int endpage = loc.EndPage;

                // Find the place to insert the new element in the tree
                InsertNode(Element);

                // Each following page of a multi-page element gets a wrapper pointing at it,
                // replacing any wrapper already there. Example: a table on pages 2 to 4 goes into
                // page 2's tree and becomes the wrapper of pages 3 and 4. Every page in the span
                // must already exist.
                for( int i = startpage+1; i <= endpage; i++)
                {
                    m_Pages[i].MultiPageTable = new TElementWrapper(Element, this);
                }

                // Update the page element counts
                m_Pages[startpage].ElementCounts.AddCount(Element.GetType());
                // Counts go to the start page only; a paragraph also adds its word count.
                if (Element is TParagraph)
                    m_Pages[startpage].ElementCounts.WordsCount += (Element as TParagraph).Words.Count;
            }
        }

        private void InsertNode(IDocumentElement Element)
        {
            if (Element == null) return;

            // An element lives in the tree of the page where it starts.
            int pageindex = Element.Location.StartPage;

            // A missing start page is appended by AddPagetoTree, which creates one page, so this
            // covers a start page equal to the current page count.
            if (m_Pages.Count <= pageindex)
            {
                AddPagetoTree(pageindex, true);
                this[pageindex].Insert(Element, true);
            }
            else
            {
                // The indexer locks the page and restores its tree if needed before the insert.
                this[pageindex].Insert(Element, true);
            }
        }

        private void AddPagetoTree(int PageIndex, bool InitT2DTree)
        {
            // Appends a page only when the index is at or past the end; existing pages are left
            // alone.
            if (m_Pages.Count <= PageIndex)
            {
                TPage page = new TPage(this, PageIndex, InitT2DTree);
                m_Pages.Add(page);
                // Links the new tree back to this document when one was created.
                if (InitT2DTree)
                    m_Pages[m_Pages.Count - 1].Tree.Parent = this;
            }
        }

        public TKeyword AddKeyword(TLocation Location)
        {
            // Builds a keyword with no key or value lists and adds it through AddElement.
            TKeyword elem = new TKeyword(Location, null, null, this);
            AddElement(elem);
            return elem;
        }

        public TGraph AddGraph(TLocation Location)
        {
            TGraph graph = new TGraph(Location, this);
            return AddGraph(graph);
        }

        public TTextBox AddTextBox(TLocation Location)
        {
            TTextBox textbox = new TTextBox(Location, this);
            return AddTextBox(textbox);
        }

        /// <summary>
        /// Adds a table with specific location rows and columns
        /// </summary>
        /// <param name="Location"></param>
        /// <param name="Rows"></param>
        /// <param name="Columns"></param>
        /// <returns></returns>
        public TTable AddTable(TLocation Location, List<TLocation> Rows, List<TLocation> Columns)
        {
            TTable tbl = new TTable(Location, Rows, Columns, this);

            return AddTable(tbl);
        }

        #endregion

        #region Normalize

        private void NormalizeTable(TTable Element)
        {
            // Renaming happens only while dictionaries are enabled; during restore, elements keep
            // their stored names.
            if (m_dictionarysEnable)
            {
                int pos;
                // A pooled table name is taken first and removed from the pool, even when the
                // element's current name is already unique.
                if ((pos = FindInRemovedNamesList(TTable.IndexingNamePrefix)) != -1)
                {
                    Element.Name = m_removedNames[pos];
                    m_removedNames.RemoveAt(pos);

                }
                else if (m_tables.ContainsKey(Element.Name))
                {
                    // Otherwise only a clashing name is replaced, counting from the registry size
                    // plus one up to the first free number. Example: with two tables registered, a
                    // clash tries prefix+3, then prefix+4 if prefix+3 is taken.
                    string prefix = TTable.IndexingNamePrefix;
                    int count = m_tables.Count + 1;
                    while (m_tables.ContainsKey(prefix + count)) count++;
                    Element.Name = prefix + count;
                }
            }
        }

        private void NormalizeAnchor(TAnchor Element)
        {
            // Same renaming rule as NormalizeTable, against the anchor registry, followed by
            // parent relinking.
            if (m_dictionarysEnable)
            {
                int pos;
                if ((pos = FindInRemovedNamesList(TAnchor.IndexingNamePrefix)) != -1)
                {
                    Element.Name = m_removedNames[pos];
                    m_removedNames.RemoveAt(pos);
                }
                else if (m_anchors.ContainsKey(Element.Name))
                {
                    string prefix = TAnchor.IndexingNamePrefix;
                    int count = m_anchors.Count + 1;
                    while (m_anchors.ContainsKey(prefix + count)) count++;
                    Element.Name = prefix + count;
                }

                // Relinking needs at least one element and a non-null first element.
                if (Element.Elements.Count > 0)
                {
                    if (Element.Elements[0] != null)
                    {
                        // If the first element sits under a parent at level 5 or higher, the
                        // anchor takes that parent, so it nests where its contents were; every
                        // element is then parented to the anchor. RemoveAnchor later gives the
                        // elements the anchor's parent back.
                        if (Element.Elements[0].ParentElement != null && Element.Elements[0].ParentElement.ElementLevel >= 5)
                            Element.ParentElement = Element.Elements[0].ParentElement;
                        foreach (IDocumentElement elem in Element.Elements)
                        {
                            elem.ParentElement = Element;
                        }
                    }
                }
            }
        }

        private void NormalizeMetaTag(TMetaTag Element)
        {
            // Same renaming rule as NormalizeTable, against the metatag registry; no parents
            // change.
            if (m_dictionarysEnable)
            {
                int pos;
                if ((pos = FindInRemovedNamesList(TMetaTag.IndexingNamePrefix)) != -1)
                {
                    Element.Name = m_removedNames[pos];
                    m_removedNames.RemoveAt(pos);
                }
                else if (m_metaTags.ContainsKey(Element.Name))
                {
                    string prefix = TMetaTag.IndexingNamePrefix;
                    int count = m_metaTags.Count + 1;
                    while (m_metaTags.ContainsKey(prefix + count)) count++;
                    Element.Name = prefix + count;
                }
            }
        }

        private void NormalizeKeyword(TKeyword Element)
        {
            // Same renaming rule, against the keyword registry.
            if (m_dictionarysEnable)
            {
                int pos;
                if ((pos = FindInRemovedNamesList(TKeyword.IndexingNamePrefix)) != -1)
                {
                    Element.Name = m_removedNames[pos];
                    m_removedNames.RemoveAt(pos);
                }
                else if (m_keywords.ContainsKey(Element.Name))
                {
                    string prefix = TKeyword.IndexingNamePrefix;
                    int count = m_keywords.Count + 1;
                    while (m_keywords.ContainsKey(prefix + count)) count++;
                    Element.Name = prefix + count;
                }

                // Parent relinking runs only when the keyword has keys.
                if (Element.Keys.Count > 0)
                {
                    // A first key under a parent at level 3 or higher passes that parent to the
                    // keyword; every key and value word is then parented to the keyword, and
                    // RemoveKeyword later hands them back to their paragraphs.
                    if (Element.Keys[0].ParentElement != null && Element.Keys[0].ParentElement.ElementLevel >= 3)
                        Element.ParentElement = Element.Keys[0].ParentElement;
                    foreach (IDocumentElement elem1 in Element.Keys)
                    {
                        elem1.ParentElement = Element;
                    }
                    foreach (IDocumentElement elem2 in Element.Values)
                    {
                        elem2.ParentElement = Element;
                    }
                }
            }
        }

        private void NormalizeTextBox(TTextBox Element)
        {
            // Same renaming rule, against the text box registry.
            if (m_dictionarysEnable)
            {
                int pos;
                if ((pos = FindInRemovedNamesList(TTextBox.IndexingNamePrefix)) != -1)
                {
                    Element.Name = m_removedNames[pos];
                    m_removedNames.RemoveAt(pos);
                }
                else if (m_textBoxs.ContainsKey(Element.Name))
                {
                    string prefix = TTextBox.IndexingNamePrefix;
                    int count = m_textBoxs.Count + 1;
                    while (m_textBoxs.ContainsKey(prefix + count)) count++;
                    Element.Name = prefix + count;
                }
            }
        }

        private void NormalizeGraph(TGraph Element)
        {
            // Same renaming rule, against the graph registry.
            if (m_dictionarysEnable)
            {
                int pos;
                if ((pos = FindInRemovedNamesList(TGraph.IndexingNamePrefix)) != -1)
                {
                    Element.Name = m_removedNames[pos];
                    m_removedNames.RemoveAt(pos);
                }
                else if (m_graphs.ContainsKey(Element.Name))
                {
                    string prefix = TGraph.IndexingNamePrefix;
                    int count = m_graphs.Count + 1;
                    while (m_graphs.ContainsKey(prefix + count)) count++;
                    Element.Name = prefix + count;
                }
            }
        }

        private void NormalizeImage(TImage Element)
        {
            // Same renaming rule, against the image registry.
            if (m_dictionarysEnable)
            {
                int pos;
                if ((pos = FindInRemovedNamesList(TImage.IndexingNamePrefix)) != -1)
                {
                    Element.Name = m_removedNames[pos];
                    m_removedNames.RemoveAt(pos);
                }
                else if (m_images.ContainsKey(Element.Name))
                {
                    string prefix = TImage.IndexingNamePrefix;
                    int count = m_images.Count + 1;
                    while (m_images.ContainsKey(prefix + count)) count++;
                    Element.Name = prefix + count;
                }
            }
        }

        private void NormalizeParagraph(TParagraph Element)
        {
            // Paragraphs have no registry to clash with, so every paragraph is renamed while
            // dictionaries are enabled: a pooled paragraph name if one exists, otherwise a fresh
            // name from the UniqueNamer.
            if (m_dictionarysEnable)
            {
                int pos;
                if ((pos = FindInRemovedNamesList(TParagraph.IndexingNamePrefix)) != -1)
                {
                    Element.Name = m_removedNames[pos];
                    m_removedNames.RemoveAt(pos);
                }
                else
                {
                    Element.Name = GetElementUniqueName(Element.GetType());              
                }

                // Every word's ParentElement and ParentParagraph are set to this paragraph,
                // replacing any earlier parent such as a keyword.
                foreach (TWord word in Element.Words)
                {
                    word.ParentElement = Element;
                    word.ParentParagraph = Element;
                }
            }
        }
        #endregion

        #region RemoveElement

        /// <summary>
        /// Removes an object from the document
        /// </summary>
        /// <param name="Element"></param>
        /// <returns>
        /// True when the element has been removed from the document.
        /// False when the element can't be removed because it is an
        /// anchor and has some other elements inside it (please unnest them first)
        /// </returns>
        public bool RemoveElement(IDocumentElement Element)
        {
            // Removes with anchor cleanup turned on.
            return RemoveElement(Element, true);
        }

        /// <summary>
        /// Removes the specified element from the document. If any anchors are attached to it -
        /// the first of them is deleted, the rest are kept.
        /// </summary>
        /// <param name="Element"></param>
        /// <param name="removeAnchors">When true, orphaned anchors will be deleted too. When false - only the
        /// element is deleted, no matter if it is inside anchors or not.</param>
        /// <returns></returns>
        public bool RemoveElement(IDocumentElement Element, bool removeAnchors)
        {
            // Non-paragraphs are looked up again by name, so the registered instance is removed
            // rather than a stale copy, and GetIDocumentElement loads that element's page.
            // Paragraphs are used as given.
            if (Element != null && !(Element is TParagraph))
                Element = GetIDocumentElement(Element.Name);

            // An unknown name, or a null argument, gives false.
            if (Element == null)
                return false;

            IDocumentElement CurrentElem = Element;
            do
            {
                // The loop handles the element and then each multirun sibling in turn.
                int start = CurrentElem.Location.StartPage;

                // A start page past the end falls back to the start page of the element's
                // predecessor in Y order.
                if (start >= PagesCount)
                    start = GetPrevNode(CurrentElem.TreeNode, Dimention.Y).Element.Location.StartPage;

                // An unloaded page is restored and the element is fetched again by name, so the
                // instance used afterwards is the one in the restored tree.
                if (m_Pages[start].Tree == null)
                {
                    RestorePage(start);
                    CurrentElem = GetIDocumentElement(CurrentElem.Name);
                }
                if (removeAnchors)
                {
                    // An element inside an anchor changes that anchor before it is removed.
                    if (CurrentElem is IAnchorableType &&
                        ((IAnchorableType)CurrentElem).ParentElement is TAnchor)
                    {
                        TAnchor anchor = ((IAnchorableType)CurrentElem).ParentElement as TAnchor;
                        // When this element is the anchor's only content, attached references
                        // whose names no longer resolve are dropped. If any attached element
                        // remains, the whole removal is refused with false; otherwise the anchor
                        // is removed first.
                        if (anchor.Elements.Count == 1)
                        {
                            if (anchor.AttachedElements.Count > 0)
                            {
                                for (int i = anchor.AttachedElements.Count - 1; i >= 0; i--)
                                {
                                    if (GetIDocumentElement(anchor.AttachedElements[i].Name) == null)
                                        anchor.AttachedElements.RemoveAt(i);
                                }
                            }
                            if (anchor.AttachedElements.Count > 0)
                                return false;
                            // Recursive call with anchor cleanup on.
                            RemoveElement(anchor);
                        }
                        else
                        {
                            // An anchor with other contents only loses this element, matched by
                            // reference; the anchor itself stays.
                            for (int i = 0; i < anchor.Elements.Count; i++)
                                if (anchor.Elements[i] == CurrentElem)
                                {
                                    anchor.Elements.RemoveAt(i);
                                    break;
                                }
                        }
                    }

                    // Upper and lower anchors are read before removal, because
                    // RemoveElementIgnoreEmptyAnchors sets both links to null.
                    TAnchor upper = null, lower = null;
                    IReconstructableType irt = CurrentElem as IReconstructableType;
                    if (irt != null)
                    {
                        upper = irt.UpperAnchor;
                        lower = irt.LowerAnchor;
                    }

                    // Only a failure on the first element aborts the call; failures on siblings
                    // are ignored.
                    bool flag = RemoveElementIgnoreEmptyAnchors(CurrentElem);

                    if (CurrentElem == Element && !flag)
                        return false;

                    // An upper anchor left with no attached elements is removed too, unless it
                    // still holds a paragraph.
                    if (upper != null && upper.AttachedElements.Count == 0)
                    {
                        bool hasParagraphs = false;
                        foreach (IAnchorableType elem in upper.Elements)
                            if (elem is TParagraph)
                            {
                                hasParagraphs = true;
                                break;
                            }

                        if (!hasParagraphs)
                            RemoveElementIgnoreEmptyAnchors(upper);
                    }

                    // Same rule for the lower anchor.
                    if (lower != null && lower.AttachedElements.Count == 0)
                    {
                        bool hasParagraphs = false;
                        foreach (IAnchorableType elem in lower.Elements)
                            if (elem is TParagraph)
                            {
                                hasParagraphs = true;
                                break;
                            }

                        if (!hasParagraphs)
                            RemoveElementIgnoreEmptyAnchors(lower);
                    }
                }
                else
                {
                    // Without anchor cleanup only the element goes; anchors that reference it are
                    // left untouched.
                    bool flag = RemoveElementIgnoreEmptyAnchors(CurrentElem);
                    if (CurrentElem == Element && !flag)
                        return false;
                }

                // Tables chained through NextSimilar are removed recursively with the same
                // setting, and their results are not checked.
                if (CurrentElem is TTable && ((TTable)CurrentElem).NextSimilar != null)
                    RemoveElement(((TTable)CurrentElem).NextSimilar, removeAnchors);

                // Unlike AddElement, siblings are followed whether or not dictionaries are
                // enabled.
                if (CurrentElem is IMultirunElement)
                    CurrentElem = (CurrentElem as IMultirunElement).NextSibling;
                else CurrentElem = null;

            }
            while (CurrentElem != null);
            // True once the first element was removed.
            return true;
        }

        /// <summary>
        /// Removes TParagraph on the specified position from the document
        /// </summary>
        /// <param name="Index"></param>
        public void RemoveParagraph(int Index, Dimention d)
        {
            // The positional removers find the element by its index in d order and remove it with
            // anchor cleanup. An index out of range gives null, and RemoveElement then returns
            // false without any change.
            RemoveElement(GetParagraph(Index, d), true);
        }

        /// <summary>
        /// Removes TImage on the specified position from the document
        /// </summary>
        /// <param name="Index"></param>
        public void RemoveImage(int Index, Dimention d)
        {
            RemoveElement(GetImage(Index, d), true);
        }

        /// <summary>
        /// Removes TMetaTag on the specified position from the document
        /// </summary>
        /// <param name="Index"></param>
        public void RemoveMetaTag(int Index, Dimention d)
        {
            RemoveElement(GetMetaTag(Index, d), true);
        }

        /// <summary>
        /// Removes Table
        /// </summary>
        /// <param name="MetaTag"></param>
        public void RemoveTable(int Index, Dimention d)
        {
            RemoveElement(GetTable(Index, d), true);
        }

        /// <summary>
        /// Removes Keyword
        /// </summary>
        /// <param name="MetaTag"></param>
        public void RemoveKeyword(int Index, Dimention d)
        {
            RemoveElement(GetKeyword(Index, d), true);
        }

        public void RemoveGraph(int Index, Dimention d)
        {
            RemoveElement(GetGraph(Index, d), true);
        }

        public void RemoveTextBox(int Index, Dimention d)
        {
            RemoveElement(GetTextBox(Index, d), true);
        }
        #endregion

        #region RemovePageElements
        /// <summary>
        /// Remove an object from the document,if it is part of an anchor, 
        /// the achor will be split, not deleted
        /// </summary>
        /// <param name="Element"></param>
        /// <returns></returns>
        private bool RemoveElementIgnoreEmptyAnchors(IDocumentElement Element)
        {
            // Detaching comes first: the element is removed by name from its upper and lower
            // anchors' attached lists and both links are cleared, so those anchors stop counting
            // it.
            if (Element is IReconstructableType)
            {
                IReconstructableType elem = Element as IReconstructableType;
                if (elem.UpperAnchor != null)
                {
                    for (int i = 0; i < elem.UpperAnchor.AttachedElements.Count; i++)
                        if (elem.UpperAnchor.AttachedElements[i].Name == Element.Name)
                        {
                            elem.UpperAnchor.AttachedElements.RemoveAt(i);
                            break;
                        }
                    elem.UpperAnchor = null;
                }
                if (elem.LowerAnchor != null)
                {
                    for (int i = 0; i < elem.LowerAnchor.AttachedElements.Count; i++)
                        if (elem.LowerAnchor.AttachedElements[i].Name == Element.Name)
                        {
                            elem.LowerAnchor.AttachedElements.RemoveAt(i);
                            break;
                        }
                    elem.LowerAnchor = null;
                }
            }

            string name = Element.Name;
            bool flag = false;
            // Each type is removed from its tree and then from its registry; the registry entry is
            // dropped whatever the tree removal returned.
            if (Element is TKeyword)
            {
                flag = RemoveKeyword((TKeyword)Element);
                m_keywords.Remove(Element.Name);
            }
            else if (Element is TTable)
            {
                flag = RemoveTable((TTable)Element);
                m_tables.Remove(Element.Name);
            }
            else if (Element is TGraph)
            {
                flag = RemoveGraph((TGraph)Element);
                m_graphs.Remove(Element.Name);
            }
            else if (Element is TImage)
            {
                flag = RemoveImage((TImage)Element);
                m_images.Remove(Element.Name);
            }
            else if (Element is TMetaTag)
            {
                flag = RemoveMetaTag((TMetaTag)Element);
                m_metaTags.Remove(Element.Name);
            }
            else if (Element is TTextBox)
            {
                flag = RemoveTextBox((TTextBox)Element);
                m_textBoxs.Remove(Element.Name);
            }
            else if (Element is TParagraph)
            {
                // Paragraphs have no registry entry to drop.
                flag = RemoveParagraph((TParagraph)Element);
            }
            else if (Element is TAnchor)
            {
                // Attached references that no longer resolve by name are dropped first, so an
                // anchor whose attached elements are all gone can be removed.
                TAnchor tanchor = (TAnchor)Element;
                for (int i = tanchor.AttachedElements.Count - 1; i >= 0; i--)
                {
                    if (this.GetIDocumentElement(tanchor.AttachedElements[i].Name) == null)
                        tanchor.AttachedElements.RemoveAt(i);
                }
                flag = RemoveAnchor((TAnchor)Element);
                // The registry entry stays while anything is still attached, which is also when
                // RemoveAnchor refuses.
                if (((TAnchor)Element).AttachedElements.Count == 0)
                    m_anchors.Remove(Element.Name);
            }
            // On success the node link is cleared, and a name that starts with its type's indexing
            // prefix and does not contain "Similar" joins the pool once. Example: a removed table
            // with a generated name gives that name to the next table normalized while
            // dictionaries are enabled.
            if (flag)
            {
                Element.TreeNode = null;
                if ((Element.Name.StartsWith(GetPrefixName(Element)) && !Element.Name.Contains("Similar")) && !m_removedNames.Contains(Element.Name))
                    m_removedNames.Add(Element.Name);
            }
            return flag;
        }

        private bool RemoveMetaTag(TMetaTag MetaTag)
        {
            return RemoveIDocumentElement(MetaTag);
        }

        private bool RemoveImage(TImage image)
        {
            return RemoveIDocumentElement(image);
        }

        private bool RemoveTable(TTable Table)
        {
            // Pushes IDRF_RemoveTable for the removal; the finally pops the stack and calls
            // ReleaseAllPages for that processor even if the removal throws.
            SetAutoDecompression(MutexProcessors.IDRF_RemoveTable);
            try
            {
                return RemoveIDocumentElement(Table);
            }
            finally
            {
                ReleaseAutoDecompression(MutexProcessors.IDRF_RemoveTable);
            }
        }

        private bool RemoveParagraph(TParagraph Paragraph)
        {
            // Only words whose parent is this paragraph lose it; words held by a keyword or anchor
            // keep their parent, and ParentParagraph is left as it was.
            foreach (TWord word in Paragraph.Words)
                word.ParentElement = word.ParentElement == Paragraph ? null : word.ParentElement;
            return RemoveIDocumentElement(Paragraph);
        }

        private bool RemoveTextBox(TTextBox textBox)
        {
            return RemoveIDocumentElement(textBox);
        }

        private bool RemoveKeyword(TKeyword Keyword)
        {
            // Words held by the keyword fall back to their paragraph, undoing NormalizeKeyword.
            foreach (TWord word in Keyword.Keys)
                if (word.ParentElement == Keyword)
                    word.ParentElement = word.ParentParagraph;
            foreach (TWord word in Keyword.Values)
                if (word.ParentElement == Keyword)
                    word.ParentElement = word.ParentParagraph;
            return RemoveIDocumentElement(Keyword);
        }

        private bool RemoveAnchor(TAnchor anchor)
        {
            // An anchor with attached elements is never removed.
            if (anchor.AttachedElements.Count > 0)
                return false;

            // Contained elements go back to the anchor's own parent, undoing the nesting made by
            // NormalizeAnchor.
            foreach (IDocumentElement element in anchor.Elements)
                if (element.ParentElement == anchor)
                    element.ParentElement = anchor.ParentElement;

            return RemoveIDocumentElement(anchor);
        }

        private bool RemoveGraph(TGraph Graph)
        {
            return RemoveIDocumentElement(Graph);
        }

        private bool RemoveIDocumentElement(IDocumentElement Element)
        {
            // An element with no tree node counts as not present and gives false;
            // SerializePageSync clears node links when it drops a page.
            if(Element == null || Element.TreeNode == null)
                return false;

            int start = Element.Location.StartPage;
            // The end page is clamped to the last page so the wrapper loop stays in range.
            int end = Math.Min(Element.Location.EndPage, PagesCount - 1);

            // Same fallback as RemoveElement for a start page past the end.
            if (start >= PagesCount)
                start = GetPrevNode(Element.TreeNode, Dimention.Y).Element.Location.StartPage;

            // Remove the leftovers (the multi-page parts of the element on the following pages)
            for (int i = start + 1; i <= end; i++)
                m_Pages[i].MultiPageTable = null;

            // Removing an anchor just cleared the wrappers of its span, so each contained
            // multi-page element gets its own wrappers back.
            if (Element is TAnchor)
            {
                foreach (IDocumentElement elem in (Element as TAnchor).Elements)
                {
                    for (int i = elem.Location.StartPage + 1; i <= elem.Location.EndPage; i++)
                        m_Pages[i].MultiPageTable = new TElementWrapper(elem, this);
                }
            }

            //Get the correct page to remove from
            if (m_Pages[start].Tree == null)
            {
                // Restores the page and fetches by name again, so the instance removed is the one
                // in the tree.
                RestorePage(start);
                Element = GetIDocumentElement(Element.Name);
            }

            // The indexer locks and, if needed, loads the page before the removal.
            this[start].Remove(Element);

            // Counters fall on the start page, mirroring AddElementTree, including a paragraph's
            // word count.
            m_Pages[start].ElementCounts.RemoveCount(Element.GetType());
            if (Element is TParagraph)
                m_Pages[start].ElementCounts.WordsCount -= (Element as TParagraph).Words.Count;

            return true;
        }
        #endregion

        #region Get Methods IDocumentElement

        /// <summary>
        /// Tries the registries in a fixed order, then falls back to a full walk for names in none
        /// of them, such as paragraph names.
        /// </summary>
        public IDocumentElement GetIDocumentElement(string name)
        {
            ITree node;
            if (m_tables.ContainsKey(name))
            {
                // Reading the start page through the indexer loads that page's tree if it was
                // serialized, and the dictionary is read afterwards, so the element returned is
                // whatever is registered once the page is loaded.
                node = this[m_tables[name].Location.StartPage];
                return m_tables[name];
            }
            if (m_keywords.ContainsKey(name))
            {
                node = this[m_keywords[name].Location.StartPage];
                return m_keywords[name];
            }

            if (m_anchors.ContainsKey(name))
            {
                node = this[m_anchors[name].Location.StartPage];
                return m_anchors[name];
            }

            if (m_metaTags.ContainsKey(name))
            {
                node = this[m_metaTags[name].Location.StartPage];
                return m_metaTags[name];
            }

            if (m_graphs.ContainsKey(name))
            {
                node = this[m_graphs[name].Location.StartPage];
                return m_graphs[name];
            }

            if (m_textBoxs.ContainsKey(name))
            {
                node = this[m_textBoxs[name].Location.StartPage];
                return m_textBoxs[name];
            }

            if (m_images.ContainsKey(name))
            {
                node = this[m_images[name].Location.StartPage];
                return m_images[name];
            }

            // The fallback walks every node of every page in Y order, loading each page it
            // reaches, and returns the first element with this name.
            T2DNode InitNode = GetFirstNodeByPage(0, Dimention.Y);

            while (InitNode != null)
            {
                if (InitNode.Element.Name.Equals(name))
                    return InitNode.Element;
                InitNode = GetNextNode(InitNode, Dimention.Y);
            }

            return null;
        }

        /// <summary>
        /// Looks only in the registry for the requested type; for other types, or a name not found,
        /// it walks elements of that type in Y order from the first.
        /// </summary>
        public IDocumentElement GetIDocumentElement(Type type, string name)
        {
            IDocumentElement temp;
            if (type == typeof(TTable))
            {
                if (m_tables.ContainsKey(name))
                {
                    ITree page = this[m_tables[name].Location.StartPage];
                    return m_tables[name];
                }
            }
            else if (type == typeof(TKeyword))
            {
                if (m_keywords.ContainsKey(name))
                {
                    ITree page = this[m_keywords[name].Location.StartPage];
                    return m_keywords[name];
                }
            }
            else if (type == typeof(TImage))
            {
                if (m_images.ContainsKey(name))
                {
                    ITree page = this[m_images[name].Location.StartPage];
                    return m_images[name];
                }
            }
            else if (type == typeof(TAnchor))
            {
                if (m_anchors.ContainsKey(name))
                {
                    ITree page = this[m_anchors[name].Location.StartPage];
                    return m_anchors[name];
                }
            }
            else if (type == typeof(TMetaTag))
            {
                if (m_metaTags.ContainsKey(name))
                {
                    ITree page = this[m_metaTags[name].Location.StartPage];
                    return m_metaTags[name];
                }
            }
            else if (type == typeof(TGraph))
            {
                if (m_graphs.ContainsKey(name))
                {
                    ITree page = this[m_graphs[name].Location.StartPage];
                    return m_graphs[name];
                }
            }
            else if (type == typeof(TTextBox))
            {
                if (m_textBoxs.ContainsKey(name))
                {
                    ITree page = this[m_textBoxs[name].Location.StartPage];
                    return m_textBoxs[name];
                }
            }

            // The walk starts with GetElement at index 0 and steps with GetNextByType, which also
            // matches subclasses of the type.
            temp = GetElement(type, 0, Dimention.Y);

            while (temp != null)
            {
                if (temp.Name.Equals(name))
                    return temp;

                temp = GetNextByType(temp, type, Dimention.Y);
            }

            return null;
        }

        /// <summary>
        /// Registry hits come back without touching pages, so their tree node may be null while
        /// their page is serialized.
        /// </summary>
        public IDocumentElement GetIDocumentElementWithoutRestoring(Type type, string name)
        {
            if (type == typeof(TTable))
            {
                if (m_tables.ContainsKey(name))
                {
                    return m_tables[name];
                }
            }
            else if (type == typeof(TKeyword))
            {
                if (m_keywords.ContainsKey(name))
                {
                    return m_keywords[name];
                }
            }
            else if (type == typeof(TImage))
            {
                if (m_images.ContainsKey(name))
                {
                    return m_images[name];
                }
            }
            else if (type == typeof(TAnchor))
            {
                if (m_anchors.ContainsKey(name))
                {
                    return m_anchors[name];
                }
            }
            else if (type == typeof(TMetaTag))
            {
                if (m_metaTags.ContainsKey(name))
                {
                    return m_metaTags[name];
                }
            }
            else if (type == typeof(TGraph))
            {
                if (m_graphs.ContainsKey(name))
                {
                    return m_graphs[name];
                }
            }
            else if (type == typeof(TTextBox))
            {
                if (m_textBoxs.ContainsKey(name))
                {
                    return m_textBoxs[name];
                }
            }

            // Names outside the registries still go through GetElement and GetNextByType, which
            // use the indexer and load pages.
            IDocumentElement temp = GetElement(type, 0, Dimention.Y);

            while (temp != null)
            {
                if (temp.Name.Equals(name))
                    return temp;

                temp = GetNextByType(temp, type, Dimention.Y);
            }

            return null;
        }

        #endregion

        #region GetIDocumentElement

        /// <summary>
        /// Typed wrappers over GetIDocumentElement(Type, name); a missing name gives null.
        /// </summary>
        public TTable GetTable(string name)
        {
            return GetIDocumentElement(typeof(TTable), name) as TTable;
        }

        public TKeyword GetKeyword(string name)
        {
            return GetIDocumentElement(typeof(TKeyword), name) as TKeyword;
        }

        public TImage GetImage(string name)
        {
            return GetIDocumentElement(typeof(TImage), name) as TImage;
        }

        public TAnchor GetAnchor(string name)
        {
            return GetIDocumentElement(typeof(TAnchor), name) as TAnchor;
        }

        public TMetaTag GetMetaTag(string name)
        {
            return GetIDocumentElement(typeof(TMetaTag), name) as TMetaTag;
        }

        public TGraph GetGraph(string name)
        {
            return GetIDocumentElement(typeof(TGraph), name) as TGraph;
        }

        public TTextBox GetTextBox(string name)
        {
            return GetIDocumentElement(typeof(TTextBox), name) as TTextBox;
        }

        public TParagraph GetParagraph(string name)
        {
            // Loads the pages one by one and Flattens the entire T2DTree in the document
            for (int i = 0; i < this.PagesCount; i++)
            {
                // FlattenTree runs on each page through the indexer, so every page up to the match
                // is loaded. The first element with the name ends the search, and the result is
                // null if that element is not a paragraph.
                List<IDocumentElement> Elems = this[i].FlattenTree(Dimention.Y);

                foreach (IDocumentElement elem in Elems)
                {
                    if (elem.Name.Equals(name))
                        return elem as TParagraph;
                }
            }
            return null;
        }

        /// <summary>
        /// An index outside the page list gives null before any lock is taken.
        /// </summary>
        public TPage GetPage(int Index)
        {
            if (Index < 0 || Index >= m_Pages.Count)
                return null;

            // Same locking as the indexer, so the page comes back with its tree restored; the
            // mutex is released before the page is returned.
            m_Pages[Index].Mutex.WaitOne();
            try
            {
                if (m_AutoDecompressionStack.Count > 0)
                {
                    MutexProcessors Processor = m_AutoDecompressionStack.Peek();
                    if (Processor == MutexProcessors.PlainTextParserPG ||
                           Processor == MutexProcessors.PlainTextParserWD ||
                           Processor == MutexProcessors.PDFPARSER_MapDocument ||
                           Processor == MutexProcessors.OFFICE2007_FillingIDRF ||
                           Processor == MutexProcessors.ReportGenerator)
                        MutexWait(Index, Processor);
                    else
                        MutexWait(Index, MutexProcessors.UNPROTECTED_ACCESS);
                }
                else
                {
                    MutexWait(Index, MutexProcessors.UNPROTECTED_ACCESS);
                }
                return m_Pages[Index];
            }
            finally { m_Pages[Index].Mutex.ReleaseMutex(); }
        }

        /// <summary>
        /// Gets a page from the document without restoring it (or engaging the Mutex protection)
        /// (usable for MFC objects)
        /// </summary>
        /// <param name="Index"></param>
        public TPage GetPageWithoutRestoring(int Index)
        {
            // The page's Tree may be null here when the page has been serialized.
            if (Index >= 0 && Index < m_Pages.Count)
                return m_Pages[Index];
            return null;
        }

        /// <summary>
        /// Gets the Image which is represented on the screen in the specified index
        /// </summary>
        /// <param name="Index">Position on the screen </param>
        /// <returns></returns>
        public TImage GetImage(int Index)
        {
            return GetImage(Index, Dimention.Y);
        }

        /// <summary>
        /// Gets the Image which is represented on the screen in the specified index
        /// </summary>
        /// <param name="Index">Position on the screen </param>
        /// <returns></returns>
        public TImage GetImage(int Index, Dimention d)
        {
            // The index is checked against the summed counter first, then resolved by GetElement;
            // the other positional getters below follow the same pattern with their own counters.
            if (Index < 0 || Index >= ImagesCount)
                return null;
            return (TImage)GetElement(typeof(TImage), Index, d);
        }

        /// <summary>
        /// Returns TAnchor with the specified index
        /// </summary>
        /// <param name="Index"></param>
        public TAnchor GetAnchor(int Index)
        {
            return GetAnchor(Index, Dimention.Y);
        }

        /// <summary>
        /// Gets the Element which is represented on the screen in the specified index
        /// </summary>
        /// <param name="index">Position on the screen </param>
        /// <returns></returns>
        public TAnchor GetAnchor(int Index, Dimention d)
        {
            if (Index < 0 || Index >= AnchorsCount)
                return null;
            return (TAnchor)GetElement(typeof(TAnchor), Index, d);
        }

        /// <summary>
        /// Returns TTextBox with the specified index
        /// </summary>
        /// <param name="Index"></param>
        public TTextBox GetTextBox(int Index)
        {
            return GetTextBox(Index, Dimention.Y);
        }

        /// <summary>
        /// Gets the Element which is represented on the screen in the specified index
        /// </summary>
        /// <param name="index">Position on the screen </param>
        /// <returns></returns>
        public TTextBox GetTextBox(int Index, Dimention d)
        {
            if (Index < 0 || Index >= TextBoxsCount)
                return null;
            return (TTextBox)GetElement(typeof(TTextBox), Index, d);
        }

        /// <summary>
        /// Returns Table with the specified index
        /// </summary>
        /// <param name="Index"></param>
        public TTable GetTable(int Index)
        {
            return GetTable(Index, Dimention.Y);
        }

        /// <summary>
        /// Gets the Element which is represented on the screen in the specified index
        /// </summary>
        /// <param name="index">Position on the screen </param>
        /// <returns></returns>
        public TTable GetTable(int Index, Dimention d)
        {
            if (Index < 0 || Index >= TablesCount)
                return null;
            return (TTable)GetElement(typeof(TTable), Index, d);
        }

        /// <summary>
        /// Returns TParagraph with the specified index
        /// </summary>
        /// <param name="Index"></param>
        public TParagraph GetParagraph(int Index)
        {
            return GetParagraph(Index, Dimention.Y);
        }

        /// <summary>
        /// Gets the Element which is represented on the screen in the specified index
        /// </summary>
        /// <param name="index">Position on the screen </param>
        /// <returns></returns>
        public TParagraph GetParagraph(int Index, Dimention d)
        {
            if (Index < 0 || Index >= ParagraphsCount)
                return null;
            return (TParagraph)GetElement(typeof(TParagraph), Index, d);
        }

        /// <summary>
        /// Returns TKeyword with the specified index
        /// </summary>
        /// <param name="Index"></param>
        public TKeyword GetKeyword(int Index)
        {
            return GetKeyword(Index, Dimention.Y);
        }

        /// <summary>
        /// Gets the Element which is represented on the screen in the specified index
        /// </summary>
        /// <param name="index">Position on the screen </param>
        /// <returns></returns>
        public TKeyword GetKeyword(int Index, Dimention d)
        {
            if (Index < 0 || Index >= KeywordsCount)
                return null;
            return (TKeyword)GetElement(typeof(TKeyword), Index, d);
        }

        /// <summary>
        /// Returns MetaTag with the specified index
        /// </summary>
        /// <param name="Index"></param>
        public TMetaTag GetMetaTag(int Index)
        {
            return GetMetaTag(Index, Dimention.Y);
        }

        /// <summary>
        /// Gets the Element which is represented on the screen in the specified index
        /// </summary>
        /// <param name="index">Position on the screen </param>
        /// <returns></returns>
        public TMetaTag GetMetaTag(int Index, Dimention d)
        {
            if (Index < 0 || Index >= MetaTagsCount)
                return null;
            return (TMetaTag)GetElement(typeof(TMetaTag), Index, d);
        }

        /// <summary>
        /// Gets the Element which is represented on the screen in the specified index
        /// </summary>
        /// <param name="Index">Position on the screen </param>
        /// <returns></returns>
        public TGraph GetGraph(int Index)
        {
            return GetGraph(Index, Dimention.Y);
        }

        public TGraph GetGraph(int Index, Dimention d)
        {
            if (Index < 0 || Index >= GraphsCount)
                return null;
            return (TGraph)GetElement(typeof(TGraph), Index, d);
        }

        public TWord GetWord(int Index)
        {
            return GetWord(Index, Dimention.Y);
        }

        public TWord GetWord(int w, Dimention d)
        {
            // Counts words across paragraphs in d order and returns the w-th, counting from zero.
            TParagraph paragraph = GetFirstParagraph(d);
            
            // Inside the first paragraph
            if (paragraph.Words.Count > w)
                return paragraph.Words[w];
            // The first paragraph isn't enough
            else
            {
                int wrd_cnt_before_curr_paragraph = 0;
                
                // Skips whole paragraphs until the running total plus the current paragraph's
                // words exceeds w. Example: paragraphs of 3, 4 and 5 words with w 8 pass totals of
                // 3 and 7, and word 8 is word 1 of the third paragraph.
                while( paragraph != null && !(wrd_cnt_before_curr_paragraph+paragraph.Words.Count > w) )
                {
                    wrd_cnt_before_curr_paragraph += paragraph.Words.Count;
                    paragraph = GetNextByType(paragraph, paragraph.GetType(), d) as TParagraph;
                }
                // Running out of paragraphs means w is past the last word.
                if (paragraph == null)
                    return null;
                return paragraph.Words[w - wrd_cnt_before_curr_paragraph];
            }
        }

        /// <summary>
        /// Gets the Element which is represented on the screen in the specified index
        /// </summary>
        /// <param name="Index">Position on the screen </param>
        /// <returns></returns>
        public IDocumentElement GetElement(Type type, int Index)
        {
            return GetElement(type, Index, Dimention.Y);
        }

        /// <summary>
        /// Gets the Element which is represented on the screen in the specified index
        /// </summary>
        /// <param name="Index">Position on the screen </param>
        /// <returns></returns>
        public IDocumentElement GetElement(Type type, int Index, Dimention d)
        {
            // Finds the page that holds the Index-th element of the type by summing start-page
            // counters, then asks GetElementFromPage for the rest.
            int TotalElems = 0;
            int PageIndex = 0;

            for (PageIndex = 0; PageIndex < m_Pages.Count; PageIndex++)
            {
                // A page is skipped only while the total including it stays below Index, so the
                // chosen page may hold fewer elements than the local index needs, and
                // GetNextByType then carries the walk onto later pages. Example: counts 2 and 3
                // with Index 2 pick page 0 with local index 2, and the walk ends on the first
                // element of page 1.
                if (TotalElems + m_Pages[PageIndex].ElementCounts.GetCount(type) < Index)
                {
                    TotalElems += m_Pages[PageIndex].ElementCounts.GetCount(type);
                    continue;
                }
                break;
            }
            // An Index beyond all counters gives null.
            if(PageIndex >= PagesCount)
                return null;

            return GetElementFromPage(type, PageIndex, Index - TotalElems, d);
        }

        /// <summary>
        /// Returns an element of the specified type from an index on a page
        /// </summary>
        /// <param name="type"></param>
        /// <param name="pageIndex"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public IDocumentElement GetElementFromPage(Type type, int pageIndex, int index)
        {
            return GetElementFromPage(type, pageIndex, index, Dimention.Y);
        }

        /// <summary>
        /// Returns an element of the specified type from an index on a page
        /// </summary>
        /// <param name="type"></param>
        /// <param name="pageIndex"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        IDocumentElement GetElementFromPage(Type type, int pageIndex, int index, Dimention d)
        {
            // A page past the end gives null.
            if (pageIndex >= PagesCount)
                return null;

            // The first node can come from a later page when this page is empty.
            T2DNode InitNode = GetFirstNodeByPage(pageIndex, d);
            if (InitNode == null)
                return null;
            IDocumentElement Element = InitNode.Element;
            // If the first node is not of the exact type, the walk steps to the next element that
            // is an instance of it.
            if (Element.GetType() != type)
                Element = GetNextByType(Element, type, d);

            // Each further step moves to the next element of the type, crossing pages as needed;
            // running out yields null.
            for (int i = 1; i <= index && Element != null; i++)
                Element = GetNextByType(Element, type, d);

            return Element;
        }

        public TAnchor GetLastAnchorOnPage(int pn)
        {
            List<IDocumentElement> anchors;
            try
            {
                // Takes the last entry of GetAnchorsOnPage. That list starts with the page's
                // continuing element whatever its type, so the cast can give null, and an empty
                // list makes the index -1, which throws and is caught as null.
                anchors = GetAnchorsOnPage(pn);
                return anchors[anchors.Count - 1] as TAnchor;
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion

        #region Get lists with elements

        public List<IDocumentElement> GetElementsOnPage(int PageIndex)
        {
            List<IDocumentElement> ElementsList = new List<IDocumentElement>();
            // Starts with the element that continues from an earlier page, if any.
            ElementsList.AddRange(GetMiddleElementsPage(PageIndex));

            // Walks nodes that start on this page and stops at the first node of another page.
            // GetFirstNodeByPage may return a later page's node, in which case the loop ends at
            // once. Paragraphs and metatags are left out.
            for (T2DNode NodeBegin = GetFirstNodeByPage(PageIndex, Dimention.Y);
                NodeBegin != null && NodeBegin.Element.Location.StartPage == PageIndex;
                NodeBegin = GetNextNode(NodeBegin, Dimention.Y))
            {
                IDocumentElement Elem = NodeBegin.Element;
                if (Elem.GetType() != typeof(TParagraph) && Elem.GetType() != typeof(TMetaTag))
                {
                    ElementsList.Add(Elem);
                }
            }
            return ElementsList;
        }

        public List<IDocumentElement> GetAnchorsOnPage(int PageIndex)
        {
            List<IDocumentElement> ElementsList = new List<IDocumentElement>();
            // The continuing element is added whatever its type; from the tree only anchors are
            // taken.
            ElementsList.AddRange(GetMiddleElementsPage(PageIndex));

            for (T2DNode NodeBegin = GetFirstNodeByPage(PageIndex, Dimention.Y);
                NodeBegin != null && NodeBegin.Element.Location.StartPage == PageIndex;
                NodeBegin = GetNextNode(NodeBegin, Dimention.Y))
            {
                IDocumentElement Elem = NodeBegin.Element;
                if (Elem.GetType() == typeof(TAnchor))
                {
                    ElementsList.Add(Elem);
                }
            }
            return ElementsList;
        }

        public List<IDocumentElement> GetElementsToPaint(int PageIndex)
        {
            List<IDocumentElement> ElementsList = new List<IDocumentElement>();
            ElementsList.AddRange(GetMiddleElementsPage(PageIndex));

            T2DNode TmpNode;
            // Passing false keeps GetFirstNodeByPage and GetNextNode on this page, and every
            // element type is kept.
            for (TmpNode = GetFirstNodeByPage(PageIndex, false, Dimention.Y);
                TmpNode != null && TmpNode.Element.Location.StartPage == PageIndex;
                TmpNode = GetNextNode(TmpNode, false, Dimention.Y))
            {
                ElementsList.Add(TmpNode.Element);
            }
            return ElementsList;
        }

        /// <summary>
        /// Gets the elements which have been paginated PageIndex page in the categories
        /// </summary>
        /// <param name="PageIndex"></param>
        /// <returns></returns>
        public TElementsCollection GetElementsCollectionForPage(int PageIndex)
        {
            // The continuing element from an earlier page is not part of this collection.
            if (PageIndex >= PagesCount)
                return null;

            TElementsCollection ElementsList = new TElementsCollection();

            for (T2DNode TmpNode = GetFirstNodeByPage(PageIndex, false, Dimention.Y);
                TmpNode != null && TmpNode.Element.Location.StartPage == PageIndex;
                TmpNode = GetNextNode(TmpNode, false, Dimention.Y))
            {
                IDocumentElement elm = TmpNode.Element;

                // Each element goes to the first list whose type test matches, in this order.
                if (elm is TParagraph) ElementsList.Paragraphs.Add(elm as TParagraph);
                else if (elm is TImage) ElementsList.Images.Add(elm as TImage);
                else if (elm is TTable) ElementsList.Tables.Add(elm as TTable);
                else if (elm is TKeyword) ElementsList.Keywords.Add(elm as TKeyword);
                else if (elm is TGraph) ElementsList.Graphs.Add(elm as TGraph);
                else if (elm is TTextBox) ElementsList.Textboxes.Add(elm as TTextBox);
                else if (elm is TAnchor) ElementsList.Anchors.Add(elm as TAnchor);
                else if (elm is TMetaTag) ElementsList.Metatags.Add(elm as TMetaTag);
            }
            return ElementsList;
        }

        /// <summary>
        /// Returns the Elements that are displayed as a part of the specific Page in the document
        /// </summary>
        /// <param name="PageIndex"></param>
        /// <returns></returns>
        public List<IDocumentElement> GetAllElementsOnPage(int PageIndex)
        {
            List<IDocumentElement> ElementsList = new List<IDocumentElement>();
            ElementsList.AddRange(GetMiddleElementsPage(PageIndex));

            T2DNode TmpNode;
            for (TmpNode = GetFirstNodeByPage(PageIndex, Dimention.Y);
                TmpNode != null && TmpNode.Element.Location.StartPage == PageIndex;
                TmpNode = GetNextNode(TmpNode, Dimention.Y))
            {
                IDocumentElement elm = TmpNode.Element;
                // Metatags and text boxes are left out; the continuing element is kept.
                if (elm.GetType() != typeof(TMetaTag) && elm.GetType() != typeof(TTextBox))
                {
                    ElementsList.Add(elm);
                }
            }
            return ElementsList;
        }

        /// <summary>
        /// Gets the list of TElementWrapper meta element objects
        /// </summary>
        /// <param name="PageIndex"></param>
        /// <returns></returns>
        List<IDocumentElement> GetMiddleElementsPage(int PageIndex)
        {
            List<IDocumentElement> RetVal = new List<IDocumentElement>();

            // A page holds at most one wrapper, so the list has zero or one element; a wrapper
            // that yields null adds nothing.
            if (m_Pages[PageIndex].MultiPageTable != null)
            {
                IDocumentElement Elem = m_Pages[PageIndex].MultiPageTable.GetElement();
                if (Elem != null)
                    RetVal.Add(Elem);
            }

            return RetVal;
        }

        /// <summary>
        /// Retrieves the elements in the supplied location (or coordinates)
        /// </summary>
        /// <param name="Location"></param>
        /// <returns></returns>
        public List<IDocumentElement> GetElementsInLocation(TLocation Location)
        {
            // Defaults to elements fully inside the location.
            return GetElementsInLocation(Location, true);
        }

        /// <summary>
        /// Retrieves the elements in the supplied location (or coordinates)
        /// </summary>
        /// <param name="Location"></param>
        /// <param name="fullyInRange"></param>
        /// <returns></returns>
        public List<IDocumentElement> GetElementsInLocation(TLocation Location, bool fullyInRange)
        {
            List<IDocumentElement> elements = new List<IDocumentElement>();

            int startPage = Location.StartPage;
            // The end page is clamped to the last page; the start page is used as given.
            int endPage = Math.Min(this.PagesCount-1, Location.EndPage);
            TLocation loc = new TLocation(Location.Top, Location.Left, Location.Bottom, Location.Right,
                Location.StartPage, Location.EndPage);

            // Searches each page with a band: the first page from Location.Top down, the last page
            // up to Location.Bottom, and pages in between without limits. Example: top 100 on page
            // 1 to bottom 50 on page 3 searches page 1 from 100, all of page 2, and page 3 down to
            // 50.
            for (int i = startPage; i <= endPage; i++)
            {
                loc.Top = (i == startPage) ? Location.Top : Int32.MinValue;
                loc.Bottom = (i == endPage) ? Location.Bottom : Int32.MaxValue;
                loc.StartPage = i;
                loc.EndPage = i;

                // The indexer loads each page before its tree is searched.
                List<IDocumentElement> pageResults = this[i].Search(loc, fullyInRange, true, false);

                // Drops elements already found on an earlier page.
                foreach (IDocumentElement elem in pageResults)
                    if (!elements.Contains(elem))
                        elements.Add(elem);
            }

            // Elements that continue from earlier pages are not in these trees and are added from
            // the page wrappers, once each.
            for (int i = startPage; i <= endPage; i++)
            {
                // GetPage locks and loads each page again; a wrapper element is skipped when it is
                // null, already listed or does not overlap the location.
                if (GetPage(i).MultiPageTable == null)
                    continue;
                IDocumentElement elem = GetPage(i).MultiPageTable.GetElement();
                if (elem == null || elements.Contains(elem) || !ContainedFullyOrPartlyInBound(elem.Location, Location))
                    continue;

                // For an anchor wrapper, its contents that overlap the location are added as well,
                // ahead of the anchor.
                if (elem is TAnchor)
                    foreach (IDocumentElement elemInner in (elem as TAnchor).Elements)
                        if (ContainedFullyOrPartlyInBound(elemInner.Location, Location) && !elements.Contains(elemInner))
                            elements.Add(elemInner);

                elements.Add(elem);
            }

            // The final list is sorted by rows, so the page order of the loops is not kept.
            elements.Sort(Compare.CompareByRows);
            return elements;
        }

        /// <summary>
        /// Returns the elements in the supplied location sorted by rows
        /// </summary>
        /// <param name="Location"></param>
        /// <returns></returns>
        public List<IDocumentElement> GetElementsInLocationForPaint(TLocation Location, bool fullyInRange)
        {
            // Same search as GetElementsInLocation, but wrappers and anchor contents are added
            // without checking for entries already listed, and the result is sorted with
            // ElementsComparer through SortElements.
            List<IDocumentElement> elements = new List<IDocumentElement>();

            int startPage = Location.StartPage;
            int endPage = Math.Min(this.PagesCount - 1, Location.EndPage);
            TLocation loc = new TLocation(Location.Top, Location.Left, Location.Bottom, Location.Right,
                Location.StartPage, Location.EndPage);

            for (int i = startPage; i <= endPage; i++)
            {
                if (i == startPage)
                    loc.Top = Location.Top;
                else loc.Top = Int32.MinValue;

                if (i == endPage)
                    loc.Bottom = Location.Bottom;
                else loc.Bottom = Int32.MaxValue;

                List<IDocumentElement> pageResults = this[i].Search(loc, fullyInRange, true, false);

                foreach (IDocumentElement elem in pageResults)
                    if (!elements.Contains(elem))
                        elements.Add(elem);
            }

            for (int i = startPage; i <= endPage; i++)
            {
                if (GetPage(i).MultiPageTable == null)
                    continue;
                IDocumentElement elem = GetPage(i).MultiPageTable.GetElement();
                if (elem == null || !ContainedFullyOrPartlyInBound(elem.Location, Location))
                    continue;

                if (elem is TAnchor)
                    foreach (IDocumentElement elemInner in (elem as TAnchor).Elements)
                        if (ContainedFullyOrPartlyInBound(elemInner.Location, Location))
                            elements.Add(elemInner);

                elements.Add(elem);
            }

            return SortElements(elements);
        }

        /// <summary>
        /// Retrieves a list of elements in a supplied location that are of the supplied type (ElementType)
        /// </summary>
        /// <param name="Location"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public List<IDocumentElement> GetElementsInLocation(TLocation Location, ElementType etype)
        {
            // Collects fully contained elements and keeps those of the requested kind; each kind
            // maps to a class or interface, and subclasses match.
            List<IDocumentElement> elements = new List<IDocumentElement>();
            List<IDocumentElement> now = GetElementsInLocation(Location);
            
            switch(etype)
            {
                // DocumentElement keeps every non-null element.
                case ElementType.DocumentElement:
                    foreach (IDocumentElement elem in now)
                        if (elem != null && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
                case ElementType.Anchorable:
                    foreach (IDocumentElement elem in now)
                        if (elem is IAnchorableType && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
                // Anchored selects IReconstructableType elements.
                case ElementType.Anchored:
                    foreach (IDocumentElement elem in now)
                        if (elem is IReconstructableType && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
                case ElementType.NativeElement:
                    foreach (IDocumentElement elem in now)
                        if (elem is INativeElement && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
                case ElementType.DRPKeyword:
                    foreach (IDocumentElement elem in now)
                        if (elem is TDRPKeyword && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
                case ElementType.FRPKeyword:
                    foreach (IDocumentElement elem in now)
                        if (elem is TFRPKeyword && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
                case ElementType.Keyword:
                    foreach (IDocumentElement elem in now)
                        if (elem is TKeyword && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
                case ElementType.Graph:
                    foreach (IDocumentElement elem in now)
                        if (elem is TGraph && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
                case ElementType.Image:
                    foreach (IDocumentElement elem in now)
                        if (elem is TImage && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
                case ElementType.Metatag:
                    foreach (IDocumentElement elem in now)
                        if (elem is TMetaTag && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
                case ElementType.Paragraph:
                    foreach (IDocumentElement elem in now)
                        if (elem is TParagraph && !(elements.Contains(elem)))
                            elements.Add(elem);
                    break;
                case ElementType.Word:
                    foreach (IDocumentElement elem in now)
                        if (elem is TWord && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
                // NonIgnorableNatives keeps native elements whose flags are not marked ignorable.
                case ElementType.NonIgnorableNatives:
                    foreach (IDocumentElement elem in now)
                        if (elem is INativeElement && !(elem as INativeElement).ElementFlags.IsIgnorable && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
            }
            
            return elements;
        }

        /// <summary>
        /// Retrieves a list of anchorable elements in a supplied location
        /// </summary>
        /// <param name="Location"></param>
        /// <returns></returns>
        public List<IAnchorableType> GetAnchorableElementsInLocation(TLocation Location)
        {
            // Filters by IAnchorableType and casts each result.
            List<IAnchorableType> elements = new List<IAnchorableType>();
            List<IDocumentElement> elems = GetElementsInLocation(Location, ElementType.Anchorable);

            foreach (IDocumentElement elem in elems)
                elements.Add(elem as IAnchorableType);

            return elements;
        }

        /// <summary>
        /// Retrieves a list of anchorable elements in a supplied location
        /// </summary>
        /// <param name="Location"></param>
        /// <returns></returns>
        public List<IAnchorableType> GetAnchorableElementsInLocationDoNotOpen(TLocation Location)
        {
            // Same filter, over the search that skips locking for loaded pages.
            List<IAnchorableType> elements = new List<IAnchorableType>();
            List<IDocumentElement> elems = GetElementsInLocationDoNotOpen(Location, ElementType.Anchorable);

            foreach (IDocumentElement elem in elems)
                elements.Add(elem as IAnchorableType);

            return elements;
        }


        /// <summary>
        /// Retrieves a list of elements in a supplied location that are of the supplied type (ElementType)
        /// </summary>
        /// <param name="Location"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public List<IDocumentElement> GetElementsInLocationDoNotOpen(TLocation Location, ElementType etype)
        {
            // Same kind filter as GetElementsInLocation(Location, etype), applied to fully
            // contained results from GetElementsInLocationDoNotOpen.
            List<IDocumentElement> elements = new List<IDocumentElement>();
            List<IDocumentElement> now = GetElementsInLocationDoNotOpen(Location, true);

            switch(etype)
            {
                case ElementType.DocumentElement:
                    foreach (IDocumentElement elem in now)
                        if (elem != null && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
                case ElementType.Anchorable:
                    foreach (IDocumentElement elem in now)
                        if (elem is IAnchorableType && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
                case ElementType.Anchored:
                    foreach (IDocumentElement elem in now)
                        if (elem is IReconstructableType && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
                case ElementType.NativeElement:
                    foreach (IDocumentElement elem in now)
                        if (elem is INativeElement && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
                case ElementType.DRPKeyword:
                    foreach (IDocumentElement elem in now)
                        if (elem is TDRPKeyword && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
                case ElementType.FRPKeyword:
                    foreach (IDocumentElement elem in now)
                        if (elem is TFRPKeyword && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
                case ElementType.Keyword:
                    foreach (IDocumentElement elem in now)
                        if (elem is TKeyword && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
                case ElementType.Graph:
                    foreach (IDocumentElement elem in now)
                        if (elem is TGraph && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
                case ElementType.Image:
                    foreach (IDocumentElement elem in now)
                        if (elem is TImage && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
                case ElementType.Metatag:
                    foreach (IDocumentElement elem in now)
                        if (elem is TMetaTag && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
                case ElementType.Paragraph:
                    foreach (IDocumentElement elem in now)
                        if (elem is TParagraph && !(elements.Contains(elem)))
                            elements.Add(elem);
                    break;
                case ElementType.Word:
                    foreach (IDocumentElement elem in now)
                        if (elem is TWord && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
                case ElementType.NonIgnorableNatives:
                    foreach (IDocumentElement elem in now)
                        if (elem is INativeElement && !(elem as INativeElement).ElementFlags.IsIgnorable && !elements.Contains(elem))
                            elements.Add(elem);
                    break;
            }

            return elements;
        }

        /// <summary>
        /// Retrieves the elements in the supplied location, but without opening any pages in the process.
        /// Suitable for use inside within such method as GetAllElementsByType() and others for which speed is preferred.
        /// </summary>
        /// <param name="Location"></param>
        /// <param name="fullyInRange"></param>
        /// <returns></returns>
        public List<IDocumentElement> GetElementsInLocationDoNotOpen(TLocation Location, bool fullyInRange)
        {
            List<IDocumentElement> elements = new List<IDocumentElement>();

            int startPage = Location.StartPage;
            int endPage = Math.Min(this.PagesCount - 1, Location.EndPage);
            TLocation loc = new TLocation(Location.Top, Location.Left, Location.Bottom, Location.Right,
                Location.StartPage, Location.EndPage);

            for (int i = startPage; i <= endPage; i++)
            {
                if (i == startPage)
                    loc.Top = Location.Top;
                else loc.Top = Int32.MinValue;

                if (i == endPage)
                    loc.Bottom = Location.Bottom;
                else loc.Bottom = Int32.MaxValue;

                // A loaded tree is searched directly, skipping the page mutex and the cache
                // bookkeeping; a page whose tree is null still goes through the indexer, which
                // restores it.
                List<IDocumentElement> pageResults = m_Pages[i].Tree == null ? this[i].Search(loc, fullyInRange, true, false) : m_Pages[i].Tree.Search(loc, fullyInRange, true, false);

                foreach (IDocumentElement elem in pageResults)
                    if (!elements.Contains(elem))
                        elements.Add(elem);
            }

            // Wrappers are read from the page list directly, again without locking.
            for (int i = startPage; i <= endPage; i++)
            {
                if (m_Pages[i].MultiPageTable == null)
                    continue;
                IDocumentElement elem = m_Pages[i].MultiPageTable.GetElement();
                if (elem == null || elements.Contains(elem) || !ContainedFullyOrPartlyInBound(elem.Location, Location))
                    continue;

                if (elem is TAnchor)
                    foreach (IDocumentElement elemInner in (elem as TAnchor).Elements)
                        if (ContainedFullyOrPartlyInBound(elemInner.Location, Location) && !elements.Contains(elemInner))
                            elements.Add(elemInner);

                elements.Add(elem);
            }

            elements.Sort(Compare.CompareByRows);
            return elements;
        }

        /// <summary>
        /// Retrieves a list of native elements (text and images) in a supplied location
        /// </summary>
        /// <param name="Location"></param>
        /// <returns></returns>
        public List<INativeElement> GetNativeElementsInLocation(TLocation Location)
        {
            List<INativeElement> elements = new List<INativeElement>();
            List<IDocumentElement> elems = GetElementsInLocation(Location, ElementType.NativeElement);

            foreach (IDocumentElement elem in elems)
                elements.Add(elem as INativeElement);

            return elements;
        }

        /// <summary>
        /// Creates and retrieves a list of INativeElements that are in boundaries defined by the Location's
        /// Left and Right attributes. It does so by going through all native elements in the bounds
        /// defined by Location's Top and Bottom properties and checking each one if it matches
        /// the left/right bounds.
        /// </summary>
        /// <param name="Location">The rectangular area in which to go through elements for
        /// left/right boundary conditions.</param>
        /// <returns></returns>
        public List<INativeElement> GetNativeElementsInLocationBoundary(TLocation Location, bool IsIgnorable, bool Angle)
        {
            // Scans Y-ordered nodes from the first node at or after Location.Top to the node found
            // at Location.Bottom, that end node excluded, and keeps paragraphs and images whose
            // horizontal span meets the left and right bounds.
            Compare.CompareXItems xComparer = Compare.CompareX;
            float left = Location.Left, right = Location.Right;
            List<INativeElement> natives = new List<INativeElement>();

            // A null begin node, as on an empty page, gives an empty list; a null end node lets
            // the scan run to the end of the document.
            T2DNode tmp = FindBeginNode(Location.Top, Location.StartPage, Dimention.Y);
            T2DNode end = FindEndNode(Location.Bottom, Location.EndPage, Dimention.Y);

            while (tmp != null && tmp != end)
            {
                TParagraph  Paragraph = null;
                IDocumentElement elem = tmp.Element;
                if (elem is INativeElement)
                {
                    // Only these exact classes count; other native elements are passed over.
                    if (elem.GetType() == typeof(TParagraph) || elem.GetType() == typeof(TImage))
                    {
                        if (elem.GetType() == typeof(TParagraph))
                            Paragraph = (TParagraph)elem;
                        // With IsIgnorable set, paragraphs flagged ignorable are skipped.
                        if (IsIgnorable && Paragraph != null && Paragraph.ElementFlags.IsIgnorable)
                        {
                            tmp = GetNextNode(tmp, Dimention.Y);
                            continue;
                        }

                        // With Angle set, paragraphs with a positive angle are skipped.
                        if (Angle && Paragraph != null && Paragraph.Angle > 0)
                        {
                            tmp = GetNextNode(tmp, Dimention.Y);
                            continue;
                        }

                        // Accepts an element lying inside the bounds, one that the left bound
                        // cuts, or one that the right bound cuts, each tested through
                        // Compare.CompareX. Example: with bounds 100 to 200, elements at 150 to
                        // 180, 80 to 120 and 190 to 250 are kept, and one at 210 to 260 is not.
                        if (xComparer(left, elem.Location.Left) <= 0 && xComparer(right, elem.Location.Right) >= 0
                            && !natives.Contains((INativeElement)elem))
                        {
                            natives.Add((INativeElement)elem);
                        }
                        else if (xComparer(left, elem.Location.Left) > 0 && xComparer(left, elem.Location.Right) < 0
                            && !natives.Contains((INativeElement)elem))
                        {
                            natives.Add((INativeElement)elem);
                        }
                        else if (xComparer(right, elem.Location.Left) > 0 && xComparer(right, elem.Location.Right) < 0
                            && !natives.Contains((INativeElement)elem))
                        {
                            natives.Add((INativeElement)elem);
                        }
                    }
                }
                tmp = GetNextNode(tmp, Dimention.Y);
            }

            return natives;
        }

        /// <summary>
        /// Retrieves a list of paragraphs contained in a supplied location
        /// </summary>
        /// <param name="Location" />
        /// <returns>list of {TParagraph}</returns>
        public List<TParagraph> GetParagraphsInLocation(TLocation Location)
        {
            // Only fully contained paragraphs are returned.
            List<IDocumentElement> elements = GetElementsInLocation(Location);
            List<TParagraph> paragraphs = new List<TParagraph>();

            foreach (IDocumentElement elem in elements)
                if (elem is TParagraph)
                    paragraphs.Add(elem as TParagraph);

            return paragraphs;
        }

        /// <summary>
        /// Retrieves a list of paragraphs contained in a supplied location
        /// </summary>
        /// <param name="Location" />
        /// <param name="fullyInrange"></param>
        /// <returns>list of {TParagraph}</returns>
        public List<TParagraph> GetParagraphsInLocation(TLocation Location, bool fullyInRange)
        {
            List<IDocumentElement> elements = GetElementsInLocation(Location, fullyInRange);
            List<TParagraph> paragraphs = new List<TParagraph>();

            foreach (IDocumentElement elem in elements)
                if (elem is TParagraph)
                    paragraphs.Add(elem as TParagraph);

            return paragraphs;
        }

        /// <summary>
        /// Retrieves a list of keywords contained in a supplied location
        /// </summary>
        /// <param name="Location"></param>
        /// <returns></returns>
        public List<TKeyword> GetKeywordsInLocation(TLocation Location)
        {
            List<TKeyword> elements = new List<TKeyword>();
            List<IDocumentElement> elems = GetElementsInLocation(Location, ElementType.Keyword);

            foreach (IDocumentElement elem in elems)
                elements.Add(elem as TKeyword);

            return elements;
        }

        /// <summary>
        /// Retrieves a list of anchors contained in a supplied location
        /// </summary>
        /// <param name="Location"></param>
        /// <returns></returns>
        public List<TAnchor> GetAnchorsInLocation(TLocation Location)
        {
            List<TAnchor> elements = new List<TAnchor>();

            // Uses the anchor registry instead of page trees, so no page is loaded; only anchors
            // fully inside the location, within the 0.01 slack of ContainsBound, are returned, in
            // registry order.
            foreach (TAnchor a in m_anchors.Values)
                if (ContainsBound(Location, a.Location))
                    elements.Add(a);

            return elements;
        }

        /// <summary>
        /// Retrieves a list of words contained in a supplied location
        /// </summary>
        /// <param name="Location"></param>
        /// <returns></returns>
        public List<TWord> GetWordsInLocation(TLocation Location)
        {
            return GetWordsInLocation(Location, true);
        }

        /// <summary>
        /// Retrieves a list of words contained in a supplied location
        /// </summary>
        /// <param name="Location"></param>
        /// <param name="fullyInrange"></param>
        /// <returns></returns>
        public List<TWord> GetWordsInLocation(TLocation Location, bool fullyInRange)
        {
            // Finds paragraphs touching the location on each page, then filters their words one by
            // one, so a paragraph crossing the border contributes only its qualifying words.
            List<IDocumentElement> paragraphs = new List<IDocumentElement>();
            int startPage = Location.StartPage;
            // The end page is not clamped here, so it must name an existing page.
            int endPage = Location.EndPage;
            TLocation loc = new TLocation(Location.Top, Location.Left, Location.Bottom, Location.Right,
                Location.StartPage, Location.EndPage);

            for (int i = startPage; i <= endPage; i++)
            {
                if (i == startPage)
                    loc.Top = Location.Top;
                else loc.Top = Int32.MinValue;

                if (i == endPage)
                    loc.Bottom = Location.Bottom;
                else loc.Bottom = Int32.MaxValue;

                // Searches with fullyInRange false so paragraphs that only partly overlap are
                // found.
                paragraphs.AddRange(this[i].Search(loc, false, false, false));
            }

            List<TWord> words = new List<TWord>();

            // Fully in range search
            if (fullyInRange)
            {
                // Keeps words fully inside the location.
                foreach (IDocumentElement elem in paragraphs)
                {
                    if (!(elem is TParagraph)) continue;
                    foreach (TWord word in (elem as TParagraph).Words)
                        if (ContainsBound(Location, word.Location))
                            words.Add(word);
                }
            }
            // All the elements that are within this range or some part of them is within this range
            else
            {
                foreach (IDocumentElement elem in paragraphs)
                {
                    if (!(elem is TParagraph)) continue;
                    foreach (TWord word in (elem as TParagraph).Words)
                    {
                        // Keeps words that overlap the location at all, touching edges included.
                        if (ContainedFullyOrPartlyInBound(Location, word.Location))
                            words.Add(word);
                    }
                }
            }

            return words;
        }

        /// <summary>
        /// Retrieves a list of words contained in a supplied location, but without opening the pages where
        /// these words exist. Should be used by internal methods such as GetAllElementsByType(), which require
        /// speed rather than parser correctness.
        /// </summary>
        /// <param name="Location"></param>
        /// <returns></returns>
        public List<TWord> GetWordsInLocationDoNotOpen(TLocation Location)
        {
            // Same band search, reading loaded trees without locking, and keeping only words fully
            // inside.
            List<IDocumentElement> paragraphs = new List<IDocumentElement>();
            int startPage = Location.StartPage;
            int endPage = Location.EndPage;
            TLocation loc = new TLocation(Location.Top, Location.Left, Location.Bottom, Location.Right,
                Location.StartPage, Location.EndPage);

            for (int i = startPage; i <= endPage; i++)
            {
                if (i == startPage)
                    loc.Top = Location.Top;
                else loc.Top = Int32.MinValue;

                if (i == endPage)
                    loc.Bottom = Location.Bottom;
                else loc.Bottom = Int32.MaxValue;

                paragraphs.AddRange(m_Pages[i].Tree == null ? this[i].Search(loc, false, false, false) : m_Pages[i].Tree.Search(loc, false, false, false));
            }

            List<TWord> words = new List<TWord>();

            foreach (IDocumentElement elem in paragraphs)
            {
                if (!(elem is TParagraph))
                    continue;
                foreach (TWord word in (elem as TParagraph).Words)
                    if (ContainsBound(Location, word.Location))
                        words.Add(word);
            }

            return words;
        }
        #endregion

        #region Get Counts

        /// <summary>
        /// Returns the count of the type passed.
        /// </summary>
        /// <param name="Type"></param>
        /// <returns></returns>
        public int GetElementCountByType(Type Type)
        {
            // Maps the supported classes to their summed counters by exact type; any other type
            // gives -1.
            if (Type == typeof(TTable)) return TablesCount;
            else if (Type == typeof(TKeyword)) return KeywordsCount;
            else if (Type == typeof(TGraph)) return GraphsCount;
            else if (Type == typeof(TImage)) return ImagesCount;
            else if (Type == typeof(TParagraph)) return ParagraphsCount;
            else if (Type == typeof(TAnchor)) return AnchorsCount;
            else if (Type == typeof(TMetaTag)) return MetaTagsCount;
            else if (Type == typeof(TTextBox)) return TextBoxsCount;
            else if (Type == typeof(TWord)) return WordsCount;
            else return -1;
        }

        /// <summary>
        /// Retrieves the number of elements in the supplied location that are of a certain type
        /// </summary>
        /// <param name="Location"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public int GetElementCountInLocation(TLocation Location, ElementType etype)
        {
            // Builds the full filtered list only to count it.
            return GetElementsInLocation(Location, etype).Count;
        }
        #endregion

        #region GetNext/Prev Node

        /// <summary>
        /// Returns the image with the specified name or, if there is none, the graph with that name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public IDocumentElement GetImageGraphByName(string name)
        {
            // Images are tried first, so a graph that shares an image's name is not returned.
            IDocumentElement elem = GetImage(name);
            if (elem != null)
                return elem;
            else return GetGraph(name);
        }

        /// <summary>
        /// Gets the next node in the specified dimension. If the node is the last node, 
        /// finds and returns to you the first node in the next T2D tree
        /// </summary>
        /// <param name="node"></param>
        /// <param name="d"></param>
        /// <returns></returns>
        public T2DNode GetNextNode(T2DNode Node, Dimention d)
        {
            // Returns the in-order successor in dimension d. Each node keeps Left, Right and
            // Parent links per dimension, with nil sentinels below leaves and a null parent at the
            // root.
            int dim = (int)d;
            if (Node == null || Node.IsNill)
                return null;

            // With a right subtree, the successor is its leftmost node.
            if (!(Node.Right[dim].IsNill))
            {
                Node = Node.Right[dim];
                while (!(Node.Left[dim].IsNill))
                    Node = Node.Left[dim];
                return Node;
            }
            else
            {
                // At the root with no right subtree this node is the page maximum, so the
                // successor is the first node of the next page that has one.
                if (Node.Parent[dim] == null)
                {
                    T2DNode next = null;
                    for (int i = Node.Element.Location.StartPage + 1; i < PagesCount && next == null; i++)
                        next = GetFirstNodeByPage(i, d);
                    return next;
                }
                else if (Node.Parent[dim].Left[dim] == Node)
                    return Node.Parent[dim];
                else
                {
                    // Climbs while coming up from a right child; the first ancestor reached from a
                    // left child is the successor. Reaching the root means this node is the page
                    // maximum, and the search moves to following pages.
                    T2DNode Tmp = Node.Parent[dim];
                    while (Tmp != null)
                    {
                        if (Tmp.Parent[dim] == null) break;
                        if (Tmp.Parent[dim].Left[dim] == Tmp)
                            return Tmp.Parent[dim];
                        Tmp = Tmp.Parent[dim];
                    }

                    T2DNode next = null;
                    for (int i = Node.Element.Location.StartPage + 1; i < PagesCount && next == null; i++)
                        next = GetFirstNodeByPage(i, d);
                    return next;
                }
            }
        }

        /// <summary>
        /// Gets the next node in the specified dimension.
        /// If MultiPage is true and the node is the last node, finds and returns to you the first node in the next T2D tree
        /// </summary>
        /// <param name="node"></param>
        /// <param name="MultiPage"></param>
        /// <param name="d"></param>
        /// <returns></returns>
        public T2DNode GetNextNode(T2DNode Node, bool MultiPage, Dimention d)
        {
            // Same successor rule, but leaving the page is optional.
            int dim = (int)d;
            if (Node == null || Node.IsNill)
                return null;

            if (!(Node.Right[dim].IsNill))
            {
                Node = Node.Right[dim];
                while (!(Node.Left[dim].IsNill))
                    Node = Node.Left[dim];
                return Node;
            }
            else
            {
                if (Node.Parent[dim] == null)
                {
                    // Without MultiPage the page maximum has no successor.
                    if (!MultiPage)
                        return null;
                    else
                    {
                        // Skips following pages whose Y root is null; the indexer loads each page
                        // it checks.
                        int j = Node.Element.Location.StartPage + 1;
                        while (j < m_Pages.Count && this[j].RootY == null) 
                            j++;

                        if (j < m_Pages.Count)
                            return GetFirstNodeByPage(j, d);
                        else
                            return null;
                    }

                }
                else if (Node.Parent[dim].Left[dim] == Node)
                    return Node.Parent[dim];
                else
                {
                    // Climbs while coming from a right child; a remaining parent is the successor,
                    // otherwise control falls through to the page change below.
                    for (; Node.Parent[dim] != null &&
                        Node.Parent[dim].Right[dim] == Node; Node = Node.Parent[dim]) ;
                    if (Node.Parent[dim] != null) return Node.Parent[dim];
                }
            }

            if (!MultiPage)
                return null;

            int r = Node.Element.Location.StartPage + 1;
            while (r < m_Pages.Count && this[r].RootY == null) r++;
            if (r < m_Pages.Count)
                return GetFirstNodeByPage(r, d);
            else return null;
        }

        /// <summary>
        /// Gets the prev node in the specified dimension.
        /// If the node is the first node, finds and returns to you the last node in
        /// the previous T2D tree
        /// </summary>
        /// <param name="node"></param>
        /// <param name="d"></param>
        /// <returns></returns>
        public T2DNode GetPrevNode(T2DNode Node, Dimention d)
        {
            // Mirror of GetNextNode: returns the in-order predecessor, moving to the last node of
            // earlier non-empty pages from the page minimum.
            int dim = (int)d;
            if (Node == null || Node.IsNill)
                return null;

            // With a left subtree, the predecessor is its rightmost node.
            if (!(Node.Left[dim].IsNill))
            {
                Node = Node.Left[dim];
                while (!(Node.Right[dim].IsNill))
                    Node = Node.Right[dim];
                return Node;
            }
            else
            {
                // The root with no left subtree is the page minimum.
                if (Node.Parent[dim] == null)
                {
                    // Scans earlier pages backwards and returns the first last node found.
                    for (int i = Node.Element.Location.StartPage - 1; i >= 0; i--)                        
                    {
                        T2DNode n = GetLastNodeByPage(i, d);
                        if (n != null)
                            return n;
                    }
                    return null;
                }
                else if (Node.Parent[dim].Right[dim] == Node)
                    return Node.Parent[dim];
                else if (Node.Parent[dim].Left[dim] == Node)
                {
                    // Climbs while coming from a left child; the first ancestor reached from a
                    // right child is the predecessor, and reaching the root means this node was
                    // the page minimum.
                    for (; Node.Parent[dim] != null &&
                        Node.Parent[dim].Left[dim] == Node; Node = Node.Parent[dim]) ;
                    if (Node.Parent[dim] != null)
                        return Node.Parent[dim];
                    else if (Node.Element.Location.StartPage - 1 >= 0)
                    {
                        T2DNode Node1 = GetLastNodeByPage(Node.Element.Location.StartPage - 1, d);
                        // Steps back page by page; GetLastNodeByPage gives null for index -1,
                        // which ends the loop. Example: from page 3 with pages 2 and 1 empty, page
                        // 0's last node is returned.
                        for (int i = Node.Element.Location.StartPage - 1; Node1 == null && i >= 0; Node1 = GetLastNodeByPage(--i, d)) ;
                        return Node1;
                    }
                    else
                        return null;
                }
                else
                {
                    // Reached only when the parent links to neither child as this node.
                    return null; // nothing could be done?!
                }
            }
        }

        /// <summary>
        /// Returns the previous node if multipage is false,
        /// returns the last node from the previous page if multipage is true,
        /// or null if there such a page does not exists.
        /// </summary>
        /// <param name="Node"></param>
        /// <param name="Multipage"></param> 
        /// <param name="d"></param>
        /// <returns></returns>
        public T2DNode GetPrevNode(T2DNode Node, bool MultiPage, Dimention d)
        {
            // Same predecessor rule, but moving to earlier pages only when MultiPage is set.
            int dim = (int)d;
            if (Node == null || Node.IsNill)
                return null;

            if (!(Node.Left[dim].IsNill))
            {
                Node = Node.Left[dim];
                while (!(Node.Right[dim].IsNill))
                    Node = Node.Right[dim];
                return Node;
            }
            else
            {
                if (Node.Parent[dim] == null)
                    if (MultiPage)
                    {
                        // Empty pages are skipped, as in the branch below and in GetNextNode.
                        T2DNode Node1 = null;
                        for (int i = Node.Element.Location.StartPage - 1; Node1 == null && i >= 0; i--)
                            Node1 = GetLastNodeByPage(i, d);
                        return Node1;
                    }
                    else
                        return null;
                else if (Node.Parent[dim].Right[dim] == Node)
                    return Node.Parent[dim];
                else if (Node.Parent[dim].Left[dim] == Node)
                {
                    for (; Node.Parent[dim] != null &&
                        Node.Parent[dim].Left[dim] == Node; Node = Node.Parent[dim]) ;
                    if (Node.Parent[dim] != null)
                        return Node.Parent[dim];
                    else if (Node.Element.Location.StartPage - 1 >= 0 & MultiPage)
                    {
                        T2DNode Node1 = GetLastNodeByPage(Node.Element.Location.StartPage - 1, d);
                        for (int i = Node.Element.Location.StartPage - 1; Node1 == null && i >= 0; Node1 = GetLastNodeByPage(--i, d)) ;
                        return Node1;
                    }
                    else
                        return null;
                }
                else
                {
                    return null; // nothing could be done?!
                }
            }
        }

        /// <summary>
        /// Gets the next element which is under the supplied element in the same page and
        /// of the specified type or null if there is not one. In case there is no such element
        /// on the same page, looks and returns the first document element
        /// </summary>
        /// <param name="Element"></param>
        /// <param name="Type"></param>
        /// <returns></returns>
        public IDocumentElement GetBelowByType(IDocumentElement Element, Type Type, TTolerance Tolerance, Boolean IgnoreUsed)
        {
            // Looks downward in Y order from the element for the first element of the exact type
            // that is at least as wide as the element plus the left and right tolerances and is
            // aligned with it, stopping at the end of the element's band.
            if (Element == null)
                return null;
            //Find next node
            T2DNode Tmp = Element.TreeNode;
            // An element with no tree node has no successor, so the result is null.
            Tmp = GetNextNode(Tmp, Dimention.Y);
            if (Tmp == null)
                return null;

            do
            {
                IDocumentElement ToReturn = Tmp.Element;

                if (ToReturn.GetType() == Type)
                {
                    // Width rule. Example: an element 100 wide with side tolerances of 5 and 5
                    // needs a candidate at least 110 wide.
                    if (Element.Location.Width + Tolerance.Left + Tolerance.Right <= ToReturn.Location.Width)
                    {
                        // A candidate is rejected when it shares neither side edge with the
                        // element and either Centering is -1 or the centers differ by more than
                        // Centering. Example: element 100 to 200 and candidate 90 to 230 have
                        // centers 150 and 160; Centering 5 rejects it, Centering 15 accepts it.
                        bool CenteringCondition = false;
                        if (Element.Location.Left != ToReturn.Location.Left && Element.Location.Right != ToReturn.Location.Right
                              && (Tolerance.Centering == -1 || Math.Abs(Element.Location.Left + Element.Location.Width / 2 - (ToReturn.Location.Left + ToReturn.Location.Width / 2)) > Tolerance.Centering))
                            CenteringCondition = true;

                        if (!CenteringCondition)
                        {
                            if (!IgnoreUsed)
                                return ToReturn;
                            else
                            {
                                // With IgnoreUsed, a paragraph holding any word whose non-null
                                // parent is not a paragraph, metatag or keyword ends the search
                                // with null instead of being skipped.
                                if (ToReturn is TParagraph)
                                {
                                    foreach (TWord wrd in (ToReturn as TParagraph).Words)
                                        if (!((wrd.ParentElement is TParagraph) || (wrd.ParentElement is TMetaTag) || (wrd.ParentElement is TKeyword)) && wrd.ParentElement != null)
                                            return null;
                                }
                                return ToReturn;
                            }

                        }
                    }
                }

                // Continues on the element's end page while a node's Y value is less than the
                // element's bottom plus Tolerance.Bottom. Example: bottom 300 with tolerance 20
                // scans nodes up to a value of 320.
                Tmp = GetNextNode(Tmp, Dimention.Y);
            }
            while(Tmp != null && Tmp.Element.Location.StartPage == Element.Location.EndPage && Element.Location.Bottom > Tmp.Value(Dimention.Y) - Tolerance.Bottom);
            return null;
        }


        /// <summary>
        /// Gets the next element which is under the supplied element in the same page and
        /// of the specified type for FRP or null if there is not one. In case there is no such element
        /// on the same page, looks to last document element
        /// </summary>
        /// <param name="Element"></param>
        /// <param name="Type"></param>
        /// <returns></returns>
        public IDocumentElement GetBelowByTypeFRP(IDocumentElement Element, Type Type, TTolerance Tolerance, Boolean IgnoreUsed)
        {
            // Looks for the first element of the exact type that starts within Tolerance.Bottom
            // below the element on its start page and whose left edge lies within Tolerance.Left
            // of the element's right edge.
            if (Element == null)
                return null;
            //Find next node
            T2DNode Tmp = Element.TreeNode;
            Tmp = GetNextNode(Tmp, Dimention.Y);

            // First skips nodes on the element's end page whose top is above its bottom, which is
            // the element's own row.
            while (Tmp != null && Tmp.Element.Location.StartPage == Element.Location.EndPage && Tmp.Element.Location.Top < Element.Location.Bottom)
            {
                Tmp = GetNextNode(Tmp, Dimention.Y);
            }
           
            while (Tmp != null)
            {
                IDocumentElement ToReturn = Tmp.Element;

                if (ToReturn.GetType() == Type)
                {
                    // The first element of the type that is too far below, or on another page,
                    // ends the search with null; one that fails only the horizontal test is passed
                    // over.
                    if ((ToReturn.Location.Top - Element.Location.Bottom) < Tolerance.Bottom && ToReturn.Location.StartPage == Element.Location.StartPage)
                    {
                        // Example: a right edge of 200 with Tolerance.Left 5 accepts a left edge
                        // from 195 to 205.
                        if (Math.Abs(Element.Location.Right - ToReturn.Location.Left) <= Tolerance.Left)
                        {
                            if (!IgnoreUsed)
                                return ToReturn;
                            else
                            {
                                if (ToReturn is TParagraph)
                                {
                                    foreach (TWord wrd in (ToReturn as TParagraph).Words)
                                        if (!((wrd.ParentElement is TParagraph) || (wrd.ParentElement is TMetaTag) || (wrd.ParentElement is TKeyword)) && wrd.ParentElement != null)
                                            return null;
                                }
                                return ToReturn;
                            }
                        }
                    }
                    else
                        return null;
                }

                Tmp = GetNextNode(Tmp, Dimention.Y);
            }
            return null;
        }


        /// <summary>
        /// Gets the next element which is above the supplied element in the same page and
        /// of the specified type or null if there is not one
        /// </summary>
        /// <param name="Element"></param>
        /// <param name="Type"></param>
        /// <returns></returns>
        public IDocumentElement GetAboveByType(IDocumentElement Element, Type Type, TTolerance Tolerance, Boolean IgnoreUsed)
        {
            // Walks upward in Y order for the nearest element of the exact type within
            // Tolerance.Top above the element on its start page, no wider than the element plus
            // the side tolerances, and aligned by the same edge-or-center rule as GetBelowByType.
            if (Element == null)
                return null;

            T2DNode Tmp = Element.TreeNode;
            Tmp = GetPrevNode(Tmp, Dimention.Y);
            while (Tmp != null)
            {
                IDocumentElement ToReturn = Tmp.Element;
                if (ToReturn.GetType() == Type)
                {
                    // The first element of the type that is too far above, or on another page,
                    // ends the search with null; width or alignment failures are passed over.
                    if ((Element.Location.Top - ToReturn.Location.Bottom) <= Tolerance.Top &&
                        ToReturn.Location.StartPage == Element.Location.StartPage)
                    {
                        if (Element.Location.Width + Tolerance.Left + Tolerance.Right >= ToReturn.Location.Width)
                        {
                            bool CenteringCondition = false;
                            if (Element.Location.Left != ToReturn.Location.Left && Element.Location.Right != ToReturn.Location.Right
                                && (Tolerance.Centering == -1 || Math.Abs(Element.Location.Left + Element.Location.Width / 2 -
                                    (ToReturn.Location.Left + ToReturn.Location.Width / 2)) > Tolerance.Centering))
                                CenteringCondition = true;

                            if (!CenteringCondition)
                            {
                                if (!IgnoreUsed)
                                {
                                    return ToReturn;
                                }
                                else
                                {
                                    if (ToReturn is TParagraph)
                                    {
                                        // Here only paragraph and metatag parents count as free,
                                        // so a word held by a keyword makes the candidate used and
                                        // ends the search with null.
                                        foreach (TWord wrd in (ToReturn as TParagraph).Words)
                                            if (!((wrd.ParentElement is TParagraph) || (wrd.ParentElement is TMetaTag)) && wrd.ParentElement != null)
                                                return null;
                                    }
                                    return ToReturn;
                                }
                            }
                        }
                    }
                    else
                        return null;
                }

                Tmp = GetPrevNode(Tmp, Dimention.Y);
            }
            return null;
        }

        /// <summary>
        /// Gets the node which is left to the specified element
        /// </summary>
        /// <param name="Element"></param>
        /// <param name="Type"></param>
        /// <param name="MergingTolerance"></param>
        /// <returns></returns>
        public IDocumentElement GetLeftByType(IDocumentElement Element, Type Type, TTolerance Tolerance, Boolean IgnoreUsed)
        {
            // Walks backwards in X order for an element of the exact type within Tolerance.Left to
            // the left on the same start page, no taller than the element plus the top and bottom
            // tolerances, and aligned by a top or bottom edge or the vertical center.
            if (Element == null)
                return null;

            //Find next node
            T2DNode Tmp = Element.TreeNode;
            Tmp = GetPrevNode(Tmp, Dimention.X);
            while (Tmp != null)
            {
                IDocumentElement ToReturn = Tmp.Element;
                if (ToReturn.GetType() == Type)
                {
                    // A same-type element whose horizontal gap exceeds Tolerance.Left, or that is
                    // on another page, ends the search with null.
                    if ((Element.Location.Left - ToReturn.Location.Right)
                        <= Tolerance.Left && ToReturn.Location.StartPage == Element.Location.StartPage)
                    {
                        if (Element.Location.Height + Tolerance.Top + Tolerance.Bottom >= ToReturn.Location.Height)
                        {
                            bool CenteringCondition = false;
                            // Example: an element from 100 to 120 (center 110) and a candidate
                            // from 98 to 126 (center 112) share no edge; Centering 1 rejects it
                            // and Centering 3 accepts it.
                            if (Element.Location.Top != ToReturn.Location.Top && Element.Location.Bottom != ToReturn.Location.Bottom
                                        && (Tolerance.Centering == -1 ||
                                            Math.Abs(Element.Location.Top + Element.Location.Height / 2 -
                                                (ToReturn.Location.Top + ToReturn.Location.Height / 2)) > Tolerance.Centering))
                                CenteringCondition = true;

                            if (!CenteringCondition)
                            {
                                if (!IgnoreUsed)
                                {
                                    return ToReturn;
                                }
                                else
                                {
                                    if (ToReturn is TParagraph)
                                    {
                                        foreach (TWord wrd in (ToReturn as TParagraph).Words)
                                            if (!((wrd.ParentElement is TParagraph) || (wrd.ParentElement is TMetaTag)) && wrd.ParentElement != null)
                                                return null;
                                    }
                                    return ToReturn;
                                }
                            }
                        }
                    }
                    else
                        return null;
                }

                Tmp = GetPrevNode(Tmp, Dimention.X);
            }
            return null;
        }

        /// <summary>
        /// Gets the node which is right to the specified element
        /// </summary>
        /// <param name="Element"></param>
        /// <param name="Type"></param>
        /// <param name="Tolerance"></param>
        /// <returns></returns>
        public IDocumentElement GetRightByType(IDocumentElement Element, Type Type, TTolerance Tolerance, Boolean IgnoreUsed)
        {
            // Gathers every element of the exact type that starts just right of the element within
            // its row and returns the first of them by row order.
            if (Element == null)
                return null;

            T2DNode Begin = Element.TreeNode;
            // Starts at the first Y node at or after the element's top less Tolerance.Top on its
            // start page.
            Begin = FindBeginNode(Element.Location.Top - Tolerance.Top, Element.Location.StartPage, Dimention.Y);
            T2DNode Prev = GetPrevNode(Begin, Dimention.Y);
            // Steps back over earlier nodes while they overlap the element vertically across
            // pages, so tall elements that begin above the row are also seen.
            while (Prev != null && Element.Location.StartPage <= Prev.Element.Location.EndPage
                && Prev.Element.Location.StartPage <= Element.Location.EndPage &&
                (Prev.Element.Location.EndPage != Element.Location.StartPage || Element.Location.Top <= Prev.Element.Location.Bottom)
                && (Prev.Element.Location.StartPage != Element.Location.EndPage || Prev.Element.Location.Top <= Element.Location.Bottom))
            {
                Begin = Prev;
                Prev = GetPrevNode(Prev, Dimention.Y);
            }

            // No begin node, as on an empty page, gives null.
            if (Begin == null)
                return null;

            List<IDocumentElement> Tmp = new List<IDocumentElement>();

            do
            {
                IDocumentElement ToReturn = Begin.Element;
                if (ToReturn.GetType() == Type)
                {
                    // The candidate's left edge must lie from the element's right edge up to, but
                    // not including, that edge plus Tolerance.Right. Example: a right edge of 200
                    // with Tolerance.Right 30 accepts a left edge from 200 to just below 230.
                    if ((Element.Location.Right <= ToReturn.Location.Left) &&
                        (Element.Location.Right + Tolerance.Right > Begin.Element.Location.Left))
                    {
                        // The candidate may not end more than Tolerance.Bottom below the element
                        // and must share its top or bottom, or have its center within Centering
                        // when Centering is not -1.
                        if (ToReturn.Location.Bottom <= Element.Location.Bottom + Tolerance.Bottom &&
                            (!(Element.Location.Top != ToReturn.Location.Top && Element.Location.Bottom != ToReturn.Location.Bottom) ||
                                  (Tolerance.Centering != -1 && Math.Abs(Element.Location.Top + Element.Location.Height / 2 -
                                                    (ToReturn.Location.Top + ToReturn.Location.Height / 2)) <= Tolerance.Centering)))
                        {
                            if (!IgnoreUsed)
                                Tmp.Add(ToReturn);
                            else
                            {
                                // With IgnoreUsed, a paragraph holding a word whose non-null
                                // parent is not a paragraph, metatag or keyword is left out and
                                // the scan goes on.
                                bool Flag = true;
                                if (ToReturn is TParagraph)
                                {
                                    foreach (TWord wrd in (ToReturn as TParagraph).Words)
                                        if (!((wrd.ParentElement is TParagraph) || (wrd.ParentElement is TMetaTag) || (wrd.ParentElement is TKeyword)) && wrd.ParentElement != null)
                                        {
                                            Flag = false;
                                            break;
                                        }
                                }
                                if (Flag)
                                    Tmp.Add(ToReturn);
                            }
                        }
                    }
                }
                // Uses the same band end as GetBelowByType.
                Begin = GetNextNode(Begin, Dimention.Y);
            }

            while (Begin != null && Element.Location.StartPage == Begin.Element.Location.EndPage && Element.Location.Bottom > Begin.Value(Dimention.Y) - Tolerance.Bottom);

            if (Tmp.Count == 0)
                return null;
            else
            {
                // The row sort makes the result the first candidate in reading order, not the
                // first one found.
                Tmp.Sort(Compare.CompareByRows);
                return Tmp[0];
            }
        }

        /// <summary>
        /// Walks backward across pages to the nearest element that is an instance of the type,
        /// subclasses included; an element with no tree node gives null.
        /// </summary>
        public IDocumentElement GetPrevByType(IDocumentElement Element, Type Type, Dimention d)
        {
            if (Element == null)
                return null;

            //Find prev node
            T2DNode Tmp = Element.TreeNode;
            Tmp = GetPrevNode(Tmp, true, d);
            while (Tmp != null)
            {
                if (Type.IsInstanceOfType(Tmp.Element))
                    return Tmp.Element;
                Tmp = GetPrevNode(Tmp, true, d);
            }
            return null;
        }

        /// <summary>
        /// Forward counterpart of GetPrevByType.
        /// </summary>
        public IDocumentElement GetNextByType(IDocumentElement Element, Type Type, Dimention d)
        {
            if (Element == null)
                return null;

            T2DNode Tmp = Element.TreeNode;
            Tmp = GetNextNode(Tmp, true, d);
            while (Tmp != null)
            {
                if (Type.IsInstanceOfType(Tmp.Element))
                    return Tmp.Element;
                Tmp = GetNextNode(Tmp, true, d);
            }
            return null;
        }

        /// <summary>
        /// Returns the next element that is neither a paragraph nor a metatag, crossing pages.
        /// </summary>
        public IDocumentElement GetNextElement(IDocumentElement Element, Dimention d)
        {
            if (Element == null)
                return null;
            T2DNode CurrNode = Element.TreeNode;
            if (CurrNode == null)
                return null;

            CurrNode = GetNextNode(CurrNode, d);
            while (CurrNode != null)
            {
                IDocumentElement elem = CurrNode.Element;
                if (elem.GetType() != typeof(TParagraph) && elem.GetType() != typeof(TMetaTag))
                    return elem;
                if (CurrNode != null)
                    CurrNode = GetNextNode(CurrNode, d);
            }
            return null;
        }

        /// <summary>
        /// Backward counterpart of GetNextElement.
        /// </summary>
        public IDocumentElement GetPrevElement(IDocumentElement Element, Dimention d)
        {
            if (Element == null)
                return null;
            //Find prev node
            T2DNode Tmp = Element.TreeNode;
            Tmp = GetPrevNode(Tmp, d);
            while (Tmp != null)
            {
                IDocumentElement elem = Tmp.Element;
                if (elem.GetType() != typeof(TParagraph) && elem.GetType() != typeof(TMetaTag))
                    return elem;
                Tmp = GetPrevNode(Tmp, d);
            }
            return null;
        }

        public IDocumentElement GetPrevElementForAnchors(Type type, float Coordinate, int PageIndex, Dimention d)
        {
            // PageIndex may equal PagesCount and still pass this guard; the search then starts
            // from the bottom of the last page.
            if (PageIndex < 0 || PageIndex > PagesCount)
                return null;
            // Starts at the given page, or at the last page when PageIndex equals the page count,
            // then steps back to the nearest page whose start counter for the type is not zero.
            int StartPage = Math.Min(PageIndex, PagesCount - 1);
            while (StartPage >= 0 && m_Pages[StartPage].ElementCounts.GetCount(type) == 0)
                StartPage--;
            if (StartPage >= 0)
            {
                // On a page other than the one requested, the search starts from the page bottom.
                if (StartPage != PageIndex)
                    Coordinate = Int32.MaxValue;

                // FindEndNode gives the last node at or before the coordinate, and the walk goes
                // back on that page only to the first node of the exact type. Example: asking on
                // page 4 when only page 2 has tables returns the last table in Y order on page 2.
                T2DNode Node = FindEndNode(Coordinate, StartPage, d);
                for (;
                    Node != null && Node.Element.GetType() != type; Node = GetPrevNode(Node, false, d)) ;
                if (Node != null && Node.Element.GetType() == type)
                    return Node.Element;
            }
            return null;
        }

        public IDocumentElement GetNextElementForAnchors(Type type, float Coordinate, int PageIndex, Dimention d)
        {
            if (PageIndex < 0 || PageIndex > PagesCount)
                return null;
            // Steps forward to the nearest page with a non-zero counter; PageIndex equal to the
            // page count yields null.
            int StartPage = PageIndex;
            while (StartPage < PagesCount && m_Pages[StartPage].ElementCounts.GetCount(type) == 0)
                StartPage++;
            if (StartPage < PagesCount)
            {
                // On a later page the search starts from its top.
                if (StartPage != PageIndex)
                    Coordinate = 0;

                // FindBeginNode gives the first node at or after the coordinate, and the walk goes
                // forward on that page only.
                T2DNode node = FindBeginNode(Coordinate, StartPage, d);

                for (;
                    node != null && node.Element.GetType() != type; node = GetNextNode(node, false, d)) ;
                if (node != null && node.Element.GetType() == type)
                    return node.Element;
            }
            return null;
        }

        public IDocumentElement GetFirstElement(Dimention d)
        {
            for (T2DNode n = GetFirstNodeByPage(0, d); n != null; n = GetNextNode(n, d))
            {
                IDocumentElement elem = n.Element;
                if (elem.GetType() != typeof(TParagraph) && elem.GetType() != typeof(TMetaTag))
                    return elem;
            }
            return null;
        }

        /// <summary>
        /// Retrieves the first paragraph
        /// </summary>
        /// <returns></returns>
        public TParagraph GetFirstParagraph(Dimention d)
        {
            // Returns the first element of the exact paragraph class in d order.
            for (T2DNode n = GetFirstNodeByPage(0, d); n != null; n = GetNextNode(n, d))
            {
                IDocumentElement elem = n.Element;
                if (elem.GetType() == typeof(TParagraph))
                    return (TParagraph)elem;
            }
            return null;
        }

        public TParagraph GetFirstParagraphInLocation(TLocation Loc, Dimention d)
        {
            for (int i = Loc.StartPage; i <= Loc.EndPage; i++)
            {
                TLocation location = new TLocation(i == Loc.StartPage ? Loc.Top : 0,
                    Loc.Left, i == Loc.EndPage ? Loc.Bottom : Int32.MaxValue,
                    Loc.Right, i, i);
                List<TParagraph> paragraphs = GetParagraphsInLocation(location);
                TParagraph firstP = null;
                float smallest = float.MaxValue;
                float smallestPage = float.MaxValue;
                foreach (TParagraph p in paragraphs)
                    if (p.Location.StartPage < smallestPage)
                    {
                        firstP = p;
                        smallest = p.TreeNode.Value(d);
                        smallestPage = p.Location.StartPage;
                    }
                    else if (p.Location.StartPage == smallestPage)
                        if (p.TreeNode.Value(d) < smallest)
                        {
                            firstP = p;
                            smallest = p.TreeNode.Value(d);
                            smallestPage = p.Location.StartPage;
                        }
                        else if (p.TreeNode.Value(Dimention.X) <= firstP.TreeNode.Value(Dimention.X) &&
                            p.TreeNode.Value(Dimention.Y) <= firstP.TreeNode.Value(Dimention.Y))
                        {
                            firstP = p;
                            smallest = p.TreeNode.Value(d);
                            smallestPage = p.Location.StartPage;
                        }
                if (firstP != null)
                    return firstP;
            }
            return null;
        }

        public TParagraph GetLastParagraph(Dimention d)
        {
            for (int i = PagesCount - 1; i >= 0; i--)
                for (T2DNode n = GetLastNodeByPage(i, d); n != null; n = GetPrevNode(n, d))
                    if (n.Element is TParagraph) return n.Element as TParagraph;

            return null;
        }

        /// <summary>
        /// Gets the first node by page
        /// </summary>
        /// <param name="PageIndex"></param>
        /// <returns></returns>
        public T2DNode GetFirstNodeByPage(int PageIndex, Dimention d)
        {
            return GetFirstNodeByPage(PageIndex, true, d);
        }

        /// <summary>
        /// Gets the first node by page
        /// </summary>
        /// <param name="PageIndex"></param>
        /// <returns></returns>
        public T2DNode GetFirstNodeByPage(int PageIndex, bool GetNextPage, Dimention d)
        {
            if (PageIndex < 0 || PageIndex >= m_Pages.Count)
                return null;

            T2DNode node = (this[PageIndex]).Root(d);

            while (GetNextPage && PageIndex + 1 < m_Pages.Count && (node == null || node.IsNill))
                node = (this[++PageIndex]).Root(d);

            if (node == null || node.IsNill)
                return null;

            while (!(node.Left[(int)d].IsNill))
                node = node.Left[(int)d];

            return node;
        }

        public T2DNode GetLastNodeByPage(int PageIndex, Dimention d)
        {
            if (PageIndex < 0 || PageIndex >= m_Pages.Count)
                return null;

            T2DNode node = (this[PageIndex]).Root(d);
            if (node == null || node.IsNill)
                return null;

            while (!node.Right[(int)d].IsNill)
                node = node.Right[(int)d];

            return node;
        }

        public TYCoordinate GetFirstCoordinateByPage(int PageIndex, Dimention d)
        {
            T2DNode FirstNode = GetFirstNodeByPage(PageIndex, d);
            if (FirstNode == null)
                return null;

            return new TYCoordinate(FirstNode.Value(d), FirstNode.Element.Location.StartPage);
        }

        public TWord GetNextWord(TWord wrd, Dimention d)
        {
            if (wrd == null)
                return null;

            TParagraph Paragraph = wrd.ParentParagraph as TParagraph;
            int index = Paragraph.Words.IndexOf(wrd);
            if ((index != -1) && (index + 1 < Paragraph.Words.Count))
                return Paragraph.Words[index + 1];                        

            T2DNode prnt = Paragraph.TreeNode;
            if (prnt == null) return null;
            prnt = GetNextNode(prnt, d);
            while (prnt != null)
            {
                if (prnt.Element is TParagraph)
                {
                    TParagraph par = prnt.Element as TParagraph;
                    if (par.Words.Count > 0)
                        return par.Words[0];
                }
                if(prnt != null)
                    prnt = GetNextNode(prnt, d);
            }
            return null;
        }

        /// <summary>
        /// Finds and returns to you a list which contains all the paragraphs, 
        /// which are on the same top coordinates w be the YMergingTolerance
        /// </summary>
        /// <param name="NodeBegin"></param>
        /// <param name="YMergeTolerance"></param>
        /// <param name="OnlyRowsWithNoOtherElements"></param>
        /// <param name="StartNode"></param>
        /// <param name="EndNode"></param>
        /// <param name="FilteredSubStrings"></param>
        /// <returns></returns>
        public List<TParagraph> GetParagraphsRow(T2DNode NodeBegin, float YMergeTolerance, bool OnlyRowsWithNoOtherElements, out T2DNode StartNode, out T2DNode EndNode, String[] FilteredSubStrings, TTableReconstructionHints RH)
        {
            List<IDocumentElement> ForeignElems = new List<IDocumentElement>();
            return GetParagraphsRow(NodeBegin, YMergeTolerance, OnlyRowsWithNoOtherElements, out StartNode, out EndNode, ForeignElems, -1, -1, FilteredSubStrings, RH);
        }

        /// <summary>
        /// Gets the paragraphs row.
        /// </summary>
        /// <param name="NodeBegin">The node begin.</param>
        /// <param name="YMergeTolerance">The Y merge tolerance.</param>
        /// <param name="OnlyRowsWithNoOtherElements">if set to <c>true</c> [only rows with no other elements].</param>
        /// <param name="StartNode">The start node.</param>
        /// <param name="EndNode">The end node.</param>
        /// <param name="ForeignElems"></param>
        /// <param name="LeftBound"></param>
        /// <param name="RightBound"></param>
        /// <param name="FilteredSubStrings"></param>
        public List<TParagraph> GetParagraphsRow(T2DNode NodeBegin, float YMergeTolerance, bool OnlyRowsWithNoOtherElements, out T2DNode StartNode, out T2DNode EndNode, List<IDocumentElement> ForeignElems, float LeftBound, float RightBound, String[] FilteredSubStrings, TTableReconstructionHints RH)
        {
            List<TParagraph> Paragraphs = new List<TParagraph>();

            IDocumentElement Elem = null;
            T2DNode TmpBegin = NodeBegin,
                    TmpEnd;

            ForeignElems.Clear();
            List<TTable> whattables = new List<TTable>();

            while (TmpBegin != null)
            {
                if (TmpBegin.Element is TTable)
                    whattables.Add(TmpBegin.Element as TTable);

                IDocumentElement tmpElem = TmpBegin.Element;

                if ((LeftBound == -1 || (tmpElem.Location.Left >= LeftBound &&
                    tmpElem.Location.Right <= RightBound)))
                {
                    if (tmpElem is TParagraph)
                    {
                        if (FilteredSubStrings.Length > 0)
                        {
                            TParagraph tmpPrg = tmpElem as TParagraph;
                            String strWithSpaces = tmpPrg.ToStringWithSpaces();
                            foreach (String fltr in FilteredSubStrings)
                                strWithSpaces = strWithSpaces.Replace(fltr, "");
                            if (String.IsNullOrEmpty(strWithSpaces.Trim()))
                            {
                                TmpBegin = GetNextNode(TmpBegin, Dimention.Y);
                                continue;
                            }
                        }
                        // Found a TParagraph - we're done
                        break;
                    }
                }

                TmpBegin = GetNextNode(TmpBegin, Dimention.Y);
            }

            if (TmpBegin == null)
            {
                StartNode = null;
                EndNode = null;
                return Paragraphs;
            }

            // Load any included tables and tables that end on this row in the ForeignElems parameter
            foreach (TTable t in whattables)
                // We can use this simple comparison,
                // because this block is executed before TmpBegin gets walked through the document
                // all the while checking if it's TParagraph in terms of Y coordinate,
                // TmpBegin is TParagraph and is therefore the highest element whose coords are 100% sure
                if ((t.Location.EndPage > TmpBegin.Element.Location.StartPage)
                    || (t.Location.EndPage == TmpBegin.Element.Location.StartPage && t.Location.Bottom >= TmpBegin.Element.Location.Top))
                    ForeignElems.Add(t);

            TmpEnd = GetNextNode(TmpBegin, Dimention.Y);

            /* if we've hit something that's beyond the current table boundaries
             * then TmpEnd needs to be pushed more right or left -- we don't want
             * any exception related stuff that originates with x coordinates beyond
             * the table's x coordinates limit
             */
            if (RH.HorizontallyBound)
                while (TmpEnd != null && (TmpEnd.Element.Location.Right < RH.CreationBoundaries.Left ||
                    RH.CreationBoundaries.Right < TmpEnd.Element.Location.Left))
                    TmpEnd = GetNextNode(TmpEnd, Dimention.Y);

            if (FilteredSubStrings.Length > 0)
                while (TmpEnd != null)
                {
                    if (!(TmpEnd.Element is TParagraph))
                        break;
                    TParagraph tmpPrg = TmpEnd.Element as TParagraph;
                    String strWithSpaces = tmpPrg.ToStringWithSpaces();
                    foreach (String fltr in FilteredSubStrings)
                        strWithSpaces = strWithSpaces.Replace(fltr, "");
                    if (!String.IsNullOrEmpty(strWithSpaces.Trim()))
                        break;
                    TmpEnd = GetNextNode(TmpEnd, Dimention.Y);

                    if (RH.HorizontallyBound)
                        while (TmpEnd != null && (TmpEnd.Element.Location.Right < RH.CreationBoundaries.Left ||
                            RH.CreationBoundaries.Right < TmpEnd.Element.Location.Left))
                            TmpEnd = GetNextNode(TmpEnd, Dimention.Y);
                }

            // Add all the paragraphs that are on the same top line as TmpBegin
            while (TmpEnd != null && TmpBegin.Element.Location.StartPage == TmpEnd.Element.Location.StartPage
                && TmpEnd.Element.Location.Top < TmpBegin.Element.Location.Bottom)
            {
                TmpEnd = GetNextNode(TmpEnd, Dimention.Y);

                /* if we've hit something that's beyond the current table boundaries
                 * then TmpEnd needs to be pushed more right or left -- we don't want
                 * any exception related stuff that originates with x coordinates beyond
                 * the table's x coordinates limit
                 */
                if (RH.HorizontallyBound)
                    while (TmpEnd != null && (TmpEnd.Element.Location.Right < RH.CreationBoundaries.Left ||
                        RH.CreationBoundaries.Right < TmpEnd.Element.Location.Left))
                        TmpEnd = GetNextNode(TmpEnd, Dimention.Y);

                if (FilteredSubStrings.Length > 0)
                    while (TmpEnd != null)
                    {
                        if (!(TmpEnd.Element is TParagraph))
                            break;
                        TParagraph tmpPrg = TmpEnd.Element as TParagraph;
                        String strWithSpaces = tmpPrg.ToStringWithSpaces();
                        foreach (String fltr in FilteredSubStrings)
                            strWithSpaces = strWithSpaces.Replace(fltr, "");
                        if (!String.IsNullOrEmpty(strWithSpaces.Trim()))
                            break;
                        TmpEnd = GetNextNode(TmpEnd, Dimention.Y);

                        if (RH.HorizontallyBound)
                            while (TmpEnd != null && (TmpEnd.Element.Location.Right < RH.CreationBoundaries.Left ||
                                RH.CreationBoundaries.Right < TmpEnd.Element.Location.Left))
                                TmpEnd = GetNextNode(TmpEnd, Dimention.Y);
                    }
            }

            int CurrentPageIndex = TmpBegin.Element.Location.StartPage;
            float SavedEnd = -1;
            float LastEndPage = -1;
            while (TmpBegin != TmpEnd && (TmpBegin.Element.Location.StartPage == CurrentPageIndex ||
                Paragraphs.Count == 0))
            {
                Elem = TmpBegin.Element;

                if ((LeftBound == -1 ||
                    (Elem.Location.Left >= LeftBound &&
                    Elem.Location.Right <= RightBound)))
                {
                    if (Elem is TParagraph && !Elem.ElementFlags.IsHeader && !Elem.ElementFlags.IsFooter)
                    {
                        if (Elem.Location.Top < SavedEnd && LastEndPage == Elem.Location.StartPage)
                        {
                            // We've already added all paragraphs that match 
                            //YMergeTolerance
                        }
                        else
                        {
                            TParagraph tmpPrg = Elem as TParagraph;
                            if (FilteredSubStrings.Length > 0)
                            {
                                String strWithSpaces = tmpPrg.ToStringWithSpaces();
                                foreach (String fltr in FilteredSubStrings)
                                    if (strWithSpaces.Contains(fltr))
                                        strWithSpaces = strWithSpaces.Replace(fltr, "");
                                if (String.IsNullOrEmpty(strWithSpaces.Trim()))
                                    tmpPrg = null;
                            }
                            if (tmpPrg != null)
                                Paragraphs.Add(tmpPrg);

                            // We add all the elements that are on the same row but have greater Bottom than the last 
                            // element we've added
                            while (TmpEnd != null && TmpBegin.Element.Location.StartPage == TmpEnd.Element.Location.StartPage
                                && TmpEnd.Value(Dimention.Y) <= Elem.Location.Bottom)
                            {
                                TmpEnd = GetNextNode(TmpEnd, Dimention.Y);

                                if (RH.HorizontallyBound)
                                    while (TmpEnd != null && (TmpEnd.Element.Location.Right < RH.CreationBoundaries.Left ||
                                        RH.CreationBoundaries.Right < TmpEnd.Element.Location.Left))
                                        TmpEnd = GetNextNode(TmpEnd, Dimention.Y);

                                if (FilteredSubStrings.Length > 0)
                                    while (TmpEnd != null)
                                    {
                                        if (!(TmpEnd.Element is TParagraph))
                                            break;
                                        tmpPrg = TmpEnd.Element as TParagraph;
                                        String strWithSpaces = tmpPrg.ToStringWithSpaces();
                                        foreach (String fltr in FilteredSubStrings)
                                            strWithSpaces = strWithSpaces.Replace(fltr, "");
                                        if (!String.IsNullOrEmpty(strWithSpaces.Trim()))
                                            break;
                                        TmpEnd = GetNextNode(TmpEnd, Dimention.Y);

                                        if (RH.HorizontallyBound)
                                            while (TmpEnd != null && (TmpEnd.Element.Location.Right < RH.CreationBoundaries.Left ||
                                                RH.CreationBoundaries.Right < TmpEnd.Element.Location.Left))
                                                TmpEnd = GetNextNode(TmpEnd, Dimention.Y);
                                    }
                            }
                        }
                        if (Elem.Angle != 0)
                        {
                            Paragraphs.Clear();
                            if (LastEndPage == Elem.Location.EndPage)
                                SavedEnd = Math.Max(Elem.Location.Bottom, SavedEnd);
                            else
                                SavedEnd = Elem.Location.Bottom;
                            LastEndPage = Elem.Location.EndPage;
                        }
                    }
                    else if (Elem is TKeyword || Elem is TTable || Elem is TAnchor)
                    {
                        if (OnlyRowsWithNoOtherElements)
                        {
                            Paragraphs.Clear();
                            if (LastEndPage == Elem.Location.EndPage)
                                SavedEnd = Math.Max(Elem.Location.Bottom, SavedEnd);
                            else
                                SavedEnd = Elem.Location.Bottom;
                            LastEndPage = Elem.Location.EndPage;
                        }
                        ForeignElems.Add(Elem);
                    }
                }

                TmpBegin = GetNextNode(TmpBegin, Dimention.Y);

                if (FilteredSubStrings.Length > 0) 
                    while(TmpBegin != null)
                    {
                        if(!(TmpBegin.Element is TParagraph))
                            break;
                        TParagraph tmpPrg = TmpBegin.Element as TParagraph;
                        String strWithSpaces = tmpPrg.ToStringWithSpaces();
                        foreach (String fltr in FilteredSubStrings)
                            strWithSpaces = strWithSpaces.Replace(fltr, "");
                        if (!String.IsNullOrEmpty(strWithSpaces.Trim()))
                            break;
                        TmpBegin = GetNextNode(TmpBegin, Dimention.Y);
                    }

                // In the case this is the last Paragraph - automatically move 
                // TmpEnd to the next document element
                if (TmpBegin == TmpEnd)
                {
                    // In the case TmpBegin is on the next page and isn't adjacent in
                    // y-coordinate to the first row, end the loop and return what's 
                    // on the current page
                    if (TmpBegin != null && TmpBegin.Element.Location.StartPage != CurrentPageIndex
                        && Paragraphs.Count != 0)
                    {
                        break;
                    }

                    T2DNode Tmp = GetNextNode(TmpEnd, Dimention.Y);

                    if (RH.HorizontallyBound)
                        while (Tmp != null && (Tmp.Element.Location.Right < RH.CreationBoundaries.Left ||
                            RH.CreationBoundaries.Right < Tmp.Element.Location.Left))
                            Tmp = GetNextNode(Tmp, Dimention.Y);

                    if (FilteredSubStrings.Length > 0)
                        while (Tmp != null)
                        {
                            if (!(Tmp.Element is TParagraph))
                                break;
                            TParagraph tmpPrg = Tmp.Element as TParagraph;
                            String strWithSpaces = tmpPrg.ToStringWithSpaces();
                            foreach (String fltr in FilteredSubStrings)
                                strWithSpaces = strWithSpaces.Replace(fltr, "");
                            if (!String.IsNullOrEmpty(strWithSpaces.Trim()))
                                break;
                            Tmp = GetNextNode(Tmp, Dimention.Y);

                            if (RH.HorizontallyBound)
                                while (Tmp != null && (Tmp.Element.Location.Right < RH.CreationBoundaries.Left ||
                                    RH.CreationBoundaries.Right < Tmp.Element.Location.Left))
                                    Tmp = GetNextNode(Tmp, Dimention.Y);
                        }

                    // It can move (gets the next non-text document element)
                    while (Tmp != null && Tmp.Element.Location.StartPage == TmpEnd.Element.Location.EndPage
                        && Tmp.Element.Location.Top < TmpEnd.Element.Location.Bottom)
                    {
                        Tmp = GetNextNode(Tmp, Dimention.Y);

                        if (RH.HorizontallyBound)
                            while (Tmp != null && (Tmp.Element.Location.Right < RH.CreationBoundaries.Left ||
                                RH.CreationBoundaries.Right < Tmp.Element.Location.Left))
                                Tmp = GetNextNode(Tmp, Dimention.Y);

                        if (FilteredSubStrings.Length > 0)
                            while (Tmp != null)
                            {
                                if (!(Tmp.Element is TParagraph))
                                    break;
                                TParagraph tmpPrg = Tmp.Element as TParagraph;
                                String strWithSpaces = tmpPrg.ToStringWithSpaces();
                                foreach (String fltr in FilteredSubStrings)
                                    strWithSpaces = strWithSpaces.Replace(fltr, "");
                                if (!String.IsNullOrEmpty(strWithSpaces.Trim()))
                                    break;
                                Tmp = GetNextNode(Tmp, Dimention.Y);

                                if (RH.HorizontallyBound)
                                    while (Tmp != null && (Tmp.Element.Location.Right < RH.CreationBoundaries.Left ||
                                        RH.CreationBoundaries.Right < Tmp.Element.Location.Left))
                                        Tmp = GetNextNode(Tmp, Dimention.Y);
                            }
                    }

                    int TmpEndPI = (TmpEnd == null) ? 0 : (TmpEnd.Element.Location.StartPage);
                    if (Tmp == null)
                        while (Tmp == null && TmpEnd != null && TmpEndPI < this.PagesCount)
                        {
                            TmpEndPI += 1;
                            Tmp = GetFirstNodeByPage(TmpEndPI, Dimention.Y);

                            if (RH.HorizontallyBound)
                                while (Tmp != null && (Tmp.Element.Location.Right < RH.CreationBoundaries.Left ||
                                    RH.CreationBoundaries.Right < Tmp.Element.Location.Left))
                                    Tmp = GetNextNode(Tmp, Dimention.Y);

                            if (FilteredSubStrings.Length > 0)
                                while (Tmp != null)
                                {
                                    if (!(Tmp.Element is TParagraph))
                                        break;
                                    TParagraph tmpPrg = Tmp.Element as TParagraph;
                                    String strWithSpaces = tmpPrg.ToStringWithSpaces();
                                    foreach (String fltr in FilteredSubStrings)
                                        strWithSpaces = strWithSpaces.Replace(fltr, "");
                                    if (!String.IsNullOrEmpty(strWithSpaces.Trim()))
                                        break;
                                    Tmp = GetNextNode(Tmp, Dimention.Y);

                                    if (RH.HorizontallyBound)
                                        while (Tmp != null && (Tmp.Element.Location.Right < RH.CreationBoundaries.Left ||
                                            RH.CreationBoundaries.Right < Tmp.Element.Location.Left))
                                            Tmp = GetNextNode(Tmp, Dimention.Y);
                                }
                        }

                    // If no next node is found - this node will be 2nd in the collection
                    // and will stay as TmpBegin(and will be opened to produce the aggregate list of Paragraphs) - no need to 
                    // show it twice
                    if (Tmp != null)
                    {
                        if (Paragraphs.Count == 0)
                        {
                            TmpEnd = Tmp;
                            CurrentPageIndex = Tmp.Element.Location.StartPage;
                        }
                        else
                        {
                            if (YMergeTolerance >= 0)
                            {
                                T2DNode LastAddedP = Paragraphs[Paragraphs.Count - 1].TreeNode;

                                if (FilteredSubStrings.Length > 0)
                                    while (LastAddedP != null)
                                    {
                                        if (!(LastAddedP.Element is TParagraph))
                                            break;
                                        TParagraph tmpPrg = LastAddedP.Element as TParagraph;
                                        String strWithSpaces = tmpPrg.ToStringWithSpaces();
                                        foreach (String fltr in FilteredSubStrings)
                                            strWithSpaces = strWithSpaces.Replace(fltr, "");
                                        if (!String.IsNullOrEmpty(strWithSpaces.Trim()))
                                            break;
                                        LastAddedP = GetPrevNode(LastAddedP, Dimention.Y);
                                    }

                                if ((LastAddedP.Element.Location.Bottom + YMergeTolerance > (TmpEnd.Element.Location.Top)
                                    && TmpEnd.Element.Location.StartPage == LastAddedP.Element.Location.EndPage))
                                    TmpEnd = Tmp;
                            }
                        }
                    }
                }
            }

            EndNode = TmpEnd;
            if (Paragraphs.Count > 0)
                StartNode = Paragraphs[0].TreeNode;
            else StartNode = null;

            Paragraphs.Sort(Compare.CompareByX);

            return Paragraphs;
        }

        public List<TParagraph> GetParagraphsRow(T2DNode NodeBegin, out T2DNode EndNode)
        {
            List<TParagraph> Paragraphs = new List<TParagraph>();

            IDocumentElement Elem = null;
            T2DNode TmpBegin = NodeBegin,
                    TmpEnd;

            while (TmpBegin != null) // find where the first paragraph starts
            {
                IDocumentElement tmpElem = TmpBegin.Element;
                if ((tmpElem as TParagraph) != null) break;
                TmpBegin = GetNextNode(TmpBegin, Dimention.Y); //take another node.
            }
            if (TmpBegin == null)
            {
                EndNode = null;
                return Paragraphs;
            }

            TmpEnd = GetNextNode(TmpBegin, Dimention.Y);

            while (TmpEnd != null && TmpBegin.Element.Location.StartPage == TmpEnd.Element.Location.StartPage
                && TmpEnd.Element.Location.Top < TmpBegin.Element.Location.Bottom)//take all the paragraphs in that specific line.
                TmpEnd = GetNextNode(TmpEnd, Dimention.Y);

            int CurrentPageIndex = TmpBegin.Element.Location.StartPage;
            float SavedEnd = -1;
            float LastEndPage = -1;
            while (TmpBegin != TmpEnd && (TmpBegin.Element.Location.StartPage == CurrentPageIndex ||
                Paragraphs.Count == 0))
            {
                Elem = TmpBegin.Element;

                if (Elem is TParagraph && !Elem.ElementFlags.IsHeader && !Elem.ElementFlags.IsFooter)
                {
                    if (Elem.Location.Top >= SavedEnd || LastEndPage != Elem.Location.StartPage)
                    {
                        TParagraph tmpPrg = Elem as TParagraph;
                        if (tmpPrg != null)
                            Paragraphs.Add(tmpPrg);
                        while (TmpEnd != null && TmpBegin.Element.Location.StartPage == TmpEnd.Element.Location.StartPage
                            && TmpEnd.Value(Dimention.Y) <= Elem.Location.Bottom)
                            TmpEnd = GetNextNode(TmpEnd, Dimention.Y);
                    }
                    if (Elem.Angle != 0)
                    {
                        Paragraphs.Clear();
                        if (LastEndPage == Elem.Location.EndPage)
                            SavedEnd = Math.Max(Elem.Location.Bottom, SavedEnd);
                        else
                            SavedEnd = Elem.Location.Bottom;
                        LastEndPage = Elem.Location.EndPage;
                    }
                }

                TmpBegin = GetNextNode(TmpBegin, Dimention.Y);
                if (TmpBegin == TmpEnd)
                {
                    if (TmpBegin != null && TmpBegin.Element.Location.StartPage != CurrentPageIndex
                        && Paragraphs.Count != 0)
                    {
                        break;
                    }

                    T2DNode Tmp = GetNextNode(TmpEnd, Dimention.Y);
                    while (Tmp != null && Tmp.Element.Location.StartPage == TmpEnd.Element.Location.EndPage
                        && Tmp.Element.Location.Top < TmpEnd.Element.Location.Bottom)
                        Tmp = GetNextNode(Tmp, Dimention.Y);

                    int TmpEndPI = (TmpEnd == null) ? 0 : (TmpEnd.Element.Location.StartPage);
                    if (Tmp == null)
                        while (Tmp == null && TmpEnd != null && TmpEndPI < this.PagesCount)
                        {
                            TmpEndPI += 1;
                            Tmp = GetFirstNodeByPage(TmpEndPI, Dimention.Y);
                        }

                    if (Tmp != null)
                    {
                        if (Paragraphs.Count == 0)
                        {
                            TmpEnd = Tmp;
                            CurrentPageIndex = Tmp.Element.Location.StartPage;
                        }
                        else
                        {
                            T2DNode LastAddedP = Paragraphs[Paragraphs.Count - 1].TreeNode;
                            if (LastAddedP.Element.Location.Bottom > TmpEnd.Element.Location.Top
                                && TmpEnd.Element.Location.StartPage == LastAddedP.Element.Location.EndPage)
                                TmpEnd = Tmp;
                        }
                    }
                }
            }

            if (TmpEnd != null)
                EndNode = TmpEnd;
            else
                EndNode = null;

            Paragraphs.Sort(Compare.CompareByX);

            return Paragraphs;
        }

        /// <summary>
        /// Finds and returns to you a T2DNode which has the biggest value(Y, or X), 
        /// which is smaller or equal to the Coordinate. The search is invoked in the 
        /// PageIndex page T2DTree
        /// </summary>
        /// <param name="Coordinate"></param>
        /// <param name="PageIndex"></param>
        /// <param name="dim"></param>
        /// <param name="MergingTolerance"></param>
        /// <returns></returns>
        public T2DNode FindBeginNode(float Coordinate, int PageIndex, Dimention d)
        {
            bool exactMatch = false;
            ITree pageTree = this[PageIndex]; //this selects the correct tree from tree2d hierarchy...
            // FindNode reports through exactMatch whether the value matched exactly. Without a
            // match, the result is nudged forward toward the first node at or after Coordinate.
            T2DNode node = FindNode(pageTree.Root(d), Coordinate, out exactMatch, d);
            if (node == null)
                return null;
            if (!exactMatch && node != null)
            {
                if (node.Value(d) < Coordinate)
                {
                    T2DNode tmp = GetNextNode(node, d);
                    if (tmp != null) 
                    {
                        if (tmp.Value(d) > Coordinate)
                            node = tmp;
                        else
                        {
                            tmp = GetNextNode(tmp, d);
                            node = tmp;
                        }
                    }
                }
            }
            T2DNode prev = GetPrevNode(node, d);
            while (prev != null && node.Value(d) == prev.Value(d))
            {
                node = prev;
                prev = GetPrevNode(prev, d);
            }
            return node;
        }

        /// <summary>
        /// Finds and returns to you a T2DNode which has the smallest value(Y, or X), 
        /// which is bigger or equal to the Coordinate
        /// </summary>
        /// <param name="Coordinate"></param>
        /// <param name="PageIndex"></param>
        /// <param name="dim"></param>
        /// <param name="MergingTolerance"></param>
        /// <returns></returns>
        public T2DNode FindEndNode(float Coordinate, int PageIndex, Dimention d)
        {
            bool exactMatch = false;
            if (PageIndex >= m_Pages.Count)
                PageIndex = m_Pages.Count - 1;
            ITree pageTree = this[PageIndex];
            T2DNode node = FindNode(pageTree.Root(d), Coordinate, out exactMatch, d);
            if (node == null)
                return null;

            if (!exactMatch && node != null)
            {
                T2DNode prev = GetPrevNode(node, d);
                if (prev != null && node.Value(d) > Coordinate)
                {
                    if (prev.Element.Location.StartPage < PageIndex ||
                        (prev.Element.Location.StartPage == PageIndex && prev.Value(d) < Coordinate))
                        node = prev;
                    else
                    {
                        prev = GetPrevNode(node, d);
                        node = prev;
                    }
                }
            }
            T2DNode next = GetNextNode(node, d);

            while (next != null && node.Value(d) == next.Value(d))
            {
                node = next;
                next = GetNextNode(next, d);
            }

            return node;
        }

        /// <summary>
        /// Recursive function which Searches in the specified tree and returns the first T2DNode which has the 
        /// smallest value(Y, or X), which is bigger or equal to the Coordinate
        /// </summary>
        /// <param name="current"></param>
        /// <param name="value"></param>
        /// <param name="flag"></param>
        /// <param name="Dimension"></param>
        /// <returns></returns>
        T2DNode FindNode(T2DNode current, float value, out bool flag, Dimention d)
        {
            flag = false;

            if (current == null)
                return null;
            int dim = (int)d;

            float val = current.Value(d);

            if (val == value)
            {
                flag = true;
                return current;
            }
            if (!(current.Left[dim].IsNill) && val > value)
                return FindNode(current.Left[dim], value, out flag, d);
            if (!(current.Right[dim].IsNill) && val < value)
                return FindNode(current.Right[dim], value, out flag, d);

            return current;
        }
        #endregion

        #region Multithreading

        /// <summary>
        /// Swaps the name of an element
        /// </summary>
        /// <param name="oldName"></param>
        /// <param name="newName"></param>
        public void ChangeName(string oldName, string newName)
        {
            IDocumentElement Elem = GetIDocumentElement(oldName);

            if (Elem == null)
                return;

            int page = Elem.Location.StartPage;
            if (m_Pages[page].Tree == null)
            {
                RestorePage(page);
                Elem = GetIDocumentElement(oldName);
                Elem.Name = newName;
            }
            else
            {
                if (Elem is TTable)
                {
                    m_tables.Remove(oldName);
                    m_tables[newName] = Elem as TTable;
                }
                else if (Elem is TKeyword)
                {
                    m_keywords.Remove(oldName);
                    m_keywords[newName] = Elem as TKeyword;
                }
                else if (Elem is TImage)
                {
                    m_images.Remove(oldName);
                    m_images[newName] = Elem as TImage;
                }
                else if (Elem is TAnchor)
                {
                    m_anchors.Remove(oldName);
                    m_anchors[newName] = Elem as TAnchor;
                }
                else if (Elem is TMetaTag)
                {
                    m_metaTags.Remove(oldName);
                    m_metaTags[newName] = Elem as TMetaTag;
                }
                else if (Elem is TGraph)
                {
                    m_graphs.Remove(oldName);
                    m_graphs[newName] = Elem as TGraph;
                }
                else if (Elem is TTextBox)
                {
                    m_textBoxs.Remove(oldName);
                    m_textBoxs[newName] = Elem as TTextBox;
                }

                if (oldName.StartsWith(GetPrefixName(Elem)) && !oldName.Contains("Similar"))
                    if (!(m_removedNames.Contains(oldName)))
                        m_removedNames.Add(oldName);
                m_removedNames.Remove(newName);
            }
        }

        /// <summary>
        /// Changes the name of the element and returns whether the name differs from the old one
        /// </summary>
        /// <param name="element"></param>
        /// <param name="newName"></param>
        public bool ChangeName(IDocumentElement element, string newName)
        {
            string oldName = element.Name;
            element.Name = newName;
            return (newName != oldName);
        }

        /// <summary>
        /// Changes the name of an element which is in the middle of several pages
        /// </summary>
        /// <param name="tbl"></param>
        /// <param name="NewName"></param>
        public void ChangeMiddleElementName(TTable tbl, String NewName)
        {
            try
            {
                if (tbl != null && tbl.TreeNode == null)
                {
                    return;
                }
                int st = tbl.Location.StartPage;
                int e = tbl.Location.EndPage;
                if (st == e)
                    return;

                for (int i = st + 1; i <= e; i++)
                {
                    if (m_Pages[i].MultiPageTable != null)
                        m_Pages[i].MultiPageTable.ElementName = NewName;
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Controls the Mutex usage for passed Processor.
        /// if the Processor uses Mutex the must wait the wait for the internal mutex to
        /// free up before continuing.
        /// The method uses Mutex.WaitOne() to wait.
        /// </summary>
        /// <param name="severchanger"></param>
        public void MutexWait(int Index, MutexProcessors Method)
        {
            // A potential special case - nothing is sent and no page will be opened.
            if (Index < m_Pages.Count)
            {
                m_Pages[Index].Mutex.WaitOne();
                try
                {
                    try
                    {
                        if (Method == MutexProcessors.P000 && m_Pages[Index].Tree != null)
                            return; // No need to lock this page, because P000 does nothing with it

                        // Remove locks for this processor
                        for (int ind = m_Pages[Index].Processors.Count - 1; ind >= 0; ind--)
                            if ((int)m_Pages[Index].Processors[ind] < 100 || m_Pages[Index].Processors[ind] == Method)
                                m_Pages[Index].Processors.RemoveAt(ind);

                        // Remove duplicates from PageCacheList
                        int Len = PageCacheList.Count;
                        for (int i = 0; i < Len; i++)
                        {

                            if (PageCacheList.Count > 0)
                            {
                                int Ind = PageCacheList.Dequeue();
                                if (Ind != Index)
                                    PageCacheList.Enqueue(Ind);
                            }
                        }

                        if (m_Pages[Index].Tree != null)
                        {
                            // The cache size was exceeded. Serialize the oldest page and remove it from the cache.
                            if ((int)Method < 100 && m_Pages[Index].Processors.Count == 0)
                            {
                                if (PageCacheList.Count >= TDocument.MAX_PAGECACHE_SIZE)
                                {
                                    int first = PageCacheList.Dequeue();

                                    // The evicted page is released under its first remaining
                                    // processor, or as an unprotected access when it has none.
                                    // UNPROTECTED_ACCESS is below 1000, so MutexRelease takes its
                                    // clear-and-serialize branch.
                                    MutexRelease(first,
                                        m_Pages[first].Processors.Count > 0 ? m_Pages[first].Processors[0] :
                                        MutexProcessors.UNPROTECTED_ACCESS);
                                }

                                // Add the current page
                                PageCacheList.Enqueue(Index);
                            }
                            m_Pages[Index].Processors.Add(Method); // The page is already loaded					
                        }
                        else
                        {
                            // The page isn't loaded...
                            SetAutoDecompression(MutexProcessors.P000);
                            try
                            {
                                RestorePage(Index); // Restore the page, because the page is some processors are gonna use it.
                            }
                            finally
                            {
                                RemoveFromAutoDecompressionQueue(MutexProcessors.P000);
                            }
                            m_Pages[Index].Processors.Add(Method); // When it's loaded, mark it in PageStruct

                            if ((int)Method < 100)
                            {
                                // If the cache is full
                                if (PageCacheList.Count >= TDocument.MAX_PAGECACHE_SIZE)
                                {
                                    int first = PageCacheList.Dequeue();

                                    MutexRelease(first,
                                        m_Pages[first].Processors.Count > 0 ? m_Pages[first].Processors[0] :
                                        MutexProcessors.UNPROTECTED_ACCESS);
                                }
                                // Add the current page
                                if (!(PageCacheList.Contains(Index)))
                                    PageCacheList.Enqueue(Index);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        throw;
                    }
                }
                finally { m_Pages[Index].Mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Controls the Mutex usage for passed Processor. Must be called if the MutexWait method
        /// was used to acquire a lock on the page. The method Mutex.ReleaseMutex() in order to
        /// free the mutex for other threads.
        /// </summary>
        /// <seealso cref="TDocument.MutexWait"/>
        /// <param name="severchanger"></param>
        public void MutexRelease(int Index, MutexProcessors Method)
        {
            if (Index < m_Pages.Count && m_Pages[Index].Tree != null)
            {
                // The page was not locked or the processor is idle
                // All other processors, but TREE_CahcheProcessor, do automatic compression when they are idle
                if ((int)Method > 1000)
                {
                    if (Method == MutexProcessors.P000)
                        return; // No need to compress or lock this page, P000 doesn't do anything with it

                    // Remove all current locks of the processor
                    while (m_Pages[Index].Processors.Remove(Method)) ;

                    // If there is no more locks on this page - compress it
                    if (m_Pages[Index].Processors.Count == 0)
                    {
                        int path = 0;
                        if (PageCacheList.Count >= MAX_PAGECACHE_SIZE)
                        {
                            int firstPage = PageCacheList.Dequeue();
                            lock (m_Pages)
                                lock (m_savedDivIDRF)
                                    SerializePageSync(new BWorkerArgs(IDRFRoot, m_savedDivIDRF, firstPage,
                                        MutexProcessors.TREE_CahcheProcessor, m_Pages, m_pr));
                            path = 1;
                        }
                        if (path == 0 && PageCacheList.Count == MAX_PAGECACHE_SIZE)
                        {
                            // Load the binary and empty the page
                            lock (m_Pages)
                                lock (m_savedDivIDRF)
                                    SerializePageSync(new BWorkerArgs(IDRFRoot, m_savedDivIDRF, Index,
                                        Method, m_Pages, m_pr));
                        }
                        else
                        {
                            // Push the page to the list
                            m_Pages[Index].Processors.Add(MutexProcessors.TREE_CahcheProcessor);
                            PageCacheList.Enqueue(Index);
                        }
                    }
                }
                else
                {
                    if (Method != MutexProcessors.OVERRIDE_FORCE_FULL_COMPRESSION)
                        m_Pages[Index].Processors.Clear(); // Free the page from ALL locks by EVERY processor

                    bool isEnqueued = true;
                    if (PageCacheList.Count > 0)
                    {
                        int firstIndex = PageCacheList.Peek();
                        if (firstIndex == Index)
                        {
                            isEnqueued = false;
                        }
                    }

                    if (isEnqueued || Method == MutexProcessors.OVERRIDE_FORCE_FULL_COMPRESSION)
                        lock (m_Pages)
                            lock (m_savedDivIDRF)
                                SerializePageSync(new BWorkerArgs(IDRFRoot, m_savedDivIDRF, Index,
                                    Method, m_Pages, m_pr));
                }
            }
        }

        /// <summary>
        /// Removes all the leftover multipage(big) tables from previous pages which are displayed
        /// on the next page.
        /// </summary>
        /// <param name="PageIndex"></param>
        public void DisposeTables(int PageIndex)
        {
            if (PageIndex + 1 < m_Pages.Count && m_Pages[PageIndex].ElementCounts.TablesCount > 0)
            {
                if (m_Pages[PageIndex + 1].MultiPageTable != null)
                {
                    TTable tbl = m_Pages[PageIndex + 1].MultiPageTable.GetElement() as TTable;
                    // You can't delete it, if it starts on this page (PageIndex)
                    if (tbl != null)
                        if (tbl.Location.StartPage == PageIndex)
                            this[PageIndex].Remove(tbl);
                }
            }
        }

        /// <summary>
        /// Takes out the page binary from the IDRF binary and replaces it with the supplied 
        /// page binary.
        /// </summary>
        /// <param name="PageIndex"></param>
        public void InjectPage(int PageIndex)
        {
            lock (m_savedDivIDRF)
                m_savedDivIDRF = m_pr.ReplacePageDivided(m_idrfRoot, m_savedDivIDRF, PageIndex);
        }

        /// <summary>
        /// Releases all pages from processing cache so they get serialized and saved to the
        /// saved IDRF binaries.
        /// </summary>
        /// <param name="ProcessorName">The name of the first processor that originally restored
        /// the page. Unless the special processor OVERRIDE_FORCE_FULL_RELEASE is passed, all the
        /// processing cache will be serialized, even if the page is locked by other processors.</param>
        public void ReleaseAllPages(MutexProcessors ProcessorName)
        {
            if (ProcessorName == MutexProcessors.OVERRIDE_FORCE_FULL_RELEASE)
                PageCacheList.Clear();
            for (int i = 0; i < m_Pages.Count; i++)
            {
                MutexRelease(i, ProcessorName);
            }
        }

        /// <summary>
        /// Releases some of the pages from the processing cache so they get serialized.
        /// </summary>
        /// <param name="ProcessorName"></param>
        /// <param name="StartPage"></param>
        /// <param name="EndPage"></param>
        public void ReleasePagesRange(MutexProcessors ProcessorName, int StartPage, int EndPage)
        {
            for (; StartPage < EndPage; StartPage++)
                MutexRelease(StartPage, ProcessorName);
        }

        /// <summary>
        /// Sets the auto decompression.
        /// </summary>
        /// <param name="ProcessorName">Name of the processor.</param>
        public void SetAutoDecompression(MutexProcessors ProcessorName)
        {
            if (m_AutoDecompressionStack.Count > 0 && m_AutoDecompressionStack.Peek() == ProcessorName)
                m_AutoDecompressionStack.Push(ProcessorName);
            else
                m_AutoDecompressionStack.Push(ProcessorName);
        }

        /// <summary>
        /// Releases the auto decompression.
        /// </summary>
        /// <param name="ProcessorName">Name of the processor.</param>
        public void ReleaseAutoDecompression(MutexProcessors ProcessorName)
        {
            if (m_AutoDecompressionStack.Count == 0 || m_AutoDecompressionStack.Peek() != ProcessorName)
            {
                if (m_AutoDecompressionStack.Count != 0)
                    m_AutoDecompressionStack.Pop();
                ReleaseAllPages(ProcessorName);
            }
            else
            {
                m_AutoDecompressionStack.Pop();
                ReleaseAllPages(ProcessorName);
            }
        }

        /// <summary>
        /// Removes from auto decompression queue.
        /// </summary>
        /// <param name="ProcessorName">Name of the processor.</param>
        public void RemoveFromAutoDecompressionQueue(MutexProcessors ProcessorName)
        {
            if (m_AutoDecompressionStack.Count > 0 && m_AutoDecompressionStack.Peek() == ProcessorName)
                m_AutoDecompressionStack.Pop();
        }

        /// <summary>
        /// Serializes a page into the saved IDRF binaries and, unless a full compression is requested,
        /// releases the page tree from memory.
        /// </summary>
        private void SerializePageSync(object args)
        {
            BWorkerArgs wa = args as BWorkerArgs;
            wa.Pages[wa.PageIndex].Mutex.WaitOne();
            try
            {
                IDRFBinaryProcessor RT = new IDRFBinaryProcessor();

                wa.Binary = RT.ReplacePageDivided(wa.IDRF, wa.Binary, wa.PageIndex);

                if (wa.Processor != MutexProcessors.OVERRIDE_FORCE_FULL_COMPRESSION)
                {
                    wa.Pages[wa.PageIndex].Processors.Clear();
                    foreach (TTable tbl in m_tables.Values)
                        if (tbl.Location.StartPage == wa.PageIndex)
                            tbl.TreeNode = null;

                    foreach (TKeyword kw in m_keywords.Values)
                    {
                        kw.Keys = null;
                        kw.Values = null;
                        if (kw.Location.StartPage == wa.PageIndex)
                            kw.TreeNode = null;
                    }

                    foreach (TImage img in m_images.Values)
                        if (img.Location.StartPage == wa.PageIndex)
                            img.TreeNode = null;

                    foreach (TAnchor anchor in m_anchors.Values)
                    {
                        anchor.Elements = null;
                        if (anchor.Location.StartPage == wa.PageIndex)
                            anchor.TreeNode = null;
                    }

                    foreach (TMetaTag meta in m_metaTags.Values)
                    {
                        meta.Elements = null;
                        if (meta.Location.StartPage == wa.PageIndex)
                            meta.TreeNode = null;
                    }

                    foreach (TGraph g in m_graphs.Values)
                        if (g.Location.StartPage == wa.PageIndex)
                            g.TreeNode = null;

                    foreach (TTextBox ttxt in m_textBoxs.Values)
                        if (ttxt.Location.StartPage == wa.PageIndex)
                            ttxt.TreeNode = null;

                    wa.Pages[wa.PageIndex].Tree = null;
                }
            }
            finally { wa.Pages[wa.PageIndex].Mutex.ReleaseMutex(); }
        }
        #endregion

        #region Document Element Counters
        /// <summary>
        /// Gets the table count.
        /// </summary>
        /// <param name="similar">if set to <c>true</c> [similar].</param>
        /// <param name="mr">if set to <c>true</c> [MR].</param>
        /// <returns></returns>
        public int GetTableCount(bool similar, bool mr)
        {
            int t = 0;

            foreach (TTable tbl in m_tables.Values)
            {
                if (!similar && tbl.PrevSimilarEW != null)
                    continue;

                if (!mr && tbl.PrevSiblingEW != null)
                    continue;

                t++;
            }

            return t;
        }

        /// <summary>
        /// Returns the count of graphs, exluding PrevSiblings if not MR.
        /// </summary>
        /// <param name="mr"></param>
        /// <returns></returns>
        public int GetGraphCount(bool mr)
        {
            int t = 0;

            foreach (TGraph graph in m_graphs.Values)
            {
                if (!mr && graph.PrevSiblingEW != null)
                    continue;

                t++;
            }

            return t;
        }

        /// <summary>
        /// Returns the count of images, exluding PrevSiblings if not MR.
        /// </summary>
        /// <param name="mr"></param>
        /// <returns></returns>
        public int GetImageCount(bool mr)
        {
            int t = 0;

            foreach (TImage img in m_images.Values)
            {
                if (!mr && img.PrevSiblingEW != null)
                    continue;

                t++;
            }

            return t;
        }

        /// <summary>
        /// Returns the count of Textboxes, exluding PrevSiblings if not MR.
        /// </summary>
        /// <param name="mr"></param>
        /// <returns></returns>
        public int GetTextboxCount(bool mr)
        {
            int t = 0;

            foreach (TTextBox textbox in m_textBoxs.Values)
            {
                if (!mr && textbox.PrevSiblingEW != null)
                    continue;

                t++;
            }

            return t;
        }

        /// <summary>
        /// Returns the count of keywords, exluding PrevSiblings if not MR.
        /// </summary>
        /// <param name="mr"></param>
        /// <returns></returns>
        public int GetKeywordCount(bool mr)
        {
            int t = 0;

            foreach (TKeyword kw in m_keywords.Values)
            {
                if (!mr && kw.PrevSiblingEW != null)
                    continue;
                t++;
            }

            return t;
        }
       
        private string GetPrefixName(IDocumentElement Element)
        {
            if (Element.GetType() == typeof(TTable))
                return TTable.IndexingNamePrefix;
            if (Element.GetType() == typeof(TKeyword))
                return TKeyword.IndexingNamePrefix;
            if (Element.GetType() == typeof(TGraph))
                return TGraph.IndexingNamePrefix;
            if (Element.GetType() == typeof(TImage))
                return TImage.IndexingNamePrefix;
            if (Element.GetType() == typeof(TTextBox))
                return TTextBox.IndexingNamePrefix;
            if (Element.GetType() == typeof(TParagraph))
                return TParagraph.IndexingNamePrefix;
            if (Element.GetType() == typeof(TAnchor))
                return TAnchor.IndexingNamePrefix;
            if (Element.GetType() == typeof(TWord))
                return TWord.IndexingNamePrefix;
            if (Element.GetType() == typeof(TMetaTag))
                return TMetaTag.IndexingNamePrefix;
            return String.Empty;
        }
        #endregion

        #region Initializers

        /// <summary>
        /// Re-initializes the object after serialization
        /// </summary>
        public void InitializeCloned()
        {
            m_screenshotMutex = new System.Threading.Mutex();
        }
       
        public readonly int MinimumMetaTagDetectionValue = 550;

        private int m_pagesIndex = 0;
        private int m_wordsIndex = 0;
        private bool m_dictionarysEnable = true;
        public static readonly int MAX_PAGECACHE_SIZE = 25;

        //Error Image Replacement
        public static readonly string ERRONEOUS_IMAGE_STREAM_REPLACEMENT = "/9j/4AAQSkZJRgABAQEAYABgAAD/2wBDAAYEBQYFBAYGBQYHBwYIChAKCgkJChQODwwQFxQYGBcUFhYaHSUfGhsjHBYWICwgIyYnKSopGR8tMC0oMCUoKSj/2wBDAQcHBwoIChMKChMoGhYaKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCj/wAARCAAQAA8DASIAAhEBAxEB/8QAFQABAQAAAAAAAAAAAAAAAAAABQb/xAAkEAAABgEDBQEBAAAAAAAAAAABAgMEBREGABQhBxIiMUFRYf/EABUBAQEAAAAAAAAAAAAAAAAAAAUG/8QAIREAAQIGAgMAAAAAAAAAAAAAEQESAAIDBBOBIfAiMUL/2gAMAwEAAhEDEQA/ALSTzJ9mMvKtIJVuos1EdnHqHEm5KUaMYPhjcXQ/PX3RzbqK8wCdSYzLpJ6iZK3jNFQT7RShooGHjuDiwDjn9DR+cY9kHTWdmZXGIgXqEjYtX6SYqqR/cIicoEC6EboDV6/ugonEp/q5kKD6QhhhG5Ee18/MkZPdqgA0YCDXkPjdccCP2tHJJUcfo6HemLKpcWmBZUGJvCcOcE372SfGP//Z";

        //Meta tags validation values
        public static readonly int METATAGS_PAGE_LIMIT = 6;

        public TDocument()
        {
            m_screenshotMutex = new System.Threading.Mutex();
            m_removedNames = new List<string>();
            m_mrCoordinates = null;
            m_Pages = new List<TPage>();
            m_pr = new IDRFBinaryProcessor();
            m_savedDivIDRF = new DividedBinary();
            m_AutoDecompressionStack = new Stack<MutexProcessors>();
            BWMutex = new System.Threading.Mutex();
            PageCacheList = new Queue<int>(MAX_PAGECACHE_SIZE);
            m_tables = new Dictionary<string, TTable>();
            m_keywords = new Dictionary<string, TKeyword>();
            m_images = new Dictionary<string, TImage>();
            m_anchors = new Dictionary<string, TAnchor>();
            m_metaTags = new Dictionary<string, TMetaTag>();
            m_graphs = new Dictionary<string, TGraph>();
            m_textBoxs = new Dictionary<string, TTextBox>();
            m_Visualizator = new VisualizationProcessor(this);
            m_docProperties = new Dictionary<string, DocumentProperty>();
            SimulationMode = false;
            m_Namer = new CommonBO.UniqueNamer(7);
        }

        /// <summary>
        /// Releases all references held by the document
        /// </summary>
        public void Dispose()
        {
            if (m_IsDisposing)
                return;

            m_IsDisposing = true;
            m_idrfRoot = null;
            m_removedNames = null;
            m_Visualizator = null;
            m_mrCoordinates = null;
            m_AutoDecompressionStack = null;
            m_savedDivIDRF = null;
            if (m_Pages != null)
            {
                foreach (TPage page in m_Pages)
                    if (page != null)
                        page.Dispose();
                m_Pages = null;
            }
            m_screenshotMutex = null;
            m_treeFunctions = null;
            m_keywordProcessor = null;
            m_tableProcessor = null;
            m_ancorProcessor = null;
            m_metatagsProcessor = null;
            m_HFProcessor = null;
            m_MultirunProcessor = null;
            m_TableBordersProcessor = null;
            BWMutex = null;
            PageCacheList = null;
            m_pr = null;
            m_tables = null;
            m_keywords = null;
            m_images = null;
            m_anchors = null;
            m_metaTags = null;
            m_graphs = null;
            m_textBoxs = null;
        }

        #endregion

        #region Bounds and helpers

        /// <summary>
        /// Checks whether the minor location lies inside the major location
        /// </summary>
        public bool InBound(TLocation major, TLocation minor)
        {
            return !ReferenceEquals(minor, null) && !ReferenceEquals(major, null)
                && minor.StartPage <= major.EndPage && minor.EndPage >= major.StartPage
                && minor.Left >= major.Left
                && (minor.Top >= major.Top || major.StartPage != minor.StartPage)
                && (minor.Bottom <= major.Bottom || major.EndPage != minor.EndPage)
                && minor.Right <= major.Right;
        }

        /// <summary>
        /// Checks whether the major location fully contains the minor location (with a small tolerance)
        /// </summary>
        public bool ContainsBound(TLocation major, TLocation minor)
        {
            return !ReferenceEquals(minor, null) && !ReferenceEquals(major, null)
                && major.StartPage <= minor.StartPage && minor.EndPage <= major.EndPage
                && (minor.StartPage != major.StartPage || major.Top - 0.01 <= minor.Top)
                && (minor.EndPage != major.EndPage || minor.Bottom <= major.Bottom + 0.01)
                && major.Left - 0.01 <= minor.Left
                && minor.Right <= major.Right + 0.01;
        }

        /// <summary>
        /// Checks whether the two locations overlap
        /// </summary>
        public bool ContainedFullyOrPartlyInBound(TLocation major, TLocation minor)
        {
            return !ReferenceEquals(minor, null) && !ReferenceEquals(major, null)
                && major.StartPage <= minor.EndPage && minor.StartPage <= major.EndPage
                && (minor.EndPage != major.StartPage || major.Top <= minor.Bottom)
                && (minor.StartPage != major.EndPage || minor.Top <= major.Bottom)
                && major.Left <= minor.Right && minor.Left <= major.Right;
        }

        /// <summary>
        /// Checks whether the anchor is the upper or the lower anchor of the element
        /// </summary>
        public bool IsSelectedAnchor(IReconstructableType Parent, TAnchor anchor)
        {
            if (Parent == null || anchor == null)
                return false;

            return (Parent.LowerAnchor != null && Parent.LowerAnchor.Name == anchor.Name)
                || (Parent.UpperAnchor != null && Parent.UpperAnchor.Name == anchor.Name);
        }

        /// <summary>
        /// Sorts the elements in painting order
        /// </summary>
        public List<IDocumentElement> SortElements(List<IDocumentElement> Elms)
        {
            if (Elms == null)
                return new List<IDocumentElement>();

            Elms.Sort(new ElementsComparer());
            return Elms;
        }

        /// <summary>
        /// Removes the elements that lie outside the location and sorts the rest
        /// </summary>
        public List<IDocumentElement> TrimElements(List<IDocumentElement> Elms, TLocation location)
        {
            if (Elms == null)
                return new List<IDocumentElement>();

            for (int i = Elms.Count - 1; i >= 0; i--)
            {
                IDocumentElement elem = Elms[i];
                bool outside = elem.Location.Left > location.Right || elem.Location.Right < location.Left
                    || (elem.Location.Top > location.Bottom && elem.Location.StartPage >= location.EndPage)
                    || (elem.Location.Bottom < location.Top && elem.Location.EndPage <= location.StartPage);
                if (outside)
                    Elms.RemoveAt(i);
            }

            return SortElements(Elms);
        }

        private int FindInRemovedNamesList(string Prefix)
        {
            for (int i = 0; i < m_removedNames.Count; i++)
                if (m_removedNames[i].StartsWith(Prefix))
                    return i;
            return -1;
        }

        /// <summary>
        /// Checks whether there is no paragraph of the same height next to the element on its row
        /// </summary>
        public bool isLonely(IDocumentElement Element, TTolerance Tolerance)
        {
            IDocumentElement next = GetNextByType(Element, typeof(TParagraph), Dimention.Y);
            IDocumentElement prev = GetPrevByType(Element, typeof(TParagraph), Dimention.Y);

            if (prev != null && prev.Location.Right + Tolerance.Left > Element.Location.Left
                && Element.Location.Height == prev.Location.Height
                && prev.Location.Bottom >= Element.Location.Top && prev.Location.Top <= Element.Location.Bottom)
                return false;

            if (next != null && Element.Location.Right + Tolerance.Right > next.Location.Left
                && Element.Location.Height == next.Location.Height
                && next.Location.Bottom >= Element.Location.Top && next.Location.Top <= Element.Location.Bottom)
                return false;

            return true;
        }

        public void ForceSetDividedBinary(DividedBinary Divided)
        {
            m_savedDivIDRF = Divided;
        }

        /// <summary>
        /// Restores a page from the saved IDRF binaries.
        /// </summary>
        private void RestorePage(int PageIndex)
        {
            lock (m_Pages)
            {
                if (m_savedDivIDRF == null)
                    return;

                TIDRF idrf = IDRFRoot;
                try
                {
                    m_Pages[PageIndex].Tree = new T2DTree(this);
                    m_Pages[PageIndex].ElementCounts.ReSetCount();
                    IDRFBinaryProcessor processor = new IDRFBinaryProcessor();
                    bool dictionarysEnable = m_dictionarysEnable;
                    m_dictionarysEnable = false;
                    processor.ParseDividedBinaryRoot(m_savedDivIDRF, ref idrf);
                    processor.ParseDividedBinaryPageBare(m_savedDivIDRF, ref idrf, PageIndex);
                    m_dictionarysEnable = dictionarysEnable;
                }
                catch (Exception ex)
                {
                    DictionarysEnable = true;
                    m_Pages[PageIndex].Tree = null;
                    throw ex;
                }

                if (idrf == null)
                    throw new InvalidCastException("Unable to restore IDRF for page " + PageIndex.ToString());

                m_Pages[PageIndex].Tree = idrf.Document[PageIndex];
            }
        }

        /// <summary>
        /// Groups the overlapping paragraphs in the location into blocks and checks whether two
        /// consecutive blocks are closer than the table processor tolerance
        /// </summary>
        public bool RemoveToleranceForTableProccesor(TLocation location)
        {
            List<TParagraph> paragraphs = GetParagraphsInLocation(location);
            paragraphs.Sort(Compare.CompareByRows);
            if (paragraphs.Count < 2)
                return false;

            TLocation first = paragraphs[0].Location;
            TLocation block = new TLocation(first.Top, first.Left, first.Bottom, first.Right, first.StartPage, first.EndPage);
            List<TLocation> blocks = new List<TLocation>();

            for (int i = 1; i < paragraphs.Count; i++)
            {
                TLocation loc = paragraphs[i].Location;
                bool overlaps = block.StartPage <= loc.EndPage && loc.StartPage <= block.EndPage
                    && (loc.EndPage != block.StartPage || block.Top <= loc.Bottom)
                    && (loc.StartPage != block.EndPage || loc.Top <= block.Bottom);

                if (overlaps)
                {
                    if (loc.StartPage < block.StartPage)
                    {
                        block.StartPage = loc.StartPage;
                        block.Top = loc.Top;
                    }
                    else if (loc.StartPage == block.StartPage)
                        block.Top = Math.Min(block.Top, loc.Top);

                    if (block.EndPage < loc.EndPage)
                    {
                        block.EndPage = loc.EndPage;
                        block.Bottom = loc.Bottom;
                    }
                    else if (block.EndPage == loc.EndPage)
                        block.Bottom = Math.Max(block.Bottom, loc.Bottom);

                    block.Left = Math.Min(block.Left, loc.Left);
                    block.Right = Math.Max(block.Right, loc.Right);
                }
                else
                {
                    blocks.Add(block);
                    block = new TLocation(loc.Top, loc.Left, loc.Bottom, loc.Right, loc.StartPage, loc.EndPage);
                }
            }
            blocks.Add(block);

            for (int i = 0; i < blocks.Count - 1; i++)
                if (blocks[i].EndPage == blocks[i + 1].StartPage && blocks[i].Bottom + 2 > blocks[i + 1].Top)
                    return true;

            return false;
        }

        /// <summary>
        /// Returns all the elements of the specified type, sorted by rows
        /// </summary>
        public List<IDocumentElement> GetAllElementsByType(Type type)
        {
            if (type == null)
                return new List<IDocumentElement>();

            if (type == typeof(TTable))
            {
                List<IDocumentElement> tables = new List<IDocumentElement>();
                foreach (TTable tbl in m_tables.Values)
                    tables.Add(tbl);
                tables.Sort(Compare.CompareByRows);
                return tables;
            }
            if (type == typeof(TKeyword))
            {
                List<IDocumentElement> keywords = new List<IDocumentElement>();
                foreach (TKeyword kw in m_keywords.Values)
                    keywords.Add(kw);
                keywords.Sort(Compare.CompareByRows);
                return keywords;
            }
            if (type == typeof(TImage))
            {
                List<IDocumentElement> images = new List<IDocumentElement>();
                foreach (TImage img in m_images.Values)
                    images.Add(img);
                images.Sort(Compare.CompareByRows);
                return images;
            }
            if (type == typeof(TAnchor))
            {
                List<IDocumentElement> anchors = new List<IDocumentElement>();
                foreach (TAnchor anchor in m_anchors.Values)
                    anchors.Add(anchor);
                anchors.Sort(Compare.CompareByRows);
                return anchors;
            }
            if (type == typeof(TMetaTag))
            {
                List<IDocumentElement> metaTags = new List<IDocumentElement>();
                foreach (TMetaTag meta in m_metaTags.Values)
                    metaTags.Add(meta);
                metaTags.Sort(Compare.CompareByRows);
                return metaTags;
            }
            if (type == typeof(TGraph))
            {
                List<IDocumentElement> graphs = new List<IDocumentElement>();
                foreach (TGraph graph in m_graphs.Values)
                    graphs.Add(graph);
                graphs.Sort(Compare.CompareByRows);
                return graphs;
            }
            if (type == typeof(TTextBox))
            {
                List<IDocumentElement> textBoxes = new List<IDocumentElement>();
                foreach (TTextBox textBox in m_textBoxs.Values)
                    textBoxes.Add(textBox);
                textBoxes.Sort(Compare.CompareByRows);
                return textBoxes;
            }

            List<IDocumentElement> elements = new List<IDocumentElement>();
            int count = GetElementCountByType(type);
            if (count == 0)
                return elements;

            T2DNode node = GetFirstNodeByPage(0, Dimention.Y);
            while (node != null && !type.IsInstanceOfType(node.Element))
                node = GetNextNode(node, Dimention.Y);
            if (node != null)
                elements.Add(node.Element);

            for (int i = 1; i < count; i++)
            {
                node = GetNextNode(node, Dimention.Y);
                while (node != null && !type.IsInstanceOfType(node.Element))
                    node = GetNextNode(node, Dimention.Y);
                if (node == null)
                    break;
                elements.Add(node.Element);
            }
            return elements;
        }

        /// <summary>
        /// Returns all the elements of the specified type, sorted by rows
        /// </summary>
        public List<T> GetAllElementsByType<T>() where T : class, IDocumentElement
        {
            if (typeof(T) == typeof(TTable))
            {
                List<T> tables = new List<T>();
                foreach (TTable tbl in m_tables.Values)
                    tables.Add(tbl as T);
                tables.Sort(Compare.CompareByRows);
                return tables;
            }
            if (typeof(T) == typeof(TKeyword))
            {
                List<T> keywords = new List<T>();
                foreach (TKeyword kw in m_keywords.Values)
                    keywords.Add(kw as T);
                keywords.Sort(Compare.CompareByRows);
                return keywords;
            }
            if (typeof(T) == typeof(TImage))
            {
                List<T> images = new List<T>();
                foreach (TImage img in m_images.Values)
                    images.Add(img as T);
                images.Sort(Compare.CompareByRows);
                return images;
            }
            if (typeof(T) == typeof(TAnchor))
            {
                List<T> anchors = new List<T>();
                foreach (TAnchor anchor in m_anchors.Values)
                    anchors.Add(anchor as T);
                anchors.Sort(Compare.CompareByRows);
                return anchors;
            }
            if (typeof(T) == typeof(TMetaTag))
            {
                List<T> metaTags = new List<T>();
                foreach (TMetaTag meta in m_metaTags.Values)
                    metaTags.Add(meta as T);
                metaTags.Sort(Compare.CompareByRows);
                return metaTags;
            }
            if (typeof(T) == typeof(TGraph))
            {
                List<T> graphs = new List<T>();
                foreach (TGraph graph in m_graphs.Values)
                    graphs.Add(graph as T);
                graphs.Sort(Compare.CompareByRows);
                return graphs;
            }
            if (typeof(T) == typeof(TTextBox))
            {
                List<T> textBoxes = new List<T>();
                foreach (TTextBox textBox in m_textBoxs.Values)
                    textBoxes.Add(textBox as T);
                textBoxes.Sort(Compare.CompareByRows);
                return textBoxes;
            }

            List<T> elements = new List<T>();
            int count = GetElementCountByType(typeof(T));
            if (count == 0)
                return elements;

            T2DNode node = GetFirstNodeByPage(0, Dimention.Y);
            while (node != null && !(node.Element is T))
                node = GetNextNode(node, Dimention.Y);
            if (node != null)
                elements.Add(node.Element as T);

            for (int i = 1; i < count; i++)
            {
                node = GetNextNode(node, Dimention.Y);
                while (node != null && !(node.Element is T))
                    node = GetNextNode(node, Dimention.Y);
                if (node == null)
                    break;
                elements.Add(node.Element as T);
            }
            return elements;
        }

        #endregion

        #region Binary format

        internal static TDocument FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
        {
            return FromArray(Buffer, BinRes, 0, Buffer.Length, true);
        }

        internal static TDocument FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count, bool NeedsChecks)
        {
            if (Buffer == null || Count < 20 || BitConverter.ToInt32(Buffer, Start) != 0x04000000)
                return null;
            if (NeedsChecks && !BinRes.ContainsInitializedEntry("TDocument", BinRes.Mode))
                return null;

            int dataLength = BitConverter.ToInt32(Buffer, Start + 4);
            int namesLength = BitConverter.ToInt32(Buffer, Start + 8);
            int dataEnd = dataLength + Start + 20;
            int namesEnd = namesLength + dataEnd;

            TDocument doc;
            if (NeedsChecks)
            {
                if ((doc = BinRes.GetReference("TDocument") as TDocument) == null)
                    return null;
            }
            else
                doc = new TDocument();

            int offset = Start + 20;
            while (offset < dataEnd)
            {
                int length = 0;
                int elementId = BitConverter.ToInt32(Buffer, offset);
                if (elementId == 0)
                    break;

                switch (elementId)
                {
                    case 0x04020000:
                        if ((length = BitConverter.ToInt32(Buffer, offset + 4)) != 0)
                            doc.MRCoordinates = TLocation.FromArray(Buffer, BinRes, offset + 8, length);
                        break;
                    case 0x7FFF0000:
                        if ((length = BitConverter.ToInt32(Buffer, offset + 4)) != 0)
                            doc.AddDocumentProperty(DocumentProperty.FromArray(Buffer, BinRes, offset + 8, length));
                        break;
                    case 0x04010000:
                        if ((length = BitConverter.ToInt32(Buffer, offset + 4)) != 0)
                            doc.RemovedNames.Add(System.Text.Encoding.Unicode.GetString(Buffer, offset + 8, length));
                        break;
                    default:
                        length = BitConverter.ToInt32(Buffer, offset + 4);
                        break;
                }
                offset += length + 8;
            }

            offset = dataEnd;
            while (offset < namesEnd)
            {
                int length = 0;
                int elementId = BitConverter.ToInt32(Buffer, offset);
                if (elementId == 0)
                    break;

                if (elementId == 0x10000000)
                {
                    length = BitConverter.ToInt32(Buffer, offset + 4);
                    lock (BinRes.Mode.CommonLockObject)
                        BinRes.AddName(System.Text.Encoding.Unicode.GetString(Buffer, offset + 8, length));
                }
                else
                    length = BitConverter.ToInt32(Buffer, offset + 4);

                offset += length + 8;
            }

            return NeedsChecks ? BinRes.GetReference("TDocument") as TDocument : doc;
        }

        /// <summary>
        /// Writes the document data (MR coordinates, removed names and properties) into a binary buffer
        /// </summary>
        public byte[] ToArray()
        {
            ElementWriter writer = new ElementWriter();
            byte[] mrCoordinates = !ReferenceEquals(m_mrCoordinates, null) ? m_mrCoordinates.ToArray() : new byte[0];
            byte[] empty = new byte[0];
            List<byte[]> removedNames = new List<byte[]>();
            int dataLength = writer.GetExpectedBufferLength(new byte[][] { mrCoordinates, empty });

            foreach (string name in m_removedNames)
            {
                byte[] nameBytes = System.Text.Encoding.Unicode.GetBytes(name);
                removedNames.Add(nameBytes);
                dataLength += nameBytes.Length + 8;
            }

            List<byte[]> properties = new List<byte[]>();
            foreach (KeyValuePair<string, DocumentProperty> property in m_docProperties)
            {
                if (property.Value != null)
                {
                    byte[] propertyBytes = property.Value.ToArray();
                    properties.Add(propertyBytes);
                    dataLength += propertyBytes.Length + 8;
                }
            }

            int namesLength = 0;
            byte[] buffer = writer.AllocateMemory(dataLength, namesLength);
            writer.SetRunningOffset(0);
            writer.WriteHeader(buffer, 0x04000000, dataLength, namesLength, 0, 0);
            writer.SetRunningOffset(20);
            writer.WriteDataElement(mrCoordinates, buffer, 0x04020000);
            writer.WriteDataElement(empty, buffer, 40000000);
            foreach (byte[] nameBytes in removedNames)
                writer.WriteDataElement(nameBytes, buffer, 0x04010000);
            foreach (byte[] propertyBytes in properties)
                writer.WriteDataElement(propertyBytes, buffer, 0x7FFF0000);
            writer.SetRunningOffset(20 + dataLength);
            return buffer;
        }

        #endregion

        #region Old node navigation

        public InternalNode OldGetPrevNode(InternalNode Node)
        {
            T2DNode prevNode = FindBeginNode(Node.Value, Node.PageIndex, Dimention.Y);
            while (prevNode != null && (prevNode.Element.Location.EndPage > Node.PageIndex ||
                (prevNode.Element.Location.EndPage == Node.PageIndex && prevNode.Element.Location.Bottom >= Node.Value)))
                prevNode = GetPrevNode(prevNode, Dimention.Y);

            bool prevOnPage = prevNode != null && prevNode.Element.Location.EndPage == Node.PageIndex;
            List<IDocumentElement> elems = this[Node.PageIndex].Search(new TLocation(prevOnPage ? prevNode.Element.Location.Bottom : 0,
                0, Node.Value, float.MaxValue, Node.PageIndex, Node.PageIndex), false, true, false);
            if (GetPage(Node.PageIndex).MultiPageTable != null)
                elems.Add(GetPage(Node.PageIndex).MultiPageTable.GetElement());

            if (prevOnPage || elems.Count > 0)
            {
                float value = prevOnPage ? prevNode.Element.Location.Bottom : -1;
                foreach (IDocumentElement elem in elems)
                {
                    if (elem.Location.StartPage == Node.PageIndex && elem.Location.Top < Node.Value)
                        value = Math.Max(value, elem.Location.Top);
                    else if (elem.Location.EndPage == Node.PageIndex && elem.Location.Bottom < Node.Value)
                        value = Math.Max(value, elem.Location.Bottom);
                }
                if (value != -1)
                    return new InternalNode(value, Node.PageIndex, this);
            }

            for (int i = Node.PageIndex - 1; i >= 0; i--)
            {
                elems.Clear();
                bool prevOnCurrent = prevNode != null && prevNode.Element.Location.EndPage == i;
                elems = this[i].Search(new TLocation(prevOnCurrent ? prevNode.Element.Location.Bottom : 0,
                    0, float.MaxValue, float.MaxValue, i, i), false, true, false);
                if (GetPage(i).MultiPageTable != null)
                    elems.Add(GetPage(i).MultiPageTable.GetElement());

                if (prevOnCurrent || elems.Count > 0)
                {
                    float value = prevOnCurrent ? prevNode.Element.Location.Bottom : -1;
                    foreach (IDocumentElement elem in elems)
                    {
                        if (elem.Location.StartPage == i)
                            value = Math.Max(value, elem.Location.Top);
                        else if (elem.Location.EndPage == i)
                            value = Math.Max(value, elem.Location.Bottom);
                    }
                    if (value != -1)
                        return new InternalNode(value, i, this);
                }
            }
            return null;
        }

        public InternalNode OldGetPrevNode(InternalNode Node, bool MultiPage)
        {
            InternalNode prev = OldGetPrevNode(Node);
            if (MultiPage)
                return prev;
            if (prev != null && Node.PageIndex == prev.PageIndex)
                return prev;
            return null;
        }

        public InternalNode OldGetNextNode(InternalNode Node)
        {
            float nextValue = float.MaxValue;
            int nextPage = int.MaxValue;

            foreach (IDocumentElement elem in Node.Begin)
            {
                if (Node.PageIndex == elem.Location.EndPage && Node.Value == elem.Location.Bottom)
                    continue;
                if (elem.Location.EndPage < nextPage)
                {
                    nextValue = elem.Location.Bottom;
                    nextPage = elem.Location.EndPage;
                }
                else if (elem.Location.EndPage == nextPage && elem.Location.Bottom < nextValue)
                    nextValue = elem.Location.Bottom;
            }

            T2DNode node = FindBeginNode(Node.Value, Node.PageIndex, Dimention.Y);
            while (node != null && node.Element.Location.StartPage < Node.PageIndex)
                node = GetNextNode(node, Dimention.Y);
            while (node != null && node.Element.Location.StartPage == Node.PageIndex && node.Element.Location.Top <= Node.Value)
                node = GetNextNode(node, Dimention.Y);

            if (node != null)
            {
                if (node.Element.Location.StartPage < nextPage)
                {
                    nextValue = node.Element.Location.Top;
                    nextPage = node.Element.Location.StartPage;
                }
                else if (node.Element.Location.StartPage == nextPage && node.Element.Location.Top < nextValue)
                    nextValue = node.Element.Location.Top;
            }

            bool found = nextPage < PagesCount;
            List<IDocumentElement> elems = this[Node.PageIndex].Search(new TLocation(Node.Value, 0,
                found && nextPage == Node.PageIndex ? nextValue : float.MaxValue, float.MaxValue, Node.PageIndex, Node.PageIndex), false, true, false);
            if (GetPage(Node.PageIndex).MultiPageTable != null)
                elems.Add(GetPage(Node.PageIndex).MultiPageTable.GetElement());

            if ((found && nextPage == Node.PageIndex) || elems.Count > 0)
            {
                float value = nextPage == Node.PageIndex ? nextValue : float.MaxValue;
                bool hasValue = false;
                foreach (IDocumentElement elem in elems)
                {
                    if (elem.Location.StartPage == Node.PageIndex && elem.Location.Top > Node.Value)
                    {
                        value = Math.Min(value, elem.Location.Top);
                        hasValue = true;
                    }
                    else if (elem.Location.EndPage == Node.PageIndex && elem.Location.Bottom > Node.Value)
                    {
                        value = Math.Min(value, elem.Location.Bottom);
                        hasValue = true;
                    }
                }
                if (hasValue)
                    return new InternalNode(value, Node.PageIndex, this);
            }

            for (int i = Node.PageIndex + 1; i < PagesCount; i++)
            {
                elems.Clear();
                elems = this[i].Search(new TLocation(0, 0, found && nextPage == i ? nextValue : 0, float.MaxValue, i, i), false, true, false);
                if (GetPage(i).MultiPageTable != null)
                    elems.Add(GetPage(i).MultiPageTable.GetElement());

                if ((found && nextPage == i) || elems.Count > 0)
                {
                    float value = nextPage == i ? nextValue : float.MaxValue;
                    bool hasValue = false;
                    foreach (IDocumentElement elem in elems)
                    {
                        if (elem.Location.StartPage == i)
                        {
                            value = Math.Min(value, elem.Location.Top);
                            hasValue = true;
                        }
                        else if (elem.Location.EndPage == i)
                        {
                            value = Math.Min(value, elem.Location.Bottom);
                            hasValue = true;
                        }
                    }
                    if (hasValue)
                        return new InternalNode(value, i, this);
                }
            }
            return null;
        }

        public InternalNode OldGetNextNode(InternalNode Node, bool MultiPage)
        {
            InternalNode next = OldGetNextNode(Node);
            if (MultiPage)
                return next;
            if (next != null && Node.PageIndex == next.PageIndex)
                return next;
            return null;
        }

        public InternalNode OldFindBeginNode(float Coordinate, int PageIndex)
        {
            InternalNode node = new InternalNode(Coordinate, PageIndex, this);
            if (node.ElementsBeginCount > 0 || node.ElementsEndCount > 0)
                return node;
            return OldGetNextNode(node);
        }

        public InternalNode OldFindEndNode(float Coordinate, int PageIndex)
        {
            InternalNode node = new InternalNode(Coordinate, PageIndex, this);
            if (node.ElementsBeginCount > 0 || node.ElementsEndCount > 0)
                return node;
            return OldGetPrevNode(node);
        }

        public InternalNode OldGetFirstNodeByPage(int pageIndex)
        {
            T2DNode first = GetFirstNodeByPage(pageIndex, Dimention.Y);
            float value = first == null ? -1 : first.Element.Location.Top;

            if (GetPage(pageIndex).MultiPageTable != null && GetPage(pageIndex).MultiPageTable.GetElement().Location.EndPage == pageIndex)
            {
                if (value == -1)
                    value = GetPage(pageIndex).MultiPageTable.GetElement().Location.Bottom;
                else
                    value = Math.Min(value, GetPage(pageIndex).MultiPageTable.GetElement().Location.Bottom);
            }

            if (value == -1)
                return null;
            return new InternalNode(value, pageIndex, this);
        }

        public InternalNode OldGetLastNodeByPage(int pageIndex)
        {
            T2DNode last = GetLastNodeByPage(pageIndex, Dimention.Y);
            if (last == null)
            {
                if (GetPage(pageIndex).MultiPageTable != null)
                {
                    IDocumentElement elem = GetPage(pageIndex).MultiPageTable.GetElement();
                    if (elem.Location.EndPage == pageIndex)
                        return new InternalNode(elem.Location.Bottom, pageIndex, this);
                }
                return null;
            }

            InternalNode node = new InternalNode(last.Element.Location.Top, pageIndex, this);
            InternalNode next = OldGetNextNode(node);
            while (next != null && next.PageIndex == pageIndex)
            {
                node = next;
                next = OldGetNextNode(node);
            }
            return node;
        }

        public List<TParagraph> OldGetParagraphsRow(InternalNode NodeBegin, float YMergeTolerance, bool OnlyRowsWithNoOtherElements, out InternalNode StartNode, out InternalNode EndNode)
        {
            bool foreignElemFound;
            return OldGetParagraphsRow(NodeBegin, YMergeTolerance, OnlyRowsWithNoOtherElements, out StartNode, out EndNode, out foreignElemFound, -1, -1);
        }

        public List<TParagraph> OldGetParagraphsRow(InternalNode NodeBegin, float YMergeTolerance, bool OnlyRowsWithNoOtherElements, out InternalNode StartNode, out InternalNode EndNode, out bool ForeignElemFound)
        {
            return OldGetParagraphsRow(NodeBegin, YMergeTolerance, OnlyRowsWithNoOtherElements, out StartNode, out EndNode, out ForeignElemFound, -1, -1);
        }

        public List<TParagraph> OldGetParagraphsRow(InternalNode NodeBegin, float YMergeTolerance, bool OnlyRowsWithNoOtherElements, out InternalNode StartNode, out InternalNode EndNode, out bool ForeignElemFound, float LeftBound, float RightBound)
        {
            List<TParagraph> Paragraphs = new List<TParagraph>();
            IDocumentElement Elem = null;
            InternalNode TmpBegin = NodeBegin;
            ForeignElemFound = false;

            // Find the first node that begins with a paragraph
            bool found = false;
            do
            {
                List<IDocumentElement> elems = TmpBegin.Begin;
                for (int i = 0; i < elems.Count; i++)
                {
                    IDocumentElement elem = elems[i];
                    if ((LeftBound == -1 || (elem.Location.Left >= LeftBound && elem.Location.Right <= RightBound))
                        && elem is TParagraph)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    TmpBegin = OldGetNextNode(TmpBegin);
                    if (TmpBegin == null)
                    {
                        StartNode = null;
                        EndNode = null;
                        return Paragraphs;
                    }
                }
            }
            while (!found);

            InternalNode TmpEnd = OldGetNextNode(TmpBegin);
            float SavedEnd = -1;
            int LastEndPage = -1;

            while (TmpBegin != null && TmpBegin != TmpEnd)
            {
                List<IDocumentElement> elems = TmpBegin.Begin;
                for (int i = 0; i < elems.Count; i++)
                {
                    Elem = elems[i];
                    if (LeftBound != -1 && (Elem.Location.Left < LeftBound || Elem.Location.Right > RightBound))
                        continue;

                    if (Elem is TParagraph && !Elem.ElementFlags.IsHeader && !Elem.ElementFlags.IsFooter)
                    {
                        if (Elem.Location.Top >= SavedEnd || LastEndPage != Elem.Location.StartPage)
                        {
                            Paragraphs.Add(Elem as TParagraph);
                            if (TmpEnd.Value < Elem.OldNodeEnd.Value)
                                TmpEnd = Elem.OldNodeEnd;
                        }
                        if ((Elem as TParagraph).Angle != 0)
                        {
                            Paragraphs.Clear();
                            if (LastEndPage == Elem.OldNodeEnd.PageIndex)
                                SavedEnd = Math.Max(Elem.OldNodeEnd.Value, SavedEnd);
                            else
                                SavedEnd = Elem.OldNodeEnd.Value;
                            LastEndPage = Elem.OldNodeEnd.PageIndex;
                            break;
                        }
                    }
                    else if (Elem is TKeyword || Elem is TTable || Elem is TAnchor)
                    {
                        if (OnlyRowsWithNoOtherElements)
                        {
                            Paragraphs.Clear();
                            if (LastEndPage == Elem.OldNodeEnd.PageIndex)
                                SavedEnd = Math.Max(Elem.OldNodeEnd.Value, SavedEnd);
                            else
                                SavedEnd = Elem.OldNodeEnd.Value;
                            LastEndPage = Elem.OldNodeEnd.PageIndex;
                        }
                        ForeignElemFound = true;
                    }
                }

                TmpBegin = OldGetNextNode(TmpBegin);
                if (TmpBegin == TmpEnd)
                {
                    InternalNode Tmp = OldGetNextNode(TmpEnd);
                    if (Tmp != null)
                    {
                        if (Paragraphs.Count == 0)
                            TmpEnd = Tmp;
                        else if (YMergeTolerance >= 0)
                        {
                            if (TmpBegin.ElementsBeginCount > 0)
                                TmpEnd = Tmp;
                            else if (TmpBegin.Value + YMergeTolerance > Tmp.Value && Tmp.PageIndex == TmpBegin.PageIndex)
                                TmpEnd = Tmp;
                        }
                    }
                }
            }

            EndNode = TmpEnd;
            if (Paragraphs.Count > 0)
                StartNode = Paragraphs[0].OldNodeBegin;
            else StartNode = null;

            Paragraphs.Sort(Compare.CompareByX);
            return Paragraphs;
        }

        public TParagraph OldGetFirstParagraph()
        {
            for (InternalNode node = OldGetFirstNodeByPage(0); node != null; node = OldGetNextNode(node))
            {
                foreach (IDocumentElement elem in node.Begin)
                    if (elem.GetType() == typeof(TParagraph))
                        return (TParagraph)elem;
            }
            return null;
        }

        public IDocumentElement OldGetFirstElement()
        {
            for (InternalNode node = OldGetFirstNodeByPage(0); node != null; node = OldGetNextNode(node))
            {
                foreach (IDocumentElement elem in node.Begin)
                    if (elem.GetType() != typeof(TParagraph) && elem.GetType() != typeof(TMetaTag))
                        return elem;
            }
            return null;
        }

        public IDocumentElement OldGetBelowByType(IDocumentElement Element, Type Type, TTolerance Tolerance, bool IgnoreUsed)
        {
            if (Element == null)
                return null;

            InternalNode node = Element.OldNodeEnd;
            do
            {
                List<IDocumentElement> elems = node.Begin;
                for (int i = 0; i < elems.Count; i++)
                {
                    if (elems[i].GetType() != Type)
                        continue;

                    IDocumentElement ToReturn = elems[i];
                    if (Element.Location.Width + Tolerance.Left + Tolerance.Right <= ToReturn.Location.Width &&
                        (!(Element.Location.Left != ToReturn.Location.Left && Element.Location.Right != ToReturn.Location.Right) ||
                        (Tolerance.Centering != -1 && Math.Abs(Element.Location.Left + Element.Location.Width / 2 - (ToReturn.Location.Left + ToReturn.Location.Width / 2)) <= Tolerance.Centering)))
                    {
                        if (!IgnoreUsed)
                            return ToReturn;

                        bool used = false;
                        if (ToReturn is TParagraph)
                        {
                            foreach (TWord wrd in (ToReturn as TParagraph).Words)
                                if (!((wrd.ParentElement is TParagraph) || (wrd.ParentElement is TMetaTag) || (wrd.ParentElement is TKeyword)) && wrd.ParentElement != null)
                                {
                                    used = true;
                                    break;
                                }
                        }
                        return used ? null : ToReturn;
                    }
                }
                node = OldGetNextNode(node);
            }
            while (node != null && node.PageIndex == Element.Location.EndPage && Element.Location.Bottom > node.Value - Tolerance.Bottom);

            return null;
        }

        public IDocumentElement OldGetBelowByTypeFRP(IDocumentElement Element, Type Type, TTolerance Tolerance, bool IgnoreUsed)
        {
            if (Element == null)
                return null;

            for (InternalNode node = Element.OldNodeEnd; node != null; node = OldGetNextNode(node))
            {
                List<IDocumentElement> elems = node.Begin;
                for (int i = 0; i < elems.Count; i++)
                {
                    if (elems[i].GetType() != Type)
                        continue;

                    IDocumentElement ToReturn = elems[i];
                    if (ToReturn.Location.Top - Element.Location.Bottom < Tolerance.Bottom && ToReturn.Location.StartPage == Element.Location.StartPage)
                    {
                        if (Math.Abs(Element.Location.Right - ToReturn.Location.Left) <= Tolerance.Left)
                        {
                            if (!IgnoreUsed)
                                return ToReturn;

                            bool used = false;
                            if (ToReturn is TParagraph)
                            {
                                foreach (TWord wrd in (ToReturn as TParagraph).Words)
                                    if (!((wrd.ParentElement is TParagraph) || (wrd.ParentElement is TMetaTag) || (wrd.ParentElement is TKeyword)) && wrd.ParentElement != null)
                                    {
                                        used = true;
                                        break;
                                    }
                            }
                            return used ? null : ToReturn;
                        }
                    }
                    else
                        return null;
                }
            }
            return null;
        }

        public IDocumentElement OldGetAboveByType(IDocumentElement Element, Type Type, TTolerance Tolerance, bool IgnoreUsed)
        {
            if (Element == null)
                return null;

            for (InternalNode node = Element.OldNodeBegin; node != null; node = OldGetPrevNode(node))
            {
                List<IDocumentElement> elems = node.End;
                for (int i = 0; i < elems.Count; i++)
                {
                    if (elems[i].GetType() != Type)
                        continue;

                    IDocumentElement ToReturn = elems[i];
                    if (Element.Location.Top - ToReturn.Location.Bottom <= Tolerance.Top && ToReturn.Location.StartPage == Element.Location.StartPage)
                    {
                        if (Element.Location.Width + Tolerance.Left + Tolerance.Right >= ToReturn.Location.Width &&
                            (!(Element.Location.Left != ToReturn.Location.Left && Element.Location.Right != ToReturn.Location.Right) ||
                            (Tolerance.Centering != -1 && Math.Abs(Element.Location.Left + Element.Location.Width / 2 - (ToReturn.Location.Left + ToReturn.Location.Width / 2)) <= Tolerance.Centering)))
                        {
                            if (!IgnoreUsed)
                                return ToReturn;

                            bool used = false;
                            if (ToReturn is TParagraph)
                            {
                                foreach (TWord wrd in (ToReturn as TParagraph).Words)
                                    if (!((wrd.ParentElement is TParagraph) || (wrd.ParentElement is TMetaTag)) && wrd.ParentElement != null)
                                    {
                                        used = true;
                                        break;
                                    }
                            }
                            return used ? null : ToReturn;
                        }
                    }
                    else
                        return null;
                }
            }
            return null;
        }

        public IDocumentElement OldGetLeftByType(IDocumentElement Element, Type Type, TTolerance MergingTolerance, bool IgnoreUsed)
        {
            if (Element == null)
                return null;

            List<IDocumentElement> elems = Element.OldNodeBegin.Begin;
            int index = 0;
            for (; index < elems.Count; index++)
                if (elems[index] == Element)
                    break;

            for (index--; index >= 0; index--)
            {
                if (elems[index].GetType() != Type)
                    continue;

                IDocumentElement ToReturn = elems[index];
                if (ToReturn.Location.Height == Element.Location.Height && Element.Location.Left - ToReturn.Location.Right <= MergingTolerance.Left)
                {
                    if (!IgnoreUsed)
                        return ToReturn;

                    bool used = false;
                    if (ToReturn is TParagraph)
                    {
                        foreach (TWord wrd in (ToReturn as TParagraph).Words)
                            if (!((wrd.ParentElement is TParagraph) || (wrd.ParentElement is TMetaTag)) && wrd.ParentElement != null)
                            {
                                used = true;
                                break;
                            }
                    }
                    return used ? null : ToReturn;
                }
            }
            return null;
        }

        public IDocumentElement OldGetRightByType(IDocumentElement Element, Type Type, TTolerance MergingTolerance, bool IgnoreUsed)
        {
            if (Element == null)
                return null;

            InternalNode begin = Element.OldNodeBegin;
            InternalNode end = Element.OldNodeBegin;

            while (begin.Value > Element.Location.Top - MergingTolerance.Top && begin.PageIndex == Element.Location.StartPage)
            {
                if (OldGetPrevNode(begin) == null)
                    break;
                begin = OldGetPrevNode(begin);
            }

            while (end.Value < Element.Location.Bottom + MergingTolerance.Bottom && end.PageIndex == Element.Location.StartPage)
            {
                if (OldGetNextNode(end) == null)
                    break;
                end = OldGetNextNode(end);
            }

            IDocumentElement result = null;
            IDocumentElement candidate = null;
            do
            {
                List<IDocumentElement> elems = begin.Begin;
                for (int i = 0; i < elems.Count; i++)
                {
                    candidate = elems[i];
                    if (candidate.GetType() != Type || candidate == Element || candidate.Location.Left < Element.Location.Right
                        || candidate.ElementFlags.IsIgnorable)
                    {
                        candidate = null;
                        continue;
                    }

                    // An element above the current one blocks the search on this node
                    if (candidate.Location.Right >= Element.Location.Left && candidate.Location.Left <= Element.Location.Right
                        && candidate.Location.Bottom <= Element.Location.Top)
                    {
                        candidate = null;
                        break;
                    }

                    if (candidate.Location.Height <= Element.Location.Height + MergingTolerance.Top + MergingTolerance.Bottom
                        && candidate.Location.Left - Element.Location.Right <= MergingTolerance.Right
                        && candidate.Location.Top >= Element.Location.Top - MergingTolerance.Top
                        && candidate.Location.Bottom <= Element.Location.Bottom + MergingTolerance.Bottom)
                    {
                        if (IgnoreUsed && candidate is TParagraph)
                        {
                            foreach (TWord wrd in (candidate as TParagraph).Words)
                                if (!((wrd.ParentElement is TParagraph) || (wrd.ParentElement is TMetaTag)) && wrd.ParentElement != null)
                                {
                                    candidate = null;
                                    break;
                                }
                        }
                        break;
                    }
                    candidate = null;
                }

                if (candidate != null && candidate.ToString().Trim() != "")
                {
                    if (result != null && candidate != result)
                    {
                        if (result.Location.Right >= candidate.Location.Left && result.Location.Left <= candidate.Location.Right)
                            return null;
                        if (candidate.Location.Left < result.Location.Left)
                            result = candidate;
                    }
                    else
                        result = candidate;
                }

                begin = OldGetNextNode(begin);
            }
            while (begin != end);

            return result;
        }

        public bool OldIsLonely(IDocumentElement Element, TTolerance Tolerance)
        {
            IDocumentElement next = OldGetNextByType(Element, typeof(TParagraph));
            IDocumentElement prev = OldGetPrevByType(Element, typeof(TParagraph));

            if (prev != null && prev.Location.Right + Tolerance.Left > Element.Location.Left
                && Element.Location.Height == prev.Location.Height
                && prev.Location.Bottom >= Element.Location.Top && prev.Location.Top <= Element.Location.Bottom)
                return false;

            if (next != null && Element.Location.Right + Tolerance.Right > next.Location.Left
                && Element.Location.Height == next.Location.Height
                && next.Location.Bottom >= Element.Location.Top && next.Location.Top <= Element.Location.Bottom)
                return false;

            return true;
        }

        public IDocumentElement OldGetPrevByType(IDocumentElement Element, Type Type)
        {
            if (Element == null)
                return null;

            InternalNode node = Element.OldNodeBegin;
            List<IDocumentElement> elems = node.Begin;
            int index = 0;
            for (; index < elems.Count; index++)
                if (elems[index] == Element)
                    break;

            for (index--; index >= 0; index--)
                if (Type.IsInstanceOfType(elems[index]))
                    return elems[index];

            for (node = OldGetPrevNode(node, false); node != null; node = OldGetPrevNode(node, false))
                foreach (IDocumentElement elem in node.Begin)
                    if (Type.IsInstanceOfType(elem))
                        return elem;

            // When the node walk finds nothing, earlier pages are scanned backwards from their last node.
            // Pages without that type are skipped by their counts.
            int page = Element.OldNodeBegin.PageIndex - 1;
            while (page >= 0)
            {
                if (GetPage(page).ElementCounts.GetCount(Type) > 0)
                {
                    for (node = OldGetLastNodeByPage(page); node != null; node = OldGetPrevNode(node, false))
                    {
                        elems = node.Begin;
                        for (int i = elems.Count - 1; i >= 0; i--)
                            if (Type.IsInstanceOfType(elems[i]))
                                return elems[i];
                    }
                }
                page--;
            }
            return null;
        }

        public IDocumentElement OldGetNextByType(IDocumentElement Element, Type Type)
        {
            if (Element == null)
                return null;

            InternalNode node = Element.OldNodeBegin;
            List<IDocumentElement> elems = node.Begin;
            int index = 0;
            for (; index < elems.Count; index++)
                if (elems[index] == Element)
                    break;

            for (index++; index < elems.Count; index++)
                if (Type.IsInstanceOfType(elems[index]))
                    return elems[index];

            for (node = OldGetNextNode(node, false); node != null; node = OldGetNextNode(node, false))
                foreach (IDocumentElement elem in node.Begin)
                    if (Type.IsInstanceOfType(elem))
                        return elem;

            int page = Element.OldNodeBegin.PageIndex + 1;
            while (page < PagesCount)
            {
                if (GetPage(page).ElementCounts.GetCount(Type) > 0)
                {
                    for (node = OldGetFirstNodeByPage(page); node != null; node = OldGetNextNode(node, false))
                        foreach (IDocumentElement elem in node.Begin)
                            if (Type.IsInstanceOfType(elem))
                                return elem;
                }
                page++;
            }
            return null;
        }

        public TParagraph OldGetFirstParagraphInLocation(TLocation Loc)
        {
            Compare.CompareYItems yComparer = Compare.CompareY;
            TParagraph result = null;
            TYCoordinate coordinate = new TYCoordinate(Loc.Top, Loc.StartPage);

            List<TParagraph> paragraphs = OldGetParagraphsByCoordinate(coordinate);
            while (paragraphs.Count == 0)
            {
                coordinate = OldGetNextCoordinate(coordinate.Coordinates, coordinate.Pages);
                if (coordinate == null)
                    break;
                paragraphs = OldGetParagraphsByCoordinate(coordinate);
            }

            if (paragraphs.Count > 0)
            {
                TYCoordinate firstCoordinate = new TYCoordinate(paragraphs[0].Location.Top, paragraphs[0].Location.StartPage);
                TYCoordinate lastCoordinate = new TYCoordinate(Loc.Bottom, Loc.EndPage);
                if (yComparer(firstCoordinate, lastCoordinate) <= 0)
                {
                    foreach (TParagraph paragraph in paragraphs)
                        if (paragraph.Location.Right > Loc.Left && paragraph.Location.Left < Loc.Right)
                        {
                            result = paragraph;
                            break;
                        }
                }
            }
            return result;
        }

        public TYCoordinate OldGetNextCoordinate(float Coordinate, int PageIndex)
        {
            InternalNode end = OldFindEndNode(Coordinate, PageIndex);
            if (end == null)
                return null;

            InternalNode next = OldGetNextNode(end);
            if (next == null)
                return null;

            return new TYCoordinate(next.Value, next.PageIndex);
        }

        public List<TParagraph> OldGetParagraphsByCoordinate(TYCoordinate Coord)
        {
            List<TParagraph> paragraphs = new List<TParagraph>();
            InternalNode node = OldFindBeginNode(Coord.Coordinates, Coord.Pages);
            if (node == null)
                return new List<TParagraph>();

            foreach (IDocumentElement elem in node.Begin)
                if (elem.GetType() == typeof(TParagraph))
                    paragraphs.Add((TParagraph)elem);

            return paragraphs;
        }

        public IDocumentElement OldGetNextElement(IDocumentElement Element)
        {
            if (Element == null)
                return null;

            InternalNode node = Element.OldNodeBegin;
            if (node == null)
                return null;

            int index = 0;
            List<IDocumentElement> elems = node.Begin;
            for (int i = 0; i < elems.Count; i++)
                if (elems[i] == Element)
                {
                    index = i;
                    break;
                }

            while (node != null)
            {
                elems = node.Begin;
                for (int i = index + 1; i < elems.Count; i++)
                {
                    IDocumentElement elem = elems[i];
                    if (elem.GetType() != typeof(TParagraph) && elem.GetType() != typeof(TMetaTag))
                        return elem;
                }
                index = -1;
                node = OldGetNextNode(node);
            }
            return null;
        }

        public IDocumentElement OldGetPrevElement(IDocumentElement Element)
        {
            if (Element == null)
                return null;

            InternalNode node = Element.OldNodeBegin;
            int index = 0;
            List<IDocumentElement> elems = node.Begin;
            for (int i = 0; i < elems.Count; i++)
                if (elems[i] == Element)
                {
                    index = i;
                    break;
                }

            while (node != null)
            {
                elems = node.Begin;
                for (int i = index - 1; i >= 0; i--)
                {
                    IDocumentElement elem = elems[i];
                    if (elem.GetType() != typeof(TParagraph) && elem.GetType() != typeof(TMetaTag))
                        return elem;
                }
                node = OldGetPrevNode(node);
                if (node != null)
                    index = node.ElementsBeginCount;
            }
            return null;
        }

        public IDocumentElement OldGetPrevElementForAnchors(Type Type, float Coordinate, int PageIndex)
        {
            if (PageIndex < 0 || PageIndex > PagesCount)
                return null;

            int StartPage = Math.Min(PageIndex, PagesCount - 1);
            while (StartPage >= 0 && GetPage(StartPage).ElementCounts.GetCount(Type) == 0)
                StartPage--;

            if (StartPage >= 0)
            {
                if (StartPage != PageIndex)
                    Coordinate = Int32.MaxValue;

                InternalNode node = OldFindEndNode(Coordinate, StartPage);
                while (node != null && node.GetElementCount(Type) == 0)
                    node = OldGetPrevNode(node, false);

                if (node != null)
                    foreach (IDocumentElement elem in node.Begin)
                        if (elem.GetType() == Type)
                            return elem;
            }
            return null;
        }

        public IDocumentElement OldGetNextElementForAnchors(Type Type, float Coordinate, int PageIndex)
        {
            if (PageIndex < 0 || PageIndex > PagesCount)
                return null;

            int StartPage = PageIndex;
            while (StartPage < PagesCount && GetPage(StartPage).ElementCounts.GetCount(Type) == 0)
                StartPage++;

            if (StartPage < PagesCount)
            {
                if (StartPage != PageIndex)
                    Coordinate = 0;

                InternalNode node = OldFindBeginNode(Coordinate, StartPage);
                while (node != null && node.GetElementCount(Type) == 0)
                    node = OldGetNextNode(node, false);

                if (node != null)
                    foreach (IDocumentElement elem in node.Begin)
                        if (elem.GetType() == Type)
                            return elem;
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Kinds of elements that can be retrieved from a location
        /// </summary>
        public enum ElementType
        {
            DocumentElement = 1,
            Anchorable = 2,
            Anchored = 3,
            NativeElement = 4,
            Paragraph = 5,
            Image = 6,
            DRPKeyword = 7,
            FRPKeyword = 8,
            Keyword = 9,
            Graph = 10,
            Metatag = 11,
            NonIgnorableNatives = 12,
            Word = 13,
        }
    }

}
