using System;
using System.Collections.Generic;
using System.Linq;
using BRIMEVEL.IDRF;
using Xunit;
using static BRIMEVEL.Tests.IDRF.TestDocuments;

namespace BRIMEVEL.Tests.IDRF
{
    public class DocumentFindTests
    {
        static string Texts(IEnumerable<IDocumentElement> elements)
        {
            return string.Join("|", elements.Select(e => e.ToString()));
        }

        /// <summary>
        /// The texts in alphabetical order, for results whose order among equal places is not fixed.
        /// </summary>
        static string Sorted(IEnumerable<IDocumentElement> elements)
        {
            return string.Join("|", elements.Select(e => e.ToString()).OrderBy(t => t, StringComparer.Ordinal));
        }

        static List<IDocumentElement> Walk(TDocument doc, Dimention d)
        {
            List<IDocumentElement> elements = new List<IDocumentElement>();
            for (T2DNode node = doc.GetFirstNodeByPage(0, d); node != null; node = doc.GetNextNode(node, d))
                elements.Add(node.Element);
            return elements;
        }

        [Fact]
        public void ACallerFindsAndWalksTheElementsOfADocument()
        {
            TDocument doc = TwoPages().Document;
            TTable table = doc.GetTable(0);

            Assert.Same(table, doc.GetTable(table.Name));
            Assert.Same(table, doc.GetElement(typeof(TTable), 0));
            Assert.Equal("ItemAmount", doc.GetParagraph(2).ToString());
            Assert.Equal("Amount", doc.GetWord(5).ToString());
            Assert.Equal("Note", doc.GetMetaTag(0).ToString());
            Assert.Null(doc.GetParagraph(4));

            Assert.Equal("InvoiceNumber|TAnchor_0|Total|Total120.00", Sorted(doc.GetElementsInLocation(Loc(50, 40, 120, 300, 0))));
            Assert.Equal("Total", string.Join("|", doc.GetWordsInLocation(Loc(90, 40, 120, 100, 0))));
            Assert.Equal(new[] { doc.GetTable(0), (IDocumentElement)doc.GetGraph(0) }, doc.GetElementsOnPage(1));
            Assert.Equal("InvoiceNumber|Total120.00|ItemAmount|Note", Texts(doc.GetAllElementsByType(typeof(TParagraph))));
            Assert.Equal(2, doc.GetElementCountInLocation(Loc(0, 0, 800, 600, 1), TDocument.ElementType.Paragraph));

            // A walk in Y order goes over both pages; words follow one another across paragraphs and pages.
            Assert.Equal(11, Walk(doc, Dimention.Y).Count);
            Assert.Same(doc.GetTable(0), doc.GetNextNode(doc.GetLastNodeByPage(0, Dimention.Y), Dimention.Y).Element);
            List<string> words = new List<string>();
            for (TWord word = doc.GetWord(0); word != null; word = doc.GetNextWord(word, Dimention.Y))
                words.Add(word.ToString());
            Assert.Equal("Invoice Number Total 120.00 Item Amount Note", string.Join(" ", words));
        }

        [Fact]
        public void AnIndexCountsInTheOrderOfTheChosenDimention()
        {
            TDocument doc = new TIDRF().Document;
            doc.AddPage(800, 600, 40, 40);
            doc.AddPage(800, 600, 40, 40);
            TParagraph high = Paragraph(doc, 0, 60, 300, "High");
            TParagraph left = Paragraph(doc, 0, 100, 50, "Left");
            TParagraph next = Paragraph(doc, 1, 40, 500, "Next");
            TTable tableRight = doc.AddTable(Loc(100, 350, 200, 450, 0), null, null);
            TTable tableLeft = doc.AddTable(Loc(300, 40, 400, 200, 0), null, null);

            Assert.Equal(new[] { high, left, next }, new[] { doc.GetParagraph(0, Dimention.Y), doc.GetParagraph(1, Dimention.Y), doc.GetParagraph(2, Dimention.Y) });
            Assert.Equal(new[] { left, high, next }, new[] { doc.GetParagraph(0, Dimention.X), doc.GetParagraph(1, Dimention.X), doc.GetParagraph(2, Dimention.X) });
            Assert.Equal(new[] { tableRight, tableLeft }, new[] { doc.GetTable(0, Dimention.Y), doc.GetTable(1, Dimention.Y) });
            Assert.Equal(new[] { tableLeft, tableRight }, new[] { doc.GetTable(0, Dimention.X), doc.GetTable(1, Dimention.X) });
            Assert.Equal("Left", doc.GetWord(0, Dimention.X).ToString());
            Assert.Null(doc.GetTable(2, Dimention.X));
            Assert.Null(doc.GetTable(-1));
            Assert.Null(doc.GetPage(2));
        }

        [Fact]
        public void LocationSearchesTakeElementsFullyOrPartlyInRange()
        {
            TDocument doc = TwoPages().Document;
            TLocation corner = Loc(50, 40, 120, 100, 0);

            Assert.Empty(doc.GetParagraphsInLocation(corner));
            Assert.Equal("InvoiceNumber|Total120.00", Texts(doc.GetParagraphsInLocation(corner, false).Cast<IDocumentElement>()));
            Assert.Equal("Total", string.Join("|", doc.GetWordsInLocation(corner)));
            Assert.Equal("Invoice|Total|120.00", string.Join("|", doc.GetWordsInLocation(corner, false).OrderBy(w => w.Location.Top)));
            Assert.DoesNotContain(doc.GetKeyword(0), doc.GetElementsInLocation(Loc(50, 40, 120, 95, 0)));
            Assert.Contains(doc.GetKeyword(0), doc.GetElementsInLocation(Loc(50, 40, 120, 95, 0), false));

            // A range over two pages runs from its top on the first to its bottom on the last.
            Assert.Equal("ItemAmount|TImage_0|TTextBox_0|Total|Total120.00",
                Sorted(doc.GetElementsInLocation(new TLocation(90, 0, 100, 600, 0, 1))));
        }

        [Fact]
        public void AnElementOverSeveralPagesIsFoundOnEachOfThemOnce()
        {
            TDocument doc = new TIDRF().Document;
            for (int i = 0; i < 3; i++)
                doc.AddPage(800, 600, 40, 40);
            TTable table = doc.AddTable(new TLocation(500, 40, 300, 400, 0, 2), null, null);
            Paragraph(doc, 2, 400, 50, "Tail");

            Assert.Equal(new IDocumentElement[] { table }, doc.GetElementsOnPage(1));
            Assert.Equal(new IDocumentElement[] { table }, doc.GetElementsOnPage(2));
            Assert.Equal(new IDocumentElement[] { table }, doc.GetElementsInLocation(Loc(0, 0, 800, 600, 1)));
            Assert.Equal(2, doc.GetElementsInLocation(new TLocation(0, 0, 800, 600, 0, 2)).Count);
            Assert.Equal(2, doc.GetElementsInLocationDoNotOpen(new TLocation(0, 0, 800, 600, 0, 2), false).Count);
        }

        [Fact]
        public void NodesAreWalkedAcrossEmptyPagesInBothDirections()
        {
            TDocument doc = new TIDRF().Document;
            for (int i = 0; i < 3; i++)
                doc.AddPage(800, 600, 40, 40);
            TParagraph head = Paragraph(doc, 0, 60, 50, "Head");
            TTable table = doc.AddTable(Loc(100, 40, 200, 400, 0), null, null);
            TParagraph tail = Paragraph(doc, 2, 400, 50, "Tail");

            Assert.Same(tail.TreeNode, doc.GetNextNode(table.TreeNode, Dimention.Y));
            Assert.Same(tail.TreeNode, doc.GetNextNode(table.TreeNode, true, Dimention.Y));
            Assert.Null(doc.GetNextNode(table.TreeNode, false, Dimention.Y));
            Assert.Same(table.TreeNode, doc.GetPrevNode(tail.TreeNode, Dimention.Y));
            Assert.Same(table.TreeNode, doc.GetPrevNode(tail.TreeNode, true, Dimention.Y));
            Assert.Null(doc.GetPrevNode(tail.TreeNode, false, Dimention.Y));
            Assert.Null(doc.GetPrevNode(head.TreeNode, Dimention.Y));

            Assert.Same(tail, doc.GetNextByType(head, typeof(TParagraph), Dimention.Y));
            Assert.Same(head, doc.GetPrevByType(tail, typeof(TParagraph), Dimention.Y));
            Assert.Same(table, doc.GetPrevElement(tail, Dimention.Y));
            Assert.Equal("Tail", doc.GetNextWord(head.Words[0], Dimention.Y).ToString());
            Assert.Null(doc.GetNextWord(tail.Words[0], Dimention.Y));
        }

        [Fact]
        public void NeighboursAreFoundWithinTheToleranceAndCanSkipUsedWords()
        {
            TDocument doc = new TIDRF().Document;
            doc.AddPage(800, 600, 40, 40);
            TParagraph above = Paragraph(doc, 0, 80, 50, "Hi");
            TParagraph name = Paragraph(doc, 0, 100, 50, "Name");
            TParagraph right = Paragraph(doc, 0, 100, 88, "Smith");
            TParagraph below = Paragraph(doc, 0, 120, 50, "Address");
            Type p = typeof(TParagraph);
            TTolerance wide = new TTolerance(10, 10, 10, 10), narrow = new TTolerance(5, 5, 5, 5);

            Assert.Same(right, doc.GetRightByType(name, p, wide, false));
            Assert.Same(name, doc.GetLeftByType(right, p, wide, false));
            Assert.Same(below, doc.GetBelowByType(name, p, wide, false));
            Assert.Same(above, doc.GetAboveByType(name, p, wide, false));
            Assert.Null(doc.GetBelowByType(below, p, wide, false));
            foreach (IDocumentElement found in new[] { doc.GetRightByType(name, p, narrow, false), doc.GetLeftByType(right, p, narrow, false),
                doc.GetBelowByType(name, p, narrow, false), doc.GetAboveByType(name, p, narrow, false) })
                Assert.Null(found);

            // Words taken by a keyword make their paragraph used above and to the left.
            doc.AddKeyword(new List<TWord> { above.Words[0] }, new List<TWord>());
            doc.AddKeyword(new List<TWord> { name.Words[0] }, new List<TWord>());
            Assert.Null(doc.GetAboveByType(name, p, wide, true));
            Assert.Same(above, doc.GetAboveByType(name, p, wide, false));
            Assert.Null(doc.GetLeftByType(right, p, wide, true));
            Assert.Same(name, doc.GetLeftByType(right, p, wide, false));
        }

        [Fact]
        public void ParagraphRowsGroupTheParagraphsOfOneLine()
        {
            TDocument doc = new TIDRF().Document;
            doc.AddPage(800, 600, 40, 40);
            doc.AddPage(800, 600, 40, 40);
            Paragraph(doc, 0, 80, 50, "Hi");
            Paragraph(doc, 0, 100, 92, "Smith");
            Paragraph(doc, 0, 100, 54, "Name");
            Paragraph(doc, 0, 120, 58, "Address");
            Paragraph(doc, 1, 60, 50, "Next");

            List<string> rows = new List<string>();
            T2DNode end = doc.GetFirstNodeByPage(0, Dimention.Y);
            while (end != null)
                rows.Add(Texts(doc.GetParagraphsRow(end, out end)));
            Assert.Equal(new[] { "Hi", "Name|Smith", "Address", "Next" }, rows);

            Assert.Equal(new[] { "Hi", "Name|Smith", "Address", "Next" }, Rows(doc, 0, false, new string[0]));
            Assert.Equal(new[] { "Hi|Name|Address|Smith", "Next" }, Rows(doc, 10, false, new string[0]));
            Assert.Equal(new[] { "Name|Smith", "Address", "Next" }, Rows(doc, 0, false, new[] { "Hi" }));

            // A table on a line drops that line's paragraphs when only plain rows are wanted.
            doc.AddTable(Loc(100, 300, 110, 400, 0), null, null);
            Assert.Equal(new[] { "Hi", "Address", "Next" }, Rows(doc, 0, true, new string[0]));
        }

        static List<string> Rows(TDocument doc, float mergeTolerance, bool onlyPlainRows, string[] filtered)
        {
            List<string> rows = new List<string>();
            T2DNode start, end = doc.GetFirstNodeByPage(0, Dimention.Y);
            while (end != null)
            {
                List<TParagraph> row = doc.GetParagraphsRow(end, mergeTolerance, onlyPlainRows, out start, out end, filtered, new TTableReconstructionHints());
                if (row.Count > 0)
                {
                    Assert.Same(start.Element, row.OrderBy(r => r.Location.Top).First());
                    rows.Add(Texts(row));
                }
            }
            return rows;
        }

        [Fact]
        public void TheTreesStayOrderedAndSearchableThroughManyInsertsAndRemoves()
        {
            Random random = new Random(7);
            TDocument doc = new TIDRF().Document;
            doc.AddPage(800, 600, 40, 40);
            List<IDocumentElement> live = new List<IDocumentElement>();
            for (int i = 0; i < 300; i++)
            {
                float top = random.Next(40) * 10, left = random.Next(40) * 10;
                live.Add(random.Next(2) == 0 ? (IDocumentElement)Paragraph(doc, 0, top, left, "W" + i)
                    : doc.AddTextBox(Loc(top, left, top + random.Next(1, 100), left + random.Next(1, 100), 0)));
                if (random.Next(3) == 0)
                {
                    IDocumentElement removed = live[random.Next(live.Count)];
                    Assert.True(doc.RemoveElement(removed));
                    live.Remove(removed);
                }
            }

            foreach (Dimention d in new[] { Dimention.X, Dimention.Y })
            {
                List<IDocumentElement> walk = Walk(doc, d);
                Assert.Equal(live.OrderBy(e => e.GetHashCode()), walk.OrderBy(e => e.GetHashCode()));
                Func<IDocumentElement, float> key = e => d == Dimention.X ? e.Location.Left : e.Location.Top;
                Assert.Equal(walk.Select(key).OrderBy(v => v), walk.Select(key));
                List<IDocumentElement> back = new List<IDocumentElement>();
                for (T2DNode node = doc.GetLastNodeByPage(0, d); node != null; node = doc.GetPrevNode(node, d))
                    back.Insert(0, node.Element);
                Assert.Equal(walk, back);
            }
            for (int i = 0; i < 50; i++)
            {
                float top = random.Next(400), left = random.Next(400);
                TLocation range = Loc(top, left, top + random.Next(10, 200), left + random.Next(10, 200), 0);
                Assert.Equal(live.Where(e => doc.ContainsBound(range, e.Location)).OrderBy(e => e.GetHashCode()),
                    doc.GetElementsInLocation(range, true).OrderBy(e => e.GetHashCode()));
                Assert.Equal(live.Where(e => doc.ContainedFullyOrPartlyInBound(range, e.Location)).OrderBy(e => e.GetHashCode()),
                    doc.GetElementsInLocation(range, false).OrderBy(e => e.GetHashCode()));
            }
        }
    }
}
