using System.Collections.Generic;
using System.Linq;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Creates, moves and restores keywords when rebuilding a document.
    /// </summary>
    public interface IKeywordProcessor
    {
        /// <summary>
        /// The three overloads differ only in how the creation method is chosen: by callback, given
        /// directly, or copied from an old keyword.
        /// </summary>
        List<TKeyword> DRPKeywordCreator(TLocation location, DRPKeywordCreationEvent CreationEvent, TKeywordReconstructionHints rechints);
        List<TKeyword> DRPKeywordCreator(TLocation location, TKeywordCreationMethod CreationMethod, TKeywordReconstructionHints rechints);
        List<TKeyword> DRPKeywordCreator(TLocation location, TKeyword OldKeyword, TKeywordReconstructionHints rechints);
        /// <summary>
        /// Change the keyword position to <paramref name="Pos"/>. The change is done with the existing offset of the keyword.
        /// <param name="keyword">Keyword to change</param>
        /// <param name="Pos">The base of the new position. Notice - if this is not a null value, it will be used as the base and
        /// will ignore the keyword offset. This leads to longer processing time, but is required in cases where the keyword is behind regular
        /// words insertion position. (e.g. hidden keywords and the like)</param>
        /// </summary>
        int ChangeKeyPosition(TKeyword keyword, int Pos);
        /// <summary>
        /// Rebuilds every keyword on the current document.
        /// </summary>
        void DRPKeywordReconstruction();
        /// <summary>
        /// Restores the keyword <code>Keyword</code> in current page.
        /// If Keyword.Location.Height &lt;  0, the keyword is searched for from Keyword.Location.Y to the end of the page
        /// else -- it's searched for from Keyword.Location.Y to Keyword.Location.Y+ Keyword.Location.Height.
        /// </summary>
        /// <param name="Keyword">Keyword to be restored</param>
        /// <param name="StartNode"> The start node to search the keyword from</param>
        /// <param name="EndNode">On same page. the bottom most that the search should ccur. Not mandatory and there for can be null.</param>
        TKeyword DRPKeywordRestore(TKeyword Keyword, T2DNode StartNode, T2DNode EndNode);
        /// <summary>
        /// Same as the overload above, but searches by key text instead of a keyword object.
        /// </summary>
        TKeyword DRPKeywordRestore(string key, T2DNode StartNode, T2DNode EndNode);
        void BuildKeywords();
    }
}
