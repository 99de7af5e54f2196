/*
 * Table creation callback that returns a creation method and fills flags such as row and column
 * merge permissions, fill-rate checks, and locks by border color, column count or row count.
 */
using System;

namespace BRIMEVEL.IDRF
{
    public delegate TTableCreationMethod TableCreationEvent(IReconstructionHints rh, out TableCreationFlags RecFlags, TLocation location);

    public struct TableCreationFlags
    {
        public bool LookForSimilar;
        public bool AllowMergeRows;
        public bool AllowMergeCols;
        public Boolean CheckFillRate;
        public Boolean MaintainOriginalCells;
        public Boolean HorizontallyBound;
        public Boolean LockBordersColor;
        public Boolean LockByColCount;
        public Boolean LockByRowCount;
    }

}
