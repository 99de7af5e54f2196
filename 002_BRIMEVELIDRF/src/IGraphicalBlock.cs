namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// A graphic that can be drawn again on demand.
    /// </summary>
    public interface IGraphicalBlock
    {
        /// <summary>
        /// Execute the graph.
        /// </summary>
        bool Execute();
        /// <summary>
        /// Execute the graph and offset its coordinates by <code>OffsetX</code>, <code>OffsetY</code> pixles left and right
        /// respectfully.
        /// </summary>
        bool Execute(float OffsetX, float OffsetY);
    }
}
