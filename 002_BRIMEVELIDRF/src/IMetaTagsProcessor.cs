using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Meta tag processing interface.
    /// </summary>
    public interface IMetaTagsProcessor
    {
        /// <summary>
        /// Verify that a given dictionary is relevant to the IDRF(use loose identification)
        /// This method is a counterpart of TDictionaryHelper's BuildMetatags.
        /// </summary>
        bool CheckIDRF(TIDRF IDRF, string VirtualDictionary);

        /// <summary>
        /// Update an IDRF keywords from a loaded existing FRP
        /// </summary>
        void UpdateIDRF(TIDRF IDRF);

        /// <summary>
        /// Updates the keywords in the paragraph in the IDRF
        /// </summary>
        void UpdateParagraph(TIDRF IDRF, TParagraph prg, TTolerance tlr, List<int> occ);
        /// <summary>
        /// Processes meta words without returning the document content.
        /// </summary>
        void MetaWordsProcess();

        /// <summary>
        /// Builds the emitted (out) document content..  
        /// as used to build the dictionary. 
        /// Notice - will return null if cached data is not available - most common error is there are 
        /// no cpnfigured dictionaries.
        /// </summary>
        void MetaWordsProcess(out StringBuilder DocumentContent);

        /// <summary>
        /// Returns only whether building succeeded; BuildNewMetawords returns the built tags.
        /// </summary>
        bool BuildMetawords(TLocation Loc, bool IsNew, TMetaTag Original);
        List<TMetaTag> BuildNewMetawords(TLocation Loc, bool IsNew, TMetaTag Original);
        /// <summary>
        /// Copies keywords from the FRP into the IDRF.
        /// </summary>
        void UpdateIDRFKeywords(TIDRF IDRF, TFRP FRP);

        /// <summary>
        /// Returns a reference of the  dictioanaries currently in memory.
        /// caller shall NOT MODIFY the holder by himself.
        /// </summary>
        TDictionaryHolder GetDictionaryHolder();

        /// <summary>
        /// Sets the dictionaryholder to be used by the method, which is keyaas service.
        /// Member shall not be set in any place other than the service.
        /// </summary>
        void SetDictionaryHolder(TDictionaryHolder Holder);
    }
}
