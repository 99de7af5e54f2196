/*
 * Callback that picks a keyword creation method from hints and location.
 */
namespace BRIMEVEL.IDRF
{
    public delegate TKeywordCreationMethod DRPKeywordCreationEvent(IReconstructionHints rh,TLocation location);
}
