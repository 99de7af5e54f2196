using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using BRIMEVEL.IDRF;
using Xunit;
using static BRIMEVEL.Tests.IDRF.TestDocuments;

namespace BRIMEVEL.Tests.IDRF
{
    public class DocumentBuildTests
    {
        [Fact]
        public void ADocumentBuiltByItsCallerHoldsEveryKindOfElement()
        {
            TIDRF idrf = new TIDRF();
            TDocument doc = idrf.Document;
            doc.AddPage(800, 600, 40, 50);
            doc.AddPage(800, 600, 40, 50);

            TParagraph title = Paragraph(doc, 0, 60, 50, "Invoice", "Number");
            TParagraph total = Paragraph(doc, 0, 100, 50, "Total", "120.00");
            TKeyword keyword = doc.AddKeyword(new List<TWord> { total.Words[0] }, new List<TWord> { total.Words[1] });
            TImage image = doc.AddImage(Png(20, 10, Color.Red), Loc(200, 300, 210, 320, 0));
            TAnchor anchor = doc.AddAnchor(new List<IAnchorableType> { title });
            TTextBox textBox = doc.AddTextBox(Loc(300, 50, 340, 250, 0));
            TTable table = doc.AddTable(Loc(50, 40, 200, 400, 1),
                new List<TLocation> { Loc(50, 40, 80, 400, 1), Loc(80, 40, 200, 400, 1) },
                new List<TLocation> { Loc(50, 40, 200, 200, 1), Loc(50, 200, 200, 400, 1) });
            TGraph graph = doc.AddGraph(Loc(300, 50, 400, 250, 1));
            TParagraph note = Paragraph(doc, 1, 500, 50, "Note");
            TMetaTag meta = doc.AddMetaTag(new TMetaTag(note.Location.Clone() as TLocation, new List<IDocumentElement> { note }, doc));

            Assert.Equal(2, doc.PagesCount);
            Assert.Equal(3, doc.ParagraphsCount);
            Assert.Equal(5, doc.WordsCount);
            Assert.Equal(4, doc.GetWordsCountForPage(0));
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 1, 1 }, new[] { doc.KeywordsCount, doc.ImagesCount, doc.AnchorsCount,
                doc.TextBoxsCount, doc.TablesCount, doc.GraphsCount, doc.MetaTagsCount });

            Assert.Equal("Total", keyword.ToString());
            Assert.Equal("120.00", keyword.ValueString);
            Assert.Equal(Loc(100, 50, 112, 144, 0), keyword.Location);
            Assert.Same(keyword, total.Words[0].ParentElement);
            Assert.Same(total, total.Words[0].ParentParagraph);
            Assert.Same(anchor, title.ParentElement);
            Assert.Equal(title.Location, anchor.Location);
            Assert.Equal(2, table.Rows.Count);

            Assert.Same(keyword, doc.GetKeyword(keyword.Name));
            Assert.Same(image, doc.GetImage(image.Name));
            Assert.Same(anchor, doc.GetAnchor(anchor.Name));
            Assert.Same(textBox, doc.GetTextBox(textBox.Name));
            Assert.Same(table, doc.GetTable(table.Name));
            Assert.Same(graph, doc.GetGraph(graph.Name));
            Assert.Same(meta, doc.GetMetaTag(meta.Name));
            Assert.Same(note, doc.GetParagraph(note.Name));

            // A copy of a word keeps its name and font.
            title.Words[0].FontName = "Arial";
            title.Words[0].FontSize = 11;
            TWord copy = title.Words[0].Clone();
            Assert.Equal(new object[] { title.Words[0].Name, "Arial", 11 }, new object[] { copy.Name, copy.FontName, copy.FontSize });
        }

        [Fact]
        public void PagesComeFromAddPageAddClosedPageOrAnElementOneBeyondTheLastPage()
        {
            TDocument doc = new TIDRF().Document;
            TPage open = doc.AddPage(800, 600, 40, 50);
            TPage closed = doc.AddClosedPage(700, 500, 30, 60);

            Assert.Equal(new[] { 0, 1 }, new[] { open.Index, closed.Index });
            Assert.NotNull(open.Tree);
            Assert.Null(closed.Tree);
            Assert.Equal(new float[] { 700, 500, 0, 30, 640, 700 }, new[] { closed.Height, closed.Width,
                closed.Header.Location.Top, closed.Header.Location.Bottom, closed.Footer.Location.Top, closed.Footer.Location.Bottom });
            Assert.Equal(new float[] { 40, 750, 800 }, new[] { open.Header.Location.Bottom, open.Footer.Location.Top, open.Footer.Location.Bottom });

            // A page with an existing index replaces that page; one further away is ignored.
            TPage replacement = new TPage(doc, 1);
            doc.AddPage(replacement);
            doc.AddPage(new TPage(doc, 5));
            Assert.Equal(2, doc.PagesCount);
            Assert.Same(replacement, doc.GetPageWithoutRestoring(1));

            // An element on the page just after the last one opens that page.
            TParagraph paragraph = Paragraph(doc, 2, 60, 50, "Late");
            Assert.Equal(3, doc.PagesCount);
            Assert.Same(paragraph, doc.GetParagraph(0));
            Assert.Equal(1, doc.GetPage(2).ElementCounts.ParagraphsCount);
        }

        [Fact]
        public void ElementNamesStayUniqueAndFreedNamesAreReused()
        {
            TDocument doc = new TIDRF().Document;
            doc.AddPage(800, 600, 40, 40);

            // Two tables built before either is added are offered the same name; the second is
            // renamed when it is added.
            TTable first = new TTable(Loc(100, 40, 200, 400, 0), null, null, doc);
            TTable second = new TTable(Loc(300, 40, 400, 400, 0), null, null, doc);
            Assert.Equal("TTable_0", first.Name);
            Assert.Equal("TTable_0", second.Name);
            doc.AddTable(first);
            doc.AddTable(second);
            Assert.NotEqual(first.Name, second.Name);
            Assert.True(doc.ContainsName(first.Name) && doc.ContainsName(second.Name));
            Assert.Same(second, doc.GetTable(second.Name));

            Assert.Equal("TGraph_0", doc.GetNewName(new TGraph(Loc(500, 40, 600, 400, 0), doc)));
            Assert.Equal("TKeyword_0", doc.AddKeyword(Loc(650, 40, 660, 100, 0)).Name);

            // Paragraphs get a generated unique name but are kept out of the name index.
            TParagraph paragraph = Paragraph(doc, 0, 60, 50, "Name");
            Assert.Null(doc.GetNewName(paragraph));
            Assert.StartsWith(TParagraph.IndexingNamePrefix, paragraph.Name);
            Assert.NotEqual(paragraph.Name, Paragraph(doc, 0, 80, 50, "Name").Name);
            Assert.False(doc.ContainsName(paragraph.Name));
            Assert.Same(paragraph, doc.GetIDocumentElement(paragraph.Name));

            // A removed element's name goes back to the pool and the next element of its kind takes it.
            Assert.True(doc.RemoveElement(first));
            Assert.False(doc.ContainsName("TTable_0"));
            Assert.Equal("TTable_0", doc.GetNewName(new TTable(Loc(0, 0, 10, 10, 0), null, null, doc)));
            TTable third = doc.AddTable(Loc(450, 40, 480, 400, 0), null, null);
            Assert.Equal("TTable_0", third.Name);
            Assert.DoesNotContain("TTable_0", doc.RemovedNames);
        }

        [Fact]
        public void AddRefusesElementsItCannotPlace()
        {
            TDocument doc = new TIDRF().Document;
            doc.AddPage(800, 600, 40, 40);
            doc.AddPage(800, 600, 40, 40);
            TParagraph onFirst = Paragraph(doc, 0, 60, 50, "One");
            TParagraph onSecond = Paragraph(doc, 1, 60, 50, "Two");

            Assert.Null(doc.AddImage(Png(20, 10, Color.Red), Loc(200, 300, 201, 320, 0)));
            Assert.Null(doc.AddImage(new PNGMemoryStream(new byte[0]), Loc(200, 300, 210, 320, 0)));
            Assert.Null(doc.AddAnchor(new List<IAnchorableType> { onFirst, onSecond }));
            Assert.Null(doc.AddParagraph(new List<TWord>()));
            Assert.Null(doc.AddKeyword(new List<TWord>(), new List<TWord> { onFirst.Words[0] }));
            Assert.Equal(new[] { 0, 0, 0, 2 }, new[] { doc.ImagesCount, doc.AnchorsCount, doc.KeywordsCount, doc.ParagraphsCount });

            // Null members are dropped from an anchor.
            TAnchor anchor = doc.AddAnchor(new List<IAnchorableType> { onFirst, null });
            Assert.Single(anchor.Elements);
        }

        [Fact]
        public void DocumentPropertiesKeepTheFirstValueOfAKey()
        {
            TDocument doc = new TIDRF().Document;

            Assert.True(doc.AddDocumentProperty(new DocumentProperty("Author", "Ann")));
            Assert.False(doc.AddDocumentProperty(new DocumentProperty("Author", "Bob")));
            Assert.False(doc.AddDocumentProperty(new DocumentProperty("", "x")));
            Assert.False(doc.AddDocumentProperty(null));
            Assert.False(doc.AddDocumentProperties(new[] { new DocumentProperty("Title", "Bill"), new DocumentProperty("Author", "Cid") }));

            Assert.Equal("Ann", doc.GetDocumentProperty("Author").Value);
            Assert.Equal("Bill", doc.GetDocumentProperty("Title").Value);
            Assert.Null(doc.GetDocumentProperty("Missing"));
            Assert.Equal(new[] { "Author", "Title" }, doc.GetDocumentPropertyNames());
            Assert.Equal(2, doc.GetDocumentProperties().Length);
        }

        [Fact]
        public void MetadataRecordsTheCulturesOfTheCreatingThread()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture, uiCulture = Thread.CurrentThread.CurrentUICulture;
            TIDRF idrf;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
                idrf = new TIDRF();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = uiCulture;
            }

            Assert.Equal(2, idrf.Metadata.ElementCount);
            Assert.Equal("SourceSystemLocale", idrf.Metadata[0].Name);
            Assert.Equal("de-DE", idrf.Metadata[0].Value);
            Assert.Equal("SourceSystemUILocale", idrf.Metadata[1].Name);
            Assert.Equal("fr-FR", idrf.Metadata[1].Value);
            Assert.False(idrf.Metadata[0].IsUserDefined);
        }
    }
}
