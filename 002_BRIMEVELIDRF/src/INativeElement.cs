namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// An element that the document itself holds (as opposed to one derived from it), with its
    /// flags.
    /// </summary>
    public interface INativeElement
    {
        TElementFlags ElementFlags { get; set; }
    }
}
