using System;
using System.Collections.Generic;
using System.Reflection;
using BRIMEVEL.IDRF;
using Xunit;

namespace BRIMEVEL.Tests.IDRF
{
    public class ReconstructionHintsTests
    {
        // ---- helpers -------------------------------------------------------------------------

        /// <summary>
        /// Calls the library's internal FromArray(byte[], IDRFBinaryProcessor) of a hints class,
        /// the reader its owners (keyword, table, graph, conditions) call on loading.
        /// </summary>
        static T Read<T>(byte[] buffer) where T : class
        {
            MethodInfo read = typeof(T).GetMethod("FromArray", BindingFlags.NonPublic | BindingFlags.Static, null,
                new[] { typeof(byte[]), typeof(IDRFBinaryProcessor) }, null);
            return read.Invoke(null, new object[] { buffer, new IDRFBinaryProcessor() }) as T;
        }

        /// <summary>
        /// A record in the hints' layout: a 20-byte header (tag, data length, 0, 0, 0), then
        /// elements of tag, length and data.
        /// </summary>
        class Record
        {
            readonly List<byte> m_data = new List<byte>();

            public Record Add(int tag, byte[] data)
            {
                m_data.AddRange(BitConverter.GetBytes(tag));
                m_data.AddRange(BitConverter.GetBytes(data.Length));
                m_data.AddRange(data);
                return this;
            }

            public Record Int(int tag, int value) { return Add(tag, BitConverter.GetBytes(value)); }
            public Record Float(int tag, float value) { return Add(tag, BitConverter.GetBytes(value)); }
            public Record Bool(int tag, bool value) { return Add(tag, BitConverter.GetBytes(value)); }
            public Record Text(int tag, string value) { return Add(tag, System.Text.Encoding.Unicode.GetBytes(value)); }

            public byte[] ToArray(int header)
            {
                List<byte> all = new List<byte>();
                all.AddRange(BitConverter.GetBytes(header));
                all.AddRange(BitConverter.GetBytes(m_data.Count));
                all.AddRange(new byte[12]);
                all.AddRange(m_data);
                return all.ToArray();
            }
        }

        static void AssertTolerance(float left, float top, float right, float bottom, float centering, TTolerance t)
        {
            Assert.Equal(new[] { left, top, right, bottom, centering }, new[] { t.Left, t.Top, t.Right, t.Bottom, t.Centering });
        }

        static void AssertBoundaries(float left, float top, float right, float bottom, TCreationBoundaries b)
        {
            Assert.Equal(new[] { left, top, right, bottom }, new[] { b.Left, b.Top, b.Right, b.Bottom });
        }

        // ---- keyword hints -------------------------------------------------------------------

        [Fact]
        public void KeywordHintsSetOnAKeywordComeBackWhenTheDocumentIsSavedAndLoaded()
        {
            TIDRF idrf = TestDocuments.TwoPages();
            TKeyword keyword = idrf.Document.GetKeyword(0);
            TKeywordReconstructionHints hints = new TKeywordReconstructionHints();
            hints.DRPKeywordDelimiters = new[] { "=", "->" };
            hints.DRPKeywordIgnoreList = new[] { "mailto:" };
            hints.DRPKeywordSearchBelow = false;
            hints.Tolerance = new TTolerance(1.5f, 2.5f, 3.5f, 4.5f, 5.5f);
            hints.DRPKeywordKeyMaxWordCount = 7;
            hints.DRPKeywordAllowKeyBeginWithNumber = true;
            hints.CreationMethod = TKeywordCreationMethod.Vertical;
            hints.CreationBoundaries = new TCreationBoundaries(10, 20, 300, 400);
            hints.IsMandatory = true;
            keyword.ReconstructionHints = hints;

            TKeywordReconstructionHints back = TestDocuments.SaveAndLoad(idrf).Document
                .GetKeyword(keyword.Name).ReconstructionHints as TKeywordReconstructionHints;

            Assert.NotNull(back);
            Assert.Equal(new[] { "=", "->" }, back.DRPKeywordDelimiters);
            Assert.Equal(new[] { "mailto:" }, back.DRPKeywordIgnoreList);
            Assert.False(back.DRPKeywordSearchBelow);
            AssertTolerance(1.5f, 2.5f, 3.5f, 4.5f, 5.5f, back.Tolerance);
            Assert.Equal(7, back.DRPKeywordKeyMaxWordCount);
            Assert.True(back.DRPKeywordAllowKeyBeginWithNumber);
            Assert.Equal(TKeywordCreationMethod.Vertical, back.CreationMethod);
            AssertBoundaries(10, 20, 300, 400, back.CreationBoundaries);
            Assert.True(back.IsMandatory);
            Assert.Equal(new Version(1, 4, 2, 0), back.Version);
        }

        [Fact]
        public void KeywordHintsDefaultsAndACloneThatSharesNothing()
        {
            TKeywordReconstructionHints hints = new TKeywordReconstructionHints();
            Assert.Equal(new[] { ":", ":=" }, hints.DRPKeywordDelimiters);
            Assert.Equal(new[] { "http://", "https://", "ftp://", "www.", ":\\", ":/" }, hints.DRPKeywordIgnoreList);
            Assert.True(hints.DRPKeywordSearchBelow);
            AssertTolerance(15, 4, 15, 4, 10, hints.Tolerance);
            Assert.Equal(5, hints.DRPKeywordKeyMaxWordCount);
            Assert.False(hints.DRPKeywordAllowKeyBeginWithNumber);
            Assert.False(hints.IsMandatory);
            Assert.Equal(new Version(1, 4, 2, 0), hints.Version);

            hints.CreationMethod = TKeywordCreationMethod.Separated;
            hints.CreationBoundaries = new TCreationBoundaries(1, 2, 3, 4);
            hints.IsMandatory = true;
            TKeywordReconstructionHints clone = hints.Clone() as TKeywordReconstructionHints;
            Assert.Equal(hints.DRPKeywordDelimiters, clone.DRPKeywordDelimiters);
            Assert.NotSame(hints.DRPKeywordDelimiters, clone.DRPKeywordDelimiters);
            Assert.NotSame(hints.DRPKeywordIgnoreList, clone.DRPKeywordIgnoreList);
            Assert.Equal(TKeywordCreationMethod.Separated, clone.CreationMethod);
            AssertBoundaries(1, 2, 3, 4, clone.CreationBoundaries);
            Assert.True(clone.IsMandatory);
            Assert.Equal(hints.Version, clone.Version);
            Assert.NotSame(hints.Version, clone.Version);
            clone.DRPKeywordDelimiters[0] = "#";
            Assert.Equal(":", hints.DRPKeywordDelimiters[0]);
        }

        [Fact]
        public void KeywordHintsReadAnOlderBufferWithIntegerTolerancesAndNoVersion()
        {
            // Tags of the older layout, as TKeywordReconstructionHints.FromArray accepts them:
            // tolerances and boundaries as Int32, no version elements.
            byte[] old = new Record()
                .Text(151060480, "::")
                .Bool(151191552, false)
                .Int(151257344, 6).Int(151257600, 7).Int(151257856, 8).Int(151258112, 9).Int(151258368, 11)
                .Int(151322624, 3)
                .Int(151453696, (int)TKeywordCreationMethod.Singlerows)
                .Int(151519488, 100).Int(151519744, 50).Int(151520000, 200).Int(151520256, 250)
                .Bool(151584768, true)
                .Bool(151388160, true)
                .ToArray(150994944);

            TKeywordReconstructionHints hints = Read<TKeywordReconstructionHints>(old);

            Assert.NotNull(hints);
            Assert.Equal(new[] { "::" }, hints.DRPKeywordDelimiters);
            Assert.Empty(hints.DRPKeywordIgnoreList);
            Assert.False(hints.DRPKeywordSearchBelow);
            AssertTolerance(7, 6, 9, 8, 11, hints.Tolerance);
            Assert.Equal(3, hints.DRPKeywordKeyMaxWordCount);
            Assert.Equal(TKeywordCreationMethod.Singlerows, hints.CreationMethod);
            AssertBoundaries(50, 100, 250, 200, hints.CreationBoundaries);
            Assert.True(hints.IsMandatory);
            Assert.True(hints.DRPKeywordAllowKeyBeginWithNumber);
            Assert.Equal(new Version(1, 3, 5, 0), hints.Version);

            // A written buffer with another header tag, or one missing a required field, is refused.
            byte[] written = new TKeywordReconstructionHints().ToArray();
            Assert.NotNull(Read<TKeywordReconstructionHints>(written));
            written[0] ^= 1;
            Assert.Null(Read<TKeywordReconstructionHints>(written));
            Assert.Null(Read<TKeywordReconstructionHints>(new Record().Bool(151191552, true).ToArray(150994944)));
        }

        // ---- table hints ---------------------------------------------------------------------

        [Fact]
        public void TableHintsSetOnATableComeBackWhenTheDocumentIsSavedAndLoaded()
        {
            TIDRF idrf = TestDocuments.TwoPages();
            TTable table = idrf.Document.GetTable(0);
            TTableReconstructionHints hints = new TTableReconstructionHints(0);
            hints.MaxRowDistanceCoeff = 3.25f;
            hints.IgnorableSubStrings = new[] { "~~" };
            hints.FilteredSubStrings = new[] { "Page", "", "Total" };
            hints.MinRowsCount = 4;
            hints.MaxMergeAlignedRowsCount = 11;
            hints.MaxMergeUnAlignedRowsCount = 5;
            hints.TableWithoutHeaderAllowed = true;
            hints.Tolerance = new TTolerance(1, 2, 3, 4, 5.5f);
            hints.IsMandatory = true;
            hints.TableBordersProcessorTolerance = 6.5f;
            hints.TableBordersProcessorThreshold = 12;
            hints.CreationMethod = TTableCreationMethod.ForcedHeader;
            hints.CreationBoundaries = new TCreationBoundaries(40, 50, 400, 200);
            hints.Modifications.Add(new ModifiedCommands(TableCommands.MOVECOL, 1, 120.5f));
            hints.SimilarMaxDistance = 90;
            hints.SearchSimilar = true;
            hints.HorizontallyBound = true;
            hints.HeaderApproximation = true;
            hints.MaxVerifiedColMergeCount = 3;
            hints.MaxProblematicColMergeCount = 4;
            hints.HeaderRowsCount = 2;
            hints.RowMergeAllowed = false;
            hints.MaintainOriginalCells = false;
            hints.UseByBorderInAutomatic = false;
            hints.LockByColCount = true;
            hints.LockByRowCount = true;
            hints.BorderColor = new CustomColor("Red");
            table.ReconstructionHints = hints;

            TTableReconstructionHints back = TestDocuments.SaveAndLoad(idrf).Document
                .GetTable(table.Name).ReconstructionHints as TTableReconstructionHints;

            Assert.NotNull(back);
            Assert.Equal(3.25f, back.MaxRowDistanceCoeff);
            Assert.Equal(new[] { "~~" }, back.IgnorableSubStrings);
            Assert.Equal(new[] { "Page", "Total" }, back.FilteredSubStrings);
            Assert.Equal(4, back.MinRowsCount);
            Assert.Equal(11, back.MaxMergeAlignedRowsCount);
            Assert.Equal(5, back.MaxMergeUnAlignedRowsCount);
            Assert.True(back.TableWithoutHeaderAllowed);
            AssertTolerance(1, 2, 3, 4, 5.5f, back.Tolerance);
            Assert.True(back.IsMandatory);
            Assert.Equal(6.5f, back.TableBordersProcessorTolerance);
            Assert.Equal(12, back.TableBordersProcessorThreshold);
            Assert.Equal(-1.0f, back.MinimumColumnFillRatio);
            Assert.Equal(0.7f, back.MinimumTableFillRatio);
            Assert.Equal(TTableCreationMethod.ForcedHeader, back.CreationMethod);
            AssertBoundaries(40, 50, 400, 200, back.CreationBoundaries);
            Assert.Equal(new[] { new ModifiedCommands(TableCommands.MOVECOL, 1, 120.5f) }, back.Modifications.Actions);
            Assert.Equal(90, back.SimilarMaxDistance);
            Assert.True(back.SearchSimilar);
            Assert.True(back.HorizontallyBound);
            Assert.True(back.HeaderApproximation);
            Assert.Equal(3, back.MaxVerifiedColMergeCount);
            Assert.Equal(4, back.MaxProblematicColMergeCount);
            Assert.Equal(2, back.HeaderRowsCount);
            Assert.False(back.RowMergeAllowed);
            Assert.False(back.MaintainOriginalCells);
            Assert.False(back.UseByBorderInAutomatic);
            Assert.True(back.LockByColCount);
            Assert.True(back.LockByRowCount);
            Assert.True(back.LockBordersColor);
            Assert.Equal("Red", back.BorderColor.ColorName);
            Assert.Equal(new Version(1, 6, 1, 0), back.Version);
        }

        [Fact]
        public void TableHintsDefaultsByStrictnessCloneAndBorderColourLock()
        {
            // Strictness sets the fill ratios and the minimum row count; everything else is shared.
            float[][] expected = { new[] { -1f, 0.7f, 1 }, new[] { 1.5f, 0.6f, 1 }, new[] { 2f, 0.6f, 3 }, new[] { 2f, 0.5f, 3 } };
            for (int strictness = 0; strictness < 4; strictness++)
            {
                TTableReconstructionHints h = new TTableReconstructionHints(strictness);
                Assert.Equal(expected[strictness], new[] { h.MinimumColumnFillRatio, h.MinimumTableFillRatio, h.MinRowsCount });
                Assert.Equal(2.35f, h.MaxRowDistanceCoeff);
                Assert.Equal(new[] { "****", "===", "---" }, h.IgnorableSubStrings);
                AssertTolerance(4, 8, 4, 2, 5, h.Tolerance);
                Assert.Equal(-1, h.HeaderRowsCount);
                Assert.True(h.BorderColor.IsAnyColor());
                Assert.Equal(new Version(1, 6, 1, 0), h.Version);
            }
            Assert.Equal(1.5f, new TTableReconstructionHints().MinimumColumnFillRatio);

            // A specific colour locks the border colour, "all colours" unlocks it, and unlocking
            // by hand drops the chosen colour.
            TTableReconstructionHints hints = new TTableReconstructionHints();
            hints.BorderColor = new CustomColor("Blue");
            Assert.True(hints.LockBordersColor);
            hints.LockBordersColor = false;
            Assert.True(hints.BorderColor.IsAnyColor());
            hints.BorderColor = new CustomColor("Blue");
            hints.BorderColor = new CustomColor(CustomColor.AllColors);
            Assert.False(hints.LockBordersColor);

            hints.BorderColor = new CustomColor("Green");
            hints.KeyColumn = 2;
            hints.Modifications.Add(new ModifiedCommands(TableCommands.ADDCOL, 0));
            hints.HeaderRowsCount = 3;
            TTableReconstructionHints clone = hints.Clone() as TTableReconstructionHints;
            Assert.Equal(hints.IgnorableSubStrings, clone.IgnorableSubStrings);
            Assert.NotSame(hints.IgnorableSubStrings, clone.IgnorableSubStrings);
            Assert.NotSame(hints.Modifications, clone.Modifications);
            Assert.Equal(hints.Modifications.Actions, clone.Modifications.Actions);
            Assert.Equal(3, clone.HeaderRowsCount);
            Assert.Equal(2, clone.KeyColumn);
            Assert.True(clone.LockBordersColor);
            Assert.Equal("Green", clone.BorderColor.ColorName);
            clone.Modifications.Add(new ModifiedCommands(TableCommands.ADDCOL, 1));
            Assert.Single(hints.Modifications.Actions);
        }

        [Fact]
        public void TableHintsReadAnOlderBufferWithIntegerTolerancesAndNoLaterFields()
        {
            // A buffer of the fields every version wrote, with the older Int32 tolerance and
            // boundary tags and nothing added after them: no version, colour or 1.6 fields.
            byte[] old = new Record()
                .Float(0x0D010100, 2.0f)
                .Text(0x0D020000, "***")
                .Int(0x0D040000, 2).Int(0x0D050000, 8).Int(0x0D060000, 3)
                .Bool(0x0D070000, true)
                .Int(0x0D080000, 5).Int(0x0D090000, 6).Int(0x0D0A0000, 7).Int(0x0D0B0000, 8).Int(0x0D0C0000, 9)
                .Bool(0x0D0D0000, false)
                .Float(0x0D0E0100, 4.0f).Int(0x0D0F0000, 1)
                .Float(0x0D100100, 1.25f)
                .Int(0x0D110000, (int)TTableCreationMethod.Automatic)
                .Int(0x0D120000, 30).Int(0x0D130000, 20).Int(0x0D140000, 300).Int(0x0D150000, 500)
                .ToArray(0x0D000000);

            TTableReconstructionHints hints = Read<TTableReconstructionHints>(old);

            Assert.NotNull(hints);
            Assert.Equal(2.0f, hints.MaxRowDistanceCoeff);
            Assert.Equal(new[] { "***" }, hints.IgnorableSubStrings);
            Assert.Equal(new[] { 2, 8, 3 }, new[] { hints.MinRowsCount, hints.MaxMergeAlignedRowsCount, hints.MaxMergeUnAlignedRowsCount });
            Assert.True(hints.TableWithoutHeaderAllowed);
            AssertTolerance(6, 5, 8, 7, 9, hints.Tolerance);
            Assert.Equal(1.25f, hints.MinimumColumnFillRatio);
            Assert.Equal(TTableCreationMethod.Automatic, hints.CreationMethod);
            AssertBoundaries(20, 30, 500, 300, hints.CreationBoundaries);
            // Fields the older data lacks keep the defaults.
            Assert.Equal(150, hints.SimilarMaxDistance);
            Assert.Equal(-1, hints.HeaderRowsCount);
            Assert.Equal(0.6f, hints.MinimumTableFillRatio);
            Assert.True(hints.UseByBorderInAutomatic);
            Assert.True(hints.BorderColor.IsAnyColor());
            Assert.Equal(new Version(1, 3, 5, 0), hints.Version);

            // The buffer without one required field (here the creation method) is refused.
            byte[] incomplete = new Record().Float(0x0D010100, 2.0f).Int(0x0D040000, 2).ToArray(0x0D000000);
            Assert.Null(Read<TTableReconstructionHints>(incomplete));
        }

        // ---- generic hints -------------------------------------------------------------------

        [Fact]
        public void GenericHintsOfAGraphComeBackWhenTheDocumentIsSavedAndLoaded()
        {
            TIDRF idrf = TestDocuments.TwoPages();
            TGraph graph = idrf.Document.GetGraph(0);
            TGenericReconstructionHints hints = new TGenericReconstructionHints();
            hints.Tolerance = new TTolerance(1.25f, 2, 3, 4, 5);
            hints.CreationMethod = TKeywordCreationMethod.Horizontal;
            hints.CreationBoundaries = new TCreationBoundaries(50, 300, 250, 400);
            hints.IsMandatory = true;
            hints.Version = new Version(2, 0, 1, 3);
            graph.ReconstructionHints = hints;

            TGenericReconstructionHints back = TestDocuments.SaveAndLoad(idrf).Document
                .GetGraph(graph.Name).ReconstructionHints as TGenericReconstructionHints;

            Assert.NotNull(back);
            AssertTolerance(1.25f, 2, 3, 4, 5, back.Tolerance);
            Assert.Equal(TKeywordCreationMethod.Horizontal, back.CreationMethod);
            AssertBoundaries(50, 300, 250, 400, back.CreationBoundaries);
            Assert.True(back.IsMandatory);
            Assert.Equal(new Version(2, 0, 1, 3), back.Version);
        }

        [Fact]
        public void GenericHintsDefaultsCloneAndAnOlderBuffer()
        {
            TGenericReconstructionHints hints = new TGenericReconstructionHints();
            Assert.Equal(new Version(1, 4, 2, 0), hints.Version);
            Assert.False(hints.IsMandatory);
            Assert.Equal(TKeywordCreationMethod.NA, hints.CreationMethod);
            AssertTolerance(0, 0, 0, 0, 0, hints.Tolerance);

            hints.Tolerance = new TTolerance(1, 2, 3, 4, 5);
            hints.CreationMethod = TKeywordCreationMethod.Vertical;
            hints.CreationBoundaries = new TCreationBoundaries(5, 6, 7, 8);
            TGenericReconstructionHints clone = hints.Clone() as TGenericReconstructionHints;
            Assert.False(clone.IsMandatory);
            AssertTolerance(1, 2, 3, 4, 5, clone.Tolerance);
            Assert.Equal(TKeywordCreationMethod.Vertical, clone.CreationMethod);
            AssertBoundaries(5, 6, 7, 8, clone.CreationBoundaries);
            Assert.Equal(hints.Version, clone.Version);
            Assert.NotSame(hints.Version, clone.Version);

            // The older layout: Int32 tolerances and boundaries, no version elements.
            byte[] old = new Record()
                .Int((int)TElementTag.Hint_Tolerance_Top, 3).Int((int)TElementTag.Hint_Tolerance_Left, 4)
                .Int((int)TElementTag.Hint_Tolerance_Bottom, 5).Int((int)TElementTag.Hint_Tolerance_Right, 6)
                .Int((int)TElementTag.Hint_Tolerance_Centering, -1)
                .Int((int)TElementTag.Hint_CreationMethod, (int)TKeywordCreationMethod.Separated)
                .Int((int)TElementTag.Hint_CreationBoundaries_Top, 10).Int((int)TElementTag.Hint_CreationBoundaries_Left, 20)
                .Int((int)TElementTag.Hint_CreationBoundaries_Bottom, 30).Int((int)TElementTag.Hint_CreationBoundaries_Right, 40)
                .Bool((int)TElementTag.Hint_IsMandatory, true)
                .ToArray((int)TElementTag.Hint_Header);
            TGenericReconstructionHints read = Read<TGenericReconstructionHints>(old);
            Assert.NotNull(read);
            AssertTolerance(4, 3, 6, 5, -1, read.Tolerance);
            Assert.Equal(TKeywordCreationMethod.Separated, read.CreationMethod);
            AssertBoundaries(20, 10, 40, 30, read.CreationBoundaries);
            Assert.True(read.IsMandatory);
            Assert.Equal(new Version(1, 3, 5, 0), read.Version);

            // An undefined creation method makes the record unreadable.
            byte[] written = hints.ToArray();
            Assert.NotNull(Read<TGenericReconstructionHints>(written));
            hints.CreationMethod = (TKeywordCreationMethod)77;
            Assert.Null(Read<TGenericReconstructionHints>(hints.ToArray()));
        }

        // ---- conditions ----------------------------------------------------------------------

        [Fact]
        public void ConditionsSetByTheCallerComeBackWithTheLoadedDocument()
        {
            TIDRF idrf = TestDocuments.TwoPages();
            TConditions conditions = new TConditions();
            conditions.TableDetectionAllowed = true;
            conditions.MultirunDetectionAllowed = true;
            conditions.HeaderSpanToNextElement = true;
            conditions.OfficeFontCoeff = 1.75f;
            conditions.MaxRowDistanceCoeff = 4.5f;
            conditions.DRPKeywordDelimiters = new[] { "=" };
            idrf.Conditions = conditions;

            TConditions back = TestDocuments.SaveAndLoad(idrf).Conditions;

            Assert.True(back.TableDetectionAllowed);
            Assert.True(back.MultirunDetectionAllowed);
            Assert.True(back.HeaderSpanToNextElement);
            Assert.False(back.KeywordDetectionAllowed);
            Assert.Equal(1.75f, back.OfficeFontCoeff);
            Assert.Equal(4.5f, back.MaxRowDistanceCoeff);
            Assert.Equal(3, back.TableRH.MinRowsCount);
            Assert.Equal(new[] { "=" }, back.DRPKeywordDelimiters);
            // A document saved without conditions loads with the defaults.
            Assert.Equal(2.35f, TestDocuments.SaveAndLoad(TestDocuments.TwoPages()).Conditions.MaxRowDistanceCoeff);
        }

        [Fact]
        public void ConditionsHandTheirSettingsToTheirHintsWithoutEmptyEntries()
        {
            TConditions conditions = new TConditions();
            Assert.False(conditions.TableDetectionAllowed || conditions.TableBordersDetectionAllowed || conditions.KeywordDetectionAllowed
                || conditions.HeadersDetectionAllowed || conditions.MultirunDetectionAllowed || conditions.HeaderSpanToNextElement);
            Assert.Equal(1f, conditions.OfficeFontCoeff);
            // The table hints are the strictness-2 ones, the keyword hints the defaults.
            Assert.Equal(3, conditions.TableRH.MinRowsCount);
            Assert.Equal(2f, conditions.TableRH.MinimumColumnFillRatio);
            Assert.Equal(new[] { ":", ":=" }, conditions.DRPKeywordDelimiters);

            conditions.MaxRowDistanceCoeff = 3f;
            conditions.TableBordersProcessorThreshold = 7;
            conditions.TableBordersProcessorTolerance = 2.5f;
            conditions.TableTolerance = new TTolerance(1, 2, 3, 4, 5);
            conditions.DRPKeywordSearchBelow = false;
            conditions.DRPKeywordKeyMaxWordCount = 9;
            conditions.DRPKeywordTolerance = new TTolerance(6, 7, 8, 9, 10);
            conditions.IgnorableSubStrings = new[] { "a", "", null, "b" };
            conditions.FilteredSubStrings = new[] { "", "c" };
            conditions.DRPKeywordDelimiters = new[] { null, "=", "" };
            conditions.DRPKeywordIgnoreList = new[] { "www.", "" };

            TTableReconstructionHints table = conditions.TableRH;
            TKeywordReconstructionHints keyword = conditions.KeywordRH;
            Assert.Equal(3f, table.MaxRowDistanceCoeff);
            Assert.Equal(7, table.TableBordersProcessorThreshold);
            Assert.Equal(2.5f, table.TableBordersProcessorTolerance);
            AssertTolerance(1, 2, 3, 4, 5, table.Tolerance);
            Assert.Equal(new[] { "a", "b" }, table.IgnorableSubStrings);
            Assert.Equal(new[] { "c" }, table.FilteredSubStrings);
            Assert.False(keyword.DRPKeywordSearchBelow);
            Assert.Equal(9, keyword.DRPKeywordKeyMaxWordCount);
            AssertTolerance(6, 7, 8, 9, 10, keyword.Tolerance);
            Assert.Equal(new[] { "=" }, keyword.DRPKeywordDelimiters);
            Assert.Equal(new[] { "www." }, keyword.DRPKeywordIgnoreList);

            // The settings live in the hints: other hints give other values.
            conditions.TableRH = new TTableReconstructionHints();
            Assert.Equal(2.35f, conditions.MaxRowDistanceCoeff);
        }

        [Fact]
        public void ConditionsCloneAndTheirRecordRules()
        {
            TConditions conditions = new TConditions();
            conditions.KeywordDetectionAllowed = true;
            conditions.HeadersDetectionAllowed = true;
            conditions.TableBordersDetectionAllowed = true;
            conditions.OfficeFontCoeff = 0.5f;
            conditions.MaxRowDistanceCoeff = 5f;

            TConditions clone = conditions.Clone();
            Assert.True(clone.KeywordDetectionAllowed && clone.HeadersDetectionAllowed && clone.TableBordersDetectionAllowed);
            Assert.Equal(0.5f, clone.OfficeFontCoeff);
            Assert.Equal(5f, clone.MaxRowDistanceCoeff);
            Assert.NotSame(conditions.TableRH, clone.TableRH);
            Assert.NotSame(conditions.KeywordRH, clone.KeywordRH);
            clone.MaxRowDistanceCoeff = 1f;
            clone.DRPKeywordKeyMaxWordCount = 1;
            Assert.Equal(5f, conditions.MaxRowDistanceCoeff);
            Assert.Equal(5, conditions.DRPKeywordKeyMaxWordCount);

            // Missing hint blocks are read back as missing; a record without one of its flags is
            // refused.
            conditions.TableRH = null;
            TConditions read = Read<TConditions>(conditions.ToArray());
            Assert.Null(read.TableRH);
            Assert.Equal(5, read.KeywordRH.DRPKeywordKeyMaxWordCount);
            Assert.True(read.KeywordDetectionAllowed);
            Assert.Equal(0.5f, read.OfficeFontCoeff);
            byte[] flagsOnly = new Record().Bool(0x03010000, true).Bool(0x03020000, true).Bool(0x03030000, true)
                .Bool(0x03040000, true).Bool(0x03050000, true).Float(0x03000000, 1f).ToArray(0x03000000);
            Assert.Null(Read<TConditions>(flagsOnly));
            Assert.NotNull(Read<TConditions>(new Record().Bool(0x03010000, true).Bool(0x03020000, true).Bool(0x03030000, true)
                .Bool(0x03040000, true).Bool(0x03050000, true).Float(0x03000000, 1f).Bool(0x03060000, false).ToArray(0x03000000)));
        }
    }
}
