/*
 * Rebuilds and searches the element tree of the document held by a TIDRF instance. It creates or
 * reshapes anchors, keywords, tables, text boxes and graphs from a selected TLocation, and it
 * finds key strings among paragraph words. Most public edit methods call SetAutoDecompression on
 * the document with a MutexProcessors value and call ReleaseAutoDecompression in a finally block.
 * The change methods share one sequence: record the old element's parent, anchors, name and
 * similar chain, remove it, ask a document processor for a replacement, and screen that
 * replacement with InvalidSelection, InsideMultirun and related checks. A replacement that passes
 * is relinked under the old name; if it fails, the old element is added back. Column edits walk
 * each table's NextSibling and NextSimilar links, and the word search walks paragraphs in Y order
 * while holding a per-page mutex.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using BRIMEVEL.General;
using BRIMEVEL.TranslationManager;

namespace BRIMEVEL.IDRF.IntervalTree
{
    /// <summary>
    /// This class contains all core methods to add and change IDRF items
    /// </summary>
    [Category("Translatable")]
    public class TreeFunctions: ITreeFunctions, IDisposable
    {
        /// <summary>
        /// Backing field for IDRF. Every method reaches the document through it, so it must be set
        /// through the second constructor or the property setter before any tree function runs.
        /// Dispose disposes it and sets it to null.
        /// </summary>
        private TIDRF m_Idrf = null;
        /// <summary>
        /// Set on the first Dispose call, so later calls return at once instead of disposing the
        /// TIDRF again.
        /// </summary>
        private bool m_IsDisposing;
        /// <summary>
        /// The setter only assigns the reference. It does not dispose an instance it replaces, and
        /// it does not check for null.
        /// </summary>
        public TIDRF IDRF
        {
            get { return m_Idrf; }
            set { m_Idrf = value; }
        }
        //Global Translation Manager Libraries
        TmBaseData tm = TmBaseData.Instance();
        /// <summary>
        /// Per-instance dictionary component. Its MultiLangTexts are filled only by the
        /// parameterless constructor. The warning texts shown below are fetched through
        /// tm.TextFromDictionary, using this class's full name and a key that matches one of these
        /// entries, with an English fallback passed inline.
        /// </summary>
        TmDicComponent tmDicComponentTreeFunctions = new TmDicComponent();

        /// <summary>
        /// this constructor set configurations of LocalTranslation Manager
        /// </summary>
        public TreeFunctions()
        {
            // Each entry has the form key=text. CanNotCreateTableText is the key that ChangeTable,
            // ChangeTableHeader and RecalculateRowsByColumnNumber look up before they show their
            // warning box.
            tmDicComponentTreeFunctions.MultiLangTexts = new string[] { "CanNotCreateTableText=Can not create table by these parameters.", "CanNotCreateKeywordText=Can not create keyword by these parameters." };
        }

        /// <summary>
        /// Construction of Tree Function class
        /// </summary>
        /// <param name="IDRF">TIDRF type contains all IDRF content</param>
        public TreeFunctions(TIDRF IDRF)
        {
            // This constructor only stores the TIDRF. Unlike the parameterless one, it does not
            // set the MultiLangTexts of the dictionary component.
            m_Idrf = IDRF;
        }

        #region Tree Function Definitions

        #region ChangeAnchor
        /// <summary>
        /// This method is called to change anchor and it will be added to the list of Anchors
        /// and rectify its index and other option
        /// </summary>
        /// <param name="BlockLocation">TLocation: selected location based on the mouse position
        /// and selection points                                       
        /// </param>
        /// <param name="OldAnchor">TAnchor: if old TAnchor type exists it will be
        /// used to create new anchor                              
        /// </param>
        /// <returns> TAnchor: returns new TAnchor based on the parameters</returns>
        public TAnchor ChangeAnchor(TLocation BlockLocation, TAnchor OldAnchor)
        {
            //Call the Processors to figure out what is appropriate
            IDRF.Document.SetAutoDecompression(MutexProcessors.TREEFUNCTIONS_ChangeAnchor);
            // The finally block pairs the release with the SetAutoDecompression call above on
            // every exit path, including exceptions thrown by the anchor processor or the
            // document.
            try
            {
                // The parent is captured before RemoveElement so that whichever anchor survives
                // can be put back under the same parent.
                IDocumentElement oldParent = OldAnchor.ParentElement;
                // The attached list is taken out and replaced with an empty list before removal.
                // The elements that referenced the old anchor therefore stay in oldAttached and
                // are repointed below.
                List<IReconstructableType> oldAttached = OldAnchor.AttachedElements;
                OldAnchor.AttachedElements = new List<IReconstructableType>();
                // The second argument is true here, as in the keyword paths. The table, text box
                // and graph change paths pass false when they remove their old element.
                IDRF.Document.RemoveElement(OldAnchor, true);

                // This is only a candidate built by the anchor processor from the new block. The
                // candidate does not join the document until AddAnchor is called on it below.
                TAnchor cellAnchor = IDRF.Document.IAnchorProcessor.CreateAnchor(BlockLocation);
                // The old anchor is kept when no candidate is built, when the candidate does not
                // overlap BlockLocation, or when the candidate lies in the multirun area under a
                // different parent than the old anchor.
                if (cellAnchor == null || InvalidSelection(cellAnchor.Location, BlockLocation) || InsideMultirun(cellAnchor, OldAnchor))
                {
                    string s = OldAnchor.Name;
                    // AddAnchor returns the instance now held by the document. The old name is
                    // saved first and set back if adding it changed the name.
                    cellAnchor = IDRF.Document.AddAnchor(OldAnchor);
                    if (cellAnchor.Name != s) cellAnchor.Name = s;
                }
                else
                {
                    // The new anchor is added and then given the old anchor's name, so references
                    // by name keep resolving to the same region.
                    cellAnchor = IDRF.Document.AddAnchor(cellAnchor);
                    if (cellAnchor.Name != OldAnchor.Name) cellAnchor.Name = OldAnchor.Name;
                }

                // Each attached element that referred to the old anchor as its upper or lower
                // anchor is repointed to the surviving anchor. A single element may hold it in
                // both roles, so both fields are checked.
                foreach (IReconstructableType rect in oldAttached)
                {
                    if (rect.UpperAnchor == OldAnchor) rect.UpperAnchor = cellAnchor;
                    if (rect.LowerAnchor == OldAnchor) rect.LowerAnchor = cellAnchor;
                }
                // The original attached list and parent are put back on the surviving anchor, so
                // callers see the same links as before the change, whichever branch ran.
                cellAnchor.AttachedElements = oldAttached;
                cellAnchor.ParentElement = oldParent;
                return cellAnchor;
            }
            finally
            {
                IDRF.Document.ReleaseAutoDecompression(MutexProcessors.TREEFUNCTIONS_ChangeAnchor);
            }
        }
        #endregion ChangeAnchor

        #region ChangeKeyword
        /// <summary>
        /// This method is called to change Keywords based on the mouse position on selected object and
        /// if OldKeyword same as Event value proper creation event called to create keyword
        /// </summary>
        /// <param name="BlockLocation">TLocation: selected location based on the mouse position
        /// and selection points                                       
        /// </param>
        /// <param name="OldKeyword">TKeyword: if old TKeyword type exists it will be
        /// used to create new anchor                              
        /// </param>
        /// <param name="CreationEvent">DRPKeywordCreationEvent: It is to set the position 
        /// of created keyword horizontal or vertical used for create keyword and 
        /// it will be set based on the click position on elements</param>
        /// <param name="ec">ElementControls: enumuration to set element control status</param>
        /// <returns></returns>
        public List<TKeyword> ChangeKeyword(TLocation BlockLocation, TKeyword OldKeyword, DRPKeywordCreationEvent CreationEvent, ElementControls ec)
        {
            // Every exit of this method, including the early return on a null keyword, goes
            // through the finally block that releases this mutex.
            IDRF.Document.SetAutoDecompression(MutexProcessors.TREEFUNCTIONS_ChangeDRPKeywords);
            try
            {
                // A null keyword yields an empty list rather than null, so callers can iterate the
                // result without a check.
                if (OldKeyword == null) return new List<TKeyword>();

                //Rectify the Creation method
                TKeywordCreationMethod km = TKeywordCreationMethod.Horizontal;
                // km defaults to Horizontal and is read from existing hints when they exist. A
                // keyword without hints gets a clone of IDRF.Conditions.KeywordRH, so the Clone
                // call further down always has hints to copy.
                if (OldKeyword.ReconstructionHints != null) km = (OldKeyword.ReconstructionHints as TKeywordReconstructionHints).CreationMethod;
                else
                {
                    OldKeyword.ReconstructionHints = IDRF.Conditions.KeywordRH.Clone() as TKeywordReconstructionHints;
                }

                // oldAnchor is non-null only when the parent is a TAnchor. oldParent keeps any
                // parent type, for reassignment to the results at the end.
                TAnchor oldAnchor = OldKeyword.ParentElement as TAnchor;
                IDocumentElement oldParent = OldKeyword.ParentElement;
                // If removal fails, nothing has changed yet. The document's own copy is fetched by
                // name, its hints are restored, and it is returned as the single item of the
                // result list.
                if (IDRF.Document.RemoveElement(OldKeyword, true) == false)
                {
                    List<TKeyword> Fail = new List<TKeyword>();
                    OldKeyword = IDRF.Document.GetKeyword(OldKeyword.Name);
                    OldKeyword.RestoreReconstructionHints();
                    Fail.Add(OldKeyword);
                    return Fail;
                }

                // The hints are cloned so that the boundary edit below does not touch the old
                // keyword's hints, which are still needed if creation fails and the old keyword is
                // added back.
                TKeywordReconstructionHints RH = OldKeyword.ReconstructionHints.Clone() as TKeywordReconstructionHints;
                float CBx1 = RH.CreationBoundaries.Left;
                float CBx2 = RH.CreationBoundaries.Right;
                float CBy1 = RH.CreationBoundaries.Top;
                float CBy2 = RH.CreationBoundaries.Bottom;
                // The dragged handle decides which edges of the creation boundaries follow
                // BlockLocation; corner handles move two edges and other values change none.
                // Example: with boundaries left 10, top 20, right 200, bottom 400 and BottomRight
                // dragged to right 300, bottom 500, the result is 10, 20, 300, 500.
                switch (ec)
                {
                    case ElementControls.TopCenter:
                        CBy1 = BlockLocation.Top;
                        break;
                    case ElementControls.RightCenter:
                        CBx2 = BlockLocation.Right;
                        break;
                    case ElementControls.BottomCenter:
                        CBy2 = BlockLocation.Bottom;
                        break;
                    case ElementControls.LeftCenter:
                        CBx1 = BlockLocation.Left;
                        break;
                    case ElementControls.TopLeft:
                        CBy1 = BlockLocation.Top;
                        CBx1 = BlockLocation.Left;
                        break;
                    case ElementControls.TopRight:
                        CBy1 = BlockLocation.Top;
                        CBx2 = BlockLocation.Right;
                        break;
                    case ElementControls.BottomLeft:
                        CBy2 = BlockLocation.Bottom;
                        CBx1 = BlockLocation.Left;
                        break;
                    case ElementControls.BottomRight:
                        CBy2 = BlockLocation.Bottom;
                        CBx2 = BlockLocation.Right;
                        break;
                }
                // The arguments are passed in the order left, top, right, bottom, the same order
                // as the four values read above.
                RH.CreationBoundaries = new TCreationBoundaries(CBx1, CBy1, CBx2, CBy2);

                List<TKeyword> Nk;
                // Without a creation event, the orientation stored in km decides the layout. With
                // an event, the event overload of DRPKeywordCreator is used and km is ignored.
                if (CreationEvent == null) Nk = IDRF.Document.IKeyWordProcessor.DRPKeywordCreator(BlockLocation, km, RH);
                else Nk = IDRF.Document.IKeyWordProcessor.DRPKeywordCreator(BlockLocation, CreationEvent, RH);
                // When nothing is created, the old keyword is added back under its saved name,
                // fetched again from the document, and its hints are restored. It is returned as a
                // one-item list, matching the shape of the removal-failure path.
                if (Nk == null || Nk.Count == 0)
                {
                    string s = OldKeyword.Name;
                    IDRF.Document.AddKeyword(OldKeyword);
                    if (OldKeyword.Name != s) OldKeyword.Name = s;

                    List<TKeyword> Fail = new List<TKeyword>();
                    OldKeyword = IDRF.Document.GetKeyword(OldKeyword.Name);
                    OldKeyword.RestoreReconstructionHints();
                    Fail.Add(OldKeyword);
                    return Fail;
                }

                // When exactly one keyword results, it takes the old name. If the returned object
                // has no TreeNode, the copy the document holds under that name is renamed instead.
                if (Nk.Count == 1 && Nk[0].Name != OldKeyword.Name)
                {
                    TKeyword temp = Nk[0].TreeNode == null ? IDRF.Document.GetKeyword(Nk[0].Name) : Nk[0];
                    temp.Name = OldKeyword.Name;
                }

                #region Solving Image2Keywords merge incompatibility
                // The loop runs backwards so that RemoveAt does not shift indices still to be
                // visited. Each keyword that does not overlap the block, or that falls in the
                // multirun area, is removed from the document and from the list.
                for (int i = Nk.Count - 1; i >= 0; i--)
                {
                    if (InvalidSelection(Nk[i].Location, BlockLocation) || InsideMultirun(Nk[i], OldKeyword))
                    {
                        IDRF.Document.RemoveElement(Nk[i], true);
                        Nk.RemoveAt(i);
                    }
                }
                // If filtering removed every keyword, a fresh keyword is built from the old Keys
                // and Values, renamed to the old name and given back its restored hints. The
                // caller therefore always receives at least one keyword once the method gets this
                // far.
                if (Nk.Count < 1)
                {
                    TKeyword temp = IDRF.Document.AddKeyword(OldKeyword.Keys, OldKeyword.Values);
                    if (temp.Name != OldKeyword.Name) temp.Name = OldKeyword.Name;
                    temp.RestoreReconstructionHints();
                    Nk.Add(temp);
                }
                #endregion

                // Each resulting keyword is placed under the old parent, which may be an anchor,
                // another element or null.
                foreach (TKeyword k in Nk) k.ParentElement = oldParent;
                // The loop that follows calls List.Remove until it returns false, because Remove
                // drops only the first match and the old keyword could appear more than once. The
                // new keywords are then appended at the end of the anchor's Elements.
                if (oldAnchor != null)
                {
                    while (oldAnchor.Elements.Remove(OldKeyword)) ;
                    foreach (TKeyword k in Nk) oldAnchor.Elements.Add(k);
                }

                return Nk;
            }
            finally
            {
                IDRF.Document.ReleaseAutoDecompression(MutexProcessors.TREEFUNCTIONS_ChangeDRPKeywords);
            }
        }
        #endregion ChangeKeyword

        #region ChangeTable
        /// <summary>
        /// This method is called when user change existing TTable by resising and etc
        /// </summary>
        /// <param name="BlockLocation">TLocation: selected location based on the mouse position
        /// and selection points                                       
        /// </param>
        /// <param name="OldTable">TTable: if old TTable type exists it will be
        /// used to create new anchor                              
        /// </param>
        /// <param name="ec">ElementControls: enumuration to set element control status</param>
        /// <returns></returns>
        public TTable ChangeTable(TLocation BlockLocation, TTable OldTable, ElementControls ec)
        {
            // A null table returns null before the mutex is taken, so no release is needed on this
            // path.
            if (OldTable == null) return null;
            IDRF.Document.SetAutoDecompression(MutexProcessors.TREEFUNCTIONS_ChangeTable);
            try
            {
                TAnchor oldAnchor = OldTable.ParentElement as TAnchor;
                List<TTable> oldTTableList = new List<TTable>();
                TTable temp = OldTable;
                // The old table and each table after it in its NextSimilar chain are collected
                // before removal. The collected chain is what gets added back and relinked if no
                // valid replacement can be built.
                while (temp != null) { oldTTableList.Add(temp); temp = temp.NextSimilar; }
                // Removal passes false as the second argument, unlike the keyword and anchor
                // paths, which pass true.
                IDRF.Document.RemoveElement(OldTable, false);

                // Old Table Used as template
                IDocumentElement oldParent = OldTable.ParentElement;
                // A clone of the old hints serves as the template for SelectTable. If the hints
                // are not table hints the cast yields null, and a fresh TTableReconstructionHints
                // is used instead.
                TTableReconstructionHints rect = OldTable.ReconstructionHints.Clone() as TTableReconstructionHints;
                if (rect == null) rect = new TTableReconstructionHints();

                float CBx1 = rect.CreationBoundaries.Left;
                float CBx2 = rect.CreationBoundaries.Right;
                float CBy1 = rect.CreationBoundaries.Top;
                float CBy2 = rect.CreationBoundaries.Bottom;
                // This is the same handle mapping as in ChangeKeyword. Each ElementControls value
                // moves the matching edges of the creation boundaries to BlockLocation, and values
                // not listed leave the boundaries unchanged.
                switch (ec)
                {
                    case ElementControls.TopCenter:
                        CBy1 = BlockLocation.Top;
                        break;
                    case ElementControls.RightCenter:
                        CBx2 = BlockLocation.Right;
                        break;
                    case ElementControls.BottomCenter:
                        CBy2 = BlockLocation.Bottom;
                        break;
                    case ElementControls.LeftCenter:
                        CBx1 = BlockLocation.Left;
                        break;
                    case ElementControls.TopLeft:
                        CBy1 = BlockLocation.Top;
                        CBx1 = BlockLocation.Left;
                        break;
                    case ElementControls.TopRight:
                        CBy1 = BlockLocation.Top;
                        CBx2 = BlockLocation.Right;
                        break;
                    case ElementControls.BottomLeft:
                        CBy2 = BlockLocation.Bottom;
                        CBx1 = BlockLocation.Left;
                        break;
                    case ElementControls.BottomRight:
                        CBy2 = BlockLocation.Bottom;
                        CBx2 = BlockLocation.Right;
                        break;
                }
                rect.CreationBoundaries = new TCreationBoundaries(CBx1, CBy1, CBx2, CBy2);

                // The template's modification actions are cleared before SelectTable builds from
                // it. ChangeCols adds commands to these lists for similar tables.
                rect.Modifications.Actions.Clear();

                // For a table not built from borders, UseByBorderInAutomatic is forced to false
                // while SelectTable runs. The old value is copied back afterwards onto the
                // template and onto both hint sets of the new table.
                if (!OldTable.IsCreatedByBorder) rect.UseByBorderInAutomatic = false;
                // BlockLocation is cloned so that the table processor works on its own copy rather
                // than on the caller's location object.
                TTable table = IDRF.Document.ITableProcessor.SelectTable((TLocation)BlockLocation.Clone(), null, rect);
                if (!OldTable.IsCreatedByBorder)
                {
                    rect.UseByBorderInAutomatic = (OldTable.ReconstructionHints as TTableReconstructionHints).UseByBorderInAutomatic;
                    if (table != null)
                    {
                        // A result with no TreeNode is swapped for the copy the document holds
                        // under that name before it is renamed and its hints are changed.
                        if (table.TreeNode == null) table = IDRF.Document.GetTable(table.Name);
                        if (table.Name != OldTable.Name) table.Name = OldTable.Name;
                        (table.ReconstructionHints as TTableReconstructionHints).UseByBorderInAutomatic = rect.UseByBorderInAutomatic;
                        (table.BuildReconstructionHints as TTableReconstructionHints).UseByBorderInAutomatic = rect.UseByBorderInAutomatic;
                    }
                }

                //Make sure the table is valid
                if (table != null && !InvalidSelection(table.Location, BlockLocation) && !InsideMultirun(table, OldTable))
                {
                    if (table.TreeNode == null) table = IDRF.Document.GetTable(table.Name);
                    if (table.Name != OldTable.Name) table.Name = OldTable.Name;
                    // Anchors are searched again around the new table position. Any anchor that is
                    // a header or footer is removed from the document and unlinked, so a table
                    // never keeps those as bounds.
                    table.UpperAnchor = IDRF.Document.IAnchorProcessor.FindUpperAnchor(table, true);
                    table.LowerAnchor = IDRF.Document.IAnchorProcessor.FindLowerAnchor(table, true);
                    if (table.UpperAnchor != null) if (table.UpperAnchor.ElementFlags.IsHeader || table.UpperAnchor.ElementFlags.IsFooter)
                        {
                            IDRF.Document.RemoveElement(table.UpperAnchor);
                            table.UpperAnchor = null;
                        }
                    if (table.LowerAnchor != null) if (table.LowerAnchor.ElementFlags.IsHeader || table.LowerAnchor.ElementFlags.IsFooter)
                        {
                            IDRF.Document.RemoveElement(table.LowerAnchor);
                            table.LowerAnchor = null;
                        }
                    if (table.UpperAnchor != null)
                    {
                        // Each remaining anchor is replaced by the document's instance of that
                        // name. The table is then added to the anchor's AttachedElements unless it
                        // is already there, which avoids duplicate entries.
                        table.UpperAnchor = IDRF.Document.GetAnchor(table.UpperAnchor.Name);
                        if (!table.UpperAnchor.AttachedElements.Contains(table)) table.UpperAnchor.AttachedElements.Add(table);
                    }
                    if (table.LowerAnchor != null)
                    {
                        table.LowerAnchor = IDRF.Document.GetAnchor(table.LowerAnchor.Name);
                        if (!table.LowerAnchor.AttachedElements.Contains(table)) table.LowerAnchor.AttachedElements.Add(table);
                    }
                    if (table.Name != OldTable.Name) table.Name = OldTable.Name;
                    // The new table goes back under the parent the old table had, so tree position
                    // is kept across the rebuild.
                    table.ParentElement = oldParent;
                }
                else
                {
                    // On failure, any table that was built is removed first. The old chain is then
                    // re-added from its last table to its first.
                    if (table != null) IDRF.Document.RemoveElement(table);
                    string s = OldTable.Name;
                    // Each old table loses its similar links, receives a fresh name from the
                    // document and is added again, and the instance the document returns replaces
                    // the list entry. The forward loop below then relinks the chain: for A, B, C
                    // it sets A.NextSimilar to B, B.PrevSimilar to A, B.NextSimilar to C and
                    // C.PrevSimilar to B.
                    for (int i = oldTTableList.Count - 1; i >= 0; i--)
                    {
                        oldTTableList[i].NextSimilarEW = null;
                        oldTTableList[i].PrevSimilarEW = null;
                        oldTTableList[i].Name = IDRF.Document.GetNewName(oldTTableList[i]);
                        oldTTableList[i] = IDRF.Document.AddTable(oldTTableList[i]);
                    }
                    for (int i = 0; i < oldTTableList.Count - 1; i++)
                    {
                        IDRF.Document.GetTable(oldTTableList[i].Name).NextSimilar = oldTTableList[i + 1];
                        IDRF.Document.GetTable(oldTTableList[i + 1].Name).PrevSimilar = oldTTableList[i];
                    }
                    // The head of the chain is fetched from the document and its hints are
                    // restored. After the self-assignment of the name, the saved old name is set
                    // back.
                    table = IDRF.Document.GetTable(oldTTableList[0].Name);
                    table.RestoreReconstructionHints();
                    table.Name = table.Name; //To retirve the reconstructionhints
                    table.Name = s;

                    string TranslateMessageText = tm.TextFromDictionary(GetType().FullName, "CanNotCreateTableText", "Can not create table by these parameters.");
                    // The warning box is modal and carries the table name as its caption. This
                    // method therefore does not return until the user dismisses it.
                    MessageBox.Show(TranslateMessageText, table.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // The owning anchor is fetched by name if its TreeNode is null. Every occurrence
                // of the old table in its Elements is removed, and the resulting table, new or
                // restored, is appended.
                if (oldAnchor != null)
                {
                    if (oldAnchor.TreeNode == null) oldAnchor = IDRF.Document.GetAnchor(oldAnchor.Name);
                    while (oldAnchor.Elements.Remove(OldTable)) ;
                    oldAnchor.Elements.Add(table);
                }

                return table;
            }
            finally
            {
                IDRF.Document.ReleaseAutoDecompression(MutexProcessors.TREEFUNCTIONS_ChangeTable);
            }
        }
        #endregion ChangeTable

        #region ChangeTableHeader
        /// <summary>
        /// This method is called when the table is selected and user change table's header
        /// </summary>
        /// <param name="OldTable">TTable: if old TTable type exists it will be
        /// used to create new anchor</param>
        /// <returns> returns new TTable with new settings </returns>
        public TTable ChangeTableHeader(TTable OldTable)
        {
            // A null table returns null before the mutex is taken.
            if (OldTable == null) return null;
            IDRF.Document.SetAutoDecompression(MutexProcessors.TREEFUNCTIONS_ChangeTable);
            try
            {
                TAnchor oldAnchor = OldTable.ParentElement as TAnchor;
                // The anchors and the NextSimilar chain are taken before removal, which detaches
                // the anchors and takes the similar tables out of the document.
                TAnchor oldUpperAnchor = OldTable.UpperAnchor;
                // The old anchors are reused as they are, rather than being searched again as
                // ChangeTable does. The header change keeps the table's vertical placement.
                TAnchor oldLowerAnchor = OldTable.LowerAnchor;
                // The list holds OldTable, then each NextSimilar in turn, and ends with a single
                // null entry, because the loop stops once it has appended a null. For a chain A to
                // B it holds A, B, null.
                List<TTable> oldTTableList = new List<TTable>();
                oldTTableList.Add(OldTable);
                while (oldTTableList[oldTTableList.Count - 1] != null) oldTTableList.Add(oldTTableList[oldTTableList.Count - 1].NextSimilar);

                // The second argument is false, as in ChangeTable.
                IDRF.Document.RemoveElement(OldTable, false);
               
                 //Old Table Used as template 
                IDocumentElement oldParent = OldTable.ParentElement;
                TTableReconstructionHints rect = OldTable.ReconstructionHints.Clone() as TTableReconstructionHints;
                if (rect == null) rect = new TTableReconstructionHints();

                // The creation boundaries are copied from the old hints without any handle
                // adjustment, so only header-related hints can differ from the old build.
                rect.CreationBoundaries = OldTable.ReconstructionHints.CreationBoundaries;

                rect.Modifications.Actions.Clear();

                if (!OldTable.IsCreatedByBorder) rect.UseByBorderInAutomatic = false;
                // SelectTable works on a clone of the old table's own location rather than on a
                // user selection.
                TTable table = IDRF.Document.ITableProcessor.SelectTable((TLocation)OldTable.Location.Clone(), null, rect);

                //Make sure the table is valid
                if (table != null && !InvalidSelection(table.Location, OldTable.Location) && !InHeaderFooter(table.Location) && !InOtherTableLocation(table))
                {
                    if (table.TreeNode == null) table = IDRF.Document.GetTable(table.Name);
                    if (table.Name != OldTable.Name) table.Name = OldTable.Name;
                    
                    // The border setting is restored only after validation here, and only when the
                    // table was not created by borders. It is then copied to both hint sets of the
                    // new table.
                    if (!OldTable.IsCreatedByBorder)
                    {
                        rect.UseByBorderInAutomatic = (OldTable.ReconstructionHints as TTableReconstructionHints).UseByBorderInAutomatic;
                        (table.ReconstructionHints as TTableReconstructionHints).UseByBorderInAutomatic = rect.UseByBorderInAutomatic;
                        (table.BuildReconstructionHints as TTableReconstructionHints).UseByBorderInAutomatic = rect.UseByBorderInAutomatic;
                    }
                    
                    // The saved anchors are put back and the table is appended to their
                    // AttachedElements. No Contains check is made at this point.
                    table.UpperAnchor = oldUpperAnchor;
                    if (table.UpperAnchor != null) table.UpperAnchor.AttachedElements.Add(table);
                    table.LowerAnchor = oldLowerAnchor;
                    if (table.LowerAnchor != null) table.LowerAnchor.AttachedElements.Add(table);
                    table.ParentElement = oldParent;
                    // A key column other than -1 triggers a row rebuild around that column.
                    // RecalculateRowsByColumnNumber may return a different table instance, so the
                    // variable is reassigned.
                    if (OldTable.KeyColumn != -1)
                    {
                        table = RecalculateRowsByColumnNumber(table, OldTable.KeyColumn);
                    }
                }
                else
                {
                    if (table != null) IDRF.Document.RemoveElement(table);
                    
                    // The loop starts at Count - 2, so the trailing null is only used as the last
                    // table's NextSimilar. For A, B, null: B gets NextSimilar null and is added;
                    // then A gets NextSimilar B, B gets PrevSimilar A, and A is added. The
                    // variable table therefore ends at the head.
                    for (int i = oldTTableList.Count - 2; i >= 0; i--)
                    {
                        oldTTableList[i].NextSimilar = oldTTableList[i + 1];
                        if (oldTTableList[i + 1] != null) oldTTableList[i + 1].PrevSimilar = oldTTableList[i];
                        table = IDRF.Document.AddTable(oldTTableList[i]);
                    }
                    if (table.Name != OldTable.Name) table.Name = OldTable.Name;
                    // The hints are restored on the document's instance, fetched by name, rather
                    // than on the local reference.
                    IDRF.Document.GetTable(table.Name).RestoreReconstructionHints();
                    string TranslateMessageText = tm.TextFromDictionary(GetType().FullName, "CanNotCreateTableText", "Can not create table by these parameters.");
                    // This warning uses the default caption, unlike the ChangeTable warning, which
                    // uses the table name.
                    MessageBox.Show(TranslateMessageText);
                }

                if (oldAnchor != null)
                {
                    // A stale anchor, one with no TreeNode, is replaced by the document's instance
                    // of the same name before its Elements are edited.
                    if (oldAnchor.TreeNode == null) oldAnchor = IDRF.Document.GetAnchor(oldAnchor.Name);
                    // An anchor whose only element was this table is removed entirely when no
                    // table resulted. Otherwise every occurrence of the old table is removed and
                    // the result is appended if it is missing.
                    if (oldAnchor.Elements.Count==1 && oldAnchor.Elements[0] == OldTable && table == null) IDRF.Document.RemoveElement(oldAnchor, true);
                    else
                    {
                        while (oldAnchor.Elements.Remove(OldTable)) ;
                        if (table != null && !oldAnchor.Elements.Contains(table)) oldAnchor.Elements.Add(table);
                        // Once the anchor's element list is empty, the anchor itself is removed
                        // from the document.
                        if (oldAnchor.Elements == null || oldAnchor.Elements.Count == 0) IDRF.Document.RemoveElement(oldAnchor, true);
                    }
                }

                return table;
            }
            finally
            {
                IDRF.Document.ReleaseAutoDecompression(MutexProcessors.TREEFUNCTIONS_ChangeTable);
            }
        }
        #endregion ChangeTableHeader

        #region CreateTable
        /// <summary>
        /// Creates a table on the specified location with the specified reconstruction hints
        /// </summary>
        /// <param name="location"> TLocation type  : Selected TLocation on which new table will be created. </param>
        /// <param name="rechints"> TTableReconstructionHints type : Selected rechints of the TTable type </param>
        /// <returns> Returns created table on the TLocation with the TTableReconstructionHints conditions </returns>
        public TTable CreateTable(TLocation location, TTableReconstructionHints rechints)
        {
            // The mutex is taken here, so the second CreateTable overload, which calls this one,
            // does not take a mutex of its own.
            IDRF.Document.SetAutoDecompression(MutexProcessors.TREEFUNCTIONS_CreateTable);
            try
            {
                TTable table = IDRF.Document.ITableProcessor.SelectTable((TLocation)location.Clone(), null, rechints);
                // A missing table, or one with no rows or no columns, returns null at once.
                if (table == null || table.Rows.Count == 0 || table.Cols.Count == 0) return null;
                // A table is kept only if it overlaps the requested location, stays out of the
                // multirun area, is not inside a header or footer and does not overlap another
                // table.
                if (table != null && !InvalidSelection(table.Location, location) && !InsideMultirun(table, null) && !InHeaderFooter(table.Location) && !InOtherTableLocation(table))
                {
                    if (table.TreeNode == null) table = IDRF.Document.GetTable(table.Name);
                    // Anchors are set by the processor only when SelectTable produced neither an
                    // upper nor a lower anchor.
                    if (table.UpperAnchor == null && table.LowerAnchor == null) IDRF.Document.IAnchorProcessor.SetAnchors(table, true);

                    // Each anchor is swapped for the document's instance of that name. The table
                    // is then recorded once in that anchor's AttachedElements.
                    if (table.UpperAnchor != null)
                    {
                        table.UpperAnchor = IDRF.Document.GetAnchor(table.UpperAnchor.Name);
                        if (!table.UpperAnchor.AttachedElements.Contains(table)) table.UpperAnchor.AttachedElements.Add(table);
                    }
                    if (table.LowerAnchor != null)
                    {
                        table.LowerAnchor = IDRF.Document.GetAnchor(table.LowerAnchor.Name);
                        if (!table.LowerAnchor.AttachedElements.Contains(table)) table.LowerAnchor.AttachedElements.Add(table);
                    }

                    return table;
                }
                else if (table != null)
                {
                    // For a rejected table, the table is first taken out of its anchors' attached
                    // lists. An anchor is then removed unless its first element is a TParagraph,
                    // and finally the table itself is removed.
                    if (table.UpperAnchor != null)
                    {
                        if (table.UpperAnchor.AttachedElements.Contains(table)) table.UpperAnchor.AttachedElements.Remove(table);
                        if (table.UpperAnchor.Elements.Count <= 0 || !(table.UpperAnchor.Elements[0] is TParagraph)) IDRF.Document.RemoveElement(table.UpperAnchor, true);
                    }
                    if (table.LowerAnchor != null)
                    {
                        if (table.LowerAnchor.AttachedElements.Contains(table)) table.LowerAnchor.AttachedElements.Remove(table);
                        if (table.LowerAnchor.Elements.Count <= 0 || !(table.LowerAnchor.Elements[0] is TParagraph)) IDRF.Document.RemoveElement(table.LowerAnchor, true);
                    }
                    IDRF.Document.RemoveElement(table);
                    return null;
                }

                return null;
            }
            finally
            {
                IDRF.Document.ReleaseAutoDecompression(MutexProcessors.TREEFUNCTIONS_CreateTable);
            }
        }
        #endregion CreateTable

        #region CreateTable2
        /// <summary>
        /// Creates a table after the creation event has confirmed the table parameters
        /// </summary>
        /// <param name="location"> TLocation type  : Selected TLocation on which new table will be created. </param>
        /// <param name="rechints"> TTableReconstructionHints type : Selected rechints of the TTable type </param>
        /// <param name="CreationEvent"> TableCreationEvent type : event asked to confirm the creation </param>
        /// <returns> Returns created table on the TLocation with the TTableReconstructionHints conditions </returns>
        public TTable CreateTable(TLocation location, TTableReconstructionHints rechints, TableCreationEvent CreationEvent)
        {
            // The elapsed milliseconds are measured around the whole call. They are written to the
            // console in the finally block on every exit, including a cancelled creation.
            int tick = Environment.TickCount;
            try
            {
                // The local flag values serve only as defaults. When a creation event exists, it
                // receives flags as an out parameter and must assign them, so it replaces them.
                TableCreationFlags flags;
                flags.LookForSimilar = false;
                flags.AllowMergeCols = true;
                flags.MaintainOriginalCells = true;
                flags.AllowMergeRows = true;
                flags.CheckFillRate = true;
                flags.HorizontallyBound = false;
                flags.LockByRowCount = false;
                flags.LockByColCount = true;
                flags.LockBordersColor = false;
                // The creation boundaries are set exactly to the selected location before the
                // table parameters are evaluated.
                rechints.CreationBoundaries = new TCreationBoundaries(location.Left, location.Top, location.Right, location.Bottom);
                // The table processor fills rechints from the location before the event sees them,
                // so the event is shown the evaluated parameters.
                IDRF.Document.ITableProcessor.EvaluateTableParams(location, rechints);
                // Without an event, the method is treated as Ok and creation proceeds directly.
                TTableCreationMethod method = CreationEvent != null ? CreationEvent(rechints, out flags, location) : TTableCreationMethod.Ok;
                // Any result other than Cancel leads to creation, NA included.
                if (method != TTableCreationMethod.Cancel || method == TTableCreationMethod.NA)
                {
                    // The creation itself, including the mutex and all validation, is delegated to
                    // the first overload, using the hints as the event left them.
                    return CreateTable(location, rechints);
                }
                return null;
            }
            finally
            {
                tick = Environment.TickCount - tick;
                this.IDRF.WriteMessageToConsole("Time to create table: " + tick + " ms");
            }

        }
        #endregion CreateTable2

        #region CreateAnchor
        /// <summary>
        /// This method is called when acceptable event is called to create new TAnchor
        /// </summary>
        /// <param name="location"> TLocation type  : Selected TLocation on which new table will be created. </param>
        /// <returns> TAnchor: new created TAnchor is returned </returns>
        public TAnchor CreateAnchor(TLocation location)
        {
            // The mutex brackets both building the anchor and adding it to the document.
            IDRF.Document.SetAutoDecompression(MutexProcessors.TREEFUNCTIONS_CreateAnchor);
            try
            {
                TAnchor anchor = IDRF.Document.IAnchorProcessor.CreateAnchor(location);
                // A candidate that is missing, does not overlap the location, or lies in the
                // multirun area returns null. A rejected candidate is not added to the document.
                if (anchor == null || InvalidSelection(anchor.Location, location) || InsideMultirun(anchor, null)) return null;
                // The document's returned instance is passed back, not the processor's candidate
                // object.
                return IDRF.Document.AddAnchor(anchor);
            }
            finally
            {
                IDRF.Document.ReleaseAutoDecompression(MutexProcessors.TREEFUNCTIONS_CreateAnchor);
            }
        }
        #endregion CreateAnchor

        #region CreateFRPKeywords
        /// <summary>
        /// This method create keyword based on the TLocation which related mouse selection
        /// </summary>
        /// <param name="location"> TLocation type  : Selected TLocation on which new table will be created. </param>
        /// <returns> TKeyword: returns created TKeyword</returns>
        public List<TKeyword> CreateFRPKeywords(TLocation location)
        {
            // FRP keywords use the DRP creation path with no creation event and fresh default
            // hints.
            return CreateDRPKeywords(location, null, new TKeywordReconstructionHints());
        }
        #endregion CreateFRPKeywords

        #region CreateKeywordDRP
        /// <summary>
        /// This method create keyword based on the TLocation and TKeywordReconstructionHints
        /// and related mouse selection
        /// </summary>
        /// <param name="BlockLocation"> TLocation type  : Selected TLocation on which new table will be created. </param>
        /// <param name="CreationEvent"> DRPKeywordCreationEvent type : keyword creation event method, 
        /// if user selects keyword the selected keyword checks the creation event and call creation event</param>
        /// <param name="rechints"> TKeywordReconstructionHints : keyword rechints define the rectification of
        /// keyword based on the parameters and witch boundary should be used to create keyword</param>
        /// <returns> created TKeyword is returned </returns>
        public List<TKeyword> CreateDRPKeywords(TLocation BlockLocation, DRPKeywordCreationEvent CreationEvent, TKeywordReconstructionHints rechints)
        {
            // The mutex is released in finally, on the normal path and after the catch below.
            IDRF.Document.SetAutoDecompression(MutexProcessors.TREEFUNCTIONS_CreateDRPKeywords);
            try
            {
                // If the document has no keyword processor, the result is an empty list rather
                // than null.
                if (IDRF.Document.IKeyWordProcessor != null)
                {
                    List<TKeyword> tKeywordList = IDRF.Document.IKeyWordProcessor.DRPKeywordCreator(BlockLocation, CreationEvent, rechints);
                    // A null result from the creator is turned into an empty list so that the
                    // filter loop below can run.
                    if (tKeywordList == null) tKeywordList = new List<TKeyword>();
                    // The loop runs backwards so that RemoveAt keeps the remaining indices valid.
                    // Keywords outside the block or inside the multirun area are removed from the
                    // document and from the list.
                    for (int i = tKeywordList.Count - 1; i >= 0; i--)
                    {
                        if (InvalidSelection(tKeywordList[i].Location, BlockLocation) || InsideMultirun(tKeywordList[i], null))
                        {
                            IDRF.Document.RemoveElement(tKeywordList[i], true);
                            tKeywordList.RemoveAt(i);
                        }
                    }
                    return tKeywordList;
                }
                return new List<TKeyword>();
            }
            catch (Exception)
            {
                // Any exception from the creator or the filtering yields an empty list, so callers
                // cannot tell a failure from an empty result.
                return new List<TKeyword>();
            }
            finally
            {
                IDRF.Document.ReleaseAutoDecompression(MutexProcessors.TREEFUNCTIONS_CreateDRPKeywords);
            }
        }
        #endregion CreateKeywordDRP

        #region ReconstructTable
        /// <summary>
        /// This method is used after any changes applied to the table like first or the last
        /// row is changed it calls this method to reconstruct table based on the all setting
        /// and rows
        /// </summary>
        /// <param name="UpperAnchor"> TAnchor type  : Selected Upper TAnchor </param>
        /// <param name="LowerAnchor"> TAnchor type : Selected Lower TAnchor </param>
        /// <param name="OldTable"> TTable type : Selected TTable</param>
        /// <returns> The method returns reconstructed table </returns>
        public TTable ReconstructTable(TAnchor UpperAnchor, TAnchor LowerAnchor, TTable OldTable)
        {
            IDRF.Document.SetAutoDecompression(MutexProcessors.TREEFUNCTIONS_ReconstructTable);
            try
            {
                // The default search area covers the whole document: top 0, left 0, bottom at the
                // last page's height, right at Int32.MaxValue, from page 0 to the last page.
                TLocation loc = new TLocation(0, 0, IDRF.Document.GetPage(IDRF.Document.PagesCount - 1).Height, Int32.MaxValue, 0, IDRF.Document.PagesCount - 1);
                // The old table's anchors are saved because they are temporarily replaced by the
                // passed anchors for the SelectTable call and restored right after it.
                TAnchor OldUpperAnchor = OldTable.UpperAnchor;
                TAnchor OldLowerAnchor = OldTable.LowerAnchor;
                // An upper anchor moves the area start to the anchor's bottom on its end page.
                // Without one, a table whose parent is the document starts the area at its own
                // bottom and end page.
                if (UpperAnchor != null)
                {
                    loc.Top = UpperAnchor.Location.Bottom;
                    loc.StartPage = UpperAnchor.Location.EndPage;
                    OldTable.UpperAnchor = UpperAnchor;
                }
                else if (OldTable.Parent == IDRF.Document)
                {
                    loc.Top = OldTable.Location.Bottom;
                    loc.StartPage = OldTable.Location.EndPage;
                }
                // A lower anchor moves the area end to the anchor's top on its start page.
                if (LowerAnchor != null)
                {
                    loc.Bottom = LowerAnchor.Location.Top;
                    loc.EndPage = LowerAnchor.Location.StartPage;
                    OldTable.LowerAnchor = LowerAnchor;
                }
                // The band limits are copied into locals for the overlap test after SelectTable.
                float low = loc.Bottom;
                int lowp = loc.EndPage;
                float high = loc.Top;
                int highp = loc.StartPage;
                // The old table is passed as the template, and its own hints drive the rebuild.
                TTable table = IDRF.Document.ITableProcessor.SelectTable(loc, OldTable, OldTable.ReconstructionHints as TTableReconstructionHints);
                // The saved anchors are put back, so the temporary assignment affects only
                // SelectTable.
                OldTable.UpperAnchor = OldUpperAnchor;
                OldTable.LowerAnchor = OldLowerAnchor;
                if (table != null)
                {
                    // A result is accepted only if it starts before the band end and ends after
                    // the band start, both compared page first, then by y. Example: a band on page
                    // 2 from y 100 to y 600 rejects a table on page 2 with top 650, since 650 <
                    // 600 fails; that table is removed and null returned.
                    if (!(table.Location.StartPage <= lowp && (table.Location.StartPage != lowp || table.Location.Top < low) && table.Location.EndPage >= highp && (table.Location.EndPage != highp || table.Location.Bottom > high)))
                    {
                        IDRF.Document.RemoveElement(table);
                        return null;
                    }
                    else if (OldTable != null)
                    {
                        // The document's instance is used before anchors are attached.
                        if (table.TreeNode == null) table = IDRF.Document.GetTable(table.Name);
                        // An anchor is attached only when the table starts on the same page as
                        // that anchor. The table is then added to the anchor's attached list once.
                        if (UpperAnchor != null && table.Location.StartPage == UpperAnchor.Location.StartPage)
                        {
                            table.UpperAnchor = UpperAnchor;
                            if (!UpperAnchor.AttachedElements.Contains(table)) UpperAnchor.AttachedElements.Add(table);
                        }
                        if (LowerAnchor != null && table.Location.StartPage == LowerAnchor.Location.StartPage)
                        {
                            table.LowerAnchor = LowerAnchor;
                            if (!LowerAnchor.AttachedElements.Contains(table)) LowerAnchor.AttachedElements.Add(table);
                        }
                    }
                }
                return table;
            }
            finally
            {
                IDRF.Document.ReleaseAutoDecompression(MutexProcessors.TREEFUNCTIONS_ReconstructTable);
            }
        }
        #endregion ReconstructTable

        #region ReconstructGraph
        /// <summary>
        /// This method is used after any changes applied to the Graph like first or the last
        /// point is changed it calls this method to reconstruct TGraph based on all settings
        /// and points
        /// </summary>
        /// <param name="UpperAnchor"> TAnchor type  : Selected Upper TAnchor </param>
        /// <param name="LowerAnchor"> TAnchor type : Selected Lower TAnchor </param>
        /// <param name="OldGraph"> TGraph type : Selected TGraph</param>
        /// <returns> Reconstructed TGraph is returned </returns>
        public TGraph ReconstructGraph(TAnchor UpperAnchor, TAnchor LowerAnchor, TGraph OldGraph)
        {
            IDRF.Document.SetAutoDecompression(MutexProcessors.TREEFUNCTIONS_ReconstructGraph);
            try
            {
                // The anchor processor derives the area between the two anchors, with the old
                // graph as context. A null area yields null.
                TLocation Loc = IDRF.Document.IAnchorProcessor.FindLocByAnchors(UpperAnchor, LowerAnchor, OldGraph);
                if (Loc == null) return null;

                // With only a lower anchor that has a previous sibling, the start is pulled to
                // that sibling's top. This happens when the area starts on an earlier page than
                // the sibling, or on the same page above the sibling's bottom. An area whose start
                // then falls after its end yields null.
                if (UpperAnchor == null && LowerAnchor.PreviousSibling != null)
                {
                    IDocumentElement prev = LowerAnchor.PreviousSibling;
                    if (Loc.StartPage < prev.Location.StartPage)
                    {
                        Loc.StartPage = prev.Location.StartPage;
                        Loc.Top = prev.Location.Top;
                    }
                    else if (Loc.StartPage == prev.Location.StartPage && Loc.Top < prev.Location.Bottom) Loc.Top = prev.Location.Top;
                    if (Loc.StartPage > Loc.EndPage) return null;
                    if (Loc.StartPage == Loc.EndPage && Loc.Top > Loc.Bottom) return null;
                }

                // A multi-page area is clipped to its start page, with the bottom set to page
                // height minus header height. Example: height 1000 and header 50 give bottom 950.
                // If the top lies below that and an old graph exists, the top is raised to 950,
                // leaving a zero-height area that SelectGraph still accepts for an old graph.
                if (Loc.StartPage != Loc.EndPage)
                {
                    Loc.EndPage = Loc.StartPage;
                    Loc.Bottom = m_Idrf.Document.GetPage(Loc.StartPage).Height - m_Idrf.Document.GetPage(Loc.StartPage).Header.Height;
                    if (OldGraph != null && Loc.Bottom < Loc.Top) Loc.Top = Loc.Bottom;
                }

                // SelectGraph copies the old graph's scale factor, and it searches again only for
                // the anchors the old graph had.
                TGraph Graph = SelectGraph(Loc, OldGraph);
                if (Graph != null)
                {
                    // The passed anchors fill any anchor SelectGraph left empty. Anchors, and then
                    // hints, are cleared wherever the old graph had none, so the rebuilt graph
                    // keeps the old graph's set of anchors and hints.
                    if (Graph.UpperAnchor == null) Graph.UpperAnchor = UpperAnchor;
                    if (Graph.LowerAnchor == null) Graph.LowerAnchor = LowerAnchor;
                    if (OldGraph.UpperAnchor == null) Graph.UpperAnchor = null;
                    if (OldGraph.LowerAnchor == null) Graph.LowerAnchor = null;
                    if (OldGraph.ReconstructionHints == null) Graph.ReconstructionHints = null;
                }
                return Graph;
            }
            finally
            {
                IDRF.Document.ReleaseAutoDecompression(MutexProcessors.TREEFUNCTIONS_ReconstructGraph);
            }
        }
        #endregion ReconstructGraph

        #region ReconstructTextBox
        /// <summary>
        /// This method is used after any changes applied to the TextBox like first or the last
        /// point is changed it calls this method to reconstruct TTextBox based on all settings
        /// and locations
        /// </summary>
        /// <param name="UpperAnchor"> TAnchor type  : Selected Upper TAnchor </param>
        /// <param name="LowerAnchor"> TAnchor type : Selected Lower TAnchor </param>
        /// <param name="OldTextBox"> TTextBox type : Selected TTextBox</param>
        /// <returns> Reconstructed TTextBox is returned </returns>
        public TTextBox ReconstructTextBox(TAnchor UpperAnchor, TAnchor LowerAnchor, TTextBox OldTextBox)
        {
            IDRF.Document.SetAutoDecompression(MutexProcessors.TREEFUNCTIONS_ReconstructTextBox);
            try
            {
                // The area comes from the anchors. A null area yields null.
                TLocation Loc = IDRF.Document.IAnchorProcessor.FindLocByAnchors(UpperAnchor, LowerAnchor, OldTextBox);
                if (Loc == null) return null;

                // As in ReconstructGraph, a multi-page area is cut to its start page, ending at
                // page height minus header height, with the top raised when it lies below that
                // bottom.
                if (Loc.StartPage != Loc.EndPage)
                {
                    Loc.EndPage = Loc.StartPage;
                    Loc.Bottom = m_Idrf.Document.GetPage(Loc.StartPage).Height - m_Idrf.Document.GetPage(Loc.StartPage).Header.Height;
                    if (OldTextBox != null && Loc.Bottom < Loc.Top) Loc.Top = Loc.Bottom;
                }

                // SelectTextBox applies the zero-height, multirun and anchor rules for the old
                // text box.
                TTextBox Textbox = SelectTextBox(Loc, OldTextBox);
                if (Textbox != null)
                {
                    // The passed anchors fill any gaps, and anchors and hints the old text box did
                    // not have are cleared. OldTextBox is dereferenced here, so a non-null result
                    // depends on a non-null old text box.
                    if (Textbox.UpperAnchor == null) Textbox.UpperAnchor = UpperAnchor;
                    if (Textbox.LowerAnchor == null) Textbox.LowerAnchor = LowerAnchor;
                    if (OldTextBox.UpperAnchor == null) Textbox.UpperAnchor = null;
                    if (OldTextBox.LowerAnchor == null) Textbox.LowerAnchor = null;
                    if (OldTextBox.ReconstructionHints == null) Textbox.ReconstructionHints = null;
                }
                return Textbox;
            }
            finally
            {
                IDRF.Document.ReleaseAutoDecompression(MutexProcessors.TREEFUNCTIONS_ReconstructTextBox);
            }
        }
        #endregion ReconstructTextBox

        #region RecalculateRowsByColumnNumber
        /// <summary>
        /// Recalculates the Rows of the table with the new number of the key column.
        /// </summary>
        /// <param name="table">TTable type: Selected Table</param>
        /// <param name="key">int type: Selected key column</param>
        /// <returns>The method returns new table retuilded by TableProcessor with the new rows</returns>
        public TTable RecalculateRowsByColumnNumber(TTable table, int key)
        {
            // A table with a NextSibling, or a key below -2 or at or beyond the column count, is
            // refused with a warning and returned unchanged. The values -1 and -2 pass this check
            // as special key values.
            if (table.NextSibling != null || key < -2 || key >= table.Cols.Count)
            {
                string TranslateMessageText = tm.TextFromDictionary(GetType().FullName, "CanNotCreateTableText", "Can not create table by these parameters.");
                MessageBox.Show(TranslateMessageText, table.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return table;
            }
            // The anchors are saved before removal so they can be relinked to the rebuilt table.
            TAnchor UpperAnchor = table.UpperAnchor;
            TAnchor LowerAnchor = table.LowerAnchor;
            // If removal fails, the table is still in place, so it is returned unchanged after the
            // warning.
            if (IDRF.Document.RemoveElement(table) == false)
            {
                string TranslateMessageText = tm.TextFromDictionary(GetType().FullName, "CanNotCreateTableText", "Can not create table by these parameters.");
                MessageBox.Show(TranslateMessageText, table.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return table;
            }
            //Old Table Used as template
            (table.ReconstructionHints as TTableReconstructionHints).KeyColumn = key;
            // The key column is set on the hints only for this SelectTable call and cleared right
            // after, so the old table's hints do not keep it.
            TTable newTable = IDRF.Document.ITableProcessor.SelectTable(table.Location, null, table.ReconstructionHints as TTableReconstructionHints);
            (table.ReconstructionHints as TTableReconstructionHints).KeyColumn = null;
            // The rebuild fails when no table results, or when a real key, one other than -1, has
            // no matching column in the new table. The old table is then added back under its name
            // and a warning is shown.
            if (newTable == null || (key != -1 && newTable.Cols.Count <= key))
            {
                string Name = table.Name;
                table = IDRF.Document.AddTable(table);
                if (table.Name != Name) table.Name = Name;
                string TranslateMessageText = tm.TextFromDictionary(GetType().FullName, "CanNotCreateTableText", "Can not create table by these parameters.");
                MessageBox.Show(TranslateMessageText, table.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return table;
            }
            else
            {
                // The document's instance is used, and it takes the old table's name.
                if (newTable.TreeNode == null) newTable = IDRF.Document.GetTable(newTable.Name);
                if (newTable.Name != table.Name) newTable.Name = table.Name;

                // The saved anchors are relinked, and the table is added to each anchor's attached
                // list once.
                if (UpperAnchor != null)
                {
                    newTable.UpperAnchor = UpperAnchor;
                    if (!UpperAnchor.AttachedElements.Contains(newTable)) UpperAnchor.AttachedElements.Add(newTable);
                }
                if (LowerAnchor != null)
                {
                    newTable.LowerAnchor = LowerAnchor;
                    if (!LowerAnchor.AttachedElements.Contains(newTable)) LowerAnchor.AttachedElements.Add(newTable);
                }
                // KeyColumn is cleared in the hints of every table in the NextSimilar chain and in
                // each NextSibling table of those tables, so no table keeps the key after the
                // rebuild.
                TTable traverser = newTable;
                while (traverser != null)
                {
                    (traverser.ReconstructionHints as TTableReconstructionHints).KeyColumn = null;
                    TTable t = traverser.NextSibling as TTable;
                    while (t != null)
                    {
                        (t.ReconstructionHints as TTableReconstructionHints).KeyColumn = null;
                        t = t.NextSibling as TTable;
                    }
                    traverser = traverser.NextSimilar;
                }
                // Only when the old hints' Version is below the Version built here is the new
                // table added to the document explicitly. The name is then forced back, in case
                // adding it changed the name.
                if (table.ReconstructionHints.Version < new Version(1, 4, 2, 0)) IDRF.Document.AddTable(newTable);
                if (newTable.Name != table.Name) newTable.Name = table.Name;
                return newTable;
            }
        }
        #endregion RecalculateRowsByColumnNumber

        #region ChangeCols
        /// <summary>
        /// This method change the columns of secified TDocumentElemnt type 
        /// and return new TTable
        /// </summary>
        /// <param name="element">IDocumentElement type: Selected TDocumentElement</param>
        /// <param name="Commands">ModifiedCommands type</param>
        /// <returns>Theis method returns new changed table based on the command</returns>
        /// <see cref="TableCommands"/>
        public TTable ChangeCols(IDocumentElement element, ModifiedCommands Commands)
        {
            // A non-table element yields null. A border-built table is returned untouched, because
            // column edits do not apply to it.
            if (element as TTable == null)
                return null;
            if ((element as TTable).IsCreatedByBorder)
                return element as TTable;
            IDRF.Document.SetAutoDecompression(MutexProcessors.TREEFUNCTIONS_ChangeCols);
            try
            {
                // The move ratio and target column are computed once, from the first table, and
                // reused for every table reached in the walk.
                double Ratio = 0;
                int IndexCol = 0;
                bool TakeArgument = true;
                List<TTable> Tables = new List<TTable>();
                Tables.Add(element as TTable);
                // The Tables list grows during the loop. Each table's NextSibling table and
                // NextSimilar table are appended, so the loop covers all linked tables breadth
                // first. The command is stored in the hints of each NextSimilar table, but not in
                // the first table's hints.
                for (int i = 0; i < Tables.Count; i++)
                {
                    // ADDCOL splits the last column of each repeat group in half, and REMOVECOL
                    // merges the column at Argument1 with the next one, with key adjustment.
                    if (Commands.Command == TableCommands.ADDCOL)
                    {
                        AddCol(Tables[i]);
                    }
                    else if (Commands.Command == TableCommands.REMOVECOL)
                    {
                        RemoveCol(Tables[i], Commands.Argument1, true);
                    }
                    else if (Commands.Command == TableCommands.MOVECOL)
                    {
                        // A move merges the column at Argument1 with the next one, without key
                        // handling, and then splits at x equal to Argument2. Example: columns
                        // 0-100, 100-200, 200-300 with Argument1 0 and Argument2 150 become 0-200,
                        // 200-300. Ratio 150/200 gives 0.75 in column 0, so the split at x 150
                        // yields 0-150, 150-200, 200-300.
                        RemoveCol(Tables[i], Commands.Argument1, false);
                        if (TakeArgument)
                        {
                            Ratio = FindRatio(Tables[i], Commands.Argument1, Commands.Argument2);
                            IndexCol = FindIndexCol(Tables[i], Commands.Argument1, Commands.Argument2);
                            TakeArgument = false;
                        }

                        MoveCol(Tables[i], IndexCol, Ratio);
                    }
                    if (Tables[i].NextSibling is TTable) Tables.Add(Tables[i].NextSibling as TTable);
                    if (Tables[i].NextSimilar != null)
                    {
                        Tables.Add(Tables[i].NextSimilar);
                        (Tables[i].NextSimilar.ReconstructionHints as TTableReconstructionHints).Modifications.Add(Commands);
                        (Tables[i].NextSimilar.BuildReconstructionHints as TTableReconstructionHints).Modifications.Add(Commands);
                    }

                }
                return element as TTable;
            }
            finally
            {
                IDRF.Document.ReleaseAutoDecompression(MutexProcessors.TREEFUNCTIONS_ChangeCols);
            }
        }
        #endregion ChangeCols

        #region SetKey
        /// <summary>
        /// This method set the key on the TKeowrd even and set the position based on the Key
        /// number
        /// </summary>
        /// <param name="KeyWord">TKeyword type : Selected Keyword</param>
        /// <param name="Index">int type : Key index is used to set the key index</param>
        /// <returns></returns>
        public TKeyword SetKey(TKeyword KeyWord, int Index)
        {
            // The key position is set without range checks, and the same object is returned.
            KeyWord.KeyPosition = Index;
            return KeyWord;
        }
        #endregion SetKey

        #region BuildMetawords
        /// <summary>
        /// This method check the start page and calls the metawords methods based on the 
        /// modifications settings done by TreeView, if it is new container it calls procedure 
        /// to create new container otherwise way around.
        /// </summary>
        /// <param name="Loc"></param>
        /// <param name="IsNew"></param>
        /// <param name="Original"></param>
        /// <returns></returns>
        public bool BuildMetawords(TLocation Loc, bool IsNew, TMetaTag Original)
        {
            // Start pages at or beyond the metatag page limit are refused with false, and the
            // processor is not called.
            if (Loc.StartPage >= TDocument.METATAGS_PAGE_LIMIT) return false;
            return IDRF.Document.IMetaTagsProcessor.BuildMetawords(Loc, IsNew, Original);
        }
        #endregion BuildMetawords

        #region BuildNewMetawords
        /// <summary>
        /// This method check the start page and calls the new metawords 
        /// methods based on the modifications settings done by TreeView.
        /// </summary>
        /// <param name="Loc"></param>
        /// <param name="IsNew"></param>
        /// <param name="Original"></param>
        /// <returns></returns>
        public List<TMetaTag> BuildNewMetawords(TLocation Loc, bool IsNew, TMetaTag Original)
        {
            // For start pages at or beyond the page limit, an empty list is returned instead of
            // calling the processor.
            if (Loc.StartPage >= TDocument.METATAGS_PAGE_LIMIT) return new List<TMetaTag>();
            return IDRF.Document.IMetaTagsProcessor.BuildNewMetawords(Loc, IsNew, Original);
        }
        #endregion BuildNewMetawords

        #region RemoveMetaword
        /// <summary>
        /// This method is called when user wants to remove metaword
        /// </summary>
        /// <param name="MetaWord">TMetaTag type : Selected TMeta type</param>
        public void RemoveMetaword(TMetaTag MetaWord)
        {
            // Passes true as the second argument of RemoveElement, as the keyword and anchor
            // removals do.
            IDRF.Document.RemoveElement(MetaWord, true);
        }
        #endregion RemoveMetaword

        #region GetWordsByString
        /// <summary>
        /// Finds the words of the key inside the specified location.
        /// </summary>
        /// <param name="key">string: to find by key words</param>
        /// <param name="location">TLocation: to perform the find function </param>
        /// <param name="CheckOverrides">Type: overridden type</param>
        /// <param name="tolerance">Tollerance</param>
        /// <returns>List of Words to highlight from the specified documents</returns>
        public List<TWord> GetWordsByString(string key, TLocation location, Type CheckOverrides, TTolerance? tolerance)
        {
            // The list is filled during matching, but only a fully matched list is ever returned;
            // incomplete matches end in the new empty list at the end.
            List<TWord> result = new List<TWord>();
            IDRF.Document.SetAutoDecompression(MutexProcessors.TREEFUNCTIONS_GetWordsByString);
            try
            {
                // An empty key or a null location skips the search and falls through to an empty
                // result.
                if (!string.IsNullOrEmpty(key) && location != null && IDRF != null)
                {
                    // When no tolerance is given, a default is used. IdealTolerance is a working
                    // copy: its Left grows as the match moves to the right, and its Right is reset
                    // to each page's width.
                    if (!tolerance.HasValue) tolerance = new TTolerance(0, 3, 0, 8, 10);
                    TTolerance IdealTolerance = new TTolerance(tolerance.Value);
                    // The walk starts at the first paragraph found in the location along the Y
                    // dimension.
                    TParagraph par = IDRF.Document.GetFirstParagraphInLocation(location, Dimention.Y);
                    if (par == null) return result;
                    int ParHold = par.Location.StartPage;
                    // The mutex of the starting page is waited on. When the walk moves to another
                    // page, the held page is released and ParHold moves to the new page.
                    IDRF.Document.MutexWait(ParHold, MutexProcessors.TREEFUNCTIONS_GetWordsByString);
                    // The key is split on spaces with empty parts dropped. For example, "Net
                    // Total" gives Net and Total.
                    string[] words = key.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    TParagraph LastOne = null; int cntr = 0;
                    // The walk continues while the paragraph starts above the location bottom, or
                    // is not on the location's end page, and does not end past the end page.
                    while (par != null && (par.Location.Top <= location.Bottom || par.Location.StartPage != location.EndPage) && !(par.Location.EndPage > location.EndPage))
                    {
                        // A paragraph that extends below the location bottom on the end page is
                        // skipped without being matched.
                        if (par == null || (par.Location.Bottom > location.Bottom && par.Location.StartPage == location.EndPage) || par.Location.EndPage > location.EndPage)
                        {
                            par = IDRF.Document.GetNextByType(par, typeof(TParagraph), Dimention.Y) as TParagraph;
                            continue;
                        }
                        // cntr counts how many times in a row the same paragraph comes up at this
                        // point. On a repeat the walk advances and counts, and after more than one
                        // repeat the search stops, which ends any cycle in which the neighbour
                        // branches leave par unchanged.
                        if (cntr > 1)
                        {
                            break;
                        }
                        if (LastOne == par)
                        {
                            par = IDRF.Document.GetNextByType(par, typeof(TParagraph), Dimention.Y) as TParagraph;
                            cntr++;
                        }
                        else
                        {
                            LastOne = par;
                            cntr = 0;
                        }
                        // The right tolerance is set to the width of the page holding this
                        // paragraph, so the rightward search can reach the page edge.
                        IdealTolerance.Right = IDRF.Document.GetPage(par.Location.StartPage).Width;
                        if (words.Length > 0)
                        {
                            // The index of the first word's match in this paragraph, or -1 when it
                            // is absent.
                            int wordMatch = par.ContainsWord(words[0]);
                            if (wordMatch != -1)
                            {
                                // Override check: the page is searched at the matched word's
                                // location, and if an element whose exact runtime type equals
                                // CheckOverrides covers it, the whole paragraph is skipped.
                                // Subclasses do not count, because GetType is compared for
                                // equality.
                                if (CheckOverrides != null)
                                {
                                    List<IDocumentElement> blockObjects = IDRF.Document[par.Location.StartPage].Search(par.Words[wordMatch].Location, false, false, false);
                                    bool isOverridden = false;
                                    for (int i = 0; i < blockObjects.Count && !isOverridden; i++) isOverridden = blockObjects[i].GetType() == CheckOverrides;
                                    if (isOverridden)
                                    {
                                        par = IDRF.Document.GetNextByType(par, typeof(TParagraph), Dimention.Y) as TParagraph;
                                        continue;
                                    }
                                }
                                // Each new first-word match restarts the result, so words from an
                                // earlier partial attempt are dropped.
                                result.Clear();
                                result.Add(par.Words[wordMatch]);

                                bool IsFRP = false;
                                int matchedWords = 1;
                                int wordIndex = 1;
                                // The following key words are compared with the following words of
                                // the same paragraph. Example: for key "Total Amount Due" and
                                // words Invoice, Total, Amount, Due, the match is at 1 and words 2
                                // and 3 match, so all three are returned.
                                for (; wordIndex < words.Length; wordIndex++)
                                {
                                    if (CheckOverrides != null)
                                    {
                                        List<IDocumentElement> blockObjects = IDRF.Document[par.Location.StartPage].Search(par.Words[wordMatch].Location, false, false, false);
                                        bool isOverridden = false;
                                        for (int t1 = 0; t1 < blockObjects.Count && !isOverridden; t1++) isOverridden = blockObjects[t1].GetType() == CheckOverrides;
                                        if (isOverridden)
                                        {
                                            IsFRP = true; break;
                                        }
                                    }
                                    // The index is bounds-checked before the text is compared;
                                    // reaching the end of the paragraph counts as a mismatch that
                                    // sends the search to neighbour paragraphs.
                                    if (wordMatch + wordIndex < par.Words.Count && par.Words[wordMatch + wordIndex].Text == words[wordIndex])
                                    {
                                        result.Add(par.Words[wordMatch + wordIndex]);
                                        matchedWords++;
                                    }
                                    else
                                    {
                                        IsFRP = true;
                                        break;
                                    }
                                }
                                if (matchedWords == words.Length) return result;

                                // For the neighbour search, the left tolerance grows by this
                                // paragraph's width. IsRight and IsBelow turn off individually
                                // when an override is met.
                                IdealTolerance.Left += par.Location.Width; bool BreakOut = true; bool IsRight = true; bool IsBelow = true;
                                if (IsFRP)
                                {
                                    while (BreakOut)
                                    {
                                        if (IsRight)
                                        {
                                            // The paragraph to the right must start with the next
                                            // key word, compared after trimming trailing
                                            // whitespace. Its later words are then compared in
                                            // order until one differs.
                                            TParagraph rightOn = IDRF.Document.GetRightByType(par, typeof(TParagraph), IdealTolerance, false) as TParagraph;
                                            if (rightOn != null && rightOn.Words[0].Text.TrimEnd() == words[wordIndex])
                                            {
                                                wordIndex++;
                                                result.Add(rightOn.Words[0]);

                                                for (int i = 1; i < rightOn.Words.Count; i++)
                                                {
                                                    if (CheckOverrides != null)
                                                    {
                                                        List<IDocumentElement> blockObjects = IDRF.Document[par.Location.StartPage].Search(par.Words[wordMatch].Location, false, false, false);
                                                        bool isOverridden = false;
                                                        for (int t = 0; t < blockObjects.Count && !isOverridden; t++) isOverridden = blockObjects[t].GetType() == CheckOverrides;
                                                        if (isOverridden)
                                                        {
                                                            IsRight = false;
                                                            continue;
                                                        }
                                                    }
                                                    if (wordIndex < words.Length && rightOn.Words[i].Text == words[wordIndex])
                                                    {
                                                        wordIndex++;
                                                        result.Add(rightOn.Words[i]);
                                                    }
                                                    else
                                                    {
                                                        break;
                                                    }
                                                }

                                                // The left tolerance grows by the neighbour's width
                                                // plus the gap between the two paragraphs. The
                                                // search continues from the neighbour, so a key can
                                                // chain across several paragraphs to the right.
                                                IdealTolerance.Left += rightOn.Location.Width + (rightOn.Location.Left - par.Location.Right);
                                                par = rightOn;
                                                if (wordIndex == words.Length) return result;
                                                continue;
                                            }
                                            else if (!IsBelow)
                                            {
                                                BreakOut = true;
                                                break;
                                            }
                                        }
                                        if (IsBelow)
                                        {
                                            // After the below lookup, the left tolerance is reset
                                            // to 0, and it then grows only by the width of the
                                            // paragraph below.
                                            TParagraph below = IDRF.Document.GetBelowByTypeFRP(par, typeof(TParagraph), IdealTolerance, false) as TParagraph;

                                            IdealTolerance.Left = 0;
                                            // The search ends when no paragraph lies below or its
                                            // first word is not the next key word.
                                            if (below == null || below.Words[0].Text != words[wordIndex])
                                            {
                                                BreakOut = true;
                                                break;
                                            }
                                            else
                                            {
                                                wordIndex++;
                                                par = below;
                                                result.Add(below.Words[0]);
                                                // Every remaining word of the lower paragraph is
                                                // compared. Unlike the rightward branch, a mismatch
                                                // does not stop this loop; wordIndex only advances
                                                // on a match.
                                                for (int i = 1; i < below.Words.Count; i++)
                                                {
                                                    if (CheckOverrides != null)
                                                    {
                                                        List<IDocumentElement> blockObjects = IDRF.Document[par.Location.StartPage].Search(par.Words[wordMatch].Location, false, false, false);
                                                        bool isOverridden = false;
                                                        for (int t2 = 0; t2 < blockObjects.Count && !isOverridden; t2++) isOverridden = blockObjects[t2].GetType() == CheckOverrides;
                                                        if (isOverridden)
                                                        {
                                                            IsBelow = false;
                                                            continue;
                                                        }
                                                    }
                                                    if (wordIndex < words.Length && below.Words[i].Text == words[wordIndex])
                                                    {
                                                        wordIndex++;
                                                        result.Add(below.Words[i]);
                                                    }
                                                }
                                                IdealTolerance.Left += below.Location.Width;
                                                // A complete match returns at once, and the
                                                // neighbour loop otherwise goes on to look right of
                                                // the lower paragraph.
                                                if (wordIndex == words.Length) return result;
                                            }
                                        }
                                    }
                                    // After the neighbour search, the walk moves to the next
                                    // paragraph in Y order.
                                    if (BreakOut || (!IsRight && !IsBelow))
                                    {
                                        par = IDRF.Document.GetNextByType(par, typeof(TParagraph), Dimention.Y) as TParagraph;
                                        continue;
                                    }
                                }
                            }
                        }
                        // This advance runs for paragraphs without a match and after completed
                        // neighbour attempts that did not use continue.
                        par = IDRF.Document.GetNextByType(par, typeof(TParagraph), Dimention.Y) as TParagraph;

                        if (par != null && par.Location.StartPage != ParHold)
                        {
                            IDRF.Document.MutexRelease(ParHold, MutexProcessors.TREEFUNCTIONS_GetWordsByString);
                            ParHold = par.Location.StartPage;
                        }
                    }
                }
            }
            finally
            {
                IDRF.Document.ReleaseAutoDecompression(MutexProcessors.TREEFUNCTIONS_GetWordsByString);
            }
            // Reached after the walk ends without a full match. A new empty list is returned, so a
            // partially filled result is never returned.
            return new List<TWord>();
        }

        /// <summary>
        /// Finds the words of the key between the specified nodes.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="nodeBegin"></param>
        /// <param name="nodeEnd"></param>
        /// <param name="CheckOverrides"></param>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        public List<TWord> GetWordsByString(string key, T2DNode nodeBegin, T2DNode nodeEnd, Type CheckOverrides, TTolerance? tolerance)
        {
            // The lower bound is the begin node's Y value, or 0 without a begin node.
            float low = nodeBegin != null ? nodeBegin.Value(Dimention.Y) : 0;
            // Starting after the end node, metatag nodes are skipped. If nothing else follows, the
            // end node is the last real node, and the upper bound becomes Int32.MaxValue so that
            // the search reaches everything below it.
            T2DNode tmpNode = IDRF.Document.GetNextNode(nodeEnd, Dimention.Y);
            for (; tmpNode != null && tmpNode.Element is TMetaTag; tmpNode = IDRF.Document.GetNextNode(tmpNode, Dimention.Y)) ;
            float high = (nodeEnd != null && tmpNode != null) ? nodeEnd.Value(Dimention.Y) : Int32.MaxValue;
            // The pages come from the node elements' start pages, and default to the first and
            // last page of the document.
            int page1 = nodeBegin != null ? nodeBegin.Element.Location.StartPage : 0;
            int page2 = nodeEnd != null ? nodeEnd.Element.Location.StartPage : IDRF.Document.PagesCount - 1;
            // The location spans from low to high vertically and from 0 to float.MaxValue
            // horizontally, across the two pages.
            TLocation location = new TLocation(low, 0, high, float.MaxValue, page1, page2);

            if (!tolerance.HasValue) tolerance = new TTolerance(0, 3, 0, 8, 10);
            // The key is trimmed before the location-based search runs.
            return GetWordsByString(key.Trim(), location, CheckOverrides, tolerance);
        }

        /// <summary>
        /// Returns the paragraphs which contain the words of the key inside the specified location.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="location"></param>
        /// <returns></returns>
        public List<TParagraph> GetParagraphsByString(string key, TLocation location)
        {
            // No override type and the default tolerance are used.
            List<TWord> words = GetWordsByString(key, location, null, null);
            List<TParagraph> result = new List<TParagraph>();
            // Consecutive words of one paragraph collapse into a single entry. Only adjacent
            // repeats are dropped, so words from P1, P1, P2, P1 give P1, P2, P1.
            if (words == null || words.Count == 0) return result;
            foreach (TWord word in words)
                if (result.Count == 0 || result[result.Count - 1] != word.ParentParagraph)
                    result.Add((TParagraph)word.ParentParagraph);
            return result;
        }

        /// <summary>
        /// Returns the paragraphs which contain the words of the key between the specified nodes.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="nodeBegin"></param>
        /// <param name="nodeEnd"></param>
        /// <returns></returns>
        public List<TParagraph> GetParagraphsByString(string key, T2DNode nodeBegin, T2DNode nodeEnd)
        {
            // Delegates to the overload that also takes an override type, passing null for that
            // type.
            return GetParagraphsByString(key, nodeBegin, nodeEnd, null);
        }

        /// <summary>
        /// Returns the paragraphs which contain the words of the key between the specified nodes.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="nodeBegin"></param>
        /// <param name="nodeEnd"></param>
        /// <param name="CheckOverrides"></param>
        /// <returns></returns>
        public List<TParagraph> GetParagraphsByString(string key, T2DNode nodeBegin, T2DNode nodeEnd, System.Type CheckOverrides)
        {
            // Uses the node-based search, then applies the same collapsing of adjacent repeated
            // paragraphs.
            List<TWord> words = GetWordsByString(key, nodeBegin, nodeEnd, CheckOverrides, null);
            List<TParagraph> result = new List<TParagraph>();
            if (words == null || words.Count == 0) return result;
            foreach (TWord word in words)
                if (result.Count == 0 || result[result.Count - 1] != word.ParentParagraph)
                    result.Add((TParagraph)word.ParentParagraph);
            return result;
        }

        /// <summary>
        /// Returns the paragraphs which contain the words of the key inside the specified location
        /// by the old search engine.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="location"></param>
        /// <returns></returns>
        public List<TParagraph> OldGetParagraphsByString(string key, TLocation location)
        {
            // Uses the old engine with the default tolerance and no override type.
            List<TWord> words = OldGetWordsByString(key, location, new TTolerance(0, 3, 0, 8, 10), null);
            List<TParagraph> result = new List<TParagraph>();
            if (words == null || words.Count == 0) return result;
            foreach (TWord word in words)
                if (result.Count == 0 || result[result.Count - 1] != word.ParentParagraph)
                    result.Add((TParagraph)word.ParentParagraph);
            return result;
        }
        #endregion

        /// <summary>
        /// Old search engine for the words of the key.
        /// </summary>
        /// <param name="key">string: Key word</param>
        /// <param name="location">TLocation: Serching area defined by its location</param>
        /// <param name="tolerance">Tolerance</param>
        /// <param name="CheckOverrides">Type: Overriden type</param>
        /// <returns>List of words found from the specified area.</returns>
        public List<TWord> OldGetWordsByString(string key, TLocation location, TTolerance tolerance, Type CheckOverrides)
        {
            List<TWord> result = new List<TWord>();
            IDRF.Document.SetAutoDecompression(MutexProcessors.TREEFUNCTIONS_GetWordsByString);
            try
            {
                // The inner try has an empty catch, so any exception in the old search ends it
                // silently with an empty result.
                try
                {
                    if (!String.IsNullOrEmpty(key) && location != null && IDRF != null)
                    {
                        TTolerance IdealTolerance = new TTolerance(tolerance);
                        // The old engine finds its start paragraph and its successors through the
                        // Old lookups, which take no Y-dimension argument.
                        TParagraph par = IDRF.Document.OldGetFirstParagraphInLocation(location);
                        if (par == null) return result;
                        int ParHold = par.Location.StartPage;
                        IDRF.Document.MutexWait(ParHold, MutexProcessors.TREEFUNCTIONS_GetWordsByString);
                        string[] words = key.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        // Unlike the new engine, a paragraph on the end page must end, not just
                        // start, above the location bottom. There is no repeat counter here.
                        while (par != null && (par.Location.Bottom <= location.Bottom || par.Location.StartPage != location.EndPage) && !(par.Location.EndPage > location.EndPage))
                        {
                            IdealTolerance.Right = IDRF.Document.GetPage(par.Location.StartPage).Width;
                            if (words.Length > 0)
                            {
                                int wordMatch = par.ContainsWord(words[0]);
                                if (wordMatch != -1)
                                {
                                    if (CheckOverrides != null)
                                    {
                                        // The override test looks at the matched word's
                                        // ParentElement and its exact type, rather than searching
                                        // the page.
                                        if (par.Words[wordMatch].ParentElement != null && par.Words[wordMatch].ParentElement.GetType() == CheckOverrides)
                                        {
                                            par = IDRF.Document.OldGetNextByType(par, typeof(TParagraph)) as TParagraph;
                                            continue;
                                        }
                                    }
                                    result.Clear();
                                    result.Add(par.Words[wordMatch]);

                                    bool IsFRP = false;
                                    int matchedWords = 1;
                                    int wordIndex = 1;
                                    for (; wordIndex < words.Length; wordIndex++)
                                    {
                                        if (CheckOverrides != null)
                                        {
                                            if (par.Words[wordMatch].ParentElement != null && par.Words[wordMatch].ParentElement.GetType() == CheckOverrides)
                                            {
                                                IsFRP = true; break;
                                            }
                                        }
                                        if (wordMatch + wordIndex < par.Words.Count && par.Words[wordMatch + wordIndex].Text == words[wordIndex])
                                        {
                                            result.Add(par.Words[wordMatch + wordIndex]);
                                            matchedWords++;
                                        }
                                        else
                                        {
                                            IsFRP = true;
                                            break;
                                        }
                                    }
                                    if (matchedWords == words.Length) return result;

                                    IdealTolerance.Left += par.Location.Width; bool BreakOut = true; bool IsRight = true; bool IsBelow = true;
                                    if (IsFRP)
                                    {
                                        while (BreakOut)
                                        {
                                            if (IsRight)
                                            {
                                                // The rightward lookup is tried first with the
                                                // second and fourth tolerance values set to 0 and
                                                // the rest kept. Only if that finds nothing is the
                                                // full IdealTolerance used.
                                                TTolerance td = new TTolerance(IdealTolerance.Left, 0, IdealTolerance.Right, 0, IdealTolerance.Centering);
                                                TParagraph rightOn = IDRF.Document.OldGetRightByType(par, typeof(TParagraph), td, false) as TParagraph;
                                                if (rightOn == null) rightOn = IDRF.Document.OldGetRightByType(par, typeof(TParagraph), IdealTolerance, false) as TParagraph;
                                                if (rightOn != null && rightOn.Words[0].Text.TrimEnd() == words[wordIndex])
                                                {
                                                    wordIndex++;
                                                    result.Add(rightOn.Words[0]);

                                                    for (int i = 1; i < rightOn.Words.Count; i++)
                                                    {
                                                        // An override turns off further rightward steps but
                                                        // does not end this word loop.
                                                        if (CheckOverrides != null && par.Words[wordMatch].ParentElement != null && par.Words[wordMatch].ParentElement.GetType() == CheckOverrides)
                                                        {
                                                            IsRight = false;
                                                        }
                                                        else if (wordIndex < words.Length && rightOn.Words[i].Text == words[wordIndex])
                                                        {
                                                            wordIndex++;
                                                            result.Add(rightOn.Words[i]);
                                                        }
                                                        else
                                                        {
                                                            break;
                                                        }
                                                    }

                                                    IdealTolerance.Left += rightOn.Location.Width + (rightOn.Location.Left - par.Location.Right);
                                                    par = rightOn;
                                                    if (wordIndex == words.Length) return result;
                                                    continue;
                                                }
                                                else if (!IsBelow)
                                                {
                                                    BreakOut = true;
                                                    break;
                                                }
                                            }
                                            if (IsBelow)
                                            {
                                                // The left tolerance resets to 0 after the lookup,
                                                // as in the new engine.
                                                TParagraph below = IDRF.Document.OldGetBelowByTypeFRP(par, typeof(TParagraph), IdealTolerance, false) as TParagraph;
                                                IdealTolerance.Left = 0;
                                                if (below == null || below.Words[0].Text != words[wordIndex])
                                                {
                                                    BreakOut = true;
                                                    break;
                                                }
                                                else
                                                {
                                                    wordIndex++;
                                                    par = below;
                                                    result.Add(below.Words[0]);
                                                    for (int i = 1; i < below.Words.Count; i++)
                                                    {
                                                        if (CheckOverrides != null && par.Words[wordMatch].ParentElement != null && par.Words[wordMatch].ParentElement.GetType() == CheckOverrides)
                                                        {
                                                            IsBelow = false;
                                                        }
                                                        else if (wordIndex < words.Length && below.Words[i].Text == words[wordIndex])
                                                        {
                                                            wordIndex++;
                                                            result.Add(below.Words[i]);
                                                        }
                                                    }
                                                    IdealTolerance.Left += below.Location.Width;
                                                    if (wordIndex == words.Length) return result;
                                                }
                                            }
                                        }
                                        if (BreakOut || (!IsRight && !IsBelow))
                                        {
                                            par = IDRF.Document.OldGetNextByType(par, typeof(TParagraph)) as TParagraph;
                                            continue;
                                        }
                                    }
                                }
                            }
                            par = IDRF.Document.OldGetNextByType(par, typeof(TParagraph)) as TParagraph;
                            if (par != null && par.Location.StartPage != ParHold)
                            {
                                IDRF.Document.MutexRelease(ParHold, MutexProcessors.TREEFUNCTIONS_GetWordsByString);
                                ParHold = par.Location.StartPage;
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            finally
            {
                IDRF.Document.ReleaseAutoDecompression(MutexProcessors.TREEFUNCTIONS_GetWordsByString);
            }
            return new List<TWord>();
        }

        /// <summary>
        /// Old search engine for the words of the key between the specified nodes.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="nodeBegin"></param>
        /// <param name="nodeEnd"></param>
        /// <param name="CheckOverrides"></param>
        /// <returns></returns>
        public List<TWord> OldGetWordsByString(string key, InternalNode nodeBegin, InternalNode nodeEnd, Type CheckOverrides)
        {
            // Delegates to the full overload, letting the pages come from the nodes and the
            // tolerance from its default.
            return OldGetWordsByString(key, nodeBegin, nodeEnd, CheckOverrides, null, null, null);
        }

        /// <summary>
        /// Old search engine for the words of the key between the specified nodes and pages.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="nodeBegin"></param>
        /// <param name="nodeEnd"></param>
        /// <param name="CheckOverrides"></param>
        /// <param name="startPage"></param>
        /// <param name="endPage"></param>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        public List<TWord> OldGetWordsByString(string key, InternalNode nodeBegin, InternalNode nodeEnd, Type CheckOverrides, int? startPage, int? endPage, TTolerance? tolerance)
        {
            // The bounds come from the nodes' Value and PageIndex. Explicit page arguments take
            // priority. For example, with startPage 3 the search starts on page 3 whatever
            // nodeBegin is.
            float low = nodeBegin != null ? nodeBegin.Value : 0;
            float high = nodeEnd != null ? nodeEnd.Value : Int32.MaxValue;
            int page1 = startPage == null ? (nodeBegin != null ? nodeBegin.PageIndex : 0) : (int)startPage;
            int page2 = endPage == null ? (nodeEnd != null ? nodeEnd.PageIndex : IDRF.Document.PagesCount - 1) : (int)endPage;
            TLocation location = new TLocation(low, 0, high, float.MaxValue, page1, page2);
            // A missing tolerance falls back to the same default the other entry points use.
            if (tolerance == null) tolerance = new TTolerance(0, 3, 0, 8, 10);
            return OldGetWordsByString(key.Trim(), location, tolerance.Value, CheckOverrides);
        }
        
        /// <summary>
        /// Method to check for the valid selection for making Table container,
        /// also for anchor container or any other containers
        /// </summary>
        /// <param name="newLocation"></param>
        /// <param name="oldLocation"></param>
        /// <returns></returns>
        private bool InvalidSelection(TLocation newLocation, TLocation oldLocation)
        {
            // Returns true when the new location does not overlap the reference location. A null
            // location on either side counts as valid.
            if (oldLocation == null || newLocation == null) return false;
            // Pages are compared first. On a shared boundary page the y edges must overlap
            // strictly, so touching edges count as invalid. Example: reference on page 1 from y
            // 100 to 300 and new on page 1 from 300 to 400; 300 < 300 fails, so the new location
            // is invalid.
            if (newLocation.EndPage >= oldLocation.StartPage && newLocation.StartPage <= oldLocation.EndPage && (newLocation.EndPage != oldLocation.StartPage || newLocation.Bottom > oldLocation.Top) && (newLocation.StartPage != oldLocation.EndPage || newLocation.Top < oldLocation.Bottom))
                return false;
            return true;
        }
        /// <summary>
        /// Method to check the Multirun area selection
        /// </summary>
        /// <param name="newElem"></param>
        /// <param name="oldElem"></param>
        /// <returns></returns>
        private bool InsideMultirun(IDocumentElement newElem, IDocumentElement oldElem)
        {
            // An element that keeps the same parent as the old one is never treated as inside the
            // multirun area. Without a multirun area, the result is false.
            if (oldElem != null && oldElem.Parent == newElem.Parent) return false;
            TLocation Loc = IDRF.Document.MRCoordinates;
            if (Loc == null) return false;
            // Unlike InvalidSelection, the edge tests use >=, so an element that only touches the
            // multirun area on a shared page counts as inside it.
            if (newElem.Location.EndPage >= Loc.StartPage && Loc.EndPage >= newElem.Location.StartPage
                && (newElem.Location.EndPage != Loc.StartPage || newElem.Location.Bottom >= Loc.Top)
                && (Loc.EndPage != newElem.Location.StartPage || Loc.Bottom >= newElem.Location.Top))
                return true;
            return false;
        }
        /// <summary>
        /// Method to check for Header and Footer position is not valid or not
        /// </summary>
        /// <param name="location"></param>
        /// <returns></returns>
        private bool InHeaderFooter(TLocation location)
        {
            // A null location is treated as outside the header and footer.
            if (location == null) return false;
            if (location.StartPage == location.EndPage)
            {
                // On a single page the location is rejected when it ends above the header's bottom
                // or starts below the footer's top. Example: height 1000, header 60 and footer 40
                // put the footer top at 960, so a location with top 970 is rejected.
                if (location.Bottom < IDRF.Document.GetPage(location.StartPage).Header.Height || IDRF.Document.GetPage(location.StartPage).Height - IDRF.Document.GetPage(location.StartPage).Footer.Height < location.Top)
                    return true;
            }
            else
            {
                // A multi-page location is tested only for starting inside the start page's
                // footer.
                if (IDRF.Document.GetPage(location.StartPage).Height - IDRF.Document.GetPage(location.StartPage).Footer.Height < location.Top)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Method to check for other Table bound is not falls on other table borders
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        private bool InOtherTableLocation(TTable table)
        {
            // The search band runs from the table's top to its bottom over the full width. For
            // horizontally bound tables, the band is narrowed to the build hints' creation
            // boundaries.
            TLocation loc = new TLocation(table.Location.Top, 0, table.Location.Bottom, float.MaxValue, table.Location.StartPage, table.Location.StartPage);
            if ((table.BuildReconstructionHints as TTableReconstructionHints).HorizontallyBound)
            {
                loc.Left = table.BuildReconstructionHints.CreationBoundaries.Left;
                loc.Right = table.BuildReconstructionHints.CreationBoundaries.Right;
            }
            if (table.Location.StartPage == table.Location.EndPage)
            {
                // Any other TTable found in the band on the page counts as an overlap.
                List<IDocumentElement> blocks = IDRF.Document[table.Location.StartPage].Search(loc, false, true, false);
                foreach (IDocumentElement block in blocks) if (block is TTable && block != table) return true;
            }
            else
            {
                // For a multi-page table, the start page is searched from the table's top down,
                // then each middle page in full, then the end page from 0 to the table's bottom,
                // keeping the same left and right.
                loc.Bottom = float.MaxValue;
                loc.EndPage = table.Location.StartPage;
                List<IDocumentElement> blocks = IDRF.Document[table.Location.StartPage].Search(loc, false, true, false);
                foreach (IDocumentElement block in blocks) if (block is TTable && block != table) return true;

                loc.Top = 0;
                loc.Bottom = float.MaxValue;
                for (int page = table.Location.StartPage + 1; page < table.Location.EndPage; page++)
                {
                    loc.StartPage = page;
                    loc.EndPage = page;
                    blocks = IDRF.Document[page].Search(loc, false, true, false);
                    foreach (IDocumentElement block in blocks) if (block is TTable && block != table) return true;
                }

                loc.Top = 0;
                loc.Bottom = table.Location.Bottom;
                loc.StartPage = table.Location.EndPage;
                loc.EndPage = table.Location.EndPage;
                blocks = IDRF.Document[table.Location.EndPage].Search(loc, false, true, false);
                foreach (IDocumentElement block in blocks) if (block is TTable && block != table) return true;
            }
            return false;
        }
        /// <summary>
        /// Method to get the clicked element
        /// </summary>
        /// <param name="page"></param>
        /// <param name="point"></param>
        /// <param name="ocp"></param>
        /// <returns></returns>
        public List<IDocumentElement> GetClickedElement(TPage page, Point point, ObjectsCanvasPaint ocp)
        {
            IDRF.Document.SetAutoDecompression(MutexProcessors.TREEFUNCTIONS_GetClickedElement);
            try
            {
                // The candidates are the elements painted on this page. Words are skipped, and
                // paragraphs bypass the paint-mode filter.
                List<IDocumentElement> tmpList = IDRF.Document.GetElementsToPaint(page.Index);
                List<IDocumentElement> result = new List<IDocumentElement>();
                List<IDocumentElement> res = new List<IDocumentElement>();
                foreach (IDocumentElement elm in tmpList)
                {
                    if (elm is TWord) continue;
                    if (!(elm is TParagraph))
                    {
                        // The mode filter drops metatags in NoMetawords mode, and metatags that
                        // are not keywords in OnlyKeywords mode. OnlyMetawords keeps only metatags
                        // and OnlyRegions keeps only anchors.
                        switch (ocp)
                        {
                            case ObjectsCanvasPaint.NoMetawords:
                                if (elm is TMetaTag)
                                    continue;
                                break;
                            case ObjectsCanvasPaint.OnlyKeywords:
                                if (elm is TMetaTag && !(elm is TKeyword))
                                    continue;
                                break;
                            case ObjectsCanvasPaint.OnlyMetawords:
                                if (!(elm is TMetaTag))
                                    continue;
                                break;
                            case ObjectsCanvasPaint.OnlyRegions:
                                if (!(elm is TAnchor))
                                    continue;
                                break;
                        }
                    }
                    // A paragraph hit goes to res and any other hit goes to result, so
                    // non-paragraph elements take priority.
                    if (Inbounds(elm.Location, point, page))
                        if (elm is TParagraph) res.Add(elm); else result.Add(elm);
                }
                // When a paragraph was also hit, images are dropped from the other hits.
                if (res.Count > 0 && result.Count > 0)
                {
                    for (int i = result.Count - 1; i >= 0; i--) if (result[i] is TImage) result.RemoveAt(i);
                }
                // Outside OnlyRegions mode, the first hit paragraph is used when nothing else was
                // hit.
                if (ocp != ObjectsCanvasPaint.OnlyRegions && result.Count <= 0 && res.Count > 0) result.Add(res[0]);
                // As a last resort, except in OnlyMetawords and OnlyRegions modes, a click within
                // the header's height selects the header and a click below the footer's top
                // selects the footer. That element's location is set in place to this page and to
                // the full page width before it is returned.
                if (result.Count <= 0 && ocp != ObjectsCanvasPaint.OnlyMetawords && ocp != ObjectsCanvasPaint.OnlyRegions)
                {
                    if (page.Header.Location.Height >= point.Y)
                    {
                        TLocation loc = page.Header.Location;
                        page.Header.Location.StartPage = page.Header.Location.EndPage = page.Index;
                        page.Header.Location.Right = page.Width;
                        result.Add(page.Header);
                    }
                    else if (page.Height - page.Footer.Location.Height <= point.Y)
                    {
                        TLocation loc = page.Footer.Location;
                        page.Footer.Location.StartPage = page.Footer.Location.EndPage = page.Index;
                        page.Footer.Location.Right = page.Width;
                        result.Add(page.Footer);
                    }
                }
                return result;
            }
            finally
            {
                IDRF.Document.ReleaseAutoDecompression(MutexProcessors.TREEFUNCTIONS_GetClickedElement);
            }
        }
        /// <summary>
        /// Checking clicked element inbounds.
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="point"></param>
        /// <param name="page"></param>
        /// <returns></returns>
        public bool Inbounds(TLocation loc, Point point, TPage page)
        {
            // An element continuing from an earlier page is treated as starting at the header's
            // bottom, and one continuing to a later page as ending at the footer's top. Example:
            // an element on pages 2 to 4, checked on page 3, spans from the header bottom to the
            // footer top.
            float ypoint = loc.StartPage != page.Index ? page.Header.Location.Bottom : loc.Top;
            float ypoint2 = loc.EndPage != page.Index ? page.Footer.Location.Top : loc.Bottom;
            // All four edges are inclusive, so a click exactly on a border counts as inside.
            return loc.Left <= point.X && loc.Right >= point.X && ypoint <= point.Y && ypoint2 >= point.Y;
        }

        /// <summary>
        /// This method implements the adding columns to the table.
        /// </summary>
        /// <param name="table">TTable type</param>
        private void AddCol(TTable table)
        {
            // Columns form repeated groups of RepeatRange columns, and RowsRepeatingTimes is the
            // number of groups. Without repetition, the whole column list is treated as one group.
            int RowsRepeatingTimes = table.RepeatRange != 0 ? table.Cols.Count / table.RepeatRange : 1;
            int RowsRepeatingRange = table.RepeatRange;
            if (RowsRepeatingRange < 1)
            {
                RowsRepeatingTimes = 1;
                RowsRepeatingRange = table.Cols.Count;
            }
            // Groups are processed from last to first so that insertions do not shift the indices
            // of groups not yet split. Example: RepeatRange 3 and 6 columns split column 5, then
            // column 2, giving 8 columns and RepeatRange 4.
            for (int j = RowsRepeatingTimes; j > 0; j--)
            {
                TLocation LocationLast = table.Cols[j * RowsRepeatingRange - 1];
                // The last column of the group is halved. Example: 100 to 200 becomes 100 to 150,
                // inserted before it, and 150 to 200.
                float CoordinateMid = (LocationLast.Left + LocationLast.Right) / 2;
                TLocation LocationBefore = new TLocation(LocationLast.Top, LocationLast.Left, LocationLast.Bottom, CoordinateMid, LocationLast.StartPage, LocationLast.EndPage);
                TLocation LocationAfter = new TLocation(LocationLast.Top, CoordinateMid, LocationLast.Bottom, LocationLast.Right, LocationLast.StartPage, LocationLast.EndPage);
                table.Cols[j * RowsRepeatingRange - 1] = LocationAfter;
                table.Cols.Insert(j * RowsRepeatingRange - 1, LocationBefore);
            }
            if (table.RepeatRange > 0) table.RepeatRange++;
        }

        /// <summary>
        /// This method implements the adding columns to the table with an argument.
        /// </summary>
        /// <param name="table">TTable type</param>
        private void AddCol(TTable table, int IndexCol, double Ratio)
        {
            // Without repetition, the range is 1 and only j equal to 0 runs, so only IndexCol is
            // split.
            int RowsRepeatingTimes = table.RepeatRange > 0 ? table.Cols.Count / table.RepeatRange : 1;
            int RowsRepeatingRange = table.RepeatRange;
            if (RowsRepeatingRange < 1)
            {
                RowsRepeatingTimes = 1;
                RowsRepeatingRange = 1;
            }
            for (int j = RowsRepeatingTimes - 1; j >= 0; j--)
            {
                TLocation LocationLast = table.Cols[j * RowsRepeatingRange + IndexCol];
                float Delta = LocationLast.Right - LocationLast.Left;
                // The split point is truncated to an int. Example: a column from 100 to 200 with
                // ratio 0.75 splits at 175.
                int CoordinateMid = (int)(LocationLast.Left + (Delta * Ratio));
                TLocation LocationBefore = new TLocation(LocationLast.Top, LocationLast.Left, LocationLast.Bottom, CoordinateMid, LocationLast.StartPage, LocationLast.EndPage);
                TLocation LocationAfter = new TLocation(LocationLast.Top, CoordinateMid, LocationLast.Bottom, LocationLast.Right, LocationLast.StartPage, LocationLast.EndPage);
                table.Cols[j * RowsRepeatingRange + IndexCol] = LocationAfter;
                table.Cols.Insert(j * RowsRepeatingRange + IndexCol, LocationBefore);
            }
            if (table.RepeatRange > 0) table.RepeatRange++;
        }

        /// <summary>
        /// This method implements the removing columns from the table.
        /// </summary>
        /// <param name="table">TTable type</param>
        /// <param name="IndexCol">int type</param>
        private void RemoveCol(TTable table, int IndexCol, bool FlagCommand)
        {
            // The column at IndexCol in each group is merged with the next one.
            int RowsRepeatingTimes = table.RepeatRange > 0 ? table.Cols.Count / table.RepeatRange : 1; int RowsRepeatingRange = table.RepeatRange;
            if (RowsRepeatingRange < 1)
            {
                // Without repetition, an index at or past the last column is clamped to the
                // second-to-last column, so some pair is still merged.
                if (!(IndexCol < table.Cols.Count - 1)) IndexCol = table.Cols.Count - 2;
                RowsRepeatingTimes = 1;
                RowsRepeatingRange = 1;
            }
            for (int j = RowsRepeatingTimes - 1; j >= 0; j--)
            {
                // Groups are processed from last to first. A pair is merged only when both columns
                // exist.
                if (RowsRepeatingRange * j + IndexCol >= 0 && RowsRepeatingRange * j + IndexCol < table.Cols.Count - 1)
                {
                    TLocation LocationA = table.Cols[RowsRepeatingRange * j + IndexCol];
                    TLocation LocationB = table.Cols[RowsRepeatingRange * j + IndexCol + 1];
                    // The merged column keeps the left column's top, bottom and pages, and spans
                    // to the right column's right edge.
                    TLocation LocationUnion = new TLocation(LocationA.Top, LocationA.Left, LocationA.Bottom, LocationB.Right, LocationA.StartPage, LocationA.EndPage);
                    table.Cols.RemoveAt(RowsRepeatingRange * j + IndexCol);
                    table.Cols[RowsRepeatingRange * j + IndexCol] = LocationUnion;
                    // Only REMOVECOL passes true. A key column to the right of the merge shifts
                    // down by one, and if the merged pair includes the key, rows are recalculated.
                    // Example: key 2 and IndexCol 1 give key 1, which equals IndexCol, so
                    // recalculation runs.
                    if (FlagCommand)
                    {
                        int tmpKey = table.KeyColumn;
                        if (tmpKey != -1 && tmpKey != -2 && tmpKey > IndexCol) table.KeyColumn = tmpKey = tmpKey - 1;
                        if (IndexCol == tmpKey || IndexCol == tmpKey - 1)
                        {
                            RecalculateRowsByColumnNumber(table, table.KeyColumn);
                        }
                    }
                }
            }
            // RepeatRange shrinks only while it is above 1, so a repeat range of 1 is never
            // reduced to 0.
            if (table.RepeatRange > 1) table.RepeatRange--;
        }

        /// <summary>
        /// This method implements the moving columns inside table.
        /// </summary>
        /// <param name="table">TTable type</param>
        /// <param name="IndexCol">int type</param>
        /// <param name="Ratio">double type</param>
        private void MoveCol(TTable table, int IndexCol, double Ratio)
        {
            // A move whose target lies outside the table does nothing more. A ratio of 0, meaning
            // the coordinate falls on a column's right edge, leaves only the earlier merge.
            if (IndexCol == -1) return;
            if (Ratio != 0) AddCol(table, IndexCol, Ratio);
        }

        /// <summary>
        /// This method finds the ratio of the adding column.
        /// </summary>
        /// <param name="table">TTable type</param>
        /// <param name="IndexCol">int type</param>
        /// <param name="Coordinate">float type</param>
        /// <returns>double type </returns>
        private double FindRatio(TTable table, int IndexCol, float Coordinate)
        {
            // Returns the fraction of the containing column's width at which the coordinate falls.
            // A coordinate equal to a column's right edge gives 0, and anything outside the table,
            // or a negative index, gives -1.
            if (IndexCol >= 0 && Coordinate >= table.Location.Left && Coordinate <= table.Location.Right)
            {
                for (int i = 0; i < table.Cols.Count; i++)
                {
                    // Columns are checked in order, so an exact right-edge hit returns 0 before
                    // any later column is examined.
                    if (Coordinate == table.Cols[i].Right)
                    {
                        return 0;
                    }
                    else if (Coordinate > table.Cols[i].Left && Coordinate <= table.Cols[i].Right)
                    {
                        double LocationDelta = table.Cols[i].Right - table.Cols[i].Left;
                        double WidthDelta = Coordinate - table.Cols[i].Left;
                        return WidthDelta / LocationDelta;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// This method finds the index of the adding column.
        /// </summary>
        /// <param name="IndexCol">int type</param>
        /// <param name="Coordinate">float type</param>
        /// <returns>int type </returns>
        private int FindIndexCol(TTable table, int IndexCol, float Coordinate)
        {
            // Returns the first column with left < x ≤ right, so a coordinate on a column's left
            // edge belongs to the column before it.
            if (IndexCol >= 0 && Coordinate >= table.Location.Left && Coordinate <= table.Location.Right)
            {
                for (int i = 0; i < table.Cols.Count; i++)
                {
                    if (Coordinate > table.Cols[i].Left && Coordinate <= table.Cols[i].Right)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Selects the textbox on the specified location
        /// </summary>
        /// <param name="Loc"></param>
        /// <param name="OldTextBox"></param>
        /// <returns></returns>
        private TTextBox SelectTextBox(TLocation Loc, TTextBox OldTextBox)
        {
            // The text box candidate is built from the whole area.
            TTextBox tb = new TTextBox(Loc, IDRF.Document);
            if (tb == null) return null;
            // A zero-height area cannot pass InvalidSelection against itself, because bottom > top
            // fails when both are equal. With an old text box, such an area is therefore checked
            // only against the multirun area.
            if (OldTextBox != null && Loc.StartPage == Loc.EndPage && Loc.Top == Loc.Bottom)
            {
                if (InsideMultirun(tb, OldTextBox)) return null;
            }
            else if (InvalidSelection(tb.Location, Loc) || InsideMultirun(tb, OldTextBox)) return null;
            // Anchors are searched again only for a new text box, or for the anchors the old one
            // had. A new text box with no anchor at all is rejected.
            if (OldTextBox == null || OldTextBox.UpperAnchor != null) tb.UpperAnchor = IDRF.Document.IAnchorProcessor.FindUpperAnchor(tb, true);
            if (OldTextBox == null || OldTextBox.LowerAnchor != null) tb.LowerAnchor = IDRF.Document.IAnchorProcessor.FindLowerAnchor(tb, true);
            if (OldTextBox == null && tb.UpperAnchor == null && tb.LowerAnchor == null) return null;
            return tb;
        }

        /// <summary>
        /// Selects the graph on the specified location
        /// </summary>
        /// <param name="Loc"></param>
        /// <param name="OldGraph"></param>
        /// <returns></returns>
        private TGraph SelectGraph(TLocation Loc, TGraph OldGraph)
        {
            // The graph candidate covers the whole area and passes the same zero-height and anchor
            // rules as SelectTextBox.
            TGraph G = new TGraph(Loc, IDRF.Document);
            if (G == null) return null;
            if (OldGraph != null && Loc.StartPage == Loc.EndPage && Loc.Top == Loc.Bottom)
            {
                if (InsideMultirun(G, OldGraph)) return null;
            }
            else if (InvalidSelection(G.Location, Loc) || InsideMultirun(G, OldGraph)) return null;
            if (OldGraph == null || OldGraph.UpperAnchor != null) G.UpperAnchor = IDRF.Document.IAnchorProcessor.FindUpperAnchor(G, true);
            if (OldGraph == null || OldGraph.LowerAnchor != null) G.LowerAnchor = IDRF.Document.IAnchorProcessor.FindLowerAnchor(G, true);
            if (OldGraph == null && G.UpperAnchor == null && G.LowerAnchor == null) return null;
            // The old graph's scale factor carries over to the rebuilt graph.
            if (OldGraph != null) G.GraphScaleFactor = OldGraph.GraphScaleFactor;
            return G;
        }

        /// <summary>
        /// This method change the TextBox by saveing the each parameter and creates new
        /// TextBox with the same conditions
        /// </summary>
        /// <param name="Loc"></param>
        /// <param name="OldTextBox"></param>
        /// <returns></returns>
        public TTextBox ChangeTextBox(TLocation Loc, TTextBox OldTextBox)
        {
            IDRF.Document.SetAutoDecompression(MutexProcessors.TREEFUNCTIONS_ChangeTextBox);
            try
            {
                TAnchor oldAnchor = OldTextBox.ParentElement as TAnchor;
                IDocumentElement oldParent = OldTextBox.ParentElement;
                TAnchor UpperAnchor = OldTextBox.UpperAnchor;
                TAnchor LowerAnchor = OldTextBox.LowerAnchor;
                // The old text box is removed first, so the new search does not meet it.
                IDRF.Document.RemoveElement(OldTextBox, false);

                // A null old text box makes SelectTextBox search both anchors again and reject a
                // result that has neither.
                TTextBox Thumb = SelectTextBox(Loc, null);
                if (Thumb != null && !InvalidSelection(Thumb.Location, Loc) && !InsideMultirun(Thumb, OldTextBox))
                {
                    // The instance the document returns is used for linking the anchors and for
                    // renaming.
                    Thumb = IDRF.Document.AddTextBox(Thumb);
                    if (Thumb.UpperAnchor != null)
                    {
                        Thumb.UpperAnchor = IDRF.Document.GetAnchor(Thumb.UpperAnchor.Name);
                        if (!Thumb.UpperAnchor.AttachedElements.Contains(Thumb)) Thumb.UpperAnchor.AttachedElements.Add(Thumb);
                    }
                    if (Thumb.LowerAnchor != null)
                    {
                        Thumb.LowerAnchor = IDRF.Document.GetAnchor(Thumb.LowerAnchor.Name);
                        if (!Thumb.LowerAnchor.AttachedElements.Contains(Thumb)) Thumb.LowerAnchor.AttachedElements.Add(Thumb);
                    }
                    Thumb.Name = OldTextBox.Name;
                    // After success, the anchors the old text box held are removed from the
                    // document, and the new text box goes under the old parent.
                    IDRF.Document.RemoveElement(UpperAnchor, true);
                    IDRF.Document.RemoveElement(LowerAnchor, true);
                    Thumb.ParentElement = oldParent;
                }
                else
                {
                    // On failure, the old text box is added back under its name and relinked to
                    // its saved anchors. The attached lists receive it without a Contains check.
                    string s = OldTextBox.Name;
                    Thumb = IDRF.Document.AddTextBox(OldTextBox);
                    if (Thumb.Name != s) Thumb.Name = s;
                    Thumb.UpperAnchor = UpperAnchor;
                    if (UpperAnchor != null) UpperAnchor.AttachedElements.Add(Thumb);
                    Thumb.LowerAnchor = LowerAnchor;
                    if (LowerAnchor != null) LowerAnchor.AttachedElements.Add(Thumb);
                }

                return Thumb;
            }
            finally
            {
                IDRF.Document.ReleaseAutoDecompression(MutexProcessors.TREEFUNCTIONS_ChangeTextBox);
            }
        }

        /// <summary>
        /// This method create TextBox UI model by the specified TLocation and its TGenericReconstructionHints
        /// </summary>
        /// <param name="Loc"></param>
        /// <param name="rechints"></param>
        /// <returns></returns>
        public TTextBox CreateTextBox(TLocation Loc, TGenericReconstructionHints rechints)
        {
            IDRF.Document.SetAutoDecompression(MutexProcessors.TREEFUNCTIONS_CreateTextBox);
            try
            {
                // Returns the candidate even when it fails the checks. Only a passing candidate is
                // added and linked to its anchors.
                TTextBox Thumb = SelectTextBox(Loc, null);
                if (Thumb != null && !InvalidSelection(Thumb.Location, Loc) && !InsideMultirun(Thumb, null))
                {
                    IDRF.Document.AddTextBox(Thumb);
                    if (Thumb.UpperAnchor != null)
                    {
                        Thumb.UpperAnchor = IDRF.Document.GetAnchor(Thumb.UpperAnchor.Name);
                        if (!Thumb.UpperAnchor.AttachedElements.Contains(Thumb)) Thumb.UpperAnchor.AttachedElements.Add(Thumb);
                    }
                    if (Thumb.LowerAnchor != null)
                    {
                        Thumb.LowerAnchor = IDRF.Document.GetAnchor(Thumb.LowerAnchor.Name);
                        if (!Thumb.LowerAnchor.AttachedElements.Contains(Thumb)) Thumb.LowerAnchor.AttachedElements.Add(Thumb);
                    }
                }
                return Thumb;
            }
            finally
            {
                IDRF.Document.ReleaseAutoDecompression(MutexProcessors.TREEFUNCTIONS_CreateTextBox);
            }
        }

        /// <summary>
        /// This method create the graph UI model by the specified TLocation and TGenericReconstructionHints
        /// </summary>
        /// <param name="Loc"></param>
        /// <param name="rechints"></param>
        /// <returns></returns>
        public TGraph CreateGraph(TLocation Loc, TGenericReconstructionHints rechints)
        {
            IDRF.Document.SetAutoDecompression(MutexProcessors.TREEFUNCTIONS_CreateGraph);
            try
            {
                // As with text boxes, only a graph that passes the checks is added to the document
                // and linked to its anchors.
                TGraph G = SelectGraph(Loc, null);
                if (G != null && !InvalidSelection(G.Location, Loc) && !InsideMultirun(G, null))
                {
                    IDRF.Document.AddGraph(G);
                    if (G.UpperAnchor != null)
                    {
                        G.UpperAnchor = IDRF.Document.GetAnchor(G.UpperAnchor.Name);
                        if (!G.UpperAnchor.AttachedElements.Contains(G)) G.UpperAnchor.AttachedElements.Add(G);
                    }
                    if (G.LowerAnchor != null)
                    {
                        G.LowerAnchor = IDRF.Document.GetAnchor(G.LowerAnchor.Name);
                        if (!G.LowerAnchor.AttachedElements.Contains(G)) G.LowerAnchor.AttachedElements.Add(G);
                    }
                }
                return G;
            }
            finally
            {
                IDRF.Document.ReleaseAutoDecompression(MutexProcessors.TREEFUNCTIONS_CreateGraph);
            }
        }

        /// <summary>
        /// This method change the graph by saveing the each parameter and creates new 
        /// graph with the same conditions.
        /// </summary>
        /// <param name="Loc"></param>
        /// <param name="OldGraph"></param>
        /// <returns></returns>
        public TGraph ChangeGraph(TLocation Loc, TGraph OldGraph)
        {
            IDRF.Document.SetAutoDecompression(MutexProcessors.TREEFUNCTIONS_ChangeGraph);
            try
            {
                TAnchor oldAnchor = OldGraph.ParentElement as TAnchor;
                IDocumentElement oldParent = OldGraph.ParentElement;
                TAnchor UpperAnchor = OldGraph.UpperAnchor;
                TAnchor LowerAnchor = OldGraph.LowerAnchor;
                // The old graph is removed before the search, as in ChangeTextBox.
                IDRF.Document.RemoveElement(OldGraph, false);

                TGraph Graph = SelectGraph(Loc, null);
                if (Graph != null && !InvalidSelection(Graph.Location, Loc) && !InsideMultirun(Graph, OldGraph))
                {
                    // The document's instance takes the old name before its anchors are linked,
                    // and the name is set again after linking.
                    Graph = IDRF.Document.AddGraph(Graph);
                    if (Graph.Name != OldGraph.Name) Graph.Name = OldGraph.Name;
                    if (Graph.UpperAnchor != null)
                    {
                        Graph.UpperAnchor = IDRF.Document.GetAnchor(Graph.UpperAnchor.Name);
                        if (!Graph.UpperAnchor.AttachedElements.Contains(Graph)) Graph.UpperAnchor.AttachedElements.Add(Graph);
                    }
                    if (Graph.LowerAnchor != null)
                    {
                        Graph.LowerAnchor = IDRF.Document.GetAnchor(Graph.LowerAnchor.Name);
                        if (!Graph.LowerAnchor.AttachedElements.Contains(Graph)) Graph.LowerAnchor.AttachedElements.Add(Graph);
                    }
                    Graph.Name = OldGraph.Name;
                    // After success, the anchors the old graph held are removed from the document,
                    // and the graph goes under the old parent.
                    IDRF.Document.RemoveElement(UpperAnchor, true);
                    IDRF.Document.RemoveElement(LowerAnchor, true);
                    Graph.ParentElement = oldParent;
                }
                else
                {
                    // On failure, the old graph is re-added under its name with its saved anchors.
                    string s = OldGraph.Name;
                    Graph = IDRF.Document.AddGraph(OldGraph);
                    if (Graph.Name != s) Graph.Name = s;
                    Graph.UpperAnchor = UpperAnchor;
                    if (UpperAnchor != null) UpperAnchor.AttachedElements.Add(Graph);
                    Graph.LowerAnchor = LowerAnchor;
                    if (LowerAnchor != null) LowerAnchor.AttachedElements.Add(Graph);
                }

                return Graph;
            }
            finally
            {
                IDRF.Document.ReleaseAutoDecompression(MutexProcessors.TREEFUNCTIONS_ChangeGraph);
            }
        }

        /// <summary>
        /// This method compares two locations by page, bottom and right coordinates.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public float CompareLocations2(TLocation a, TLocation b)
        {
            // Compares by reference first, then orders in descending order: a null sorts after
            // everything, and a larger start page, then a larger bottom, then a larger right come
            // first. Example: a on page 3 and b on page 2 give -1.
            if (a != b)
            {
                if (a == null) return 1;
                if (b == null) return -1;
                if (a.StartPage != b.StartPage) return a.StartPage > b.StartPage ? -1 : 1;
                if (a.Bottom != b.Bottom) return a.Bottom > b.Bottom ? -1 : 1;
                if (a.Right != b.Right) return a.Right > b.Right ? -1 : 1;
            }
            return 0;
        }
        #endregion Tree Function Definitions



        #region Dispose Idrf Obj
        /// <summary>
        /// Disposes the held TIDRF, so this instance owns it. Afterwards IDRF is null, and methods
        /// that reach IDRF.Document will fail.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // The flag makes repeated Dispose calls return early, and the empty catch keeps
                // exceptions from the TIDRF's own Dispose from propagating.
                if (m_IsDisposing) return;
                m_IsDisposing = true;

                if (m_Idrf != null)
                {
                    m_Idrf.Dispose();
                    m_Idrf = null;
                }

            }
            catch { }
        }
        #endregion Dispose Idrf Obj
    }
}
