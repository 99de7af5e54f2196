using System.Collections.Generic;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Selects, measures and rebuilds tables.
    /// </summary>
    public interface ITableProcessor
    {
        /// <summary>
        /// With OldTable and RH, selection follows the old table's layout.
        /// </summary>
        TTable SelectTable(TLocation Location, TTable OldTable, TTableReconstructionHints RH);
        /// <summary>
        /// Rebuilds every table on the document.
        /// </summary>
        void TableReconstruction();
        /// <summary>
        /// Recomputes rows from the values in column ColIndex.
        /// </summary>
        void CalculateRowsByColumn(TTable Table, int ColIndex);
        /// <summary>
        /// Calculates params such as horizontally bound, apparent rows, MaxRowDistance, fill rate etc.
        /// </summary>
        void EvaluateTableParams(TLocation Location, TTableReconstructionHints RH);
        /// <summary>
        /// Updates the Max row distance
        /// </summary>
        void UpdateTableMaxRowDistance(TLocation Location, TTableReconstructionHints RH);
        /// <summary>
        /// Builds tables for the current document; the border processor's overload takes the IDRF.
        /// </summary>
        List<TTable> BuildTables();
    }
}
