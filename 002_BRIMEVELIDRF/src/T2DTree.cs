/*
 * Indexes a document's elements in two red-black interval trees that share their nodes, one
 * ordered by horizontal start and one by vertical start. Insert and Remove update both trees and
 * then find each root again, since rotations can move it; each element keeps its node in TreeNode
 * so Remove can reach it. Search either walks the vertical tree once or, when expanding, grows the
 * search area until no new element is found.
 */
using System;
using System.Collections.Generic;

namespace BRIMEVEL.IDRF
{
	[Serializable]
	public class T2DTree : ITree, IDisposable
	{
		private T2DNode m_RootX;
		private T2DNode m_RootY;

		private TDocument m_Parent;

		public T2DNode RootX { get { return m_RootX; } set { m_RootX = value; } }
		public T2DNode RootY { get { return m_RootY; } set { m_RootY = value; } }
		public TDocument Parent { get { return m_Parent; } set { m_Parent = value; } }

		public T2DTree(TDocument parent)
		{
			Parent = parent;
		}

		public void Insert(IDocumentElement element, Boolean withRotation)
		{
			// Sentinel elements never enter the trees.
			if (element is TSentinel)
				return;

			element.TreeNode = new T2DNode(element, this);

			// The first element is the root of both trees and is coloured black there, as a
			// red-black root must be.
			if (RootX == null)
			{
				RootX = element.TreeNode;
				RootY = element.TreeNode;
				RootX.NodeColor[0] = T2DNode.Color.Black;
				RootY.NodeColor[1] = T2DNode.Color.Black;
			}
			else
			{
				RootX.Insert(element.TreeNode, withRotation, Dimention.X);
				RootY.Insert(element.TreeNode, withRotation, Dimention.Y);

				// Rotations during insertion can lift another node above the old root, so the
				// roots are found again by walking parent links.
				RootX = RootX.RootX;
				RootY = RootY.RootY;
			}
		}

		public void Remove(IDocumentElement element)
		{
			if (RootX == null || element.TreeNode == null)
				return;

			RootX.Remove(element.TreeNode, Dimention.X);
			RootY.Remove(element.TreeNode, Dimention.Y);

			RootX = RootX.RootX;
			// If the removed node was the root with at most one child, it was not relinked, so
			// walking up from it returns it again; its remaining child, or null for an empty tree,
			// becomes the root.
			if (RootX == element.TreeNode)
			{
				if (!RootX.Right[0].IsNill)
					RootX = RootX.Right[0];
				else if (!RootX.Left[0].IsNill)
					RootX = RootX.Left[0];
				else
					RootX = null;
			}

			RootY = RootY.RootY;
			if (RootY == element.TreeNode)
			{
				if (!RootY.Right[1].IsNill)
					RootY = RootY.Right[1];
				else if (!RootY.Left[1].IsNill)
					RootY = RootY.Left[1];
				else
					RootY = null;
			}

			element.TreeNode = null;
		}

		public List<IDocumentElement> Search(TLocation range, Boolean fullyInRange, Boolean includeBorders, Boolean expandRange)
		{
			// An empty tree yields an empty list. The plain search walks only the vertical tree,
			// using range's top and bottom to prune and Overlaps to test the full rectangle.
			if (RootY == null)
				return new List<IDocumentElement>();
			else if (expandRange)
				return SearchExpandRange(range, fullyInRange, includeBorders);
			else
				return RootY.Search(range, fullyInRange, includeBorders, Dimention.Y);
		}

		public List<IDocumentElement> FlattenTree(Dimention d)
		{
			if (RootY == null || RootY.IsNill)
				return new List<IDocumentElement>();

			List<T2DNode> treeNodes = new List<T2DNode>();
			List<IDocumentElement> elements = new List<IDocumentElement>();
			// Index into the per-dimension link arrays: 0 for X, 1 for Y.
			Int32 dim = (Int32)d;

			if (d == Dimention.X)
				treeNodes.Add(RootX);
			else
				treeNodes.Add(RootY);

			for (Int32 i = 0; i < treeNodes.Count; ++i)
			{
				// The walk visits every node, but lists only paragraphs and elements named in the
				// parent document. The result is in breadth-first order, not sorted.
				if (!treeNodes[i].Left[dim].IsNill)
					treeNodes.Add(treeNodes[i].Left[dim]);
				if (!treeNodes[i].Right[dim].IsNill)
					treeNodes.Add(treeNodes[i].Right[dim]);

				if (treeNodes[i].Element is TParagraph || Parent.ContainsName(treeNodes[i].Element.Name))
					elements.Add(treeNodes[i].Element);
			}

			return elements;
		}

		public T2DNode Root(Dimention d)
		{
			return ((Int32)d == 0 ? RootX : RootY);
		}

		/// <summary>
		/// Finds a closed group: each pass searches only the bands that correct has grown past
		/// range, first in X and then in Y, and then moves range's edges out to cover them. The
		/// loop ends when a pass adds no element. Example: range Left 10, Right 20 and a match
		/// spanning 5 to 25 make correct 5 to 25, so the next pass searches X bands [5, 10] and
		/// [20, 25].
		/// </summary>
		private List<IDocumentElement> SearchExpandRange(TLocation range, Boolean fullyInRange, Boolean includeBorders)
		{
			List<IDocumentElement> intervals = new List<IDocumentElement>();
			Int32 prevCount = 0;
			// A separate rectangle that the node searches widen, while range tracks the area
			// already searched.
			TLocation correct = new TLocation(range.Top, range.Left, range.Bottom, range.Right, range.StartPage, range.EndPage);

			RootX.SearchExpandRange(new Single[] { range.Left, range.Right }, correct, intervals, fullyInRange, includeBorders, Dimention.X);

			while (prevCount < intervals.Count)
			{
				prevCount = intervals.Count;

				if (correct.Left < range.Left)
				{
					if (range.Right < correct.Right)
					{
						Single[] range1 = new Single[] { correct.Left, range.Left };
						Single[] range2 = new Single[] { range.Right, correct.Right };
						RootX.SearchExpandRange(range1, range2, correct, intervals, fullyInRange, includeBorders, Dimention.X);
						range.Left = range1[0];
						range.Right = range2[1];
					}
					else
					{
						Single[] range1 = new Single[] { correct.Left, range.Left };
						RootX.SearchExpandRange(range1, correct, intervals, fullyInRange, includeBorders, Dimention.X);
						range.Left = range1[0];
					}
				}
				else if (range.Right < correct.Right)
				{
					Single[] range2 = new Single[] { range.Right, correct.Right };
					RootX.SearchExpandRange(range2, correct, intervals, fullyInRange, includeBorders, Dimention.X);
					range.Right = range2[1];
				}

				if (correct.Top < range.Top)
				{
					if (range.Bottom < correct.Bottom)
					{
						Single[] range1 = new Single[] { correct.Top, range.Top };
						Single[] range2 = new Single[] { range.Bottom, correct.Bottom };
						RootY.SearchExpandRange(range1, range2, correct, intervals, fullyInRange, includeBorders, Dimention.Y);
						range.Top = range1[0];
						range.Bottom = range2[1];
					}
					else
					{
						Single[] range1 = new Single[] { correct.Top, range.Top };
						RootY.SearchExpandRange(range1, correct, intervals, fullyInRange, includeBorders, Dimention.Y);
						range.Top = range1[0];
					}
				}
				else if (range.Bottom < correct.Bottom)
				{
					Single[] range2 = new Single[] { range.Bottom, correct.Bottom };
					RootY.SearchExpandRange(range2, correct, intervals, fullyInRange, includeBorders, Dimention.Y);
					range.Bottom = range2[1];
				}
			}
			return intervals;
		}


		private Boolean m_IsDisposing = false;
		/// <summary>
		/// Disposing the X root tears down every element node; RootY points into the same nodes, so
		/// it is only dropped.
		/// </summary>
		public void Dispose()
		{
			if (!m_IsDisposing)
			{
				m_IsDisposing = true;
				if (m_RootX != null)
				{
					m_RootX.Dispose();
					m_RootX = null;
				}
				m_RootY = null;
				m_Parent = null;
			}
		}
	}
}
