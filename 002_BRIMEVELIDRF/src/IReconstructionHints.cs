using System;
using BRIMEVEL.COMMON.BinaryFormat;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Reconstruction hints hold boost information for the reconstruciton engines.
    /// The more accurate tweaking is applied - the more accurate reconstrution is.
    /// Reconstruction hint can be either generic or custom (specific element boost).
    /// </summary>
    public interface IReconstructionHints : ICloneable
    {
        /// <summary>
        /// Tolerance value.
        /// </summary>
        TTolerance Tolerance { get; set; }

        /// <summary>
        /// Whatever this element is mandatory (e.g.: if KeyWordCreation fails, shall
        /// we revert to the previous instance (true) or just ignore it).
        /// </summary>
        bool IsMandatory { get; set; }

        /// <summary>
        /// Bounds that limit where a new element may be created.
        /// </summary>
        TCreationBoundaries CreationBoundaries { get; set; }

        /// <summary>
        /// The version that the Hints were created with.
        /// </summary>
        Version Version { get; set; }
    }
}
