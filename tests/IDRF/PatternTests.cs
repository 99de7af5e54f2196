using System.Collections.Generic;
using System.IO;
using BRIMEVEL.General;
using BRIMEVEL.IDRF;
using SupportingWebServices;
using SupportingWebServices.UtilityWS;
using Xunit;

namespace BRIMEVEL.Tests.IDRF
{
    [Collection("TDictionaryHolder")]
    public class PatternTests
    {
        /// <summary>
        /// A meta tag over the given words, laid on one line of page 0.
        /// </summary>
        static TMetaTag WordsTag(TDocument doc, float top, params string[] words)
        {
            List<IDocumentElement> elements = new List<IDocumentElement>();
            foreach (TWord word in TestDocuments.Paragraph(doc, 0, top, 50, words).Words)
                elements.Add(word);
            return doc.AddMetaTag(new TMetaTag(TestDocuments.Loc(top, 50, top + 12, 300, 0), elements, doc));
        }

        static TFRP Pattern()
        {
            TIDRF idrf = new TIDRF();
            idrf.Document.AddPage(800, 600, 40, 40);
            TFRP frp = new TFRP(new IdName(12, "Invoice"), "Invoices");
            frp.AddTag(WordsTag(idrf.Document, 60, "Invoice", "Number"), 60);
            frp.AddTag(new TTagPrimitive("Total", 40));
            return frp;
        }

        static void AssertSamePattern(TFRP expected, TFRP actual)
        {
            Assert.NotNull(actual);
            Assert.Equal(expected.Name, actual.Name);
            Assert.Equal(expected.FileType.Id, actual.FileType.Id);
            Assert.Equal(expected.FileType.Name, actual.FileType.Name);
            List<string> tags = new List<string>();
            foreach (TTagPrimitive tag in actual)
                tags.Add(tag.Text + "=" + tag.Importance);
            Assert.Equal(new[] { "Invoice Number=60", "Total=40" }, tags);
            Assert.Equal(expected.ContainsTagText("Invoice Number").Location.Top, actual.ContainsTagText("Invoice Number").Location.Top);
        }

        [Fact]
        public void APatternKeepsItsTagsThroughStreamBytesAndBase64()
        {
            TFRP frp = Pattern();

            AssertSamePattern(frp, TFRP.GetDeserializedFPN(frp.GetSerializedFPNStream()));
            AssertSamePattern(frp, TFRP.GetDeserializedFPN(frp.GetSerializedFPNBuffer()));
            AssertSamePattern(frp, TFRP.GetDeserializedFPN(frp.GetSerializedFPNBase64()));

            // A pattern that a holder listens to loads back too; the holder is not written with it.
            TDictionaryHolder holder = TDictionaryHolder.GetInstance();
            holder.ResetDHS();
            holder.AddPattern(frp);
            AssertSamePattern(frp, TFRP.GetDeserializedFPN(frp.GetSerializedFPNBuffer()));
            holder.ResetDHS();
        }

        [Fact]
        public void AChangedByteIsRefusedByTheHashOfThePattern()
        {
            byte[] buffer = Pattern().GetSerializedFPNBuffer();
            byte[] changedHash = (byte[])buffer.Clone();
            changedHash[0] ^= 0x01;
            buffer[buffer.Length - 3] ^= 0x40;

            Assert.Null(TFRP.GetDeserializedFPN(changedHash));
            Assert.Null(TFRP.GetDeserializedFPN(buffer));
            Assert.Null(TFRP.GetDeserializedFPN(string.Empty));
        }

        [Fact]
        public void ALoadedPatternWithoutNamesTakesThemFromTheUtilityService()
        {
            UtilityService service = WebServiceSingleton.WebService.UtilityService;
            service.LoadSystemObjects(new StringReader("# kind\tid\tname\nFileType\t12\tInvoice\nWorkflow\t3\tAccounts payable\n"));
            try
            {
                TDictionaryHolder holder = TDictionaryHolder.GetInstance();
                holder.ResetDHS();
                TFRP known = new TFRP(12) { Name = "Known", Workflow = new IdName(3, null) };
                TFRP unknown = new TFRP(99) { Name = "Unknown", Workflow = new IdName(4, null) };
                TFRP named = new TFRP(new IdName(12, "Own type"), "Named") { Workflow = new IdName(3, "Own flow") };
                holder.AddPattern(known);
                holder.AddPattern(unknown);
                holder.AddPattern(named);

                TDictionaryHolder loaded = TDictionaryHolder.GetDeserializedHolder(holder.GetSerializedHolderBuffer());
                Assert.Equal("Invoice", loaded.GetPattern(0).FileType.Name);
                Assert.Equal("Accounts payable", loaded.GetPattern(0).Workflow.Name);
                Assert.True(string.IsNullOrEmpty(loaded.GetPattern(1).FileType.Name));
                Assert.True(string.IsNullOrEmpty(loaded.GetPattern(1).Workflow.Name));
                Assert.Equal(99, loaded.GetPattern(1).FileType.Id);
                Assert.Equal("Own type", loaded.GetPattern(2).FileType.Name);
                Assert.Equal("Own flow", loaded.GetPattern(2).Workflow.Name);
            }
            finally
            {
                service.LoadSystemObjects(new StringReader(string.Empty));
                TDictionaryHolder.GetInstance().ResetDHS();
            }
        }

        [Fact]
        public void TagsAreFoundByHashTextAndMetaTagAndRemoved()
        {
            TIDRF idrf = new TIDRF();
            idrf.Document.AddPage(800, 600, 40, 40);
            TMetaTag invoice = WordsTag(idrf.Document, 60, "Invoice", "Number");
            TMetaTag other = WordsTag(idrf.Document, 100, "Due", "Date");
            TParagraph totalLine = TestDocuments.Paragraph(idrf.Document, 0, 140, 50, "Total");
            TMetaTag paragraphTag = new TMetaTag(totalLine.Location, new List<IDocumentElement> { totalLine }, idrf.Document);
            TMetaTag emptyTag = new TMetaTag(TestDocuments.Loc(180, 50, 190, 100, 0), null, idrf.Document);
            TFRP frp = new TFRP("Invoices");
            frp.AddTag(invoice, 60);
            TTagPrimitive total = new TTagPrimitive("Total", 40);
            frp.AddTag(total);

            Assert.Equal(60, frp.FindTag(invoice));
            Assert.Equal(-1, frp.FindTag(other));
            Assert.Equal(40, frp.FindTag(paragraphTag));
            Assert.Equal(-1, frp.FindTag(emptyTag));
            Assert.Same(total, frp.ContainsTagText("  Total "));
            Assert.Null(frp.ContainsTagText("Tot"));
            Assert.True(frp.ContainsTagByText(new TTagPrimitive("Invoice Number", 0)));
            Assert.Equal(40, frp.GetImportanceByHash(total.GetHashCode()));
            Assert.Equal(-1, frp.GetImportanceByHash(new TTagPrimitive("Total", 40).GetHashCode()));

            List<TTagPrimitive> removed = new List<TTagPrimitive>();
            frp.TagUpdateEvt += removed.Add;
            Assert.Same(total, frp.RemoveTagPrimitiveByHash(total.GetHashCode()));
            Assert.Null(frp.RemoveTagPrimitiveByHash(total.GetHashCode()));
            Assert.Equal(new[] { total }, removed);
            Assert.Null(frp.GetTagPrimitiveByHash(total.GetHashCode()));
        }
    }
}
