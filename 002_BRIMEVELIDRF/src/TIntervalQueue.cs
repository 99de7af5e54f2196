using System.Collections.Generic;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// The state of a row search over a Y range (see RowsBuilder.GetQueueYRange): the elements met
    /// so far whose vertical extent is not yet covered by the row, so the row must grow until the
    /// queue is empty.
    /// </summary>
    public class TIntervalQueue
    {
        private List<IDocumentElement> m_yIncompleteQueue;

        /// <summary>
        /// Elements that reach below the current end of the row being built.
        /// </summary>
        public List<IDocumentElement> YIncompleteQueue
        {
            get { return m_yIncompleteQueue; }
        }

        /// <summary>
        /// An empty queue.
        /// </summary>
        public TIntervalQueue()
        {
            m_yIncompleteQueue = new List<IDocumentElement>();
        }
    }
}
