/*
 * Node shared by two red-black interval trees over element rectangles: index 0 of each array
 * serves the tree ordered by left edge (ties broken by top), index 1 the tree ordered by top edge
 * (ties broken by left). One node object sits in both trees, with separate links, colours and
 * maxima per dimension, and empty children are nil nodes with no element. Insert and Remove work
 * on one dimension at a time and keep MaxHighValue as the largest interval end in each subtree.
 * The searches prune subtrees with those maxima and test each visited element's full rectangle
 * with Overlaps.
 */
using System;
using System.Collections.Generic;


namespace BRIMEVEL.IDRF
{
	[Serializable]
	public class T2DNode
	{
		/// <summary>
		/// Null only on nil leaf nodes; IsNill and Value rely on that.
		/// </summary>
		private IDocumentElement m_Element;

		private Color[] m_NodeColor;
		/// <summary>
		/// Per dimension, the largest interval end (Right for X, Bottom for Y) among this node and
		/// its descendants; nil nodes hold Single.MinValue so they never raise a maximum.
		/// </summary>
		private Single[] m_MaxHighValue;

		/// <summary>
		/// Child and parent links per dimension; a null parent marks the root of that dimension's
		/// tree.
		/// </summary>
		private T2DNode[] m_Left;
		private T2DNode[] m_Right;
		private T2DNode[] m_Parent;

		private T2DTree m_Tree;

		public IDocumentElement Element { get { return m_Element; } }
		public Color[] NodeColor { get { return m_NodeColor; } }
		public Single[] MaxHighValue { get { return m_MaxHighValue; } }

		public T2DNode[] Left { get { return m_Left; } }
		public T2DNode[] Right { get { return m_Right; } }
		public T2DNode[] Parent { get { return m_Parent; } }

		public T2DTree Tree { get { return m_Tree; } set { m_Tree = value; } }

		public enum Color
		{
			Red,
			Black
		}

		public Boolean IsNill { get { return Element == null; } }

		/// <summary>
		/// Returns the interval start for the dimension, Left for X and Top for Y; nil nodes give
		/// 0.
		/// </summary>
		public Single Value(Dimention d)
		{
			if (Element == null)
				return 0;

			return d == Dimention.X ? Element.Location.Left : Element.Location.Top;
		}

		/// <summary>
		/// Follows X-tree parent links upward. Rotations can move the root, so the tree re-reads it
		/// through this after each change.
		/// </summary>
		public T2DNode RootX
		{
			get
			{
				if (Parent[0] == null)
					return this;
				else
					return Parent[0].RootX;
			}
		}

		public T2DNode RootY
		{
			get
			{
				if (Parent[1] == null)
					return this;
				else
					return Parent[1].RootY;
			}
		}

		/// <summary>
		/// Builds a nil leaf: black in both trees, with Single.MinValue maxima so it never widens a
		/// subtree's maximum or passes the search pruning tests.
		/// </summary>
		public T2DNode(T2DTree tree)
		{
			m_NodeColor = new Color[] { Color.Black, Color.Black };
			m_MaxHighValue = new Single[] { Single.MinValue, Single.MinValue };
			m_Left = new T2DNode[2];
			m_Right = new T2DNode[2];
			m_Parent = new T2DNode[2];
			Tree = tree;
		}

		public T2DNode(IDocumentElement element, T2DTree tree)
		{
			m_Element = element;
			// A fresh array holds default(Color), which is Red, so every new element node starts
			// red in both trees, as red-black insertion expects.
			m_NodeColor = new Color[2];
			// The starting maxima are the element's own ends; Bottom gives Single.MaxValue for an
			// element spanning pages.
			m_MaxHighValue = new Single[] { element.Location.Right, Bottom(element) };
			// Each node owns four separate nil leaves, one per side and dimension, and each leaf's
			// parent is set only for the dimension it serves.
			m_Left = new T2DNode[] { new T2DNode(tree), new T2DNode(tree) };
			m_Right = new T2DNode[] { new T2DNode(tree), new T2DNode(tree) };
			m_Parent = new T2DNode[2];
			Right[0].Parent[0] = this;
			Left[0].Parent[0] = this;
			Right[1].Parent[1] = this;
			Left[1].Parent[1] = this;
			Tree = tree;
		}

		/// <summary>
		/// Called on a root with the new node already built. It descends only the tree of dimension
		/// d, so the caller inserts into each tree separately.
		/// </summary>
		public void Insert(T2DNode node, Boolean withRotation, Dimention d)
		{
			if (d == Dimention.X)
				Insert(node, 0, withRotation, node.Element.Location.Left, node.Element.Location.Right);
			else
				Insert(node, 1, withRotation, node.Element.Location.Top, Bottom(node.Element));
		}

		/// <summary>
		/// Ignores the receiver and removes the given node from dimension d's tree.
		/// </summary>
		public void Remove(T2DNode node, Dimention d)
		{
			node.Remove((Int32)d);
		}

		/// <summary>
		/// Collects elements of this subtree whose rectangle matches range under Overlaps; pruning
		/// uses only one axis of range, while the final test checks both.
		/// </summary>
		public List<IDocumentElement> Search(TLocation range, Boolean fullyInRange, Boolean includeBorders, Dimention d)
		{
			List<IDocumentElement> intervals = new List<IDocumentElement>();
			if (d == Dimention.X)
				Search(new Single[] { range.Left, range.Right }, range, intervals, Int32.MinValue, 0, fullyInRange, includeBorders);
			else
				Search(new Single[] { range.Top, range.Bottom }, range, intervals, Int32.MinValue, 1, fullyInRange, includeBorders);
			return intervals;
		}

		/// <summary>
		/// Like Search, but grows correct to enclose every element added and skips elements already
		/// in intervals, so repeated calls can widen a search area.
		/// </summary>
		public void SearchExpandRange(Single[] range, TLocation correct, List<IDocumentElement> intervals, Boolean fullyInRange, Boolean includeBorders, Dimention d)
		{
			SearchExpandRange(range, correct, intervals, Int32.MinValue, (Int32)d, fullyInRange, includeBorders);
		}

		/// <summary>
		/// Prunes with two separate bands of the same dimension in one walk, entering a subtree if
		/// it could meet either band.
		/// </summary>
		public void SearchExpandRange(Single[] range1, Single[] range2, TLocation correct, List<IDocumentElement> intervals, Boolean fullyInRange, Boolean includeBorders, Dimention d)
		{
			SearchExpandRange(range1, range2, correct, intervals, Int32.MinValue, (Int32)d, fullyInRange, includeBorders);
		}

		/// <summary>
		/// Recursive descent: every node on the path widens its maximum to the new interval end
		/// before the node is linked in as a leaf, so the maxima are right before any rotation
		/// runs.
		/// </summary>
		private void Insert(T2DNode node, Int32 d, Boolean withRotation, Single from, Single to)
		{
			MaxHighValue[d] = Math.Max(MaxHighValue[d], to);

			// CompareNodes never returns 0, so an equal key goes to the right subtree.
			if (CompareNodes(node, this, d) == -1)
			{
				if (Left[d].IsNill)
				{
					Left[d] = node;
					node.Parent[d] = this;
					if (withRotation) Left[d].InsertCase1(d);
				}
				else Left[d].Insert(node, d, withRotation, from, to);
			}
			else
			{
				if (Right[d].IsNill)
				{
					Right[d] = node;
					node.Parent[d] = this;
					if (withRotation) Right[d].InsertCase1(d);
				}
				else Right[d].Insert(node, d, withRotation, from, to);
			}
		}

		/// <summary>
		/// First step of insert rebalancing: a node that became the root is simply turned black;
		/// otherwise the parent's colour is checked.
		/// </summary>
		private void InsertCase1(Int32 d)
		{
			if (Parent[d] == null)
				NodeColor[d] = Color.Black;
			else
				InsertCase2(d);
		}

		private void InsertCase2(Int32 d)
		{
			if (Parent[d].NodeColor[d] == Color.Red)
				InsertCase3(d);
		}

		/// <summary>
		/// Reached only with a red parent. With the root kept black, that parent is not the root,
		/// so the grandparent exists.
		/// </summary>
		private void InsertCase3(Int32 d)
		{
			T2DNode grandparent = Parent[d].Parent[d];
			T2DNode uncle = grandparent.Left[d] == Parent[d] ? grandparent.Right[d] : grandparent.Left[d];

			// Red uncle: push the grandparent's black down to parent and uncle, then recheck the
			// grandparent, which may now be red under a red parent.
			if (uncle != null && uncle.NodeColor[d] == Color.Red)
			{
				Parent[d].NodeColor[d] = Color.Black;
				uncle.NodeColor[d] = Color.Black;
				grandparent.NodeColor[d] = Color.Red;
				grandparent.InsertCase1(d);
			}
			else
				InsertCase4(d);
		}

		/// <summary>
		/// Inner grandchild (right child of a left child, or the mirror): rotate at the parent so
		/// it becomes an outer grandchild, then continue from the old parent, which is now the
		/// child.
		/// </summary>
		private void InsertCase4(Int32 d)
		{
			T2DNode node = this;
			T2DNode grandparent = Parent[d].Parent[d];
			if (node == node.Parent[d].Right[d] && node.Parent[d] == grandparent.Left[d])
			{
				node.Parent[d].RotateLeft(d);
				node = node.Left[d];
			}
			else if (node == node.Parent[d].Left[d] && node.Parent[d] == grandparent.Right[d])
			{
				node.Parent[d].RotateRight(d);
				node = node.Right[d];
			}

			node.InsertCase5(d);
		}

		/// <summary>
		/// Outer grandchild: recolour parent black and grandparent red, then rotate at the
		/// grandparent so the parent takes its place.
		/// </summary>
		private void InsertCase5(Int32 d)
		{
			T2DNode grandparent = Parent[d].Parent[d];
			Parent[d].NodeColor[d] = Color.Black;
			grandparent.NodeColor[d] = Color.Red;
			if (this == Parent[d].Left[d] && Parent[d] == grandparent.Left[d])
				grandparent.RotateRight(d);
			else
				grandparent.RotateLeft(d);
		}

		/// <summary>
		/// Removes this node from dimension d. A node with two children first trades places with
		/// its in-order successor by relinking, not by swapping elements: the same node object sits
		/// in the other dimension's tree and is referenced from element.TreeNode, so moving
		/// elements between nodes would break both.
		/// </summary>
		private void Remove(Int32 d)
		{
			// Swap with the most left node in right subtree, delete most left node and connect the latter to 'this' node
			if (!Left[d].IsNill && !Right[d].IsNill)
			{
				// Swap with most left in right branch
				T2DNode mostLeft = Right[d];
				// The successor is the leftmost node of the right subtree; it has no left child,
				// so after the trade this node has at most one child.
				while (!mostLeft.Left[d].IsNill)
					mostLeft = mostLeft.Left[d];
				T2DNode mostLeftParent = mostLeft.Parent[d];
				T2DNode mostLeftRight = mostLeft.Right[d];
				T2DNode mostLeftLeft = mostLeft.Left[d];
				Color mostLeftColor = mostLeft.NodeColor[d];
				if (Parent[d] != null)
				{
					if (Parent[d].Right[d] == this)
						Parent[d].Right[d] = mostLeft;
					else
						Parent[d].Left[d] = mostLeft;
				}
				mostLeft.Parent[d] = Parent[d];
				mostLeft.Right[d] = Right[d];
				if (mostLeft.Right[d] != mostLeft)
					mostLeft.Right[d].Parent[d] = mostLeft;
				mostLeft.Left[d] = Left[d];
				mostLeft.Left[d].Parent[d] = mostLeft;
				mostLeft.NodeColor[d] = NodeColor[d];
				// When the successor was this node's own right child, this node becomes the
				// successor's right child instead of hanging under the successor's old parent.
				if (mostLeftParent == this)
				{
					mostLeft.Right[d] = this;
					Parent[d] = mostLeft;
				}
				else
				{
					mostLeftParent.Left[d] = this;
					Parent[d] = mostLeftParent;
				}
				Right[d] = mostLeftRight;
				Right[d].Parent[d] = this;
				Left[d] = mostLeftLeft;
				Left[d].Parent[d] = this;
				NodeColor[d] = mostLeftColor;
			}

			// Here this node has at most one non-nil child.
			RemoveMaxOneChildNode(d);
		}

		private void RemoveMaxOneChildNode(Int32 d)
		{
			// The child may be a nil leaf; it still gets the parent link so the delete cases below
			// can find its sibling.
			T2DNode child = Right[d].IsNill ? Left[d] : Right[d];

			if (Parent[d] != null)
			{
				if (Parent[d].Left[d] == this)
					Parent[d].Left[d] = child;
				else
					Parent[d].Right[d] = child;

				// The parent's maximum is rebuilt from its own end and both children's maxima, so
				// the removed interval no longer counts.
				Parent[d].MaxHighValue[d] = Math.Max(d == 0 ? Parent[d].Element.Location.Right : Bottom(Parent[d].Element), Math.Max(Parent[d].Right[d].MaxHighValue[d], Parent[d].Left[d].MaxHighValue[d]));
			}

			child.Parent[d] = Parent[d];

			// Recalculate MHVs for all nodes in path to root
			if (Parent[d] != null)
				Parent[d].CorrectMaxHighValue(this, d);

			// Removing a red node keeps black heights. Removing a black one is repaired by
			// blackening a red child or, for a black child, by running the delete cases from that
			// child.
			if (NodeColor[d] == Color.Black)
			{
				if (child.NodeColor[d] == Color.Red)
					child.NodeColor[d] = Color.Black;
				else
					child.RemoveCase1(d);
			}
		}

		/// <summary>
		/// Delete rebalancing with this node short one black; at the root there is nothing to fix.
		/// </summary>
		private void RemoveCase1(Int32 d)
		{
			if (Parent[d] != null)
				RemoveCase2(d);
		}

		/// <summary>
		/// Red sibling: rotate it above the parent and swap their colours, so the later cases see a
		/// black sibling.
		/// </summary>
		private void RemoveCase2(Int32 d)
		{
			T2DNode sibling = Parent[d].Left[d] == this ? Parent[d].Right[d] : Parent[d].Left[d];

			if (sibling.NodeColor[d] == Color.Red)
			{
				Parent[d].NodeColor[d] = Color.Red;
				sibling.NodeColor[d] = Color.Black;
				if (Parent[d].Left[d] == this)
					Parent[d].RotateLeft(d);
				else
					Parent[d].RotateRight(d);
			}
			RemoveCase3(d);
		}

		private void RemoveCase3(Int32 d)
		{
			T2DNode sibling = Parent[d].Left[d] == this ? Parent[d].Right[d] : Parent[d].Left[d];

			// All black around the sibling: turning the sibling red moves the missing black up to
			// the parent, and the repair restarts from there.
			if (Parent[d].NodeColor[d] == Color.Black &&
				sibling.NodeColor[d] == Color.Black &&
				sibling.Left[d].NodeColor[d] == Color.Black &&
				sibling.Right[d].NodeColor[d] == Color.Black)
			{
				sibling.NodeColor[d] = Color.Red;
				Parent[d].RemoveCase1(d);
			}
			else
				RemoveCase4(d);
		}

		private void RemoveCase4(Int32 d)
		{
			T2DNode sibling = Parent[d].Left[d] == this ? Parent[d].Right[d] : Parent[d].Left[d];
			// Red parent with a black sibling and black nephews: swapping the parent's and
			// sibling's colours restores the black count and ends the repair.
			if (Parent[d].NodeColor[d] == Color.Red &&
				sibling.NodeColor[d] == Color.Black &&
				sibling.Left[d].NodeColor[d] == Color.Black &&
				sibling.Right[d].NodeColor[d] == Color.Black)
			{
				sibling.NodeColor[d] = Color.Red;
				Parent[d].NodeColor[d] = Color.Black;
			}
			else
				RemoveCase5(d);
		}

		private void RemoveCase5(Int32 d)
		{
			T2DNode sibling = Parent[d].Left[d] == this ? Parent[d].Right[d] : Parent[d].Left[d];
			// Near nephew red, far nephew black: rotate at the sibling so the red nephew becomes
			// the far one for the final case.
			if (Parent[d].Left[d] == this &&
				sibling.Right[d].NodeColor[d] == Color.Black)
			{
				sibling.NodeColor[d] = Color.Red;
				sibling.Left[d].NodeColor[d] = Color.Black;
				sibling.RotateRight(d);
			}
			else if (Parent[d].Right[d] == this &&
				sibling.Left[d].NodeColor[d] == Color.Black)
			{
				sibling.NodeColor[d] = Color.Red;
				sibling.Right[d].NodeColor[d] = Color.Black;
				sibling.RotateLeft(d);
			}

			RemoveCase6(d);
		}

		/// <summary>
		/// Far nephew red: rotating at the parent lifts the sibling into the parent's colour, and
		/// blackening the parent and the far nephew supplies the missing black.
		/// </summary>
		private void RemoveCase6(Int32 d)
		{
			T2DNode sibling = Parent[d].Left[d] == this ? Parent[d].Right[d] : Parent[d].Left[d];
			sibling.NodeColor[d] = Parent[d].NodeColor[d];
			Parent[d].NodeColor[d] = Color.Black;

			if (Parent[d].Left[d] == this)
			{
				sibling.Right[d].NodeColor[d] = Color.Black;
				Parent[d].RotateLeft(d);
			}
			else
			{
				sibling.Left[d].NodeColor[d] = Color.Black;
				Parent[d].RotateRight(d);
			}
		}

		/// <summary>
		/// Rebuilds this node's maximum from its own end and its children's maxima, then repeats
		/// for each ancestor up to the root.
		/// </summary>
		private void CorrectMaxHighValue(T2DNode node, Int32 d)
		{
			// Recalculate MHV
			MaxHighValue[d] = Math.Max(d == 0 ? Element.Location.Right : Bottom(Element), Math.Max(Right[d].MaxHighValue[d], Left[d].MaxHighValue[d]));

			// Set new MHV for parent
			if (Parent[d] != null)
				Parent[d].CorrectMaxHighValue(node, d);
		}

		/// <summary>
		/// Right rotation at this node in dimension d. The left child takes over this node's whole
		/// subtree, so it inherits this node's maximum unchanged; this node's maximum is then
		/// rebuilt from its own end, its new left child (the old left's right) and its right child.
		/// </summary>
		private void RotateRight(Int32 d)
		{
			Left[d].MaxHighValue[d] = MaxHighValue[d];
			MaxHighValue[d] = Math.Max(d == 0 ? Element.Location.Right : Bottom(Element), Math.Max(Left[d].Right[d].MaxHighValue[d], Right[d].MaxHighValue[d]));

			// set child/parent pointers
			Left[d].Parent[d] = Parent[d];
			if (Parent[d] != null)
			{
				if (Parent[d].Left[d] == this)
					Parent[d].Left[d] = Left[d];
				else
					Parent[d].Right[d] = Left[d];
			}
			T2DNode old = Left[d];
			Left[d] = old.Right[d];
			Left[d].Parent[d] = this;
			old.Right[d] = this;
			Parent[d] = old;
		}

		/// <summary>
		/// Mirror of RotateRight: the right child inherits this node's maximum, and this node
		/// recomputes from its own end, its new right child (the old right's left) and its left
		/// child.
		/// </summary>
		private void RotateLeft(Int32 d)
		{
			Right[d].MaxHighValue[d] = MaxHighValue[d];
			MaxHighValue[d] = Math.Max(d == 0 ? Element.Location.Right : Bottom(Element), Math.Max(Right[d].Left[d].MaxHighValue[d], Left[d].MaxHighValue[d]));

			// set child/parent pointers
			Right[d].Parent[d] = Parent[d];
			if (Parent[d] != null)
			{
				if (Parent[d].Right[d] == this)
					Parent[d].Right[d] = Right[d];
				else
					Parent[d].Left[d] = Right[d];
			}
			T2DNode old = Right[d];
			Right[d] = old.Left[d];
			Right[d].Parent[d] = this;
			old.Left[d] = this;
			Parent[d] = old;
		}

		/// <summary>
		/// min is a lower bound on interval starts in this subtree: the left child inherits it,
		/// while the right child gets this node's start, since keys there are not smaller.
		/// </summary>
		private void Search(Single[] range, TLocation correct, List<IDocumentElement> intervals, Single min, Int32 d, Boolean fullyInRange, Boolean includeBorders)
		{
			if (Overlaps(Element, correct, fullyInRange, includeBorders))
				intervals.Add(Element);

			Single from = d == 0 ? Element.Location.Left : Element.Location.Top;
			// Descend only if the subtree can hold an interval meeting range: its smallest start
			// is at most range[1] and its largest end at least range[0], with 0.01 slack. Example:
			// for range [100, 200], a child with maximum 95 is skipped since 100 > 95.01; a nil
			// child's Single.MinValue fails for any range start above that.
			if (min - 0.01 <= range[1] && range[0] <= Left[d].MaxHighValue[d] + 0.01)
				Left[d].Search(range, correct, intervals, min, d, fullyInRange, includeBorders);

			if (from - 0.01 <= range[1] && range[0] <= Right[d].MaxHighValue[d] + 0.01)
				Right[d].Search(range, correct, intervals, from, d, fullyInRange, includeBorders);
		}

		/// <summary>
		/// Same walk as Search without the 0.01 slack. Each newly found element widens correct, and
		/// Overlaps tests later nodes against the widened rectangle, so one walk can pick up
		/// elements that only meet earlier finds.
		/// </summary>
		private void SearchExpandRange(Single[] range, TLocation correct, List<IDocumentElement> intervals, Single min, Int32 d, Boolean fullyInRange, Boolean includeBorders)
		{
			if (Overlaps(Element, correct, fullyInRange, includeBorders) && !intervals.Contains(Element))
			{
				intervals.Add(Element);
				correct.Left = Math.Min(correct.Left, Element.Location.Left);
				correct.Right = Math.Max(correct.Right, Element.Location.Right);
				correct.Top = Math.Min(correct.Top, Element.Location.Top);
				correct.Bottom = Math.Max(correct.Bottom, Bottom(Element));
			}

			Single from = d == 0 ? Element.Location.Left : Element.Location.Top;
			if (min <= range[1] && range[0] <= Left[d].MaxHighValue[d])
				Left[d].SearchExpandRange(range, correct, intervals, min, d, fullyInRange, includeBorders);
			if (from <= range[1] && range[0] <= Right[d].MaxHighValue[d])
				Right[d].SearchExpandRange(range, correct, intervals, from, d, fullyInRange, includeBorders);
		}

		/// <summary>
		/// range1 and range2 are two bands in dimension d; each child is entered with both bands,
		/// with only the band it can meet, or not at all, so a subtree reachable from both is
		/// walked once.
		/// </summary>
		private void SearchExpandRange(Single[] range1, Single[] range2, TLocation correct, List<IDocumentElement> intervals, Single min, Int32 d, Boolean fullyInRange, Boolean includeBorders)
		{
			if (Overlaps(Element, correct, fullyInRange, includeBorders) && !intervals.Contains(Element))
			{
				intervals.Add(Element);
				correct.Left = Math.Min(correct.Left, Element.Location.Left);
				correct.Right = Math.Max(correct.Right, Element.Location.Right);
				correct.Top = Math.Min(correct.Top, Element.Location.Top);
				correct.Bottom = Math.Max(correct.Bottom, Bottom(Element));
			}

			Single from = d == 0 ? Element.Location.Left : Element.Location.Top;
			if (range1[0] <= Left[d].MaxHighValue[d] && min <= range1[1])
			{
				if (range2[0] <= Left[d].MaxHighValue[d] && min <= range2[1])
					Left[d].SearchExpandRange(range1, range2, correct, intervals, min, d, fullyInRange, includeBorders);
				else
					Left[d].SearchExpandRange(range1, correct, intervals, min, d, fullyInRange, includeBorders);
			}
			else if (range2[0] <= Left[d].MaxHighValue[d] && min <= range2[1])
				Left[d].SearchExpandRange(range2, correct, intervals, min, d, fullyInRange, includeBorders);
			if (range1[0] <= Right[d].MaxHighValue[d] && from <= range1[1])
			{
				if (range2[0] <= Right[d].MaxHighValue[d] && from <= range2[1])
					Right[d].SearchExpandRange(range1, range2, correct, intervals, from, d, fullyInRange, includeBorders);
				else
					Right[d].SearchExpandRange(range1, correct, intervals, from, d, fullyInRange, includeBorders);
			}
			else if (range2[0] <= Right[d].MaxHighValue[d] && from <= range2[1])
				Right[d].SearchExpandRange(range2, correct, intervals, from, d, fullyInRange, includeBorders);
		}

		/// <summary>
		/// With fullyInRange the element must lie inside correct, with 0.01 slack. Otherwise each
		/// axis must overlap: an edge of correct falls inside the element, or the element lies
		/// inside correct.
		/// </summary>
		private static Boolean Overlaps(IDocumentElement element, TLocation correct, Boolean fullyInRange, Boolean includeBorders)
		{
			if (fullyInRange)
			{
				return correct.Left - 0.01 <= element.Location.Left &&
					element.Location.Right <= correct.Right + 0.01 &&
					correct.Top - 0.01 <= element.Location.Top &&
					Bottom(element) <= correct.Bottom + 0.01;
			}
			else
			{
				if (includeBorders)
				{
					return ((element.Location.Left <= correct.Left && correct.Left <= element.Location.Right ||
						element.Location.Left <= correct.Right && correct.Right <= element.Location.Right ||
						correct.Left - 0.01 <= element.Location.Left && element.Location.Right <= correct.Right + 0.01) &&
						(element.Location.Top <= correct.Top && correct.Top <= Bottom(element) ||
						element.Location.Top <= correct.Bottom && correct.Bottom <= Bottom(element) ||
						correct.Top - 0.01 <= element.Location.Top && Bottom(element) <= correct.Bottom + 0.01));
				}
				else
				{
					// Without includeBorders the edge tests are strict, so rectangles that only
					// touch do not match. Example: element Left 0, Right 10 and correct Left 10,
					// Right 20: with borders, 0 <= 10 <= 10 holds; without, 10 < 10 fails and 10 -
					// 0.01 <= 0 fails too, so X does not overlap.
					return ((element.Location.Left <= correct.Left && correct.Left < element.Location.Right ||
						element.Location.Left < correct.Right && correct.Right <= element.Location.Right ||
						correct.Left - 0.01 <= element.Location.Left && element.Location.Right <= correct.Right + 0.01) &&
						(element.Location.Top <= correct.Top && correct.Top < Bottom(element) ||
						element.Location.Top < correct.Bottom && correct.Bottom <= Bottom(element) ||
						correct.Top - 0.01 <= element.Location.Top && Bottom(element) <= correct.Bottom + 0.01));
				}
			}
		}

		/// <summary>
		/// Orders by start in dimension d and breaks ties with the other start; it never returns 0,
		/// so identical positions count as greater.
		/// </summary>
		private Int32 CompareNodes(T2DNode node1, T2DNode node2, Int32 d)
		{
			if (d == 0)
			{
				return node1.Value(Dimention.X) < node2.Value(Dimention.X) ||
					node1.Value(Dimention.X) == node2.Value(Dimention.X) && node1.Value(Dimention.Y) < node2.Value(Dimention.Y)
					? -1 : 1;
			}
			else
			{
				return node1.Value(Dimention.Y) < node2.Value(Dimention.Y) ||
					node1.Value(Dimention.Y) == node2.Value(Dimention.Y) && node1.Value(Dimention.X) < node2.Value(Dimention.X)
					? -1 : 1;
			}
		}

		/// <summary>
		/// An element whose start and end pages differ gets Single.MaxValue as its bottom, so its
		/// vertical interval has no finite end.
		/// </summary>
		private static Single Bottom(IDocumentElement element)
		{
			return element.Location.StartPage == element.Location.EndPage ? element.Location.Bottom : Single.MaxValue;
		}

		private Boolean m_IsDisposing = false;
		/// <summary>
		/// Tears down the X-tree links recursively through Left[0] and Right[0]; every element node
		/// is in the X tree, so one call on the X root reaches them all. The flag stops a second
		/// pass over a node.
		/// </summary>
		public void Dispose()
		{
			if (!m_IsDisposing)
			{
				m_IsDisposing = true;
				m_Element = null;
				m_NodeColor = null;
				m_MaxHighValue = null;
				if (m_Left != null && m_Left.Length > 0 && m_Left[0] != null)
				{
					m_Left[0].Dispose();
					m_Left = null;
				}
				if (m_Right != null && m_Right.Length > 0 && m_Right[0] != null)
				{
					m_Right[0].Dispose();
					m_Right = null;
				}
				m_Parent = null;
				m_Tree = null;
			}
		}
	}
}
