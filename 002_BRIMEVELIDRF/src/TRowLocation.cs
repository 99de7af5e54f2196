namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// A row of a page: the vertical range from YBegin (its upper edge) to YEnd (its lower edge),
    /// each a coordinate on a page, so a row may run over a page break.
    /// </summary>
    public class TRowLocation
    {
        private TYCoordinate m_yBegin;
        private TYCoordinate m_yEnd;

        /// <summary>
        /// The upper edge of the row.
        /// </summary>
        public TYCoordinate YBegin
        {
            get { return m_yBegin; }
            set { m_yBegin = value; }
        }

        /// <summary>
        /// The lower edge of the row.
        /// </summary>
        public TYCoordinate YEnd
        {
            get { return m_yEnd; }
            set { m_yEnd = value; }
        }

        /// <summary>
        /// A row whose edges are set later.
        /// </summary>
        public TRowLocation()
        {
        }

        /// <summary>
        /// A row from YBegin down to YEnd.
        /// </summary>
        public TRowLocation(TYCoordinate YBegin, TYCoordinate YEnd)
        {
            m_yBegin = YBegin;
            m_yEnd = YEnd;
        }
    }
}
