using System.Linq;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Multi-Run element is an atomic element for which the count has to be maintained.
    /// Currently supported elements: Picture, header and footer.
    ///         Shall not be used with wrapped element otherwise it might lead to misinterpretaion
    ///         since the wrapped element might not be bro with another wrapped/ unwrapped element
    ///         due to lack of information..
    /// </summary>
    public interface IMultirunElement
    {
        /// <summary>
        /// Returns the base element from which the object is copied from.
        /// </summary>
        IDocumentElement NextSibling { get; set; }

        /// <summary>
        /// Returns the brother element for which the object is copied from.
        /// </summary>
        IDocumentElement PreviousSibling { get; set; }

        /// <summary>
        /// PrevSiblingEW and NextSiblingEW link wrapped elements, beside the plain sibling links
        /// above.
        /// </summary>
        TElementWrapper PrevSiblingEW { get; set; }
        TElementWrapper NextSiblingEW { get; set; }
        /// <summary>
        /// Calling this method causes all the Elements internals to behave as
        /// the base element.
        /// </summary>
        IMultirunElement MRBaseElement();
    }
}
