using System.IO;
using System.Security.Cryptography;

namespace BRIMEVEL.General.CryptoWrappers
{
    /// <summary>
    /// The SHA-2 variants. Variant256 is another name of SHA256.
    /// </summary>
    public enum SHA2CwHashVariant
    {
        SHA256,
        Variant256 = SHA256
    }

    /// <summary>
    /// Computes SHA-2 digests with .NET's own SHA-2 classes.
    /// </summary>
    public class SHA2Cw
    {
        /// <summary>
        /// Every variant that exists is SHA-256, so the variant needs no keeping.
        /// </summary>
        public SHA2Cw(SHA2CwHashVariant Variant)
        {
        }

        public byte[] ComputeHash(byte[] Buffer)
        {
            return ComputeHash(Buffer, 0, Buffer.Length);
        }

        public byte[] ComputeHash(byte[] Buffer, int Offset, int Count)
        {
            using (HashAlgorithm algorithm = SHA256.Create())
                return algorithm.ComputeHash(Buffer, Offset, Count);
        }

        public byte[] ComputeHash(Stream Input)
        {
            using (HashAlgorithm algorithm = SHA256.Create())
                return algorithm.ComputeHash(Input);
        }
    }
}
