/*
 * Contract for the tree operations behind element editing. It creates keywords, tables, text
 * boxes, graphs and anchors from a location, and reconstructs them between an upper and lower
 * anchor. It also changes existing elements, hit-tests page clicks, and searches words or
 * paragraphs by string. Creation calls take reconstruction hints, and some also take a creation
 * event callback that lets the caller pick the method.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using BRIMEVEL.General;

namespace BRIMEVEL.IDRF
{
    public interface ITreeFunctions
    {
        List<TKeyword> CreateFRPKeywords(TLocation location);
        List<TKeyword> CreateDRPKeywords(TLocation location, DRPKeywordCreationEvent CreationEvent, TKeywordReconstructionHints rechints);
        TTable CreateTable(TLocation location, TTableReconstructionHints rechints);
        /// <summary>
        /// Overload with a TableCreationEvent, whose callback returns the creation method and sets
        /// TableCreationFlags through its out parameter.
        /// </summary>
        TTable CreateTable(TLocation location, TTableReconstructionHints rechints, TableCreationEvent CreationEvent);
        TTextBox CreateTextBox(TLocation Loc, TGenericReconstructionHints rechints);
        TGraph CreateGraph(TLocation Loc, TGenericReconstructionHints rechints);
        List<IDocumentElement> GetClickedElement(TPage page, Point point, ObjectsCanvasPaint ocp);
        bool Inbounds(TLocation loc, Point point, TPage page);
        /// <summary>
        /// Reconstruct methods take the anchor pair plus the old element being rebuilt.
        /// </summary>
        TTable ReconstructTable(TAnchor UpperAnchor, TAnchor LowerAnchor, TTable OldTable);
        TGraph ReconstructGraph(TAnchor UpperAnchor, TAnchor LowerAnchor, TGraph OldGraph);
        TTextBox ReconstructTextBox(TAnchor UpperAnchor, TAnchor LowerAnchor, TTextBox OldTextBox);
        /// <summary>
        /// Change methods take the new block location and the element being replaced; the keyword
        /// and table versions also take ElementControls.
        /// </summary>
        List<TKeyword> ChangeKeyword(TLocation BlockLocation, TKeyword OldKeyword, DRPKeywordCreationEvent CreationEvent, ElementControls ec);
        TAnchor ChangeAnchor(TLocation BlockLocation, TAnchor OldAnchor);
        TTable ChangeTable(TLocation BlockLocation, TTable OldTable, ElementControls ec);
        TTable ChangeTableHeader(TTable OldTable);
        TGraph ChangeGraph(TLocation Loc, TGraph OldGraph);
        TTextBox ChangeTextBox(TLocation Loc, TTextBox OldTextBox);
        TTable RecalculateRowsByColumnNumber(TTable table, int ChosenColmn);

        /// <summary>
        /// Gets every word that corresponds to a given key in a given location.
        /// </summary>
        /// <param name="key">The key to look for.</param>
        /// <param name="location">The location in which to look for.</param>
        /// <returns>A list of words found.</returns>
        List<TWord> GetWordsByString(String key, TLocation location, Type CheckOverrides, Nullable<TTolerance> tolerance);
        /// <summary>
        /// Node-range overload that searches between two T2DNode bounds instead of a TLocation.
        /// </summary>
        List<TWord> GetWordsByString(String key, T2DNode nodeBegin, T2DNode nodeEnd, Type CheckOverrides, Nullable<TTolerance> tolerance);
        /// <summary>
        /// Variant over InternalNode bounds, with optional start and end page numbers.
        /// </summary>
        List<TWord> OldGetWordsByString(String key, InternalNode nodeBegin, InternalNode nodeEnd, Type CheckOverrides, Nullable<Int32> startPage, Nullable<Int32> endPage, Nullable<TTolerance> tolerance);

        List<TParagraph> GetParagraphsByString(String key, TLocation location);
        List<TParagraph> OldGetParagraphsByString(String key, TLocation location);
        List<TParagraph> GetParagraphsByString(String key, T2DNode nodeBegin, T2DNode nodeEnd);
        List<TParagraph> GetParagraphsByString(String key, T2DNode nodeBegin, T2DNode nodeEnd, Type CheckOverrides);

        /// <summary>
        /// Applies ModifiedCommands to the columns of the given element and returns a TTable.
        /// </summary>
        TTable ChangeCols(IDocumentElement element, ModifiedCommands Commands);

        /// <summary>
        /// Sets the MetaWord for Keyword in its current position.
        /// </summary>
        TKeyword SetKey(TKeyword KeyWord, int Index);

        /// <summary>
        /// Returns only a success flag, while BuildNewMetawords returns the built TMetaTag list;
        /// both signatures also appear on IMetaTagsProcessor.
        /// </summary>
        bool BuildMetawords(TLocation Loc, bool IsNew, TMetaTag Original);

        List<TMetaTag> BuildNewMetawords(TLocation Loc, bool IsNew, TMetaTag Original);
        void RemoveMetaword(TMetaTag MetaWord);

        TAnchor CreateAnchor(TLocation location);

        float CompareLocations2(TLocation a, TLocation b);//Added this function because the integration of
        //TreeFunction.cs has introduced a function with same name


        
    }
}
