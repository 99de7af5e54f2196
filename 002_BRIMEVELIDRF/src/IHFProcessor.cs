/*
 * Header and footer handling: recognize, set from float values, normalize parents, reconstruct
 * from an older document, and raise thread wait events.
 */
namespace BRIMEVEL.IDRF
{
    public interface IHFProcessor
    {
        void RecognizeHeader();
        void RecognizeFooter();
        void SetHeader(float value);
        void SetFooter(float value);
        void NormalizeParents();
        void ReconstructHeaderFooter(TDocument oldDocument);
        event ThreadWaitControl ThreadWait;
        event ThreadReleaseControl ThreadRelease;
    }
}
