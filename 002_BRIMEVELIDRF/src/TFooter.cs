using System;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// The footer band of a page: from Location.Top down to the bottom of the page (Bottom the page height), so its height is the footer height.
    /// </summary>
    [Serializable]
    public class TFooter : TPageBand
    {
        #region Binary Tags

        private const int TagScope = 0x1A000000;
        private const int TagElementName = 0x1A010000;
        private const int TagAngle = 0x1A020100;

        #endregion

        /// <summary>
        /// The string prefix of the band's name.
        /// </summary>
        public static String IndexingNamePrefix
        {
            get { return "TFooter" + "_"; }
        }

        /// <summary>
        /// An empty band (zero height), made with its page; see TPageBand.
        /// </summary>
        public TFooter(TDocument Parent)
            : base(Parent, IndexingNamePrefix, TagScope, TagElementName, TagAngle)
        {
        }

        /// <summary>
        /// Restores a band from its byte representation; null unless location, flags and name were
        /// read. The band is given the document BinRes holds, if any.
        /// </summary>
        internal static TFooter FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            return Read(new TFooter(DocumentOf(BinRes)), Buffer, BinRes, Start, Count);
        }
    }
}
