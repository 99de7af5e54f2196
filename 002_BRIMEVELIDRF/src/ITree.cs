using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// An b-tree interface.
    /// </summary>
    public interface ITree : IDisposable
    {
        /// <summary>
        /// The tree's X root.
        /// </summary>
        T2DNode RootX { get; set; }

        /// <summary>
        /// The tree's Y root.
        /// </summary>
        T2DNode RootY { get; set; }

        /// <summary>
        /// The tree's parent document.
        /// </summary>
        TDocument Parent { get; set; }

        /// <summary>
        /// Get a specific dimention's root.
        /// </summary>
        /// <param name="d">The dimention.</param>
        /// <returns>The dimention's root node.</returns>
        T2DNode Root(Dimention d);

        /// <summary>
        /// Insert an element into the tree.
        /// </summary>
        /// <param name="element">The element to be inserted.</param>
        /// <param name="withRotation">Whatever rotation should be undertaken during the insertion.</param>
        void Insert(IDocumentElement element, bool withRotation);

        /// <summary>
        /// Remove an element from the tree.
        /// </summary>
        /// <param name="element">The element to be removed.</param>
        void Remove(IDocumentElement element);

        /// <summary>
        /// Perform a range search on the tree.
        /// </summary>
        /// <param name="range">Range to search in.</param>
        /// <param name="fullyInRange">Whatever wheather should element be fully in range.</param>
        /// <param name="includeBorders">Include elements that are not fully within the range boundries.</param>
        /// <returns>A list of elements matching the condition.</returns>
        List<IDocumentElement> Search(TLocation range, bool fullyInRange, bool includeBorders, bool expandRange);


        /// <summary>
        /// Returns every element in tree order along the given axis.
        /// </summary>
        List<IDocumentElement> FlattenTree(Dimention d);
    }
}
