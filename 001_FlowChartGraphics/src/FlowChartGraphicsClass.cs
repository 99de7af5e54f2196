/*
 * Turns flow-chart items into drawing operations, images, words and named anchors on page 0 of a
 * TIDRF document, measuring text with GDI+ on a 1x1 bitmap. DrawStage lays out a stage's header,
 * file rows, message and action rows from the top down, grows the item's Height to fit them, and
 * then calls DrawStageGraphics for the rounded box and its shadow. DrawStageArrows and
 * DrawOperatorsArrows label each link beside its target and add 17 to that target's
 * drawedarrowscount. They then place the connector through CalculatePoints, which reads Height and
 * that count, so stages should be laid out before their arrows. DrawOperator draws the scaled
 * operator glyphs.
 */
#define NEW
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using BRIMEVEL.IDRF;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using BRIMEVEL.TranslationManager;

namespace FlowChartGraphics
{
    #region FlowChartGraphicsClass

        /// <summary>
        /// Keeps only a few settings between calls: IsSimulating, theta, the font name and the
        /// translation objects. Each method that adds operations takes the TGraphics and TIDRF to
        /// write into and gets page 0 itself. DrawSquare is the exception: it takes the page from
        /// its caller.
        /// </summary>
        [Category("Translatable")]
        class FlowChartGraphicsClass
        {

            #region FlowChartGraphicsClass Properties

            /// <summary>
            /// When true, DrawStage adds the stage history lines to each stage name hint and lists
            /// the actions of inactive stages as gray rows without anchors. The flag is read at
            /// draw time, so set it before drawing.
            /// </summary>
            public bool IsSimulating
            {
                get
                {
                    return m_IsSimulating;
                }
                set
                {
                    m_IsSimulating = value;
                }
            }

            private int OperatorSpread = 40;

            /// <summary>
            /// Угол между стрелкой и телом.
            /// </summary>
            float theta = 0.5f;
            /// <summary>
            /// Угол между стрелкой и телом.
            /// </summary>
            public float Theta
            {
                // Read by both arrow drawers as radians through Math.Tan(theta / 2). The default
                // 0.5 gives tan(0.25) ≈ 0.2553, so the head's depth of 10 / (2 · 0.2553) is about
                // 19.6 units for a 10-unit-wide base. Smaller angles divide by a smaller tangent
                // and give deeper, narrower heads.
                get { return theta; }
                set { theta = value; }
            }

            int cnt = 0;

            #endregion


            #region FlowChartBuilder chart ON/OFF switch

            /// <summary>
            /// Задает имитационную отрисовку
            /// </summary>
            bool m_IsSimulating = false;

            #endregion

            #region For DIC's promote

            /// <summary>
            /// language bonds
            /// </summary>
            TmDicComponent tmDicComponentUXMLHandler;

            #endregion

            /// <summary>
            /// Название шрифта
            /// </summary>
            string FontName = "Arial Narrow";

            /// <summary>
            /// Obtained once through TmBaseData.Instance(). Every translated caption in this class
            /// comes from its TextFromDictionary(context, key, text) calls.
            /// </summary>
            TmBaseData tm = TmBaseData.Instance();

            /// <summary>
            /// Registers the translatable strings of this class with a new TmDicComponent. The
            /// drawing methods never touch that component again; they look captions up through the
            /// tm field.
            /// </summary>
            public FlowChartGraphicsClass()
            {
                tmDicComponentUXMLHandler = new TmDicComponent();
                // Each entry is 'key=English text'. The keys match the second argument of the
                // TextFromDictionary calls below, for example UploadDocument for the add action
                // and InstantSuccess for instant success. Some texts appear under two spellings of
                // a key, such as NoChange and 'No Change'.
                tmDicComponentUXMLHandler.MultiLangTexts = new string[] {
                    "revision=revision",
                    "action=action",
                    "NoUsersFound=No users found ...",
                    "DocumentHistory=Document History",
                    "end=end",
                    "hint=hint",
                    "Message=Message:",
                    "Create=Create",
                    "UploadDocument=Upload Document",
                    "Approve=Approve",
                    "Complete=Complete",
                    "Edit=Edit",                                        
                    "Export=Export",
                    "InstantSuccess=Instant Success",
                    "InstantFail=Instant Fail",
                    "Success=Success",
                    "Fail=Fail",
                    "NewRevision=New Revision",
                    "NoAction=No Action",
                    "No Change=No Change",
                    "New Revision=New Revision",
                    "Reject=Reject",
                    "Recreate=Recreate",
                    "Review=Review",
                    "Auto=Auto",
                    "TimeTrigger=Time Trigger",
                    "NoChange=No Change",
                    "NotSupported=Not Supported",                    
                    "StageHistory=Stage History",
                    "Users=Users",
                    "Roles=Roles",
                    "Sites=Sites",
                    "Teams=Teams",
                    "Reviewer=Reviewer",
                    "Time Trigger=Time Trigger",
                    "Document=Document",
                    "Approver=Approver",
                    "Action=Action",
                    "MultiDocument=MultiDocument",
                    "Done=Done",
                    "Administrator=Administrator",
                    "instant success=instant success",
                    "instant fail=instant fail",
               };
            }


            #region DrawSquare

            /// <summary>
            /// Draw plain square item
            /// </summary>
            private void DrawSquare(TGraphics tgfx, float Left, float Top, float C, float D, TPage pg, float width, float height)
            {
                // Traces a rounded rectangle of width × height at (Left, Top) without starting or
                // ending the path. The caller must BeginNewSubPath at (Left + C + D, Top) and must
                // close, fill or stroke afterwards. Each corner is one curve given as two control
                // points and an end point, and it spans C + D along both sides it joins. With the
                // C = 5.3 and D = 6.55 that DrawStageGraphics passes, each corner uses 11.85 units
                // of each side.
                pg.AddGraphicalOperation(new TGraphics.AppendCubicBezierCurve(tgfx, Left + C, Top, Left, Top + C, Left, Top + D + C));
                // Every segment is followed by MoveCaret to its own end point, so the next line or
                // curve continues from there; dropping one of these moves would start the next
                // piece at the wrong place.
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, Left, Top + D + C));
                // The left side runs down to Top + height - C - D, where the lower-left corner
                // begins.
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, Left, Top + height - C - D));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, Left, Top + height - C - D));
                // The lower-left corner mirrors the first one. Its control points are (Left, Top +
                // height - C) and (Left + C, Top + height), and it ends C + D in from the left
                // edge on the bottom side.
                pg.AddGraphicalOperation(new TGraphics.AppendCubicBezierCurve(tgfx, Left, Top + height - C, Left + C, Top + height, Left + C + D, Top + height));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, Left + C + D, Top + height));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, Left + width - C - D, Top + height));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, Left + width - C - D, Top + height));
                // The right-hand corners repeat the pattern. The outline runs left side down,
                // bottom to the right, right side up, then along the top back to the left.
                pg.AddGraphicalOperation(new TGraphics.AppendCubicBezierCurve(tgfx, Left + width - C, Top + height, Left + width, Top + height - C, Left + width, Top + height - C - D));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, Left + width, Top + height - C - D));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, Left + width, Top + D + C));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, Left + width, Top + D + C));
                pg.AddGraphicalOperation(new TGraphics.AppendCubicBezierCurve(tgfx, Left + width, Top + C, Left + width - C, Top, Left + width - C - D, Top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, Left + width - C - D, Top));
                // The top edge runs leftward to Left + 2 * C, which is 10.6 units in with the
                // stage values. The caret is left at (Left, Top), and the caller's CloseSubPath
                // joins the outline back to the sub-path's first point.
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, Left + 2 * C, Top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, Left, Top));
            }

            #endregion

            #region DashLine

            /// <summary>
            /// Рисует пунктирную линию 
            /// </summary>
            /// <param name="Left"></param>
            /// <param name="Top"></param>
            /// <param name="end"></param>
            /// <param name="isvertical"></param>
            private void DashLine(TGraphics tgfx, TIDRF m_IDRF, float Left, float Top, float end, bool isvertical)
            {

                // Draws a dashed horizontal or vertical rule as a row of thin 4-unit rectangles,
                // one every 8 units from the start coordinate while below end, stroked with a
                // 0.2-wide black pen pushed for this call.
                TPage pg = m_IDRF.Document.GetPage(0);
                TInternalPen pen = new TInternalPen(Color.Black);
                pen.Width = 0.2f;
                pg.AddGraphicalOperation(new TGraphics.PushPen(tgfx, pen));
                pg.AddGraphicalOperation(new TGraphics.ChangeStrokingColor(tgfx, Color.Black));
                pg.AddGraphicalOperation(new TGraphics.BeginNewSubPath(tgfx, Left, Top));
                // Worked example: a horizontal rule from Left = 2 to end = 198 places dashes at x
                // = 2, 10, …, 194, which is 25 rectangles, and the last one reaches 198. If end is
                // not greater than the start, no dash is added and only an empty sub-path is
                // closed and stroked.
                if (isvertical)
                    for (float i = Top; i < end; i += 8)
                        pg.AddGraphicalOperation(new TGraphics.AppendRectangleAlt(tgfx, Left, i, 0.1f, 4));
                else
                    for (float i = Left; i < end; i += 8)
                        pg.AddGraphicalOperation(new TGraphics.AppendRectangleAlt(tgfx, i, Top, 4, 0.1f));

                // All dashes belong to one sub-path, which is closed and stroked once.
                pg.AddGraphicalOperation(new TGraphics.CloseSubPath(tgfx));
                pg.AddGraphicalOperation(new TGraphics.StrokePath(tgfx));

            }
            #endregion

            /// <summary>
            /// Let's try to CapionWidth on the right side of arrow
            /// </summary>
            /// <param name="x"></param>
            /// <param name="y"></param>
            /// <param name="x2"></param>
            /// <param name="y2"></param>
            /// <param name="height"></param>
            private void DrawArrow1(TGraphics tgfx, TIDRF m_IDRF, float x, float y, float x2, float y2, float height, float CaptionWidth, Color ArrowColor)
            {
                // Adds a connector whose filled triangular head has its tip at (x, y). The shaft
                // runs from the middle of the head's base to (x2 + CaptionWidth, y2), and a
                // straight run along y2 goes from x2 to x2 + CaptionWidth under the caption that
                // the callers place there.
                TPage pg = m_IDRF.Document.GetPage(0);
                float width = 0;

                // A new 2-wide pen in ArrowColor is pushed, and both fill and stroke colours are
                // set, so the head fills with the same colour as its outline.
                TInternalPen pen = new TInternalPen(ArrowColor);
                pen.Width = 2f;
                pg.AddGraphicalOperation(new TGraphics.PushPen(tgfx, pen));
                pg.AddGraphicalOperation(new TGraphics.ChangeNonStrokingColor(tgfx, ArrowColor));
                pg.AddGraphicalOperation(new TGraphics.ChangeStrokingColor(tgfx, ArrowColor));
                PointF p1 = new PointF(), p2 = new PointF();
                p1.X = x;
                p1.Y = y;
                // The far end is shifted right by CaptionWidth. Callers pass the caption width
                // plus 10, or 0 when there is no caption. When x2 is the target's right edge, the
                // line therefore ends where the caption, drawn from x2 + 10, ends.
                p2.X = (x2) + CaptionWidth;
                p2.Y = y2;

                PointF[] pout = new PointF[3];
                pout[0] = p1;

                // w points from the tip to the far end, and u is w turned by 90 degrees. Dividing
                // by norm_r (w.Length) below makes the head's size independent of how long the
                // connector is.
                Vector w = new Vector(p2.X - p1.X, p2.Y - p1.Y);
                Vector u = new Vector(-w[1], w[0]);
                float norm_r = w.Length;
                // Taking w.Length as the segment length, a step of distTo1 · w from the tip covers
                // 10 / (2 · tan(θ / 2)) along the line, and distTo2 · u covers 5 sideways. With θ
                // = 0.5, the base centre is about 19.6 units from the tip and the base is 10 wide.
                // When both ends coincide, norm_r is 0 and the float divisions yield infinite and
                // NaN values rather than an exception.
                float distTo2 = 10f / (2f * norm_r);
                float distTo1 = 10f / (2f * (float)Math.Tan(theta / 2f) * norm_r);
                // Subtracting a negated step is an addition, so p = tip + distTo1 · w. This is the
                // centre of the head's base on the line toward the far end.
                PointF p = new PointF(pout[0].X - -distTo1 * w[0], pout[0].Y - -distTo1 * w[1]);
                // The two base corners sit on either side of p, at p + distTo2 · u and p - distTo2
                // · u.
                pout[1] = new PointF(p.X + distTo2 * u[0], p.Y + distTo2 * u[1]);
                pout[2] = new PointF(p.X + -distTo2 * u[0], p.Y + -distTo2 * u[1]);

                // The triangle outline goes tip, corner 1, corner 2, then back to the tip.
                pg.AddGraphicalOperation(new TGraphics.BeginNewSubPath(tgfx, pout[0].X, pout[0].Y));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, pout[1].X, pout[1].Y));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, pout[1].X, pout[1].Y));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, pout[2].X, pout[2].Y));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, pout[2].X, pout[2].Y));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, pout[0].X, pout[0].Y));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, pout[0].X, pout[0].Y));
                // The head is filled even-odd and then stroked, so the 2-wide pen also thickens
                // its edges.
                pg.AddGraphicalOperation(new TGraphics.FillPathEvenOdd(tgfx));
                pg.AddGraphicalOperation(new TGraphics.CloseSubPath(tgfx));
                pg.AddGraphicalOperation(new TGraphics.StrokePath(tgfx));


                // Both conditionals compute the midpoint of the two base corners whichever is
                // larger. For example, corners at x = 40 and x = 50 give 45 either way. The result
                // equals p and becomes the start of the shaft.
                x = pout[2].X > pout[1].X ? pout[1].X + (pout[2].X - pout[1].X) / 2 : pout[2].X + (pout[1].X - pout[2].X) / 2;
                y = pout[2].Y > pout[1].Y ? pout[1].Y + (pout[2].Y - pout[1].Y) / 2 : pout[2].Y + (pout[1].Y - pout[2].Y) / 2;
              
                pen = new TInternalPen(ArrowColor);
                pen.Width = 2f;
                pg.AddGraphicalOperation(new TGraphics.PushPen(tgfx, pen));

                // width is 0, so y - width is just y. The caret is moved to the far end before the
                // line is appended, so the shaft is drawn from (x2 + CaptionWidth, y2) to the base
                // midpoint.
                pg.AddGraphicalOperation(new TGraphics.BeginNewSubPath(tgfx, x, y - width));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, (x2) + CaptionWidth, y2));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, x, y - width));
                pg.AddGraphicalOperation(new TGraphics.CloseSubPath(tgfx));
                pg.AddGraphicalOperation(new TGraphics.StrokePath(tgfx));
                pen = new TInternalPen(ArrowColor);
                pen.Width = 2f;
                pg.AddGraphicalOperation(new TGraphics.PushPen(tgfx, pen));

                // This is the horizontal run at y2 from x2 to x2 + CaptionWidth. With CaptionWidth
                // 0 it has no length.
                pg.AddGraphicalOperation(new TGraphics.BeginNewSubPath(tgfx, (x2), y - width));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, (x2), y2 - width));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, (x2) + CaptionWidth, y2 - width));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, (x2) + CaptionWidth, y2 - width));
                pg.AddGraphicalOperation(new TGraphics.CloseSubPath(tgfx));
                pg.AddGraphicalOperation(new TGraphics.StrokePath(tgfx));
            }
            /// <summary>
            /// Draw active arrow
            /// </summary>
            /// <param name="x"></param>
            /// <param name="y"></param>
            /// <param name="x2"></param>
            /// <param name="y2"></param>
            /// <param name="height"></param>
            private void DrawActiveArrow1(TGraphics tgfx, TIDRF m_IDRF, float x, float y, float x2, float y2, float height, float CaptionWidth)
            {
                // Uses the same geometry as DrawArrow1 but fixed to red with a dashed pen. The
                // callers use it for links into active items. The head is filled red; its outline,
                // the shaft and the caption run are stroked with the 4-on, 3-off dash pattern.
                TPage pg = m_IDRF.Document.GetPage(0);
                float width = 0;

                TInternalPen pen = new TInternalPen(Color.Red);
                pen.Width = 2f;
                // DashStyle.Custom on the pen, together with ChangePenDashPath { 4, 3 } at phase
                // 0, gives 4 units drawn and 3 skipped. DrawStageGraphics uses the same pair for
                // its dashed outlines.
                pen.DashStyle = DashStyle.Custom;
                pg.AddGraphicalOperation(new TGraphics.PushPen(tgfx, pen));

                pg.AddGraphicalOperation(new TGraphics.ChangeNonStrokingColor(tgfx, Color.Red));
                pg.AddGraphicalOperation(new TGraphics.ChangeStrokingColor(tgfx, Color.Red));

                pg.AddGraphicalOperation(new TGraphics.ChangePenDashPath(tgfx, 0, new float[] { 4f, 3f }));
                PointF p1 = new PointF(), p2 = new PointF();
                p1.X = x;
                p1.Y = y;
                p2.X = (x2) + CaptionWidth;
                p2.Y = y2;

                PointF[] pout = new PointF[3];
                pout[0] = p1;

                // The head and midpoint math is copied from DrawArrow1. A change to either
                // drawer's geometry must be repeated in the other to keep active and ordinary
                // links alike.
                Vector w = new Vector(p2.X - p1.X, p2.Y - p1.Y);
                Vector u = new Vector(-w[1], w[0]);
                float norm_r = w.Length;
                float distTo2 = 10f / (2f * norm_r);
                float distTo1 = 10f / (2f * (float)Math.Tan(theta / 2f) * norm_r);
                PointF p = new PointF(pout[0].X - -distTo1 * w[0], pout[0].Y - -distTo1 * w[1]);
                pout[1] = new PointF(p.X + distTo2 * u[0], p.Y + distTo2 * u[1]);
                pout[2] = new PointF(p.X + -distTo2 * u[0], p.Y + -distTo2 * u[1]);

                pg.AddGraphicalOperation(new TGraphics.BeginNewSubPath(tgfx, pout[0].X, pout[0].Y));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, pout[1].X, pout[1].Y));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, pout[1].X, pout[1].Y));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, pout[2].X, pout[2].Y));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, pout[2].X, pout[2].Y));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, pout[0].X, pout[0].Y));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, pout[0].X, pout[0].Y));
                pg.AddGraphicalOperation(new TGraphics.FillPathEvenOdd(tgfx));
                pg.AddGraphicalOperation(new TGraphics.CloseSubPath(tgfx));
                pg.AddGraphicalOperation(new TGraphics.StrokePath(tgfx));

                x = pout[2].X > pout[1].X ? pout[1].X + (pout[2].X - pout[1].X) / 2 : pout[2].X + (pout[1].X - pout[2].X) / 2;
                y = pout[2].Y > pout[1].Y ? pout[1].Y + (pout[2].Y - pout[1].Y) / 2 : pout[2].Y + (pout[1].Y - pout[2].Y) / 2;

                // No new pen is pushed before the shaft, so it keeps the red dashed pen set above.
                pg.AddGraphicalOperation(new TGraphics.BeginNewSubPath(tgfx, x, y - width));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, (x2) + CaptionWidth, y2));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, x, y - width));
                pg.AddGraphicalOperation(new TGraphics.CloseSubPath(tgfx));
                pg.AddGraphicalOperation(new TGraphics.StrokePath(tgfx));
                pg.AddGraphicalOperation(new TGraphics.BeginNewSubPath(tgfx, (x2), y - width));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, (x2), y2 - width));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, (x2) + CaptionWidth, y2 - width));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, (x2) + CaptionWidth, y2 - width));
                pg.AddGraphicalOperation(new TGraphics.CloseSubPath(tgfx));
                pg.AddGraphicalOperation(new TGraphics.StrokePath(tgfx));
            }

            /// <summary>
            /// Draw plain stage
            /// </summary>
            /// <param name="wfi"></param>
            public void DrawStage(TGraphics tgfx, TIDRF m_IDRF, FlowChartGraphicalItem wfi, Bitmap bmp, Bitmap Corner)
            {
                // Lays out one stage item from the top down, using i as the vertical cursor
                // measured from wfi.Top. The content order is: the optional 14×14 icon (bmp), the
                // name with a hint anchor, the ID line and the users icon with its anchor.
                // Non-operator items then get the file rows, the custom message, the action rows
                // and the corner image. Height is raised to i + 5 if that is larger, and only then
                // is the box added, so the outline encloses every row.
                TPage pg = m_IDRF.Document.GetPage(0);

                string totalname = "";
                int alpha = 255;
                int Top = 0;
                float RC = 5.3f;
                float LC = 6.55f;
                Color backcolor = new Color();
                RectangleF rct1 = new RectangleF();
                int caption_h = 0;
                int caption_w = 0;
                // The 1×1 bitmap only supplies a Graphics object for MeasureStringInPixels;
                // nothing is drawn on it.
                Bitmap bmp2 = new Bitmap(1, 1);
                Graphics g = Graphics.FromImage(bmp2);

                List<TWord> lstWords = new List<TWord>();

                TWord wD;
                TLocation locationD;

                Font framefont;
                // new FontFamily throws when the family is not installed, so each font falls back
                // to the generic sans-serif family at the same size.
                try
                {
                    framefont = new Font(new FontFamily(FontName), 10f);
                }
                catch
                {
                    framefont = new Font(new FontFamily(FontFamily.GenericSansSerif.Name), 10f);
                }
                Font reg_font;
                try
                {
                    reg_font = new Font(new FontFamily("Arial"), 10f);
                }
                catch
                {
                    reg_font = new Font(new FontFamily(FontFamily.GenericSansSerif.Name), 10f);
                }
                int width = 0;

                // A null ItemName becomes 'operator' because later steps call ItemName.ToLower(),
                // both here and in DrawStageGraphics, and that call cannot work on null.
                wfi.ItemName = wfi.ItemName != null ? wfi.ItemName : "operator";

                // The header rows use fixed offsets 7 and 28. i starts at 35 and gains 15 after
                // the header, so the first file row sits at wfi.Top + 50.
                int i = 35;

                float left = (float)2;


                TInternalPen pe = new TInternalPen(Color.Black);
                pe.Width = 0.3f;
                pg.AddGraphicalOperation(new TGraphics.PushPen(tgfx, pe));




                // background (0, 112, 192) colours the ID value and the file names. The variable
                // named orange holds (192, 0, 0) and colours the 'ID:' and 'Message:' labels.
                Color background = Color.FromArgb(alpha, 0, 112, 192);
                Color orange = Color.FromArgb(alpha, 192, 0, 0);
                string font_name = FontName;
                string font_name2 = FontName;
                int font_size = 10;
                // The optional icon goes in a 14×14 box at (Left + 8, Top + 8). It is saved as PNG
                // into a stream and added as an image.
                if (bmp != null)
                {
                    int w = 14, h = 14;
                    // TLocation arguments are used throughout as top, left, bottom, right,
                    // followed by two zeros.
                    TLocation location = new TLocation(wfi.Top + 8, wfi.Left + 8, wfi.Top + 8 + w, wfi.Left + 8 + h, 0, 0);
                    PNGMemoryStream PNGStream = new PNGMemoryStream();
                    bmp.Save(PNGStream, ImageFormat.Png);
                    m_IDRF.Document.AddImage(PNGStream, location);
                }
                
                int thrust = 0;
                wfi.stagename = wfi.stagename == null ? wfi.stagename : wfi.stagename;
                Font name_font;
                try
                {
                    name_font = new Font(new FontFamily(FontName), 11f);
                }
                catch
                {
                    name_font = new Font(new FontFamily(FontFamily.GenericSansSerif.Name), 11f);
                }

                        // Null stage names become empty, and names are trimmed before measuring.
                        // name_font at 11 matches the FontSize of font_size + 1 = 11 set on the
                        // name word below.
                        left = (float)2;
                        wfi.stagename = wfi.stagename == null ? "" : wfi.stagename.Trim();
                        rct1 = MeasureStringInPixels(g, wfi.stagename.Trim(), name_font);
                        width = Convert.ToInt32(rct1.Width);
                        caption_h = Convert.ToInt32(rct1.Height);


                        string name = "";
                        // A name wider than Width - 55 and longer than 10 characters is cut to its
                        // first 10 characters plus "..." and measured again. The hint anchored
                        // below still carries the full stage name.
                        if (width > wfi.Width - 55 && wfi.stagename.Length > 10)
                        {
                            name = wfi.stagename.Substring(0, 10) + "...";
                            rct1 = MeasureStringInPixels(g, name, name_font);
                            width = Convert.ToInt32(rct1.Width);
                            caption_h = Convert.ToInt32(rct1.Height);
                        }
                        else
                            name = wfi.stagename;



                        // The name starts at Left + 27, to the right of the icon area that begins
                        // at Left + 8.
                        locationD = new TLocation(wfi.Top + 7, wfi.Left + 27, wfi.Top + 7 + caption_h, wfi.Left + 27 + width, 0, 0);
                        wD = m_IDRF.Document.AddWord(locationD, name);

                        lstWords = new List<TWord>();
                        lstWords.Add(wD);
                        List<IAnchorableType> lines1 = new List<IAnchorableType>();
                        // Unlike the ID words, the name's paragraph is given the word's location.
                        // It is collected in lines1, which is the list the name hint anchor is
                        // built over.
                        lines1.Add(m_IDRF.Document.AddParagraph(locationD, lstWords));

                        //Hint in flowchart
                        StringBuilder sb1 = new StringBuilder().Append(wfi.stagename);
                        // The hint text starts with the full stage name, even when the displayed
                        // name was shortened.
                        TAnchor NameAnchor = null;
                        NameAnchor = m_IDRF.Document.AddAnchor(lines1);
                        if (IsSimulating)
                        {
                            // In simulation the hint adds a translated 'Stage History |' heading
                            // and one line per FilesHistory entry. FilesHistory is enumerated
                            // without a null check, so it must be set whenever IsSimulating is
                            // true.
                            sb1.Append("\r\n").Append(tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "StageHistory", "Stage History").ToString() + " |  \r\n\r\n");
                            foreach (string st in wfi.FilesHistory)
                            {
                                sb1.Append(st + "\r\n");
                            }
                        }
                        // Anchor names start with a kind prefix ('hint:', 'users:', 'action:' or
                        // 'revision:') followed by ':'-separated fields. The hint and users
                        // anchors end with a line break followed by ':end:90'.
                        if (NameAnchor != null)
                            NameAnchor.Name = "hint:" + sb1 + "\r\n" + ":end:90";
                        wD.FontSize = font_size + 1;
                        wD.FontName = font_name;




                        // 'ID:' is placed at (Top + 28, Left + 10) in the red label colour. The
                        // ExecutingStage value follows at Left + 30 in blue. Neither paragraph
                        // gets a location or an anchor.
                        rct1 = MeasureStringInPixels(g, "ID:", reg_font);
                        width = Convert.ToInt32(rct1.Width);
                        caption_h = Convert.ToInt32(rct1.Height);
                        locationD = new TLocation(wfi.Top + 28, wfi.Left + 10, wfi.Top + 28 + caption_h, wfi.Left + 10 + width, 0, 0);
                        wD = m_IDRF.Document.AddWord(locationD, "ID:");

                        lstWords = new List<TWord>();
                        lstWords.Add(wD);
                        m_IDRF.Document.AddParagraph(lstWords);
                        wD.FontSize = font_size;
                        wD.FontColour = orange;
                        wD.FontName = font_name2;
                        rct1 = MeasureStringInPixels(g, wfi.ExecutingStage.ToString(), framefont);
                        width = Convert.ToInt32(rct1.Width);
                        caption_h = Convert.ToInt32(rct1.Height);
                        locationD = new TLocation(wfi.Top + 28, wfi.Left + 30, wfi.Top + 28 + caption_h, wfi.Left + 30 + width, 0, 0);
                        wD = m_IDRF.Document.AddWord(locationD, wfi.ExecutingStage.ToString());


                        lstWords = new List<TWord>();
                        lstWords.Add(wD);
                        m_IDRF.Document.AddParagraph(lstWords);
                        wD.FontColour = background;
                        wD.FontName = font_name;
                        wD.FontSize = font_size;

                // Moves the cursor from 35 to 50, the top of the first file row.
                i += 15;

                // The users icon box runs from Top + 9 to Top + 41 and from Left + Width - 37 to
                // Left + Width - 5, which is 32 × 32 in the top-right corner. bmp is reused to
                // hold the image returned by ChooseUsersImage.
                TLocation location1 = new TLocation(wfi.Top + 9, wfi.Left + wfi.Width - 29 - 8, wfi.Top + 5 + 32 + 4, wfi.Left + wfi.Width - 1 - 4, 0, 0);
                PNGMemoryStream PNGStream1 = new PNGMemoryStream();
                bmp = ChooseUsersImage(wfi);
                bmp.Save(PNGStream1, ImageFormat.Png);
                List<IAnchorableType> lines = new List<IAnchorableType>();
                lines.Add(m_IDRF.Document.AddImage(PNGStream1, location1));


                // MakeUsersHint returns an empty builder when Users, Sites, Roles and Teams are
                // all null or empty. In that case the translated NoUsersFound text is used below.
                StringBuilder sb = MakeUsersHint(wfi);

                TAnchor UsersAnchor = null;
                UsersAnchor = m_IDRF.Document.AddAnchor(lines);
                if (UsersAnchor != null)
                {
                	// Colons in the translated texts are replaced with '|', so a translation
                	// cannot add a separator to the ':'-delimited anchor name.
                	string Users = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Users", "Users").Replace(":","|");
	                string NoUsersFound = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "NoUsersFound", "No users found ...").Replace(":","|");
					string end = tm.TextFromDictionary("FlowChartBuilder.FlowChartBuilderFRM", "end", "end").Replace(":","|");

                    UsersAnchor.Name = "users:" + ((sb.Length > 0) ? sb.ToString() : NoUsersFound) + "\r\n" + ":end:90";
                }
                // Operator items skip everything from here up to and including the corner image.
                // The height adjustment and DrawStageGraphics still run for them.
                if (!wfi.Operator)
                {
                    if (wfi.FilesList != null)
                    {
                        if (wfi.FilesList.Count != 0)
                        {
                            for (int cntr = 0; cntr < wfi.FilesList.Count; cntr++)
                            {

                                // A file row is skipped when it is rejected, when it is not
                                // Visible, or, on an active stage, when its EntryPointId is not in
                                // AffectedDocuments. Skipped files do not advance i.
                                if (wfi.FilesList[cntr].rejected)
                                    continue;

                                if (!wfi.FilesList[cntr].Visible)
                                    continue;

                                if (wfi.Active && !wfi.AffectedDocuments.Contains(wfi.FilesList[cntr].EntryPointId))
                                    continue;

                                string tname = "";

                                // Names wider than 90 units keep only their end. Characters are
                                // measured one by one from the last backwards, and the kept suffix
                                // is appended after '...' when a character would bring the total
                                // to 90 or more.
                                rct1 = MeasureStringInPixels(g, wfi.FilesList[cntr].filename, framefont);
                                if (rct1.Width > 90)
                                {
                                    tname = "...";
                                    char[] chars = wfi.FilesList[cntr].filename.ToCharArray();
                                    List<char> tchars = new List<char>();
                                    int ttwidth = 0;
                                    // Example with every character measuring 7: twelve characters
                                    // total 84 and a thirteenth would make 91, so tname becomes
                                    // '...' plus the last twelve characters. Whitespace characters
                                    // measure 1, as MeasureStringInPixels returns 1 × 1 for them.
                                    // tname receives the suffix only in the else branch below.
                                    for (int cntr2 = chars.Length - 1; cntr2 != -1; cntr2--)
                                    {
                                        rct1 = MeasureStringInPixels(g, chars[cntr2].ToString(), framefont);
                                        if (rct1.Width + ttwidth < 90)
                                        {
                                            tchars.Add(chars[cntr2]);
                                            ttwidth += (int)rct1.Width;
                                        }
                                        else
                                        {
                                            // tchars holds the characters in reverse order, so
                                            // this loop reads it backwards to restore the original
                                            // order.
                                            for (int cntr3 = tchars.Count - 1; cntr3 != -1; cntr3--)
                                                tname += tchars[cntr3].ToString();
                                            break;
                                        }
                                    }

                                }
                                else
                                    tname = wfi.FilesList[cntr].filename;

                                // Files flagged NewRevision get a dark red '*' at Left + 10 on the
                                // same row. It is added before the file name word, which starts at
                                // Left + 7.
                                if (wfi.FilesList[cntr].NewRevision)
                                {
                                    rct1 = MeasureStringInPixels(g, "*", framefont);
                                    width = Convert.ToInt32(rct1.Width);
                                    caption_h = Convert.ToInt32(rct1.Height);
                                    locationD = new TLocation(wfi.Top + i, wfi.Left + 10, wfi.Top + i + caption_h, wfi.Left + 10 + width, 0, 0);
                                    wD = m_IDRF.Document.AddWord(locationD, "*");

                                    lstWords = new List<TWord>();
                                    lstWords.Add(wD);
                                    wD.FontSize = font_size;
                                    wD.FontColour = Color.DarkRed;
                                    wD.FontName = font_name2;
                                    List<IAnchorableType> lsRV = new List<IAnchorableType>();
                                    lsRV.Add(m_IDRF.Document.AddParagraph(new TLocation(wfi.Top + i - 1, wfi.Left + 10, wfi.Top + i + caption_h + 2, wfi.Left + 10 + width + 3, 0, 0), lstWords));
                                }


                                // The name is measured again after any shortening so the word box
                                // matches the displayed text.
                                rct1 = MeasureStringInPixels(g, tname, framefont);
                                width = Convert.ToInt32(rct1.Width);
                                caption_h = Convert.ToInt32(rct1.Height);
                                locationD = new TLocation(wfi.Top + i, wfi.Left + 7, wfi.Top + i + caption_h, wfi.Left + 7 + width, 0, 0);
                                wD = m_IDRF.Document.AddWord(locationD, tname);

                                lstWords = new List<TWord>();
                                lstWords.Add(wD);
                                List<IAnchorableType> lines2 = new List<IAnchorableType>();


                                // The paragraph box extends 1 unit above and 2 units below the
                                // text height. The document history anchor is attached to this
                                // paragraph.
                                lines2.Add(m_IDRF.Document.AddParagraph(new TLocation(wfi.Top + i - 1, wfi.Left + 7, wfi.Top + i + caption_h + 2, wfi.Left + 7 + width, 0, 0), lstWords));



                                TAnchor NameAnchor2 = null;
                                NameAnchor2 = m_IDRF.Document.AddAnchor(lines2);
                                sb = new StringBuilder();
                                // The hint text is a translated 'Document History' heading, a
                                // blank line, then one line per FileHistory entry. FileHistory is
                                // enumerated without a null check.
                                sb.Append(tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "DocumentHistory", "Document History") + "\r\n" + "\r\n");
                                foreach (string st in wfi.FilesList[cntr].FileHistory)
                                {
                                    sb.Append(st + "\r\n");
                                }

                                if (NameAnchor2 != null)
                                    NameAnchor2.Name = "hint:" + sb + "\r\n" + ":end:90";

                                wD.FontColour = background;
                                wD.FontSize = font_size;
                                wD.FontName = font_name;
                                string editstr = "";
                                string rejectstr = "";
                                string str = "";
                                // editstr and rejectstr take the captions of the stage's active
                                // edit and reject actions, defaulting to 'Edit' or 'Reject' when
                                // that caption is empty. They stay empty when no such action
                                // exists, and they become the last field of the per-file anchors.
                                if (wfi.Active && wfi.Actions != null)
                                {
                                    if (wfi.Actions.Count != 0)
                                    {
                                        foreach (FlowChartAction act in wfi.ActiveActions)
                                        {
                                            if (act.ActionName.ToLower() == "edit")
                                            {
                                                editstr = (string.IsNullOrEmpty(act.ActionCaption)) ? "Edit" : act.ActionCaption;
                                            }
                                            if (act.ActionName.ToLower() == "reject")
                                            {
                                                rejectstr = (string.IsNullOrEmpty(act.ActionCaption)) ? "Reject" : act.ActionCaption;
                                            }
                                        }
                                    }
                                }
                                // Reject and Edit links are added per file, only on active stages
                                // with ShowReject or ShowEdit set. They sit on the file's row at
                                // Left + 84 and Left + 117.
                                if (wfi.ShowReject && wfi.Active)
                                {
                                    str = "Reject";
                                    string caption = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", str, str);
                                    int addwidth = 0;

                                    rct1 = MeasureStringInPixels(g, caption, framefont);
                                    width = Convert.ToInt32(rct1.Width);
                                    caption_h = Convert.ToInt32(rct1.Height);
                                    locationD = new TLocation(wfi.Top + i, wfi.Left + 17 + 67, wfi.Top + i + caption_h, wfi.Left + 17 + 67 + width, 0, 0);
                                    wD = m_IDRF.Document.AddWord(locationD, caption);

                                    lstWords = new List<TWord>();
                                    lstWords.Add(wD);
                                    wD.FontSize = font_size;
                                    wD.FontColour = Color.DarkRed;
                                    wD.FontName = font_name2;
                                    List<IAnchorableType> lsRV = new List<IAnchorableType>();
                                    lsRV.Add(m_IDRF.Document.AddParagraph(new TLocation(wfi.Top + i - 1, wfi.Left + 17 + 67 - 2, wfi.Top + i + caption_h + 1, wfi.Left + 17 + 67 + 2 + width, 0, 0), lstWords));
                                    NameAnchor2 = m_IDRF.Document.AddAnchor(lsRV);
                                    // Per-file reject anchor:
                                    // 'action:Reject:<EntryPointId>:<ExecutingStage>:Reject:<fileid>:<rejectstr>'.
                                    // The action word appears in both the first and the fourth
                                    // field after the prefix.
                                    if (NameAnchor2 != null)
                                        NameAnchor2.Name = "action:" + str + ":" + wfi.FilesList[cntr].EntryPointId
                                                                   + ":" + wfi.ExecutingStage + ":" + str + ":"
                                                                   + (wfi.FilesList[cntr].fileid) + ":" + rejectstr;

                                }
                                if (wfi.ShowEdit && wfi.Active)
                                {

                                    str = "Edit";
                                    // The Edit caption is looked up with the fixed key 'Edit' and
                                    // uses font_name, while the Reject word above uses font_name2.
                                    // Both variables hold FontName.
                                    string caption = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Edit", "Edit");
                                    int addwidth = 0;

                                    rct1 = MeasureStringInPixels(g, caption, framefont);
                                    width = Convert.ToInt32(rct1.Width);
                                    caption_h = Convert.ToInt32(rct1.Height);
                                    locationD = new TLocation(wfi.Top + i, wfi.Left + 17 + 100, wfi.Top + i + caption_h, wfi.Left + 17 + 100 + width, 0, 0);
                                    wD = m_IDRF.Document.AddWord(locationD, caption);

                                    lstWords = new List<TWord>();
                                    lstWords.Add(wD);
                                    wD.FontSize = font_size;
                                    wD.FontColour = Color.DarkRed;
                                    wD.FontName = font_name;
                                    List<IAnchorableType> lsRV = new List<IAnchorableType>();
                                    lsRV.Add(m_IDRF.Document.AddParagraph(new TLocation(wfi.Top + i - 1, wfi.Left + 17 + 100 - 2, wfi.Top + i + caption_h + 1, wfi.Left + 17 + 100 + 2 + width, 0, 0), lstWords));
                                    NameAnchor2 = m_IDRF.Document.AddAnchor(lsRV);
                                    // Same field layout as the reject anchor, with Edit in place
                                    // of Reject and editstr as the last field.
                                    if (NameAnchor2 != null)
                                        NameAnchor2.Name = "action:" + str + ":" + wfi.FilesList[cntr].EntryPointId
                                                                   + ":" + wfi.ExecutingStage + ":" + str + ":"
                                                                   + (wfi.FilesList[cntr].fileid) + ":" + editstr;
                                }
                                // Each shown file takes 15 units, and its reject and edit links
                                // share that row.
                                i += 15;
                            }

                        }
                    }
                    // Adds 15 units of spacing after the file block, even when no file row was
                    // drawn.
                    i += 15;

                    if (wfi.custommessage != null)
                    {
                        rct1 = MeasureStringInPixels(g, "Message:", framefont);
                        width = Convert.ToInt32(rct1.Width);
                        caption_h = Convert.ToInt32(rct1.Height);

                        wD = m_IDRF.Document.AddWord(locationD = new TLocation(wfi.Top + i, wfi.Left + 17, wfi.Top + i + caption_h, wfi.Left + 17 + width, 0, 0), "Message:");
                        lstWords = new List<TWord>();
                        lstWords.Add(wD);
                        wD.FontName = font_name;
                        m_IDRF.Document.AddParagraph(lstWords);
                        wD.FontSize = font_size;
                        wD.FontColour = orange;
                        wD.FontName = font_name;
                        // The label row takes 23 units before the first message line.
                        i += 23;

                        Font f = framefont;
                        string curline = "";
                        int curline_len = 0;
                        // lets make workaround with Enters
                        string[] words = wfi.custommessage.Replace('\n', ' ').Split(' ');

                        // Splitting on single spaces leaves empty entries wherever spaces repeat,
                        // including a space next to a replaced newline. Those entries measure 1 ×
                        // 1.
                        int sz = words.Length;
                        int llen = 0, clcnt = 0;
                        try
                        {
                            // Any exception while wrapping ends the message at the lines already
                            // added. Layout then continues with the action rows at the current i.
                            for (int cntr = 0; cntr != words.Length; cntr++)
                            {
                                rct1 = MeasureStringInPixels(g, words[cntr], framefont);
                                width = Convert.ToInt32(rct1.Width);
                                caption_h = Convert.ToInt32(rct1.Height);

                                bool success = false, isrest = false;
                                // A word joins the current line while the running width stays
                                // below Width - 37. With Width 200 the limit is 163, so words of
                                // 60 and 70 fit (130), but a third word of 40 would make 170 and
                                // overflow.
                                if (curline_len + width < wfi.Width - 37)
                                {
                                    // Empty entries measure width 1, so they are not appended to
                                    // the text but still add 1 to curline_len.
                                    if (width > 1)
                                        curline += words[cntr] + ' ';
                                    curline_len += width;
                                    success = true;
                                }
                                else
                                {
                                    // success is false on this branch, so this test depends on
                                    // curline alone. A non-empty line is written out trimmed at
                                    // row i, i advances 17, and the word is then tried again on
                                    // the fresh line.
                                    if (success || curline != "")
                                    {

                                        rct1 = MeasureStringInPixels(g, curline.Trim(), framefont);
                                        width = Convert.ToInt32(rct1.Width);
                                        caption_h = Convert.ToInt32(rct1.Height);

                                        wD = m_IDRF.Document.AddWord(locationD = new TLocation(wfi.Top + i, wfi.Left + 17, wfi.Top + i + caption_h, wfi.Left + 17 + width, 0, 0), curline.Trim());

                                        lstWords = new List<TWord>();
                                        lstWords.Add(wD);
                                        m_IDRF.Document.AddParagraph(lstWords);
                                        wD.FontSize = (int)f.Size;
                                        wD.FontName = font_name2;
                                        i += 17;
                                        curline = "";
                                        curline_len = 0;

                                        rct1 = MeasureStringInPixels(g, words[cntr], framefont);
                                        width = Convert.ToInt32(rct1.Width);
                                        caption_h = Convert.ToInt32(rct1.Height);
                                        // If the word still does not fit an empty line, isrest
                                        // sends it to the splitting step below.
                                        if (!success)
                                            if (curline_len + width < wfi.Width - 37)
                                            {
                                                curline += words[cntr] + ' ';
                                                curline_len += width;
                                                success = true;
                                            }
                                            else
                                                isrest = true;
                                    }

                                    // A word that cannot join a line is cut character by character
                                    // into pieces no wider than Width - 37, one line each, until
                                    // only its trailing space is left.
                                    if (!success || curline == "" || isrest)
                                    {
                                        isrest = false;

                                        // Splitting starts from the word plus a trailing space,
                                        // which is why the while loop stops once the length is 1.
                                        curline = words[cntr] + ' ';
                                        rct1 = MeasureStringInPixels(g, curline, framefont);
                                        width = Convert.ToInt32(rct1.Width);
                                        while (curline.Length > 1)
                                        {
                                            int width2 = 0;
                                            string curline2 = "";
                                            int curline_len2 = 0;

                                            int leng = curline.Length;
                                            // Takes characters from the front until the next one
                                            // would push the piece past Width - 37. Each piece is
                                            // written at row i, and i grows by 18.
                                            for (int i2 = 0; i2 != leng; i2++)
                                            {
                                                string s = curline.Substring(i2, 1);
                                                rct1 = MeasureStringInPixels(g, s, framefont);
                                                if (width2 + Convert.ToInt32(rct1.Width) > wfi.Width - 37)
                                                    break;
                                                width2 += Convert.ToInt32(rct1.Width);
                                                curline2 += s;
                                            }





                                            rct1 = MeasureStringInPixels(g, curline2.Trim(), framefont);
                                            width = Convert.ToInt32(rct1.Width);
                                            caption_h = Convert.ToInt32(rct1.Height);

                                            wD = m_IDRF.Document.AddWord(locationD = new TLocation(wfi.Top + i, wfi.Left + 17, wfi.Top + i + caption_h, wfi.Left + 17 + width, 0, 0), curline2.Trim());

                                            lstWords = new List<TWord>();
                                            lstWords.Add(wD);
                                            m_IDRF.Document.AddParagraph(lstWords);
                                            wD.FontSize = (int)f.Size;
                                            wD.FontName = font_name;
                                            i += 18;
                                            // Removes the written piece from the front, leaving
                                            // the rest of the word for the next pass.
                                            curline = curline.Substring(curline2.Length, curline.Length - curline2.Length);
                                            curline2 = "";
                                        }
                                        curline = "";
                                        curline_len = 0;
                                    }
                                }


                                // After the last word, a line that was accepted is flushed. When
                                // the last word went through splitting, success is false and
                                // nothing more is written.
                                if ((words.Length == 1 && success) || (cntr == words.Length - 1 && success))
                                {
                                    rct1 = MeasureStringInPixels(g, curline.Trim(), framefont);
                                    width = Convert.ToInt32(rct1.Width);
                                    caption_h = Convert.ToInt32(rct1.Height);

                                    wD = m_IDRF.Document.AddWord(locationD = new TLocation(wfi.Top + i, wfi.Left + 17, wfi.Top + i + caption_h, wfi.Left + 17 + width, 0, 0), curline.Trim());

                                    lstWords = new List<TWord>();
                                    lstWords.Add(wD);
                                    m_IDRF.Document.AddParagraph(lstWords);
                                    wD.FontSize = (int)f.Size;
                                    wD.FontName = font_name2;
                                    i += 18;
                                    curline = "";
                                    curline_len = 0;
                                }
                            }
                        }
                        catch
                        {
                        }

                    }
                    // Action rows are listed for active stages with a non-empty Actions list. Each
                    // row comes from ActiveActions and takes 15 units.
                    if (wfi.Active && wfi.Actions != null)
                    {
                        if (wfi.Actions.Count != 0)
                        {


                            // Observer stages show their action rows in gray and add no anchors
                            // for them.
                            bool observer = wfi.ItemName.ToLower() == "observer";
                            Font textfont = framefont;

                            string str = "";

                            foreach (FlowChartAction wfa in wfi.ActiveActions)
                            {
                                // Skips actions with ActionLinkIndex 0, except 'leaping new
                                // revision' and 'user selection delay'. Edit and reject are also
                                // skipped here because they appear as per-file links. Name
                                // comparisons ignore case through ToLower.
                                if (wfa.ActionLinkIndex == 0 &&
                                    wfa.ActionName.ToLower() != "leaping new revision" &&
                                    wfa.ActionName.ToLower() != "user selection delay")
                                    continue;
                                if (wfa.ActionName.ToLower() == "edit")
                                    continue;
                                if (wfa.ActionName.ToLower() == "reject")
                                    continue;

                                string capt = "";

                                // str is the fixed English action name written into the anchor,
                                // and capt is the displayed caption. 'done' shares the Complete
                                // entry, and unlisted names fall to 'Not Supported'. The leaping
                                // and user selection captions are fixed English texts that are not
                                // looked up.
                                switch (wfa.ActionName.ToLower())
                                {
                                    case "create": str = "Create"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Create", "Create"); break;
                                    case "add": str = "Add"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "UploadDocument", "Upload Document"); break;
                                    case "approve": str = "Approve"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Approve", "Approve"); break;
                                    case "done":
                                    case "complete": str = "Complete"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Complete", "Complete"); break;
                                    case "edit": str = "Edit"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Edit", "Edit"); break;
                                    case "export": str = "Export"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Export", "Export"); break;
                                    case "fail": str = "Fail"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Fail", "Fail"); break;
                                    case "instant fail": str = "Instant Fail"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "InstantFail", "Instant Fail"); break;
                                    case "success": str = "Success"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Success", "Success"); break;
                                    case "instant success": str = "Instant Success"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "InstantSuccess", "Instant Success"); break;
                                    case "new revision": str = "New Revision"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "NewRevision", "New Revision"); break;

                                    case "leaping new revision": str = "Leaping New Revision"; capt = "Upload NR (Leaping)"; break;
                                    case "user selection delay": str = "User Selection Delay"; capt = "Specify Users"; break;

                                    case "none": str = "No Action"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "NoAction", "No Action"); break;
                                    case "reject": str = "Reject"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Reject", "Reject"); break;
                                    case "recreate": str = "Recreate"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Recreate", "Recreate"); break;
                                    case "review": str = "Review"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Review", "Review"); break;
                                    case "auto": str = "Auto"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Auto", "Auto"); break;
                                    case "time trigger": str = "Time Trigger"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "TimeTrigger", "Time Trigger"); break;
                                    case "no change": str = "No Change"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "NoChange", "No Change"); break;
                                    default: str = "Not Supported"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "NotSupported", "Not Supported"); break;

                                }
                                // A non-empty ActionCaption on the action replaces the looked-up
                                // caption.
                                capt = string.IsNullOrEmpty(wfa.ActionCaption) ? capt : wfa.ActionCaption;
                                rct1 = MeasureStringInPixels(g, capt, framefont);
                                string name2 = "";
                                string full_caption = "";
                                // Captions over 120 units are shortened to the tail that fits in
                                // 90 units. full_caption keeps the full text for the anchor, and it
                                // stays "" when no shortening happened.
                                if (rct1.Width > 120)
                                {
                                    full_caption = capt;
                                    name2 = "...";
                                    char[] chars = capt.ToCharArray();
                                    List<char> tchars = new List<char>();
                                    int ttwidth = 0;
                                    for (int cntr2 = chars.Length - 1; cntr2 != -1; cntr2--)
                                    {
                                        rct1 = MeasureStringInPixels(g, chars[cntr2].ToString(), framefont);
                                        if (rct1.Width + ttwidth < 90)
                                        {
                                            tchars.Add(chars[cntr2]);
                                            ttwidth += (int)rct1.Width;
                                        }
                                        else
                                        {
                                            for (int cntr3 = tchars.Count - 1; cntr3 != -1; cntr3--)
                                                name2 += tchars[cntr3].ToString();
                                            break;
                                        }
                                    }
                                    capt = name2;
                                }
                                rct1 = MeasureStringInPixels(g, capt, framefont);
                                width = Convert.ToInt32(rct1.Width);
                                caption_h = Convert.ToInt32(rct1.Height);

                                locationD = new TLocation(wfi.Top + i, wfi.Left + 17, wfi.Top + i + caption_h, wfi.Left + 17 + width, 0, 0);
                                wD = m_IDRF.Document.AddWord(locationD, capt);
                                lstWords = new List<TWord>();
                                lstWords.Add(wD);
                                List<IAnchorableType> lsRV = new List<IAnchorableType>();
                                // The word sits at Left + 17, but its paragraph, which the anchor
                                // covers, spans the box from Left + 2 to Left + Width - 2 and
                                // extends 1 unit above and below the text.
                                lsRV.Add(m_IDRF.Document.AddParagraph(new TLocation(wfi.Top + i - 1, wfi.Left + 2, wfi.Top + i + caption_h + 1, wfi.Left + wfi.Width - 2, 0, 0), lstWords));

                                if (!observer)
                                {
                                    NameAnchor = m_IDRF.Document.AddAnchor(lsRV);
                                    if (NameAnchor != null)
                                        if ((wfa.ActionName.ToLower() == "add") ||
                                            (wfa.ActionName.ToLower() == "create") ||
                                            (wfa.ActionName.ToLower() == "edit") ||
                                            (wfa.ActionName.ToLower() == "new revision"))
                                        {
                    
                    
                                            // Example: an action named Add with ActionIndex 2
                                            // whose caption was not shortened gives
                                            // 'revision:Add:2:<Executor>:Add:'. ActionName keeps
                                            // its stored casing, while str is the fixed name from
                                            // the switch.
                                            NameAnchor.Name = "revision:" + wfa.ActionName + ":" + wfa.ActionIndex.ToString()
                                                + ":" + wfa.Executor + ":" + str + ":" + full_caption;
                                        }
                                        else
                                        {
                                            // Other actions use the 'action:' prefix and end with
                                            // an extra ':' after full_caption. An unshortened
                                            // Approve therefore gives
                                            // 'action:Approve:<ActionIndex>:<Executor>:Approve::'.
                                            NameAnchor.Name = "action:" + wfa.ActionName + ":" + wfa.ActionIndex.ToString()
                                                + ":" + wfa.Executor + ":" + str + ":" + full_caption + ":";
                    
                                        }
                                }


                                wD.FontSize = font_size;
                                wD.FontName = font_name;
                                // Rows are blue for ordinary stages and gray for observers.
                                wD.FontColour = observer ? Color.Gray : Color.Blue;
                                i += 15;

                            }
                        }
                    }
                        else 
                    { 
                        // This else belongs to the active test above. Inactive stages with actions
                        // list them only while IsSimulating is set.
                        if (wfi.Actions != null && wfi.Actions.Count != 0)
                        {
                            if (!wfi.Active)
                            {
                                if (IsSimulating)
                                {

                                    // observer is true in this branch, so these rows are drawn
                                    // gray and without anchors.
                                    bool observer = true;
                                    Font textfont = framefont;


                                    string str = "";

                                    foreach (FlowChartAction wfa in wfi.ActiveActions)
                                    {
                                        // Unlike the active list, every action with
                                        // ActionLinkIndex 0 is skipped here. ActionCaption does
                                        // not override the caption, and names missing from this
                                        // switch, such as 'leaping new revision', show the Not
                                        // Supported caption.
                                        if (wfa.ActionLinkIndex == 0)
                                            continue;
                                        str = wfa.ActionName.ToLower();
                                        if (wfa.ActionName.ToLower() == "edit")
                                            continue;
                                        if (wfa.ActionName.ToLower() == "reject")
                                            continue;

                                        string capt = "";

                                        switch (wfa.ActionName.ToLower())
                                        {
                                            case "create": str = "Create"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Create", "Create"); break;
                                            case "add": str = "Add"; capt = "Upload Document"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "UploadDocument", "Upload Document"); break;
                                            case "approve": str = "Approve"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Approve", "Approve"); break;
                                            case "done":
                                            case "complete": str = "Complete"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Complete", "Complete"); break;
                                            case "edit": str = "Edit"; capt = "Edit"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Edit", "Edit"); break;
                                            case "export": str = "Export"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Export", "Export"); break;
                                            case "fail": str = "Fail"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Fail", "Fail"); break;
                                            case "instant fail": str = "Instant Fail"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "InstantFail", "Instant Fail"); break;
                                            case "success": str = "Success"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Success", "Success"); break;
                                            case "instant success": str = "Instant Success"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "instant success", "instant success"); break;
                                            case "new revision": str = "New Revision"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "NewRevision", "New Revision"); break;
                                            case "none": str = "No Action"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "NoAction", "No Action"); break;
                                            case "reject": str = "Reject"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Reject", "Reject"); break;
                                            case "recreate": str = "Recreate"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Recreate", "Recreate"); break;
                                            case "review": str = "Review"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Review", "Review"); break;
                                            case "time trigger": str = "Time Trigger"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "TimeTrigger", "Time Trigger"); break;
                                            case "no change": str = "No Change"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "NoChange", "No Change");  break;
                                            default: str = "Not Supported"; capt = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "NotSupported", "Not Supported"); break;

                                        }

                                        // Shortening here starts above 90 units rather than 120
                                        // and uses the same tail-keeping loop.
                                        rct1 = MeasureStringInPixels(g, capt, framefont);
                                        string name2 = "";
                                        if (rct1.Width > 90)
                                        {
                                            name2 = "...";
                                            char[] chars = capt.ToCharArray();
                                            List<char> tchars = new List<char>();
                                            int ttwidth = 0;
                                            for (int cntr2 = chars.Length - 1; cntr2 != -1; cntr2--)
                                            {
                                                rct1 = MeasureStringInPixels(g, chars[cntr2].ToString(), framefont);
                                                if (rct1.Width + ttwidth < 90)
                                                {
                                                    tchars.Add(chars[cntr2]);
                                                    ttwidth += (int)rct1.Width;
                                                }
                                                else
                                                {
                                                    for (int cntr3 = tchars.Count - 1; cntr3 != -1; cntr3--)
                                                        name2 += tchars[cntr3].ToString();
                                                    break;
                                                }
                                            }
                                            capt = name2;
                                        }
                                        rct1 = MeasureStringInPixels(g, capt, framefont);
                                        width = Convert.ToInt32(rct1.Width);
                                        caption_h = Convert.ToInt32(rct1.Height);

                                        locationD = new TLocation(wfi.Top + i, wfi.Left + 17, wfi.Top + i + caption_h, wfi.Left + 17 + width, 0, 0);
                                        wD = m_IDRF.Document.AddWord(locationD, capt);
                                        lstWords = new List<TWord>();
                                        lstWords.Add(wD);
                                        List<IAnchorableType> lsRV = new List<IAnchorableType>();
                                        lsRV.Add(m_IDRF.Document.AddParagraph(new TLocation(wfi.Top + i - 1, wfi.Left + 2, wfi.Top + i + caption_h + 1, wfi.Left + wfi.Width - 2, 0, 0), lstWords));
                                        if (!observer)
                                        {
                                            NameAnchor = m_IDRF.Document.AddAnchor(lsRV);
                                            if (NameAnchor != null)
                                                if ((wfa.ActionName.ToLower() == "add") ||
                                                    (wfa.ActionName.ToLower() == "create") ||
                                                    (wfa.ActionName.ToLower() == "edit") ||
                                                    (wfa.ActionName.ToLower() == "new revision"))
                                                {
                    
                    
                                                    NameAnchor.Name = (cnt++).ToString() + "revision:" + wfa.ActionName + ":" + wfa.ActionIndex.ToString()
                                                        + ":" + wfi.ExecutingStage + ":" + str;
                                                }
                                                else
                                                {
                                                    NameAnchor.Name =  (cnt++).ToString() + "action:" + wfa.ActionName + ":" + wfa.ActionIndex.ToString()
                                                        + ":" + wfi.ExecutingStage + ":" + str;
                    
                                                }
                                        }




                                        wD.FontSize = font_size;
                                        wD.FontName = font_name;
                                        wD.FontColour = observer ? Color.Gray : Color.Blue;
                                        i += 15;
                                    }
                                }
                            }
                        }
                    }
                // The Corner image fills a 100 × 100 box that ends 2 units inside the bottom-right
                // corner. It is placed using the item's Height before the adjustment below.
                if (Corner != null)
                {
                    int w = 100, h = 100;
                    TLocation location = new TLocation(wfi.Top + wfi.Height - w-2, wfi.Left + wfi.Width - 100 - 2, wfi.Top + wfi.Height - 2, wfi.Left + wfi.Width - 2, 0, 0);
                    PNGMemoryStream PNGStream = new PNGMemoryStream();
                    Corner.Save(PNGStream, ImageFormat.Png);
                    m_IDRF.Document.AddImage(PNGStream, location);
                }
                }
                // Height only grows: for example, i = 110 after the last row makes Height at least
                // 115, and a taller item keeps its own Height. Arrow ends computed later use this
                // value.
                if (wfi.Height < i + 5)
                    wfi.Height = i + 5;
                // The box is added after its contents, so DrawStageGraphics reads the final
                // Height.
                DrawStageGraphics(tgfx, m_IDRF, wfi);
            }

            #region DrawStageGraphics
            /// <summary>
            /// Adds the stage box in four parts. First comes a dark gray copy offset 6 units right
            /// and down, then the filled box at (Left, Top) in the ColorBackground colour. Next is
            /// an outline, solid red and 3 wide for active or observer items, dashed black
            /// otherwise, and finally a dashed rule 45 units below the top. ItemName must be
            /// non-null because it is lower-cased; DrawStage ensures this.
            /// </summary>
            public void DrawStageGraphics(TGraphics tgfx, TIDRF m_IDRF, 
                                           FlowChartGraphicalItem wfi)
            {
                int alpha = 255;

                float RC = 5.3f;
                float LC = 6.55f;
                Color backcolor = new Color();

                Bitmap bmp2 = new Bitmap(1, 1);
                Graphics g = Graphics.FromImage(bmp2);

                List<TWord> lstWords = new List<TWord>();
                TWord wD;

                Font reg_font;
                try
                {
                    reg_font = new Font(new FontFamily(FontName), 10f);
                }
                catch
                {
                    reg_font = new Font(new FontFamily(FontFamily.GenericSansSerif.Name), 10f);
                }



                int close_corner_offset = 0;

                string action_string = wfi.Actionstring;

                backcolor = ColorBackground(wfi);

                TPage pg = m_IDRF.Document.GetPage(0);



                // left and top start 6 units in for the shadow and are moved back by 6 before the
                // main box.
                float left = (float)(wfi.Left + 6);
                float top = (float)(wfi.Top + 6);
                float height = (float)(wfi.Height);
                float width = (float)(wfi.Width);
                float thrust = (float)(2);

                // The shadow is filled and stroked in (90, 90, 90), with the 4/3 dash pattern set.
                TInternalPen p = new TInternalPen((Color.FromArgb(alpha, 90, 90, 90)));
                p.Width = 1f;
                pg.AddGraphicalOperation(new TGraphics.PushPen(tgfx, p));
                pg.AddGraphicalOperation(new TGraphics.ChangeNonStrokingColor(tgfx, Color.FromArgb(alpha, 90, 90, 90)));
                pg.AddGraphicalOperation(new TGraphics.BeginNewSubPath(tgfx, left + LC + RC, top));
                pg.AddGraphicalOperation(new TGraphics.ChangePenDashPath(tgfx, 0, new float[] { 4f, 3f}));

                // RC is passed as C and LC as D, and each sub-path begins at left + LC + RC, the
                // start point DrawSquare expects.
                DrawSquare(tgfx, left, top, RC, LC, pg, width, height);
                pg.AddGraphicalOperation(new TGraphics.CloseSubPath(tgfx));
                pg.AddGraphicalOperation(new TGraphics.FillPathEvenOdd(tgfx));
                pg.AddGraphicalOperation(new TGraphics.StrokePath(tgfx));

                // From here on, left and top are the item's own Left and Top.
                left -= 6;
                top -= 6;
                pg.AddGraphicalOperation(new TGraphics.ChangeNonStrokingColor(tgfx, backcolor));
                pg.AddGraphicalOperation(new TGraphics.ChangeStrokingColor(tgfx, Color.Black));
                pg.AddGraphicalOperation(new TGraphics.BeginNewSubPath(tgfx, left + LC + RC, top));
                pg.AddGraphicalOperation(new TGraphics.ChangePenDashPath(tgfx, 0, new float[] { 4f, 3f}));
                DrawSquare(tgfx, left, top, RC, LC, pg, width, height);
                pg.AddGraphicalOperation(new TGraphics.CloseSubPath(tgfx));
                pg.AddGraphicalOperation(new TGraphics.FillPathEvenOdd(tgfx));
                pg.AddGraphicalOperation(new TGraphics.StrokePath(tgfx));
                //Selected rectangle
                {
                    // 'observer' is compared lower-cased here, while ColorBackground matches
                    // 'Observer' with exact case.
                    if (wfi.ItemName.ToLower() == "observer" || wfi.Active)
                    {
                        p = new TInternalPen(Color.Red);
                        p.Width = 3f;
                        p.DashStyle = DashStyle.Solid;
                        pg.AddGraphicalOperation(new TGraphics.PushPen(tgfx, p));
                        pg.AddGraphicalOperation(new TGraphics.ChangeStrokingColor(tgfx, Color.Red));
                        pg.AddGraphicalOperation(new TGraphics.BeginNewSubPath(tgfx, left + LC + RC, top));
                        DrawSquare(tgfx, left, top, RC, LC, pg, width, height);

                    }
                    else
                    {
                        // Items that are neither active nor observers get a 1-wide black outline
                        // with DashStyle.Custom and the 4/3 dash pattern.
                        p = new TInternalPen(Color.Black);
                        p.Width = 1f;
                        p.DashStyle = DashStyle.Custom;
                        pg.AddGraphicalOperation(new TGraphics.PushPen(tgfx, p));
                        pg.AddGraphicalOperation(new TGraphics.ChangeStrokingColor(tgfx, Color.Black));
                        pg.AddGraphicalOperation(new TGraphics.BeginNewSubPath(tgfx, left + LC + RC, top));
                        pg.AddGraphicalOperation(new TGraphics.ChangePenDashPath(tgfx, 0, new float[] { 4f, 3f}));

                        DrawSquare(tgfx, left, top, RC, LC, pg, width, height);

                    }
                    pg.AddGraphicalOperation(new TGraphics.CloseSubPath(tgfx));
                    pg.AddGraphicalOperation(new TGraphics.StrokePath(tgfx));
                }
                // The header separator sits at Top + 45, inset by thrust = 2 on both sides. It
                // lies between the ID line and the first file row at Top + 50.
                DashLine(tgfx, m_IDRF, wfi.Left + thrust, wfi.Top + 45, wfi.Left + wfi.Width - thrust, false);
                if (close_corner_offset > 0)
                    DashLine(tgfx, m_IDRF, wfi.Left + thrust, wfi.Top + close_corner_offset, wfi.Left + wfi.Width - thrust, false);


            }
            #endregion

            #region MakeUsersHint

            /// <summary>
            /// Builds the text of the users anchor. Each non-empty list gets a section, in the
            /// order Users, Sites, Roles, Teams: a translated title ending in '|', one line per
            /// entry, then a blank line. Example: Users {A, B} and Roles {R} give the Users title
            /// line, A, B, a blank line, then 'Roles|', R and a blank line. When all four lists are
            /// null or empty, the builder stays empty.
            /// </summary>
            public StringBuilder MakeUsersHint(FlowChartGraphicalItem wfi)
            {
                StringBuilder sb = new StringBuilder();
                string tval;
                if (wfi.Users != null && wfi.Users.Count > 0)
                {
                    // The Users title line has trailing spaces after its '|'; the other titles do
                    // not.
                    sb.Append(tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Users", "Users").Replace(":","|")+"|                        \r\n");

                    foreach (string st in wfi.Users)
                    {
                        sb.Append(st + "\r\n");
                    }
                    sb.Append("\r\n");

                }
                if (wfi.Sites != null && wfi.Sites.Count > 0)
                {
                    sb.Append(tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Sites", "Sites").Replace(":","|")+"|\r\n");

                    foreach (string st in wfi.Sites)
                    {
                        sb.Append(st + "\r\n");
                    }
                    sb.Append("\r\n");

                }
                if (wfi.Roles != null && wfi.Roles.Count > 0)
                {
                    sb.Append(tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Roles", "Roles").Replace(":","|") + "|\r\n");

                    foreach (string st in wfi.Roles)
                    {
                        sb.Append(st + "\r\n");
                    }
                    sb.Append("\r\n");

                }
                if (wfi.Teams != null && wfi.Teams.Count > 0)
                {
                    sb.Append(tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Teams", "Teams").Replace(":","|") + "|\r\n");

                    foreach (string st in wfi.Teams)
                    {
                        sb.Append(st + "\r\n");
                    }
                    sb.Append("\r\n");
                }
                return sb;
            }
            #endregion

            #region MeasureStringInPixels

            /// <summary>
            /// Shows the dimensions of text in pixels
            /// </summary>
            /// <param name="g"></param>
            /// <param name="text"></param>
            /// <param name="f"></param>
            /// <returns></returns>
            private RectangleF MeasureStringInPixels(Graphics g, string text, Font f)
            {
                // The result starts as 1 × 1, which is also what is returned for empty or
                // whitespace-only text and when measuring throws.
                RectangleF actualRect = new RectangleF(0, 0, 1, 1);

                if (text.Trim().Length > 0)
                {

                    // GenericTypographic avoids the extra padding of the default format. The 5000
                    // × 5000 layout box keeps ordinary captions on one line, and one character
                    // range covering the whole text gives its bounds.
                    StringFormat strf = StringFormat.GenericTypographic;
                    RectangleF rf = new RectangleF(0, 0, 5000, 5000);
                    CharacterRange[] cr ={ new CharacterRange(0, text.Length) };
                    Region[] reg = new Region[1];
                    try
                    {
                        strf.SetMeasurableCharacterRanges(cr);
                        reg = g.MeasureCharacterRanges(text, f, rf, strf);
                        rf = reg[0].GetBounds(g);
                        // Height gets 0.5 added before rounding, and both sides are rounded by
                        // Convert.ToInt32, which rounds to nearest with ties to even. A 14.2-high
                        // box becomes 15, and a 52.5-wide one becomes 52.
                        rf.Height = rf.Height + 0.5f;
                        // X and Y of the bounds are kept as measured; the callers read only Width
                        // and Height.
                        actualRect = rf;
                        actualRect.Height = Convert.ToInt32(rf.Height);
                        actualRect.Width = Convert.ToInt32(rf.Width);
                    }
                    catch (Exception)
                    {

                    }
                }

                return actualRect;
            }
            #endregion


            #region ColorBackground

            /// <summary>
            /// Only active items get a type colour, matched on ItemName with exact case. Inactive
            /// items and unknown names stay LightGray. Example: an active 'Approver' gets (242,
            /// 219, 219). Document and MultiDocument share one colour, as do Administrator and
            /// Observer.
            /// </summary>
            private Color ColorBackground(FlowChartGraphicalItem wfi)
            {
                Color backcolor = Color.LightGray;
                int darker = (IsSimulating && !wfi.Active) ? 20 : 0;
                if (wfi.ItemName != null)
                {
                    if (wfi.Active)
                        switch (wfi.ItemName)
                        {
                            case "Document":
                                backcolor = Color.FromArgb(255, 219 - darker, 229 - darker, 241 - darker);
                                break;

                            case "MultiDocument":
                                backcolor = Color.FromArgb(255, 219 - darker, 229 - darker, 241 - darker);
                                break;
                            case "Approver":
                                backcolor = Color.FromArgb(255, 242 - darker, 219 - darker, 219 - darker);
                                break;
                            case "Action":
                                backcolor = Color.FromArgb(255, 221 - darker, 216 - darker, 194 - darker);
                                break;
                            case "Export":
                                backcolor = Color.FromArgb(255, 229 - darker, 223 - darker, 236 - darker);
                                break;
                            case "Reviewer":
                                backcolor = Color.FromArgb(255, 214 - darker, 227 - darker, 188 - darker);
                                break;
                            case "Administrator":
                            case "Observer":
                                backcolor = Color.FromArgb(255, 240 - darker, 240 - darker, 200 - darker);
                                break;
                            default: break;
                        }
                }
                return backcolor;
            }
            #endregion

            /// <summary>
            /// Returns the same Users12 resource whatever the item.
            /// </summary>
            private Bitmap ChooseUsersImage(FlowChartGraphicalItem wfi)
            {
                return FlowChartGraphics.Properties.Resources.Users12;
            }
            /// <summary>
            /// open operators
            /// </summary>
            /// <param name="wfi"></param>
            public void DrawOperatorsArrows(TGraphics tgfx, TIDRF m_IDRF,FlowChartGraphicalItem wfi)
            {
                // Draws the links from wfi to each item in ConectedSquares, pairing item i with
                // Captions[i]. A non-operator target gets its translated caption to its right, and
                // its drawedarrowscount rises by 17 before the connector is placed, so the arrow
                // end lines up with the caption. Links into an active target are red and dashed
                // unless the caption is 'edit' and the target is Edited; other links take the
                // ColorArrows colour.
                int thrust = 0;
                float RC = 5.3f;
                float LC = 6.55f;
                Color bg = new Color();
                RectangleF rct1 = new RectangleF();
                int ow = 0;
                int oh = 0;
                Bitmap bmp2 = new Bitmap(1, 1);
                Graphics g = Graphics.FromImage(bmp2);

                List<TWord> lstWords = new List<TWord>();
                TWord wD;
                TLocation locationD;

                Font reg_font;
                try
                {
                    reg_font = new Font(new FontFamily(FontName), 10f);
                }
                catch
                {
                    reg_font = new Font(new FontFamily(FontFamily.GenericSansSerif.Name), 10f);
                }


                int width = 0;
                int x1 = 0, y1 = 0, x2 = 0, y2 = 0;

                if (wfi.ConectedSquares != null)
                {
                    for (int i = 0; i != wfi.ConectedSquares.Count; i++)
                    {
                        FlowChartGraphicalItem fgi = wfi.ConectedSquares[i];
                        // Captions are placed only for non-operator targets that have a caption at
                        // index i.
                        if (!fgi.Operator && wfi.Captions.Count > i)
                        {
                            string caption = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", wfi.Captions[i],wfi.Captions[i]);
                            rct1 = MeasureStringInPixels(g, caption, reg_font);
                            ow = Convert.ToInt32(rct1.Width);
                            oh = Convert.ToInt32(rct1.Height);

                            // Worked example: a target at Top 100 with Height 120 and no earlier
                            // captions puts this caption's top at 187. The count then becomes 17,
                            // and CalculatePoints gives y2 = 220 - 17 = 203, the bottom of a
                            // 16-high caption. A second link to the same target lands 17 units
                            // higher.
                            locationD = new TLocation(fgi.Top + fgi.Height - fgi.drawedarrowscount - 30 - 3, fgi.Left + fgi.Width + 10, fgi.Top + fgi.Height - fgi.drawedarrowscount - 30 - 3 + oh, fgi.Left + fgi.Width + 10 + ow, 0, 0);
                            wD = m_IDRF.Document.AddWord(locationD, caption);

                            lstWords = new List<TWord>();
                            lstWords.Add(wD);
                            m_IDRF.Document.AddParagraph(lstWords);
                            wD.FontSize = 10;
                            wD.FontColour = Color.DimGray;
                            wD.FontName = FontName;
                            fgi.drawedarrowscount += 17;
                        }

                        // Captions[i] is read here even when no caption was drawn, so Captions
                        // needs an entry for every connected square.
                        if (fgi.Active && (wfi.Captions[i].ToLower() != "edit" || fgi.Edited == false))
                        {
                            CalculatePoints(wfi, fgi, ref x1, ref y1, ref x2, ref y2);
                            // The active arrow is given ow + 10, so its run extends 10 units past
                            // x2 even when no caption was measured.
                            DrawActiveArrow1(tgfx, m_IDRF, x1, y1, x2, y2, 0, ow + 10);
                        }
                        else
                        {
                            CalculatePoints(wfi, fgi, ref x1, ref y1, ref x2, ref y2);
                            // Inactive links extend past x2 only when a caption was measured.
                            DrawArrow1(tgfx, m_IDRF, x1, y1, x2, y2, 0, (ow > 0 ? ow + 10 : 0), ColorArrows(tgfx, m_IDRF, fgi));

                        }
                        // Resets the caption size so the next link does not carry it over.
                        ow = oh = 0;
                    }

                }
            }

            /// <summary>
            /// Draw stage arrows
            /// </summary>
            /// <param name="wfi"></param>
            public void DrawStageArrows(TGraphics tgfx, TIDRF m_IDRF, FlowChartGraphicalItem wfi)
            {

                // Draws the same links as DrawOperatorsArrows, then adds reject links: each item
                // in RejectedSquares gets a translated 'Reject' caption and a dark orange
                // connector.
                int thrust = 0;
                float RC = 5.3f;
                float LC = 6.55f;
                Color bg = new Color();
                RectangleF rct1 = new RectangleF();
                int ow = 0;
                int oh = 0;
                Bitmap bmp2 = new Bitmap(1, 1);
                Graphics g = Graphics.FromImage(bmp2);

                List<TWord> lstWords = new List<TWord>();
                TWord wD;
                TLocation locationD;

                Font reg_font;

                try
                {
                    reg_font = new Font(new FontFamily(FontName), 10f);
                }
                catch
                {
                    reg_font = new Font(new FontFamily(FontFamily.GenericSansSerif.Name), 10f);
                }


                int width = 0;
                int x1 = 0, y1 = 0, x2 = 0, y2 = 0;

                if (wfi.ConectedSquares != null)
                {
                    for (int i = 0; i != wfi.ConectedSquares.Count; i++)
                    {
                        FlowChartGraphicalItem fgi = wfi.ConectedSquares[i];
                        if (!fgi.Operator && wfi.Captions.Count > i)
                        {
                            string caption = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", wfi.Captions[i],wfi.Captions[i]);
                            rct1 = MeasureStringInPixels(g, caption, reg_font);
                            ow = Convert.ToInt32(rct1.Width);
                            oh = Convert.ToInt32(rct1.Height);

                            locationD = new TLocation(fgi.Top + fgi.Height - fgi.drawedarrowscount - 30 - 3, fgi.Left + fgi.Width + 10, fgi.Top + fgi.Height - fgi.drawedarrowscount - 30 - 3 + oh, fgi.Left + fgi.Width + 10 + ow, 0, 0);
                            wD = m_IDRF.Document.AddWord(locationD, caption);

                            lstWords = new List<TWord>();
                            lstWords.Add(wD);
                            m_IDRF.Document.AddParagraph(lstWords);
                            wD.FontSize = 10;
                            wD.FontColour = Color.DimGray;
                            wD.FontName = FontName;
                            fgi.drawedarrowscount += 17;
                        }

                        if (fgi.Active && (wfi.Captions[i].ToLower() != "edit" || fgi.Edited == false))
                        {
                            CalculatePoints(wfi, fgi, ref x1, ref y1, ref x2, ref y2);
                            DrawActiveArrow1(tgfx, m_IDRF, x1, y1, x2, y2, 0, ow + 10);
                        }
                        else
                        {
                            CalculatePoints(wfi, fgi, ref x1, ref y1, ref x2, ref y2);
                            DrawArrow1(tgfx, m_IDRF, x1, y1, x2, y2, 0, (ow > 0 ? ow + 10 : 0), ColorArrows(tgfx, m_IDRF, fgi));

                        }
                    }

                }
                // Reject Arrows

                if (wfi.RejectedSquares != null)
                {
                    foreach (FlowChartGraphicalItem fgi in wfi.RejectedSquares)
                    {

                        string caption = tm.TextFromDictionary("FlowChartGraphics.FlowChartGraphicsClass", "Reject", "Reject");
                        rct1 = MeasureStringInPixels(g, caption, reg_font);
                        ow = Convert.ToInt32(rct1.Width);
                        oh = Convert.ToInt32(rct1.Height);

                        // Reject captions sit 3 units lower than ordinary link captions (offset 30
                        // instead of 33). They also raise drawedarrowscount by 17, which moves
                        // later captions and arrow ends on that target up.
                        locationD = new TLocation(fgi.Top + fgi.Height - fgi.drawedarrowscount - 30, fgi.Left + fgi.Width + 10, fgi.Top + fgi.Height - fgi.drawedarrowscount - 30 + oh, fgi.Left + fgi.Width + 10 + ow, 0, 0);
                        wD = m_IDRF.Document.AddWord(locationD, caption);

                        lstWords = new List<TWord>();
                        lstWords.Add(wD);
                        m_IDRF.Document.AddParagraph(lstWords);
                        wD.FontSize = 10;
                        wD.FontColour = Color.DimGray;
                        wD.FontName = FontName;
                        fgi.drawedarrowscount += 17;

                        CalculatePoints(wfi, fgi, ref x1, ref y1, ref x2, ref y2);
                        // Rejected targets use DarkOrange and the caption width plus 10 whatever
                        // their state.
                        DrawArrow1(tgfx, m_IDRF, x1, y1, x2, y2, 0, ow + 10, Color.DarkOrange);
                    }
                }

            }


            /// <summary>
            /// Picks the start (x1, y1) on wfi and the end (x2, y2) on ar from their boxes, with
            /// four cases depending on which of the two is an operator. Ends on a non-operator
            /// target land on its right edge, raised from its bottom by drawedarrowscount. Ends on
            /// an operator target land at a side midpoint or at the top or bottom centre.
            /// </summary>
            private void CalculatePoints(FlowChartGraphicalItem wfi, FlowChartGraphicalItem ar, 
                                     ref int x1, ref int y1, ref int x2, ref int y2)
            {
                if (!wfi.Operator && !ar.Operator)
                {
                    // Starts on wfi's right edge when wfi begins left of ar's right edge and less
                    // than wfi.Width to the right of ar.Left; otherwise it starts on the left
                    // edge. Example: wfi.Left 100, ar.Left 150 and ar.Width 200 give 100 < 350 and
                    // -50 < Width, so x1 is wfi's right edge.
                    x1 = wfi.Left < ar.Left + ar.Width && wfi.Left - ar.Left < wfi.Width ? wfi.Left + wfi.Width : wfi.Left;
                    // Starts on wfi's top edge when wfi lies below ar, and on its bottom edge
                    // otherwise.
                    y1 = wfi.Top > ar.Top ? wfi.Top : wfi.Top + wfi.Height;
                    x2 = ar.Left + ar.Width;
                    y2 = ar.Top + ar.Height - ar.drawedarrowscount;
                }
                else if (wfi.Operator && !ar.Operator)
                {
                    // An operator whose right edge is within three of its widths of ar.Left starts
                    // at its top or bottom centre; a farther one starts at the middle of its
                    // facing side. Example: width 40, right edge at 200 and ar.Left 300 give 100 <
                    // 120, so the centre is used.
                    if (Math.Abs(wfi.Left + wfi.Width - ar.Left) < wfi.Width * 3)
                    {
                        y1 = wfi.Top < ar.Top ? wfi.Top + wfi.Height : wfi.Top;
                        x1 = wfi.Left + wfi.Width / 2;
                    }
                    else
                    {
                        x1 = wfi.Left < ar.Left ? wfi.Left + wfi.Width : wfi.Left;
                        y1 = wfi.Top + wfi.Height / 2;
                    }
                    x2 = ar.Left + ar.Width;
                    y2 = ar.Top + ar.Height - ar.drawedarrowscount;
                }
                else if (!wfi.Operator && ar.Operator)
                {
                    x1 = wfi.Left < ar.Left + ar.Width && wfi.Left - ar.Left < wfi.Width ? wfi.Left + wfi.Width : wfi.Left;
                    y1 = wfi.Top > ar.Top ? wfi.Top : wfi.Top + wfi.Height;

                    // The operator target is entered at its top or bottom centre when wfi's right
                    // edge is within wfi.Width of ar.Left. Otherwise the arrow ends at the middle
                    // of the side facing wfi.
                    if (Math.Abs(wfi.Left + wfi.Width - ar.Left) < wfi.Width)
                    {
                        y2 = wfi.Top < ar.Top ? ar.Top : ar.Top + ar.Height;
                        x2 = ar.Left + ar.Width / 2;
                    }
                    else
                    {
                        x2 = wfi.Left < ar.Left ? ar.Left : ar.Left + ar.Width;
                        y2 = ar.Top + ar.Height / 2;
                    }
                }
                else
                {
                    // Between two operators, both ends use top or bottom centres when close
                    // (within three widths) and facing side midpoints otherwise.
                    if (Math.Abs(wfi.Left + wfi.Width - ar.Left) < wfi.Width * 3)
                    {
                        y1 = wfi.Top < ar.Top ? wfi.Top + wfi.Height : wfi.Top;
                        y2 = wfi.Top < ar.Top ? ar.Top : ar.Top + ar.Height;
                        x1 = wfi.Left + wfi.Width / 2;
                        x2 = ar.Left + ar.Width / 2;

                    }
                    else
                    {
                        x1 = wfi.Left < ar.Left ? wfi.Left + wfi.Width : wfi.Left;
                        x2 = wfi.Left < ar.Left ? ar.Left : ar.Left + ar.Width;
                        y1 = wfi.Top + wfi.Height / 2;
                        y2 = ar.Top + ar.Height / 2;
                    }
                }
            }

            /// <summary>
            /// Darkens two of the three channels by 100 according to the item type, leaving the
            /// third at its ColorBackground value. For example, Approver's (242, 219, 219) becomes
            /// (242, 119, 119). Names are matched with exact case, and anything else, including
            /// Administrator and Observer, is DimGray.
            /// </summary>
            private Color ColorArrows(TGraphics tgfx, TIDRF m_IDRF, FlowChartGraphicalItem ar)
            {
                Color arrowcolor = Color.DimGray;
                int darker = 100;
                if (ar.ItemName != null)
                {
                    switch (ar.ItemName)
                    {
                        case "Document":
                            arrowcolor = Color.FromArgb(255, 219 - darker, 229 - darker, 241);
                            break;
                        case "MultiDocument":
                            arrowcolor = Color.FromArgb(255, 219 - darker, 229 - darker, 241);
                            break;
                        case "Approver":
                            arrowcolor = Color.FromArgb(255, 242, 219 - darker, 219 - darker);
                            break;
                        case "Action":
                            arrowcolor = Color.FromArgb(255, 221, 216 - darker, 194 - darker);
                            break;
                        case "Export":
                            arrowcolor = Color.FromArgb(255, 229, 223 - darker, 236 - darker);
                            break;
                        case "Reviewer":
                            arrowcolor = Color.FromArgb(255, 214 - darker, 227, 188 - darker);
                            break;
                        default: break;

                    }

                }
                return arrowcolor;
            }

            /// <summary>
            /// Отрисовывает графический оператор
            /// </summary>
            /// <param name="wfi"></param>
            /// <param name="OperatorWidth"></param>
            public void DrawOperator(TGraphics tgfx, TIDRF m_IDRF,FlowChartGraphicalItem wfi, float OperatorWidth)
            {
                // Dispatches on Actionstring, with exact case, to one of six glyph drawers. The
                // glyph is placed at the item's Left and Top with OperatorWidth as its size. Any
                // other value adds nothing.
                TPage p = m_IDRF.Document.GetPage(0);
                float width = OperatorWidth;
                int thrust = 0;
                float RC = 5.3f;
                float LC = 6.55f;
                Color bg = new Color();
                RectangleF rct1 = new RectangleF();
                int ow = 0;
                int oh = 0;
                Bitmap bmp2 = new Bitmap(1, 1);
                Graphics g = Graphics.FromImage(bmp2);

                List<TWord> lstWords = new List<TWord>();
                TWord wD;
                TLocation locationD;

                Font reg_font;
                try
                {
                    reg_font = new Font(new FontFamily(FontName), 8f);
                }
                catch
                {
                    reg_font = new Font(new FontFamily(FontFamily.GenericSansSerif.Name), 8f);
                }


                int width1 = 0;
                switch (wfi.Actionstring)
                {
                    case "Join": DrawJoinOperator(tgfx, m_IDRF,wfi.Left, wfi.Top, width); break;
                    case "And": DrawAndOperator(tgfx, m_IDRF,wfi.Left, wfi.Top, width); break;
                    case "Or": DrawOrOperator(tgfx, m_IDRF, wfi.Left, wfi.Top, width); break;
                    case "Split": DrawSplitOperator(tgfx, m_IDRF, wfi.Left, wfi.Top, width); break;
                    case "Ok": DrawOkOperator(tgfx, m_IDRF, wfi.Left, wfi.Top, width); break;
                    case "Fail": DrawFailOperator(tgfx, m_IDRF, wfi.Left, wfi.Top, width); break;
                    default: break;
                }
            }


            /// <summary>
            /// Draws the Split glyph: the shared balloon in two blues, a filled outline built from
            /// lines and two curves, and the SPLIT label. Every coordinate is width divided by a
            /// fixed ratio, plus Left or Top, so the glyph scales linearly with width.
            /// </summary>
            private void DrawSplitOperator(TGraphics tgfx, TIDRF m_IDRF, int Left, int Top, float width)
            {
                TPage pg = m_IDRF.Document.GetPage(0);

                TInternalPen pe = new TInternalPen(Color.Black);
                pe.Width = 3f;
                pe.DashStyle = DashStyle.Solid;
                pg.AddGraphicalOperation(new TGraphics.PushPen(tgfx, pe));

                float left = Left;
                float top = Top;
                int alpha = 135;
                int r1 = 0, g1 = 118, b1 = 186;
                int r2 = 0, g2 = 149, b2 = 218;

                // The balloon colours pass straight through: (0, 118, 186) for the outer shape and
                // (0, 149, 218) at alpha 135 for the inner one.
                DrawBalloon(tgfx, m_IDRF, Left, Top, width, r1, g1, b1, r2, g2, b2);

                float up = width / 1.1089f;
                float flowdown = width / 1.1104f;
                float flowup = width / 1.1373f;
                float down = width / 1.1391f;
                float firstup = width / 1.1709f;
                float firstdown = width / 1.1765f;
                float outleftup = width / 1.2233f;
                float outleftdown = width / 1.2267f;
                float outrightup = width / 1.1788f;
                float outrightdown = width / 1.2296f;
                float outdown = width / 1.2902f;
                float arrowmid = width / 1.373f;
                float arrowup = width / 1.6784f;
                float arrowdown = width / 1.7099f;
                float downleft = width / 1.9865f;
                float downmid = width / 2.3441f;
                float downright = width / 2.2613f;
                float downend = width / 2.2295f;
                float rightup = width / 3.6024f;
                float rightdown = width / 4.3348f;
                float rightflowdown = width / 5.3155f;
                float rightflowup = width / 6.6053f;
                float down1 = (float)(width / 1.033 / 2.05);
                float down2 = (float)(width / 1.0365 / 2.05);
                float leftdrow1 = width / 1.7075f;
                float leftdrow2 = width / 1.6982f;
                float rightdrow1 = width / 2.3329f;
                float rightdrow2 = width / 2.3156f;
                float leftend2 = width / 20.1996f;
                float leftend1 = width / 18.9709f;

                // The outline is filled with the darker balloon blue at alpha 135.
                pg.AddGraphicalOperation(new TGraphics.ChangeNonStrokingColor(tgfx, Color.FromArgb(alpha, r1, g1, b1)));
                pg.AddGraphicalOperation(new TGraphics.BeginNewSubPath(tgfx, downmid + left, downright + top));

                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, rightflowup + left, outleftdown + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, rightflowup + left, outleftdown + top));
                pg.AddGraphicalOperation(new TGraphics.AppendCubicBezierCurve(tgfx, rightflowdown + left, firstdown + top, rightdown + left, flowup + top, rightup + left, up + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, rightup + left, up + top));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, downleft + left, arrowup + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, downleft + left, arrowup + top));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, arrowmid + left, flowdown + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, arrowmid + left, flowdown + top));
                pg.AddGraphicalOperation(new TGraphics.AppendCubicBezierCurve(tgfx, outdown + left, down + top, outleftup + left, outrightup + top, firstup + left, outrightdown + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, firstup + left, outrightdown + top));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, arrowdown + left, downend + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, arrowdown + left, downend + top));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, leftdrow1 + left, leftend1 + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, leftdrow1+ left, leftend1 + top));

                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, rightdrow1 + left, leftend1 + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, rightdrow1 + left, leftend1 + top));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, rightdrow1 + left, down1 + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, rightdrow1 + left, down1 + top));
                // The sub-path is closed, filled even-odd and then stroked with the 3-wide black
                // pen pushed above.
                pg.AddGraphicalOperation(new TGraphics.CloseSubPath(tgfx));
                pg.AddGraphicalOperation(new TGraphics.CloseSubPath(tgfx));
                pg.AddGraphicalOperation(new TGraphics.FillPathEvenOdd(tgfx));

                pg.AddGraphicalOperation(new TGraphics.StrokePath(tgfx));

                WriteOperatorName(tgfx, m_IDRF, Left, Top, "Split", width);
            }

            /// <summary>
            /// Draws the rounded background shared by all operator glyphs. It is made of two filled
            /// closed shapes of four cubic curves each: an outer one in (r1, g1, b1) reaching Top +
            /// width at its bottom, then a smaller inner one at alpha 135 in (r2, g2, b2). Callers
            /// pass the six colour values by position.
            /// </summary>
            private void DrawBalloon(TGraphics tgfx, TIDRF m_IDRF, int Left, int Top,float width,
                int r1,int g1,int b1,int r2,int g2,int b2)
            {
                TPage pg = m_IDRF.Document.GetPage(0);
                TInternalPen p = new TInternalPen(Color.Black);
                p.Width = 3f;
                p.DashStyle = DashStyle.Solid;
                pg.AddGraphicalOperation(new TGraphics.PushPen(tgfx, p));

                float left = Left;
                float top = Top;
                int alpha = 135;

                // Every coordinate is width divided by a fixed ratio, plus Left or Top, so
                // doubling width doubles the shape.
                float rightup = width / 1.0046f;
                float left1 = width / 1.9903f;
                float left2 = width / 1.9723f;

                float leftright = width / 1.2908f;
                float leftleft = width / 1.2815f;

                float down = width / 4.3444f;
                float down2 = width / 4.2599f;

                float rightline = width / 106.361f;
                float leftline = width / 71.5887f;

                // A fill is requested before any sub-path is begun, ahead of the outer shape.
                pg.AddGraphicalOperation(new TGraphics.FillPathEvenOdd(tgfx));
                // alpha + 120 is 255 with alpha 135, so the outer shape is opaque.
                pg.AddGraphicalOperation(new TGraphics.ChangeNonStrokingColor(tgfx, Color.FromArgb(alpha + 120, r1, g1, b1)));
                pg.AddGraphicalOperation(new TGraphics.BeginNewSubPath(tgfx, left1 + left, leftline + top));

                pg.AddGraphicalOperation(new TGraphics.AppendCubicBezierCurve(tgfx, leftright + left, leftline + top, rightup + left, down2 + top, rightup + left, left2 + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, rightup + left, left2 + top));
                pg.AddGraphicalOperation(new TGraphics.AppendCubicBezierCurve(tgfx, rightup + left, leftleft + top, leftright + left, width + top, left1 + left, width + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, left1 + left, width + top));

                pg.AddGraphicalOperation(new TGraphics.AppendCubicBezierCurve(tgfx, down + left, width + top, rightline + left, leftleft + top, rightline + left, left2 + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, rightline + left, left2 + top));
                pg.AddGraphicalOperation(new TGraphics.AppendCubicBezierCurve(tgfx, rightline + left, down2 + top, down + left, leftline + top, left1 + left, leftline + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, left1 + left, leftline + top));
                pg.AddGraphicalOperation(new TGraphics.FillPathEvenOdd(tgfx));



                // The ratios are recomputed for the inner shape; left1 and left2 keep the same
                // values as for the outer one.
                float rightdown = width / 1.0933f;
                rightup = width / 1.0988f;
                left1 = width / 1.9903f;
                left2 = width / 1.9723f;

                leftright = width / 1.3659f;
                leftleft = width / 1.3745f;

                down = width / 3.5473f;
                down2 = width / 3.6057f;

                rightline = width / 10.5493f;
                leftline = width / 10.0645f;
                pg.AddGraphicalOperation(new TGraphics.ChangeNonStrokingColor(tgfx, Color.FromArgb(alpha, r2, g2, b2)));
                pg.AddGraphicalOperation(new TGraphics.BeginNewSubPath(tgfx, left1 + left, leftline + top));

                pg.AddGraphicalOperation(new TGraphics.AppendCubicBezierCurve(tgfx, leftleft + left, leftline + top, rightup + left, down + top, rightup + left, left2 + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, rightup + left, left2 + top));

                pg.AddGraphicalOperation(new TGraphics.AppendCubicBezierCurve(tgfx, rightup + left, leftright + top, leftleft + left, rightdown + top, left1 + left, rightdown + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, left1 + left, rightdown + top));
                pg.AddGraphicalOperation(new TGraphics.AppendCubicBezierCurve(tgfx, down2 + left, rightdown + top, rightline + left, leftright + top, rightline + left, left2 + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, rightline + left, left2 + top));

                pg.AddGraphicalOperation(new TGraphics.AppendCubicBezierCurve(tgfx, rightline + left, down + top, down2 + left, leftline + top, left1 + left, leftline + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, left1 + left, leftline + top));
                pg.AddGraphicalOperation(new TGraphics.FillPathEvenOdd(tgfx));
            }

            /// <summary>
            /// Draws the Or glyph: the balloon, two filled four-point shapes built from scaled
            /// coordinates, and the OR label. The final StrokePath is added after the label.
            /// </summary>
            private void DrawOrOperator(TGraphics tgfx, TIDRF m_IDRF, int Left, int Top,float width)
            {
                TPage pg = m_IDRF.Document.GetPage(0);

                TInternalPen p = new TInternalPen(Color.Black);
                p.Width = 3f;
                p.DashStyle = DashStyle.Solid;
                pg.AddGraphicalOperation(new TGraphics.PushPen(tgfx, p));

                float left = Left;
                float top = Top;
                int alpha = 0;
                int r = 164, g = 79, b = 74;
                int r1 = 185, g1 = 87, b1 = 74;
                int r2 = 135, r3 = 0, g3 = 0, b3 = 0;

                // The arguments go by position into DrawBalloon's r1 to b2, so the outer colour is
                // (0, 164, 79) and the inner one (74, 185, 87).
                DrawBalloon(tgfx, m_IDRF, Left, Top, width, alpha, r, g, b, r1, g1);

                float up = width / 1.033f;
                float down = width / 1.0365f;
                float upsmallright = width / 1.7075f;
                float downsmallleft = width / 1.6982f;
                float downbigright = width / 2.3329f;
                float downbigleft = width / 2.3156f;
                float leftend2 = width / 20.1996f;
                float leftend1 = width / 18.9709f;

                // FromArgb(r2, alpha, r, g) takes r2 = 135 as alpha, giving (0, 164, 79) at alpha
                // 135 for both shapes.
                pg.AddGraphicalOperation(new TGraphics.ChangeNonStrokingColor(tgfx, Color.FromArgb(r2, alpha, r, g)));
                pg.AddGraphicalOperation(new TGraphics.BeginNewSubPath(tgfx, upsmallright + left, up + top));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, upsmallright + left, leftend1 + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, upsmallright + left, leftend1 + top));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, downbigright + left, leftend1 + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, downbigright + left, leftend1 + top));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, downbigright + left, up + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, downbigright + left, up + top));
                pg.AddGraphicalOperation(new TGraphics.CloseSubPath(tgfx));
                pg.AddGraphicalOperation(new TGraphics.FillPathEvenOdd(tgfx));



                pg.AddGraphicalOperation(new TGraphics.ChangeNonStrokingColor(tgfx, Color.FromArgb(r2, alpha, r, g)));
                pg.AddGraphicalOperation(new TGraphics.BeginNewSubPath(tgfx, down + left, downbigleft + top));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, leftend2 + left, downbigleft + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, leftend2 + left, downbigleft + top));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, leftend2 + left, downsmallleft + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, leftend2 + left, downsmallleft + top));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, down + left, downsmallleft + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, down + left, downsmallleft + top));
                pg.AddGraphicalOperation(new TGraphics.CloseSubPath(tgfx));
                pg.AddGraphicalOperation(new TGraphics.FillPathEvenOdd(tgfx));

                pg.AddGraphicalOperation(new TGraphics.ChangeNonStrokingColor(tgfx, Color.FromArgb(r2, r3, g3, b3)));

                WriteOperatorName(tgfx, m_IDRF, Left, Top, "Or", width);
                pg.AddGraphicalOperation(new TGraphics.StrokePath(tgfx));
            }
            /// <summary>
            /// Draws the And glyph: the balloon in two purples, two four-point shapes filled with
            /// (131, 45, 137) at alpha 135, and the AND label.
            /// </summary>
            private void DrawAndOperator(TGraphics tgfx, TIDRF m_IDRF, int Left, int Top,float width)
            {
                TPage pg = m_IDRF.Document.GetPage(0);

                TInternalPen p = new TInternalPen(Color.Black);
                p.Width = 3f;
                p.DashStyle = DashStyle.Solid;
                pg.AddGraphicalOperation(new TGraphics.PushPen(tgfx, p));
                float left = Left;
                float top = Top;

                int alpha = 135;
                int r1 = 131, g1 = 45, b1 = 137;
                int r2 = 166, g2 = 69, b2 = 134;

                DrawBalloon(tgfx, m_IDRF, Left, Top, width, r1, g1, b1, r2, g2, b2);

                // Only four values are distinct, and each serves as both an x and a y coordinate.
                // Both shapes are therefore symmetric about the diagonal through the glyph's
                // top-left corner.
                float up = width / 1.1545f;
                float flowdown = up;
                float flowup = width / 1.3242f;
                float down = flowup;
                float langleright = width / 4.6946f;
                float langledown = langleright;
                float rangleright = width / 9.2606f;
                float rangledown = rangleright;

                pg.AddGraphicalOperation(new TGraphics.ChangeNonStrokingColor(tgfx, Color.FromArgb(alpha, r1, g1, b1)));
                pg.AddGraphicalOperation(new TGraphics.BeginNewSubPath(tgfx, langleright + left, up + top));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, flowdown + left, langledown + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, flowdown + left, langledown + top));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, down + left, rangledown + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, down + left, rangledown + top));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, rangleright + left, flowup + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, rangleright + left, flowup + top));
                pg.AddGraphicalOperation(new TGraphics.CloseSubPath(tgfx));

                pg.AddGraphicalOperation(new TGraphics.FillPathEvenOdd(tgfx));
                pg.AddGraphicalOperation(new TGraphics.ChangeNonStrokingColor(tgfx, Color.FromArgb(alpha, r1, g1, b1)));
                pg.AddGraphicalOperation(new TGraphics.BeginNewSubPath(tgfx, flowdown + left, flowup + top));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, langleright + left, rangledown + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, langleright + left, rangledown + top));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, rangleright + left, langledown + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, rangleright + left, langledown + top));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, down + left, up + top));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, down + left, up + top));
                pg.AddGraphicalOperation(new TGraphics.CloseSubPath(tgfx));

                pg.AddGraphicalOperation(new TGraphics.FillPathEvenOdd(tgfx));

                pg.AddGraphicalOperation(new TGraphics.StrokePath(tgfx));
                WriteOperatorName(tgfx, m_IDRF, Left, Top, "And", width);

            }
            /// <summary>
            /// Draws the Join glyph: the balloon, one closed filled outline of lines and curves
            /// with coordinates of the form width / ratio, and the JOIN label.
            /// </summary>
            private void DrawJoinOperator(TGraphics tgfx, TIDRF m_IDRF, int Left, int Top, float width)
            {
                TPage pg = m_IDRF.Document.GetPage(0);

                TInternalPen p = new TInternalPen(Color.Black);
                p.Width = 3f;
                p.DashStyle = DashStyle.Solid;
                pg.AddGraphicalOperation(new TGraphics.PushPen(tgfx, p));

                float left = Left;
                float top = Top;
                int alpha = 238;
                int r1 = 48, g1 = 35, b1 = 245;
                int r2 = 130, g2 = 32, b2 = 255;
                int r3 = 255;

                // The positional colour arguments give an outer balloon of (238, 48, 35) and an
                // inner one of (245, 130, 32) at alpha 135.
                DrawBalloon(tgfx, m_IDRF, Left, Top, width, alpha, r1, g1, b1, r2, g2);

                // FromArgb(r3, alpha, r1, g1) is (238, 48, 35) at alpha 255, the same colour as
                // the outer balloon.
                pg.AddGraphicalOperation(new TGraphics.ChangeNonStrokingColor(tgfx, Color.FromArgb(r3, alpha, r1, g1)));
                pg.AddGraphicalOperation(new TGraphics.BeginNewSubPath(tgfx, (float)(width / 2.2963573696497046 + left), (float)(width / 1.8463921422702207 + top)));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, (float)(width / 6.23954105388927 + left), (float)(width / 5.834535017900673 + top)));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, (float)(width / 6.23954105388927 + left), (float)(width / 5.834535017900673 + top)));
                pg.AddGraphicalOperation(new TGraphics.AppendCubicBezierCurve(tgfx, (float)(width / 5.0760599216672855 + left), (float)(width / 7.3064047882113545 + top), (float)(width / 4.174274990507962 + left), (float)(width / 9.281917419370577 + top), (float)(width / 3.4908006016062494 + left), (float)(width / 11.710561867511291 + top)));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, (float)(width / 3.4908006016062494 + left), (float)(width / 11.710561867511291 + top)));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, (float)(width / 1.952138985498217 + left), (float)(width / 2.5698546785320655 + top)));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, (float)(width / 1.952138985498217 + left), (float)(width / 2.5698546785320655 + top)));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, (float)(width / 1.3565368266120013 + left), (float)(width / 11.550457499091701 + top)));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, (float)(width / 1.3565368266120013 + left), (float)(width / 11.550457499091701 + top)));
                pg.AddGraphicalOperation(new TGraphics.AppendCubicBezierCurve(tgfx, (float)(width / 1.2756033244404277 + left), (float)(width / 9.160931766802046 + top), (float)(width / 1.2101711203704124 + left), (float)(width / 7.219219483766915 + top), (float)(width / 1.1589192023471384 + left), (float)(width / 5.772097786157796 + top)));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, (float)(width / 1.1589192023471384 + left), (float)(width / 5.772097786157796 + top)));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, (float)(width / 1.684350241664282 + left), (float)(width / 1.8679791854684733 + top)));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, (float)(width / 1.684350241664282 + left), (float)(width / 1.8679791854684733 + top)));
                pg.AddGraphicalOperation(new TGraphics.AppendStraightLineSegment(tgfx, (float)(width / 1.684350241664282 + left), (float)(width / 1.0541307524932542 + top)));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, (float)(width / 1.684350241664282 + left), (float)(width / 1.0541307524932542 + top)));
                pg.AddGraphicalOperation(new TGraphics.AppendCubicBezierCurve(tgfx, (float)(width / 1.764664081510279 + left), (float)(width / 1.049399960401228 + top), (float)(width / 1.8555473364149595 + left), (float)(width / 1.0469238903127407 + top), (float)(width / 1.9584767262298697 + left), (float)(width / 1.0469238903127407 + top)));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, (float)(width / 1.9584767262298697 + left), (float)(width / 1.0469238903127407 + top)));
                pg.AddGraphicalOperation(new TGraphics.AppendCubicBezierCurve(tgfx, (float)(width / 2.0616023222060957 + left), (float)(width / 1.0469238903127407 + top), (float)(width / 2.1740513691222025 + left), (float)(width / 1.0489112455398284 + top), (float)(width / 2.2963573696497046 + left), (float)(width / 1.0527661306978595 + top)));
                pg.AddGraphicalOperation(new TGraphics.MoveCaret(tgfx, (float)(width / 2.2963573696497046 + left), (float)(width / 1.0527661306978595 + top)));
                pg.AddGraphicalOperation(new TGraphics.CloseSubPath(tgfx));
                pg.AddGraphicalOperation(new TGraphics.FillPathEvenOdd(tgfx));

                WriteOperatorName(tgfx, m_IDRF, Left, Top, "Join", width);
            }
            /// <summary>
            /// The Ok glyph is only the balloon in two violets, (112, 73, 243) and (112, 123, 243),
            /// plus the OK label.
            /// </summary>
            private void DrawOkOperator(TGraphics tgfx, TIDRF m_IDRF, int Left, int Top, float width)
            {
                TPage pg = m_IDRF.Document.GetPage(0);

                TInternalPen p = new TInternalPen(Color.Black);
                p.Width = 3f;
                p.DashStyle = DashStyle.Solid;
                pg.AddGraphicalOperation(new TGraphics.PushPen(tgfx, p));

                float left = Left;
                float top = Top;
                int alpha = 135;
                int r1 = 112, g1 = 73, b1 = 243;
                int r2 = 112, g2 = 123, b2 = 243;

                DrawBalloon(tgfx, m_IDRF, Left, Top, width, r1, g1, b1, r2, g2, b2);
                WriteOperatorName(tgfx, m_IDRF, Left, Top, "Ok", width);
                // A StrokePath follows the label, using the 3-wide black pen pushed above.
                pg.AddGraphicalOperation(new TGraphics.StrokePath(tgfx));
            }
            /// <summary>
            /// The Fail glyph is the balloon in two reds, (255, 62, 62) and (255, 112, 112), plus
            /// the FAIL label.
            /// </summary>
            private void DrawFailOperator(TGraphics tgfx, TIDRF m_IDRF, int Left, int Top, float width)
            {
                TPage pg = m_IDRF.Document.GetPage(0);

                TInternalPen p = new TInternalPen(Color.Black);
                p.Width = 3f;
                p.DashStyle = DashStyle.Solid;
                pg.AddGraphicalOperation(new TGraphics.PushPen(tgfx, p));

                float left = Left;
                float top = Top;
                int r1 = 255, g1 = 62, b1 = 62;
                int r2 = 255, g2 = 112, b2 = 112;
                int alpha = 135;

                DrawBalloon(tgfx, m_IDRF, Left, Top, width, r1, g1, b1, r2, g2, b2);
                WriteOperatorName(tgfx, m_IDRF, Left, Top, "Fail", width);
            }

            /// <summary>
            /// Adds the upper-cased operator name as one white 'Arial Black' word inside the glyph.
            /// The font size, offsets and box width are all multiplied by width / 106.5333.
            /// </summary>
            private void WriteOperatorName(TGraphics tgfx, TIDRF m_IDRF, int Left, int Top,string name, float width)
            {
                Bitmap bmp2 = new Bitmap(1, 1);
                Graphics g = Graphics.FromImage(bmp2);
                // At width 106.5333 the scale factor is 1 and the size is 24. At width 80 the size
                // is 24 / 1.3317 = 18.02, truncated to 18 by the int cast.
                int label_font_size = (int)(24 / ((float)106.5333 / width));

                Font name_font;
                try
                {
                    // The word's FontName below is always 'Arial Black'. The fallback only changes
                    // the font used for measuring when that family is missing.
                    name_font = new Font(new FontFamily("Arial Black"), (float)label_font_size);
                }
                catch
                {
                    name_font = new Font(new FontFamily(FontFamily.GenericSansSerif.Name), (float)label_font_size);
                }



                RectangleF rct1 = MeasureStringInPixels(g, name.ToUpper(), name_font);

                // The word box is 60 scaled units wide for 'Or' and 80 for other names, and it
                // starts 25 or 15 scaled units from Left. At width 80 a non-Or name gets a box 60
                // wide starting at Left + 11.
                int caption_w = name == "Or" ? (int)(60 / ((float)106.5333 / width)) : (int)(80 / ((float)106.5333 / width));
                int caption_h = Convert.ToInt32(rct1.Height);
                int thrust = name == "Or" ? (int)(25 / ((float)106.5333 / width)) : (int)(15 / ((float)106.5333 / width));

                // The top offset is 30 scaled units, which is 22 at width 80. The box height comes
                // from measuring the upper-cased name.
                TLocation locationD = new TLocation(Top + (int)(30 / ((float)106.5333 / width)), Left + thrust, Top + (int)(30 / ((float)106.5333 / width)) + caption_h, Left + thrust + caption_w, 0, 0);
                TWord wD = m_IDRF.Document.AddWord(locationD, name.ToUpper());

                List<TWord> lstWords = new List<TWord>();
                lstWords.Add(wD);
                m_IDRF.Document.AddParagraph(lstWords);
                wD.FontSize = label_font_size;
                wD.FontName = "Arial Black";
                wD.FontColour = Color.White;
            }
        }
        #endregion
    }
