namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Options of a page screenshot.
    /// </summary>
    public enum ScreenshotOptions
    {
        None
    }
}
