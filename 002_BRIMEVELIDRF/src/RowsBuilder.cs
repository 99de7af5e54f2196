using System;
using System.Collections.Generic;
using System.Linq;

using BRIMEVEL.IDRF.IntervalTree;
using System.Drawing;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Keep all objects of TIDRF object that could be found in each column of 
    /// Y row. This class contain list of word of Y coordinate
    /// </summary>
    public class RowsBuilder
    {
        TIDRF m_idrf;
        /// <summary>
        /// Front to back finding rows
        /// </summary>
        RowEvent1 m_RowEvent1;
        /// <summary>
        /// Back to front finding rows
        /// </summary>
        RowEvent2 m_RowEvent2;

        /// <summary>
        /// Get IDRF data
        /// </summary>
        public TIDRF IDRF
        { get { return m_idrf; } }
        /// <summary>
        /// Front to back finding rows
        /// </summary>
        public RowEvent1 RowEvent1
        { get { return m_RowEvent1; } }
        /// <summary>
        /// Back to front finding rows
        /// </summary>
        public RowEvent2 RowEvent2
        { get { return m_RowEvent2; } }

        /// <summary>
        /// Constructor for builder of rows
        /// </summary>
        public RowsBuilder(TIDRF idrf)
        {
            m_idrf = idrf;
            m_RowEvent1 = new RowEvent1();
            m_RowEvent1.REvent += new RowEvent1.RowEventHandler(this.On_Row_Appear);
            m_RowEvent2 = new RowEvent2();
            m_RowEvent2.REvent += new RowEvent2.RowEventHandler(this.On_Row_AppearBackToFront1);
        }

        /// <summary>
        /// THIS METHOD FIND THE RECTANGLE which is defined by START POINT and XEnd as right border
        /// </summary>
        /// <param name="Sender">sender</param>
        /// <param name="e">event data</param>
        /// <param name="Queue">Queue with for rectangle</param>
        /// <returns>T2DNode - found node</returns>
        public T2DNode On_Row_Appear(Object Sender, RowEventArgs e, TIntervalQueue Queue)
        {
            /*DETERMINE START NODE and END NODE for searhing in tree:
             * START NODE = PARAMETER BEGIN */
            T2DNode Begin = e.YBegin;
            //END NODE = FIRST THE NODE THAT NO AREA TOP INTERSECTION WITH BEGIN ONE
            T2DNode End = m_idrf.Document.GetNextNode(Begin, Dimention.Y);//Y dimention search
            // Skip every node whose element shares Begin's top, so End is the first node strictly
            // below the starting line; elements on one line never split a row.
            while (End != null && Begin.Element.Location.Top == End.Element.Location.Top 
                && Begin.Element.Location.Top == End.Element.Location.Top)
            {
                End = m_idrf.Document.GetNextNode(End, Dimention.Y);
            }

            bool FlagAttribute = false;
            bool FlagRows = false;
            TRowLocation row = new TRowLocation();
            //HERE FILL ATTRIBUTE Queue to get the list of words from the tree result queue
            Queue = this.GetQueueYRange(e.IncludeImageInRow, e.IncludeAngleParagraphs, Queue, e.YBegin, End, e.XBegin, e.XEnd, 
                out FlagAttribute, out FlagRows);
            // The first node in range met no paragraph or image inside XBegin..XEnd, so no row is
            // formed and the walk resumes one node before End.
            if (FlagRows)
                return m_idrf.Document.GetPrevNode(End, Dimention.Y);

            //IF END NODE == NULL, THEN THAT's LAST NODE OF TREE LINE
            if (End == null)
            {
                // Nothing follows Begin on the Y axis, so no row is recorded and null ends the
                // caller's walk.
                return End;
            }
            // THEN BUILD THE COLUMN THAT IS DEFINED BY TWO NODES FIND BEFORE;
            else
            {//NODES HAVE BEEN FOUND
                //Row is built at one step
                if (Queue.YIncompleteQueue.Count == 0)
                {
                    TYCoordinate YYFirst = new TYCoordinate(e.YBegin.Value(Dimention.Y), e.YBegin.Element.Location.StartPage);
                    TYCoordinate YYLast = new TYCoordinate(End.Value(Dimention.Y), End.Element.Location.StartPage);
                    row = new TRowLocation(YYFirst, YYLast);
                    TPage Page = m_idrf.Document.GetPage(e.YBegin.Element.Location.StartPage);
                    //rows inside header or footer are not added
                    if (End.Value(Dimention.Y) >= Page.Header.Height
                        && e.YBegin.Value(Dimention.Y) <= Page.Height - Page.Footer.Height)
                        e.Rows.Add(row);

                    // The last element checked fell inside the X range, so the caller restarts one
                    // node back and that element can begin the next row.
                    if (FlagAttribute)
                        return m_idrf.Document.GetPrevNode(End, Dimention.Y);
                    return End;
                }

                // Elements still extend past End, so End moves down one line at a time until no
                // queued element reaches below it.
                while (Queue.YIncompleteQueue.Count > 0)
                {
                    Begin = m_idrf.Document.GetNextNode(End, Dimention.Y);
                    while (Begin != null && End.Element.Location.Top == Begin.Element.Location.Top
                        && End.Element.Location.Top == Begin.Element.Location.Top)
                    {
                        Begin = m_idrf.Document.GetNextNode(Begin, Dimention.Y);
                    }
                    End = Begin;
                    Queue = this.GetQueueYRange(e.IncludeImageInRow, e.IncludeAngleParagraphs, Queue, e.YBegin, End, e.XBegin, e.XEnd, 
                        out FlagAttribute, out FlagRows);
                }

                TYCoordinate YYBegin = new TYCoordinate(e.YBegin.Value(Dimention.Y), e.YBegin.Element.Location.StartPage);
                row.YBegin = YYBegin;

                // Only reached when the walk ran past the last node; the row end is then taken
                // from the node before the null End.
                if (End == null)
                {
                    T2DNode PrevNode = m_idrf.Document.GetPrevNode(End, Dimention.Y);
                    TYCoordinate YYEnd = new TYCoordinate(PrevNode.Value(Dimention.Y), PrevNode.Element.Location.StartPage);
                    row.YEnd = YYEnd;
                }
                else
                {
                    TYCoordinate YYEnd = new TYCoordinate(End.Value(Dimention.Y), End.Element.Location.StartPage);
                    row.YEnd = YYEnd;
                }

                e.Rows.Add(row);

                if (FlagAttribute)
                    return m_idrf.Document.GetPrevNode(End, Dimention.Y);
                return End;
            }
        }

        /// <summary>
        /// THIS METHOD FIND THE RECTANGLE which is defined by START POINT and XEnd as right border
        /// </summary>
        /// <param name="Sender">sender</param>
        /// <param name="e">event data</param>
        /// <param name="Queue">Queue with for rectangle</param>
        /// <returns>T2DNode - found node</returns>
        public T2DNode On_Row_AppearBackToFront1(Object Sender, RowEventArgs e, TIntervalQueue Queue)
        {
            /*DETERMINE START NODE and END NODE for searhing in tree:
             * START NODE = PARAMETER BEGIN */
            T2DNode End = m_idrf.Document.GetPrevNode(e.YBegin, Dimention.Y);//Y dimention search

            // Mirrors On_Row_Appear but walks upward: End starts one node above YBegin and rows
            // are inserted at the front so Rows stays ordered top to bottom.
            bool FlagAttribute = false;
            bool FlagRows = false;
            TRowLocation row = new TRowLocation();
            CompareDelegates.CompareYItems Cmp = new CompareDelegates.CompareYItems(CompareDelegates.CompareY);
            Queue = this.GetQueueYRangeBackToFront1(e.IncludeImageInRow, e.IncludeAngleParagraphs, Queue, e.YBegin, End, e.XBegin, e.XEnd, out FlagAttribute, out FlagRows);
            if (FlagRows)
                return m_idrf.Document.GetPrevNode(End, Dimention.Y);

            //IF END NODE == NULL, THEN THAT's LAST NODE OF TREE LINE
            if (End == null)
            {
                return m_idrf.Document.GetPrevNode(End, Dimention.Y);
            }
            // THEN BUILD THE COLUMN THAT IS DEFINED BY TWO NODES FIND BEFORE;
            else
            {//NODES HAVE BEEN FOUND
                //Row is built at one step
                if (Queue.YIncompleteQueue.Count == 0)
                {
                    TYCoordinate YYLast = new TYCoordinate(e.YBegin.Value(Dimention.Y), e.YBegin.Element.Location.StartPage);
                    TYCoordinate YYFirst = new TYCoordinate(End.Value(Dimention.Y), End.Element.Location.StartPage);
                    row = new TRowLocation(YYFirst, YYLast);
                    // A single-step row runs from End up to YBegin, with End as its first
                    // coordinate.
                    e.Rows.Insert(0, row);

                    if (FlagAttribute)
                        return m_idrf.Document.GetNextNode(End, Dimention.Y);
                    return End;
                }

                // The End null check stops the upward walk at the first node instead of passing
                // null to GetPrevNode.
                T2DNode TopNode = End;
                while (Queue.YIncompleteQueue.Count > 0 && End != null)
                {
                    End = m_idrf.Document.GetPrevNode(End, Dimention.Y);
                    if (End != null)
                        TopNode = End;
                    Queue = this.GetQueueYRangeBackToFront1(e.IncludeImageInRow, e.IncludeAngleParagraphs, Queue, e.YBegin, End, e.XBegin, e.XEnd, 
                        out FlagAttribute, out FlagRows);
                }

                TYCoordinate YYBegin = new TYCoordinate(e.YBegin.Value(Dimention.Y), e.YBegin.Element.Location.StartPage);
                T2DNode PrevNode = m_idrf.Document.GetPrevNode(e.YBegin, Dimention.Y);
                TYCoordinate YYEnd = new TYCoordinate(PrevNode.Value(Dimention.Y), PrevNode.Element.Location.StartPage);

                TYCoordinate YBegin = new TYCoordinate(TopNode.Value(Dimention.Y), TopNode.Element.Location.StartPage); ;
                row.YBegin = YBegin;
                // e.YBegin was already dereferenced above, so this branch cannot be reached with a
                // null value and the row always ends at YBegin.
                if (e.YBegin == null)
                {
                    row.YEnd = YYEnd;
                }
                else
                {
                    row.YEnd = YYBegin;
                }

                //Gurantee that row will not be added to the list twice. If row already there, then will not be added again.
                bool Exist = false;
                for (int i = 0; i < e.Rows.Count; i++)
                {
                    if (Cmp(e.Rows[i].YBegin, row.YBegin) == 0)
                        Exist = true;
                }
                if (!Exist)
                    e.Rows.Insert(0, row);

                // Mirror of the downward case: the caller steps back one node toward the bottom so
                // the matched element can start the next row.
                if (FlagAttribute)
                    return m_idrf.Document.GetNextNode(End, Dimention.Y);
                return End;
            }
        }

        /// <summary>
        /// THIS METHOD FIND THE RECTANGLE which is defined by START POINT and XEnd as right border
        /// </summary>
        /// <param name="IncludeImageInRow">Include image in lock</param>
        /// <param name="IncludeAngleParagraphs">Include text with angle</param>
        /// <param name="Queue">Queue</param>
        /// <param name="NodeBegin">T2DNode Begin</param>
        /// <param name="NodeEnd">T2DNode End</param>
        /// <param name="XBegin">float in coordinates</param>
        /// <param name="XEnd">double X coordinate</param>
        /// <param name="FlagAttribute">Information flag1</param>
        /// <param name="FlagRows">Information flag2</param>
        /// <returns></returns>
        public TIntervalQueue GetQueueYRange(Boolean IncludeImageInRow, Boolean IncludeAngleParagraphs, TIntervalQueue Queue, T2DNode NodeBegin, T2DNode NodeEnd, float XBegin, float XEnd,
            out Boolean FlagAttribute, out Boolean FlagRows)
        {
            FlagAttribute = false;
            FlagRows = false;
            Boolean IsFirst = true;
            CompareDelegates.CompareYItems Cmp = new CompareDelegates.CompareYItems(CompareDelegates.CompareY);
            CompareDelegates.CompareObjects CmpObj = new CompareDelegates.CompareObjects(CompareDelegates.CompareElements);
            if (NodeEnd != null)
            {
                TYCoordinate YYUpper = new TYCoordinate();
                TYCoordinate YYDown = new TYCoordinate(NodeEnd.Element.Location.Top, NodeEnd.Element.Location.StartPage);

                // YYUpper starts at the default coordinate, which lets the first pass run; the
                // loop then takes one node per pass until it reaches End's top.
                while (Cmp.Invoke(YYUpper, YYDown) < 0)
                {
                    IDocumentElement Element = null;

                    YYUpper = new TYCoordinate(NodeBegin.Element.Location.Top, NodeBegin.Element.Location.StartPage);
                    IDocumentElement el = NodeBegin.Element;
                    // Rotated paragraphs are skipped entirely when excluded: they add nothing to
                    // the queue and do not change the flags.
                    if (!IncludeAngleParagraphs && el.GetType() == typeof(TParagraph) && el.Angle > 0)
                    {
                        NodeBegin = m_idrf.Document.GetNextNode(NodeBegin, Dimention.Y);
                    }
                    else
                    {
                        if (el.GetType() == typeof(TParagraph) || (IncludeImageInRow && el.GetType() == typeof(TImage)))
                        {
                            //on the left side from the boundaries
                            if ((XBegin <= el.Location.Left && el.Location.Right <= XEnd)
                                || (el.Location.Left <= XBegin && XBegin < el.Location.Right)
                                || (el.Location.Left < XEnd && XEnd <= el.Location.Right)
                                || (el.Location.Left < XBegin && XEnd < el.Location.Right))
                                Element = el;
                        }
                        // Elements on End's own line are not queued, because they belong to the
                        // next row and cannot make this one longer.
                        if (Cmp.Invoke(YYUpper, YYDown) != 0 && Element != null)
                        {
                            if (!Queue.YIncompleteQueue.Contains(Element))
                                Queue.YIncompleteQueue.Add(Element);
                        }
                        //remove old stuff in queue (for the pages which already passed!!!)
                        for (int i = Queue.YIncompleteQueue.Count - 1; i >= 0; i--)
                            if (NodeBegin.Element.Location.StartPage > Queue.YIncompleteQueue[i].Location.EndPage
                                || (NodeBegin.Element.Location.StartPage == Queue.YIncompleteQueue[i].Location.EndPage && NodeBegin.Element.Location.Top > Queue.YIncompleteQueue[i].Location.Bottom))
                                Queue.YIncompleteQueue.RemoveAt(i);

                        NodeBegin = m_idrf.Document.GetNextNode(NodeBegin, Dimention.Y);

                        // Both flags describe only the last node checked, or the first one for
                        // FlagRows; the caller uses them to choose where to resume.
                        if (Element != null)
                            FlagAttribute = true;
                        else
                            FlagAttribute = false;

                        if (IsFirst && Element == null)
                            FlagRows = true;

                        IsFirst = false;
                    }
                }

                return Queue;
            }
            else
            {
                FlagAttribute = false;
                // With no end node, an empty queue is returned so the caller sees no pending
                // elements.
                return new TIntervalQueue();
            }
        }

        /// <summary>
        /// THIS METHOD FIND THE RECTANGLE which is defined by START POINT and XEnd as right border
        /// </summary>
        /// <param name="IncludeImageInRow"></param>
        /// <param name="IncludeAngleParagraphs"></param>
        /// <param name="Queue"></param>
        /// <param name="NodeBegin"></param>
        /// <param name="NodeEnd"></param>
        /// <param name="XBegin"></param>
        /// <param name="XEnd"></param>
        /// <param name="FlagAttribute"></param>
        /// <param name="FlagRows"></param>
        /// <returns></returns>
        public TIntervalQueue GetQueueYRangeBackToFront1(Boolean IncludeImageInRow, Boolean IncludeAngleParagraphs, TIntervalQueue Queue, T2DNode NodeBegin, T2DNode NodeEnd, float XBegin, float XEnd,
            out Boolean FlagAttribute, out Boolean FlagRows)
        {
            FlagAttribute = false;
            FlagRows = false;
            CompareDelegates.CompareYItems Cmp = new CompareDelegates.CompareYItems(CompareDelegates.CompareY);
            CompareDelegates.CompareObjects CmpObj = new CompareDelegates.CompareObjects(CompareDelegates.CompareElements);
            if (NodeEnd != null)
            {
                TYCoordinate YYBegin = new TYCoordinate(NodeBegin.Value(Dimention.Y), NodeBegin.Element.Location.StartPage);
                TYCoordinate YYEnd = new TYCoordinate(NodeEnd.Value(Dimention.Y), NodeEnd.Element.Location.StartPage);

                // Walks upward from NodeBegin until its Y reaches NodeEnd, removing queued
                // elements that the upper nodes account for.
                while (Cmp.Invoke(YYBegin, YYEnd) > 0)
                {
                    List<IDocumentElement> Elements = new List<IDocumentElement>();
                    YYBegin = new TYCoordinate(NodeBegin.Value(Dimention.Y), NodeBegin.Element.Location.StartPage);

                    IDocumentElement el = NodeBegin.Element;
                    if (!IncludeAngleParagraphs && el.GetType() == typeof(TParagraph) && el.Angle > 0)
                    {
                        NodeBegin = m_idrf.Document.GetPrevNode(NodeBegin, Dimention.Y);
                    }
                    else
                    {

                        if (el.GetType() == typeof(TParagraph))
                        {
                            if (el.Location.Left >= XBegin && el.Location.Right <= XEnd)
                                Elements.Add(el);
                            else if (el.Location.Left <= XBegin && el.Location.Right > XBegin)
                                Elements.Add(el);
                            else if (el.Location.Left < XEnd && el.Location.Right >= XEnd)
                                Elements.Add(el);
                            else if (el.Location.Left < XBegin && el.Location.Right > XEnd)
                                Elements.Add(el);
                        }
                        if (IncludeImageInRow && el.GetType() == typeof(TImage))
                        {
                            if (el.Location.Left >= XBegin && el.Location.Right <= XEnd)
                                Elements.Add(el);
                            else if (el.Location.Left <= XBegin && el.Location.Right > XBegin)
                                Elements.Add(el);
                            else if (el.Location.Left < XEnd && el.Location.Right >= XEnd)
                                Elements.Add(el);
                            else if (el.Location.Left < XBegin && el.Location.Right > XEnd)
                                Elements.Add(el);
                        }

                        //control width
                        float Width = 0;
                        if (YYBegin.Pages == YYEnd.Pages)
                            Width = YYEnd.Coordinates - YYBegin.Coordinates;
                        else
                            Width = this.IDRF.Document.GetPage(YYBegin.Pages).Height - YYBegin.Coordinates + YYEnd.Coordinates;

                        if (Elements != null)
                        {
                            for (int i = 0; i < Elements.Count; i++)
                            {
                                // Every queue entry equal to the element by CompareElements is
                                // removed; after a RemoveAt the next entry slides into index j and
                                // is not checked.
                                for (int j = 0; j < Queue.YIncompleteQueue.Count; j++)
                                    if (Queue.YIncompleteQueue.Count != 0 && CmpObj.Invoke(Elements[i], Queue.YIncompleteQueue[j]) == 0)
                                    {
                                        if (j < Queue.YIncompleteQueue.Count)
                                            Queue.YIncompleteQueue.RemoveAt(j);
                                    }
                            }
                        }
                        NodeBegin = m_idrf.Document.GetPrevNode(NodeBegin, Dimention.Y);
                    }
                }
                return Queue;
            }
            else
            {
                FlagAttribute = false;
                return new TIntervalQueue();
            }
        }

        /// <summary>
        /// Get upper row, closest to YBegin and retrun it as YBegin/YEnd two elements;
        /// </summary>
        /// <param name="YBegin"></param>
        /// <returns></returns>
        public TRowLocation GetUpperrow(TYCoordinate YBegin, bool AngleParagraphs, bool Image)
        {
            CompareDelegates.CompareYItems CmpYY = new CompareDelegates.CompareYItems(CompareDelegates.CompareY);
            List<TRowLocation> Rows = new List<TRowLocation>();
            // Walks upward from the node at YBegin until RowEvent2 yields a row whose start is not
            // below YBegin, then returns that row.
            T2DNode Begin = this.IDRF.Document.FindBeginNode(YBegin.Coordinates, YBegin.Pages, Dimention.Y);
            TPage Page = this.IDRF.Document.GetPage(YBegin.Pages);
            bool FlagCont = true;
            while (FlagCont && Begin != null)
            {
                FlagCont = false;

                T2DNode End = RowEvent2.Activate(Rows, Begin, 0, Page.Width, Image, AngleParagraphs);

                // No row was formed from this node, so move one node up and try again.
                if (Rows.Count == 0)
                {
                    FlagCont = true;
                    Begin = this.IDRF.Document.GetPrevNode(Begin, Dimention.Y);
                    continue;
                }

                TYCoordinate YYBegin = new TYCoordinate(Begin.Value(Dimention.Y), Begin.Element.Location.StartPage);

                // The row found starts below YBegin, so rows are discarded and Begin moves up
                // until it is at or above YBegin.
                while (CmpYY.Invoke(YBegin, YYBegin) < 0)
                {
                    FlagCont = true;
                    Rows = new List<TRowLocation>();
                    Begin = this.IDRF.Document.GetPrevNode(Begin, Dimention.Y);
                    YYBegin = new TYCoordinate(Begin.Value(Dimention.Y), Begin.Element.Location.StartPage);
                }
                // Continue from the node RowEvent2 returned when it differs; if it equals Begin
                // the loop ends.
                if (FlagCont == false && (Begin != End))
                    Begin = End;
            }

            if (Rows.Count > 0)
                return Rows[0];
            else
                return null;
        }
        

        /// <summary>
        /// Downward version of GetUpperrow: returns the first row RowEvent1 builds from the node at
        /// YEnd, or null when none forms.
        /// </summary>
        public TRowLocation GetLowerrow(TYCoordinate YEnd, bool AngleParagraphs, bool Image)
        {
            List<TRowLocation> Rows = new List<TRowLocation>();
            T2DNode End = this.IDRF.Document.FindBeginNode(YEnd.Coordinates, YEnd.Pages, Dimention.Y);
            
            bool FlagCont = true;
            TPage Page = this.IDRF.Document.GetPage(YEnd.Pages);
           
            while (FlagCont && End != null)
            {
                FlagCont = false;

                T2DNode Begin = RowEvent1.Activate(Rows, End, 0, Page.Width, Image, AngleParagraphs);

                if (Rows.Count == 0)
                {
                    FlagCont = true;
                    // RowEvent1 may return null at the end of the document; the next node is then
                    // requested for null.
                    End = this.IDRF.Document.GetNextNode(Begin, Dimention.Y);
                    continue;
                }
                // If RowEvent1 returned the same node, FlagCont stays false and the loop stops.
                if (Begin != End)
                    End = Begin;
            }
            if (Rows.Count > 0)
                return Rows[0];
            else
                return null;
        }
    }
}
