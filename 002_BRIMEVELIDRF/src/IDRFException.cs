using System;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// An error of the IDRF library.
    /// </summary>
    [Serializable]
    public class IDRFException : Exception
    {
        public IDRFException(string Message)
            : base(Message)
        {
        }
    }
}
