using System.Collections.Generic;
using System.Drawing;
using BRIMEVEL.IDRF;
using Xunit;

namespace BRIMEVEL.Tests.IDRF
{
    public class RowsAndPreparationTests
    {
        /// <summary>
        /// Page 0 (800 high, header and footer 40): two lines in the header (5, 20), lines at 100
        /// and 140, a line at 180 on the right half only, a red image at 220, lines at 260 and
        /// 700; page 1: lines at 60 and 100.
        /// </summary>
        static TIDRF Lines()
        {
            TIDRF idrf = new TIDRF();
            TDocument doc = idrf.Document;
            doc.AddPage(800, 600, 40, 40);
            doc.AddPage(800, 600, 40, 40);
            TestDocuments.Paragraph(doc, 0, 5, 50, "Title");
            TestDocuments.Paragraph(doc, 0, 20, 50, "Subtitle");
            TestDocuments.Paragraph(doc, 0, 100, 50, "Alpha", "Beta");
            TestDocuments.Paragraph(doc, 0, 140, 50, "Gamma");
            TestDocuments.Paragraph(doc, 0, 180, 400, "Right");
            doc.AddImage(TestDocuments.Png(20, 10, Color.Red), TestDocuments.Loc(220, 50, 230, 70, 0));
            TestDocuments.Paragraph(doc, 0, 260, 50, "Omega");
            TestDocuments.Paragraph(doc, 0, 700, 50, "Last");
            TestDocuments.Paragraph(doc, 1, 60, 50, "Next");
            TestDocuments.Paragraph(doc, 1, 100, 50, "Then");
            return idrf;
        }

        static TYCoordinate Y(float y, int page)
        {
            return new TYCoordinate(y, page);
        }

        static string Row(TRowLocation row)
        {
            return row == null ? "none" : row.YBegin.Coordinates + "@" + row.YBegin.Pages + "-" + row.YEnd.Coordinates + "@" + row.YEnd.Pages;
        }

        [Fact]
        public void RowsBuilderGivesTheRowBelowAndTheRowAboveALine()
        {
            RowsBuilder rows = new RowsBuilder(Lines());

            Assert.Equal("100@0-140@0", Row(rows.GetLowerrow(Y(100, 0), true, true)));
            Assert.Equal("140@0-180@0", Row(rows.GetLowerrow(Y(130, 0), true, true)));
            Assert.Equal("100@0-140@0", Row(rows.GetUpperrow(Y(140, 0), true, true)));
            Assert.Equal("140@0-180@0", Row(rows.GetUpperrow(Y(180, 0), true, true)));
            // A row runs over the page break, in both directions.
            Assert.Equal("700@0-60@1", Row(rows.GetLowerrow(Y(700, 0), true, true)));
            Assert.Equal("700@0-60@1", Row(rows.GetUpperrow(Y(60, 1), true, true)));
            // No row below the last line, none above the first.
            Assert.Null(rows.GetLowerrow(Y(100, 1), true, true));
            Assert.Null(rows.GetUpperrow(Y(5, 0), true, true));
        }

        [Fact]
        public void RowsBuilderLeavesOutHeaderRowsAndTheElementsItIsToldToSkip()
        {
            TIDRF idrf = Lines();
            RowsBuilder rows = new RowsBuilder(idrf);
            idrf.Document.FindBeginNode(140, 0, Dimention.Y).Element.Angle = 30; // "Gamma"

            // The row between the two header lines lies in the header and is not given.
            Assert.Equal("20@0-100@0", Row(rows.GetLowerrow(Y(0, 0), true, true)));
            // A rotated paragraph is skipped unless asked for, so its line does not end a row.
            Assert.Equal("100@0-140@0", Row(rows.GetLowerrow(Y(100, 0), true, true)));
            Assert.Equal("100@0-180@0", Row(rows.GetLowerrow(Y(100, 0), false, true)));
            // An image starts a row only when images are asked for.
            Assert.Equal("220@0-260@0", Row(rows.GetLowerrow(Y(220, 0), true, true)));
            Assert.Equal("260@0-700@0", Row(rows.GetLowerrow(Y(220, 0), true, false)));

            // A line outside the X range searched starts no row.
            List<TRowLocation> found = new List<TRowLocation>();
            T2DNode right = idrf.Document.FindBeginNode(180, 0, Dimention.Y);
            rows.RowEvent1.Activate(found, right, 0, 300, false, false);
            Assert.Empty(found);
            rows.RowEvent1.Activate(found, right, 300, 600, false, false);
            Assert.Equal("180@0-220@0", Row(Assert.Single(found)));
        }

        [Fact]
        public void TheQueueOfAYRangeHoldsTheElementsReachingBelowIt()
        {
            TIDRF idrf = new TIDRF();
            TDocument doc = idrf.Document;
            doc.AddPage(800, 600, 40, 40);
            TParagraph alpha = TestDocuments.Paragraph(doc, 0, 100, 50, "Alpha");
            // A paragraph of two lines (180 to 230) beside a line at 200.
            TParagraph tall = doc.AddParagraph(new List<TWord> {
                doc.AddWord(TestDocuments.Loc(180, 50, 192, 100, 0), "Tall"),
                doc.AddWord(TestDocuments.Loc(218, 50, 230, 100, 0), "Cell") });
            TestDocuments.Paragraph(doc, 0, 200, 300, "Delta");
            TestDocuments.Paragraph(doc, 0, 260, 50, "Omega");
            RowsBuilder rows = new RowsBuilder(idrf);
            T2DNode at180 = doc.FindBeginNode(180, 0, Dimention.Y);
            T2DNode at200 = doc.FindBeginNode(200, 0, Dimention.Y);
            T2DNode at260 = doc.FindBeginNode(260, 0, Dimention.Y);
            bool matched, noRow;

            TIntervalQueue queue = rows.GetQueueYRange(false, false, new TIntervalQueue(), at180, at200, 0, 600, out matched, out noRow);
            Assert.Same(tall, Assert.Single(queue.YIncompleteQueue));
            Assert.True(matched);
            Assert.False(noRow);
            queue = rows.GetQueueYRange(false, false, queue, at180, at260, 0, 600, out matched, out noRow);
            Assert.Empty(queue.YIncompleteQueue);
            rows.GetQueueYRange(false, false, new TIntervalQueue(), at200, at260, 0, 200, out matched, out noRow);
            Assert.True(noRow);
            Assert.Empty(rows.GetQueueYRange(false, false, queue, at180, null, 0, 600, out matched, out noRow).YIncompleteQueue);

            // So the row from 180 runs down to the first line below the tall paragraph.
            Assert.Equal("180@0-260@0", Row(rows.GetLowerrow(Y(180, 0), false, false)));

            // Walking up from 260 to 180 takes off the queue what lies between, and only that.
            TIntervalQueue back = new TIntervalQueue();
            back.YIncompleteQueue.Add(tall);
            back.YIncompleteQueue.Add(alpha);
            rows.GetQueueYRangeBackToFront1(false, false, back, at260, at180, 0, 600, out matched, out noRow);
            Assert.Same(alpha, Assert.Single(back.YIncompleteQueue));
        }

        [Fact]
        public void ReconstructionPreparationWorksOnThePagesParagraphsAndWords()
        {
            TIDRF idrf = TestDocuments.TwoPages();
            TDocument doc = idrf.Document;
            TConditions conditions = new TConditions();
            ReconstructionPreparation preparation = new ReconstructionPreparation(idrf, conditions);
            Assert.Same(preparation.TreeFunc, doc.TreeFunctions);
            Assert.Same(idrf, preparation.TreeFunc.IDRF);
            Assert.Same(idrf, preparation.RowsBuilder.IDRF);
            Assert.Same(conditions, preparation.Conditions);

            List<TParagraph> paragraphs = preparation.GetParagraphsFromAtomicElements(doc.GetElementsToPaint(0));
            Assert.Equal(new[] { "Invoice Number", "Total 120.00" }, paragraphs.ConvertAll(p => p.ToStringWithSpaces()));
            // "Total 120.00" holds the words of a keyword; a paragraph counts as one once it has
            // a parent element (here an anchor over it).
            Assert.False(preparation.ParagraphsIsMetaData(paragraphs));
            doc.AddAnchor(new List<IAnchorableType> { paragraphs[1] });
            Assert.True(preparation.ParagraphsIsMetaData(paragraphs));
            Assert.False(preparation.ParagraphsIsMetaData(paragraphs.GetRange(0, 1)));
            Assert.False(preparation.ParagraphsIsIgnorable(paragraphs));
            paragraphs[1].ElementFlags.IsIgnorable = true;
            Assert.True(preparation.ParagraphsIsIgnorable(paragraphs));

            List<TWord> words = preparation.BuildListWordsFromParagraphs(paragraphs);
            Assert.Equal("Invoice Number Total 120.00 ", preparation.StringBuild(words, true));
            Assert.Equal("InvoiceNumberTotal120.00", preparation.StringBuild(words, false));
            Assert.Equal("InvoiceNumberTotal120.00", preparation.BuildStringFromWords(words));
            Assert.Equal(60f, preparation.MinTop(paragraphs[1].Words, paragraphs[0].Words));
            Assert.Equal(112f, preparation.MaxBottom(paragraphs[0].Words, paragraphs[1].Words));
            Assert.Equal(-1f, preparation.MinTop(new List<TWord>(), new List<TWord>()));
            Assert.Equal(-1f, preparation.MaxBottom(new List<TWord>(), new List<TWord>()));
        }
    }
}
