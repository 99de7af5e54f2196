namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Tags of the page record (mtPage) and of the page size and counters record (mtPageSize).
    /// A marker ending in 2 holds a float. Stored values.
    /// </summary>
    public enum EFieldMarkers
    {
        mtPage = 0x08000000,
        mtPageSize = 0x08100000,
        mfPageHeight = 0x08010000,
        mfPageHeight2 = 0x08010100,
        mfPageWidth = 0x08020000,
        mfPageWidth2 = 0x08020100,
        mtPageHeader = 0x08030000,
        mtPageFooter = 0x08040000,
        mtPageGfx = 0x08050000,
        mfPageIndex = 0x08060000,
        mfWordscount = 0x08070000,
        mfParagraphscount = 0x08080000,
        mfTablecount = 0x08090000,
        mfMetaTagscount = 0x080A0000,
        mfGraphscount = 0x080B0000,
        mfTextBoxcount = 0x080C0000,
        mfAnchorcount = 0x080D0000,
        mfKeywordscount = 0x080E0000,
        mfImagescount = 0x080F0000
    }
}
