/*
 * Common contract for document elements: saveable and disposable, each exposes its location, name,
 * angle, level, parent element, owning document and tree node.
 */
using System;

namespace BRIMEVEL.IDRF
{
    public interface IDocumentElement : BRIMEVEL.COMMON.BinaryFormat.ISaveable, IDisposable
    {
        int ElementLevel { get; }
        IDocumentElement ParentElement { get; set; }
        TElementFlags ElementFlags { get; set; }
        T2DNode TreeNode { get; set; }
        InternalNode OldNodeBegin { get; }
        InternalNode OldNodeEnd { get; }
        TLocation Location { get; set; }
        string Name { get; set; }
        float Angle { get; set; }
        TDocument Parent { get; set; }
    }
}
