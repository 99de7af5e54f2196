/*
 * Static comparison functions that order document elements and coordinates by page, then vertical
 * position, then horizontal position. A negative result puts the first argument before the second.
 * The three delegates have the same signatures as these methods, so each method can be passed
 * where a delegate is expected.
 */
namespace BRIMEVEL.IDRF
{
    public class Compare
    {
        public delegate int CompareRowsItems(IDocumentElement w1, IDocumentElement w2);
        public delegate float CompareXItems(float obj1, float obj2);
        public delegate float CompareYItems(TYCoordinate obj1, TYCoordinate obj2);

        /// <summary>
        /// The raw float difference carries both order and distance: 3.5 and 1.0 give 2.5, and the
        /// swapped arguments give -2.5.
        /// </summary>
        public static float CompareX(float x, float y)
        {
            return x - y;
        }

        /// <summary>
        /// Orders by Left and returns 0 when the Left values are equal.
        /// </summary>
        public static int CompareByX(IDocumentElement w1, IDocumentElement w2)
        {
            if (w1.Location.Left < w2.Location.Left)
                return -1;
            if (w1.Location.Left > w2.Location.Left)
                return 1;
            return 0;
        }

        /// <summary>
        /// Equal references return 0 without reading Location. Otherwise only StartPage and Top
        /// decide the order, so two elements on the same line at different Left positions compare
        /// equal.
        /// </summary>
        public static int CompareByY(IDocumentElement w1, IDocumentElement w2)
        {
            if (w1 == w2)
                return 0;
            if (w1.Location.StartPage < w2.Location.StartPage)
                return -1;
            if (w1.Location.StartPage > w2.Location.StartPage)
                return 1;
            // Same page and same Top give 0.
            if (w1.Location.Top < w2.Location.Top)
                return -1;
            if (w1.Location.Top > w2.Location.Top)
                return 1;
            return 0;
        }

        /// <summary>
        /// The three page tests exclude one another, so exactly one branch sets the result. On the
        /// same page the coordinate difference is returned (10 and 4 give 6). Different pages
        /// always give exactly -1 or 1, however far apart the coordinates are.
        /// </summary>
        public static float CompareY(TYCoordinate obj1, TYCoordinate obj2)
        {
            float yCompareResult = 0;
            if (obj1.Pages == obj2.Pages)
            {
                yCompareResult = obj1.Coordinates - obj2.Coordinates;
            }
            if (obj1.Pages < obj2.Pages)
            {
                yCompareResult = -1;

            }
            if (obj1.Pages > obj2.Pages)
            {
                yCompareResult = 1;
            }

            return yCompareResult;

        }

        /// <summary>
        /// Elements that overlap vertically count as one row and are ordered by Left. Page ranges
        /// are checked first, then Bottom against Top. For example, w1 with Top 10 and Bottom 20
        /// against w2 with Top 20 gives -1, because touching edges (20 &lt;= 20) do not overlap.
        /// </summary>
        public static int CompareByRows(IDocumentElement w1, IDocumentElement w2)
        {
            if (w1 == w2)
                return 0;
            if (w1.Location.EndPage < w2.Location.StartPage)
                return -1;
            if (w1.Location.StartPage > w2.Location.EndPage)
                return 1;
            if (w1.Location.Bottom <= w2.Location.Top)
                return -1;
            if (w1.Location.Top >= w2.Location.Bottom)
                return 1;
            if (w1.Location.Left < w2.Location.Left)
                return -1;
            if (w1.Location.Left > w2.Location.Left)
                return 1;
            return 0;
        }

        /// <summary>
        /// Page, then Top, then Left. No reference shortcut is needed, because an element compared
        /// with itself falls through to 0.
        /// </summary>
        public static int CompareByYX(IDocumentElement w1, IDocumentElement w2)
        {
            if (w1.Location.StartPage < w2.Location.StartPage)
                return -1;
            if (w1.Location.StartPage > w2.Location.StartPage)
                return 1;
            if (w1.Location.Top < w2.Location.Top)
                return -1;
            if (w1.Location.Top > w2.Location.Top)
                return 1;
            if (w1.Location.Left < w2.Location.Left)
                return -1;
            if (w1.Location.Left > w2.Location.Left)
                return 1;
            return 0;
        }
        /// <summary>
        /// Same page, Top, Left ordering as the IDocumentElement overload, applied to wrapper
        /// locations.
        /// </summary>
        public static int CompareByYX(TComplexElementWrapper w1, TComplexElementWrapper w2)
        {
            if (w1.Location.StartPage < w2.Location.StartPage)
                return -1;
            if (w1.Location.StartPage > w2.Location.StartPage)
                return 1;
            if (w1.Location.Top < w2.Location.Top)
                return -1;
            if (w1.Location.Top > w2.Location.Top)
                return 1;
            if (w1.Location.Left < w2.Location.Left)
                return -1;
            if (w1.Location.Left > w2.Location.Left)
                return 1;
            return 0;
        }
    }
}
