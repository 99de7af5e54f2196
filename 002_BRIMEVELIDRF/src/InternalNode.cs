using System;
using System.Collections.Generic;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Internal structure used by the TDocument solution to store information
    /// about layout lines.
    /// </summary>
    public class InternalNode
    {
        private float m_Value;
        private int m_PageIndex;
        private TDocument m_Document;

        /// <summary>
        /// Value of the node
        /// </summary>
        public float Value
        {
            get { return m_Value; }
        }

        /// <summary>
        /// PageIndex of the node
        /// </summary>
        public int PageIndex
        {
            get { return m_PageIndex; }
        }

        /// <summary>
        /// The document to which the node belongs
        /// </summary>
        public TDocument Document
        {
            get { return m_Document; }
        }

        /// <summary>
        /// List of all elements starting with the current node
        /// </summary>
        public List<IDocumentElement> Begin
        {
            get
            {
                List<IDocumentElement> elements = new List<IDocumentElement>();
                // The search is along Y with this node's value and page; a hit is only a starting
                // point inside a run of elements sharing the same top.
                T2DNode node = Document.FindBeginNode(
                    m_Value, m_PageIndex, Dimention.Y);

                // If the node was not found, return empty list
                if (node == null)
                    return elements;

                // If the node is not starting exactly at this position, return empty list
                if (node.Element.Location.StartPage != m_PageIndex ||
                    node.Element.Location.Top != m_Value)
                    return elements;

                // First we need to locate all preceeding elements
                T2DNode prev = Document.GetPrevNode(node, Dimention.Y);
                // Walk backwards while the previous node still starts on this page at this exact
                // top, so the forward pass below begins at the first node of the run and misses
                // none.
                while (prev != null && prev.Element.Location.StartPage == m_PageIndex &&
                    prev.Element.Location.Top == m_Value)
                {
                    // Comparisons use exact float equality, so an element whose top differs only
                    // by rounding is not part of the run.
                    node = prev;
                    prev = Document.GetPrevNode(node, Dimention.Y);
                }

                // We have all the preceeding nodes, so we can retrieve elements in ascending order
                while (node != null && node.Element.Location.StartPage == m_PageIndex &&
                    node.Element.Location.Top == m_Value)
                {
                    // The forward pass stops at the first node with a different page or top, so
                    // only one contiguous run is collected.
                    elements.Add(node.Element);
                    node = Document.GetNextNode(node, Dimention.Y);
                }

                // Sort elements by X
                elements.Sort(Compare.CompareByX);

                return elements;
            }
        }

        /// <summary>
        /// List of all elements that end with this node
        /// </summary>
        public List<IDocumentElement> End
        {
            get
            {
                // The search rectangle spans this value on Y and the whole width on X (0 to
                // float.MaxValue) on this page only; the loop below keeps just the elements whose
                // bottom is exactly here.
                List<IDocumentElement> elements = Document[m_PageIndex].Search(
                     new TLocation(m_Value, 0, m_Value, float.MaxValue, m_PageIndex, m_PageIndex),
                     false, true, false);

                // Iterates from the end so RemoveAt does not shift indexes that are still to be
                // visited.
                for (int i = elements.Count - 1; i >= 0; i--)
                {
                    if (elements[i].Location.EndPage != m_PageIndex ||
                        elements[i].Location.Bottom != m_Value)
                        elements.RemoveAt(i);
                }

                // A multi-page table ending here is not returned by the page search, so the
                // elements that start at the table's original begin node and end on this line are
                // added here.
                if (Document.GetPage(m_PageIndex).MultiPageTable != null)
                {
                    IDocumentElement bpt = Document.GetPage(m_PageIndex).MultiPageTable.GetElement();
                    // Exact float comparison: the table counts only when its bottom equals this
                    // value on this page.
                    if (bpt.Location.EndPage == m_PageIndex && bpt.Location.Bottom == m_Value)
                    {
                        InternalNode node = bpt.OldNodeBegin;
                        List<IDocumentElement> list = node.Begin;
                        foreach (IDocumentElement element in list)
                            if (element.Location.EndPage == m_PageIndex && element.Location.Bottom == m_Value)
                                elements.Add(element);
                    }
                }

                // Sort elements by X
                elements.Sort(Compare.CompareByX);

                return elements;
            }
        }

        /// <summary>
        /// Total number of elements starting with this node
        /// </summary>
        public int ElementsBeginCount
        {
            // Rebuilds the whole Begin list on every read; cache the list when it is needed more
            // than once.
            get { return Begin.Count; }
        }

        /// <summary>
        /// Total number of elements that end with this node
        /// </summary>
        public int ElementsEndCount
        {
            // Rebuilds the whole End list, including the multi-page table lookup, on every read.
            get { return End.Count; }
        }


        /// <summary>
        /// Default Constructor, initialize node with value, page index and document
        /// </summary>
        /// <param name="value">Value of the node</param>
        /// <param name="pageIndex">PageIndex of the node</param>
        /// <param name="document">Document to which the node belongs</param>
        public InternalNode(float value, int pageIndex, TDocument document)
        {
            m_Value = value;
            m_PageIndex = pageIndex;
            m_Document = document;
        }

        /// <summary>
        /// Returns the number of elements of a certain type starting with this node
        /// </summary>
        /// <param name="Type">Exact type of the elements to count</param>
        /// <returns>The number of elements</returns>
        public int GetElementCount(Type Type)
        {
            int count = 0;
            // Counts only exact runtime types; subclasses of Type are not matched.
            List<IDocumentElement> list = Begin;
            foreach (IDocumentElement element in list)
                if (element.GetType() == Type)
                    count++;
            return count;
        }

        /// <summary>
        /// Returns a reference of the element at a certain index starting with this node
        /// </summary>
        /// <param name="Index">0-based index. The function will fail if the index is out of the defined range</param>
        /// <returns>An element from list</returns>
        public IDocumentElement GetElementBegin(int Index)
        {
            // Each call rebuilds the list, so a loop over indexes costs one full search per
            // element.
            return Begin[Index];
        }

        /// <summary>
        /// Returns a reference of the element at a certain index ending with this node
        /// </summary>
        /// <param name="Index">0-based index. The function will fail if the index is out of the defined range</param>
        /// <returns>An element from list</returns>
        public IDocumentElement GetElementEnd(int Index)
        {
            return End[Index];
        }

        /// <summary>
        /// Two nodes are equal when value and page match, whatever document they belong to; the
        /// casts to object avoid recursing into this operator.
        /// </summary>
        public static bool operator ==(InternalNode node1, InternalNode node2)
        {
            if (((object)node1) == null) return ((object)node2) == null;
            if (((object)node2) == null) return false;
            // Float equality is exact here, as in Begin and End.
            return node1.Value == node2.Value && node1.PageIndex == node2.PageIndex;
        }

        public static bool operator !=(InternalNode node1, InternalNode node2)
        {
            // Kept as the exact negation of ==, so the two operators always agree.
            if (((object)node1) == null) return ((object)node2) != null;
            if (((object)node2) == null) return true;
            return node1.Value != node2.Value || node1.PageIndex != node2.PageIndex;
        }

        /// <summary>
        /// States describing how an element relates to a coordinate
        /// </summary>
        public enum InsertsElementsFlags
        {
            /// <summary>
            /// Element is starting at this coordinate
            /// </summary>
            BeginCoordinate = 1,
            /// <summary>
            /// Element is ending at this coordinate
            /// </summary>
            EndCoordinate = 2
        }
    }
}
