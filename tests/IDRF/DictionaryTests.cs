using System.Collections.Generic;
using BRIMEVEL.General;
using BRIMEVEL.IDRF;
using Xunit;

namespace BRIMEVEL.Tests.IDRF
{
    [Collection("TDictionaryHolder")]
    public class DictionaryTests
    {
        /// <summary>
        /// A document of one page whose meta tags are the given texts, one line each; every word
        /// weighs Weight.
        /// </summary>
        static TIDRF Tagged(float Weight, params string[] texts)
        {
            TIDRF idrf = new TIDRF();
            TDocument doc = idrf.Document;
            doc.AddPage(800, 600, 40, 40);
            float top = 60;
            foreach (string text in texts)
            {
                List<IDocumentElement> words = new List<IDocumentElement>();
                foreach (TWord word in TestDocuments.Paragraph(doc, 0, top, 50, text.Split(' ')).Words)
                {
                    word.Weight = Weight;
                    words.Add(word);
                }
                doc.AddMetaTag(new TMetaTag(TestDocuments.Loc(top, 50, top + 12, 400, 0), words, doc));
                top += 40;
            }
            return idrf;
        }

        static TDictionaryHolder EmptyHolder()
        {
            TDictionaryHolder holder = TDictionaryHolder.GetInstance();
            holder.ResetDHS();
            return holder;
        }

        static string Tags(TFRP frp)
        {
            List<string> tags = new List<string>();
            foreach (TTagPrimitive tag in frp)
                tags.Add(tag.Text + "=" + tag.Importance);
            return string.Join(", ", tags);
        }

        [Fact]
        public void AHolderLearnsADocumentMatchesItAndLoadsBack()
        {
            TDictionaryHolder holder = EmptyHolder();
            TIDRF invoice = TestDocuments.SaveAndLoad(Tagged(100, "Invoice Number", "Total Due"));
            TFRP learned = holder.UpdateDictionary(invoice);
            learned.Name = "Invoices";
            learned.FileType = new IdName(12, "Invoice");
            holder.AddUXMLPair(12, "Supplier", "ACME");

            float ratio;
            Assert.Same(learned, holder.MatchBestFRP(invoice, out ratio));
            Assert.Equal(1f, ratio);
            Assert.Equal("Invoice Number=50, Total Due=50", Tags(learned));

            TDictionaryHolder loaded = TDictionaryHolder.GetDeserializedHolder(holder.GetSerializedHolderBuffer());
            Assert.Equal(1, loaded.PatternCount);
            TFRP frp = loaded.GetPattern(0);
            Assert.Equal("Invoices", frp.Name);
            Assert.Equal(12, frp.FileType.Id);
            Assert.Equal("Invoice Number=50, Total Due=50", Tags(frp));
            Assert.Equal(new[] { frp }, loaded["Total Due"].FRPs);
            Assert.Equal(5.5f, loaded["Total Due"].Compensation);
            Assert.Equal(new[] { "ACME" }, loaded.GetUXMLDictionaryForFileType(12).GetListByName("Supplier"));
            Assert.Same(loaded.GetUXMLDictionaryForFileType(12), frp.LocalUXMLDictionary);
            Assert.Same(frp, loaded.MatchBestFRP(invoice, out ratio));
            Assert.Equal(1f, ratio);

            // Words that weigh nothing give a dummy pattern of zero shares.
            Assert.Equal("Invoice Number=0", Tags(holder.BuildDummyFRP(Tagged(0, "Invoice Number"), false)));
        }

        [Fact]
        public void ASavedHolderComesBackFromEveryFormAndAChangedByteIsRefused()
        {
            TDictionaryHolder holder = EmptyHolder();
            holder.UpdateDictionary(Tagged(100, "Invoice Number")).Name = "Invoices";
            byte[] buffer = holder.GetSerializedHolderBuffer();

            Assert.Equal("Invoices", TDictionaryHolder.GetDeserializedHolder(holder.GetSerializedHolderStream()).GetPattern(0).Name);
            Assert.Equal("Invoices", TDictionaryHolder.GetDeserializedHolder(holder.GetSerializedHolderBase64()).GetPattern(0).Name);
            Assert.Null(TDictionaryHolder.GetDeserializedHolder(string.Empty));
            Assert.Equal("Invoices", new FRPBinaryProcessor().ParseBinaryDictionaryHolder(buffer).GetPattern(0).Name);

            byte[] changedHash = (byte[])buffer.Clone();
            changedHash[16] ^= 0x01;
            Assert.Null(new FRPBinaryProcessor().ParseBinaryDictionaryHolder(changedHash));
            buffer[buffer.Length - 4] ^= 0x01;
            Assert.Null(new FRPBinaryProcessor().ParseBinaryDictionaryHolder(buffer));
        }

        [Fact]
        public void PatternsAreAddedFoundReplacedAndRemoved()
        {
            TDictionaryHolder holder = EmptyHolder();
            TIDRF invoice = Tagged(100, "Invoice Number", "Total Due");
            TFRP invoices = holder.UpdateDictionary(invoice);
            invoices.Name = "Invoices";
            invoices.FileType = new IdName(12, "Invoice");
            TFRP orders = holder.UpdateDictionary(Tagged(100, "Order Number", "Total Due"));
            orders.Name = "Orders";
            orders.FileType = new IdName(14, "Order");
            TFRP manual = new TFRP(new IdName(12, "Invoice"), "Manual");
            manual.AddTag(new TTagPrimitive("Invoice Number", 100));

            Assert.Equal(3, holder.AddPattern(manual));
            Assert.Same(manual, holder.GetPatternByUniqueID(manual.UniqueID));
            Assert.Equal(3, new HashSet<int> { invoices.UniqueID, orders.UniqueID, manual.UniqueID }.Count);
            Assert.Equal(new[] { invoices, orders }, holder.GetFRPListByTag("Total Due"));
            Assert.Equal(new[] { invoices, manual }, holder.GetFRPListByTag(invoice.Document.GetMetaTag(0, Dimention.Y)));
            Assert.Equal(new[] { invoices, manual }, holder.GetFRPListByFileTypeID(12));
            Assert.True(holder.DoesMetatagExist("Order Number"));

            // Retraining reloads the pattern in place and keeps its file type.
            Assert.Same(invoices, holder.UpdateDictionary(Tagged(100, "Invoice Date", "Total Due"), invoices));
            Assert.Equal("Invoice Date=50, Total Due=50", Tags(invoices));
            Assert.Equal(12, invoices.FileType.Id);
            TFRP replacement = new TFRP(new IdName(12, "Invoice"), "Manual");
            replacement.AddTag(new TTagPrimitive("Invoice Date", 100));
            Assert.True(holder.ReplacePattern(manual, replacement));
            Assert.Equal("Invoice Date=100", Tags(manual));
            Assert.False(holder.ReplacePattern(new TFRP("Nobody"), replacement));

            // A tag's entry goes with the last pattern that holds it.
            Assert.True(holder.RemovePattern(orders));
            Assert.False(holder.RemovePattern(orders));
            Assert.Null(holder["Order Number"]);
            Assert.NotNull(holder["Total Due"]);
            Assert.True(holder.RemovePatternByUniqueID(invoices.UniqueID));
            Assert.False(holder.RemovePatternByUniqueID(invoices.UniqueID));
            Assert.Null(holder["Total Due"]);
            Assert.DoesNotContain(invoices, holder["Invoice Date"].FRPs);
            Assert.Equal(1, holder.RemoveFRPList(new List<TFRP> { manual, orders }));
            Assert.Equal(0, holder.PatternCount);
        }

        [Fact]
        public void TheBestPatternNeedsEightyPercentAndGivesWayToACloseOtherFileType()
        {
            TDictionaryHolder holder = EmptyHolder();
            holder.UpdateDictionary(Tagged(100, "Invoice Number", "Total Due", "Order Number"));
            holder.ClearPatterns();
            TFRP invoices = new TFRP(new IdName(12, "Invoice"), "Invoices");
            invoices.AddTag(new TTagPrimitive("Invoice Number", 50));
            invoices.AddTag(new TTagPrimitive("Total Due", 50));
            TFRP orders = new TFRP(new IdName(14, "Order"), "Orders");
            orders.AddTag(new TTagPrimitive("Invoice Number", 45));
            orders.AddTag(new TTagPrimitive("Total Due", 45));
            orders.AddTag(new TTagPrimitive("Order Number", 10));
            holder.AddPattern(invoices);
            holder.AddPattern(orders);
            TIDRF document = Tagged(100, "Invoice Number", "Total Due", "Note");

            float ratio;
            Assert.Same(orders, holder.MatchBestFRP(document, out ratio));
            Assert.Equal(0.9f, ratio, 3);
            orders.FileType = new IdName(12, "Invoice");
            Assert.Same(invoices, holder.MatchBestFRP(document, out ratio));
            Assert.Equal(1f, ratio, 3);
            Assert.Null(holder.MatchBestFRP(Tagged(100, "Note"), out ratio));
            Assert.Equal(0f, ratio);
        }

        [Fact]
        public void APartialDictionaryMergesBackAndTagsAreRenamed()
        {
            TDictionaryHolder holder = EmptyHolder();
            TFRP invoices = holder.UpdateDictionary(Tagged(100, "Invoice Number", "Total Due"));
            invoices.Name = "Invoices";
            invoices.FileType = new IdName(12, "Invoice");
            holder.AddUXMLPair(12, "Supplier", "ACME");
            TDictionaryHolder partial = TDictionaryHolder.GetDeserializedHolder(holder.GetPartialDictionary("Invoices").GetSerializedHolderBase64());
            Assert.Null(holder.GetPartialDictionary("Nobody"));

            holder.RemovePattern(invoices);
            holder.MergeInDictionary(TDictionaryHolder.GetDeserializedHolder(holder.GetSerializedHolderBuffer()));
            Assert.Equal(0, holder.PatternCount);
            holder.MergeInDictionary(partial);
            holder.MergeInDictionary(partial);
            Assert.Equal(1, holder.PatternCount);
            TFRP merged = holder.GetPattern(0);
            Assert.Equal("Invoices", merged.Name);
            Assert.Equal("Invoice Number=50, Total Due=50", Tags(merged));
            Assert.True(merged.UniqueID > invoices.UniqueID);
            Assert.Equal(new[] { merged }, holder["Total Due"].FRPs);
            Assert.Equal(new[] { "ACME" }, holder.GetUXMLDictionaryForFileType(12).GetListByName("Supplier"));

            holder.Rename("Total Due", "Amount Due");
            Assert.Null(holder["Total Due"]);
            Assert.Equal(new[] { merged }, holder["Amount Due"].FRPs);
            holder.Rename("Amount Due", "Invoice Number");
            Assert.Equal(new[] { merged, merged }, holder["Invoice Number"].FRPs);
            Assert.Throws<KeyNotFoundException>(() => holder.Rename("Amount Due", "Due"));
        }

        [Fact]
        public void PatternsShiftUpAndDownAndTheOrderIsRestored()
        {
            TDictionaryHolder holder = EmptyHolder();
            TFRP a = new TFRP("A"), b = new TFRP("B"), c = new TFRP("C");
            holder.AddPattern(a);
            holder.AddPattern(b);
            holder.AddPattern(c);
            System.Func<string> order = () => holder.GetPattern(0).Name + holder.GetPattern(1).Name + holder.GetPattern(2).Name;

            holder.SaveUnshiftedList();
            Assert.True(holder.ShiftDownFRP(a));
            Assert.False(holder.ShiftDownFRP(c));
            Assert.True(holder.ShiftUpFRP(c));
            Assert.False(holder.ShiftUpFRP(b));
            Assert.False(holder.ShiftUpFRP(new TFRP("X")));
            Assert.Equal("BCA", order());
            Assert.True(holder.RestoreUnshiftedState());
            Assert.Equal("ABC", order());
            Assert.False(holder.RestoreUnshiftedState());

            holder.SaveUnshiftedList();
            holder.ShiftDownFRP(a);
            holder.CommitShiftChanges();
            Assert.False(holder.RestoreUnshiftedState());
            Assert.Equal("BAC", order());
        }

        [Fact]
        public void UXMLPairsAreKeptPerFileTypeAndLoadBack()
        {
            TUXMLDictionary uxml = new TUXMLDictionary();
            uxml.AddPair(12, "Supplier", "ACME");
            uxml.AddPair(12, "Supplier", "Globex");
            uxml.AddPair(12, "Supplier", "ACME");
            uxml.AddPair(12, "Currency", null);
            uxml.AddPair(14, "Supplier", "Initech");
            TUXMLDictionary copy = (TUXMLDictionary)uxml.Clone();
            copy.AddPair(12, "Supplier", "Hooli");

            Assert.Equal(new[] { "Globex", "ACME" }, uxml.GetUXMLDictionaryByFileType(12).GetListByName("Supplier"));
            Assert.Empty(uxml.GetUXMLDictionaryByFileType(12).GetListByName("Currency"));
            Assert.Null(uxml.GetUXMLDictionaryByFileType(12).GetListByName("Total"));
            Assert.Equal(new[] { "Initech" }, uxml.GetUXMLDictionaryByFileType(14).GetListByName("Supplier"));
            Assert.Null(uxml.GetUXMLDictionaryByFileType(16));

            // A file type without a dictionary is left out on loading, and only that one.
            TDictionaryHolder holder = EmptyHolder();
            holder.ReplaceUXMLHolderEntry(12, uxml.GetUXMLDictionaryByFileType(12));
            holder.ReplaceUXMLHolderEntry(14, null);
            holder.ReplaceUXMLHolderEntry(16, copy.GetUXMLDictionaryByFileType(12));
            TDictionaryHolder loaded = TDictionaryHolder.GetDeserializedHolder(holder.GetSerializedHolderBuffer());
            Assert.Equal(new[] { "Globex", "ACME" }, loaded.GetUXMLDictionaryForFileType(12).GetListByName("Supplier"));
            Assert.Null(loaded.GetUXMLDictionaryForFileType(14));
            Assert.Equal(new[] { "Hooli", "Globex", "ACME" }, loaded.GetUXMLDictionaryForFileType(16).GetListByName("Supplier"));
        }
    }
}
