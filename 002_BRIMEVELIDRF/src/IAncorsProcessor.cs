/*
 * Contract for anchor handling. It finds the anchor above or below a location or element, creates
 * anchors, finds sibling text boxes and graphs, and rebuilds an element's location from an upper
 * and lower anchor pair.
 */
namespace BRIMEVEL.IDRF
{
    public interface IAncorsProcessor
    {
        void SetAnchors(IReconstructableType elem, bool attachToAnchors);
        TAnchor FindUpperAnchor(TLocation Location);
        TAnchor FindLowerAnchor(TLocation Location);
        TAnchor FindUpperAnchor(IReconstructableType element, bool attachToAnchors);
        TAnchor FindLowerAnchor(IReconstructableType element, bool attachToAnchors);
        /// <summary>
        /// Takes both anchors plus the element whose location is sought.
        /// </summary>
        TLocation FindLocByAnchors(TAnchor Upper, TAnchor Lower, IReconstructableType Elem);
        TTextBox FindTextBoxSibling(TTextBox TemptxtBox);
        TGraph FindGraphSibling(TGraph TempGraph);
        TAnchor CreateAnchor(TLocation location);
        /// <summary>
        /// Separate lookups with the same signatures as the location-based ones above.
        /// </summary>
        TAnchor OldFindUpperAnchor(TLocation Location);
        TAnchor OldFindLowerAnchor(TLocation Location);
    }
}
