using System;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// The header band of a page: from the top of the page (Top 0) down to Location.Bottom, so its height is the header height.
    /// </summary>
    [Serializable]
    public class THeader : TPageBand
    {
        #region Binary Tags

        private const int TagScope = 0x19000000;
        private const int TagElementName = 0x19010000;
        private const int TagAngle = 0x19020100;

        #endregion

        /// <summary>
        /// The string prefix of the band's name.
        /// </summary>
        public static String IndexingNamePrefix
        {
            get { return "THeader" + "_"; }
        }

        /// <summary>
        /// An empty band (zero height), made with its page; see TPageBand.
        /// </summary>
        public THeader(TDocument Parent)
            : base(Parent, IndexingNamePrefix, TagScope, TagElementName, TagAngle)
        {
        }

        /// <summary>
        /// Restores a band from its byte representation; null unless location, flags and name were
        /// read. The band is given the document BinRes holds, if any.
        /// </summary>
        internal static THeader FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            return Read(new THeader(DocumentOf(BinRes)), Buffer, BinRes, Start, Count);
        }
    }
}
