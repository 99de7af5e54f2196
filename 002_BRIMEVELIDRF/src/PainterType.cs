namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// What a canvas paint is for.
    /// </summary>
    public enum PainterType
    {
        Screenshot
    }
}
