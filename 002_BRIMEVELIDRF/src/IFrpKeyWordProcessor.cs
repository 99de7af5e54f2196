/*
 * Contract for looking up and processing meta keywords.
 */
namespace BRIMEVEL.IDRF
{
   public interface IFrpKeyWordProcessor
    {
       TKeyword LookUpMetaKeyword();
       void MetaKeywordsProcess();
    }
}
