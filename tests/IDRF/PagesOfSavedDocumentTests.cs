using System.Collections.Generic;
using System.Linq;
using System.Text;
using BRIMEVEL.IDRF;
using Xunit;

namespace BRIMEVEL.Tests.IDRF
{
    /// <summary>
    /// Working on the pages of a saved document (divided binaries, page replacement, table
    /// deletion, single-page parsing and the page cache of a loaded document).
    /// </summary>
    public class PagesOfSavedDocumentTests
    {
        /// <summary>
        /// A page-based buffer saved without the integrity check (as TIDRF.NewClone does).
        /// </summary>
        static byte[] Saved(TIDRF idrf)
        {
            return new IDRFBinaryProcessor().GetBinaryBuffer(idrf,
                BinaryProcessorFlagsEnum.PerPageProcessing | BinaryProcessorFlagsEnum.IgnoreIntegrityCheck);
        }

        static TIDRF Load(byte[] buffer)
        {
            TIDRF idrf = new TIDRF();
            new IDRFBinaryProcessor().ParseBinaryIDRF(buffer, ref idrf, new BinaryProcessorDecoderMode(buffer));
            return idrf;
        }

        static bool Packed(TDocument doc, int page)
        {
            return doc.GetPageWithoutRestoring(page).Tree == null;
        }

        [Fact]
        public void ADividedBinaryHoldsEveryPageAndJoinsBackIntoTheDocument()
        {
            TIDRF idrf = TestDocuments.TwoPages();

            DividedBinary divided = new IDRFBinaryProcessor().BuildDividedBinary(Saved(idrf));

            Assert.True(divided.ContainsPage(0));
            Assert.True(divided.ContainsPage(1));
            Assert.False(divided.ContainsPage(2));
            Assert.Equal(TestDocuments.Describe(idrf.Document), TestDocuments.Describe(Load(divided.GetBinaryBuffer()).Document));

            DividedBinary notIdrf = new DividedBinary();
            notIdrf.BuildDividedBinary(Encoding.ASCII.GetBytes(new string('x', 100)));
            Assert.False(notIdrf.ContainsPage(0));
            Assert.Null(notIdrf.GetBinaryBuffer());
        }

        [Fact]
        public void ReplacePageWritesOnlyThatPageOfTheSource()
        {
            IDRFBinaryProcessor processor = new IDRFBinaryProcessor();
            TIDRF idrf = TestDocuments.TwoPages();
            byte[] saved = Saved(idrf);
            TIDRF edited = Load(saved);
            TestDocuments.Paragraph(edited.Document, 0, 700, 50, "NotReplaced");
            TestDocuments.Paragraph(edited.Document, 1, 700, 50, "Replaced");

            List<string> back = TestDocuments.Describe(Load(processor.ReplacePage(edited, saved, 1)).Document);
            Assert.Equal(TestDocuments.Describe(idrf.Document).Concat(TestDocuments.Describe(edited.Document).Where(line => line.EndsWith(" Replaced"))), back);

            // A buffer saved with the integrity check gets a new hash and loads with the check.
            byte[] sealedBuffer = processor.GetBinaryBuffer(idrf, BinaryProcessorFlagsEnum.PerPageProcessing);
            Assert.Equal(back, TestDocuments.Describe(Load(processor.ReplacePage(edited, sealedBuffer, 1)).Document));

            // A page past the last one is added to the end.
            edited.Document.AddPage(800, 600, 40, 40);
            TestDocuments.Paragraph(edited.Document, 2, 100, 50, "Third");
            Assert.Equal(3, Load(processor.ReplacePage(edited, sealedBuffer, 2)).Document.PagesCount);
            TIDRF grown = Load(processor.ReplacePage(edited, saved, 2));
            Assert.Equal(3, grown.Document.PagesCount);
            Assert.EndsWith(" Third", TestDocuments.Describe(grown.Document).Last());

            // Only page-based IDRF buffers are accepted.
            Assert.Null(processor.ReplacePage(edited, processor.GetBinaryBuffer(idrf, BinaryProcessorFlagsEnum.NoneSet), 1));
            Assert.Null(processor.ReplacePage(edited, new byte[100], 1));
        }

        [Fact]
        public void ReplacePageDropsTheOldTablesOfThePageWhereverTheyStand()
        {
            IDRFBinaryProcessor processor = new IDRFBinaryProcessor();
            TIDRF idrf = TestDocuments.TwoPages();
            idrf.Document.AddPage(800, 600, 40, 40);
            idrf.Document.AddTable(TestDocuments.Loc(50, 40, 200, 400, 2),
                new List<TLocation> { TestDocuments.Loc(50, 40, 200, 400, 2) }, new List<TLocation> { TestDocuments.Loc(50, 40, 200, 400, 2) });
            byte[] saved = Saved(idrf);
            TIDRF edited = Load(saved);
            TestDocuments.Paragraph(edited.Document, 1, 700, 50, "Replaced");

            TIDRF back = Load(processor.ReplacePage(edited, saved, 1));

            Assert.Equal(2, back.Document.TablesCount);
            Assert.Equal(TestDocuments.Describe(edited.Document), TestDocuments.Describe(back.Document));
        }

        [Fact]
        public void ReplacePageRangeKeepsTheChangesOfEveryPageInTheRange()
        {
            IDRFBinaryProcessor processor = new IDRFBinaryProcessor();
            byte[] saved = Saved(TestDocuments.TwoPages());
            TIDRF edited = Load(saved);
            TestDocuments.Paragraph(edited.Document, 0, 700, 50, "First");
            TestDocuments.Paragraph(edited.Document, 1, 700, 50, "Second");

            Assert.Equal(TestDocuments.Describe(edited.Document), TestDocuments.Describe(Load(processor.ReplacePageRange(edited, saved, 0, 1)).Document));
            Assert.Equal(TestDocuments.Describe(edited.Document), TestDocuments.Describe(Load(processor.ReplacePageRange(edited, saved, new List<int> { 0, 1 })).Document));
        }

        [Fact]
        public void ReplacePageDividedPutsTheEditedPageIntoTheDividedBinary()
        {
            IDRFBinaryProcessor processor = new IDRFBinaryProcessor();
            byte[] saved = new IDRFBinaryProcessor().GetBinaryBuffer(TestDocuments.TwoPages(), BinaryProcessorFlagsEnum.PerPageProcessing);
            TIDRF edited = Load(saved);
            TestDocuments.Paragraph(edited.Document, 1, 700, 50, "Replaced");
            DividedBinary divided = processor.BuildDividedBinary(saved);

            Assert.Same(divided, processor.ReplacePageDivided(edited, divided, 1));

            // The rejoined buffer carries a new hash and loads with the integrity check.
            TIDRF back = Load(divided.GetBinaryBuffer());
            Assert.Equal(TestDocuments.Describe(edited.Document).OrderBy(line => line), TestDocuments.Describe(back.Document).OrderBy(line => line));
            Assert.Null(processor.ReplacePageDivided(edited, divided, -1));
            Assert.Null(processor.ReplacePageDivided(null, divided, 1));

            // Pages that are not numbered 0, 1, 2... still join into one buffer.
            edited.Document.AddPage(800, 600, 40, 40);
            edited.Document.AddPage(800, 600, 40, 40);
            processor.ReplacePageDivided(edited, divided, 3);
            Assert.NotNull(divided.GetBinaryBuffer());
        }

        [Fact]
        public void AKeywordOfAReplacedDividedPageKeepsItsKeys()
        {
            IDRFBinaryProcessor processor = new IDRFBinaryProcessor();
            TIDRF idrf = TestDocuments.TwoPages();
            idrf.Document.AddPage(800, 600, 40, 40);
            TParagraph signed = TestDocuments.Paragraph(idrf.Document, 2, 60, 50, "Signed:", "R.Nowak");
            idrf.Document.AddKeyword(new List<TWord> { signed.Words[0] }, new List<TWord> { signed.Words[1] });
            idrf.Document.AddTable(TestDocuments.Loc(50, 300, 200, 500, 2),
                new List<TLocation> { TestDocuments.Loc(50, 300, 200, 500, 2) }, new List<TLocation> { TestDocuments.Loc(50, 300, 200, 500, 2) });
            byte[] saved = Saved(idrf);
            DividedBinary divided = processor.BuildDividedBinary(saved);

            processor.ReplacePageDivided(Load(saved), divided, 2);

            TKeyword keyword = Load(divided.GetBinaryBuffer()).Document.GetKeyword(1);
            Assert.Equal("Signed:", Assert.Single(keyword.Keys).Text);
            Assert.Equal("R.Nowak", Assert.Single(keyword.Values).Text);
        }

        [Fact]
        public void DeleteTableFromBinaryBufferTakesOutOnlyThatTable()
        {
            IDRFBinaryProcessor processor = new IDRFBinaryProcessor();
            TIDRF idrf = TestDocuments.TwoPages();
            byte[] saved = Saved(idrf);
            string table = idrf.Document.GetTable(0).Name;

            TIDRF back = Load(processor.DeleteTableFromBinaryBuffer(saved, table, 1, 1));

            Assert.Equal(0, back.Document.TablesCount);
            // A buffer saved with the integrity check gets a new hash and loads with the check.
            byte[] sealedBuffer = processor.GetBinaryBuffer(idrf, BinaryProcessorFlagsEnum.PerPageProcessing);
            Assert.Equal(0, Load(processor.DeleteTableFromBinaryBuffer(sealedBuffer, table, 1, 1)).Document.TablesCount);
            Assert.Equal(TestDocuments.Describe(idrf.Document).Where(line => !line.StartsWith("TTable ")), TestDocuments.Describe(back.Document));
            // Another name or other pages leave the buffer as it is; only page-based buffers are accepted.
            Assert.Same(saved, processor.DeleteTableFromBinaryBuffer(saved, "NoSuchTable", 1, 1));
            Assert.Same(saved, processor.DeleteTableFromBinaryBuffer(saved, table, 0, 0));
            Assert.Null(processor.DeleteTableFromBinaryBuffer(processor.GetBinaryBuffer(idrf, BinaryProcessorFlagsEnum.NoneSet), table, 1, 1));
        }

        [Fact]
        public void ParseDividedBinaryPageLoadsOnePageIntoAnEmptyDocument()
        {
            TIDRF idrf = TestDocuments.TwoPages();
            DividedBinary divided = new IDRFBinaryProcessor().BuildDividedBinary(Saved(idrf));
            IDRFBinaryProcessor reader = new IDRFBinaryProcessor();
            TIDRF part = new TIDRF();

            reader.ParseDividedBinaryRoot(divided, ref part);
            Assert.Equal(0, part.Document.PagesCount);

            reader.ParseDividedBinaryPage(divided, ref part, 1);
            List<string> pageOne = TestDocuments.Describe(idrf.Document).SkipWhile(line => !line.StartsWith("page 1")).ToList();
            Assert.Equal(new[] { "page 0 800x600" }.Concat(pageOne), TestDocuments.Describe(part.Document));
        }

        [Fact]
        public void ReleasedPagesArePackedAndComeBackWithAllTheirElements()
        {
            TIDRF idrf = TestDocuments.TwoPages();
            // An anchor over the image: the image is kept apart from the page block, and the
            // anchor finds it again only when the image is known to the parser.
            idrf.Document.AddAnchor(new List<IAnchorableType> { idrf.Document.GetImage(0) });
            TDocument doc = Load(idrf.SaveToStream().ToArray()).Document;

            doc.ReleaseAllPages(MutexProcessors.OVERRIDE_FORCE_FULL_RELEASE);

            Assert.True(Packed(doc, 0) && Packed(doc, 1));
            Assert.Equal(TestDocuments.Describe(idrf.Document), TestDocuments.Describe(doc));
        }

        [Fact]
        public void TouchingMoreThanTwentyFivePagesPacksTheOldestAgain()
        {
            TIDRF idrf = new TIDRF();
            for (int p = 0; p < 27; p++)
            {
                idrf.Document.AddPage(800, 600, 40, 40);
                TestDocuments.Paragraph(idrf.Document, p, 60, 50, "Page" + p);
            }
            TDocument doc = Load(idrf.SaveToStream().ToArray()).Document;
            doc.ReleaseAllPages(MutexProcessors.OVERRIDE_FORCE_FULL_RELEASE);

            for (int p = 0; p < TDocument.MAX_PAGECACHE_SIZE; p++)
                doc.GetPage(p);
            Assert.True(Enumerable.Range(0, TDocument.MAX_PAGECACHE_SIZE).All(p => !Packed(doc, p)) && Packed(doc, TDocument.MAX_PAGECACHE_SIZE));

            doc.GetPage(TDocument.MAX_PAGECACHE_SIZE);
            Assert.True(Packed(doc, 0) && !Packed(doc, TDocument.MAX_PAGECACHE_SIZE));

            Assert.Equal("Page0", doc.GetParagraph(0).ToString());
            Assert.True(!Packed(doc, 0) && Packed(doc, 1));
        }

        [Fact]
        public void ANamedProcessorHoldsAPageUntilItReleasesIt()
        {
            TDocument doc = Load(TestDocuments.TwoPages().SaveToStream().ToArray()).Document;
            doc.ReleaseAllPages(MutexProcessors.OVERRIDE_FORCE_FULL_RELEASE);

            doc.MutexWait(0, MutexProcessors.ReportGenerator);
            Assert.False(Packed(doc, 0));
            Assert.Equal(MutexProcessors.ReportGenerator, Assert.Single(doc.GetPageWithoutRestoring(0).Processors));
            doc.MutexRelease(0, MutexProcessors.ReportGenerator);
            Assert.False(Packed(doc, 0));
            Assert.Equal(MutexProcessors.TREE_CahcheProcessor, Assert.Single(doc.GetPageWithoutRestoring(0).Processors));

            // With auto-decompression a page read on the way is held for the processor on top.
            doc.SetAutoDecompression(MutexProcessors.ReportGenerator);
            doc.GetPage(1);
            Assert.Equal(MutexProcessors.ReportGenerator, Assert.Single(doc.GetPageWithoutRestoring(1).Processors));
            doc.ReleaseAutoDecompression(MutexProcessors.ReportGenerator);
            Assert.Equal(MutexProcessors.TREE_CahcheProcessor, Assert.Single(doc.GetPageWithoutRestoring(1).Processors));
        }

        [Fact]
        public void InjectPageAndSavedIDRFWriteTheLivePagesIntoTheBinary()
        {
            IDRFBinaryProcessor processor = new IDRFBinaryProcessor();
            byte[] saved = Saved(TestDocuments.TwoPages());
            TIDRF loaded = Load(saved);
            DividedBinary divided = processor.BuildDividedBinary(saved);
            loaded.Document.ForceSetDividedBinary(divided);
            TestDocuments.Paragraph(loaded.Document, 1, 700, 50, "Edited");
            List<string> edited = TestDocuments.Describe(loaded.Document).OrderBy(line => line).ToList();

            Assert.NotEqual(edited, TestDocuments.Describe(Load(divided.GetBinaryBuffer()).Document).OrderBy(line => line));
            loaded.Document.InjectPage(1);
            Assert.Equal(edited, TestDocuments.Describe(Load(divided.GetBinaryBuffer()).Document).OrderBy(line => line));

            TestDocuments.Paragraph(loaded.Document, 0, 700, 50, "EditedToo");
            byte[] current = loaded.Document.SavedIDRF;
            Assert.False(Packed(loaded.Document, 0) || Packed(loaded.Document, 1));
            Assert.Equal(TestDocuments.Describe(loaded.Document).OrderBy(line => line), TestDocuments.Describe(IDRFBinaryProcessor.CreateFrameIDRF(current).Document).OrderBy(line => line));

            // A document that was never saved or loaded has no saved binary.
            Assert.Null(TestDocuments.TwoPages().Document.SavedIDRF);
        }
    }
}
