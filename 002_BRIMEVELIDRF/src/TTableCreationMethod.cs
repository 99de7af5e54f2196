using System;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Serializable, so the member order fixes the stored values.
    /// </summary>
    [Serializable]
    public enum TTableCreationMethod
    {
        /// <summary>
        /// Not an option
        /// </summary>
        NA,
        /// <summary>
        /// Unkown creation method
        /// </summary>
        Automatic,
        /// <summary>
        /// Create with a forced header row
        /// </summary>
        ForcedHeader,
        /// <summary>
        /// uses the boundries of the graphics for calculation intead of the words.
        /// </summary>
        Bound,
        /// <summary>
        /// Horizontal Repeating table
        /// </summary>
        HorizontalRepeating,
        /// <summary>
        /// Separated by header, with no summary of its own.
        /// </summary>
        SeparatedByHeader,

        /// <summary>
        /// By border, with no summary of its own.
        /// </summary>
        ByBorder,
        /// <summary>
        /// Method was canceled.
        /// </summary>
        Cancel,
        /// <summary>
        /// Proceed without asking: no creation event was given.
        /// </summary>
        Ok
    }
}
