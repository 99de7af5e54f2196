namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// A tree iterable document element (element that resides in the tree).
    /// </summary>
    public interface IReconstructableType : INativeElement
    {
        /// <summary>
        /// The element's upper anchor.
        /// </summary>
        TAnchor UpperAnchor { get; set; }

        /// <summary>
        /// The element's lower anchor.
        /// </summary>
        TAnchor LowerAnchor { get; set; }

        /// <summary>
        /// Whatever this element is manually created.
        /// </summary>
        bool IsManuallyCreated { get; set; }

        /// <summary>
        /// Reconstruction hints for the reconstruction engine.
        /// </summary>
        IReconstructionHints ReconstructionHints { get; set; }
    }
}
