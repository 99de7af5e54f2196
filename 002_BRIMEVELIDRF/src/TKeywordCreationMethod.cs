/*
 * Keyword creation choices, including Cancel, returned by DRPKeywordCreationEvent callbacks.
 */
using System;

namespace BRIMEVEL.IDRF
{
    [Serializable]
    public enum TKeywordCreationMethod
    {
        NA,
        Separated,
        Singlerows,
        Vertical,
        Horizontal,
        Cancel
    }
}
