using System;

namespace BRIMEVEL.General
{
    /// <summary>
    /// The processing mode an element belongs to. Stored as its int value.
    /// </summary>
    [Serializable]
    public enum FunctionalityModeEnum
    {
        DRP,
        FRP,
        Both
    }
}
