using System.Collections.Generic;
using System.Linq;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Interface for processing and retrieving the exsiting
    /// multirun elements for the UI.
    /// </summary>
    public interface IMultirunProcessor
    {
        /// <summary>
        /// Creates a list of suggested multiple copies cadidates for review.
        /// Block copy for a multirun should be undertaken with MultirunSuggsetsblock
        /// with the appropriated element index.
        /// Notice - always returns a list - might be empty, wont return null.
        /// </summary>
        List<IMultirunElement> MultirunSuggest();

        /// <summary>
        /// Process the given IDRF for marking duplicate Elements (e.g.: Multirun multiple header/footer/ picture).
        /// Shoudl be true in case of DRP and when view presentation is non unified, (or alike, fake/malformed IDRF),
        /// and false if presentation is unified.
        /// </summary>
        void MultirunProcess();

        /// <summary>
        /// Takes a list of suggests from the processor and calls mutliruncreator
        /// with the appropriated details
        /// Note - this method does not normalizes the sibling chain since it's not required internally.
        /// This shall be undertaken outside.
        /// </summary>
        void MultirunProcess(List<IMultirunElement> Sieved);

        /// <summary>
        /// Cleanup a multirun sips worth processing (e.g. clearmultirun)
        /// </summary>
        void Cleanup(TIDRF IDRF);

        /// <summary>
        /// Reconstructes the multirun wrappers in the nodetree
        /// </summary>
        void ReconstructMultirun(T2DNode NodeBegin, T2DNode NodeEnd, T2DNode BeginSearchNode, T2DNode EndSearchNode);

        /// <summary>
        /// Removes multirun marking so MultirunProcess can start afresh.
        /// </summary>
        void ClearMultirun();
    }
}
