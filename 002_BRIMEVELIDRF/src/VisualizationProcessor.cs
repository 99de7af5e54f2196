using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Paints the elements and the vector graphics of a document region onto a Graphics, makes
    /// page screenshots and reports the elements under the mouse.
    /// </summary>
    /// <remarks>
    /// ScaleBy is a zoom in percent (100 means one document unit per pixel), as in TGraph,
    /// CoordinateTranslator and IDRFElementWrapper. The pages of the region are stacked
    /// vertically with TDocument.VERTICAL_PAGE_SEPARATOR_HEIGHT pixels between them, the region's
    /// Left and Top (on its StartPage) sitting at the control's origin.
    /// </remarks>
    public class VisualizationProcessor : IVisualizationProcessor
    {
        /// <summary>
        /// Handler of MouseOverElement: the elements under the mouse and the mouse event.
        /// </summary>
        public delegate void MouseHandelerList(List<IDocumentElement> Elements, MouseEventArgs e);

        /// <summary>
        /// What PaintFullCanvas paints, where and at which zoom.
        /// </summary>
        public class CanvasPaintEventArgs : IDisposable
        {
            #region Fields

            private ObjectsCanvasPaint m_objCanvasPaint;
            private Size m_containerSizeC;
            private Rectangle m_clipRectangle;
            private float m_scaleBy;
            private Graphics m_graphics;
            private ScreenshotOptions m_scrShotOptions;
            private PainterType m_type;
            private bool m_paintHF;
            private TLocation m_region;
            private bool m_IsDisposing = false;

            #endregion

            #region Properties

            /// <summary>
            /// Which of the page's objects are painted.
            /// </summary>
            public ObjectsCanvasPaint ObjCanvasPaint
            {
                get { return m_objCanvasPaint; }
                set { m_objCanvasPaint = value; }
            }

            /// <summary>
            /// Size of the painted container (control or bitmap) in pixels.
            /// </summary>
            public Size ContainerSizeC
            {
                get { return m_containerSizeC; }
                set { m_containerSizeC = value; }
            }

            /// <summary>
            /// Part of the container to repaint, in pixels; empty means the visible clip of Graphics.
            /// </summary>
            public Rectangle ClipRectangle
            {
                get { return m_clipRectangle; }
                set { m_clipRectangle = value; }
            }

            /// <summary>
            /// Zoom in percent: 100 paints one document unit per pixel.
            /// </summary>
            public float ScaleBy
            {
                get { return m_scaleBy; }
                set { m_scaleBy = value; }
            }

            /// <summary>
            /// The surface painted on; owned by the caller.
            /// </summary>
            public Graphics Graphics
            {
                get { return m_graphics; }
                set { m_graphics = value; }
            }

            /// <summary>
            /// Screenshot options.
            /// </summary>
            public ScreenshotOptions ScrShotOptions
            {
                get { return m_scrShotOptions; }
                set { m_scrShotOptions = value; }
            }

            /// <summary>
            /// What the paint is for.
            /// </summary>
            public PainterType Type
            {
                get { return m_type; }
                set { m_type = value; }
            }

            /// <summary>
            /// Paints the header and footer bands of the pages.
            /// </summary>
            public bool PaintHF
            {
                get { return m_paintHF; }
                set { m_paintHF = value; }
            }

            /// <summary>
            /// The document region shown at the container's origin.
            /// </summary>
            public TLocation Region
            {
                get { return m_region; }
                set { m_region = value; }
            }

            #endregion

            /// <summary>
            /// Drops the references; the Graphics belongs to the caller and is not disposed here.
            /// </summary>
            public void Dispose()
            {
                if (!m_IsDisposing)
                {
                    m_IsDisposing = true;
                    m_graphics = null;
                    m_region = null;
                }
            }
        }

        /// <summary>
        /// One painted page: its index, where it starts on the container, and its painted part in
        /// container pixels and in page units.
        /// </summary>
        private class PaintedPage
        {
            public TPage Page;
            public float TopC;
            public RectangleF AreaC;
            public TLocation AreaI;
        }

        #region Fields

        private const string DEFAULT_FONT_NAME = "Arial";
        // A word box is about one line high; the em size is this part of it.
        private const float DEFAULT_FONT_HEIGHT_RATIO = 0.85f;

        private TDocument m_document;

        #endregion

        /// <summary>
        /// Raised by MouseOverRequested with the elements at the mouse location.
        /// </summary>
        public event MouseHandelerList MouseOverElement;

        /// <summary>
        /// Creates the visualizer of a document.
        /// </summary>
        public VisualizationProcessor(TDocument Document)
        {
            m_document = Document;
        }

        #region Screenshots

        /// <summary>
        /// The whole page with all its objects, as PNG bytes; ScaleBy is a zoom in percent.
        /// </summary>
        public byte[] GetScreenshotAsBitmap(int pageIndex, int ScaleBy)
        {
            return GetScreenshotAsBitmap(pageIndex, ScaleBy, ScreenshotOptions.None, ObjectsCanvasPaint.ForScreenshots);
        }

        /// <summary>
        /// The whole page as PNG bytes; ScaleBy is a zoom in percent.
        /// </summary>
        public byte[] GetScreenshotAsBitmap(int pageIndex, int ScaleBy, ScreenshotOptions so, ObjectsCanvasPaint ocp)
        {
            return GetScreenshotAsBitmap(pageIndex, ScaleBy, so, ocp, null);
        }

        /// <summary>
        /// The part Location of the page (the whole page when null) as PNG bytes; ScaleBy is a
        /// zoom in percent. Returns null when the page does not exist.
        /// </summary>
        public byte[] GetScreenshotAsBitmap(int pageIndex, int ScaleBy, ScreenshotOptions so, ObjectsCanvasPaint ocp, TLocation Location)
        {
            if (m_document == null || ScaleBy <= 0)
                return null;
            TPage page = m_document.GetPage(pageIndex);
            if (page == null)
                return null;

            // The region is taken on pageIndex and trimmed to the page.
            TLocation region = ReferenceEquals(Location, null)
                ? new TLocation(0, 0, page.Height, page.Width, pageIndex, pageIndex)
                : new TLocation(Location.Top, Location.Left, Math.Min(Location.Bottom, page.Height), Math.Min(Location.Right, page.Width), pageIndex, pageIndex);
            float sf = ScaleBy / 100f;
            int width = Math.Max(1, (int)Math.Ceiling(region.Width * sf));
            int height = Math.Max(1, (int)Math.Ceiling(region.Height * sf));

            System.Threading.Mutex mutex = m_document.ScreenshotMutex;
            if (mutex != null)
                mutex.WaitOne();
            try
            {
                using (Bitmap bitmap = new Bitmap(width, height))
                {
                    using (CanvasPaintEventArgs e = new CanvasPaintEventArgs())
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        e.ObjCanvasPaint = ocp;
                        e.ContainerSizeC = new Size(width, height);
                        e.ClipRectangle = new Rectangle(0, 0, width, height);
                        e.ScaleBy = ScaleBy;
                        e.Graphics = g;
                        e.ScrShotOptions = so;
                        e.Type = PainterType.Screenshot;
                        e.PaintHF = false;
                        e.Region = region;
                        g.SetClip(e.ClipRectangle);
                        PaintFullCanvas(e);
                    }
                    using (MemoryStream ms = new MemoryStream())
                    {
                        bitmap.Save(ms, ImageFormat.Png);
                        return ms.ToArray();
                    }
                }
            }
            finally
            {
                if (mutex != null)
                    mutex.ReleaseMutex();
            }
        }

        #endregion

        #region Measuring and mouse

        /// <summary>
        /// The box the text takes when drawn at the origin with the font, in pixels.
        /// </summary>
        public SDMS.Silverlight.Drawing.RectangleF MeasureStringInPixels(Graphics g, string text, Font f)
        {
            if (g == null || f == null || string.IsNullOrEmpty(text))
                return new SDMS.Silverlight.Drawing.RectangleF(0, 0, 0, 0);

            GraphicsUnit unit = g.PageUnit;
            float pageScale = g.PageScale;
            try
            {
                g.PageUnit = GraphicsUnit.Pixel;
                g.PageScale = 1f;
                using (StringFormat format = new StringFormat(StringFormat.GenericTypographic))
                {
                    format.FormatFlags |= StringFormatFlags.NoWrap | StringFormatFlags.MeasureTrailingSpaces;
                    format.SetMeasurableCharacterRanges(new CharacterRange[] { new CharacterRange(0, text.Length) });
                    SizeF size = g.MeasureString(text, f, PointF.Empty, format);
                    Region[] regions = g.MeasureCharacterRanges(text, f, new System.Drawing.RectangleF(PointF.Empty, size), format);
                    try
                    {
                        System.Drawing.RectangleF r = regions.Length > 0 ? regions[0].GetBounds(g) : new System.Drawing.RectangleF(PointF.Empty, size);
                        return new SDMS.Silverlight.Drawing.RectangleF(r.X, r.Y, r.Width, r.Height);
                    }
                    finally
                    {
                        foreach (Region r in regions)
                            r.Dispose();
                    }
                }
            }
            finally
            {
                g.PageUnit = unit;
                g.PageScale = pageScale;
            }
        }

        /// <summary>
        /// Raises MouseOverElement with the document elements touching location.
        /// </summary>
        public void MouseOverRequested(TLocation location, MouseEventArgs me)
        {
            MouseHandelerList handler = MouseOverElement;
            if (handler == null || m_document == null || ReferenceEquals(location, null))
                return;
            handler(m_document.GetElementsInLocation(location, false), me);
        }

        #endregion

        #region Painting

        /// <summary>
        /// Paints e.Region onto e.Graphics at e.ScaleBy percent: for every page of the region its
        /// background and vector graphics, then the elements e.ObjCanvasPaint selects (images,
        /// frames of tables, keywords, anchors, text boxes, graphs and meta tags, the words of the
        /// paragraphs), and the header and footer bands when e.PaintHF.
        /// </summary>
        public void PaintFullCanvas(CanvasPaintEventArgs e)
        {
            if (e == null || e.Graphics == null || ReferenceEquals(e.Region, null) || m_document == null || e.ScaleBy <= 0)
                return;

            Graphics g = e.Graphics;
            TLocation region = e.Region;
            float sf = e.ScaleBy / 100f;

            System.Drawing.RectangleF visibleC = e.ClipRectangle.IsEmpty ? g.VisibleClipBounds : (System.Drawing.RectangleF)e.ClipRectangle;
            if (!e.ContainerSizeC.IsEmpty)
                visibleC.Intersect(new System.Drawing.RectangleF(0, 0, e.ContainerSizeC.Width, e.ContainerSizeC.Height));
            if (visibleC.Width <= 0 || visibleC.Height <= 0)
                return;

            System.Drawing.Drawing2D.GraphicsState saved = g.Save();
            try
            {
                List<PaintedPage> pages = PaintPages(g, region, sf, visibleC);
                PaintElements(g, region, sf, e.ObjCanvasPaint, pages);
                if (e.PaintHF)
                    PaintHeadersAndFooters(g, region, sf, pages);
            }
            finally
            {
                g.Restore(saved);
            }
        }

        /// <summary>
        /// Fills the visible part of each page of the region white and runs the page's graphical
        /// operations on it; returns the pages painted.
        /// </summary>
        private List<PaintedPage> PaintPages(Graphics g, TLocation region, float sf, System.Drawing.RectangleF visibleC)
        {
            List<PaintedPage> pages = new List<PaintedPage>();
            int lastPage = Math.Min(region.EndPage, m_document.PagesCount - 1);
            float pageTopC = -region.Top * sf;

            for (int i = Math.Max(region.StartPage, 0); i <= lastPage && pageTopC < visibleC.Bottom; i++)
            {
                TPage page = m_document.GetPage(i);
                if (page == null)
                    break;

                float top = i == region.StartPage ? region.Top : 0;
                float bottom = i == region.EndPage ? Math.Min(region.Bottom, page.Height) : page.Height;
                float right = Math.Min(region.Right, page.Width);
                System.Drawing.RectangleF areaC = System.Drawing.RectangleF.FromLTRB(0, pageTopC + top * sf, (right - region.Left) * sf, pageTopC + bottom * sf);
                areaC.Intersect(visibleC);

                if (areaC.Width > 0 && areaC.Height > 0)
                {
                    PaintedPage pp = new PaintedPage();
                    pp.Page = page;
                    pp.TopC = pageTopC;
                    pp.AreaC = areaC;
                    pp.AreaI = new TLocation((areaC.Top - pageTopC) / sf, areaC.Left / sf + region.Left,
                        (areaC.Bottom - pageTopC) / sf, areaC.Right / sf + region.Left, i, i);
                    pages.Add(pp);

                    g.FillRectangle(Brushes.White, areaC);
                    PaintGraphics(g, pp, region, sf);
                }
                pageTopC += page.Height * sf + TDocument.VERTICAL_PAGE_SEPARATOR_HEIGHT;
            }
            return pages;
        }

        /// <summary>
        /// Replays the page's TGraphics at the zoom, shifted to the page's place on the container.
        /// The clip to the painted part of the page holds only until the first fill or stroke:
        /// TGraphics replaces the clip with its own clipping region for each, so a shape may reach
        /// past the painted part.
        /// </summary>
        private void PaintGraphics(Graphics g, PaintedPage pp, TLocation region, float sf)
        {
            TGraphics gfx = pp.Page.Graphics;
            if (gfx == null)
                return;

            System.Drawing.Drawing2D.GraphicsState saved = g.Save();
            lock (gfx)
            {
                float oldScale = gfx.GetScale();
                System.Drawing.RectangleF oldBounds = gfx.GetBounds();
                try
                {
                    g.SetClip(pp.AreaC, CombineMode.Intersect);
                    // Operations draw at (x + OffsetX) * scale, so the offsets are in page units.
                    gfx.SetScale(sf);
                    gfx.SetBounds(pp.AreaI);
                    gfx.ExecuteAll(g, -region.Left, pp.TopC / sf, true);
                }
                finally
                {
                    // ExecuteAll keeps the Graphics and would dispose it on its next run; the
                    // caller owns it, so the reference is dropped here.
                    gfx.SignalEndPhasedExecution();
                    gfx.SetScale(oldScale);
                    gfx.SetBounds(oldBounds);
                    g.Restore(saved);
                }
            }
        }

        /// <summary>
        /// Paints the selected elements of the painted pages in the document's painting order.
        /// </summary>
        private void PaintElements(Graphics g, TLocation region, float sf, ObjectsCanvasPaint ocp, List<PaintedPage> pages)
        {
            List<IDocumentElement> elements = new List<IDocumentElement>();
            HashSet<IDocumentElement> seen = new HashSet<IDocumentElement>();
            foreach (PaintedPage pp in pages)
                foreach (IDocumentElement elem in m_document.GetElementsInLocationForPaint(pp.AreaI, false))
                    if (elem != null && !ReferenceEquals(elem.Location, null) && IsSelected(elem, ocp) && seen.Add(elem))
                        elements.Add(elem);
            m_document.SortElements(elements);

            Dictionary<string, Font> fonts = new Dictionary<string, Font>();
            try
            {
                foreach (IDocumentElement elem in elements)
                {
                    if (elem is TParagraph)
                    {
                        if ((elem as TParagraph).Words != null)
                            foreach (TWord word in (elem as TParagraph).Words)
                                PaintWord(g, word, region, sf, pages, fonts);
                    }
                    else if (elem is TImage)
                        PaintImage(g, elem as TImage, region, sf, pages);
                    else
                    {
                        Color colour = FrameColour(elem);
                        if (colour != Color.Empty)
                            using (Pen pen = new Pen(colour, 1f))
                                PaintFrame(g, pen, elem.Location, region, sf, pages);
                    }
                }
            }
            finally
            {
                foreach (Font f in fonts.Values)
                    f.Dispose();
            }
        }

        /// <summary>
        /// The same selection TreeFunctions.GetClickedElement makes: paragraphs always, meta tags
        /// unless NoMetawords, only keywords among meta tags with OnlyKeywords, nothing but meta
        /// tags with OnlyMetawords and nothing but anchors with OnlyRegions.
        /// </summary>
        private static bool IsSelected(IDocumentElement elem, ObjectsCanvasPaint ocp)
        {
            if (elem is TWord)
                return false;
            if (elem is TParagraph)
                return true;
            switch (ocp)
            {
                case ObjectsCanvasPaint.NoMetawords:
                    return !(elem is TMetaTag);
                case ObjectsCanvasPaint.OnlyKeywords:
                    return !(elem is TMetaTag) || elem is TKeyword;
                case ObjectsCanvasPaint.OnlyMetawords:
                    return elem is TMetaTag;
                case ObjectsCanvasPaint.OnlyRegions:
                    return elem is TAnchor;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Frame colour of an element kind; Color.Empty for kinds painted without a frame.
        /// </summary>
        private static Color FrameColour(IDocumentElement elem)
        {
            if (elem is TTable) return Color.Blue;
            if (elem is TKeyword) return Color.Green;
            if (elem is TAnchor) return Color.Red;
            if (elem is TTextBox) return Color.DarkOrange;
            if (elem is TGraph) return Color.Gray;
            if (elem is TMetaTag) return Color.Purple;
            return Color.Empty;
        }

        /// <summary>
        /// The part of location lying on a painted page, in container pixels; null when the
        /// location does not reach that page.
        /// </summary>
        private static System.Drawing.RectangleF? ToContainer(TLocation location, PaintedPage pp, TLocation region, float sf)
        {
            int index = pp.Page.Index;
            if (index < location.StartPage || index > location.EndPage)
                return null;
            // A location running across pages covers the rest of its first page, the whole middle
            // pages and the top of its last page.
            float top = index == location.StartPage ? location.Top : 0;
            float bottom = index == location.EndPage ? location.Bottom : pp.Page.Height;
            return System.Drawing.RectangleF.FromLTRB((location.Left - region.Left) * sf, pp.TopC + top * sf,
                (location.Right - region.Left) * sf, pp.TopC + bottom * sf);
        }

        private static void PaintFrame(Graphics g, Pen pen, TLocation location, TLocation region, float sf, List<PaintedPage> pages)
        {
            foreach (PaintedPage pp in pages)
            {
                System.Drawing.RectangleF? r = ToContainer(location, pp, region, sf);
                if (!r.HasValue)
                    continue;
                g.SetClip(pp.AreaC);
                g.DrawRectangle(pen, r.Value.X, r.Value.Y, Math.Max(r.Value.Width, 0), Math.Max(r.Value.Height, 0));
            }
        }

        /// <summary>
        /// Draws the picture of the image stretched over its location.
        /// </summary>
        private static void PaintImage(Graphics g, TImage image, TLocation region, float sf, List<PaintedPage> pages)
        {
            if (image.Picture == null)
                return;
            byte[] bytes = image.Picture.ToArray();
            if (bytes.Length == 0)
                return;
            try
            {
                using (MemoryStream ms = new MemoryStream(bytes))
                using (Image picture = Image.FromStream(ms))
                {
                    foreach (PaintedPage pp in pages)
                    {
                        System.Drawing.RectangleF? r = ToContainer(image.Location, pp, region, sf);
                        if (!r.HasValue || r.Value.Width <= 0 || r.Value.Height <= 0)
                            continue;
                        g.SetClip(pp.AreaC);
                        g.DrawImage(picture, r.Value);
                    }
                }
            }
            catch (ArgumentException)
            {
                // The bytes are no picture GDI+ can read; nothing is drawn.
            }
        }

        /// <summary>
        /// Draws a word's text at its location with its font and colour; words without a font
        /// get DEFAULT_FONT_NAME sized from the word's height.
        /// </summary>
        private static void PaintWord(Graphics g, TWord word, TLocation region, float sf, List<PaintedPage> pages, Dictionary<string, Font> fonts)
        {
            if (word == null || ReferenceEquals(word.Location, null) || string.IsNullOrEmpty(word.Text))
                return;
            foreach (PaintedPage pp in pages)
            {
                if (pp.Page.Index != word.Location.StartPage)
                    continue;
                System.Drawing.RectangleF? r = ToContainer(word.Location, pp, region, sf);
                if (!r.HasValue || !r.Value.IntersectsWith(pp.AreaC))
                    continue;

                string name = string.IsNullOrEmpty(word.FontName) ? DEFAULT_FONT_NAME : word.FontName;
                float size = word.FontSize > 0 ? word.FontSize : word.Location.Height * DEFAULT_FONT_HEIGHT_RATIO;
                float emSize = Math.Max(1f, size * sf);
                string key = name + "|" + emSize.ToString("R") + "|" + (int)word.FontStyle;
                Font font;
                if (!fonts.TryGetValue(key, out font))
                {
                    font = new Font(name, emSize, word.FontStyle, GraphicsUnit.Pixel);
                    fonts.Add(key, font);
                }
                Color colour = word.FontColour.A == 0 ? Color.Black : word.FontColour;
                g.SetClip(pp.AreaC);
                using (SolidBrush brush = new SolidBrush(colour))
                    g.DrawString(word.Text, font, brush, r.Value.Location, StringFormat.GenericTypographic);
            }
        }

        /// <summary>
        /// Outlines the header band (the top Header.Height of a page) and the footer band (the
        /// bottom Footer.Height) of the painted pages.
        /// </summary>
        private static void PaintHeadersAndFooters(Graphics g, TLocation region, float sf, List<PaintedPage> pages)
        {
            using (Pen pen = new Pen(Color.DarkGray, 1f))
            {
                pen.DashStyle = DashStyle.Dash;
                foreach (PaintedPage pp in pages)
                {
                    TPage page = pp.Page;
                    g.SetClip(pp.AreaC);
                    float left = -region.Left * sf;
                    float width = page.Width * sf;
                    if (page.Header != null && page.Header.Height > 0)
                        g.DrawRectangle(pen, left, pp.TopC, width, page.Header.Height * sf);
                    if (page.Footer != null && page.Footer.Height > 0)
                        g.DrawRectangle(pen, left, pp.TopC + (page.Height - page.Footer.Height) * sf, width, page.Footer.Height * sf);
                }
            }
        }

        #endregion
    }
}
