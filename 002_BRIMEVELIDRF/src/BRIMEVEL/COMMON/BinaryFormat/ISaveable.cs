namespace BRIMEVEL.COMMON.BinaryFormat
{
    /// <summary>
    /// An object that writes itself into the tagged binary format.
    /// </summary>
    public interface ISaveable
    {
        /// <summary>
        /// Returns the bytes that represent the object.
        /// </summary>
        byte[] ToArray();
    }
}
