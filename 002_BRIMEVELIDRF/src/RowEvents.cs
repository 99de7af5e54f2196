using System;
using System.Collections.Generic;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Front to back row finding: Activate raises REvent for a start node, and the handler (see
    /// RowsBuilder.On_Row_Appear) adds the row it finds to the Rows list and returns the node to
    /// go on from.
    /// </summary>
    public class RowEvent1
    {
        /// <summary>
        /// Finds a row from e.YBegin within e.XBegin..e.XEnd, adds it to e.Rows and returns the
        /// node to continue from.
        /// </summary>
        public delegate T2DNode RowEventHandler(Object Sender, RowEventArgs e, TIntervalQueue Queue);

        /// <summary>
        /// The row finder.
        /// </summary>
        public event RowEventHandler REvent;

        /// <summary>
        /// Raises REvent with a fresh queue; returns the node the handler returns, or null when no
        /// handler is set.
        /// </summary>
        public T2DNode Activate(List<TRowLocation> Rows, T2DNode YBegin, float XBegin, float XEnd, bool IncludeImageInRow, bool IncludeAngleParagraphs)
        {
            RowEventHandler handler = REvent;
            if (handler == null)
                return null;

            return handler(this, new RowEventArgs(Rows, YBegin, XBegin, XEnd, IncludeImageInRow, IncludeAngleParagraphs), new TIntervalQueue());
        }
    }

    /// <summary>
    /// Back to front row finding: as RowEvent1, but the handler (see
    /// RowsBuilder.On_Row_AppearBackToFront1) walks upward from e.YBegin and inserts the row it
    /// finds at the front of e.Rows.
    /// </summary>
    public class RowEvent2 : RowEvent1
    {
    }

    /// <summary>
    /// The data of a row search: where it starts, the horizontal range it looks in, which elements
    /// count, and the list the found rows go into.
    /// </summary>
    public class RowEventArgs : EventArgs
    {
        private List<TRowLocation> m_rows;
        private T2DNode m_yBegin;
        private float m_xBegin;
        private float m_xEnd;
        private bool m_includeImageInRow;
        private bool m_includeAngleParagraphs;

        /// <summary>
        /// The rows found; the handler adds to this list, which is the caller's own.
        /// </summary>
        public List<TRowLocation> Rows
        {
            get { return m_rows; }
        }

        /// <summary>
        /// The node the search starts from.
        /// </summary>
        public T2DNode YBegin
        {
            get { return m_yBegin; }
        }

        /// <summary>
        /// The left edge of the range searched.
        /// </summary>
        public float XBegin
        {
            get { return m_xBegin; }
        }

        /// <summary>
        /// The right edge of the range searched.
        /// </summary>
        public float XEnd
        {
            get { return m_xEnd; }
        }

        /// <summary>
        /// Whether images make up rows, beside paragraphs.
        /// </summary>
        public bool IncludeImageInRow
        {
            get { return m_includeImageInRow; }
        }

        /// <summary>
        /// Whether rotated paragraphs (Angle above 0) make up rows.
        /// </summary>
        public bool IncludeAngleParagraphs
        {
            get { return m_includeAngleParagraphs; }
        }

        public RowEventArgs(List<TRowLocation> Rows, T2DNode YBegin, float XBegin, float XEnd, bool IncludeImageInRow, bool IncludeAngleParagraphs)
        {
            m_rows = Rows;
            m_yBegin = YBegin;
            m_xBegin = XBegin;
            m_xEnd = XEnd;
            m_includeImageInRow = IncludeImageInRow;
            m_includeAngleParagraphs = IncludeAngleParagraphs;
        }
    }
}
