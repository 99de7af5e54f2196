/*
 * Declares delegate shapes for plugging metadata creation into paragraphs and delimiter positions,
 * either automatically, by manual selection, or one keyword at a time.
 */
using System;
using System.Collections.Generic;

namespace BRIMEVEL.IDRF
{
    public delegate void CreateMetaData(List<TParagraph> Paragraphs, List<int> DilimiterPosition, out bool Flag);

    public delegate List<TKeyword> CreateMetaDataMenualSelecting(List<TParagraph> Paragraphs, List<int> DilimiterPosition);

    public delegate TKeyword CreateSingleMetaData(List<TRowLocation> Rows, List<int> DelimiterPos, TLocation LocKeyWord, Int32 XBegin, Int32 XEnd, Int32 index, TKeyword OriginalKeyWord);
    
}
