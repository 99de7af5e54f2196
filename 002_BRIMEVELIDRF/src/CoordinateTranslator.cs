using System;
using System.Drawing;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Translates control coordinates into document locations
    /// </summary>
    public class CoordinateTranslator
    {
        /// <summary>
        /// Translate point of the control into location of the document
        /// </summary>
        /// <param name="pointC">point in control</param>
        /// <param name="FullRegionI">region of the document shown in control</param>
        /// <param name="Multiplyer">zoom in percents</param>
        /// <param name="SizeC">size of control</param>
        /// <param name="doc">document</param>
        /// <param name="TrimToPage">trim location to the last page and its width</param>
        /// <returns>location or null</returns>
        public static TLocation PointToLocation(Point pointC, TLocation FullRegionI, int Multiplyer, Size SizeC, TDocument doc, bool TrimToPage)
        {
            if (FullRegionI == null)
                return null;

            // Points outside the control are clamped to its edges first, so a drag beyond the
            // control maps to the border of the view.
            if (pointC.X < 0)
                pointC.X = 0;
            if (pointC.Y < 0)
                pointC.Y = 0;
            if (pointC.X > SizeC.Width)
                pointC.X = SizeC.Width;
            if (pointC.Y > SizeC.Height)
                pointC.Y = SizeC.Height;

            // Control pixels are scaled back by the zoom percent and offset by the visible region;
            // at 200 percent, pixel 300 plus Left 50 gives 300/200*100+50 = 200.
            float X = Convert.ToSingle(pointC.X) / Multiplyer * 100 + FullRegionI.Left;
            float Y = Convert.ToSingle(pointC.Y) / Multiplyer * 100 + FullRegionI.Top;

            int PageNumber = FullRegionI.StartPage - 1;
            TPage Page = null;
            // Y is reduced by page heights, and by the separator drawn below each page, until it
            // turns negative. Page.Height + Y is then the offset inside the page where the point
            // landed. With a start of page 1, pages 1000 high, zoom 100 and Y 1302, Y ends at -700
            // on page 2, giving top 300; a point on a separator goes to the top of the next page.
            while (Y >= 0)
            {
                PageNumber++;
                Page = doc.GetPage(PageNumber);
                // Past the last page: without trimming there is no location; with trimming Y
                // becomes 0, so Page.Height + Y gives the bottom of the last page.
                if (Page == null)
                {
                    if (!TrimToPage)
                        return null;
                    PageNumber--;
                    Page = doc.GetPage(PageNumber);
                    Y = 0;
                    break;
                }
                Y -= Page.Height;
                if (Y >= 0)
                    Y = Math.Max(Y - TDocument.VERTICAL_PAGE_SEPARATOR_HEIGHT * 100f / Multiplyer, 0);
            }

            if (Page == null)
                return null;

            if (X > Page.Width)
            {
                if (TrimToPage)
                    X = Page.Width;
                else
                    return null;
            }
            // A point becomes a zero-size location, with top equal to bottom and left equal to
            // right, on a single page.
            return new TLocation(Page.Height + Y, X, Page.Height + Y, X, PageNumber, PageNumber);
        }

        /// <summary>
        /// Translate rectangle of the control into location of the document
        /// </summary>
        /// <param name="RectC">rectangle in control</param>
        /// <param name="FullRegionI">region of the document shown in control</param>
        /// <param name="Multiplyer">zoom in percents</param>
        /// <param name="SizeC">size of control</param>
        /// <param name="doc">document</param>
        /// <param name="TrimToPage">trim location to the last page and its width</param>
        /// <returns>location or null</returns>
        public static TLocation RectangleToLocation(Rectangle RectC, TLocation FullRegionI, int Multiplyer, Size SizeC, TDocument doc, bool TrimToPage)
        {
            // Both corners are mapped on their own, so the result may run across pages; if either
            // corner fails, the whole rectangle gives null.
            TLocation TopLeft = PointToLocation(new Point(RectC.Left, RectC.Top), FullRegionI, Multiplyer, SizeC, doc, TrimToPage);
            TLocation BottomRight = PointToLocation(new Point(RectC.Left + RectC.Width, RectC.Top + RectC.Height), FullRegionI, Multiplyer, SizeC, doc, TrimToPage);
            if (TopLeft == null || BottomRight == null)
                return null;
            return new TLocation(TopLeft.Top, TopLeft.Left, BottomRight.Top, BottomRight.Left, TopLeft.StartPage, BottomRight.StartPage);
        }
    }
}
