namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Interface for IDRF processors
    /// </summary>
    public interface IIDRFProcessor
    {
          /// <summary>
          /// Runs this processor over the whole IDRF under the given conditions.
          /// </summary>
          void ProcessIDRF(TIDRF IDRF, TConditions Conditions);
    }
}
