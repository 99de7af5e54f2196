/*
 * Names the two axes used to select and flatten tree roots.
 */
using System;

namespace BRIMEVEL.IDRF
{
    [Serializable]
    public enum Dimention
    {
        X,
        Y
    }
}
