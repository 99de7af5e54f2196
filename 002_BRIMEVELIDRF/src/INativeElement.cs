namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// A document element that the document itself holds (as opposed to one derived from it);
    /// its flags come with IDocumentElement.
    /// </summary>
    public interface INativeElement : IDocumentElement
    {
    }
}
