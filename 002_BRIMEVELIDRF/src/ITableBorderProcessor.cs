using System;
using System.Collections.Generic;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Finds tables from drawn lines and borders on the page.
    /// </summary>
    public interface ITableBorderProcessor : IIDRFProcessor
    {
        /// <summary>
        /// Get the table formed by the graphics in a given range.
        /// </summary>
        TTable GetFiliteredTable(TIDRF idrf, TLocation range);

        /// <summary>
        /// Get the table formed by the graphics in a given range.
        /// </summary>
        TTable GetFiliteredTable(TIDRF idrf, TLocation range, TTable oldTable, TTableReconstructionHints RH, bool isSimilarityLookup);

        /// <summary>
        /// Gets the table formed by the graphic in the given range. Filter out all the lines that are not the given color.
        /// </summary>
        TTable GetFiliteredTable(TIDRF idrf, TLocation range, Nullable<System.Drawing.Color> color);

        /// <summary>
        /// Gets the table formed by the graphic in the given range. Filter out all the lines that are not the given color.
        /// In addition adds another option for preferred line width ranges.
        /// </summary>
        TTable GetFiliteredTable(TIDRF idrf, TLocation range, Nullable<System.Drawing.Color> color, Nullable<Double> minLineWidth, Nullable<Double> maxLineWidth
            );

        /// <summary>
        /// The merge distances set how close lines may be before they join into one border.
        /// </summary>
        TTable GetFiliteredTable(TIDRF idrf, TLocation range, Nullable<System.Drawing.Color> color, Nullable<Double> minLineWidth, Nullable<Double> maxLineWidth, Nullable<double> horizontalMergeDistance, Nullable<double> verticalMergeDistance);

        /// <summary>
        /// Same as above, but filters lines by a list of colour ranges instead of one colour.
        /// </summary>
        TTable GetFiliteredTable(TIDRF idrf, TLocation range, List<General.ColourRange> colourRange, Nullable<Double> minLineWidth, Nullable<Double> maxLineWidth, Nullable<double> horizontalMergeDistance, Nullable<double> verticalMergeDistance);

        /// <summary>
        /// Get all the graphics in the given range. Output a LineCoordinates object holding all the information.
        /// </summary>
        BRIMEVEL.General.LineCoordinates GetFilteredCoordinates(TIDRF idrf, TLocation range);

        /// <summary>
        /// Returns raw line coordinates filtered by colour ranges and line width, without building
        /// a table.
        /// </summary>
        BRIMEVEL.General.LineCoordinates GetFilteredCoordinates(TIDRF idrf, TLocation range, List<BRIMEVEL.General.ColourRange> colourRanges, Nullable<Double> minWidth, Nullable<Double> maxWidth);

        /// <summary>
        /// Builds tables for the given IDRF. This methods works with the knowledge of the table borders
        /// already found by the AnchorProcessor engine.
        /// </summary>
        /// <param name="IDRF">IDRF object to process.</param>
        List<TTable> BuildTables(TIDRF IDRF);
        /// <summary>
        /// Get all the different colors used by the lines in the given location.
        /// </summary>
        List<System.Drawing.Color> GetLinesColorsInLocation(TIDRF idrf,TLocation range, bool horizontallyBound);
    }
}
