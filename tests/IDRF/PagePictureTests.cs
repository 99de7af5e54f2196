using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BRIMEVEL.General;
using BRIMEVEL.IDRF;
using Xunit;

namespace BRIMEVEL.Tests.IDRF
{
    /// <summary>
    /// Page pictures made by TDocument.Visualizator, the screen-to-page coordinates and the
    /// handles of an element wrapper.
    /// </summary>
    public class PagePictureTests
    {
        /// <summary>
        /// A 400 x 300 page with a red rectangle drawn over x 100-160, y 50-90 and the word
        /// "WWWW" over x 50-82, y 150-162.
        /// </summary>
        static TIDRF PageWithRectangleAndWord()
        {
            TIDRF idrf = new TIDRF();
            TPage page = idrf.Document.AddPage(300, 400, 0, 0);
            TGraphics g = page.Graphics;
            page.AddGraphicalOperation(new TGraphics.ChangeNonStrokingColor(g, Color.Red));
            page.AddGraphicalOperation(new TGraphics.BeginNewSubPath(g, 100, 50));
            page.AddGraphicalOperation(new TGraphics.AppendRectangleAlt(g, 100, 50, 60, 40));
            page.AddGraphicalOperation(new TGraphics.FillPathNonZero(g));
            TestDocuments.Paragraph(idrf.Document, 0, 150, 50, "WWWW");
            return idrf;
        }

        static Bitmap Picture(byte[] png)
        {
            Assert.NotNull(png);
            return new Bitmap(new MemoryStream(png));
        }

        static bool Near(Color c, Color expected)
        {
            return Math.Abs(c.R - expected.R) < 60 && Math.Abs(c.G - expected.G) < 60 && Math.Abs(c.B - expected.B) < 60;
        }

        static void AssertNear(TLocation expected, TLocation actual)
        {
            Assert.NotNull(actual);
            Assert.True(Math.Abs(expected.Top - actual.Top) < 0.01 && Math.Abs(expected.Left - actual.Left) < 0.01
                && Math.Abs(expected.Bottom - actual.Bottom) < 0.01 && Math.Abs(expected.Right - actual.Right) < 0.01
                && expected.StartPage == actual.StartPage && expected.EndPage == actual.EndPage,
                "expected " + expected + " pages " + expected.StartPage + "-" + expected.EndPage + ", got " + actual + " pages " + actual.StartPage + "-" + actual.EndPage);
        }

        static int DarkPixels(Bitmap bitmap, Rectangle area)
        {
            int count = 0;
            for (int y = area.Top; y < area.Bottom; y++)
                for (int x = area.Left; x < area.Right; x++)
                {
                    Color c = bitmap.GetPixel(x, y);
                    if (c.R < 128 && c.G < 128 && c.B < 128)
                        count++;
                }
            return count;
        }

        [Fact]
        public void ScreenshotShowsTheGraphicsAndTheWordsWhereTheirLocationsSayAtTheScaleAsked()
        {
            TDocument doc = PageWithRectangleAndWord().Document;

            foreach (int scale in new[] { 100, 200 })
            {
                float sf = scale / 100f;
                using (Bitmap picture = Picture(doc.Visualizator.GetScreenshotAsBitmap(0, scale)))
                {
                    Assert.Equal(new Size((int)(400 * sf), (int)(300 * sf)), picture.Size);
                    Assert.True(Near(picture.GetPixel((int)(102 * sf), (int)(52 * sf)), Color.Red));
                    Assert.True(Near(picture.GetPixel((int)(158 * sf), (int)(88 * sf)), Color.Red));
                    Assert.True(Near(picture.GetPixel((int)(163 * sf), (int)(70 * sf)), Color.White));
                    Assert.True(Near(picture.GetPixel((int)(130 * sf), (int)(93 * sf)), Color.White));
                    Assert.True(Near(picture.GetPixel((int)(97 * sf), (int)(70 * sf)), Color.White));
                    Assert.True(DarkPixels(picture, Rectangle.FromLTRB((int)(50 * sf), (int)(150 * sf), (int)(82 * sf), (int)(162 * sf))) > 20 * sf * sf);
                    // The text starts at the word's corner and keeps to its line.
                    Assert.Equal(0, DarkPixels(picture, Rectangle.FromLTRB(0, (int)(100 * sf), (int)(49 * sf), (int)(300 * sf))));
                    Assert.Equal(0, DarkPixels(picture, Rectangle.FromLTRB(0, (int)(100 * sf), (int)(400 * sf), (int)(149 * sf))));
                    Assert.Equal(0, DarkPixels(picture, Rectangle.FromLTRB(0, (int)(164 * sf), (int)(400 * sf), (int)(300 * sf))));
                    Assert.Equal(0, DarkPixels(picture, Rectangle.FromLTRB((int)(110 * sf), (int)(100 * sf), (int)(400 * sf), (int)(300 * sf))));
                }
            }
        }
    
        [Fact]
        public void ScreenshotOfALocationShowsOnlyThatPartOfThePage()
        {
            TDocument doc = PageWithRectangleAndWord().Document;

            using (Bitmap picture = Picture(doc.Visualizator.GetScreenshotAsBitmap(0, 200, ScreenshotOptions.None,
                ObjectsCanvasPaint.ForScreenshots, TestDocuments.Loc(40, 90, 100, 200, 0))))
            {
                Assert.Equal(new Size(220, 120), picture.Size);
                Assert.True(Near(picture.GetPixel(2 * (102 - 90), 2 * (52 - 40)), Color.Red));
                Assert.True(Near(picture.GetPixel(2 * (158 - 90), 2 * (88 - 40)), Color.Red));
                Assert.True(Near(picture.GetPixel(2 * (97 - 90), 2 * (70 - 40)), Color.White));
                Assert.True(Near(picture.GetPixel(2 * (163 - 90), 2 * (70 - 40)), Color.White));
                Assert.True(Near(picture.GetPixel(2 * (130 - 90), 2 * (93 - 40)), Color.White));
            }
            Assert.Null(doc.Visualizator.GetScreenshotAsBitmap(1, 100));
        }

        [Fact]
        public void ObjectsCanvasPaintSelectsTheFramedElements()
        {
            TIDRF idrf = new TIDRF();
            TDocument doc = idrf.Document;
            doc.AddPage(300, 400, 0, 0);
            TParagraph note = TestDocuments.Paragraph(doc, 0, 20, 20, "Note");
            doc.AddMetaTag(new TMetaTag(TestDocuments.Loc(10, 10, 40, 120, 0), new List<IDocumentElement> { note }, doc));
            doc.AddTable(TestDocuments.Loc(100, 50, 200, 350, 0),
                new List<TLocation> { TestDocuments.Loc(100, 50, 200, 350, 0) }, new List<TLocation> { TestDocuments.Loc(100, 50, 200, 350, 0) });
            doc.AddAnchor(new List<IAnchorableType> { note });
            Point table = new Point(50, 150), meta = new Point(10, 35), anchor = new Point(20, 26);

            var expected = new[] {
                new { Paint = ObjectsCanvasPaint.ForScreenshots, Table = Color.Blue, Meta = Color.Purple, Anchor = Color.Red },
                new { Paint = ObjectsCanvasPaint.NoMetawords, Table = Color.Blue, Meta = Color.White, Anchor = Color.Red },
                new { Paint = ObjectsCanvasPaint.OnlyMetawords, Table = Color.White, Meta = Color.Purple, Anchor = Color.White },
                new { Paint = ObjectsCanvasPaint.OnlyRegions, Table = Color.White, Meta = Color.White, Anchor = Color.Red } };
            foreach (var e in expected)
                using (Bitmap picture = Picture(doc.Visualizator.GetScreenshotAsBitmap(0, 100, ScreenshotOptions.None, e.Paint)))
                {
                    Assert.True(Near(picture.GetPixel(table.X, table.Y), e.Table), e.Paint + " table");
                    Assert.True(Near(picture.GetPixel(meta.X, meta.Y), e.Meta), e.Paint + " meta tag");
                    Assert.True(Near(picture.GetPixel(anchor.X, anchor.Y), e.Anchor), e.Paint + " anchor");
                    Assert.True(DarkPixels(picture, Rectangle.FromLTRB(22, 21, 60, 32)) > 20, e.Paint + " text");
                }
        }

        [Fact]
        public void MeasureStringInPixelsGrowsWithTheTextAndTheFont()
        {
            VisualizationProcessor visualizator = new TIDRF().Document.Visualizator;
            using (Bitmap bitmap = new Bitmap(10, 10))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Font small = new Font("Arial", 20, GraphicsUnit.Pixel))
            using (Font large = new Font("Arial", 40, GraphicsUnit.Pixel))
            {
                g.PageUnit = GraphicsUnit.Millimeter;
                SDMS.Silverlight.Drawing.RectangleF one = visualizator.MeasureStringInPixels(g, "W", small);
                SDMS.Silverlight.Drawing.RectangleF four = visualizator.MeasureStringInPixels(g, "WWWW", small);
                SDMS.Silverlight.Drawing.RectangleF big = visualizator.MeasureStringInPixels(g, "W", large);

                Assert.InRange(one.Width, 10f, 30f);
                Assert.InRange(one.Height, 15f, 30f);
                Assert.InRange(four.Width / one.Width, 3.6f, 4.4f);
                Assert.InRange(big.Width / one.Width, 1.8f, 2.2f);
                Assert.Equal(GraphicsUnit.Millimeter, g.PageUnit);
                Assert.Equal(0f, visualizator.MeasureStringInPixels(g, "", small).Width);
            }
        }

        [Fact]
        public void MouseOverRequestedRaisesMouseOverElementWithTheElementsUnderTheLocation()
        {
            TDocument doc = PageWithRectangleAndWord().Document;
            List<IDocumentElement> found = null;
            MouseEventArgs seen = null;
            doc.Visualizator.MouseOverElement += (elements, e) => { found = elements; seen = e; };
            MouseEventArgs mouse = new MouseEventArgs(MouseButtons.None, 0, 60, 155, 0);

            doc.Visualizator.MouseOverRequested(TestDocuments.Loc(155, 60, 156, 61, 0), mouse);
            Assert.Same(mouse, seen);
            Assert.Contains(found, element => element is TParagraph && (element as TParagraph).ToStringWithSpaces() == "WWWW");

            doc.Visualizator.MouseOverRequested(TestDocuments.Loc(250, 300, 251, 301, 0), mouse);
            Assert.Empty(found);
        }

        [Fact]
        public void GraphPictureIsAPngScreenshotOfItsRegionAtTwiceItsScale()
        {
            TDocument doc = PageWithRectangleAndWord().Document;
            TGraph graph = doc.AddGraph(TestDocuments.Loc(40, 90, 100, 200, 0));

            byte[] png = graph.GraphImage.ToArray();

            // A PNG ends with its IEND chunk: nothing may follow it.
            Assert.Equal(new byte[] { 0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82 }, png.Skip(png.Length - 8));
            using (Bitmap picture = Picture(png))
            {
                Assert.Equal(new Size(220, 120), picture.Size);
                Assert.True(Near(picture.GetPixel(2 * (102 - 90), 2 * (52 - 40)), Color.Red));
                Assert.True(Near(picture.GetPixel(2 * (163 - 90), 2 * (70 - 40)), Color.White));
            }
        }

        [Fact]
        public void CoordinateTranslatorFindsThePagePointThatTheCanvasPaintedAtAControlPoint()
        {
            TIDRF idrf = new TIDRF();
            TDocument doc = idrf.Document;
            doc.AddPage(300, 400, 0, 0);
            TPage second = doc.AddPage(300, 400, 0, 0);
            TGraphics g = second.Graphics;
            second.AddGraphicalOperation(new TGraphics.ChangeNonStrokingColor(g, Color.Red));
            second.AddGraphicalOperation(new TGraphics.BeginNewSubPath(g, 20, 10));
            second.AddGraphicalOperation(new TGraphics.AppendRectangleAlt(g, 20, 10, 40, 20));
            second.AddGraphicalOperation(new TGraphics.FillPathNonZero(g));
            TLocation region = new TLocation(100, 0, 300, 400, 0, 1);
            Size control = new Size(800, 1000);

            // The canvas shows the rest of the first page, a separator, then the second page.
            using (Bitmap canvas = new Bitmap(control.Width, control.Height))
            using (Graphics screen = Graphics.FromImage(canvas))
            using (VisualizationProcessor.CanvasPaintEventArgs e = new VisualizationProcessor.CanvasPaintEventArgs())
            {
                e.Graphics = screen;
                e.Region = region;
                e.ScaleBy = 200;
                e.ContainerSizeC = control;
                e.ObjCanvasPaint = ObjectsCanvasPaint.ForScreenshots;
                doc.Visualizator.PaintFullCanvas(e);
                int redTop = 0;
                while (redTop < control.Height && !Near(canvas.GetPixel(60, redTop), Color.Red))
                    redTop++;
                Assert.Equal(2 * 200 + TDocument.VERTICAL_PAGE_SEPARATOR_HEIGHT + 2 * 10, redTop);
                AssertNear(new TLocation(10, 30, 10, 30, 1, 1),
                    CoordinateTranslator.PointToLocation(new Point(60, redTop), region, 200, control, doc, false));
            }

            AssertNear(new TLocation(150, 30, 150, 30, 0, 0),
                CoordinateTranslator.PointToLocation(new Point(60, 100), region, 200, control, doc, false));
            // A rectangle starting above the control is taken from its top edge and may run across pages.
            AssertNear(new TLocation(100, 30, 30, 100, 0, 1),
                CoordinateTranslator.RectangleToLocation(new Rectangle(60, -20, 140, 482), region, 200, control, doc, false));
            // Past the last page and past the page's right edge: nothing, or the page's edge when trimmed.
            Assert.Null(CoordinateTranslator.PointToLocation(new Point(60, 1100), region, 200, new Size(1000, 2000), doc, false));
            AssertNear(new TLocation(300, 30, 300, 30, 1, 1),
                CoordinateTranslator.PointToLocation(new Point(60, 1999), region, 200, new Size(1000, 2000), doc, true));
            Assert.Null(CoordinateTranslator.PointToLocation(new Point(900, 100), region, 200, new Size(1000, 2000), doc, false));
            AssertNear(new TLocation(150, 400, 150, 400, 0, 0),
                CoordinateTranslator.PointToLocation(new Point(900, 100), region, 200, new Size(1000, 2000), doc, true));
        }

        [Fact]
        public void ElementWrapperPlacesItsHandlesOnTheElementsCornersAndEdgesAtTheZoom()
        {
            TDocument doc = PageWithRectangleAndWord().Document;
            doc.AddPage(300, 400, 0, 0);
            TTextBox box = doc.AddTextBox(TestDocuments.Loc(100, 50, 200, 250, 0));
            IDRFElementWrapper wrapper = new IDRFElementWrapper(box, false);
            PointF origin = PointF.Empty;

            Assert.Equal(new TLocation(197, 97, 203, 103, 0, 0, true), wrapper.ElementControlsLocationToPaint(ElementControls.TopLeft, 2, origin, false));
            Assert.Equal(new TLocation(397, 497, 403, 503, 0, 0, true), wrapper.ElementControlsLocationToPaint(ElementControls.BottomRight, 2, origin, false));
            Assert.Equal(new TLocation(397, 297, 403, 303, 0, 0, true), wrapper.ElementControlsLocationToPaint(ElementControls.Bottom, 2, origin, false));
            Assert.Equal(new TLocation(297, 497, 303, 503, 0, 0, true), wrapper.ElementControlsLocationToPaint(ElementControls.Right, 2, origin, false));
            Assert.Equal(new TLocation(-3, -3, 3, 3, 0, 0, true), wrapper.ElementControlsLocationToPaint(ElementControls.TopLeft, 2, new PointF(-50, -100), false));
            Assert.Equal(new Rectangle(97, 197, 406, 206), wrapper.Rectangle2Invalidate(TestDocuments.Loc(0, 0, 300, 400, 0), 200, new Size(800, 600), doc));

            // Paragraphs and elements not yet created get no handles unless asked for.
            IDRFElementWrapper paragraph = new IDRFElementWrapper(doc.GetParagraph(0), false);
            Assert.Null(paragraph.ElementControlsLocationToPaint(ElementControls.TopLeft, 2, origin, false));
            IDRFElementWrapper drawn = new IDRFElementWrapper(typeof(TTextBox), TestDocuments.Loc(100, 50, 200, 250, 0), false);
            Assert.Null(drawn.ElementControlsLocationToPaint(ElementControls.TopLeft, 2, origin, false));
            Assert.Equal(new TLocation(197, 97, 203, 103, 0, 0, true), drawn.ElementControlsLocationToPaint(ElementControls.TopLeft, 2, origin, true));

            // On the second page the handles sit below the first page and its separator.
            IDRFElementWrapper below = new IDRFElementWrapper(doc.AddTextBox(TestDocuments.Loc(100, 50, 200, 250, 1)), false);
            Assert.Equal(new Rectangle(47, 300 + TDocument.VERTICAL_PAGE_SEPARATOR_HEIGHT + 97, 206, 106),
                below.Rectangle2Invalidate(new TLocation(0, 0, 300, 400, 0, 1), 100, new Size(400, 700), doc));
        }
    }
}
