namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Tags of the page record (mtPage, read by the binary processor as its bare page) and of the
    /// page size and counters record (mtPageSize, its page counters). The size markers ending in
    /// 2 hold floats; the plain ones are the older whole-number form. Stored values.
    /// </summary>
    public enum EFieldMarkers
    {
        mtPage = 0x07000000,
        mfPageHeight2 = 0x07010000,
        mfPageWidth2 = 0x07020000,
        mtPageGfx = 0x07030000,
        mfAnchorcount = 0x07040000,
        mfImagescount = 0x07050000,
        mfWordscount = 0x07060000,
        mfParagraphscount = 0x07070000,
        mfTablecount = 0x07080000,
        mfTextBoxcount = 0x07090000,
        mfGraphscount = 0x070A0000,
        mfKeywordscount = 0x070B0000,
        mfMetaTagscount = 0x070C0000,
        mfPageIndex = 0x070D0000,
        mfPageHeight = 0x07110000,
        mfPageWidth = 0x07120000,
        mtPageHeader = 0x19000000,
        mtPageFooter = 0x1A000000,
        mtPageSize = 0x7F080000
    }
}
