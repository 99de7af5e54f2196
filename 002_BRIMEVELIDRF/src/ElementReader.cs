namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Reading counterpart of ElementWriter.
    /// </summary>
    internal static class ElementReader
    {
        /// <summary>
        /// The length of a record header: tag, two lengths and two reserved values.
        /// </summary>
        internal const int ExpectedEntityLength = 20;
    }
}
