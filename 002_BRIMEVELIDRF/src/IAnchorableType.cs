namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// An element that an anchor can bind; the binding anchor is its ParentElement.
    /// </summary>
    public interface IAnchorableType
    {
        TLocation Location { get; set; }
        IDocumentElement ParentElement { get; set; }
    }
}
