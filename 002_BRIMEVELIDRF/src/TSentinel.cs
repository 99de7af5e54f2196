using System;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Marks the end of a chain of multirun siblings. It stands for no element: it has no
    /// location, is never put into a tree and saves as nothing.
    /// </summary>
    public class TSentinel : IDocumentElement, IMultirunElement
    {
        public int ElementLevel { get { return 0; } }
        public IDocumentElement ParentElement { get { return null; } set { } }
        public TElementFlags ElementFlags { get { return null; } set { } }
        public T2DNode TreeNode { get { return null; } set { } }
        public InternalNode OldNodeBegin { get { return null; } }
        public InternalNode OldNodeEnd { get { return null; } }
        public TLocation Location { get { return null; } set { } }
        public string Name { get { return "TSentinel"; } set { } }
        public float Angle { get { return 0; } set { } }
        public TDocument Parent { get { return null; } set { } }

        public IDocumentElement NextSibling { get { return null; } set { } }
        public IDocumentElement PreviousSibling { get { return null; } set { } }
        public TElementWrapper PrevSiblingEW { get { return null; } set { } }
        public TElementWrapper NextSiblingEW { get { return null; } set { } }

        public IMultirunElement MRBaseElement()
        {
            return this;
        }

        public byte[] ToArray()
        {
            return new byte[0];
        }

        public void Dispose()
        {
        }
    }
}
