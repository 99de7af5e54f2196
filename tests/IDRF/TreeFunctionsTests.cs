using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using BRIMEVEL.General;
using BRIMEVEL.IDRF;
using Xunit;

namespace BRIMEVEL.Tests.IDRF
{
    public class TreeFunctionsTests
    {
        // ---- the caller's processors: small stand-ins handed to TDocument -----------------------

        /// <summary>
        /// Builds a table over the paragraphs lying wholly in the location: a row per line, a
        /// column per left edge; adds it to the document as a table processor does.
        /// </summary>
        class Tables : ITableProcessor
        {
            readonly TDocument m_doc;
            public int? KeyColumnSeen;
            public int Evaluated;
            public Tables(TDocument doc) { m_doc = doc; }

            public TTable SelectTable(TLocation location, TTable oldTable, TTableReconstructionHints hints)
            {
                List<TParagraph> found = m_doc.GetParagraphsInLocation(location, true);
                if (found.Count == 0) return null;
                KeyColumnSeen = hints.KeyColumn;
                TLocation box = Union(found.Cast<IAnchorableType>());
                List<float> tops = found.Select(p => p.Location.Top).Distinct().OrderBy(t => t).ToList();
                List<float> lefts = found.Select(p => p.Location.Left).Distinct().OrderBy(l => l).ToList();
                List<TLocation> rows = tops.Select((t, i) => new TLocation(t, box.Left, i + 1 < tops.Count ? tops[i + 1] : box.Bottom, box.Right, box.StartPage, box.StartPage)).ToList();
                List<TLocation> cols = lefts.Select((l, i) => new TLocation(box.Top, l, box.Bottom, i + 1 < lefts.Count ? lefts[i + 1] : box.Right, box.StartPage, box.StartPage)).ToList();
                TTable table = new TTable(box, rows, cols, m_doc);
                table.ReconstructionHints = hints;
                return m_doc.AddTable(table);
            }

            public void EvaluateTableParams(TLocation location, TTableReconstructionHints hints) { Evaluated++; }
            public void TableReconstruction() { throw new NotImplementedException(); }
            public void CalculateRowsByColumn(TTable table, int column) { throw new NotImplementedException(); }
            public void UpdateTableMaxRowDistance(TLocation location, TTableReconstructionHints hints) { throw new NotImplementedException(); }
            public List<TTable> BuildTables() { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Makes a keyword of the words in the location: the first word is the key, the rest the
        /// value.
        /// </summary>
        class Keywords : IKeywordProcessor
        {
            readonly TDocument m_doc;
            public Keywords(TDocument doc) { m_doc = doc; }

            public List<TKeyword> DRPKeywordCreator(TLocation location, DRPKeywordCreationEvent creation, TKeywordReconstructionHints hints)
            {
                TKeywordCreationMethod method = creation == null ? hints.CreationMethod : creation(hints, location);
                return method == TKeywordCreationMethod.Cancel ? new List<TKeyword>() : DRPKeywordCreator(location, method, hints);
            }

            public List<TKeyword> DRPKeywordCreator(TLocation location, TKeywordCreationMethod method, TKeywordReconstructionHints hints)
            {
                List<TWord> words = m_doc.GetWordsInLocation(location);
                if (words.Count == 0) return new List<TKeyword>();
                TKeyword keyword = m_doc.AddKeyword(words.GetRange(0, 1), words.GetRange(1, words.Count - 1));
                hints.CreationMethod = method;
                keyword.ReconstructionHints = hints;
                return new List<TKeyword> { keyword };
            }

            public List<TKeyword> DRPKeywordCreator(TLocation location, TKeyword old, TKeywordReconstructionHints hints) { throw new NotImplementedException(); }
            public int ChangeKeyPosition(TKeyword keyword, int position) { throw new NotImplementedException(); }
            public void DRPKeywordReconstruction() { throw new NotImplementedException(); }
            public TKeyword DRPKeywordRestore(TKeyword keyword, T2DNode start, T2DNode end) { throw new NotImplementedException(); }
            public TKeyword DRPKeywordRestore(string key, T2DNode start, T2DNode end) { throw new NotImplementedException(); }
            public void BuildKeywords() { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Anchors an element to the nearest line above and below it on its page, reusing the
        /// anchor a line already has.
        /// </summary>
        class Anchors : IAncorsProcessor
        {
            readonly TDocument m_doc;
            public Anchors(TDocument doc) { m_doc = doc; }

            TAnchor Nearest(TLocation of, bool above)
            {
                TPage page = m_doc.GetPage(of.StartPage);
                TLocation band = above ? new TLocation(0, 0, of.Top, page.Width, of.StartPage, of.StartPage)
                                       : new TLocation(of.Bottom, 0, page.Height, page.Width, of.StartPage, of.StartPage);
                List<TParagraph> lines = m_doc.GetParagraphsInLocation(band, true);
                if (lines.Count == 0) return null;
                TParagraph line = above ? lines.OrderBy(p => -p.Location.Bottom).ThenBy(p => p.Location.Left).First()
                                        : lines.OrderBy(p => p.Location.Top).ThenBy(p => p.Location.Left).First();
                return line.ParentElement as TAnchor ?? m_doc.AddAnchor(new List<IAnchorableType> { line });
            }

            public TAnchor FindUpperAnchor(IReconstructableType element, bool attach) { return Nearest(element.Location, true); }
            public TAnchor FindLowerAnchor(IReconstructableType element, bool attach) { return Nearest(element.Location, false); }
            public void SetAnchors(IReconstructableType element, bool attach)
            {
                element.UpperAnchor = FindUpperAnchor(element, attach);
                element.LowerAnchor = FindLowerAnchor(element, attach);
            }

            public TAnchor CreateAnchor(TLocation location)
            {
                List<TParagraph> lines = m_doc.GetParagraphsInLocation(location, true);
                return lines.Count == 0 ? null : new TAnchor(m_doc, lines.Cast<IAnchorableType>().ToList());
            }

            public TLocation FindLocByAnchors(TAnchor upper, TAnchor lower, IReconstructableType element)
            {
                TLocation at = element.Location;
                return new TLocation(upper == null ? at.Top : upper.Location.Bottom, at.Left,
                    lower == null ? at.Bottom : lower.Location.Top, at.Right, at.StartPage, at.EndPage);
            }

            public TAnchor FindUpperAnchor(TLocation location) { throw new NotImplementedException(); }
            public TAnchor FindLowerAnchor(TLocation location) { throw new NotImplementedException(); }
            public TTextBox FindTextBoxSibling(TTextBox box) { throw new NotImplementedException(); }
            public TGraph FindGraphSibling(TGraph graph) { throw new NotImplementedException(); }
            public TAnchor OldFindUpperAnchor(TLocation location) { throw new NotImplementedException(); }
            public TAnchor OldFindLowerAnchor(TLocation location) { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Puts a meta tag over the paragraphs in the location.
        /// </summary>
        class MetaTags : IMetaTagsProcessor
        {
            readonly TDocument m_doc;
            public MetaTags(TDocument doc) { m_doc = doc; }

            public List<TMetaTag> BuildNewMetawords(TLocation location, bool isNew, TMetaTag original)
            {
                List<IDocumentElement> lines = m_doc.GetParagraphsInLocation(location, true).Cast<IDocumentElement>().ToList();
                if (lines.Count == 0) return new List<TMetaTag>();
                return new List<TMetaTag> { m_doc.AddMetaTag(new TMetaTag(location.Clone() as TLocation, lines, m_doc)) };
            }

            public bool BuildMetawords(TLocation location, bool isNew, TMetaTag original) { return BuildNewMetawords(location, isNew, original).Count > 0; }
            public bool CheckIDRF(TIDRF idrf, string dictionary) { throw new NotImplementedException(); }
            public void UpdateIDRF(TIDRF idrf) { throw new NotImplementedException(); }
            public void UpdateParagraph(TIDRF idrf, TParagraph paragraph, TTolerance tolerance, List<int> occurrences) { throw new NotImplementedException(); }
            public void MetaWordsProcess() { throw new NotImplementedException(); }
            public void MetaWordsProcess(out StringBuilder content) { throw new NotImplementedException(); }
            public void UpdateIDRFKeywords(TIDRF idrf, TFRP frp) { throw new NotImplementedException(); }
            public TDictionaryHolder GetDictionaryHolder() { throw new NotImplementedException(); }
            public void SetDictionaryHolder(TDictionaryHolder holder) { throw new NotImplementedException(); }
        }

        // ---- the document --------------------------------------------------------------------

        static TLocation Union(IEnumerable<IAnchorableType> elements)
        {
            List<TLocation> all = elements.Select(e => e.Location).ToList();
            return new TLocation(all.Min(l => l.Top), all.Min(l => l.Left), all.Max(l => l.Bottom), all.Max(l => l.Right),
                all[0].StartPage, all[0].StartPage);
        }

        static TLocation At(float top, float left, float bottom, float right)
        {
            return TestDocuments.Loc(top, left, bottom, right, 0);
        }

        /// <summary>
        /// Page 0 (800 x 600, header and footer 40): "Confidential" in the header; "Report Title"
        /// at 60; a two-column list at 100..172 (Item/Amount, Apple, Pear, Plum); "End of list" at
        /// 220; "Total: 3.50" at 300; "Invoice Number Due" at 360; "Notes" at 420; "Signed" at
        /// 500; "Terms and" at 560 with "conditions apply" right under it at 574. The caller's
        /// processors are handed to the document, and the tree functions are set up the way a
        /// caller does it (InitPreparation).
        /// </summary>
        class Doc
        {
            public readonly TIDRF Idrf = new TIDRF();
            public readonly TDocument D;
            public readonly ITreeFunctions Tree;
            public readonly Tables Tables;

            public Doc()
            {
                D = Idrf.Document;
                D.AddPage(800, 600, 40, 40);
                D.AddPage(800, 600, 40, 40);
                TestDocuments.Paragraph(D, 0, 10, 50, "Confidential");
                TestDocuments.Paragraph(D, 0, 60, 50, "Report", "Title");
                string[][] list = { new[] { "Item", "Amount" }, new[] { "Apple", "1.50" }, new[] { "Pear", "2.00" }, new[] { "Plum", "3.00" } };
                for (int i = 0; i < list.Length; i++)
                {
                    TestDocuments.Paragraph(D, 0, 100 + 20 * i, 50, list[i][0]);
                    TestDocuments.Paragraph(D, 0, 100 + 20 * i, 300, list[i][1]);
                }
                TestDocuments.Paragraph(D, 0, 220, 50, "End", "of", "list");
                TestDocuments.Paragraph(D, 0, 300, 50, "Total:", "3.50");
                TestDocuments.Paragraph(D, 0, 360, 50, "Invoice", "Number", "Due");
                TestDocuments.Paragraph(D, 0, 420, 50, "Notes");
                TestDocuments.Paragraph(D, 0, 500, 50, "Signed");
                TestDocuments.Paragraph(D, 0, 560, 50, "Terms", "and");
                TestDocuments.Paragraph(D, 0, 574, 50, "conditions", "apply");
                TestDocuments.Paragraph(D, 1, 60, 50, "Appendix");

                Tables = new Tables(D);
                D.ITableProcessor = Tables;
                D.IKeyWordProcessor = new Keywords(D);
                D.IAnchorProcessor = new Anchors(D);
                D.IMetaTagsProcessor = new MetaTags(D);
                Idrf.InitPreparation(new TConditions(), false);
                Tree = D.TreeFunctions;
            }

            /// <summary>The Item..Pear rows as a table, made the way a user's selection makes it.</summary>
            public TTable List()
            {
                return Tree.CreateTable(At(95, 40, 155, 400), new TTableReconstructionHints(), null);
            }

            public string Text(TAnchor anchor)
            {
                return anchor == null ? null : string.Join("|", anchor.Elements.Select(e => (e as TParagraph).ToStringWithSpaces()));
            }
        }

        static string Words(List<TWord> words)
        {
            return string.Join(" ", words.Select(w => w.Text));
        }

        // ---- tables --------------------------------------------------------------------------

        [Fact]
        public void CreateTablePlacesTheProcessorsTableInTheDocumentBetweenItsAnchors()
        {
            Doc doc = new Doc();
            TTableReconstructionHints hints = new TTableReconstructionHints();
            TLocation block = At(95, 40, 155, 400);
            TableCreationEvent ask = (TableCreationEvent)delegate (IReconstructionHints rh, out TableCreationFlags flags, TLocation at)
            {
                flags = new TableCreationFlags();
                return TTableCreationMethod.Ok;
            };

            TTable table = doc.Tree.CreateTable(block, hints, ask);

            Assert.NotNull(table);
            Assert.Same(table, doc.D.GetTable(table.Name));
            Assert.NotNull(table.TreeNode);
            Assert.Equal(3, table.Rows.Count);
            Assert.Equal(2, table.Cols.Count);
            Assert.Equal(1, doc.Tables.Evaluated);
            // The creation boundaries are the selected block.
            Assert.Equal(new[] { 40f, 95f, 400f, 155f }, new[] { hints.CreationBoundaries.Left, hints.CreationBoundaries.Top, hints.CreationBoundaries.Right, hints.CreationBoundaries.Bottom });
            Assert.Equal("Report Title", doc.Text(table.UpperAnchor));
            Assert.Equal("Plum", doc.Text(table.LowerAnchor));
            Assert.Same(table.UpperAnchor, doc.D.GetAnchor(table.UpperAnchor.Name));
            Assert.Contains(table, table.UpperAnchor.AttachedElements);
            Assert.Contains(table, table.LowerAnchor.AttachedElements);

            // A cancelled creation adds nothing.
            TableCreationEvent cancel = (TableCreationEvent)delegate (IReconstructionHints rh, out TableCreationFlags flags, TLocation at)
            {
                flags = new TableCreationFlags();
                return TTableCreationMethod.Cancel;
            };
            Assert.Null(doc.Tree.CreateTable(At(410, 40, 520, 400), new TTableReconstructionHints(), cancel));
            Assert.Equal(1, doc.D.GetAllElementsByType(typeof(TTable)).Count);
        }

        [Fact]
        public void CreateTableRefusesTablesInTheHeaderOverAnotherTableOrInTheMultirunArea()
        {
            Doc doc = new Doc();
            TTable list = doc.List();
            Assert.NotNull(list);

            // Nothing to build from, a table in the header band, one over the list.
            Assert.Null(doc.Tree.CreateTable(At(600, 40, 700, 400), new TTableReconstructionHints()));
            Assert.Null(doc.Tree.CreateTable(At(5, 40, 30, 400), new TTableReconstructionHints()));
            Assert.Null(doc.Tree.CreateTable(At(115, 40, 180, 400), new TTableReconstructionHints()));
            doc.D.MRCoordinates = At(410, 0, 440, 600);
            Assert.Null(doc.Tree.CreateTable(At(410, 40, 520, 400), new TTableReconstructionHints()));

            // Each refused table was taken out again; only the list is left.
            Assert.Same(list, Assert.Single(doc.D.GetAllElementsByType(typeof(TTable))));
        }

        [Fact]
        public void ChangeTableRebuildsTheTableUnderItsOldNameFromTheDraggedEdge()
        {
            Doc doc = new Doc();
            TTable old = doc.List();
            string name = old.Name;

            TTable table = doc.Tree.ChangeTable(At(95, 40, 175, 420), old, ElementControls.BottomCenter);

            Assert.NotSame(old, table);
            Assert.Equal(name, table.Name);
            Assert.Same(table, doc.D.GetTable(name));
            Assert.Single(doc.D.GetAllElementsByType(typeof(TTable)));
            Assert.Equal(4, table.Rows.Count);
            // Only the bottom edge moved with the handle; the other edges keep the old boundaries.
            TCreationBoundaries b = table.ReconstructionHints.CreationBoundaries;
            Assert.Equal(new[] { 40f, 95f, 400f, 175f }, new[] { b.Left, b.Top, b.Right, b.Bottom });
            Assert.Equal("Report Title", doc.Text(table.UpperAnchor));
            Assert.Equal("End of list", doc.Text(table.LowerAnchor));
            Assert.Contains(table, table.LowerAnchor.AttachedElements);

            // Rebuilding the header keeps name and anchors.
            TTable header = doc.Tree.ChangeTableHeader(table);
            Assert.Equal(name, header.Name);
            Assert.Same(header, doc.D.GetTable(name));
            Assert.Equal("Report Title", doc.Text(header.UpperAnchor));
            Assert.Contains(header, header.UpperAnchor.AttachedElements);
        }

        [Fact]
        public void ReconstructTableFindsTheTableBetweenTwoAnchors()
        {
            Doc doc = new Doc();
            TTable old = doc.List();
            TAnchor upper = old.UpperAnchor;
            TAnchor lower = doc.D.AddAnchor(new List<IAnchorableType> { doc.D.GetParagraphsInLocation(At(215, 40, 235, 300), true)[0] });
            doc.D.RemoveElement(old, false);

            TTable table = doc.Tree.ReconstructTable(upper, lower, old);

            Assert.NotNull(table);
            Assert.Same(table, doc.D.GetTable(table.Name));
            Assert.Equal(4, table.Rows.Count);
            Assert.Same(upper, table.UpperAnchor);
            Assert.Same(lower, table.LowerAnchor);
            Assert.Contains(table, lower.AttachedElements);
        }

        [Fact]
        public void ChangeColsAppliesTheCommandAlongTheSimilarTables()
        {
            Doc doc = new Doc();
            TTable first = doc.List();
            TTable similar = doc.Tree.CreateTable(At(410, 40, 520, 400), new TTableReconstructionHints());
            first.NextSimilar = similar;
            similar.PrevSimilar = first;
            ModifiedCommands add = new ModifiedCommands(TableCommands.ADDCOL, 0);

            Assert.Same(first, doc.Tree.ChangeCols(first, add));

            // The last column of each table is split in two ("Amount" ends at 348).
            Assert.Equal(3, first.Cols.Count);
            Assert.Equal(2, similar.Cols.Count);
            Assert.Equal(new[] { 300f, 324f }, new[] { first.Cols[1].Left, first.Cols[2].Left });
            Assert.Equal(new[] { add }, (similar.ReconstructionHints as TTableReconstructionHints).Modifications.Actions);
            Assert.Equal(new[] { add }, (similar.BuildReconstructionHints as TTableReconstructionHints).Modifications.Actions);

            // Merging a column back; elements that are no tables are refused.
            doc.Tree.ChangeCols(first, new ModifiedCommands(TableCommands.REMOVECOL, 1));
            Assert.Equal(2, first.Cols.Count);
            Assert.Equal(348f, first.Cols[1].Right);
            Assert.Null(doc.Tree.ChangeCols(doc.D.GetParagraph(0), add));
        }

        [Fact]
        public void RecalculateRowsByColumnHandsTheKeyToTheProcessorAndKeepsNameAndAnchors()
        {
            Doc doc = new Doc();
            TTable old = doc.List();
            string name = old.Name;
            TAnchor upper = old.UpperAnchor;

            TTable table = doc.Tree.RecalculateRowsByColumnNumber(old, 1);

            Assert.Equal(1, doc.Tables.KeyColumnSeen);
            Assert.Null((table.ReconstructionHints as TTableReconstructionHints).KeyColumn);
            Assert.Equal(name, table.Name);
            Assert.Same(table, doc.D.GetTable(name));
            Assert.Same(upper, table.UpperAnchor);
            Assert.Contains(table, upper.AttachedElements);
        }

        // ---- keywords, anchors, meta words ---------------------------------------------------

        [Fact]
        public void KeywordsAreCreatedAndChangedUnderTheirName()
        {
            Doc doc = new Doc();
            TLocation total = At(295, 40, 315, 200);
            DRPKeywordCreationEvent vertical = (rh, at) => TKeywordCreationMethod.Vertical;

            TKeyword keyword = Assert.Single(doc.Tree.CreateDRPKeywords(total, vertical, new TKeywordReconstructionHints()));
            Assert.Same(keyword, doc.D.GetKeyword(keyword.Name));
            Assert.Equal("Total:", keyword.ToString());
            Assert.Equal("3.50", keyword.ValueString);
            Assert.Equal(TKeywordCreationMethod.Vertical, (keyword.ReconstructionHints as TKeywordReconstructionHints).CreationMethod);
            Assert.Single(doc.Tree.CreateFRPKeywords(At(355, 40, 375, 300)));

            // Dragging the right edge: a new keyword over the block takes the old one's name and
            // only the right creation boundary follows the handle.
            keyword.ReconstructionHints = null;
            string name = keyword.Name;
            TKeyword changed = Assert.Single(doc.Tree.ChangeKeyword(At(355, 40, 375, 120), keyword, null, ElementControls.RightCenter));
            Assert.Equal(name, changed.Name);
            Assert.Same(changed, doc.D.GetKeyword(name));
            Assert.Equal("Invoice", changed.ToString());
            Assert.Equal(120f, changed.ReconstructionHints.CreationBoundaries.Right);

            // A block with nothing to build from puts the old keyword back.
            TKeyword back = Assert.Single(doc.Tree.ChangeKeyword(At(600, 40, 700, 300), changed, null, ElementControls.BottomCenter));
            Assert.Equal(name, back.Name);
            Assert.Same(back, doc.D.GetKeyword(name));
            Assert.Equal("Invoice", back.ToString());

            // Keywords in the multirun area are taken out again.
            doc.D.MRCoordinates = At(410, 0, 440, 600);
            Assert.Empty(doc.Tree.CreateDRPKeywords(At(415, 40, 435, 300), null, new TKeywordReconstructionHints()));
            Assert.Equal(2, doc.D.GetAllElementsByType(typeof(TKeyword)).Count);
        }

        [Fact]
        public void AnchorsAreCreatedAndChangedWithTheElementsAttachedToThem()
        {
            Doc doc = new Doc();
            TAnchor anchor = doc.Tree.CreateAnchor(At(415, 40, 435, 300));
            Assert.Same(anchor, doc.D.GetAnchor(anchor.Name));
            Assert.Equal("Notes", doc.Text(anchor));
            Assert.Null(doc.Tree.CreateAnchor(At(600, 40, 700, 300)));

            TTable table = doc.List();
            TAnchor old = table.UpperAnchor;
            string name = old.Name;
            TAnchor moved = doc.Tree.ChangeAnchor(At(5, 40, 30, 300), old);

            Assert.Equal(name, moved.Name);
            Assert.Same(moved, doc.D.GetAnchor(name));
            Assert.Equal("Confidential", doc.Text(moved));
            Assert.Same(moved, table.UpperAnchor);
            Assert.Contains(table, moved.AttachedElements);

            // Nothing to anchor at the new place: the old anchor is put back.
            TAnchor kept = doc.Tree.ChangeAnchor(At(600, 40, 700, 300), moved);
            Assert.Equal(name, kept.Name);
            Assert.Equal("Confidential", doc.Text(kept));
            Assert.Same(kept, table.UpperAnchor);
        }

        [Fact]
        public void MetawordsAreBuiltByTheProcessorUpToThePageLimitAndRemoved()
        {
            Doc doc = new Doc();
            Assert.True(doc.Tree.BuildMetawords(At(415, 40, 435, 300), true, null));
            TMetaTag tag = Assert.Single(doc.Tree.BuildNewMetawords(At(495, 40, 515, 300), true, null));
            Assert.Same(tag, doc.D.GetMetaTag(tag.Name));
            Assert.Equal(2, doc.D.GetAllElementsByType(typeof(TMetaTag)).Count);

            TLocation beyond = TestDocuments.Loc(60, 40, 80, 300, TDocument.METATAGS_PAGE_LIMIT);
            Assert.False(doc.Tree.BuildMetawords(beyond, true, null));
            Assert.Empty(doc.Tree.BuildNewMetawords(beyond, true, null));

            doc.Tree.RemoveMetaword(tag);
            Assert.Null(doc.D.GetMetaTag(tag.Name));
            Assert.Single(doc.D.GetAllElementsByType(typeof(TMetaTag)));
        }

        // ---- text boxes and graphs -----------------------------------------------------------

        [Fact]
        public void TextBoxesAreCreatedChangedAndReconstructedBetweenAnchors()
        {
            Doc doc = new Doc();
            TTextBox box = doc.Tree.CreateTextBox(At(240, 50, 280, 250), new TGenericReconstructionHints());

            Assert.Same(box, doc.D.GetTextBox(box.Name));
            Assert.Equal("End of list", doc.Text(box.UpperAnchor));
            Assert.Equal("Total: 3.50", doc.Text(box.LowerAnchor));
            Assert.Contains(box, box.UpperAnchor.AttachedElements);
            Assert.Contains(box, box.LowerAnchor.AttachedElements);

            string name = box.Name;
            TTextBox moved = doc.Tree.ChangeTextBox(At(440, 50, 480, 250), box);
            Assert.Equal(name, moved.Name);
            Assert.Same(moved, doc.D.GetTextBox(name));
            Assert.Equal(440f, moved.Location.Top);
            Assert.Equal("Notes", doc.Text(moved.UpperAnchor));
            Assert.Contains(moved, moved.UpperAnchor.AttachedElements);
            Assert.Single(doc.D.GetAllElementsByType(typeof(TTextBox)));

            TTextBox rebuilt = doc.Tree.ReconstructTextBox(moved.UpperAnchor, moved.LowerAnchor, moved);
            Assert.Equal(new[] { 432f, 500f }, new[] { rebuilt.Location.Top, rebuilt.Location.Bottom });
            Assert.Same(moved.UpperAnchor, rebuilt.UpperAnchor);

            // A box with nothing to anchor it (on an empty page) is not made.
            doc.D.AddPage(800, 600, 40, 40);
            Assert.Null(doc.Tree.CreateTextBox(TestDocuments.Loc(100, 50, 200, 250, 2), new TGenericReconstructionHints()));
            Assert.Single(doc.D.GetAllElementsByType(typeof(TTextBox)));
        }

        [Fact]
        public void GraphsAreCreatedChangedAndReconstructedBetweenAnchors()
        {
            Doc doc = new Doc();
            TGraph graph = doc.Tree.CreateGraph(At(240, 50, 280, 250), new TGenericReconstructionHints());

            Assert.Same(graph, doc.D.GetGraph(graph.Name));
            Assert.Equal("End of list", doc.Text(graph.UpperAnchor));
            Assert.Contains(graph, graph.LowerAnchor.AttachedElements);

            string name = graph.Name;
            graph.GraphScaleFactor = 2.5f;
            TGraph moved = doc.Tree.ChangeGraph(At(440, 50, 480, 250), graph);
            Assert.Equal(name, moved.Name);
            Assert.Same(moved, doc.D.GetGraph(name));
            Assert.Equal("Notes", doc.Text(moved.UpperAnchor));
            Assert.Contains(moved, moved.UpperAnchor.AttachedElements);
            Assert.Single(doc.D.GetAllElementsByType(typeof(TGraph)));

            moved.GraphScaleFactor = 1.5f;
            TGraph rebuilt = doc.Tree.ReconstructGraph(moved.UpperAnchor, moved.LowerAnchor, moved);
            Assert.Equal(new[] { 432f, 500f }, new[] { rebuilt.Location.Top, rebuilt.Location.Bottom });
            Assert.Equal(1.5f, rebuilt.GraphScaleFactor);
        }

        // ---- words, paragraphs and clicks ----------------------------------------------------

        [Fact]
        public void WordsAndParagraphsAreFoundByTheirString()
        {
            Doc doc = new Doc();
            TLocation page = At(0, 0, 800, 600);

            Assert.Equal("Invoice Number", Words(doc.Tree.GetWordsByString("Invoice  Number", page, null, null)));
            Assert.Equal("Number", Words(doc.Tree.GetWordsByString("Number", page, null, null)));
            Assert.Equal("Number Due", Words(doc.Tree.GetWordsByString("Number Due", page, null, null)));
            Assert.Equal("Invoice Number Due", doc.Tree.OldGetParagraphsByString("Number Due", page).Single().ToStringWithSpaces());
            // A key running on into the paragraph to the right, and into the one below.
            Assert.Equal("Item Amount", Words(doc.Tree.GetWordsByString("Item Amount", page, null, null)));
            Assert.Equal("Terms and conditions", Words(doc.Tree.GetWordsByString("Terms and conditions", page, null, null)));
            Assert.Empty(doc.Tree.GetWordsByString("Invoice Total", page, null, null));
            Assert.Empty(doc.Tree.GetWordsByString("Invoice", At(400, 0, 800, 600), null, null));

            List<TParagraph> paragraphs = doc.Tree.GetParagraphsByString("Item Amount", page);
            Assert.Equal(new[] { "Item", "Amount" }, paragraphs.Select(p => p.ToStringWithSpaces()));

            // Between two tree nodes, and with a type whose elements hide the words.
            T2DNode from = doc.D.FindBeginNode(290, 0, Dimention.Y);
            T2DNode to = doc.D.FindBeginNode(410, 0, Dimention.Y);
            Assert.Equal("Total:", doc.Tree.GetParagraphsByString("Total: 3.50", from, to).Single().Words[0].Text);
            doc.Tree.CreateDRPKeywords(At(295, 40, 315, 200), null, new TKeywordReconstructionHints());
            Assert.Empty(doc.Tree.GetParagraphsByString("Total: 3.50", from, to, typeof(TKeyword)));
            Assert.Empty(doc.Tree.GetWordsByString("Title", from, to, null, null));
        }

        [Fact]
        public void TheClickedElementIsTheContainerUnderThePointElseTheParagraphElseTheBand()
        {
            Doc doc = new Doc();
            TTable table = doc.List();
            TKeyword keyword = doc.Tree.CreateFRPKeywords(At(295, 40, 315, 200))[0];
            TMetaTag tag = doc.Tree.BuildNewMetawords(At(415, 40, 435, 300), true, null)[0];
            TPage page = doc.D.GetPage(0);

            Assert.Same(table, Assert.Single(doc.Tree.GetClickedElement(page, new Point(60, 125), ObjectsCanvasPaint.NoMetawords)));
            Assert.Same(keyword, Assert.Single(doc.Tree.GetClickedElement(page, new Point(60, 305), ObjectsCanvasPaint.OnlyKeywords)));
            Assert.Equal("Notes", (Assert.Single(doc.Tree.GetClickedElement(page, new Point(60, 425), ObjectsCanvasPaint.NoMetawords)) as TParagraph).ToStringWithSpaces());
            Assert.Same(tag, Assert.Single(doc.Tree.GetClickedElement(page, new Point(60, 425), ObjectsCanvasPaint.OnlyMetawords)));
            Assert.Same(table.UpperAnchor, Assert.Single(doc.Tree.GetClickedElement(page, new Point(60, 65), ObjectsCanvasPaint.OnlyRegions)));
            Assert.Empty(doc.Tree.GetClickedElement(page, new Point(60, 425), ObjectsCanvasPaint.OnlyRegions));
            Assert.Same(page.Header, Assert.Single(doc.Tree.GetClickedElement(page, new Point(500, 20), ObjectsCanvasPaint.NoMetawords)));
            Assert.Same(page.Footer, Assert.Single(doc.Tree.GetClickedElement(page, new Point(500, 790), ObjectsCanvasPaint.NoMetawords)));
            Assert.Empty(doc.Tree.GetClickedElement(page, new Point(500, 600), ObjectsCanvasPaint.NoMetawords));
        }
    }
}
