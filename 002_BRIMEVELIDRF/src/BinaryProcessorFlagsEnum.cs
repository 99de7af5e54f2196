using System;
using System.Linq;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// A set of flags to be used in the parsing process.
    /// </summary>
    [Flags]
    public enum BinaryProcessorFlagsEnum : Int16
    {
        /// <summary>
        /// None set.
        /// </summary>
        NoneSet = 0x0000,
        /// <summary>
        /// Suggested default setting. Saves all the additionals to an uncompressed format (slow).
        /// </summary>
        SaveUncompressed = 0x0001,
        /// <summary>
        /// Force compression to TIMAGE to images that located in the same coordinates without anything covering them.
        /// In such hyper cases, regardless to <code>IgnoreIntegrityCheck</code>, the compression might lead to data loss/ misinterpretation
        /// if used with DRP where extraction is made according to reconstructed tables.
        /// It is recommended not to use the compression ever, if it's possible.
        /// </summary>
        ForceTImageCompression = 0x0002,
        /// <summary>
        /// When set, metadata/eof checks shall not be done. TIDRF's offset = 0 is suggested,
        /// and extraction is to be resume from EOF to EOF.
        /// When not set - TIDRF's offset is to be 0 and extraction is to be  made from the 0th offset and onwards.
        /// </summary>
        IgnoreIntegrityCheck =0x0004,
        /// <summary>
        /// Used only when reading from disk.
        /// </summary>
        PerPageProcessing = 0x0008
    }
}
