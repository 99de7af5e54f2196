namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// A list of operations that should utilize mutex in order to sync. processes within processors.
    /// </summary>
    public enum MutexProcessors
    {
        /// <summary>
        /// THe processor's method does not acquire a mutex for synchronization.
        /// The method should not be called directly and should always be encapsulated by a 
        /// synchronized method.
        /// </summary>
        UNPROTECTED_ACCESS = 0x1,
        /// <summary>
        /// Values name locks; callers pass them through ThreadWaitControl and ThreadReleaseControl.
        /// </summary>
        UNIFIEDXML_GenerateOutputXML = 0x2,
        /// <summary>
        /// Tree functions
        /// </summary>
        TREE_CahcheProcessor = 0x3,
        /// <summary>
        /// Presenter
        /// </summary>
        PRESENTER_MapDocument = 0x4,
        /// <summary>
        /// Overrides
        /// </summary>
        OVERRIDE_FORCE_FULL_RELEASE = 0x65,
        /// <summary>
        /// The override values sit apart from the per-component ranges.
        /// </summary>
        OVERRIDE_FORCE_FULL_COMPRESSION = 0x66,

        /// <summary>
        /// Designer
        /// </summary>
        DESIGNER_GetPaintingRegion = 0x44D,
        /// <summary>
        /// Each component uses its own numeric block so identifiers do not collide.
        /// </summary>
        DESIGNER_RemoveElement = 0x44E,
        /// <summary>
        /// Numbering runs on in steps of one within a block.
        /// </summary>
        DESIGNER_Page_Paint = 0x44F,
        /// <summary>
        /// Numbering runs on in steps of one within a block.
        /// </summary>
        DESIGNER_ObjectNameCOMBOFill = 0x450,
        /// <summary>
        /// Equal to UNIFIEDXML_GenerateXMLFromIDRF, so the two compare equal and share a lock.
        /// </summary>
        DESIGNER_RemoveMultirunElements = 0x451,

        /// <summary>
        /// XmlProcessor
        /// </summary>
        UNIFIEDXML_GenerateXMLFromIDRF = 0x451,

        /// <summary>
        /// FRP Related
        /// </summary>
        FRP_UpdateDictionary = 0x4b1,
        /// <summary>
        /// FRP operations use the block starting at 0x4b1.
        /// </summary>
        FRP_BuildFRP = 0x4b2,
        /// <summary>
        /// Comparing an IDRF with an FRP takes its own lock.
        /// </summary>
        FRP_CompareIDRFWithFRP = 0x4b3,

        /// <summary>
        /// TreeFunction
        /// </summary>
        TREEFUNCTIONS_GetWordsByString = 0x515,
        /// <summary>
        /// TreeFunctions operations each have a separate value, so each takes its own lock.
        /// </summary>
        TREEFUNCTIONS_CreateTable = 0x516,
        /// <summary>
        /// Create, change and reconstruct operations are numbered in that order.
        /// </summary>
        TREEFUNCTIONS_CreateAnchor = 0x517,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        TREEFUNCTIONS_CreateDRPKeywords = 0x518,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        TREEFUNCTIONS_CreateGraph = 0x519,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        TREEFUNCTIONS_CreateTextBox = 0x51a,
        /// <summary>
        /// Change operations follow the create operations.
        /// </summary>
        TREEFUNCTIONS_ChangeTable = 0x51b,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        TREEFUNCTIONS_ChangeAnchor = 0x51c,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        TREEFUNCTIONS_ChangeDRPKeywords = 0x51d,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        TREEFUNCTIONS_ChangeGraph = 0x51e,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        TREEFUNCTIONS_ChangeTextBox = 0x51f,
        /// <summary>
        /// Reconstruct operations follow the change operations.
        /// </summary>
        TREEFUNCTIONS_ReconstructTable = 0x520,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        TREEFUNCTIONS_ReconstructDRPKeywords = 0x521,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        TREEFUNCTIONS_ReconstructAnchor = 0x522,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        TREEFUNCTIONS_ReconstructGraph = 0x523,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        TREEFUNCTIONS_ReconstructTextBox = 0x524,
        /// <summary>
        /// Column changes take their own lock.
        /// </summary>
        TREEFUNCTIONS_ChangeCols = 0x525,
        /// <summary>
        /// Adding a meta word to the IDRF takes its own lock.
        /// </summary>
        TREEFUNCTIONS_ADDMetawordToIDRF = 0x526,
        /// <summary>
        /// Hit testing takes its own lock.
        /// </summary>
        TREEFUNCTIONS_GetClickedElement = 0x527,


        /// <summary>
        /// IDRF
        /// </summary>
        IDRF_RemoveTable = 0x579,

        /// <summary>
        /// TableProcessor
        /// </summary>
        TABLEPROCESSOR_TableReconstrution = 0x7d1,
        /// <summary>
        /// TableProcessor operations use the block starting at 0x7d1.
        /// </summary>
        TABLEPROCESSOR_SelectTable = 0x7d2,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        TABLEPROCESSOR_CalculateRowsByColumn = 0x7d3,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        TABLEPROCESSOR_ProcessIDRF = 0x7d4,

        /// <summary>
        /// DRP Keyword Processor
        /// </summary>
        DRPKWDPROCESSOR_DRPKeywordReconstruction = 0x835,
        /// <summary>
        /// The keyword processor locks create and restore steps separately.
        /// </summary>
        DRPKWDPROCESSOR_CreateKeywordsHorizontal = 0x836,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        DRPKWDPROCESSOR_NativeKeywordRestore = 0x837,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        DRPKWDPROCESSOR_HorizontalKeywordRestore = 0x838,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        DRPKWDPROCESSOR_VerticalKeywordRestore = 0x839,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        DRPKWDPROCESSOR_SetVerticalKeyPosition = 0x83a,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        DRPKWDPROCESSOR_CreateKeywordsVertical = 0x83b,

        /// <summary>
        /// AncorsProcessor
        /// </summary>
        ANCHORPROCESSOR_FindLowerAnchor = 0x899,
        /// <summary>
        /// Anchor processor operations each have a separate lock.
        /// </summary>
        ANCHORPROCESSOR_FindUpperAnchor = 0x89a,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        ANCHORPROCESSOR_CreateAnchor = 0x89b,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        ANCHORPROCESSOR_FindLocByAnchors = 0x89c,

        //Words Weight
        WORDSWEIGHTPROCESSOR_WordsWeight = 0x8fd,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        WORDSWEIGHTPROCESSOR_CheckCountForFirstPage = 0x8fe,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        WORDSWEIGHTPROCESSOR_MetaWordsProcess = 0x8ff,

        //FRP Handler
        FRPHANDLERBUILDER_BuildMetawords = 0x961,
        /// <summary>
        /// The implementation step has its own value apart from BuildMetawords.
        /// </summary>
        FRPHANDLERBUILDER_BuildMetaWordsImpl = 0x962,

        //IDRF
        BinaryProcessor_GetStreamBuffer = 0xBB9,
        /// <summary>
        /// Page-wise binary parsing is locked apart from buffer access.
        /// </summary>
        BinaryProcessor_ParseDividedBinaryPage = 0xBBA,

        //Multirun
        MULTIRUN_MultirunCompare = 0xfa1,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        MULTIRUN_ClearMultirun = 0xfa2,

        //DRP
        DRP_CreateLocalIDRF = 0x1389,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        DRP_ReconstructIDRF = 0x138a,

        /// <summary>
        ///  Parser Components
        /// </summary>
        PlainTextParserPG = 0x2711,
        /// <summary>
        /// Each parser has its own value.
        /// </summary>
        PlainTextParserWD = 0x2712,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        ABIFParser = 0x2713,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        PDFPARSER_MapDocument = 0x2AF9,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        OFFICE2007_FillingIDRF = 0x2EE1,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        Bridge_Script = 0x4E21,

        //Indexers
        LUCENE_INDEXER = 0x1770,

        /// <summary>
        /// Report Generator
        /// </summary>
        ReportGenerator = 0x1B58,

        //Users
        P000 = 0x1B59,
        /// <summary>
        /// P000 to P009 are consecutive values in the block after ReportGenerator.
        /// </summary>
        P001 = 0x1B5A,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        P002 = 0x1B5B,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        P003 = 0x1B5C,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        P004 = 0x1B5D,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        P005 = 0x1B5E,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        P006 = 0x1B5F,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        P007 = 0x1B60,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        P008 = 0x1B61,
        /// <summary>
        /// Values run on in steps of one.
        /// </summary>
        P009 = 0x1B62
    }
}
