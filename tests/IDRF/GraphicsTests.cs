using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using BRIMEVEL.IDRF;
using Xunit;

namespace BRIMEVEL.Tests.IDRF
{
    /// <summary>
    /// Vector graphics of a page: recorded with TPage.AddGraphicalOperation, saved and loaded with
    /// the document, and replayed onto a GDI+ Graphics.
    /// </summary>
    public class GraphicsTests
    {
        static TPage NewPage(out TIDRF idrf)
        {
            idrf = new TIDRF();
            return idrf.Document.AddPage(200, 200, 0, 0);
        }

        static void Add(TPage page, params TGraphics.IGraphicalOperation[] operations)
        {
            foreach (TGraphics.IGraphicalOperation op in operations)
                page.AddGraphicalOperation(op);
        }

        static void FilledRectangle(TPage page, Color colour, float x, float y, float w, float h)
        {
            TGraphics g = page.Graphics;
            Add(page, new TGraphics.ChangeNonStrokingColor(g, colour), new TGraphics.BeginNewSubPath(g, x, y),
                new TGraphics.AppendRectangleAlt(g, x, y, w, h), new TGraphics.FillPathNonZero(g));
        }

        static void Line(TPage page, float x1, float y1, float x2, float y2)
        {
            TGraphics g = page.Graphics;
            Add(page, new TGraphics.BeginNewSubPath(g, x1, y1), new TGraphics.AppendStraightLineSegment(g, x2, y2),
                new TGraphics.StrokePath(g));
        }

        /// <summary>
        /// Saves and loads the document, then replays the loaded page's graphics on a white
        /// 200 x 200 bitmap, bounded to the page, as a caller does.
        /// </summary>
        static Bitmap PaintLoaded(TIDRF idrf)
        {
            TPage page = TestDocuments.SaveAndLoad(idrf).Document.GetPage(0);
            Bitmap bitmap = new Bitmap(200, 200);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                page.Graphics.SetBounds(new TLocation(0, 0, page.Height, page.Width, 0, 0));
                page.Graphics.ExecuteAll(g);
            }
            return bitmap;
        }

        static bool Near(Color c, Color expected)
        {
            return Math.Abs(c.R - expected.R) < 60 && Math.Abs(c.G - expected.G) < 60 && Math.Abs(c.B - expected.B) < 60;
        }

        static string Row(Bitmap bitmap, int y, int from, int to)
        {
            string s = "";
            for (int x = from; x < to; x++)
                s += bitmap.GetPixel(x, y).R < 128 ? "#" : ".";
            return s;
        }

        [Fact]
        public void FilledRectangleSurvivesSaveAndLoadAndPaintsWhereItStands()
        {
            TIDRF idrf;
            TPage page = NewPage(out idrf);
            FilledRectangle(page, Color.Red, 20, 30, 40, 50);

            using (Bitmap bitmap = PaintLoaded(idrf))
            {
                foreach (Point inside in new[] { new Point(21, 31), new Point(40, 55), new Point(58, 78) })
                    Assert.True(Near(bitmap.GetPixel(inside.X, inside.Y), Color.Red), inside.ToString());
                foreach (Point outside in new[] { new Point(18, 55), new Point(62, 55), new Point(40, 28), new Point(40, 82) })
                    Assert.True(Near(bitmap.GetPixel(outside.X, outside.Y), Color.White), outside.ToString());
            }
        }

        [Fact]
        public void EveryKindOfOperationLoadsBackAsSaved()
        {
            TIDRF idrf;
            TPage page = NewPage(out idrf);
            TGraphics g = page.Graphics;
            TInternalPen pen = new TInternalPen(Color.Blue, 2);
            pen.DashPattern = new float[] { 3, 1 };
            GraphicsPath path = new GraphicsPath(FillMode.Winding);
            path.AddRectangle(new RectangleF(1, 2, 3, 4));
            Add(page, new TGraphics.PushPen(g, pen), new TGraphics.ChangeLineWidth(g, 3), new TGraphics.ChangeMiterLimit(g, 4),
                new TGraphics.ChangePenDashPath(g, 1, new float[] { 5, 2 }), new TGraphics.ChangeStrokingColor(g, Color.Green),
                new TGraphics.ChangeNonStrokingColor(g, Color.Orange), new TGraphics.PushBrush(g, new TInternalBrush(new SolidBrush(Color.Pink), TInternalBrush.InternalBrushMode.Default)),
                new TGraphics.PushGraphicsStack(g), new TGraphics.BeginNewSubPath(g, 10, 11), new TGraphics.MoveCaret(g, 12, 13),
                new TGraphics.AppendStraightLineSegment(g, 14, 15), new TGraphics.AppendCubicBezierCurve(g, 16, 17, 18, 19, 20, 21),
                new TGraphics.AppendRectangle(g, 22, 23, 24, 25), new TGraphics.AppendRectangleAlt(g, 26, 27, 28, 29),
                new TGraphics.AppendEllipse(g, 30, 31, 32, 33), new TGraphics.ManuallyReplaceGraphicsPath(g, path),
                new TGraphics.CloseSubPath(g), new TGraphics.SetClippingPathNonZero(g), new TGraphics.EndNoStroke(g),
                new TGraphics.FillPathNonZero(g, 0.5f), new TGraphics.FillPathEvenOdd(g), new TGraphics.StrokePath(g, 0.25f),
                new TGraphics.CloseStrokePath(g), new TGraphics.DismissBrush(g), new TGraphics.PopGraphicsStack(g));

            TGraphics back = TestDocuments.SaveAndLoad(idrf).Document.GetPage(0).Graphics;

            Assert.Equal(g.GraphicalOperations.ConvertAll(op => op.GetType()), back.GraphicalOperations.ConvertAll(op => op.GetType()));
            for (int i = 0; i < g.GraphicalOperations.Count; i++)
                Assert.True(g.GraphicalOperations[i].ToArray().Length == back.GraphicalOperations[i].ToArray().Length
                    && Convert.ToBase64String(g.GraphicalOperations[i].ToArray()) == Convert.ToBase64String(back.GraphicalOperations[i].ToArray()),
                    g.GraphicalOperations[i].GetType().Name);
        }

        [Fact]
        public void DashedPenLeavesGapsUntilAPopRestoresTheStateOrANewPenIsPushed()
        {
            TIDRF idrf;
            TPage page = NewPage(out idrf);
            TGraphics g = page.Graphics;
            Add(page, new TGraphics.PushPen(g, new TInternalPen(Color.Black, 2)), new TGraphics.PushGraphicsStack(g),
                new TGraphics.ChangePenDashPath(g, 0, new float[] { 4, 4 }));
            Line(page, 10, 10, 190, 10);
            Add(page, new TGraphics.PopGraphicsStack(g));
            Line(page, 10, 30, 190, 30);
            Add(page, new TGraphics.ChangePenDashPath(g, 0, new float[] { 4, 4 }), new TGraphics.PushGraphicsStack(g));
            Line(page, 10, 50, 190, 50);
            Add(page, new TGraphics.PopGraphicsStack(g), new TGraphics.PushPen(g, new TInternalPen(Color.Black, 2)));
            Line(page, 10, 70, 190, 70);

            using (Bitmap bitmap = PaintLoaded(idrf))
            {
                Assert.Matches(@"^#+\.+#+\.+#+", Row(bitmap, 10, 12, 40));
                Assert.Equal(new string('#', 28), Row(bitmap, 30, 12, 40));
                Assert.Matches(@"^#+\.+#+\.+#+", Row(bitmap, 50, 12, 40));
                Assert.Equal(new string('#', 28), Row(bitmap, 70, 12, 40));
            }
        }

        [Fact]
        public void GradientBrushFillsFromItsFirstToItsSecondColourAndADismissedBrushFillsSolid()
        {
            TIDRF idrf;
            TPage page = NewPage(out idrf);
            TGraphics g = page.Graphics;
            using (LinearGradientBrush gradient = new LinearGradientBrush(new RectangleF(10, 10, 100, 20), Color.Red, Color.Blue, 0f))
            {
                // An explicit two-point blend: Mono's default one-point blend cannot be copied.
                gradient.Blend = new Blend { Factors = new float[] { 0, 1 }, Positions = new float[] { 0, 1 } };
                Add(page, new TGraphics.PushBrush(g, new TInternalBrush(gradient, TInternalBrush.InternalBrushMode.LinearSimple)));
            }
            FilledRectangle(page, Color.Green, 10, 10, 100, 20);
            Add(page, new TGraphics.DismissBrush(g));
            FilledRectangle(page, Color.Green, 10, 50, 100, 20);
            // A path gradient keeps its blend: factors of 0 give the surround colour throughout.
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddRectangle(new RectangleF(10, 90, 100, 20));
                using (PathGradientBrush radial = new PathGradientBrush(path))
                {
                    radial.CenterColor = Color.Red;
                    radial.SurroundColors = new[] { Color.Blue };
                    radial.Blend = new Blend { Factors = new float[] { 0, 0 }, Positions = new float[] { 0, 1 } };
                    Add(page, new TGraphics.PushBrush(g, new TInternalBrush(radial, TInternalBrush.InternalBrushMode.Default)));
                }
            }
            FilledRectangle(page, Color.Green, 10, 90, 100, 20);

            using (Bitmap bitmap = PaintLoaded(idrf))
            {
                Assert.True(Near(bitmap.GetPixel(12, 20), Color.Red), bitmap.GetPixel(12, 20).ToString());
                Assert.True(Near(bitmap.GetPixel(108, 20), Color.Blue), bitmap.GetPixel(108, 20).ToString());
                Color middle = bitmap.GetPixel(60, 20);
                Assert.True(middle.R > 60 && middle.B > 60, middle.ToString());
                Assert.True(Near(bitmap.GetPixel(60, 60), Color.Green), bitmap.GetPixel(60, 60).ToString());
                Assert.True(Near(bitmap.GetPixel(60, 100), Color.Blue), bitmap.GetPixel(60, 100).ToString());
            }
        }

        [Fact]
        public void NonZeroFillCoversTheInnerRectangleAndEvenOddLeavesItOpen()
        {
            TIDRF idrf;
            TPage page = NewPage(out idrf);
            TGraphics g = page.Graphics;
            Add(page, new TGraphics.ChangeNonStrokingColor(g, Color.Blue));
            Add(page, new TGraphics.BeginNewSubPath(g, 10, 10), new TGraphics.AppendRectangleAlt(g, 10, 10, 60, 60),
                new TGraphics.AppendRectangleAlt(g, 30, 30, 20, 20), new TGraphics.FillPathNonZero(g));
            Add(page, new TGraphics.BeginNewSubPath(g, 110, 10), new TGraphics.AppendRectangleAlt(g, 110, 10, 60, 60),
                new TGraphics.AppendRectangleAlt(g, 130, 30, 20, 20), new TGraphics.FillPathEvenOdd(g));

            using (Bitmap bitmap = PaintLoaded(idrf))
            {
                Assert.True(Near(bitmap.GetPixel(15, 15), Color.Blue));
                Assert.True(Near(bitmap.GetPixel(40, 40), Color.Blue));
                Assert.True(Near(bitmap.GetPixel(115, 15), Color.Blue));
                Assert.True(Near(bitmap.GetPixel(140, 40), Color.White));
            }
        }

        [Fact]
        public void SubPathsCurvesRectanglesAndEllipsesAreDrawnWhereTheyLie()
        {
            TIDRF idrf;
            TPage page = NewPage(out idrf);
            TGraphics g = page.Graphics;
            Add(page, new TGraphics.PushPen(g, new TInternalPen(Color.Black, 2)));
            // Two sub-paths of one path are not joined to each other.
            Add(page, new TGraphics.BeginNewSubPath(g, 10, 10), new TGraphics.AppendStraightLineSegment(g, 50, 10),
                new TGraphics.BeginNewSubPath(g, 10, 40), new TGraphics.AppendStraightLineSegment(g, 50, 40), new TGraphics.StrokePath(g));
            // The curve from (60,100) to (190,100) with controls at height 10 peaks at 100 - 0.75 * 90.
            Add(page, new TGraphics.BeginNewSubPath(g, 60, 100), new TGraphics.AppendCubicBezierCurve(g, 60, 10, 190, 10, 190, 100),
                new TGraphics.StrokePath(g));
            Add(page, new TGraphics.ChangeNonStrokingColor(g, Color.Red), new TGraphics.BeginNewSubPath(g, 10, 110),
                new TGraphics.AppendEllipse(g, 10, 110, 40, 40), new TGraphics.FillPathNonZero(g));
            // AppendRectangle takes its corner at the bottom: it covers y 150 to 190.
            Add(page, new TGraphics.ChangeNonStrokingColor(g, Color.Green), new TGraphics.BeginNewSubPath(g, 100, 190),
                new TGraphics.AppendRectangle(g, 100, 190, 40, 40), new TGraphics.FillPathNonZero(g));

            using (Bitmap bitmap = PaintLoaded(idrf))
            {
                Assert.True(Near(bitmap.GetPixel(30, 10), Color.Black));
                Assert.True(Near(bitmap.GetPixel(30, 40), Color.Black));
                Assert.True(Near(bitmap.GetPixel(50, 25), Color.White));
                Assert.True(Near(bitmap.GetPixel(125, 32), Color.Black));
                Assert.True(Near(bitmap.GetPixel(125, 60), Color.White));
                Assert.True(Near(bitmap.GetPixel(30, 130), Color.Red));
                Assert.True(Near(bitmap.GetPixel(12, 112), Color.White));
                Assert.True(Near(bitmap.GetPixel(120, 170), Color.Green));
                Assert.True(Near(bitmap.GetPixel(120, 140), Color.White));
            }
        }

        [Fact]
        public void PhasedExecutionDrawsEachShapeAsItsOperationsAreAdded()
        {
            TIDRF idrf;
            TPage page = NewPage(out idrf);
            using (Bitmap bitmap = new Bitmap(200, 200))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                page.Graphics.SignalStartPhasedExecution(g);
                TGraphics gfx = page.Graphics;
                TGraphics.IGraphicalOperation rectangle = new TGraphics.AppendRectangleAlt(gfx, 10, 10, 20, 20);
                foreach (TGraphics.IGraphicalOperation op in new TGraphics.IGraphicalOperation[] {
                    new TGraphics.ChangeNonStrokingColor(gfx, Color.Red), new TGraphics.BeginNewSubPath(gfx, 10, 10), rectangle })
                {
                    page.AddGraphicalOperation(op);
                    page.Graphics.ExecuteLast();
                }
                Assert.True(Near(bitmap.GetPixel(20, 20), Color.White));
                page.AddGraphicalOperation(new TGraphics.FillPathNonZero(gfx));
                page.Graphics.ExecuteLast();
                page.Graphics.SignalEndPhasedExecution();

                Assert.True(Near(bitmap.GetPixel(20, 20), Color.Red));
                Assert.True(Near(bitmap.GetPixel(40, 20), Color.White));

                // An operation given another's index is inserted once, into that one's wrapper.
                TGraphics.IGraphicalOperation line = new TGraphics.AppendStraightLineSegment(gfx, 30, 30) { Index = rectangle.Index };
                gfx.InsertOperationInToWrapper(0, line);
                Assert.Equal(new[] { line, rectangle }, gfx.Wrappers.SelectMany(w => w.GraphicalOperations).Where(op => op == line || op == rectangle));
            }
        }

        [Fact]
        public void ExecuteAllWithAnOffsetDrawsTheShapesMoved()
        {
            TIDRF idrf;
            TPage page = NewPage(out idrf);
            FilledRectangle(page, Color.Red, 10, 10, 20, 20);
            ITGraphics gfx = page.Graphics;
            gfx.SetBounds(new TLocation(0, 0, 200, 200, 0, 0));

            using (Bitmap bitmap = new Bitmap(200, 200))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                    gfx.ExecuteAll(g, 100, 50);
                    gfx.SignalEndPhasedExecution();
                }

                Assert.True(Near(bitmap.GetPixel(120, 70), Color.Red));
                Assert.True(Near(bitmap.GetPixel(20, 20), Color.White));
            }
        }

        [Fact]
        public void GraphLoadsBackWithItsCaptionAndAPictureOfTheGraphicsUnderIt()
        {
            TIDRF idrf;
            TPage page = NewPage(out idrf);
            FilledRectangle(page, Color.Red, 60, 60, 20, 20);
            TGraph graph = idrf.Document.AddGraph(TestDocuments.Loc(50, 50, 100, 150, 0));
            graph.Caption = "Sales";

            TGraph back = TestDocuments.SaveAndLoad(idrf).Document.GetGraph(graph.Name);

            Assert.Equal("Sales", back.Caption);
            Assert.Equal(graph.Location, back.Location);
            using (Bitmap picture = new Bitmap(back.ScreenShot))
            {
                Assert.Equal(new Size(100, 50), picture.Size);
                Assert.True(Near(picture.GetPixel(20, 20), Color.Red), picture.GetPixel(20, 20).ToString());
                Assert.True(Near(picture.GetPixel(40, 20), Color.White), picture.GetPixel(40, 20).ToString());
                Assert.True(Near(picture.GetPixel(20, 5), Color.White), picture.GetPixel(20, 5).ToString());
            }
        }
    }
}
