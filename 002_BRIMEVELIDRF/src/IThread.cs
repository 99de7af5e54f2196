/*
 * Lets a processor raise wait and release events, each carrying an index and the MutexProcessors
 * operation involved.
 */
using System;

namespace BRIMEVEL.IDRF
{
    public interface IThread
    {
        event ThreadWaitControl ThreadWait;
        event ThreadReleaseControl ThreadRelease;
    }

    public delegate void ThreadWaitControl(Int32 Index, MutexProcessors Method);
    public delegate void ThreadReleaseControl(Int32 Index, MutexProcessors Method);
}
