namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Which of a page's objects a canvas paint or a click takes.
    /// </summary>
    public enum ObjectsCanvasPaint
    {
        /// <summary>
        /// Everything.
        /// </summary>
        ForScreenshots,
        /// <summary>
        /// Everything but meta tags.
        /// </summary>
        NoMetawords,
        /// <summary>
        /// Keywords, and no meta tags that are not keywords.
        /// </summary>
        OnlyKeywords,
        /// <summary>
        /// Meta tags only.
        /// </summary>
        OnlyMetawords,
        /// <summary>
        /// Anchors only.
        /// </summary>
        OnlyRegions
    }
}
