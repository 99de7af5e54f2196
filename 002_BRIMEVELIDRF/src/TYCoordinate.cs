namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// A vertical position in the document: a Y coordinate on a page. Positions are ordered by
    /// page first, then by coordinate (see Compare.CompareY and CompareDelegates.CompareY).
    /// </summary>
    public class TYCoordinate
    {
        private float m_coordinates;
        private int m_pages;

        /// <summary>
        /// The Y coordinate on the page.
        /// </summary>
        public float Coordinates
        {
            get { return m_coordinates; }
        }

        /// <summary>
        /// The index of the page the coordinate is on.
        /// </summary>
        public int Pages
        {
            get { return m_pages; }
        }

        /// <summary>
        /// The top of the first page (coordinate 0 on page 0).
        /// </summary>
        public TYCoordinate()
            : this(0, 0)
        {
        }

        /// <summary>
        /// A Y coordinate on the given page.
        /// </summary>
        public TYCoordinate(float Coordinates, int Pages)
        {
            m_coordinates = Coordinates;
            m_pages = Pages;
        }
    }
}
