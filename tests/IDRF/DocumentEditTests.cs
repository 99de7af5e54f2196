using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using BRIMEVEL.IDRF;
using Xunit;
using static BRIMEVEL.Tests.IDRF.TestDocuments;

namespace BRIMEVEL.Tests.IDRF
{
    public class DocumentEditTests
    {
        static TDocument Pages(int count)
        {
            TDocument doc = new TIDRF().Document;
            for (int i = 0; i < count; i++)
                doc.AddPage(800, 600, 40, 40);
            return doc;
        }

        static TTable Table(TDocument doc, float top, int page)
        {
            return doc.AddTable(Loc(top, 40, top + 40, 400, page), null, null);
        }

        static void Link(params TTable[] chain)
        {
            for (int i = 1; i < chain.Length; i++)
            {
                chain[i - 1].NextSimilar = chain[i];
                chain[i].PrevSimilar = chain[i - 1];
            }
        }

        /// <summary>
        /// Runs the action on its own thread so that a loop that never ends fails the test.
        /// </summary>
        static void WithinSeconds(Action action)
        {
            Exception failure = null;
            Thread thread = new Thread(() => { try { action(); } catch (Exception e) { failure = e; } }) { IsBackground = true };
            thread.Start();
            Assert.True(thread.Join(5000), "the call did not finish");
            if (failure != null)
                throw failure;
        }

        [Fact]
        public void ACallerRemovesAndRenamesElements()
        {
            TDocument doc = TwoPages().Document;
            TParagraph invoice = doc.GetParagraph(0);
            string anchorName = doc.GetAnchor(0).Name;
            TKeyword keyword = doc.GetKeyword(0);
            string oldName = keyword.Name;

            Assert.True(doc.RemoveElement(invoice));
            doc.RemoveTable(0, Dimention.Y);
            keyword.Name = "Total";

            Assert.Equal(3, doc.ParagraphsCount);
            Assert.Equal(5, doc.WordsCount);
            Assert.Equal(0, doc.AnchorsCount);
            Assert.Null(doc.GetAnchor(anchorName));
            Assert.Equal(0, doc.TablesCount);
            Assert.Empty(doc.GetAllElementsByType(typeof(TTable)));
            Assert.DoesNotContain(invoice, doc.GetElementsInLocation(Loc(0, 0, 800, 600, 0)));
            Assert.Same(keyword, doc.GetKeyword("Total"));
            Assert.Null(doc.GetKeyword(oldName));
            Assert.Same(keyword, doc.GetKeyword(0));
        }

        [Fact]
        public void AnAnchorGoesWithItsLastMemberUnlessSomethingIsAttachedToIt()
        {
            TDocument doc = Pages(1);
            TParagraph first = Paragraph(doc, 0, 60, 50, "Invoice");
            TParagraph second = Paragraph(doc, 0, 80, 50, "Date");
            TParagraph third = Paragraph(doc, 0, 100, 50, "Due");
            TImage image = doc.AddImage(Png(20, 10, Color.Red), Loc(200, 300, 210, 320, 0));
            TAnchor pair = doc.AddAnchor(new List<IAnchorableType> { first, second });
            TAnchor overImage = doc.AddAnchor(new List<IAnchorableType> { image });
            TAnchor single = doc.AddAnchor(new List<IAnchorableType> { third });
            TTable table = Table(doc, 300, 0);
            table.UpperAnchor = overImage;
            overImage.AttachedElements.Add(table);
            Assert.Equal(Loc(60, 50, 92, 106, 0), pair.Location);
            Assert.Same(pair, first.ParentElement);
            // A dropped member list is found again by the members' names.
            pair.Elements = null;
            Assert.Equal(new IAnchorableType[] { first, second }, pair.Elements);

            // The anchor loses only this member when it has others.
            Assert.True(doc.RemoveElement(first));
            Assert.Equal(new IAnchorableType[] { second }, pair.Elements);
            // Without removeAnchors the last member goes and the anchor stays.
            Assert.True(doc.RemoveElement(second, false));
            Assert.Same(pair, doc.GetAnchor(pair.Name));

            // An anchor that a table hangs on keeps its last member and itself.
            Assert.False(doc.RemoveElement(image));
            Assert.False(doc.RemoveElement(overImage));
            Assert.Equal(1, doc.ImagesCount);
            Assert.Same(overImage, doc.GetAnchor(overImage.Name));

            // Removing the table frees the anchor; holding no paragraph, it goes with the table.
            Assert.True(doc.RemoveElement(table));
            Assert.Null(doc.GetAnchor(overImage.Name));
            Assert.Null(image.ParentElement);
            Assert.Equal(1, doc.ImagesCount);

            // An anchor over a paragraph stays when the table attached to it is removed.
            TTable below = Table(doc, 500, 0);
            below.LowerAnchor = single;
            single.AttachedElements.Add(below);
            Assert.True(doc.RemoveElement(below));
            Assert.Same(single, doc.GetAnchor(single.Name));
            Assert.Empty(single.AttachedElements);

            // Removing an anchor hands its members back to the anchor's own parent.
            Assert.True(doc.RemoveElement(single));
            Assert.Null(third.ParentElement);
            Assert.Equal(1, doc.AnchorsCount);
        }

        [Fact]
        public void EachKindIsRemovedByItsIndexAndGivesItsWordsBack()
        {
            TDocument doc = TwoPages().Document;
            TParagraph total = doc.GetParagraph(1);
            TKeyword keyword = doc.GetKeyword(0);

            doc.RemoveKeyword(0, Dimention.Y);
            Assert.Same(total, total.Words[0].ParentElement);
            Assert.Null(doc.GetKeyword(keyword.Name));

            // A word taken by a keyword keeps its keyword when its paragraph is removed.
            TKeyword again = doc.AddKeyword(new List<TWord> { total.Words[0] }, new List<TWord>());
            doc.RemoveParagraph(1, Dimention.X);
            Assert.Same(again, total.Words[0].ParentElement);
            Assert.Null(total.Words[1].ParentElement);
            Assert.Equal(new[] { 3, 5, 2 }, new[] { doc.ParagraphsCount, doc.WordsCount, doc.GetWordsCountForPage(0) });

            doc.RemoveImage(0, Dimention.Y);
            doc.RemoveTextBox(0, Dimention.Y);
            doc.RemoveGraph(0, Dimention.Y);
            doc.RemoveMetaTag(0, Dimention.Y);
            doc.RemoveTable(0, Dimention.X);
            Assert.Equal(new[] { 0, 0, 0, 0, 0 }, new[] { doc.ImagesCount, doc.TextBoxsCount, doc.GraphsCount, doc.MetaTagsCount, doc.TablesCount });
            Assert.Equal(new[] { "TImage_0", "TTextBox_0", "TGraph_0", "TMetaTag_0", "TTable_0" },
                new[] { doc.RemovedNames.Find(n => n.StartsWith("TImage")), doc.RemovedNames.Find(n => n.StartsWith("TTextBox")),
                    doc.RemovedNames.Find(n => n.StartsWith("TGraph")), doc.RemovedNames.Find(n => n.StartsWith("TMetaTag")),
                    doc.RemovedNames.Find(n => n.StartsWith("TTable")) });
            Assert.False(doc.RemoveElement(null));
        }

        [Fact]
        public void RenamingKeepsTheNameIndexAndThePoolOfFreedNamesInStep()
        {
            TDocument doc = Pages(1);
            TTable first = Table(doc, 100, 0), second = Table(doc, 200, 0);

            first.Name = "Items";
            Assert.Same(first, doc.GetTable("Items"));
            Assert.Null(doc.GetTable("TTable_0"));
            Assert.Contains("TTable_0", doc.RemovedNames);
            Assert.True(doc.ChangeName(second, "Totals"));
            Assert.Same(second, doc.GetTable("Totals"));

            // A name taken from the pool by a rename is no longer offered to new tables.
            second.Name = "TTable_0";
            Assert.Same(second, doc.GetTable("TTable_0"));
            Assert.DoesNotContain("TTable_0", doc.RemovedNames);
            TTable third = Table(doc, 300, 0);
            Assert.NotEqual("TTable_0", third.Name);
            Assert.Equal(3, doc.GetAllElementsByType(typeof(TTable)).Count);
        }

        [Fact]
        public void SimilarTablesAreNamedAfterTheFirstOfTheirChain()
        {
            TDocument doc = Pages(2);
            TTable head = Table(doc, 100, 0), second = Table(doc, 100, 1), third = Table(doc, 300, 1);
            Link(head, second, third);

            head.Name = "Items";
            Assert.Equal(new[] { "Items_Similar1", "Items_Similar2" }, new[] { second.Name, third.Name });
            Assert.Same(third, doc.GetTable("Items_Similar2"));
            Assert.Same(second, third.PrevSimilar);
            Assert.Equal(1, doc.GetTableCount(false, true));
            Assert.Equal(3, doc.GetTableCount(true, true));

            // A table put into the middle of the chain takes its place and the later ones move on.
            TTable inserted = Table(doc, 200, 1);
            Link(head, inserted, second);
            WithinSeconds(() => head.ChangeSimilarName(head.Name));
            Assert.Equal(new[] { "Items_Similar1", "Items_Similar2", "Items_Similar3" }, new[] { inserted.Name, second.Name, third.Name });
            foreach (TTable table in new[] { inserted, second, third })
                Assert.Same(table, doc.GetTable(table.Name));
            Assert.Same(third, second.NextSimilar);

            // Removing the first table removes the whole chain.
            TTable other = Table(doc, 500, 1);
            Assert.True(doc.RemoveElement(head));
            Assert.Equal(new IDocumentElement[] { other }, doc.GetAllElementsByType(typeof(TTable)));
            Assert.Equal(1, doc.TablesCount);
        }

        [Fact]
        public void ATableOverSeveralPagesIsRenamedAndRemovedOnEachOfThem()
        {
            TDocument doc = Pages(3);
            TTable table = doc.AddTable(new TLocation(500, 40, 300, 400, 0, 2), null, null);

            table.Name = "Big";
            Assert.Equal("Big", doc.GetPage(1).MultiPageTable.ElementName);
            Assert.Equal("Big", doc.GetPage(2).MultiPageTable.ElementName);
            Assert.Equal(new IDocumentElement[] { table }, doc.GetElementsOnPage(2));

            doc.ChangeMiddleElementName(table, "Other");
            Assert.Equal("Other", doc.GetPage(2).MultiPageTable.ElementName);
            doc.ChangeMiddleElementName(table, "Big");

            Assert.True(doc.RemoveElement(table));
            Assert.Null(doc.GetPage(1).MultiPageTable);
            Assert.Null(doc.GetPage(2).MultiPageTable);
            Assert.Empty(doc.GetElementsOnPage(2));
        }
    }
}
