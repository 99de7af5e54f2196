/*
 * Records the drawing operations of one page as a list of small operation objects, replays them
 * onto a System.Drawing Graphics, and reads and writes them in a tagged binary format. Operations
 * enter through AddOperatorToList. In wrapper mode, which the constructor switches on,
 * AddToWrapperOperationsList also groups shapes into Wrapper objects, each closed by a fill,
 * stroke or path-ending operation. It runs each non-path operation once at recording time to
 * gather bounds and settings, and snapshots the pen and colours onto the current wrapper.
 * ExecuteAll later either replays the flat list against this object's own caret, path, pen and
 * state, or runs each Wrapper with the result of IsInBounds. Loading registers the page under a
 * name so that each operation's FromArray can find its parent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Drawing.Drawing2D;

using BRIMEVEL.COMMON.BinaryFormat;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// This class represents a highlevel list of graphical operations. This class offers a highlevel queue-like interace,
    /// but is also able to prepare a list of methods to be executed upon the structure of GDI.NET's <code>Graphics</code> class.
    /// <para>Its usage is very simple, and there is no need to consider the construction and initiation of the list. Once an instance
    /// of the class has been obtained, use methods <code>AddXXX</code> to add graphical operations to the list. Once all operations
    /// have been added, use <code>ExecuteAll</code> to execute the list, and use the method of the class to obtain the methods that
    /// will render the operations.</para>
    /// </summary>
    [Serializable]
    public class TGraphics : ITGraphics, ISaveable, IDisposable
    {
        #region Inner classes that represent graphics operations

        #region Internal used classes

        #region Diverse Attributed Objects
        /// <summary>
        /// Sets the line width on a graphics state. When the parent is drawing directly, that is
        /// the parent's GState; in wrapper mode it is the Wrapper's GState. Its group is
        /// NotRelevant, so AddToWrapperOperationsList runs it once at recording time and does not
        /// store it in the wrapper's list.
        /// </summary>
        [Serializable]
        public class ChangeLineWidth : IGraphicalOperation
        {
            /// <summary>
            /// Width given to the constructor and written by ToArray as a single float element.
            /// </summary>
            float m_lw;
            /// <summary>
            /// Owning TGraphics, whose IsWrapper flag picks the target and whose page number goes
            /// into the binary header; replaced by SetTGraphicsParentRefrence.
            /// </summary>
            TGraphics m_parent;
            /// <summary>
            /// Wrapper this operation was linked to by AddToWrapperOperationsList; until then it is
            /// null and the wrapper branch of Execute returns false.
            /// </summary>
            Wrapper m_WrappingParent;
            /// <summary>
            /// Set to true by AddToWrapperOperationsList after the recording-time run; this class
            /// only stores it.
            /// </summary>
            bool m_AlreadyExecutedOnce;
            /// <summary>
            /// Sequence number from the owner's counter, starting at 1; InsertOperationInToWrapper
            /// matches operations by it.
            /// </summary>
            int m_Index;

            /// <summary>
            /// The width is stored as given, with no range check, so zero or negative values reach
            /// the graphics state unchanged.
            /// </summary>
            public ChangeLineWidth(TGraphics Parent, float LineWidth)
            {
                m_parent = Parent;
                m_lw = LineWidth;
            }

            #region IGraphicalOperation Members

            /// <summary>
            /// Shape operations read this flag to tell the bounds-gathering first run from later
            /// replays; a width change behaves the same either way.
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            /// <summary>
            /// NotRelevant means AddToWrapperOperationsList does not store this operation in a
            /// wrapper list and it cannot close a wrapper, since only Path group operations start a
            /// new one.
            /// </summary>
            public EnumOperationGroupType GroupType
            {
                get
                {
                    return EnumOperationGroupType.NotRelevant;
                }
            }

            /// <summary>
            /// The index comes from the owner's running counter, not from the operation's position
            /// in any list.
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }

            #endregion

            /// <summary>
            /// Gets the line width of this operation.
            /// </summary>
            public float LineWidth
            {
                // ChangeWrapper reads this to copy the width straight onto a Wrapper's LineWidth.
                get { return m_lw; }
            }

            #region IGraphicalBlock Members

            /// <summary>
            /// The parent's IsWrapper flag chooses the target: the parent's own GState when drawing
            /// directly, the wrapping parent's GState when recording or replaying wrappers.
            /// </summary>
            public bool Execute()
            {
                if (!m_parent.IsWrapper)
                {
                    if (m_parent == null) return false;
                    m_parent.GState.LineWidth = m_lw;
                    return true;
                }
                else
                {
                    if (m_parent == null || m_WrappingParent == null) return false;
                    // In wrapper mode the parent's state is left alone; only the wrapper's state
                    // carries the new width.
                    m_WrappingParent.GState.LineWidth = m_lw;
                    return true;
                }
            }
            /// <summary>
            /// Offsets have no meaning for a width change, so this overload behaves exactly like
            /// Execute().
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                return Execute();
            }
            /// <summary>
            /// AddOperatorToList calls this with the TGraphics the operation is added to, and
            /// Utility.CleanAndDispose calls it with null to detach the operation.
            /// </summary>
            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            /// <summary>
            /// Set by AddToWrapperOperationsList to the last wrapper in the list, and cleared by
            /// Utility.CleanAndDispose.
            /// </summary>
            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            /// <summary>
            /// RemoveOperationFromOperationListByIndex and ChangeWrapper use this link to find the
            /// wrapper that holds or owns the operation.
            /// </summary>
            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }

            #endregion
            #region ISaveable Members

            /// <summary>
            /// Builds a 20-byte header followed by one data element holding the four bytes of the
            /// float.
            /// </summary>
            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                // BitConverter uses the machine's byte order, and FromArray reads it back with
                // BitConverter.ToSingle in the same order.
                byte[] _lw = BitConverter.GetBytes(m_lw);

                // Body length for one element, computed by the writer from the data arrays.
                int len = ew.GetExpectedBufferLength(new byte[][] { _lw });

                // Buffer is sized from that body length; the second length argument stays 0 for
                // this operation.
                byte[] rslt = ew.AllocateMemory(len, 0);

                ew.SetRunningOffset(0);

                // The header carries the operation tag and the body length, which FromArray reads
                // at offsets 0 and 4, and the page number twice, which FromArray reads at offsets
                // 12 and 16 and requires to be equal.
                ew.WriteHeader(rslt, typeChangeLineWidth, len, 0, m_parent.GfxPage, m_parent.GfxPage);

                // Data elements begin right after the 20-byte header, where FromArray starts its
                // scan.
                ew.SetRunningOffset(20);

                // As FromArray reads an element, its tag is at +0, its data length at +4 and its
                // data from +8, so one float takes 12 bytes.
                ew.WriteDataElement(_lw, rslt, typeChangeLineWidth_Float1);

                return rslt;
            }

            /// <summary>
            /// Parses a buffer that begins with this operation's header and treats the whole buffer
            /// as available.
            /// </summary>
            internal static ChangeLineWidth FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// Returns null unless the buffer carries this operation's tag and equal page fields,
            /// and the processor already holds an initialized entry for that page.
            /// TGraphics.FromArray registers that entry before it parses its children.
            /// </summary>
            internal static ChangeLineWidth FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {



                // Count is only compared with the 20-byte header size; the end of the scan comes
                // from the body length stored in the header.
                if (Buffer == null || Count < 20) return null;

                // A different tag means the bytes belong to another operation type, so this parser
                // declines them.
                if (BitConverter.ToInt32(Buffer, Start) != typeChangeLineWidth) return null;

                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Both page fields must name the same page, since a single page name is used for
                // the parent lookup.
                if (rpage != wpage) return null;

                // Key under which the owning page was registered; page 3, for example, gives
                // TGraphics_PAGE3.
                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Without a registered page there is no parent to attach, so the element is
                // rejected rather than read.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                // Absolute end of the body: Start plus the 20-byte header plus the stored body
                // length. With Start 0 and a stored length of 12, the scan covers offsets 20 to
                // 32.
                int mainLen = Start + 20 + BitConverter.ToInt32(Buffer, Start + 4);

                // Stays null until a non-empty width element is read, so a buffer without one
                // yields null.
                float? _lw = null;

                TGraphics parent;

                int loopRunningOffset = Start + 20;

                int len;
                int typeOfNext;
                bool breakLoop = false;
                // Walks the tagged elements in order; an element with an unknown tag is skipped by
                // its own length, so extra fields do not stop the scan.
                while (loopRunningOffset < mainLen)
                {

                    // Reset for each element so that the 0-tag case advances by nothing before the
                    // loop breaks.
                    len = 0;
                    // Stops before reading any element whose prefix or data would run past the
                    // body end or the buffer.
                    if (!IsElementInRange(Buffer, loopRunningOffset, mainLen)) break;
                    typeOfNext = BitConverter.ToInt32(Buffer, loopRunningOffset);

                    switch (typeOfNext)
                    {
                        // A zero tag is taken as the end of the data.
                        case 0:
                            breakLoop = true;
                            break;
                        case typeChangeLineWidth_Float1:
                            // A zero-length element is skipped without reading a value; if several
                            // width elements appear, the last one wins.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _lw = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        default:
                            // Unknown elements still supply their length so the offset can move
                            // past them.
                            len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4);
                            break;

                    }

                    if (breakLoop) break;

                    // Moves past the 8-byte tag and length prefix plus the data; for the float
                    // element that is 12 bytes.
                    loopRunningOffset += (len + 8);
                }


                // The processor's shared lock is held only for the lookup of the registered page.
                lock (BinRes.Mode.CommonLockObject)
                {
                    // The "as" cast leaves the parent null if the entry under that name is not a
                    // TGraphics.
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }

                // Convert.ToSingle unwraps the boxed nullable; the width element is the only value
                // that decides success.
                if (_lw.HasValue)
                    return new ChangeLineWidth(parent, Convert.ToSingle(_lw));
                return null;
            }

            #endregion

        }
        /// <summary>
        /// Sets the miter limit on a graphics state, choosing the parent's GState or the Wrapper's
        /// GState the same way ChangeLineWidth chooses for the width; NotRelevant group, so it runs
        /// at recording time and is not stored in a wrapper list.
        /// </summary>
        [Serializable]
        public class ChangeMiterLimit : IGraphicalOperation
        {
            /// <summary>
            /// Limit given to the constructor; the MitterLimmer property exposes it to
            /// ChangeWrapper.
            /// </summary>
            float m_ml;
            TGraphics m_parent;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            int m_Index;

            /// <summary>
            /// No range check is made on the limit; it goes to the graphics state as given.
            /// </summary>
            public ChangeMiterLimit(TGraphics Parent, float MiterLimit)
            {
                m_parent = Parent;
                m_ml = MiterLimit;
            }

            #region IGraphicalBlock Members

            /// <summary>
            /// Writes the limit to the parent's GState in direct mode, or to the wrapping parent's
            /// GState in wrapper mode, where it returns false until a Wrapper has been assigned.
            /// </summary>
            public bool Execute()
            {
                if (!m_parent.IsWrapper)
                {
                    if (m_parent == null) return false;
                    m_parent.GState.MiterLimit = m_ml;
                    return true;
                }
                else
                {
                    if (m_parent == null || m_WrappingParent == null) return false;
                    // Only the wrapper's state changes in wrapper mode; the TGraphics state keeps
                    // its old limit.
                    m_WrappingParent.GState.MiterLimit = m_ml;
                    return true;
                }
            }

            /// <summary>
            /// The miter limit does not depend on position, so the offsets are ignored.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                return Execute();
            }

            /// <summary>
            /// Called by AddOperatorToList with the receiving TGraphics and by
            /// Utility.CleanAndDispose with null.
            /// </summary>
            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            /// <summary>
            /// Linked to the last wrapper by AddToWrapperOperationsList.
            /// </summary>
            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            /// <summary>
            /// Read by ChangeWrapper, which applies the limit to this wrapper directly when the
            /// operation is added again.
            /// </summary>
            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }


            #endregion

            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // NotRelevant keeps the operation out of wrapper lists and does not end the
                    // current wrapper.
                    return EnumOperationGroupType.NotRelevant;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    // Assigned by AddToWrapperOperationsList from the owner's counter.
                    m_Index = value;
                }
            }

            /// <summary>
            /// Gets the miter limit of this operation.
            /// </summary>
            public float MitterLimmer
            {
                // ChangeWrapper copies this value onto Wrapper.MiterLimit.
                get { return m_ml; }
            }
            #endregion

            #region ISaveable Members

            /// <summary>
            /// One float element after the 20-byte header, tagged with the miter-limit field tag.
            /// </summary>
            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                byte[] _ml = BitConverter.GetBytes(m_ml);

                // Body length for the single float element.
                int len = ew.GetExpectedBufferLength(new byte[][] { _ml });

                byte[] rslt = ew.AllocateMemory(len, 0);

                ew.SetRunningOffset(0);

                // The page number fills both page slots so FromArray's equality check passes on
                // reading.
                ew.WriteHeader(rslt, typeChangeMiterLimit, len, 0, m_parent.GfxPage, m_parent.GfxPage);

                // The element is written from offset 20, the first byte after the header.
                ew.SetRunningOffset(20);

                // Tag, length 4 and the four float bytes, in the layout FromArray expects.
                ew.WriteDataElement(_ml, rslt, typeChangeMiterLimit_Float1);

                return rslt;
            }

            /// <summary>
            /// Convenience overload treating the whole buffer as the element.
            /// </summary>
            internal static ChangeMiterLimit FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// Mirror of ToArray: checks tag and page, scans the elements up to the stored end, and
            /// returns null when no non-empty limit element was found.
            /// </summary>
            internal static ChangeMiterLimit FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {



                // A buffer shorter than the 20-byte header cannot hold the tag, length and page
                // fields read below.
                if (Buffer == null || Count < 20) return null;

                // The first int must be this operation's tag.
                if (BitConverter.ToInt32(Buffer, Start) != typeChangeMiterLimit) return null;

                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Mismatched page slots are rejected before any lookup.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Only readable while TGraphics.FromArray has the page registered.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                // Example: Start 40 with a stored body length of 12 gives an end of 72.
                int mainLen = Start + 20 + BitConverter.ToInt32(Buffer, Start + 4);

                // Nullable so that a missing limit can be told apart from a limit of 0.
                float? _ml = null;

                TGraphics parent;

                int loopRunningOffset = Start + 20;

                int len;
                int typeOfNext;
                bool breakLoop = false;
                // Same element walk as the other parsers: tag, length, data, then advance.
                while (loopRunningOffset < mainLen)
                {

                    len = 0;
                    // Bounds check on the element prefix and data before any read.
                    if (!IsElementInRange(Buffer, loopRunningOffset, mainLen)) break;
                    typeOfNext = BitConverter.ToInt32(Buffer, loopRunningOffset);

                    switch (typeOfNext)
                    {
                        // Tag 0 ends the scan.
                        case 0:
                            breakLoop = true;
                            break;
                        case typeChangeMiterLimit_Float1:
                            // A non-empty limit element supplies the value; a zero-length one
                            // leaves the limit unset.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _ml = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        default:
                            // Unrecognised tags are skipped by their stated length.
                            len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4);
                            break;
                    }

                    if (breakLoop) break;

                    // Advance by the 8-byte prefix plus the data length.
                    loopRunningOffset += (len + 8);
                }


                // The page lookup runs under the processor's common lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }

                // Without a limit element the result is null, and the caller then skips this
                // operation.
                if (_ml.HasValue)
                    return new ChangeMiterLimit(parent, Convert.ToSingle(_ml));
                return null;
            }

            #endregion
        }

        /// <summary>
        /// Sets the dash offset and pattern on the running pen and on the graphics state of the
        /// TGraphics. Its group is GeomtricalGraphicalElemts, so in wrapper mode it is stored in
        /// the current wrapper, runs at recording time and runs again on each replay of that
        /// wrapper.
        /// </summary>
        [Serializable]
        public class ChangePenDashPath : IGraphicalOperation
        {
            /// <summary>
            /// Distance into the dash pattern at which the line starts.
            /// </summary>
            float m_offset;
            /// <summary>
            /// Dash and gap lengths, held by reference and handed to the pen and state without
            /// copying.
            /// </summary>
            float[] m_pattern;
            TGraphics m_parent;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            int m_Index;

            /// <summary>
            /// The pattern array is not copied, so later changes to the caller's array show up in
            /// this operation.
            /// </summary>
            public ChangePenDashPath(TGraphics Parent, float Offset, float[] Pattern)
            {
                m_offset = Offset;
                m_pattern = Pattern;
                m_parent = Parent;
            }

            #region IGraphicalBlock Members

            /// <summary>
            /// Both branches write to the TGraphics's RunningPen and GState; the wrapper branch
            /// only adds the check that a Wrapper has been assigned. A null pattern returns false
            /// before anything changes.
            /// </summary>
            public bool Execute()
            {
                if (!m_parent.IsWrapper)
                {
                    if (m_pattern == null || m_parent == null) return false;

                    // The offset goes to the pen used for stroking and to the state that
                    // PushGraphicsStack saves and PopGraphicsStack restores.
                    m_parent.RunningPen.DashOffset = m_offset;
                    m_parent.GState.DashOffset = m_offset;

                    if (m_pattern != null)
                    {
                        // Pen and state receive the same array instance.
                        m_parent.RunningPen.DashPattern = m_pattern;
                        m_parent.GState.DashPattern = m_pattern;
                    }
                    else
                        m_parent.RunningPen.DashStyle = DashStyle.Solid;
                    return true;
                }
                else
                {
                    // Wrapper mode needs both parents and a pattern; otherwise nothing is changed.
                    if (m_pattern == null || m_parent == null || m_WrappingParent == null) return false;

                    // Even in wrapper mode the TGraphics pen and state are the ones updated;
                    // ChangeWrapper is the path that writes dashes onto a Wrapper's own pen.
                    m_parent.RunningPen.DashOffset = m_offset;
                    m_parent.GState.DashOffset = m_offset;

                    if (m_pattern != null)
                    {
                        m_parent.RunningPen.DashPattern = m_pattern;
                        m_parent.GState.DashPattern = m_pattern;
                    }
                    else
                        m_parent.RunningPen.DashStyle = DashStyle.Solid;
                    return true;
                }
            }

            /// <summary>
            /// Offsets do not affect dash settings and are ignored.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                return Execute();
            }

            /// <summary>
            /// Set by AddOperatorToList to the receiving TGraphics.
            /// </summary>
            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            /// <summary>
            /// Set by AddToWrapperOperationsList; the wrapper branch of Execute refuses to run
            /// without it.
            /// </summary>
            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }

            #endregion

            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // Counted as a shape operation, so it is stored with the wrapper's operations
                    // and replayed in order with the segments that follow it.
                    return EnumOperationGroupType.GeomtricalGraphicalElemts;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }
            #endregion

            /// <summary>
            /// <para>Gets the pattern for the dash-line mode.</para>
            /// </summary>
            public float[] Pattern { get { return m_pattern; } }

            /// <summary>
            /// <para>Gets the offset for the dash-line mode.</para>
            /// </summary>
            public float Offset { get { return m_offset; } }

            #region ISaveable Members

            /// <summary>
            /// Writes the offset as one float element and each pattern entry as its own float
            /// element, in order. An offset of 0 and a pattern of {3, 2} give three 12-byte
            /// elements after the header.
            /// </summary>
            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                // Offset is written first; FromArray does not depend on order because each element
                // carries its own tag.
                byte[] _dashOffset = BitConverter.GetBytes(m_offset);

                // One four-byte array per pattern entry, kept for writing after the buffer is
                // allocated.
                List<byte[]> _dashPattern = new List<byte[]>();

                // Length for the offset element alone; the loop below adds the pattern elements.
                int len = ew.GetExpectedBufferLength(new byte[][] { _dashOffset });

                byte[] ret;

                // Requires a non-null pattern; an empty pattern writes only the offset element.
                foreach (float f in m_pattern)
                {
                    byte[] data = BitConverter.GetBytes(f);
                    _dashPattern.Add(data);
                    // Each entry costs its 4 data bytes plus the 8-byte tag and length prefix.
                    len += (data.Length + 8);
                }

                // Buffer sized for the header plus all elements counted above.
                ret = ew.AllocateMemory(len, 0);

                ew.SetRunningOffset(0);

                // Header with the body length that includes every pattern element.
                ew.WriteHeader(ret, typeChangePenDashPath, len, 0, m_parent.GfxPage, m_parent.GfxPage);

                ew.SetRunningOffset(20);

                // Offset element first, at offset 20.
                ew.WriteDataElement(_dashOffset, ret, typeChangePenDashPath_Float1);

                // Pattern elements share one tag; their order in the buffer is the order of the
                // pattern.
                foreach (byte[] data in _dashPattern)
                    ew.WriteDataElement(data, ret, typeChangePenDashPath_Floats);

                return ret;
            }

            /// <summary>
            /// Whole-buffer overload.
            /// </summary>
            internal static ChangePenDashPath FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// Collects the offset and every non-empty pattern element in buffer order; returns
            /// null without an offset element, while a missing pattern gives an empty array.
            /// </summary>
            internal static ChangePenDashPath FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {



                // Less than a full header cannot be parsed.
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typeChangePenDashPath) return null;

                // Page slots read at offsets 12 and 16 must agree.
                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                if (rpage != wpage) return null;

                // Name under which TGraphics.FromArray registered the page being loaded.
                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                // End of this operation's body, measured from Start.
                int mainLen = Start + 20 + BitConverter.ToInt32(Buffer, Start + 4);

                // Required value; its absence makes the parse fail.
                float? _dashOffset = null;

                // Pattern entries are appended as they are met, so the order on disk is kept.
                List<float> _dashPattern = new List<float>();

                TGraphics parent;

                int loopRunningOffset = Start + 20;

                int len;
                int typeOfNext;
                bool breakLoop = false;
                // Element loop shared in form with the other parsers.
                while (loopRunningOffset < mainLen)
                {

                    len = 0;
                    // An element that would run past the body or the buffer ends the scan.
                    if (!IsElementInRange(Buffer, loopRunningOffset, mainLen)) break;
                    typeOfNext = BitConverter.ToInt32(Buffer, loopRunningOffset);

                    switch (typeOfNext)
                    {
                        // A zero tag stops reading.
                        case 0:
                            breakLoop = true;
                            break;
                        case typeChangePenDashPath_Float1:
                            // The offset element supplies one float; a repeated offset element
                            // overwrites the earlier value.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _dashOffset = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        case typeChangePenDashPath_Floats:
                            // Each pattern element adds one dash or gap length.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _dashPattern.Add(BitConverter.ToSingle(Buffer, loopRunningOffset + 8));
                            break;
                        default:
                            // Unknown elements are stepped over.
                            len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4);
                            break;

                    }

                    if (breakLoop) break;

                    // Advance by prefix and data length.
                    loopRunningOffset += (len + 8);
                }


                // Parent lookup under the shared lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }

                // The pattern list becomes a fresh array owned by the new operation.
                if (_dashOffset.HasValue)
                    return new ChangePenDashPath(parent,
                        Convert.ToSingle(_dashOffset), _dashPattern.ToArray());
                return null;
            }

            #endregion
        }

        /// <summary>
        /// Sets the stroking colour of the TGraphics, which StrokePath uses; its group is
        /// NotRelevant, so in wrapper mode the colour reaches a wrapper through the snapshot
        /// AddToWrapperOperationsList takes after running it.
        /// </summary>
        [Serializable]
        public class ChangeStrokingColor : IGraphicalOperation
        {
            /// <summary>
            /// Colour given to the constructor, stored as a Color value.
            /// </summary>
            Color m_strkc;
            TGraphics m_parent;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            int m_Index;

            /// <summary>
            /// Gets the stroking color of this operation.
            /// </summary>
            public Color Strkc
            {
                // ChangeWrapper reads this to set a wrapper's stroking colour directly.
                get { return m_strkc; }
            }
            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // NotRelevant: not stored in wrapper lists and does not start a new wrapper.
                    return EnumOperationGroupType.NotRelevant;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }


            #endregion

            /// <summary>
            /// Initializes an new instance of this class.
            /// </summary>
            /// <param name="Parent">The parent of this operation, the TGraphics object that contains this operation.</param>
            /// <param name="StrokingColor">The color of the stroking performed on the current graphics path.</param>
            public ChangeStrokingColor(TGraphics Parent, Color StrokingColor)
            {
                // Any colour, including one with partial alpha, is accepted; StrokePath may
                // replace the alpha with its own.
                m_strkc = StrokingColor;
                m_parent = Parent;
            }

            #region IGraphicalBlock Members

            /// <summary>
            /// Targets the TGraphics in both modes; it fails only when there is no parent.
            /// </summary>
            public bool Execute()
            {
                if (m_parent == null) return false;

                // In wrapper mode AddToWrapperOperationsList copies this value onto the current
                // wrapper right after the call.
                m_parent.StrokingColor = m_strkc;
                return true;
            }

            /// <summary>
            /// Position does not affect colour, so offsets are ignored.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                return Execute();
            }

            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }

            #endregion

            #region ISaveable Members

            /// <summary>
            /// One ARGB integer element after the header.
            /// </summary>
            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                // ToArgb packs alpha, red, green and blue into one int, so the alpha travels with
                // the colour; FromArray rebuilds it with Color.FromArgb, which keeps the
                // components but not any colour name.
                byte[] _strokingColor = BitConverter.GetBytes(m_strkc.ToArgb());

                int len = ew.GetExpectedBufferLength(new byte[][] { _strokingColor });

                byte[] rslt = ew.AllocateMemory(len, 0);

                ew.SetRunningOffset(0);

                // Page number in both page slots, as every operation header has.
                ew.WriteHeader(rslt, typeChangeStrokingColor, len, 0, m_parent.GfxPage, m_parent.GfxPage);

                ew.SetRunningOffset(20);

                // Tag, length 4 and the four bytes of the packed colour.
                ew.WriteDataElement(_strokingColor, rslt, typeChangeStrokingColor_Argb);

                return rslt;
            }

            /// <summary>
            /// Whole-buffer overload.
            /// </summary>
            internal static ChangeStrokingColor FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// Returns a ChangeStrokingColor when the header is valid for a registered page and a
            /// non-empty colour element is present, null otherwise.
            /// </summary>
            internal static ChangeStrokingColor FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {



                // Header size check; the stored body length sets the scan limit.
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typeChangeStrokingColor) return null;

                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // The two page slots must match.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Rejects the element when no page is being loaded under that name.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                // Absolute end of the colour operation's body.
                int mainLen = Start + 20 + BitConverter.ToInt32(Buffer, Start + 4);

                // Nullable so that the absence of a colour element can be detected.
                Color? _strokingColor = null;

                TGraphics parent;

                int loopRunningOffset = Start + 20;

                int len;
                int typeOfNext;
                bool breakLoop = false;
                // Element scan up to the body end.
                while (loopRunningOffset < mainLen)
                {

                    len = 0;
                    // Range check guards every BitConverter read in the loop.
                    if (!IsElementInRange(Buffer, loopRunningOffset, mainLen)) break;
                    typeOfNext = BitConverter.ToInt32(Buffer, loopRunningOffset);

                    switch (typeOfNext)
                    {
                        // A zero tag is the end marker.
                        case 0:
                            breakLoop = true;
                            break;
                        case typeChangeStrokingColor_Argb:
                            // A non-empty element yields the colour from its packed ARGB value.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _strokingColor = Color.FromArgb(BitConverter.ToInt32(Buffer, loopRunningOffset + 8));
                            break;
                        default:
                            // Other tags are skipped by length.
                            len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4);
                            break;

                    }

                    if (breakLoop) break;

                    // Next element starts after the 8-byte prefix and the data.
                    loopRunningOffset += (len + 8);
                }


                // Parent lookup runs under the processor's lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }

                // Only a read colour produces an operation.
                if (_strokingColor.HasValue)
                    return new ChangeStrokingColor(parent, (Color)_strokingColor);
                return null;
            }

            #endregion

        }

        /// <summary>
        /// Sets the colour that FillPathNonZero and FillPathEvenOdd use when the running pen has no
        /// brush; like the stroking colour it is written to the TGraphics in both modes.
        /// </summary>
        [Serializable]
        public class ChangeNonStrokingColor : IGraphicalOperation
        {
            /// <summary>
            /// Colour given to the constructor.
            /// </summary>
            Color m_nstrkc;
            TGraphics m_parent;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            int m_Index;

            /// <summary>
            /// Gets the non-stroking color of this operation.
            /// </summary>
            public Color Nstrkc
            {
                // ChangeWrapper reads this to set a wrapper's non-stroking colour directly.
                get { return m_nstrkc; }
            }
            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // NotRelevant: executed at recording time, not stored in wrapper lists.
                    return EnumOperationGroupType.NotRelevant;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }


            #endregion

            /// <summary>
            /// Initializes an new instance of this class.
            /// </summary>
            /// <param name="Parent">The parent of this operation, the TGraphics object that contains this operation.</param>
            /// <param name="StrokingColor">The color of the non-stroking performed on the current graphics path.</param>
            public ChangeNonStrokingColor(TGraphics Parent, Color StrokingColor)
            {
                // The parameter named StrokingColor holds the fill colour for this operation.
                m_nstrkc = StrokingColor;
                m_parent = Parent;
            }

            #region IGraphicalBlock Members

            /// <summary>
            /// Writes the colour onto the TGraphics in both modes and reports success; in wrapper
            /// mode the wrapper receives it through the snapshot taken right after this call.
            /// </summary>
            public bool Execute()
            {
                m_parent.NonStrokingColor = m_nstrkc;
                return true;
            }

            /// <summary>
            /// Offsets do not matter to a colour change.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                return Execute();
            }

            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }


            #endregion

            #region ISaveable Members

            /// <summary>
            /// Same layout as the stroking colour: one packed ARGB integer element.
            /// </summary>
            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                // Alpha is kept in the packed value, so a transparent fill colour survives a round
                // trip.
                byte[] _nonStrokingColor = BitConverter.GetBytes(m_nstrkc.ToArgb());

                int len = ew.GetExpectedBufferLength(new byte[][] { _nonStrokingColor });

                byte[] rslt = ew.AllocateMemory(len, 0);

                ew.SetRunningOffset(0);

                // Header with this operation's tag and the page number twice.
                ew.WriteHeader(rslt, typeChangeNonStrokingColor, len, 0, m_parent.GfxPage, m_parent.GfxPage);

                ew.SetRunningOffset(20);

                // The colour element, written from offset 20.
                ew.WriteDataElement(_nonStrokingColor, rslt, typeChangeNonStrokingColor_Argb);

                return rslt;
            }

            internal static ChangeNonStrokingColor FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// Returns null unless a valid header for a registered page is followed by a non-empty
            /// colour element.
            /// </summary>
            internal static ChangeNonStrokingColor FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typeChangeNonStrokingColor) return null;

                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Page slots must agree.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // The page has to be registered by the TGraphics loader.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                // End of the body, counted from Start.
                int mainLen = Start + 20 + BitConverter.ToInt32(Buffer, Start + 4);

                // Nullable, so the check at the end can tell whether a colour was read.
                Color? _nonStrokingColor = null;

                TGraphics parent;

                int loopRunningOffset = Start + 20;

                int len;
                int typeOfNext;
                bool breakLoop = false;
                // Tagged element scan.
                while (loopRunningOffset < mainLen)
                {

                    len = 0;
                    // Range check before each read.
                    if (!IsElementInRange(Buffer, loopRunningOffset, mainLen)) break;
                    typeOfNext = BitConverter.ToInt32(Buffer, loopRunningOffset);

                    switch (typeOfNext)
                    {
                        // Zero tag ends the walk.
                        case 0:
                            breakLoop = true;
                            break;
                        case typeChangeNonStrokingColor_Argb:
                            // Colour rebuilt from the packed int.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _nonStrokingColor = Color.FromArgb(BitConverter.ToInt32(Buffer, loopRunningOffset + 8));
                            break;
                        default:
                            // Unknown elements are skipped.
                            len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4);
                            break;

                    }

                    if (breakLoop) break;

                    // Step over prefix and data.
                    loopRunningOffset += (len + 8);
                }


                // Page lookup under the shared lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }

                // No colour element means no operation.
                if (_nonStrokingColor.HasValue)
                    return new ChangeNonStrokingColor(parent, (Color)_nonStrokingColor);
                return null;

            }

            #endregion

        }

        /// <summary>
        /// Installs a pen as the running pen and takes its colour as the stroking colour; the pen
        /// is cloned on construction so later changes by the caller do not reach the recorded
        /// operation.
        /// </summary>
        [Serializable]
        public class PushPen : IGraphicalOperation, IDisposable
        {
            /// <summary>
            /// Owner whose running pen and stroking colour this operation replaces.
            /// </summary>
            TGraphics m_parent;
            /// <summary>
            /// Left out of .NET serialization; the binary format carries the pen through
            /// TInternalPen.ToArray and FromArray instead.
            /// </summary>
            [NonSerialized]
            TInternalPen m_np;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            int m_Index;
            /// <summary>
            /// Guards Dispose against running twice.
            /// </summary>
            bool m_IsDisposing = false;

            /// <summary>
            /// A null pen is allowed; Execute substitutes a black pen the first time it runs.
            /// </summary>
            public PushPen(TGraphics Parent, TInternalPen NewPen)
            {
                m_parent = Parent;
                if (NewPen != null) m_np = (TInternalPen)NewPen.Clone();
            }

            #region IGraphicalBlock Members

            /// <summary>
            /// The running pen becomes this operation's own pen object, not a copy; in wrapper mode
            /// AddToWrapperOperationsList clones the running pen again for the wrapper snapshot.
            /// </summary>
            public bool Execute()
            {
                // Without a parent there is no pen to replace.
                if (m_parent == null) return false;

                // The default pen is stored on the operation, so later runs and ToArray use it
                // too.
                if (m_np == null) m_np = new TInternalPen(Color.Black);

                m_parent.RunningPen = m_np;
                // The stroking colour follows the pen colour, so a following StrokePath draws in
                // it.
                m_parent.StrokingColor = m_np.Color;

                return true;
            }

            /// <summary>
            /// Offsets do not affect the pen.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                return Execute();
            }

            /// <summary>
            /// Set by AddOperatorToList to the receiving TGraphics.
            /// </summary>
            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }


            #endregion

            #region ISaveable Members

            /// <summary>
            /// Nests the pen's own serialized bytes as one element; with no pen a zero-length
            /// element is written, which FromArray turns back into a null pen.
            /// </summary>
            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                // An empty array stands for no pen.
                byte[] _pen = m_np == null ? new byte[0] : m_np.ToArray();

                // Body length for the single nested element, whatever its size.
                int len = ew.GetExpectedBufferLength(new byte[][] { _pen });

                byte[] ret = ew.AllocateMemory(len, 0);

                ew.SetRunningOffset(0);

                // Header with the push-pen tag and the page number twice.
                ew.WriteHeader(ret, typePushPen, len, 0, m_parent.GfxPage, m_parent.GfxPage);

                ew.SetRunningOffset(20);

                // The pen bytes are written as the data of one element tagged as the pen field.
                ew.WriteDataElement(_pen, ret, typePushPen_Pen);

                return ret;
            }

            #endregion

            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // NotRelevant: runs at recording time and reaches the wrapper through the pen
                    // snapshot.
                    return EnumOperationGroupType.NotRelevant;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }
            #endregion
            /// <summary>
            /// Gets or sets the internal pen reference used by this operation.
            /// </summary>
            public TInternalPen Pen
            {
                // Pen and NewPen read and write the same field; setting either replaces the pen
                // without disposing the old one.
                get { return m_np; }
                set { m_np = value; }
            }
            /// <summary>
            /// Gets or sets the internal number pen reference used by this operation.
            /// </summary>
            public TInternalPen NewPen
            {
                // Second name for the same pen field.
                get { return m_np; }
                set { m_np = value; }
            }


            /// <summary>
            /// Whole-buffer overload.
            /// </summary>
            internal static PushPen FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// Unlike the value operations, this returns a PushPen whenever the header checks pass,
            /// with a null pen when no pen element was read.
            /// </summary>
            internal static PushPen FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {
                // Header size check.
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typePushPen) return null;

                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Page slots must match.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Page must be registered by the TGraphics loader.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                // End of the body, from which the nested pen's room is bounded.
                int mainLen = Start + 20 + BitConverter.ToInt32(Buffer, Start + 4);

                // Stays null if no non-empty pen element is found or if TInternalPen.FromArray
                // returns null.
                TInternalPen curPen = null;

                TGraphics parent;

                int loopRunningOffset = Start + 20;

                int len;
                int typeOfNext;
                bool breakLoop = false;
                // Element scan up to the body end.
                while (loopRunningOffset < mainLen)
                {

                    len = 0;
                    // Bounds check on the element before reading it.
                    if (!IsElementInRange(Buffer, loopRunningOffset, mainLen)) break;
                    typeOfNext = BitConverter.ToInt32(Buffer, loopRunningOffset);

                    switch (typeOfNext)
                    {
                        // Zero tag ends the scan.
                        case 0:
                            breakLoop = true;
                            break;
                        case typePushPen_Pen:
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                curPen = TInternalPen.FromArray(Buffer, BinRes, loopRunningOffset + 8, len);
                            break;
                        default:
                            // Unknown elements are skipped.
                            len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4);
                            break;

                    }

                    if (breakLoop) break;

                    // Advance past prefix and data.
                    loopRunningOffset += (len + 8);
                }


                // Page lookup under the shared lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }


                // The constructor clones the parsed pen, so the operation holds a copy of what was
                // read.
                return new PushPen(parent, curPen);

            }

            #region IDisposable Members

            /// <summary>
            /// Disposes the held pen once; any exception during disposal is swallowed.
            /// </summary>
            public void Dispose()
            {
                // A second call returns at once.
                if (m_IsDisposing) return;

                try
                {
                    // Set before disposing, so a failure still leaves the operation marked as
                    // disposed.
                    m_IsDisposing = true;

                    if (m_np != null) m_np.Dispose();

                }
                catch
                {

                }
            }

            #endregion

        }

        /// <summary>
        /// Attaches a copy of a brush to the running pen; fills then use that brush instead of the
        /// non-stroking colour until DismissBrush or another PushBrush changes it.
        /// </summary>
        [Serializable]
        public class PushBrush : IGraphicalOperation, IDisposable
        {

            TGraphics m_parent;
            /// <summary>
            /// Left out of .NET serialization; the binary format nests the brush bytes instead.
            /// </summary>
            [NonSerialized]
            TInternalBrush m_np;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            /// <summary>
            /// Guards Dispose against running twice.
            /// </summary>
            bool m_IsDisposing = false;
            int m_Index;

            /// <summary>
            /// A null brush is allowed; Execute substitutes a default TInternalBrush.
            /// </summary>
            public PushBrush(TGraphics Parent, TInternalBrush NewBrush)
            {
                m_parent = Parent;

                // Cloned so the caller's brush can change or be disposed without affecting this
                // operation.
                if (NewBrush != null) m_np = (TInternalBrush)NewBrush.Clone();
            }

            #region IGraphicalBlock Members

            /// <summary>
            /// Each run gives the running pen a fresh clone, so the pen owns its own brush and this
            /// operation keeps the original.
            /// </summary>
            public bool Execute()
            {
                // Without a parent there is no pen to change.
                if (m_parent == null) return false;

                // The default brush is kept on the operation, so later runs and ToArray use it as
                // well.
                if (m_np == null) m_np = new TInternalBrush();

                // The brush replaces whatever brush the running pen had; the old one is not
                // disposed here.
                m_parent.RunningPen.Brush = (TInternalBrush)m_np.Clone();

                return true;
            }

            /// <summary>
            /// Offsets do not affect which brush is attached.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                return Execute();
            }

            /// <summary>
            /// Set by AddOperatorToList.
            /// </summary>
            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            /// <summary>
            /// Set by AddToWrapperOperationsList.
            /// </summary>
            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }


            #endregion

            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // NotRelevant: applied at recording time, then carried into the wrapper by the
                    // pen snapshot.
                    return EnumOperationGroupType.NotRelevant;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }
            #endregion
            /// <summary>
            /// Gets or sets the internal brush reference used by this operation.
            /// </summary>
            public TInternalBrush Np
            {
                // Np and NewBrush expose the same field; ChangeWrapper reads Np and fills in a
                // default brush when it is null.
                get { return m_np; }
                set { m_np = value; }
            }
            /// <summary>
            /// Gets or sets the internal number brush reference used by this operation.
            /// </summary>
            public TInternalBrush NewBrush
            {
                // Second name for the same brush field.
                get { return m_np; }
                set { m_np = value; }
            }
            #region ISaveable Members

            /// <summary>
            /// The brush's own serialized form becomes one nested element; an empty element stands
            /// for no brush.
            /// </summary>
            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                // Zero-length data when the operation has no brush.
                byte[] _brush = m_np == null ? new byte[0] : m_np.ToArray();

                // Body length for the nested brush element.
                int len = ew.GetExpectedBufferLength(new byte[][] { _brush });

                byte[] ret = ew.AllocateMemory(len, 0);

                ew.SetRunningOffset(0);

                // Header with the push-brush tag and the page number twice.
                ew.WriteHeader(ret, typePushBrush, len, 0, m_parent.GfxPage, m_parent.GfxPage);

                ew.SetRunningOffset(20);

                // Brush bytes follow the header as a single element.
                ew.WriteDataElement(_brush, ret, typePushBrush_Brush);

                return ret;
            }

            #endregion


            /// <summary>
            /// Whole-buffer overload.
            /// </summary>
            internal static PushBrush FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// Returns a PushBrush once the header checks pass, holding a null brush if no brush
            /// element was read.
            /// </summary>
            internal static PushBrush FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {
                // Header size check.
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typePushBrush) return null;

                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Both page slots must agree.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Page must be registered by the TGraphics loader.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                // End of the body.
                int mainLen = Start + 20 + BitConverter.ToInt32(Buffer, Start + 4);

                // Null until a non-empty brush element parses.
                TInternalBrush curBrush = null;

                TGraphics parent;

                int loopRunningOffset = Start + 20;

                int len;
                int typeOfNext;
                bool breakLoop = false;
                // Element scan.
                while (loopRunningOffset < mainLen)
                {

                    len = 0;
                    // Bounds check before each element is read.
                    if (!IsElementInRange(Buffer, loopRunningOffset, mainLen)) break;
                    typeOfNext = BitConverter.ToInt32(Buffer, loopRunningOffset);

                    switch (typeOfNext)
                    {
                        // Zero tag stops the scan.
                        case 0:
                            breakLoop = true;
                            break;
                        case typePushBrush_Brush:
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                curBrush = TInternalBrush.FromArray(Buffer, BinRes, loopRunningOffset + 8, len);
                            break;
                        default:
                            // Unknown elements are skipped.
                            len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4);
                            break;

                    }

                    if (breakLoop) break;

                    // Advance past the element.
                    loopRunningOffset += (len + 8);
                }


                // Page lookup under the processor's lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }


                // The constructor clones the parsed brush.
                return new PushBrush(parent, curBrush);

            }

            #region IDisposable Members

            /// <summary>
            /// Disposes the held brush once; exceptions are swallowed.
            /// </summary>
            public void Dispose()
            {
                // A second call returns at once.
                if (m_IsDisposing) return;

                try
                {
                    // Marked first, so a failing dispose is not retried.
                    m_IsDisposing = true;

                    if (m_np != null) m_np.Dispose();

                }
                catch
                {

                }
            }

            #endregion

        }

        /// <summary>
        /// Removes the brush from the running pen so fills fall back to the solid non-stroking
        /// colour; it carries no data.
        /// </summary>
        [Serializable]
        public class DismissBrush : IGraphicalOperation
        {

            /// <summary>
            /// Owner whose running pen loses its brush.
            /// </summary>
            TGraphics m_parent;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            int m_Index;

            /// <summary>
            /// Needs only the parent; there is nothing else to record.
            /// </summary>
            public DismissBrush(TGraphics Parent)
            {
                m_parent = Parent;
            }

            #region IGraphicalBlock Members

            /// <summary>
            /// Clears the reference only; the removed brush object is not disposed here.
            /// </summary>
            public bool Execute()
            {
                m_parent.RunningPen.Brush = null;
                return true;
            }

            /// <summary>
            /// Offsets are irrelevant.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                return Execute();
            }

            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }


            #endregion

            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // NotRelevant: applied at recording time and carried into the wrapper by the
                    // pen snapshot, which then also has no brush.
                    return EnumOperationGroupType.NotRelevant;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }
            #endregion


            #region ISaveable Members

            /// <summary>
            /// No payload: the buffer is just the header, written with a body length of 0.
            /// </summary>
            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                // Buffer for a header with an empty body.
                byte[] ret = ew.AllocateMemory(0, 0);

                ew.SetRunningOffset(0);

                // Tag and the page number twice; nothing follows.
                ew.WriteHeader(ret, typeDismissBrush, 0, 0, m_parent.GfxPage, m_parent.GfxPage);

                return ret;
            }

            /// <summary>
            /// Whole-buffer overload.
            /// </summary>
            internal static DismissBrush FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// Only the header is checked; any body bytes are ignored.
            /// </summary>
            internal static DismissBrush FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {
                // Header size check.
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typeDismissBrush) return null;

                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Page slots must agree.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Page must be registered.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                TGraphics parent;

                // Parent lookup under the shared lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }

                // Always returns an operation once the header passes.
                return new DismissBrush(parent);

            }

            #endregion
        }

        [Serializable]
        //This action has nothing to do with bounds resetting
        public class MoveCaret : IGraphicalOperation
        {
            /// <summary>
            /// Target x in page units, before offset and scale.
            /// </summary>
            private float m_x;
            /// <summary>
            /// Target y in page units, before offset and scale.
            /// </summary>
            private float m_y;
            private TGraphics m_parent;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            int m_Index;

            /// <summary>
            /// Coordinates are stored raw; offset and scale are applied when the operation runs.
            /// </summary>
            public MoveCaret(TGraphics Parent, float x, float y)
            {
                m_parent = Parent;
                m_x = x;
                m_y = y;
            }


            /// <summary>
            /// Gets the X-axis coordinate of the new position of the caret to which
            /// the point of operations will move.
            /// </summary>
            public float X
            {
                get { return m_x; }
            }

            /// <summary>
            /// Gets the Y-axis coordinate of the new position of the caret to which
            /// the point of operations will move.
            /// </summary>
            public float Y
            {
                get { return m_y; }
            }


            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // Stored with the wrapper's operations so the caret move is replayed before
                    // the segments that start from it.
                    return EnumOperationGroupType.GeomtricalGraphicalElemts;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }
            #endregion

            #region IGraphicalBlock Members

            /// <summary>
            /// Runs with zero offsets.
            /// </summary>
            public bool Execute()
            {
                return Execute(0.0f, 0.0f);
            }
            /// <summary>
            /// The caret is stored in scaled device units: x 10 with offset 5 and scale 2 gives
            /// PointX 30. In wrapper mode the Wrapper's caret moves instead and the TGraphics caret
            /// is left alone.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                if (!m_parent.IsWrapper)
                {
                    m_parent.PointX = (m_x + OffsetX) * m_parent.GetScale();
                    m_parent.PointY = (m_y + OffsetY) * m_parent.GetScale();
                    return true;
                }
                else
                {
                    // Wrapper mode needs both parents.
                    if (m_WrappingParent == null || m_parent == null) return false;

                    // The wrapper's caret uses the TGraphics scale, so all wrappers share one
                    // scale factor.
                    m_WrappingParent.PointX = (m_x + OffsetX) * m_parent.GetScale();
                    m_WrappingParent.PointY = (m_y + OffsetY) * m_parent.GetScale();
                    return true;
                }

            }
            /// <summary>
            /// Set by AddOperatorToList.
            /// </summary>
            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            /// <summary>
            /// Set by AddToWrapperOperationsList; the wrapper caret is the one moved in wrapper
            /// mode.
            /// </summary>
            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }


            #endregion

            #region ISaveable Members

            /// <summary>
            /// Two float elements, X then Y, after the header.
            /// </summary>
            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                byte[] _x = BitConverter.GetBytes(m_x);
                byte[] _y = BitConverter.GetBytes(m_y);

                // Body length for the two elements.
                int len = ew.GetExpectedBufferLength(new byte[][] { _x, _y });

                byte[] ret = ew.AllocateMemory(len, 0);

                ew.SetRunningOffset(0);

                // Header with the move-caret tag and page number twice.
                ew.WriteHeader(ret, typeMoveCaret, len, 0, m_parent.GfxPage, m_parent.GfxPage);

                ew.SetRunningOffset(20);

                // X and Y each get their own field tag, so their order in the buffer does not
                // matter to the reader.
                ew.WriteDataElement(_x, ret, typeMoveCaret_X);
                ew.WriteDataElement(_y, ret, typeMoveCaret_Y);

                return ret;
            }

            /// <summary>
            /// Whole-buffer overload.
            /// </summary>
            internal static MoveCaret FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// Both coordinates must be present and non-empty, or null is returned. With a body
            /// length of 24, X sits at Start+20 and Y at Start+32, and the scan ends at Start+44.
            /// </summary>
            internal static MoveCaret FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {
                // Header size check.
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typeMoveCaret) return null;

                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Page slots must agree.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Page must be registered.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                // End of the body.
                int mainLen = Start + 20 + BitConverter.ToInt32(Buffer, Start + 4);

                // Nullable so a missing coordinate can be detected.
                float? _x = null;
                float? _y = null;

                TGraphics parent;

                int loopRunningOffset = Start + 20;

                int len;
                int typeOfNext;
                bool breakLoop = false;
                // Element scan.
                while (loopRunningOffset < mainLen)
                {

                    len = 0;
                    // Bounds check first.
                    if (!IsElementInRange(Buffer, loopRunningOffset, mainLen)) break;
                    typeOfNext = BitConverter.ToInt32(Buffer, loopRunningOffset);

                    switch (typeOfNext)
                    {
                        // Zero tag stops.
                        case 0:
                            breakLoop = true;
                            break;
                        case typeMoveCaret_X:
                            // X element.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _x = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        case typeMoveCaret_Y:
                            // Y element.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _y = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        default:
                            // Other tags are skipped.
                            len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4);
                            break;
                    }

                    if (breakLoop) break;

                    // Advance past the element.
                    loopRunningOffset += (len + 8);
                }


                // Page lookup under the lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }

                // Both coordinates are required.
                if (_x.HasValue && _y.HasValue)
                    return new MoveCaret(parent, Convert.ToSingle(_x), Convert.ToSingle(_y));
                return null;
            }

            #endregion

        }

        /// <summary>
        /// Adds a straight line from the current point to (x, y) and grows the running bounds to
        /// cover it; in wrapper mode the first run only gathers bounds and later replays add the
        /// line.
        /// </summary>
        [Serializable]
        public class AppendStraightLineSegment : IGraphicalOperation
        {
            /// <summary>
            /// End point x in page units.
            /// </summary>
            private float m_x;
            /// <summary>
            /// End point y in page units.
            /// </summary>
            private float m_y;
            private TGraphics m_parent;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            int m_Index;

            /// <summary>
            /// Coordinates are stored raw; offset and scale are applied in Execute.
            /// </summary>
            public AppendStraightLineSegment(TGraphics Parent, float x, float y)
            {
                m_parent = Parent;
                m_x = x;
                m_y = y;
            }


            /// <summary>
            /// Gets the X-axis coordinate of the new position of the caret to which
            /// the point of operations will move.
            /// </summary>
            public float X
            {
                get { return m_x; }
            }

            /// <summary>
            /// Gets the Y-axis coordinate of the new position of the caret to which
            /// the point of operations will move.
            /// </summary>
            public float Y
            {
                get { return m_y; }
            }

            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // Stored with the wrapper's operations, so its bounds count towards the
                    // wrapper and the line is drawn on replay.
                    return EnumOperationGroupType.GeomtricalGraphicalElemts;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }
            #endregion

            #region IGraphicalBlock Members

            /// <summary>
            /// Runs with zero offsets.
            /// </summary>
            public bool Execute()
            {
                return Execute(0.0f, 0.0f);
            }
            /// <summary>
            /// Updates bounds, then appends the segment; the caret is not advanced here, so the
            /// next segment starts wherever a caret-moving operation last put it.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                if (!m_parent.IsWrapper)
                {
                    //Bounds check

                    float X2;
                    float Y2;

                    // Working copies, so the relative adjustment below does not change the stored
                    // fields.
                    X2 = m_x;
                    Y2 = m_y;

                    // A negative coordinate is taken as relative to the current point for the
                    // bounds: with PointX 50 and x -10 the bounds use 40.
                    if (X2 < 0)
                        X2 = m_parent.PointX + X2;

                    if (Y2 < 0)
                        Y2 = m_parent.PointY + Y2;

                    // Bounding box of the two ends: from (10, 20) to (40, 5) it is X 10, Y 5,
                    // width 30, height 15.
                    float MinX = Math.Min(m_parent.PointX, X2);
                    float MinY = Math.Min(m_parent.PointY, Y2);
                    float MaxX = Math.Max(m_parent.PointX, X2);
                    float MaxY = Math.Max(m_parent.PointY, Y2);

                    // Width and height are non-negative here because min and max were taken first.
                    RectangleF newBounds = new RectangleF(MinX, MinY, MaxX - MinX, MaxY - MinY);

                    // (-1, -1) in X and Y is the empty marker set by ExecuteAll and
                    // CloseStrokePath; the first shape replaces it instead of being united with
                    // it, which would stretch the bounds to (-1, -1).
                    if (m_parent.RunningBounds.X == -1 && m_parent.RunningBounds.Y == -1)
                        m_parent.RunningBounds = newBounds;
                    else
                        m_parent.RunningBounds = RectangleF.Union(m_parent.RunningBounds, newBounds);

                    // The line starts at the stored caret, already scaled, and ends at the offset
                    // and scaled target.
                    m_parent.GfxPath.AddLine(new PointF(
                        m_parent.PointX, m_parent.PointY),
                        new PointF((m_x + OffsetX) * m_parent.GetScale(), (m_y + OffsetY) * m_parent.GetScale())
                        );
                    return true;
                }
                else
                {
                    // Wrapper mode needs both parents.
                    if (m_parent == null || m_WrappingParent == null) return false;

                    // While AlreadyExecutedOnce is false, during recording, only the wrapper's
                    // bounds are updated; on replays the else branch appends the line to the
                    // wrapper's path from the wrapper's caret.
                    if (!AlreadyExecutedOnce)
                    {
                        //Bounds check

                        float X2;
                        float Y2;

                        // Working copies for the relative-coordinate adjustment.
                        X2 = m_x;
                        Y2 = m_y;

                        // Negative values are again treated as relative to the current point, here
                        // the wrapper's caret.
                        if (X2 < 0)
                            X2 = m_WrappingParent.PointX + X2;

                        if (Y2 < 0)
                            Y2 = m_WrappingParent.PointY + Y2;

                        // The offsets are subtracted from the wrapper's caret before it is
                        // compared with the target's stored coordinates.
                        float MinX = Math.Min(m_WrappingParent.PointX - OffsetX, X2);
                        float MinY = Math.Min(m_WrappingParent.PointY - OffsetY, Y2);
                        float MaxX = Math.Max(m_WrappingParent.PointX - OffsetX, X2);
                        float MaxY = Math.Max(m_WrappingParent.PointY - OffsetY, Y2);

                        // Non-negative size because min and max were taken.
                        RectangleF newBounds = new RectangleF(MinX, MinY, MaxX - MinX, MaxY - MinY);

                        // Any negative width or height left from earlier shapes is normalized
                        // before the (-1, -1) test and the union.
                        m_WrappingParent.RunningBounds = m_parent.CorrectRunningBounds(m_WrappingParent.RunningBounds);

                        if (m_WrappingParent.RunningBounds.X == -1 && m_WrappingParent.RunningBounds.Y == -1)
                        {
                            // First shape in this wrapper: its box replaces the empty marker.
                            m_WrappingParent.RunningBounds = newBounds;
                            m_WrappingParent.RunningBounds = m_parent.CorrectRunningBounds(m_WrappingParent.RunningBounds);
                        }
                        else
                        {
                            // Later shapes widen the wrapper's box.
                            m_WrappingParent.RunningBounds = RectangleF.Union(m_WrappingParent.RunningBounds, newBounds);

                            m_WrappingParent.RunningBounds = m_parent.CorrectRunningBounds(m_WrappingParent.RunningBounds);


                        }
                    }
                    else
                        m_WrappingParent.GfxPath.AddLine(new PointF(
                            m_WrappingParent.PointX, m_WrappingParent.PointY),
                            new PointF((m_x + OffsetX) * m_parent.GetScale(), (m_y + OffsetY) * m_parent.GetScale())
                            );
                    // True on both the bounds run and the drawing run.
                    return true;
                }
            }

            /// <summary>
            /// Set by AddOperatorToList.
            /// </summary>
            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            /// <summary>
            /// Set by AddToWrapperOperationsList.
            /// </summary>
            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }


            #endregion

            #region ISaveable Members

            /// <summary>
            /// Two float elements for the end point.
            /// </summary>
            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                byte[] _x = BitConverter.GetBytes(m_x);
                byte[] _y = BitConverter.GetBytes(m_y);

                // Body length for the two elements.
                int len = ew.GetExpectedBufferLength(new byte[][] { _x, _y });

                byte[] ret = ew.AllocateMemory(len, 0);

                ew.SetRunningOffset(0);

                // Header with the line-segment tag and page number twice.
                ew.WriteHeader(ret, typeAppendStraightLineSegment, len, 0, m_parent.GfxPage, m_parent.GfxPage);

                ew.SetRunningOffset(20);

                // X and Y are tagged separately.
                ew.WriteDataElement(_x, ret, typeAppendStraightLineSegment_X);
                ew.WriteDataElement(_y, ret, typeAppendStraightLineSegment_Y);

                return ret;
            }

            /// <summary>
            /// Whole-buffer overload.
            /// </summary>
            internal static AppendStraightLineSegment FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// Returns null unless both end coordinates are read from non-empty elements.
            /// </summary>
            internal static AppendStraightLineSegment FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {
                // Header size check.
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typeAppendStraightLineSegment) return null;

                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Page slots must agree.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Page must be registered.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                // End of the body.
                int mainLen = Start + 20 + BitConverter.ToInt32(Buffer, Start + 4);

                // Both coordinates start unset.
                float? _x = null;
                float? _y = null;

                TGraphics parent;

                int loopRunningOffset = Start + 20;

                int len;
                int typeOfNext;
                bool breakLoop = false;
                // Element scan.
                while (loopRunningOffset < mainLen)
                {

                    len = 0;
                    // Bounds check first.
                    if (!IsElementInRange(Buffer, loopRunningOffset, mainLen)) break;
                    typeOfNext = BitConverter.ToInt32(Buffer, loopRunningOffset);

                    switch (typeOfNext)
                    {
                        // Zero tag stops.
                        case 0:
                            breakLoop = true;
                            break;
                        case typeAppendStraightLineSegment_X:
                            // X of the end point.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _x = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        case typeAppendStraightLineSegment_Y:
                            // Y of the end point.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _y = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        default:
                            // Skip unknown elements.
                            len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4);
                            break;
                    }

                    if (breakLoop) break;

                    // Advance.
                    loopRunningOffset += (len + 8);
                }


                // Page lookup under the lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }

                // Both coordinates required.
                if (_x.HasValue && _y.HasValue)
                    return new AppendStraightLineSegment(parent, Convert.ToSingle(_x), Convert.ToSingle(_y));
                return null;

            }

            #endregion

        }

        /// <summary>
        /// Adds a cubic Bézier from the current point through two control points to an end point;
        /// an x of -1 in a control point marks it as missing and collapses it onto the neighbouring
        /// end point.
        /// </summary>
        [Serializable]
        public class AppendCubicBezierCurve : IGraphicalOperation
        {
            /// <summary>
            /// First control point x; -1 marks the point as missing.
            /// </summary>
            private float m_x1;
            private float m_y1;
            /// <summary>
            /// Second control point x; -1 marks the point as missing.
            /// </summary>
            private float m_x2;
            private float m_y2;
            /// <summary>
            /// End point x; with -1 here no curve is added at all.
            /// </summary>
            private float m_x3;
            private float m_y3;
            private TGraphics m_parent;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            int m_Index;

            /// <summary>
            /// All six values are stored raw; offset and scale are applied in Execute.
            /// </summary>
            public AppendCubicBezierCurve(TGraphics Parent, float x1, float y1, float x2, float y2, float x3, float y3)
            {
                m_parent = Parent;
                m_x1 = x1;
                m_y1 = y1;
                m_x2 = x2;
                m_y2 = y2;
                m_x3 = x3;
                m_y3 = y3;
            }


            /// <summary>
            /// Gets the X-axis coordinate of the first control point of the new cubic bezier curve
            /// </summary>
            public float X1
            {
                get { return m_x1; }
            }

            /// <summary>
            /// Gets the Y-axis coordinate of the first control point of the new cubic bezier curve
            /// </summary>
            public float Y1
            {
                get { return m_y1; }
            }

            /// <summary>
            /// Gets the X-axis coordinate of the second control point of the new cubic bezier curve
            /// </summary>
            public float X2
            {
                get { return m_x2; }
            }

            /// <summary>
            /// Gets the Y-axis coordinate of the second control point of the new cubic bezier curve
            /// </summary>
            public float Y2
            {
                get { return m_y2; }
            }

            /// <summary>
            /// Gets the X-axis coordinate of the ending of the new cubic bezier curve
            /// </summary>
            public float X3
            {
                get { return m_x3; }
            }

            /// <summary>
            /// Gets the Y-axis coordinate of the ending of the new cubic bezier curve
            /// </summary>
            public float Y3
            {
                get { return m_y3; }
            }


            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // Stored with the wrapper's operations, so it affects the wrapper's bounds and
                    // is drawn on replay.
                    return EnumOperationGroupType.GeomtricalGraphicalElemts;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }
            #endregion

            #region IGraphicalBlock Members

            /// <summary>
            /// Runs with zero offsets.
            /// </summary>
            public bool Execute()
            {
                return Execute(0.0f, 0.0f);
            }

            /// <summary>
            /// Grows bounds by the box around the current point and the three points, then adds the
            /// curve in one of three forms chosen by which x values are -1.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                if (!m_parent.IsWrapper)
                {
                    //Bounds check
                    float RealScale = m_parent.GetScale();
                    float X1, X2, X3, Y1, Y2, Y3;
                    // Working copies so the relative adjustment does not change the stored fields.
                    X1 = m_x1;
                    X2 = m_x2;
                    X3 = m_x3;
                    Y1 = m_y1;
                    Y2 = m_y2;
                    Y3 = m_y3;

                    if (X1 < 0)
                        X1 = m_WrappingParent.PointX + X1;

                    if (X2 < 0)
                        X2 = m_WrappingParent.PointX + X2;

                    if (X3 < 0)
                        X3 = m_WrappingParent.PointX + X3;

                    if (Y1 < 0)
                        Y1 = m_WrappingParent.PointY + Y1;

                    if (Y2 < 0)
                        Y2 = m_WrappingParent.PointY + Y2;

                    if (Y3 < 0)
                        Y3 = m_WrappingParent.PointY + Y3;

                    // The box covers the current point and all three points; since a Bézier curve
                    // stays inside the hull of its points, this box also holds the curve.
                    float MinX = Math.Min(m_parent.PointX, Math.Min(X1, Math.Min(X2, X3)));
                    float MinY = Math.Min(m_parent.PointY, Math.Min(Y1, Math.Min(Y2, Y3)));
                    float MaxX = Math.Max(m_parent.PointX, Math.Max(X1, Math.Max(X2, X3)));
                    float MaxY = Math.Max(m_parent.PointY, Math.Max(Y1, Math.Max(Y2, Y3)));

                    // The empty marker (-1, -1) is replaced by the first box; later boxes are
                    // united with it.
                    if (m_parent.RunningBounds.X == -1 && m_parent.RunningBounds.Y == -1)
                        m_parent.RunningBounds = new RectangleF(MinX, MinY, MaxX - MinX, MaxY - MinY);
                    else
                        m_parent.RunningBounds = RectangleF.Union(m_parent.RunningBounds, new RectangleF(MinX, MinY, MaxX - MinX, MaxY - MinY));

                    // All three x values set: a full curve from the caret through both control
                    // points.
                    if (m_x1 != -1 && m_x2 != -1 && m_x3 != -1)
                    {
                        PointF pt0 = new PointF(
                            m_parent.PointX, m_parent.PointY);

                        // Each point is offset then scaled: (m_x1 + OffsetX) * scale.
                        PointF pt1 = new PointF((m_x1 + OffsetX) * RealScale, (m_y1 + OffsetY) * RealScale);

                        PointF pt2 = new PointF((m_x2 + OffsetX) * RealScale, (m_y2 + OffsetY) * RealScale);

                        PointF pt3 = new PointF((m_x3 + OffsetX) * RealScale, (m_y3 + OffsetY) * RealScale);

                        m_parent.GfxPath.AddBezier(pt0, pt1, pt2, pt3);
                    }
                    else
                    {
                        // First control point missing: the start point takes its place, the form
                        // used when only the second control point is given.
                        if (m_x1 == -1 && m_x2 != -1 && m_x3 != -1)
                        {
                            PointF pt0 = new PointF(
                                m_parent.PointX, m_parent.PointY);

                            PointF pt1 = new PointF((m_x2 + OffsetX) * RealScale, (m_y2 + OffsetY) * RealScale);

                            PointF pt2 = new PointF((m_x3 + OffsetX) * RealScale, (m_y3 + OffsetY) * RealScale);

                            // Start point passed twice, so the curve leaves the caret along the
                            // line towards the remaining control point.
                            m_parent.GfxPath.AddBezier(pt0, pt0, pt1, pt2);
                        }
                        else
                        {
                            // Second control point missing: the end point also serves as the
                            // second control point. If x3 is -1, or both control points are
                            // missing, no curve is added.
                            if (m_x1 != -1 && m_x2 == -1 && m_x3 != -1)
                            {
                                PointF pt0 = new PointF(
                                m_parent.PointX, m_parent.PointY);

                                PointF pt1 = new PointF((m_x1 + OffsetX) * RealScale, (m_y1 + OffsetY) * RealScale);

                                PointF pt2 = new PointF((m_x3 + OffsetX) * RealScale, (m_y3 + OffsetY) * RealScale);

                                // End point passed twice, so the curve arrives at the end along
                                // the line from the first control point.
                                m_parent.GfxPath.AddBezier(pt0, pt1, pt2, pt2);
                            }
                        }
                    }


                    // True even when no curve was added.
                    return true;
                }
                else
                {
                    // Wrapper mode needs both parents.
                    if (m_parent == null || m_WrappingParent == null) return false;

                    // Scale is read once for all points of this run.
                    float RealScale = m_parent.GetScale();

                    // Recording run: only the wrapper's bounds change; replays take the drawing
                    // branch further down.
                    if (!AlreadyExecutedOnce)
                    {
                        //Bounds check
                        float X1, X2, X3, Y1, Y2, Y3;
                        // Working copies for the relative-coordinate adjustment.
                        X1 = m_x1;
                        X2 = m_x2;
                        X3 = m_x3;
                        Y1 = m_y1;
                        Y2 = m_y2;
                        Y3 = m_y3;

                        // Negative values are treated as relative to the wrapper's caret when the
                        // bounds are computed.
                        if (X1 < 0)
                            X1 = m_WrappingParent.PointX + X1;

                        if (X2 < 0)
                            X2 = m_WrappingParent.PointX + X2;

                        if (X3 < 0)
                            X3 = m_WrappingParent.PointX + X3;

                        if (Y1 < 0)
                            Y1 = m_WrappingParent.PointY + Y1;

                        if (Y2 < 0)
                            Y2 = m_WrappingParent.PointY + Y2;

                        if (Y3 < 0)
                            Y3 = m_WrappingParent.PointY + Y3;

                        // Box corners come from the TGraphics caret less the offsets and from the
                        // three points.
                        float MinX = Math.Min(m_parent.PointX - OffsetX, Math.Min(X1, Math.Min(X2, X3)));
                        float MinY = Math.Min(m_parent.PointY - OffsetY, Math.Min(Y1, Math.Min(Y2, Y3)));
                        float MaxX = Math.Max(m_parent.PointX - OffsetX, Math.Max(X1, Math.Max(X2, X3)));
                        float MaxY = Math.Max(m_parent.PointY - OffsetY, Math.Max(Y1, Math.Max(Y2, Y3)));

                        // The wrapper's box is normalized before it is tested for the empty
                        // marker.
                        m_WrappingParent.RunningBounds = m_parent.CorrectRunningBounds(m_WrappingParent.RunningBounds);

                        if (m_WrappingParent.RunningBounds.X == -1 && m_WrappingParent.RunningBounds.Y == -1)
                        {
                            // First shape in this wrapper: its box replaces the marker and is
                            // normalized again.
                            m_WrappingParent.RunningBounds = new RectangleF(MinX, MinY, MaxX - MinX, MaxY - MinY);
                            m_WrappingParent.RunningBounds = m_parent.CorrectRunningBounds(m_WrappingParent.RunningBounds);
                        }
                        else
                        {
                            // Later shapes widen the wrapper's box, which is normalized
                            // afterwards.
                            m_WrappingParent.RunningBounds = RectangleF.Union(m_WrappingParent.RunningBounds, new RectangleF(MinX, MinY, MaxX - MinX, MaxY - MinY));
                            m_WrappingParent.RunningBounds = m_parent.CorrectRunningBounds(m_WrappingParent.RunningBounds);
                        }


                    }
                    else
                    {
                        // Replay: the same three forms as direct mode, drawn from the wrapper's
                        // caret into the wrapper's path.
                        if (m_x1 != -1 && m_x2 != -1 && m_x3 != -1)
                        {
                            PointF pt0 = new PointF(
                                m_WrappingParent.PointX, m_WrappingParent.PointY);

                            PointF pt1 = new PointF((m_x1 + OffsetX) * RealScale, (m_y1 + OffsetY) * RealScale);

                            PointF pt2 = new PointF((m_x2 + OffsetX) * RealScale, (m_y2 + OffsetY) * RealScale);

                            PointF pt3 = new PointF((m_x3 + OffsetX) * RealScale, (m_y3 + OffsetY) * RealScale);

                            // Full curve into the wrapper's path.
                            m_WrappingParent.GfxPath.AddBezier(pt0, pt1, pt2, pt3);
                        }
                        else
                        {
                            if (m_x1 == -1 && m_x2 != -1 && m_x3 != -1)
                            {
                                PointF pt0 = new PointF(
                                    m_WrappingParent.PointX, m_WrappingParent.PointY);

                                PointF pt1 = new PointF((m_x2 + OffsetX) * RealScale, (m_y2 + OffsetY) * RealScale);

                                PointF pt2 = new PointF((m_x3 + OffsetX) * RealScale, (m_y3 + OffsetY) * RealScale);

                                // Missing first control point: start point doubled.
                                m_WrappingParent.GfxPath.AddBezier(pt0, pt0, pt1, pt2);
                            }
                            else
                            {
                                if (m_x1 != -1 && m_x2 == -1 && m_x3 != -1)
                                {
                                    PointF pt0 = new PointF(
                                        m_WrappingParent.PointX, m_WrappingParent.PointY);

                                    PointF pt1 = new PointF((m_x1 + OffsetX) * RealScale, (m_y1 + OffsetY) * RealScale);

                                    PointF pt2 = new PointF((m_x3 + OffsetX) * RealScale, (m_y3 + OffsetY) * RealScale);

                                    // Missing second control point: end point doubled.
                                    m_WrappingParent.GfxPath.AddBezier(pt0, pt1, pt2, pt2);
                                }
                            }
                        }
                    }
                    // True on both the bounds run and the drawing run.
                    return true;
                }
            }
            /// <summary>
            /// Set by AddOperatorToList.
            /// </summary>
            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            /// <summary>
            /// Set by AddToWrapperOperationsList.
            /// </summary>
            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }


            #endregion

            #region ISaveable Members

            /// <summary>
            /// Six float elements, x1, y1, x2, y2, x3, y3, each with its own tag; -1 values are
            /// written unchanged, so the missing-point markers survive a round trip.
            /// </summary>
            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                byte[] _x1 = BitConverter.GetBytes(m_x1);
                byte[] _y1 = BitConverter.GetBytes(m_y1);
                byte[] _x2 = BitConverter.GetBytes(m_x2);
                byte[] _y2 = BitConverter.GetBytes(m_y2);
                byte[] _x3 = BitConverter.GetBytes(m_x3);
                byte[] _y3 = BitConverter.GetBytes(m_y3);

                // Body length for six elements.
                int len = ew.GetExpectedBufferLength(new byte[][] { _x1, _y1, _x2, _y2, _x3, _y3 });

                byte[] ret = ew.AllocateMemory(len, 0);

                ew.SetRunningOffset(0);

                // Header with the Bézier tag and page number twice.
                ew.WriteHeader(ret, typeAppendCubicBezierCurve, len, 0, m_parent.GfxPage, m_parent.GfxPage);

                ew.SetRunningOffset(20);

                // Each coordinate is tagged separately, so FromArray does not depend on their
                // order.
                ew.WriteDataElement(_x1, ret, typeAppendCubicBezierCurve_X1);
                ew.WriteDataElement(_y1, ret, typeAppendCubicBezierCurve_Y1);
                ew.WriteDataElement(_x2, ret, typeAppendCubicBezierCurve_X2);
                ew.WriteDataElement(_y2, ret, typeAppendCubicBezierCurve_Y2);
                ew.WriteDataElement(_x3, ret, typeAppendCubicBezierCurve_X3);
                ew.WriteDataElement(_y3, ret, typeAppendCubicBezierCurve_Y3);

                return ret;
            }

            /// <summary>
            /// Whole-buffer overload.
            /// </summary>
            internal static AppendCubicBezierCurve FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// All six coordinates must be read from non-empty elements, or null is returned.
            /// </summary>
            internal static AppendCubicBezierCurve FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {
                // Header size check.
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typeAppendCubicBezierCurve) return null;

                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Page slots must agree.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Page must be registered.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                // End of the body.
                int mainLen = Start + 20 + BitConverter.ToInt32(Buffer, Start + 4);

                // Each coordinate starts unset.
                float? _x1 = null;
                float? _y1 = null;
                float? _x2 = null;
                float? _y2 = null;
                float? _x3 = null;
                float? _y3 = null;

                TGraphics parent;

                int loopRunningOffset = Start + 20;

                int len;
                int typeOfNext;
                bool breakLoop = false;
                // Element scan.
                while (loopRunningOffset < mainLen)
                {

                    len = 0;
                    // Bounds check first.
                    if (!IsElementInRange(Buffer, loopRunningOffset, mainLen)) break;
                    typeOfNext = BitConverter.ToInt32(Buffer, loopRunningOffset);

                    switch (typeOfNext)
                    {
                        // Zero tag stops.
                        case 0:
                            breakLoop = true;
                            break;
                        case typeAppendCubicBezierCurve_X1:
                            // First control point x.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _x1 = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        case typeAppendCubicBezierCurve_Y1:
                            // First control point y.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _y1 = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        case typeAppendCubicBezierCurve_X2:
                            // Second control point x.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _x2 = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        case typeAppendCubicBezierCurve_Y2:
                            // Second control point y.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _y2 = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        case typeAppendCubicBezierCurve_X3:
                            // End point x.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _x3 = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        case typeAppendCubicBezierCurve_Y3:
                            // End point y.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _y3 = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;

                        default:
                            // Unknown elements are skipped.
                            len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4);
                            break;
                    }

                    if (breakLoop) break;

                    // Advance.
                    loopRunningOffset += (len + 8);
                }


                // Page lookup under the lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }

                // Every coordinate is required.
                if (_x1.HasValue && _y1.HasValue && _x2.HasValue && _y2.HasValue && _x3.HasValue && _y3.HasValue)
                    return new AppendCubicBezierCurve(parent, Convert.ToSingle(_x1), Convert.ToSingle(_y1),
                        Convert.ToSingle(_x2), Convert.ToSingle(_y2), Convert.ToSingle(_x3), Convert.ToSingle(_y3));
                return null;
            }
            #endregion

        }

        /// <summary>
        /// Adds a rectangle whose y is its bottom edge: the top drawn is y minus height, so y 100
        /// with height 20 spans 80 to 100 before offset and scale.
        /// </summary>
        [Serializable]
        public class AppendRectangle : IGraphicalOperation
        {
            /// <summary>
            /// Left edge in page units; rewritten in place when a negative width is normalized.
            /// </summary>
            private float m_x;
            /// <summary>
            /// Bottom edge in page units; rewritten in place when a negative height is normalized.
            /// </summary>
            private float m_y;
            /// <summary>
            /// Width; made positive in place by Execute.
            /// </summary>
            private float m_width;
            /// <summary>
            /// Height; made positive in place by Execute.
            /// </summary>
            private float m_height;
            private TGraphics m_parent;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            int m_Index;

            /// <summary>
            /// Values are stored as given; negative sizes are accepted and normalized when the
            /// operation runs.
            /// </summary>
            public AppendRectangle(TGraphics Parent, float x, float y, float width, float height)
            {
                m_parent = Parent;
                m_x = x;
                m_y = y;
                m_width = width;
                m_height = height;
            }


            /// <summary>
            /// Gets the X-axis coordinate of the base line of the new rectangle.
            /// </summary>
            public float X
            {
                get { return m_x; }
            }

            /// <summary>
            /// Gets the Y-axis coordinate of the base line of the new rectangle.
            /// </summary>
            public float Y
            {
                get { return m_y; }
            }

            /// <summary>
            /// Gets the width of the new rectangle.
            /// </summary>
            public float Width
            {
                get { return m_width; }
            }

            /// <summary>
            /// Gets the height of the new rectangle.
            /// </summary>
            public float Height
            {
                get { return m_height; }
            }

            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // Stored with the wrapper's operations.
                    return EnumOperationGroupType.GeomtricalGraphicalElemts;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }
            #endregion

            #region IGraphicalBlock Members

            /// <summary>
            /// Runs with zero offsets.
            /// </summary>
            public bool Execute()
            {
                return Execute(0.0f, 0.0f);
            }
            /// <summary>
            /// Grows the running bounds, normalizes negative sizes, then adds the scaled rectangle
            /// to the path.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                if (!m_parent.IsWrapper)
                {
                    // Bounds use the fields as they stand before the sign normalization below.
                    if (m_parent.RunningBounds.X == -1 && m_parent.RunningBounds.Y == -1)
                        m_parent.RunningBounds = new RectangleF(m_x, m_y - m_height, m_width, m_height);
                    else
                        m_parent.RunningBounds = RectangleF.Union(m_parent.RunningBounds, new RectangleF(m_x, m_y - m_height, m_width, m_height));

                    // Scale read once for the rectangle.
                    float RealScale = m_parent.GetScale();
                    float dtemp;

                    // A negative width is made positive by moving x left: x 10 with width -4
                    // becomes x 6 with width 4. The fields themselves are rewritten, so later runs
                    // and ToArray see the normalized values.
                    if (m_width < 0)
                    {
                        dtemp = m_x;
                        m_x = m_x + m_width;
                        m_width = dtemp - m_x;
                    }
                    // A negative height moves the bottom edge down by its size: y 100 with height
                    // -20 becomes y 120 with height 20, so the top drawn stays at 100.
                    if (m_height < 0)
                    {
                        dtemp = m_y;
                        m_y = m_y + Math.Abs(m_height);
                        m_height = m_y - dtemp;
                    }
                    // Top-left is (x + OffsetX, y + OffsetY - height) times the scale; with scale
                    // 2, x 6, y 120, height 20, width 4 and no offset that is (12, 200) with size
                    // 8 by 40.
                    m_parent.GfxPath.AddRectangle(new RectangleF((m_x + OffsetX) * RealScale, (m_y + OffsetY - m_height) * RealScale, m_width * RealScale, m_height * RealScale));

                    return true;
                }
                else
                {
                    // Wrapper mode needs both parents.
                    if (m_WrappingParent == null || m_parent == null) return false;

                    // Recording run: only the wrapper's bounds change, from the unnormalized
                    // fields.
                    if (!AlreadyExecutedOnce)
                    {
                        // The wrapper's box is normalized before the empty-marker test.
                        m_WrappingParent.RunningBounds = m_parent.CorrectRunningBounds(m_WrappingParent.RunningBounds);

                        if (m_WrappingParent.RunningBounds.X == -1 && m_WrappingParent.RunningBounds.Y == -1)
                        {
                            // First shape in the wrapper replaces the marker with this rectangle's
                            // box.
                            m_WrappingParent.RunningBounds = new RectangleF(m_x, m_y - m_height, m_width, m_height);
                            m_WrappingParent.RunningBounds = m_parent.CorrectRunningBounds(m_WrappingParent.RunningBounds);
                        }
                        else
                        {
                            // Later shapes widen the box, which is normalized again.
                            m_WrappingParent.RunningBounds = RectangleF.Union(m_WrappingParent.RunningBounds, new RectangleF(m_x, m_y - m_height, m_width, m_height));
                            m_WrappingParent.RunningBounds = m_parent.CorrectRunningBounds(m_WrappingParent.RunningBounds);
                        }


                    }
                    else
                    {
                        // Replay: the same normalization and placement as direct mode, into the
                        // wrapper's path.
                        float RealScale = m_parent.GetScale();
                        float dtemp;

                        // Rewrites the fields, as in direct mode.
                        if (m_width < 0)
                        {
                            dtemp = m_x;
                            m_x = m_x + m_width;
                            m_width = dtemp - m_x;
                        }
                        if (m_height < 0)
                        {
                            dtemp = m_y;
                            m_y = m_y + Math.Abs(m_height);
                            m_height = m_y - dtemp;
                        }
                        // The rectangle is added to the wrapper's path, not to the TGraphics path.
                        m_WrappingParent.GfxPath.AddRectangle(new RectangleF((m_x + OffsetX) * RealScale, (m_y + OffsetY - m_height) * RealScale, m_width * RealScale, m_height * RealScale));

                    }
                    // True on both runs.
                    return true;
                }

            }

            /// <summary>
            /// Set by AddOperatorToList.
            /// </summary>
            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            /// <summary>
            /// Set by AddToWrapperOperationsList.
            /// </summary>
            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }


            #endregion

            #region ISaveable Members

            /// <summary>
            /// Four float elements, x, y, width, height; after a run these hold the normalized
            /// values.
            /// </summary>
            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                byte[] _x = BitConverter.GetBytes(m_x);
                byte[] _y = BitConverter.GetBytes(m_y);
                byte[] _width = BitConverter.GetBytes(m_width);
                byte[] _height = BitConverter.GetBytes(m_height);

                // Body length for four elements.
                int len = ew.GetExpectedBufferLength(new byte[][] { _x, _y, _width, _height });

                byte[] ret = ew.AllocateMemory(len, 0);

                ew.SetRunningOffset(0);

                // Header with the rectangle tag and page number twice.
                ew.WriteHeader(ret, typeAppendRectangle, len, 0, m_parent.GfxPage, m_parent.GfxPage);

                ew.SetRunningOffset(20);

                // Each field has its own tag.
                ew.WriteDataElement(_x, ret, typeAppendRectangle_X);
                ew.WriteDataElement(_y, ret, typeAppendRectangle_Y);
                ew.WriteDataElement(_width, ret, typeAppendRectangle_Width);
                ew.WriteDataElement(_height, ret, typeAppendRectangle_Height);

                return ret;
            }

            /// <summary>
            /// Whole-buffer overload.
            /// </summary>
            internal static AppendRectangle FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// All four fields are required, or null is returned.
            /// </summary>
            internal static AppendRectangle FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {
                // Header size check.
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typeAppendRectangle) return null;

                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Page slots must agree.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Page must be registered.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                // End of the body.
                int mainLen = Start + 20 + BitConverter.ToInt32(Buffer, Start + 4);

                // Fields start unset.
                float? _x = null;
                float? _y = null;
                float? _width = null;
                float? _height = null;
                TGraphics parent;

                int loopRunningOffset = Start + 20;

                int len;
                int typeOfNext;
                bool breakLoop = false;
                // Element scan.
                while (loopRunningOffset < mainLen)
                {

                    len = 0;
                    // Bounds check first.
                    if (!IsElementInRange(Buffer, loopRunningOffset, mainLen)) break;
                    typeOfNext = BitConverter.ToInt32(Buffer, loopRunningOffset);

                    switch (typeOfNext)
                    {
                        // Zero tag stops.
                        case 0:
                            breakLoop = true;
                            break;
                        case typeAppendRectangle_X:
                            // Left edge.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _x = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        case typeAppendRectangle_Y:
                            // Bottom edge.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _y = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        case typeAppendRectangle_Width:
                            // Width.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _width = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        case typeAppendRectangle_Height:
                            // Height.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _height = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        default:
                            // Unknown elements are skipped.
                            len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4);
                            break;
                    }

                    if (breakLoop) break;

                    // Advance.
                    loopRunningOffset += (len + 8);
                }


                // Page lookup under the lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }

                // Every field required.
                if (_x.HasValue && _y.HasValue && _width.HasValue && _height.HasValue)
                    return new AppendRectangle(parent, Convert.ToSingle(_x), Convert.ToSingle(_y),
                        Convert.ToSingle(_width), Convert.ToSingle(_height));
                return null;
            }

            #endregion

        }

        /// <summary>
        /// Like AppendRectangle, but y is the top edge and no sign normalization takes place; GDI+
        /// receives width and height as given.
        /// </summary>
        [Serializable]
        public class AppendRectangleAlt : IGraphicalOperation
        {
            /// <summary>
            /// Left edge in page units.
            /// </summary>
            private float m_x;
            /// <summary>
            /// Top edge in page units.
            /// </summary>
            private float m_y;
            private float m_width;
            private float m_height;
            private TGraphics m_parent;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            int m_Index;

            /// <summary>
            /// Values are stored as given, negative sizes included.
            /// </summary>
            public AppendRectangleAlt(TGraphics Parent, float x, float y, float width, float height)
            {
                m_parent = Parent;
                m_x = x;
                m_y = y;
                m_width = width;
                m_height = height;
            }


            /// <summary>
            /// Gets the X-axis coordinate of the base line of the new rectangle.
            /// </summary>
            public float X
            {
                get { return m_x; }
            }

            /// <summary>
            /// Gets the Y-axis coordinate of the base line of the new rectangle.
            /// </summary>
            public float Y
            {
                get { return m_y; }
            }

            /// <summary>
            /// Gets the width of the new rectangle.
            /// </summary>
            public float Width
            {
                get { return m_width; }
            }

            /// <summary>
            /// Gets the height of the new rectangle.
            /// </summary>
            public float Height
            {
                get { return m_height; }
            }

            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // Stored with the wrapper's operations.
                    return EnumOperationGroupType.GeomtricalGraphicalElemts;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }
            #endregion

            #region IGraphicalBlock Members

            /// <summary>
            /// Runs with zero offsets.
            /// </summary>
            public bool Execute()
            {
                return Execute(0.0f, 0.0f);
            }
            /// <summary>
            /// Grows the running bounds by the raw rectangle, then adds it scaled and offset to the
            /// path.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                if (!m_parent.IsWrapper)
                {
                    // Empty marker replaced, or the box united with the running bounds.
                    if (m_parent.RunningBounds.X == -1 && m_parent.RunningBounds.Y == -1)
                        m_parent.RunningBounds = new RectangleF(m_x, m_y, m_width, m_height);
                    else
                        m_parent.RunningBounds = RectangleF.Union(m_parent.RunningBounds, new RectangleF(m_x, m_y, m_width, m_height));

                    float RealScale = m_parent.GetScale();

                    // x 5, y 10, width 20, height 8 with offset (1, 1) and scale 2 give a
                    // rectangle at (12, 22) of size 40 by 16.
                    m_parent.GfxPath.AddRectangle(new RectangleF((m_x + OffsetX) * RealScale, (m_y + OffsetY) * RealScale, m_width * RealScale, m_height * RealScale));
                    return true;
                }
                else
                {
                    // Wrapper mode needs both parents.
                    if (m_parent == null || m_WrappingParent == null) return false;

                    // Recording run: only the wrapper's bounds change.
                    if (!AlreadyExecutedOnce)
                    {
                        // Normalize before testing for the marker.
                        m_WrappingParent.RunningBounds = m_parent.CorrectRunningBounds(m_WrappingParent.RunningBounds);

                        if (m_WrappingParent.RunningBounds.X == -1 && m_WrappingParent.RunningBounds.Y == -1)
                        {
                            // First shape replaces the marker.
                            m_WrappingParent.RunningBounds = new RectangleF(m_x, m_y, m_width, m_height);
                            m_WrappingParent.RunningBounds = m_parent.CorrectRunningBounds(m_WrappingParent.RunningBounds);
                        }
                        else
                        {
                            // Later shapes widen the box.
                            m_WrappingParent.RunningBounds = RectangleF.Union(m_WrappingParent.RunningBounds, new RectangleF(m_x, m_y, m_width, m_height));
                            m_WrappingParent.RunningBounds = m_parent.CorrectRunningBounds(m_WrappingParent.RunningBounds);
                        }


                    }
                    else
                    {
                        // Replay: add the scaled rectangle to the wrapper's path.
                        float RealScale = m_parent.GetScale();
                        m_WrappingParent.GfxPath.AddRectangle(new RectangleF((m_x + OffsetX) * RealScale, (m_y + OffsetY) * RealScale, m_width * RealScale, m_height * RealScale));

                    }
                    // True on both runs.
                    return true;
                }

            }

            /// <summary>
            /// Set by AddOperatorToList.
            /// </summary>
            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            /// <summary>
            /// Set by AddToWrapperOperationsList.
            /// </summary>
            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }


            #endregion

            #region ISaveable Members

            /// <summary>
            /// Four float elements with tags separate from AppendRectangle's, so the two kinds
            /// cannot be confused on reading.
            /// </summary>
            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                byte[] _x = BitConverter.GetBytes(m_x);
                byte[] _y = BitConverter.GetBytes(m_y);
                byte[] _width = BitConverter.GetBytes(m_width);
                byte[] _height = BitConverter.GetBytes(m_height);

                // Body length for four elements.
                int len = ew.GetExpectedBufferLength(new byte[][] { _x, _y, _width, _height });

                byte[] ret = ew.AllocateMemory(len, 0);

                ew.SetRunningOffset(0);

                // Header with the alternate-rectangle tag and page number twice.
                ew.WriteHeader(ret, typeAppendRectangleAlt, len, 0, m_parent.GfxPage, m_parent.GfxPage);

                ew.SetRunningOffset(20);

                // Each field has its own tag.
                ew.WriteDataElement(_x, ret, typeAppendRectangleAlt_X);
                ew.WriteDataElement(_y, ret, typeAppendRectangleAlt_Y);
                ew.WriteDataElement(_width, ret, typeAppendRectangleAlt_Width);
                ew.WriteDataElement(_height, ret, typeAppendRectangleAlt_Height);

                return ret;
            }

            /// <summary>
            /// Whole-buffer overload.
            /// </summary>
            internal static AppendRectangleAlt FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// All four fields required, or null.
            /// </summary>
            internal static AppendRectangleAlt FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {
                // Header size check.
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typeAppendRectangleAlt) return null;

                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Page slots must agree.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Page must be registered.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                // End of the body.
                int mainLen = Start + 20 + BitConverter.ToInt32(Buffer, Start + 4);

                float? _x = null;
                float? _y = null;
                float? _width = null;
                float? _height = null;
                TGraphics parent;

                int loopRunningOffset = Start + 20;

                int len;
                int typeOfNext;
                bool breakLoop = false;
                // Element scan.
                while (loopRunningOffset < mainLen)
                {

                    len = 0;
                    // Bounds check first.
                    if (!IsElementInRange(Buffer, loopRunningOffset, mainLen)) break;
                    typeOfNext = BitConverter.ToInt32(Buffer, loopRunningOffset);

                    switch (typeOfNext)
                    {
                        // Zero tag stops.
                        case 0:
                            breakLoop = true;
                            break;
                        case typeAppendRectangleAlt_X:
                            // Left edge.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _x = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        case typeAppendRectangleAlt_Y:
                            // Top edge.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _y = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        case typeAppendRectangleAlt_Width:
                            // Width.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _width = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        case typeAppendRectangleAlt_Height:
                            // Height.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _height = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        default:
                            // Unknown elements are skipped.
                            len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4);
                            break;
                    }

                    if (breakLoop) break;

                    // Advance.
                    loopRunningOffset += (len + 8);
                }


                // Page lookup under the lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }

                // Every field required.
                if (_x.HasValue && _y.HasValue && _width.HasValue && _height.HasValue)
                    return new AppendRectangleAlt(parent, Convert.ToSingle(_x), Convert.ToSingle(_y),
                        Convert.ToSingle(_width), Convert.ToSingle(_height));
                return null;
            }

            #endregion

        }

        /// <summary>
        /// Adds the ellipse inscribed in the rectangle (x, y, width, height), with y as the top
        /// edge, and grows the running bounds by that rectangle.
        /// </summary>
        [Serializable]
        public class AppendEllipse : IGraphicalOperation
        {
            /// <summary>
            /// Left of the bounding rectangle in page units.
            /// </summary>
            private float m_x;
            /// <summary>
            /// Top of the bounding rectangle in page units.
            /// </summary>
            private float m_y;
            private float m_width;
            private float m_height;
            private TGraphics m_parent;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            int m_Index;

            /// <summary>
            /// Values are stored as given.
            /// </summary>
            public AppendEllipse(TGraphics Parent, float x, float y, float width, float height)
            {
                m_parent = Parent;
                m_x = x;
                m_y = y;
                m_width = width;
                m_height = height;
            }

            #region IGraphicalBlock Members

            /// <summary>
            /// Runs with zero offsets.
            /// </summary>
            public bool Execute()
            {
                return Execute(0.0f, 0.0f);
            }
            /// <summary>
            /// Bounds first, then the scaled ellipse, using the same layout as AppendRectangleAlt.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                if (!m_parent.IsWrapper)
                {
                    // The bounding rectangle counts as the ellipse's extent.
                    if (m_parent.RunningBounds.X == -1 && m_parent.RunningBounds.Y == -1)
                        m_parent.RunningBounds = new RectangleF(m_x, m_y, m_width, m_height);
                    else
                        m_parent.RunningBounds = RectangleF.Union(m_parent.RunningBounds, new RectangleF(m_x, m_y, m_width, m_height));

                    float RealScale = m_parent.GetScale();
                    // x 0, y 0, width 10, height 4 with offset (2, 2) and scale 3 give an ellipse
                    // in the rectangle (6, 6, 30, 12).
                    m_parent.GfxPath.AddEllipse(new RectangleF((m_x + OffsetX) * RealScale, (m_y + OffsetY) * RealScale, m_width * RealScale, m_height * RealScale));

                    return true;
                }
                else
                {
                    // Wrapper mode needs both parents.
                    if (m_parent == null || m_WrappingParent == null) return false;

                    // Recording run: only bounds.
                    if (!AlreadyExecutedOnce)
                    {
                        // Normalize before the marker test.
                        m_WrappingParent.RunningBounds = m_parent.CorrectRunningBounds(m_WrappingParent.RunningBounds);

                        if (m_WrappingParent.RunningBounds.X == -1 && m_WrappingParent.RunningBounds.Y == -1)
                        {
                            // First shape replaces the marker.
                            m_WrappingParent.RunningBounds = new RectangleF(m_x, m_y, m_width, m_height);
                            m_WrappingParent.RunningBounds = m_parent.CorrectRunningBounds(m_WrappingParent.RunningBounds);
                        }
                        else
                        {
                            // Later shapes widen the box.
                            m_WrappingParent.RunningBounds = RectangleF.Union(m_WrappingParent.RunningBounds, new RectangleF(m_x, m_y, m_width, m_height));
                            m_WrappingParent.RunningBounds = m_parent.CorrectRunningBounds(m_WrappingParent.RunningBounds);
                        }


                    }
                    else
                    {
                        // Replay: draw into the wrapper's path.
                        float RealScale = m_parent.GetScale();
                        m_WrappingParent.GfxPath.AddEllipse(new RectangleF((m_x + OffsetX) * RealScale, (m_y + OffsetY) * RealScale, m_width * RealScale, m_height * RealScale));

                    }
                    // True on both runs.
                    return true;
                }

            }
            /// <summary>
            /// Set by AddOperatorToList.
            /// </summary>
            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            /// <summary>
            /// Set by AddToWrapperOperationsList.
            /// </summary>
            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }


            #endregion

            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // Stored with the wrapper's operations.
                    return EnumOperationGroupType.GeomtricalGraphicalElemts;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }
            #endregion

        /// <summary>
        /// Gets the base line X-axis position of the new Ellipse
        /// </summary>
            public float X
            {
                get { return m_x; }
            }
            /// <summary>
            /// Gets the base lineY-axis position  of the new Ellipse
            /// </summary>
            public float Y
            {
                get { return m_y; }
            }
            /// <summary>
            /// Gets the width  of the new Ellipse
            /// </summary>
            public float Width
            {
                get { return m_width; }
            }
            /// <summary>
            /// Gets the height  of the new Ellipse
            /// </summary>
            public float Height
            {
                get { return m_height; }
            }




            #region ISaveable Members

            /// <summary>
            /// Four float elements: x, y, width, height.
            /// </summary>
            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                byte[] _x = BitConverter.GetBytes(m_x);
                byte[] _y = BitConverter.GetBytes(m_y);
                byte[] _width = BitConverter.GetBytes(m_width);
                byte[] _height = BitConverter.GetBytes(m_height);

                // Body length for four elements.
                int len = ew.GetExpectedBufferLength(new byte[][] { _x, _y, _width, _height });

                byte[] ret = ew.AllocateMemory(len, 0);

                ew.SetRunningOffset(0);

                // Header with the ellipse tag and page number twice.
                ew.WriteHeader(ret, typeAppendEllipse, len, 0, m_parent.GfxPage, m_parent.GfxPage);

                ew.SetRunningOffset(20);

                // Each field has its own tag.
                ew.WriteDataElement(_x, ret, typeAppendEllipse_X);
                ew.WriteDataElement(_y, ret, typeAppendEllipse_Y);
                ew.WriteDataElement(_width, ret, typeAppendEllipse_Width);
                ew.WriteDataElement(_height, ret, typeAppendEllipse_Height);

                return ret;
            }

            /// <summary>
            /// Whole-buffer overload.
            /// </summary>
            internal static AppendEllipse FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// All four fields required, or null.
            /// </summary>
            internal static AppendEllipse FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {
                // Header size check.
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typeAppendEllipse) return null;

                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Page slots must agree.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Page must be registered.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                // End of the body.
                int mainLen = Start + 20 + BitConverter.ToInt32(Buffer, Start + 4);

                float? _x = null;
                float? _y = null;
                float? _width = null;
                float? _height = null;
                TGraphics parent;

                int loopRunningOffset = Start + 20;

                int len;
                int typeOfNext;
                bool breakLoop = false;
                // Element scan.
                while (loopRunningOffset < mainLen)
                {

                    len = 0;
                    // Bounds check first.
                    if (!IsElementInRange(Buffer, loopRunningOffset, mainLen)) break;
                    typeOfNext = BitConverter.ToInt32(Buffer, loopRunningOffset);

                    switch (typeOfNext)
                    {
                        // Zero tag stops.
                        case 0:
                            breakLoop = true;
                            break;
                        case typeAppendEllipse_X:
                            // Left.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _x = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        case typeAppendEllipse_Y:
                            // Top.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _y = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        case typeAppendEllipse_Width:
                            // Width.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _width = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        case typeAppendEllipse_Height:
                            // Height.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _height = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        default:
                            // Unknown elements are skipped.
                            len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4);
                            break;
                    }

                    if (breakLoop) break;

                    // Advance.
                    loopRunningOffset += (len + 8);
                }


                // Page lookup under the lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }

                // Every field required.
                if (_x.HasValue && _y.HasValue && _width.HasValue && _height.HasValue)
                    return new AppendEllipse(parent, Convert.ToSingle(_x), Convert.ToSingle(_y),
                        Convert.ToSingle(_width), Convert.ToSingle(_height));
                return null;
            }

            #endregion

        }

        /// <summary>
        /// Saves a copy of the current graphics state on the TGraphics state stack for
        /// PopGraphicsStack to restore; in wrapper mode the wrapper's state is saved, onto the same
        /// stack.
        /// </summary>
        [Serializable]
        public class PushGraphicsStack : IGraphicalOperation
        {
            TGraphics m_parent;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            int m_Index;

            /// <summary>
            /// Only the parent is needed; there is no payload.
            /// </summary>
            public PushGraphicsStack(TGraphics Parent)
            {
                m_parent = Parent;
            }

            #region IGraphicalBlock Members

            public bool Execute()
            {

                // The parent's mode decides whose state is copied.
                if (!m_parent.IsWrapper)
                {
                    // A clone is pushed so later changes to the live state do not alter the saved
                    // copy.
                    m_parent.GSStack.Push(m_parent.GState.Clone() as GraphicsState);
                    return true;
                }
                else
                {
                    // Wrapper mode needs both parents.
                    if (m_parent == null || m_WrappingParent == null) return false;
                    // The stack belongs to the TGraphics even when the state comes from a wrapper.
                    m_parent.GSStack.Push(m_WrappingParent.GState.Clone() as GraphicsState);
                    return true;
                }

            }

            /// <summary>
            /// Offsets do not affect the state stack.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                return Execute();
            }

            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }


            #endregion

            #region ISaveable Members

            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();
                // Header only, with an empty body.
                byte[] ret = ew.AllocateMemory(0, 0);

                ew.SetRunningOffset(0);

                // Tag and page number twice.
                ew.WriteHeader(ret, typePushGraphicsStack, 0, 0, m_parent.GfxPage, m_parent.GfxPage);

                return ret;
            }

            #endregion

            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // Shape group, so it is stored in wrapper lists; AddToWrapperOperationsList
                    // also sets the wrapper's GfxStateManip flag for it.
                    return EnumOperationGroupType.GeomtricalGraphicalElemts;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }
            #endregion


            /// <summary>
            /// Whole-buffer overload.
            /// </summary>
            internal static PushGraphicsStack FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// Only the header is checked; an operation is returned whenever it is valid.
            /// </summary>
            internal static PushGraphicsStack FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {
                // Header size check.
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typePushGraphicsStack) return null;


                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Page slots must agree.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Page must be registered.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                TGraphics parent;

                // Page lookup under the lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }


                return new PushGraphicsStack(parent);

            }
        }

        /// <summary>
        /// Restores the most recently pushed graphics state and copies its dash settings into the
        /// running pen; an empty or missing stack leaves everything as it is and still reports
        /// success.
        /// </summary>
        [Serializable]
        public class PopGraphicsStack : IGraphicalOperation
        {
            TGraphics m_parent;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            int m_Index;

            /// <summary>
            /// Only the parent is needed.
            /// </summary>
            public PopGraphicsStack(TGraphics Parent)
            {
                m_parent = Parent;
            }

            #region IGraphicalBlock Members

            public bool Execute()
            {
                if (!m_parent.IsWrapper)
                {
                    // Popping an empty stack would throw, so the count is checked first.
                    if (m_parent.GSStack != null && m_parent.GSStack.Count != 0)
                    {
                        // The popped object becomes the live state itself; it is not cloned again.
                        m_parent.GState = m_parent.GSStack.Pop();

                        // The pen's dash offset follows the restored state.
                        m_parent.RunningPen.DashOffset = m_parent.GState.DashOffset;

                        if (m_parent.GState.DashPattern != null)
                        {
                            // The pattern is copied into a new array so the pen and the restored
                            // state do not share one array.
                            m_parent.RunningPen.DashPattern = new float[m_parent.GState.DashPattern.Length];
                            m_parent.GState.DashPattern.CopyTo(m_parent.RunningPen.DashPattern, 0);
                        }
                        else
                        {
                            // No pattern in the restored state clears the pen's pattern.
                            m_parent.RunningPen.DashPattern = null;
                        }

                        m_parent.RunningPen.DashOffset = m_parent.GState.DashOffset;
                    }
                }
                else
                {
                    // Wrapper mode needs both parents.
                    if (m_parent == null || m_WrappingParent == null) return false;

                    if (m_parent.GSStack != null && m_parent.GSStack.Count != 0)
                    {
                        // In wrapper mode the popped state also becomes the TGraphics state, and
                        // the pen's dash offset below comes from the wrapper's state.
                        m_parent.GState = m_parent.GSStack.Pop();

                        if (m_WrappingParent.GState.DashPattern != null)
                        {
                            m_parent.RunningPen.DashPattern = new float[m_WrappingParent.GState.DashPattern.Length];
                            m_parent.GState.DashPattern.CopyTo(m_parent.RunningPen.DashPattern, 0);
                        }
                        else
                        {
                            m_parent.RunningPen.DashPattern = null;
                        }

                        // Offset taken from the wrapper's state.
                        m_parent.RunningPen.DashOffset = m_WrappingParent.GState.DashOffset;
                    }

                }

                // True whether or not anything was popped.
                return true;
            }

            /// <summary>
            /// Offsets do not affect the state stack.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                return Execute();
            }

            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }


            #endregion

            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // Shape group, stored in wrapper lists; it also sets the wrapper's
                    // GfxStateManip flag.
                    return EnumOperationGroupType.GeomtricalGraphicalElemts;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }
            #endregion

            #region ISaveable Members

            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();
                // Header only.
                byte[] ret = ew.AllocateMemory(0, 0);

                ew.SetRunningOffset(0);

                // Tag and page number twice.
                ew.WriteHeader(ret, typePopGraphicsStack, 0, 0, m_parent.GfxPage, m_parent.GfxPage);

                return ret;
            }

            /// <summary>
            /// Whole-buffer overload.
            /// </summary>
            internal static PopGraphicsStack FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// Only the header is checked.
            /// </summary>
            internal static PopGraphicsStack FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {
                // Header size check.
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typePopGraphicsStack) return null;


                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Page slots must agree.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Page must be registered.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;
                TGraphics parent;
                // Page lookup under the lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }

                return new PopGraphicsStack(parent);

            }

            #endregion

        }

        /// <summary>
        /// Replaces the current path outright with a copy of a prepared GraphicsPath, offset and
        /// scaled; it owns that path and disposes it.
        /// </summary>
        [Serializable]
        public class ManuallyReplaceGraphicsPath : IGraphicalOperation, IDisposable
        {
            /// <summary>
            /// Guards Dispose against a second run.
            /// </summary>
            bool m_IsDisposing;
            /// <summary>
            /// Path given to the constructor, kept by reference and never transformed itself.
            /// </summary>
            GraphicsPath m_path;
            TGraphics m_parent;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            int m_Index;


            /// <summary>
            /// The caller hands the path over; this operation disposes it in Dispose.
            /// </summary>
            public ManuallyReplaceGraphicsPath(TGraphics Parent, GraphicsPath Path)
            {
                m_path = Path;
                m_parent = Parent;
            }

            #region IGraphicalBlock Members

            /// <summary>
            /// Runs with zero offsets.
            /// </summary>
            public bool Execute()
            {
                return Execute(0.0f, 0.0f);
            }
            /// <summary>
            /// Replaces the live path with a transformed clone and grows the running bounds by the
            /// untransformed path's bounds.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {

                if (!m_parent.IsWrapper)
                {
                    // A clone is transformed, so the stored path keeps its original coordinates
                    // for later runs and for ToArray. The previous live path is replaced, not
                    // disposed.
                    m_parent.GfxPath = m_path.Clone() as GraphicsPath;
                    float RealScale = m_parent.GetScale();
                    // Translate then, with MatrixOrder.Append, scale: the point (10, 10) with
                    // offset (5, 0) and scale 2 becomes (30, 20).
                    Matrix m = new Matrix();
                    m.Translate(OffsetX, OffsetY);
                    m.Scale(RealScale, RealScale, MatrixOrder.Append);
                    m_parent.GfxPath.Transform(m);

                    // Bounds come from the untransformed path, matching the other shapes, which
                    // also grow bounds in page units.
                    if (m_parent.RunningBounds.X == -1 && m_parent.RunningBounds.Y == -1)
                        m_parent.RunningBounds = m_path.GetBounds();
                    else
                        m_parent.RunningBounds = RectangleF.Union(m_parent.RunningBounds, m_path.GetBounds());
                }
                else
                {
                    // Wrapper mode needs both parents.
                    if (m_parent == null || m_WrappingParent == null) return false;

                    // Recording run: only the wrapper's bounds grow; the wrapper's path is not
                    // touched.
                    if (!AlreadyExecutedOnce)
                    {

                        // Normalize before the marker test.
                        m_WrappingParent.RunningBounds = m_parent.CorrectRunningBounds(m_WrappingParent.RunningBounds);

                        if (m_WrappingParent.RunningBounds.X == -1 && m_WrappingParent.RunningBounds.Y == -1)
                        {
                            // First shape replaces the marker with the path bounds.
                            m_WrappingParent.RunningBounds = m_path.GetBounds();
                            m_WrappingParent.RunningBounds = m_parent.CorrectRunningBounds(m_WrappingParent.RunningBounds);
                        }
                        else
                        {
                            // Later shapes widen the box.
                            m_WrappingParent.RunningBounds = RectangleF.Union(m_WrappingParent.RunningBounds, m_path.GetBounds());

                            m_WrappingParent.RunningBounds = m_parent.CorrectRunningBounds(m_WrappingParent.RunningBounds);
                        }

                    }
                    else
                    {
                        // Replay: the wrapper's path is replaced by a transformed clone.
                        m_WrappingParent.GfxPath = m_path.Clone() as GraphicsPath;
                        float RealScale = m_parent.GetScale();
                        // Same translate-then-scale matrix as in direct mode.
                        Matrix m = new Matrix();
                        m.Translate(OffsetX, OffsetY);
                        m.Scale(RealScale, RealScale, MatrixOrder.Append);
                        m_WrappingParent.GfxPath.Transform(m);
                    }
                }
                // True in every case that reaches here.
                return true;
            }
            /// <summary>
            /// Set by AddOperatorToList.
            /// </summary>
            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            /// <summary>
            /// Set by AddToWrapperOperationsList.
            /// </summary>
            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }


            #endregion

            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // Shape group, stored with the wrapper's operations.
                    return EnumOperationGroupType.GeomtricalGraphicalElemts;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }
            #endregion


            /// <summary>
            /// Setting Path swaps the held path without disposing the old one.
            /// </summary>
            public GraphicsPath Path
            {
                get { return m_path; }
                set { m_path = value; }
            }

            /// <summary>
            /// Whole-buffer overload.
            /// </summary>
            internal static ManuallyReplaceGraphicsPath FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// Rebuilds the path from a fill-mode element, one path-types element with one byte per
            /// point, and one element per point holding X then Y as floats.
            /// </summary>
            internal static ManuallyReplaceGraphicsPath FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {



                // Header size check.
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typeManuallyReplaceGraphicsPath) return null;

                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Page slots must agree.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Page must be registered.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                // End of the body.
                int mainLen = Start + 20 + BitConverter.ToInt32(Buffer, Start + 4);

                // Point types, one per point, as GraphicsPath stores them.
                byte[] _ptypes = null;
                // Fill mode stored as an int.
                FillMode? _fm = null;
                // Points in the order they appear in the buffer, which is the path's order.
                List<PointF> points = new List<PointF>();

                TGraphics parent;

                int loopRunningOffset = Start + 20;

                int len;
                int typeOfNext;
                bool breakLoop = false;

                // Element scan.
                while (loopRunningOffset < mainLen)
                {
                    len = 0;
                    // Bounds check first.
                    if (!IsElementInRange(Buffer, loopRunningOffset, mainLen)) break;
                    typeOfNext = BitConverter.ToInt32(Buffer, loopRunningOffset);

                    switch (typeOfNext)
                    {
                        case 0:
                            // Zero tag stops.
                            breakLoop = true;
                            break;

                        case typeManuallyReplaceGraphicsPath_FillMode:
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _fm = (FillMode)BitConverter.ToInt32(Buffer, loopRunningOffset + 8);
                            break;

                        case typeManuallyReplaceGraphicsPath_PathTypes:
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                            {
                                // The type bytes are copied out, so the new path does not depend
                                // on the buffer.
                                _ptypes = new byte[len];
                                System.Buffer.BlockCopy(Buffer, loopRunningOffset + 8, _ptypes, 0, len);
                            }
                            break;

                        case typeManuallyReplaceGraphicsPath_Points:
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                            {
                                // Point data is eight bytes: X at +8 and Y at +12 from the element
                                // start.
                                float X = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                                float Y = BitConverter.ToSingle(Buffer, loopRunningOffset + 8 + sizeof(float));
                                // Each point element adds one point.
                                points.Add(new PointF(X, Y));
                            }
                            break;

                        default:
                            // Unknown elements are skipped.
                            len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4);
                            break;
                    }

                    if (breakLoop) break;

                    // Advance.
                    loopRunningOffset += (len + 8);
                }


                // Page lookup under the lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }

                    // Points and type bytes are paired by position, as the GraphicsPath
                    // constructor expects.
                    return new ManuallyReplaceGraphicsPath(parent, new GraphicsPath(points.ToArray(), _ptypes, (FillMode)_fm));
            }
            /// <summary>
            /// Writes the fill mode, the path types, then each point as its own 8-byte element; a
            /// path of 3 points gives 5 elements after the header.
            /// </summary>
            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                // Fill mode written as its int value.
                byte[] _fill = BitConverter.GetBytes((int)m_path.FillMode);
                // Empty when the path has no points.
                byte[] _ptypes = m_path.PointCount != 0 ? m_path.PathTypes : new byte[0];

                // Body length for the fill-mode and types elements; the point elements are added
                // in the loop.
                int len = ew.GetExpectedBufferLength(new byte[][] { _fill, _ptypes });

                int otherLenPs = 0;

                // One 8-byte array per point.
                byte[][] _ps = new byte[m_path.PointCount][];

                PointF[] _pts = new PointF[m_path.PointCount];
                // A copy of the points, so the loop reads a stable array.
                m_path.PathPoints.CopyTo(_pts, 0);

                // Each point is packed as X then Y, 4 bytes each, and costs 8 data bytes plus the
                // 8-byte prefix.
                for (int i = 0; i != _pts.Length; ++i)
                {
                    byte[] p = new byte[sizeof(float) * 2];

                    Buffer.BlockCopy(BitConverter.GetBytes(_pts[i].X), 0, p, 0, sizeof(float));
                    Buffer.BlockCopy(BitConverter.GetBytes(_pts[i].Y), 0, p, sizeof(float), sizeof(float));

                    _ps[i] = p;

                    len += (p.Length + 8);
                }

                // Buffer for the header, fill mode, types and all points.
                byte[] ret = ew.AllocateMemory(len, otherLenPs);

                ew.SetRunningOffset(0);

                // Header with the path tag and page number twice.
                ew.WriteHeader(ret, typeManuallyReplaceGraphicsPath, len, otherLenPs, m_parent.GfxPage, m_parent.GfxPage);

                ew.SetRunningOffset(20);

                // Fill mode element first.
                ew.WriteDataElement(_fill, ret, typeManuallyReplaceGraphicsPath_FillMode);
                // Path types element next.
                ew.WriteDataElement(m_path.PathTypes, ret, typeManuallyReplaceGraphicsPath_PathTypes);
                // Then one element per point, in path order.
                foreach (byte[] _p in _ps)
                    ew.WriteDataElement(_p, ret, typeManuallyReplaceGraphicsPath_Points);

                return ret;
            }

            #region IDisposable Members

            /// <summary>
            /// Disposes the held path once; exceptions are swallowed.
            /// </summary>
            public void Dispose()
            {
                // A second call returns at once.
                if (m_IsDisposing) return;

                try
                {
                    // Marked first, so a failing dispose is not retried.
                    m_IsDisposing = true;

                    if (m_path != null) m_path.Dispose();

                }
                catch
                {

                }
            }

            #endregion

        }

        /// <summary>
        /// Starts a new figure in the path and moves the current point to (x, y); after SetOpen it
        /// also marks the path as open so CloseSubPath will close it, and in direct mode records
        /// the start point.
        /// </summary>
        [Serializable]
        public class BeginNewSubPath : IGraphicalOperation
        {
            /// <summary>
            /// Start x in page units.
            /// </summary>
            private float m_x;
            /// <summary>
            /// Start y in page units.
            /// </summary>
            private float m_y;
            private TGraphics m_parent;
            /// <summary>
            /// Set only by SetOpen; not part of the binary form, which holds X and Y alone.
            /// </summary>
            bool m_so;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            int m_Index;

            /// <summary>
            /// The open flag starts false, so only SetOpen makes this operation open the path.
            /// </summary>
            public BeginNewSubPath(TGraphics Parent, float x, float y)
            {
                m_parent = Parent;
                m_x = x;
                m_y = y;
            }
            #region IGraphicalBlock Members

            /// <summary>
            /// Runs with zero offsets.
            /// </summary>
            public bool Execute()
            {
                return Execute(0.0f, 0.0f);
            }
            /// <summary>
            /// Starts a figure, then moves the caret; the order means the next segment begins a new
            /// figure at the new point.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                if (!m_parent.IsWrapper)
                {
                    // StartFigure keeps earlier figures in the path but stops the next segment
                    // from joining them.
                    m_parent.GfxPath.StartFigure();
                    // The caret is scaled like MoveCaret's, while the path start below stays
                    // unscaled.
                    m_parent.PointX = (m_x + OffsetX) * m_parent.GetScale();
                    m_parent.PointY = (m_y + OffsetY) * m_parent.GetScale();
                    if (m_so)
                    {
                        // Start point kept in page units plus offset.
                        m_parent.PathBeginX = m_x + OffsetX;
                        m_parent.PathBeginY = m_y + OffsetY;
                        m_parent.IsPathOpen = true;
                    }
                    return true;
                }
                else
                {
                    // Wrapper mode needs both parents.
                    if (m_WrappingParent == null || m_parent == null) return false;

                    // The figure starts in the wrapper's path.
                    m_WrappingParent.GfxPath.StartFigure();
                    // The wrapper's caret moves, scaled by the TGraphics scale.
                    m_WrappingParent.PointX = (m_x + OffsetX) * m_parent.GetScale();
                    m_WrappingParent.PointY = (m_y + OffsetY) * m_parent.GetScale();
                    // In wrapper mode only the open flag is set, on the TGraphics; no start point
                    // is recorded.
                    if (m_so) m_parent.IsPathOpen = true;
                    return true;
                }

            }

            /// <summary>
            /// Set by AddOperatorToList.
            /// </summary>
            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            /// <summary>
            /// Set by AddToWrapperOperationsList.
            /// </summary>
            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }

            /// <summary>
            /// Sets this operation to self-close upon the next invocation of <code>StrokePath</code>
            /// </summary>
            public void SetOpen()
            {
                // Once set, every later run marks the path as open.
                m_so = true;
            }

            /// <summary>
            /// Gets the base line X-axis position of the new subpath
            /// </summary>
            public float X
            {
                get { return m_x; }
            }
            /// <summary>
            /// Gets the base line Y-axis position of the new subpath
            /// </summary>
            public float Y
            {
                get { return m_y; }
            }

            #endregion

            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // Shape group, stored with the wrapper's operations.
                    return EnumOperationGroupType.GeomtricalGraphicalElemts;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }
            #endregion

            #region ISaveable Members

            /// <summary>
            /// Two float elements for the start point; the open flag is not written.
            /// </summary>
            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                byte[] _x = BitConverter.GetBytes(m_x);
                byte[] _y = BitConverter.GetBytes(m_y);

                // Body length for two elements.
                int len = ew.GetExpectedBufferLength(new byte[][] { _x, _y });

                byte[] ret = ew.AllocateMemory(len, 0);

                ew.SetRunningOffset(0);

                // Header with the subpath tag and page number twice.
                ew.WriteHeader(ret, typeBeginNewSubPath, len, 0, m_parent.GfxPage, m_parent.GfxPage);

                ew.SetRunningOffset(20);

                // Each coordinate has its own tag.
                ew.WriteDataElement(_x, ret, typeBeginNewSubPath_X);
                ew.WriteDataElement(_y, ret, typeBeginNewSubPath_Y);

                return ret;
            }

            /// <summary>
            /// Whole-buffer overload.
            /// </summary>
            internal static BeginNewSubPath FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// Both coordinates required, or null; the loaded operation starts with its open flag
            /// off.
            /// </summary>
            internal static BeginNewSubPath FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {
                // Header size check.
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typeBeginNewSubPath) return null;

                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Page slots must agree.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Page must be registered.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                // End of the body.
                int mainLen = Start + 20 + BitConverter.ToInt32(Buffer, Start + 4);

                float? _x = null;
                float? _y = null;

                TGraphics parent;

                int loopRunningOffset = Start + 20;

                int len;
                int typeOfNext;
                bool breakLoop = false;
                // Element scan.
                while (loopRunningOffset < mainLen)
                {

                    len = 0;
                    // Bounds check first.
                    if (!IsElementInRange(Buffer, loopRunningOffset, mainLen)) break;
                    typeOfNext = BitConverter.ToInt32(Buffer, loopRunningOffset);

                    switch (typeOfNext)
                    {
                        // Zero tag stops.
                        case 0:
                            breakLoop = true;
                            break;
                        case typeBeginNewSubPath_X:
                            // Start x.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _x = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        case typeBeginNewSubPath_Y:
                            // Start y.
                            if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                _y = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                            break;
                        default:
                            // Unknown elements are skipped.
                            len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4);
                            break;
                    }

                    if (breakLoop) break;

                    // Advance.
                    loopRunningOffset += (len + 8);
                }


                // Page lookup under the lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }

                // Both coordinates required.
                if (_x.HasValue && _y.HasValue)
                    return new BeginNewSubPath(parent, Convert.ToSingle(_x), Convert.ToSingle(_y));
                return null;
            }

            #endregion

        }

        /// <summary>
        /// Closes the current figure back to its start, only when the relevant open flag is set,
        /// and then clears that flag.
        /// </summary>
        [Serializable]
        public class CloseSubPath : IGraphicalOperation
        {
            TGraphics m_parent;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            int m_Index;

            /// <summary>
            /// Only the parent is needed.
            /// </summary>
            public CloseSubPath(TGraphics Parent)
            {
                m_parent = Parent;
            }
            #region IGraphicalBlock Members

            /// <summary>
            /// Picks both the flag and the path by mode and by whether this is the first run.
            /// </summary>
            public bool Execute()
            {
                if (!m_parent.IsWrapper)
                {
                    // The figure is closed only if a BeginNewSubPath marked the path open;
                    // otherwise it is left as is.
                    if (m_parent.IsPathOpen)
                        m_parent.GfxPath.CloseFigure();
                    // The flag is cleared either way, so a second close has no effect.
                    m_parent.IsPathOpen = false;
                    return true;
                }
                else
                {
                    // Wrapper mode needs both parents.
                    if (m_parent == null || m_WrappingParent == null) return false;
                    // Before AlreadyExecutedOnce is set, the TGraphics flag decides; afterwards
                    // the wrapper's own copy of the flag does.
                    if (!AlreadyExecutedOnce)
                    {
                        // The TGraphics flag governs the first run, but the close is applied to
                        // the wrapper's path.
                        if (m_parent.IsPathOpen)
                            m_WrappingParent.GfxPath.CloseFigure();
                        m_parent.IsPathOpen = false;
                    }
                    else
                    {
                        // On later runs the wrapper's snapshot of the flag is used and cleared.
                        if (m_WrappingParent.IsPathOpen)
                            m_WrappingParent.GfxPath.CloseFigure();
                        m_WrappingParent.IsPathOpen = false;
                    }

                    return true;
                }
            }

            /// <summary>
            /// Offsets do not affect closing.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                return Execute();
            }

            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }


            #endregion

            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // NotRelevant, so in wrapper mode it runs at recording time and is not stored
                    // with the wrapper's operations.
                    return EnumOperationGroupType.NotRelevant;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }
            #endregion


            #region ISaveable Members

            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                // Header only.
                byte[] ret = ew.AllocateMemory(0, 0);

                ew.SetRunningOffset(0);

                // Tag and page number twice.
                ew.WriteHeader(ret, typeCloseSubPath, 0, 0, m_parent.GfxPage, m_parent.GfxPage);

                return ret;
            }

            /// <summary>
            /// Whole-buffer overload.
            /// </summary>
            internal static CloseSubPath FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// Only the header is checked.
            /// </summary>
            internal static CloseSubPath FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {
                // Header size check.
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typeCloseSubPath) return null;

                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Page slots must agree.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Page must be registered.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                TGraphics parent;

                // Page lookup under the lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }


                return new CloseSubPath(parent);

            }

            #endregion

        }

        /// <summary>
        /// Fills the current path with the non-zero winding rule, using the running pen's brush if
        /// it has one and a solid non-stroking colour otherwise, then empties the path. Its group
        /// is Path, so in wrapper mode it ends the current wrapper and is not run at recording
        /// time.
        /// </summary>
        [Serializable]
        public class FillPathNonZero : IGraphicalOperation
        {
            /// <summary>
            /// Owner whose Graphics is drawn on in both modes.
            /// </summary>
            TGraphics m_parent;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            /// <summary>
            /// Alpha blending.
            /// </summary>
            float? m_fillAlpha;
            int m_Index;

            /// <summary>
            /// Without alpha the fill colour is used with its own alpha.
            /// </summary>
            public FillPathNonZero(TGraphics Parent)
            {
                m_parent = Parent;
                m_fillAlpha = null;
            }

            /// <summary>
            /// fillAlpha is a fraction: 1 is opaque, 0 is fully transparent.
            /// </summary>
            public FillPathNonZero(TGraphics Parent, float fillAlpha)
            {
                m_parent = Parent;
                m_fillAlpha = fillAlpha;
            }

            #region IGraphicalBlock Members

            /// <summary>
            /// Runs with zero offsets.
            /// </summary>
            public bool Execute()
            {
                return Execute(0.0f, 0.0f);
            }

            /// <summary>
            /// Brush adjustment and fill; b holds whichever brush was created so the finally block
            /// can dispose it.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                Brush b = null;
                // Here the first block handles wrapper mode, the reverse of the branch order in
                // FillPathEvenOdd.
                if (m_parent.IsWrapper)
                {
                    try
                    {
                        if (m_WrappingParent == null || m_parent == null) return false;
                        // Drawing always goes to the TGraphics's Graphics; the wrapper supplies
                        // only the path, state, pen and colours.
                        Graphics g = m_parent.Gfx;
                        // High quality for the fill; the settings are put back at the end.
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        g.CompositingQuality = CompositingQuality.HighQuality;
                        // The fill mode is set on each run because GraphicsPath.Reset also sets it
                        // back to Alternate.
                        m_WrappingParent.GfxPath.FillMode = FillMode.Winding;
                        // The clip becomes the wrapper state's clipping region, which
                        // SetClippingPathNonZero narrows.
                        m_parent.Gfx.SetClip(m_WrappingParent.GState.ClippingRegion, CombineMode.Replace);
                        // No brush on the pen means a solid fill in the non-stroking colour.
                        if (m_WrappingParent.RunningPen.Brush == null)
                        {
                            Color fillColor;


                            // An alpha of 0.5 gives 127 after truncation; values above 1 or below
                            // 0 make Color.FromArgb throw, which the catch turns into false.
                            if (m_fillAlpha.HasValue)
                                fillColor = Color.FromArgb(
                                    (int)(m_fillAlpha.Value * 255),
                                    m_WrappingParent.NonStrokingColor.R,
                                    m_WrappingParent.NonStrokingColor.G,
                                    m_WrappingParent.NonStrokingColor.B
                                    );
                            else
                                fillColor = m_WrappingParent.NonStrokingColor;

                            // The brush is assigned to b so the finally block disposes it.
                            g.FillPath(b = new SolidBrush(fillColor), m_WrappingParent.GfxPath);
                        }
                        else
                        {
                            // ToBrush gets the path so it can build a GDI+ brush for it; the
                            // branches below shift and scale that brush to match the path's device
                            // coordinates.
                            b = m_WrappingParent.RunningPen.Brush.ToBrush(m_WrappingParent.GfxPath);
                            float RealScale = m_parent.GetScale();
                            if (b is PathGradientBrush)
                            {
                                PathGradientBrush pgb = b as PathGradientBrush;

                                // The gradient centre is moved like the path points: (centre +
                                // offset) * scale.
                                pgb.CenterPoint = new PointF((pgb.CenterPoint.X + OffsetX) * RealScale, (pgb.CenterPoint.Y + OffsetY) * RealScale);
                                g.FillPath(b, m_WrappingParent.GfxPath);
                            }
                            else
                            {
                                if (b is TextureBrush)
                                {

                                    TextureBrush tb = b as TextureBrush;
                                    // Append order means translate first and scale second, the
                                    // same order used for path coordinates.
                                    tb.TranslateTransform(OffsetX, OffsetY, MatrixOrder.Append);
                                    tb.ScaleTransform(RealScale, RealScale, MatrixOrder.Append);
                                    g.FillPath(b, m_WrappingParent.GfxPath);
                                }
                                else
                                {
                                    if (b is LinearGradientBrush)
                                    {
                                        LinearGradientBrush initial = b as LinearGradientBrush;

                                        // A new two-colour gradient spanning the path bounds at
                                        // angle 0 is built and given the original's transform; the
                                        // original brush is still disposed in finally.
                                        using (LinearGradientBrush lgb = new LinearGradientBrush(m_WrappingParent.GfxPath.GetBounds(), initial.LinearColors[0], initial.LinearColors[1], 0, false))
                                        {
                                            lgb.Transform = initial.Transform;
                                            lgb.TranslateTransform(OffsetX, OffsetY, MatrixOrder.Append);
                                            lgb.ScaleTransform(RealScale, RealScale, MatrixOrder.Append);
                                            g.FillPath(lgb, m_WrappingParent.GfxPath);
                                        }
                                    }
                                    else
                                        g.FillPath(b, m_WrappingParent.GfxPath);
                                }
                            }

                        }

                        // The path is emptied after filling, so the next operation starts from an
                        // empty path.
                        m_WrappingParent.GfxPath.CloseFigure();
                        m_WrappingParent.GfxPath.Reset();
                        // Quality settings go back to defaults so later drawing on this Graphics
                        // is unaffected.
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                        g.CompositingQuality = CompositingQuality.Default;

                        // True once the fill has been drawn.
                        return true;
                    }
                    catch (Exception ex1)
                    {
                        // Any exception, including an out-of-range alpha, ends the fill with
                        // false; the path is then not reset.
                        return false;
                    }
                    finally
                    {
                        // Disposes the created brush even when drawing failed.
                        if (b != null) b.Dispose();
                    }
                }
                else
                {


                    try
                    {
                        // Direct mode draws only when the target bounds meet the running bounds
                        // gathered from shapes; otherwise the path is left as is and true is still
                        // returned. Rectangles that only touch along an edge do not count as
                        // meeting.
                        if (m_parent.CheckIntersection())
                        {
                            Graphics g = m_parent.Gfx;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.CompositingQuality = CompositingQuality.HighQuality;
                            // Winding rule set on each run, as in wrapper mode.
                            m_parent.GfxPath.FillMode = FillMode.Winding;
                            // The clip becomes the TGraphics state's clipping region.
                            m_parent.Gfx.SetClip(m_parent.GState.ClippingRegion, CombineMode.Replace);
                            if (m_parent.RunningPen.Brush == null)
                            {
                                Color fillColor;


                                // Alpha is applied to the colour's red, green and blue, as in
                                // wrapper mode.
                                if (m_fillAlpha.HasValue)
                                    fillColor = Color.FromArgb(
                                        (int)(m_fillAlpha.Value * 255),
                                        m_parent.NonStrokingColor.R,
                                        m_parent.NonStrokingColor.G,
                                        m_parent.NonStrokingColor.B
                                        );
                                else
                                    fillColor = m_parent.NonStrokingColor;

                                g.FillPath(b = new SolidBrush(fillColor), m_parent.GfxPath);
                            }
                            else
                            {
                                // Brush built for the TGraphics path.
                                b = m_parent.RunningPen.Brush.ToBrush(m_parent.GfxPath);
                                float RealScale = m_parent.GetScale();
                                if (b is PathGradientBrush)
                                {
                                    PathGradientBrush pgb = b as PathGradientBrush;

                                    // Centre shifted and scaled like the path.
                                    pgb.CenterPoint = new PointF((pgb.CenterPoint.X + OffsetX) * RealScale, (pgb.CenterPoint.Y + OffsetY) * RealScale);
                                }
                                else
                                {
                                    if (b is TextureBrush)
                                    {

                                        TextureBrush tb = b as TextureBrush;
                                        // Translate first, then scale.
                                        tb.TranslateTransform(OffsetX, OffsetY, MatrixOrder.Append);
                                        tb.ScaleTransform(RealScale, RealScale, MatrixOrder.Append);
                                    }
                                    else
                                    {
                                        if (b is LinearGradientBrush)
                                        {
                                            LinearGradientBrush lgb = b as LinearGradientBrush;

                                            // Here the linear gradient brush itself is adjusted,
                                            // rather than rebuilt as in wrapper mode.
                                            lgb.TranslateTransform(OffsetX, OffsetY, MatrixOrder.Append);
                                            lgb.ScaleTransform(RealScale, RealScale, MatrixOrder.Append);
                                        }
                                    }
                                }
                                // One fill call for every brush kind in direct mode.
                                g.FillPath(b, m_parent.GfxPath);
                            }

                            // Path emptied only after drawing.
                            m_parent.GfxPath.CloseFigure();
                            m_parent.GfxPath.Reset();
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                            g.CompositingQuality = CompositingQuality.Default;
                        }
                        // True also when the bounds test skipped drawing.
                        return true;
                    }
                    catch (Exception ex1)
                    {
                        // Exceptions end the fill with false.
                        return false;
                    }
                    finally
                    {
                        // The brush is disposed in every case.
                        if (b != null) b.Dispose();
                    }
                }
            }


            /// <summary>
            /// Set by AddOperatorToList.
            /// </summary>
            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            /// <summary>
            /// Set by AddToWrapperOperationsList; the wrapper branch returns false without it.
            /// </summary>
            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }


            #endregion
            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // Path group: in wrapper mode it is stored, the next operation starts a new
                    // wrapper, and it does not run at recording time.
                    return EnumOperationGroupType.Path;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }
            #endregion
            #region ISaveable Members

            /// <summary>
            /// One alpha element; an absent alpha is written as a zero-length element, which
            /// FromArray reads back as no alpha.
            /// </summary>
            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                // Four bytes for a set alpha, none otherwise.
                byte[] _alpha = m_fillAlpha.HasValue ? BitConverter.GetBytes(m_fillAlpha.Value) : new byte[0];

                // Buffer for the header plus the alpha element.
                byte[] ret = ew.AllocateMemory(ew.GetExpectedBufferLength(new byte[][] { _alpha }), 0);

                ew.SetRunningOffset(0);

                // Body length is the allocated size less the 20-byte header.
                ew.WriteHeader(ret, typeFillPathNonZero, ret.Length - 20, 0, m_parent.GfxPage, m_parent.GfxPage);

                // The alpha element follows the header.
                ew.WriteDataElement(_alpha, ret, typeFillPathNonZero_Alpha);

                return ret;
            }

            /// <summary>
            /// Whole-buffer overload.
            /// </summary>
            internal static FillPathNonZero FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// Returns an operation whenever the header checks pass; the alpha is optional.
            /// </summary>
            internal static FillPathNonZero FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {
                // Header size check.
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typeFillPathNonZero) return null;

                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Page slots must agree.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Page must be registered.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;
                TGraphics parent;
                // Page lookup under the lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }

                // End of the body.
                int mainLen = Start + 20 + BitConverter.ToInt32(Buffer, Start + 4);

                // Null unless a non-empty alpha element is read.
                float? alpha = null;

                int loopRunningOffset = Start + 20;


                int len;
                int typeOfNext;
                bool breakLoop = false;
                // Element scan.
                while (loopRunningOffset < mainLen)
                {

                    len = 0;
                    // Bounds check first.
                    if (!IsElementInRange(Buffer, loopRunningOffset, mainLen)) break;
                    typeOfNext = BitConverter.ToInt32(Buffer, loopRunningOffset);

                    switch (typeOfNext)
                    {
                        case 0:
                            // Zero tag stops.
                            breakLoop = true;
                            break;
                        case typeFillPathNonZero_Alpha:
                            {
                                // A four-byte alpha element sets the fraction.
                                if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                    alpha = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                                break;
                            }
                        default:
                            // Unknown elements are skipped.
                            len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4);
                            break;

                    }

                    if (breakLoop) break;

                    // Advance.
                    loopRunningOffset += (len + 8);
                }

                FillPathNonZero ret = new FillPathNonZero(parent);
                // The field is set directly so that null survives; the constructor that takes a
                // float cannot express a missing alpha.
                ret.m_fillAlpha = alpha;
                return ret;

            }
            #endregion

        }

        /// <summary>
        /// Fills the current path with the even-odd rule, using the running pen's brush or a solid
        /// non-stroking colour, then empties the path; Path group, so it ends the current wrapper.
        /// </summary>
        [Serializable]
        public class FillPathEvenOdd : IGraphicalOperation
        {
            /// <summary>
            /// Owner whose Graphics is drawn on in both modes.
            /// </summary>
            TGraphics m_parent;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;

            /// <summary>
            /// Optional fill alpha as a fraction from 0 to 1.
            /// </summary>
            float? m_fillAlpha;
            int m_Index;

            /// <summary>
            /// Without alpha the colour's own alpha is used.
            /// </summary>
            public FillPathEvenOdd(TGraphics Parent)
            {
                m_parent = Parent;
                m_fillAlpha = null;
            }

            /// <summary>
            /// 1 is opaque, 0 fully transparent.
            /// </summary>
            public FillPathEvenOdd(TGraphics Parent, float fillAlpha)
            {
                m_parent = Parent;
                m_fillAlpha = fillAlpha;
            }

            #region IGraphicalBlock Members

            /// <summary>
            /// Runs with zero offsets.
            /// </summary>
            public bool Execute()
            {
                return Execute(0.0f, 0.0f);
            }

            /// <summary>
            /// Same flow as FillPathNonZero with the Alternate fill mode, and without closing the
            /// figure before the reset.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                Brush b = null;
                // Here the first block is direct mode, guarded by CheckIntersection; the second
                // handles wrappers.
                if (!m_parent.IsWrapper)
                {
                    try
                    {
                        // Draws only if the target bounds meet the running bounds; otherwise the
                        // path is kept and true is returned.
                        if (m_parent.CheckIntersection())
                        {
                            Graphics g = m_parent.Gfx;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.CompositingQuality = CompositingQuality.HighQuality;
                            // Alternate is GDI+'s even-odd rule: areas covered an even number of
                            // times by the path are left unfilled.
                            m_parent.GfxPath.FillMode = FillMode.Alternate;
                            // The clip becomes the TGraphics state's clipping region.
                            m_parent.Gfx.SetClip(m_parent.GState.ClippingRegion, CombineMode.Replace);
                            if (m_parent.RunningPen.Brush == null)
                            {
                                Color fillColor;

                                // 0.5 becomes alpha 127; values outside 0 to 1 make Color.FromArgb
                                // throw, which the catch turns into false.
                                if (m_fillAlpha.HasValue)
                                    fillColor = Color.FromArgb(
                                        (int)(m_fillAlpha.Value * 255),
                                        m_parent.NonStrokingColor.R,
                                        m_parent.NonStrokingColor.G,
                                        m_parent.NonStrokingColor.B
                                        );
                                else
                                    fillColor = m_parent.NonStrokingColor;

                                // Brush assigned to b so that finally disposes it.
                                g.FillPath(b = new SolidBrush(fillColor), m_parent.GfxPath);
                            }
                            else
                            {
                                // Brush built for the current path.
                                b = m_parent.RunningPen.Brush.ToBrush(m_parent.GfxPath);
                                float RealScale = m_parent.GetScale();
                                if (b is PathGradientBrush)
                                {
                                    PathGradientBrush pgb = b as PathGradientBrush;

                                    // Centre shifted and scaled like the path points.
                                    pgb.CenterPoint = new PointF((pgb.CenterPoint.X + OffsetX) * RealScale, (pgb.CenterPoint.Y + OffsetY) * RealScale);
                                }
                                else
                                {
                                    if (b is TextureBrush)
                                    {

                                        TextureBrush tb = b as TextureBrush;
                                        // Translate first, then scale.
                                        tb.TranslateTransform(OffsetX, OffsetY, MatrixOrder.Append);
                                        tb.ScaleTransform(RealScale, RealScale, MatrixOrder.Append);
                                    }
                                    else
                                    {
                                        if (b is LinearGradientBrush)
                                        {
                                            LinearGradientBrush lgb = b as LinearGradientBrush;

                                            // The linear gradient brush is adjusted in place.
                                            lgb.TranslateTransform(OffsetX, OffsetY, MatrixOrder.Append);
                                            lgb.ScaleTransform(RealScale, RealScale, MatrixOrder.Append);
                                        }
                                    }
                                }
                                // One fill call for every brush kind.
                                g.FillPath(b, m_parent.GfxPath);
                            }

                            // Empties the path after drawing.
                            m_parent.GfxPath.Reset();
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                            g.CompositingQuality = CompositingQuality.Default;

                        }
                        // True also when the bounds test skipped drawing.
                        return true;
                    }
                    catch (Exception ex1)
                    {
                        // Exceptions end the fill with false.
                        return false;
                    }
                    finally
                    {
                        // The created brush is always disposed.
                        if (b != null) b.Dispose();
                    }
                }
                else
                {


                    try
                    {
                        // Wrapper mode needs both parents.
                        if (m_parent == null || m_WrappingParent == null) return false;

                        // The TGraphics Graphics is drawn on with the wrapper's path, state, pen
                        // and colours.
                        Graphics g = m_parent.Gfx;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        g.CompositingQuality = CompositingQuality.HighQuality;
                        // Even-odd rule on the wrapper's path.
                        m_WrappingParent.GfxPath.FillMode = FillMode.Alternate;
                        // The clip becomes the wrapper state's clipping region.
                        m_parent.Gfx.SetClip(m_WrappingParent.GState.ClippingRegion, CombineMode.Replace);
                        // No brush on the wrapper's pen means a solid fill.
                        if (m_WrappingParent.RunningPen.Brush == null)
                        {
                            Color fillColor;

                            // Alpha applied to the wrapper's non-stroking colour.
                            if (m_fillAlpha.HasValue)
                                fillColor = Color.FromArgb(
                                    (int)(m_fillAlpha.Value * 255),
                                    m_WrappingParent.NonStrokingColor.R,
                                    m_WrappingParent.NonStrokingColor.G,
                                    m_WrappingParent.NonStrokingColor.B
                                    );
                            else
                                fillColor = m_WrappingParent.NonStrokingColor;

                            // Brush assigned to b for disposal.
                            g.FillPath(b = new SolidBrush(fillColor), m_WrappingParent.GfxPath);
                        }
                        else
                        {
                            // Brush built for the wrapper's path.
                            b = m_WrappingParent.RunningPen.Brush.ToBrush(m_WrappingParent.GfxPath);
                            float RealScale = m_parent.GetScale();
                            if (b is PathGradientBrush)
                            {
                                PathGradientBrush pgb = b as PathGradientBrush;

                                // Centre shifted and scaled.
                                pgb.CenterPoint = new PointF((pgb.CenterPoint.X + OffsetX) * RealScale, (pgb.CenterPoint.Y + OffsetY) * RealScale);
                            }
                            else
                            {
                                if (b is TextureBrush)
                                {

                                    TextureBrush tb = b as TextureBrush;
                                    // Translate first, then scale.
                                    tb.TranslateTransform(OffsetX, OffsetY, MatrixOrder.Append);
                                    tb.ScaleTransform(RealScale, RealScale, MatrixOrder.Append);
                                }
                                else
                                {
                                    if (b is LinearGradientBrush)
                                    {
                                        LinearGradientBrush lgb = b as LinearGradientBrush;

                                        // The linear gradient brush is adjusted in place, unlike
                                        // FillPathNonZero's wrapper branch, which rebuilds it.
                                        lgb.TranslateTransform(OffsetX, OffsetY, MatrixOrder.Append);
                                        lgb.ScaleTransform(RealScale, RealScale, MatrixOrder.Append);
                                    }
                                }
                            }
                            // One fill call for every brush kind.
                            g.FillPath(b, m_WrappingParent.GfxPath);
                        }

                        // The wrapper's path is emptied after filling.
                        m_WrappingParent.GfxPath.Reset();
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                        g.CompositingQuality = CompositingQuality.Default;

                        // True after drawing.
                        return true;
                    }
                    catch (Exception ex1)
                    {
                        // Exceptions end the fill with false.
                        return false;
                    }
                    finally
                    {
                        // The created brush is always disposed.
                        if (b != null) b.Dispose();
                    }
                }
            }
            /// <summary>
            /// Set by AddOperatorToList.
            /// </summary>
            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            /// <summary>
            /// Set by AddToWrapperOperationsList.
            /// </summary>
            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }

            #endregion

            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // Path group: stored, ends the wrapper, and does not run at recording time.
                    return EnumOperationGroupType.Path;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }
            #endregion


            #region ISaveable Members

            /// <summary>
            /// One alpha element, zero-length when no alpha is set.
            /// </summary>
            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                // Four bytes for a set alpha, none otherwise.
                byte[] _alpha = m_fillAlpha.HasValue ? BitConverter.GetBytes(m_fillAlpha.Value) : new byte[0];

                // Buffer for the header plus the alpha element.
                byte[] ret = ew.AllocateMemory(ew.GetExpectedBufferLength(new byte[][] { _alpha }), 0);

                ew.SetRunningOffset(0);

                // Body length is the buffer size less the 20-byte header.
                ew.WriteHeader(ret, typeFillPathEvenOdd, ret.Length - 20, 0, m_parent.GfxPage, m_parent.GfxPage);

                // The alpha element follows the header.
                ew.WriteDataElement(_alpha, ret, typeFillPathEvenOdd_Alpha);

                return ret;
            }

            /// <summary>
            /// Whole-buffer overload.
            /// </summary>
            internal static FillPathEvenOdd FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// Returns an operation whenever the header checks pass; the alpha is optional.
            /// </summary>
            internal static FillPathEvenOdd FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {
                // Header size check.
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typeFillPathEvenOdd) return null;

                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Page slots must agree.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Page must be registered.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                TGraphics parent;

                // Page lookup under the lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }

                // End of the body.
                int mainLen = Start + 20 + BitConverter.ToInt32(Buffer, Start + 4);

                // Null unless a non-empty alpha element is read.
                float? alpha = null;

                int loopRunningOffset = Start + 20;


                int len;
                int typeOfNext;
                bool breakLoop = false;
                // Element scan.
                while (loopRunningOffset < mainLen)
                {

                    len = 0;
                    // Bounds check first.
                    if (!IsElementInRange(Buffer, loopRunningOffset, mainLen)) break;
                    typeOfNext = BitConverter.ToInt32(Buffer, loopRunningOffset);

                    switch (typeOfNext)
                    {
                        case 0:
                            // Zero tag stops.
                            breakLoop = true;
                            break;
                        case typeFillPathEvenOdd_Alpha:
                            {
                                // A four-byte alpha element sets the fraction.
                                if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                    alpha = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                                break;
                            }
                        default:
                            // Unknown elements are skipped.
                            len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4);
                            break;

                    }

                    if (breakLoop) break;

                    // Advance.
                    loopRunningOffset += (len + 8);
                }

                FillPathEvenOdd ret = new FillPathEvenOdd(parent);
                // Set directly so that a missing alpha stays null.
                ret.m_fillAlpha = alpha;
                return ret;
            }

            #endregion

        }

        /// <summary>
        /// Draws the current path with a pen built from the running pen, the current scale and the
        /// stroking colour, with an optional alpha override, then empties the path; Path group, so
        /// it ends the current wrapper.
        /// </summary>
        [Serializable]
        public class StrokePath : IGraphicalOperation
        {
            /// <summary>
            /// Owner whose Graphics is drawn on in both modes.
            /// </summary>
            TGraphics m_parent;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            int m_Index;
            /// <summary>
            /// For transparency
            /// </summary>
            float? m_strokeAlpha;

            /// <summary>
            /// Without alpha the stroking colour's own alpha is used.
            /// </summary>
            public StrokePath(TGraphics Parent)
            {
                m_parent = Parent;
                m_strokeAlpha = null;
            }

            /// <summary>
            /// strokeAlpha is a fraction from 0 to 1.
            /// </summary>
            public StrokePath(TGraphics Parent, float strokeAlpha)
            {
                m_parent = Parent;
                m_strokeAlpha = strokeAlpha;
            }
            #region IGraphicalBlock Members

            /// <summary>
            /// Picks the path, state and pen by mode, builds a pen, draws, and empties the path.
            /// </summary>
            public bool Execute()
            {
                if (!m_parent.IsWrapper)
                {


                    // Graphics is taken before the try so that the quality settings can be
                    // restored after drawing.
                    Graphics g = m_parent.Gfx;
                    Pen p = null;
                    try
                    {
                        // Draws only when the target bounds meet the running bounds.
                        if (m_parent.CheckIntersection())
                        {
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.CompositingQuality = CompositingQuality.HighQuality;
                            // The clip becomes the TGraphics state's clipping region.
                            g.SetClip(m_parent.GState.ClippingRegion, CombineMode.Replace);

                            Color strokeColor;

                            // 0.5 gives alpha 127; values outside 0 to 1 make Color.FromArgb throw
                            // and the method returns false.
                            if (m_strokeAlpha.HasValue)
                                strokeColor = Color.FromArgb(
                                    (int)(m_strokeAlpha.Value * 255),
                                    m_parent.StrokingColor.R,
                                    m_parent.StrokingColor.G,
                                    m_parent.StrokingColor.B
                                    );
                            else
                                strokeColor = m_parent.StrokingColor;

                            // ToPen builds a GDI+ Pen from the running pen for this path and
                            // scale; the using block disposes it and finally disposes it again.
                            using (p = m_parent.RunningPen.ToPen(m_parent.GfxPath, m_parent.GetScale(), strokeColor))
                            {
                                // Custom dash styles are drawn with the stock Dash style.
                                if (p.DashStyle == DashStyle.Custom)
                                    p.DashStyle = DashStyle.Dash;

                                // Stroke of the whole path, including every figure started since
                                // the last reset.
                                g.DrawPath(p, m_parent.GfxPath);
                            }
                        }
                        // In direct mode the path is emptied even when the bounds test skipped
                        // drawing.
                        m_parent.GfxPath.Reset();
                        if (g != null)
                        {
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                            g.CompositingQuality = CompositingQuality.Default;
                        }
                        // True whether or not anything was drawn.
                        return true;
                    }
                    catch (Exception ex1)
                    {
                        // Exceptions end the stroke with false.
                        return false;
                    }
                    finally
                    {
                        if (p != null) p.Dispose();
                    }
                }
                else
                {
                    // The TGraphics Graphics is drawn on with the wrapper's path and pen.
                    Graphics g = m_parent.Gfx;
                    Pen p = null;
                    try
                    {
                        // Wrapper mode needs both parents.
                        if (m_parent == null || m_WrappingParent == null) return false;

                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        g.CompositingQuality = CompositingQuality.HighQuality;

                        // The clip becomes the wrapper state's clipping region.
                        g.SetClip(m_WrappingParent.GState.ClippingRegion, CombineMode.Replace);
                        Color strokeColor;

                        // Alpha applied to the wrapper's stroking colour.
                        if (m_strokeAlpha.HasValue)
                            strokeColor = Color.FromArgb(
                                (int)(m_strokeAlpha.Value * 255),
                                m_WrappingParent.StrokingColor.R,
                                m_WrappingParent.StrokingColor.G,
                                m_WrappingParent.StrokingColor.B
                                );
                        else
                            strokeColor = m_WrappingParent.StrokingColor;

                        // Pen built from the wrapper's running pen, with the TGraphics scale.
                        using (p = m_WrappingParent.RunningPen.ToPen(m_WrappingParent.GfxPath, m_parent.GetScale(), strokeColor))
                        {
                            // Custom dash replaced by the stock Dash style.
                            if (p.DashStyle == DashStyle.Custom)
                                p.DashStyle = DashStyle.Dash;

                            g.DrawPath(p, m_WrappingParent.GfxPath);
                        }
                        // The wrapper's path is emptied after stroking.
                        m_WrappingParent.GfxPath.Reset();


                        // Quality settings reset for later drawing.
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                        g.CompositingQuality = CompositingQuality.Default;
                        return true;
                    }
                    catch (Exception ex1)
                    {
                        // Exceptions end the stroke with false.
                        return false;
                    }
                    finally
                    {
                        if (p != null) p.Dispose();
                    }
                }
            }

            /// <summary>
            /// Offsets are not used here; the path already holds offset coordinates.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                return Execute();
            }

            /// <summary>
            /// Set by AddOperatorToList.
            /// </summary>
            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            /// <summary>
            /// Set by AddToWrapperOperationsList.
            /// </summary>
            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }


            #endregion

            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // Path group: stored, ends the wrapper, and does not run at recording time.
                    return EnumOperationGroupType.Path;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }
            #endregion

            #region ISaveable Members

            /// <summary>
            /// One alpha element, zero-length when no alpha is set.
            /// </summary>
            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                // Four bytes for a set alpha, none otherwise.
                byte[] _strokeAlpha = m_strokeAlpha.HasValue ? BitConverter.GetBytes(m_strokeAlpha.Value) : new byte[0];

                // Buffer for the header plus the alpha element.
                byte[] ret = ew.AllocateMemory(ew.GetExpectedBufferLength(new byte[][] { _strokeAlpha }), 0);

                ew.SetRunningOffset(0);

                // Body length is the buffer size less the 20-byte header.
                ew.WriteHeader(ret, typeStrokePath, ret.Length - 20, 0, m_parent.GfxPage, m_parent.GfxPage);

                // The alpha element starts after the header.
                ew.SetRunningOffset(20);

                // Alpha element tagged for stroking.
                ew.WriteDataElement(_strokeAlpha, ret, typeStrokePath_Alpha);

                return ret;
            }

            /// <summary>
            /// Whole-buffer overload.
            /// </summary>
            internal static StrokePath FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// Returns an operation whenever the header checks pass; the alpha is optional.
            /// </summary>
            internal static StrokePath FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {
                // Header size check.
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typeStrokePath) return null;

                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Page slots must agree.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Page must be registered.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                TGraphics parent;

                // Page lookup under the lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }

                // End of the body.
                int mainLen = Start + 20 + BitConverter.ToInt32(Buffer, Start + 4);

                // Null unless a non-empty alpha element is read.
                float? alpha = null;

                int loopRunningOffset = Start + 20;


                int len;
                int typeOfNext;
                bool breakLoop = false;
                // Element scan.
                while (loopRunningOffset < mainLen)
                {

                    len = 0;
                    // Bounds check first.
                    if (!IsElementInRange(Buffer, loopRunningOffset, mainLen)) break;
                    typeOfNext = BitConverter.ToInt32(Buffer, loopRunningOffset);

                    switch (typeOfNext)
                    {
                        case 0:
                            // Zero tag stops.
                            breakLoop = true;
                            break;
                        case typeStrokePath_Alpha:
                            {
                                // A four-byte alpha element sets the fraction.
                                if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                                    alpha = BitConverter.ToSingle(Buffer, loopRunningOffset + 8);
                                break;
                            }
                        default:
                            // Unknown elements are skipped.
                            len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4);
                            break;

                    }

                    if (breakLoop) break;

                    // Advance.
                    loopRunningOffset += (len + 8);
                }

                StrokePath ret = new StrokePath(parent);
                // Set directly so that a missing alpha stays null.
                ret.m_strokeAlpha = alpha;
                return ret;

            }
            #endregion

        }

        /// <summary>
        /// Closes the current figure and strokes the path by running fresh CloseSubPath and
        /// StrokePath operations with the same parents, then resets the running bounds; Path group,
        /// so it ends the current wrapper.
        /// </summary>
        [Serializable]
        public class CloseStrokePath : IGraphicalOperation
        {
            TGraphics m_parent;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            int m_Index;

            /// <summary>
            /// Only the parent is needed.
            /// </summary>
            public CloseStrokePath(TGraphics Parent)
            {
                m_parent = Parent;
            }

            #region IGraphicalBlock Members

            /// <summary>
            /// The helper operations are built new on each run, so their AlreadyExecutedOnce is
            /// false and CloseSubPath consults the TGraphics open flag.
            /// </summary>
            public bool Execute()
            {
                CloseSubPath closeSubPath = new CloseSubPath(m_parent);
                // Each helper shares this operation's wrapper, so in wrapper mode they work on the
                // wrapper's path.
                closeSubPath.SetWrappingParent(m_WrappingParent);
                closeSubPath.Execute();
                StrokePath strokePath = new StrokePath(m_parent);
                strokePath.SetWrappingParent(m_WrappingParent);
                // The stroke's success or failure is not passed on; this method reports true.
                strokePath.Execute();
                // Running bounds go back to the empty marker so the next shape starts a new box.
                m_parent.RunningBounds = new RectangleF(-1, -1, 0, 0);
                return true;
            }

            /// <summary>
            /// Offsets are not used.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                return Execute();
            }

            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }


            #endregion

            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // Path group: stored, ends the wrapper, not run at recording time.
                    return EnumOperationGroupType.Path;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }
            #endregion

            #region ISaveable Members

            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                // Header only.
                byte[] ret = ew.AllocateMemory(0, 0);

                ew.SetRunningOffset(0);

                // Tag and page number twice.
                ew.WriteHeader(ret, typeCloseStrokePath, 0, 0, m_parent.GfxPage, m_parent.GfxPage);

                return ret;
            }

            /// <summary>
            /// Whole-buffer overload.
            /// </summary>
            internal static CloseStrokePath FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// Only the header is checked.
            /// </summary>
            internal static CloseStrokePath FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {
                // Header size check.
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typeCloseStrokePath) return null;

                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Page slots must agree.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Page must be registered.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                TGraphics parent;

                // Page lookup under the lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }


                return new CloseStrokePath(parent);

            }

            #endregion

        }

        /// <summary>
        /// Ends the current path without drawing it by emptying it; Path group, so it also ends the
        /// current wrapper.
        /// </summary>
        [Serializable]
        public class EndNoStroke : IGraphicalOperation
        {
            TGraphics m_parent;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            int m_Index;

            /// <summary>
            /// Only the parent is needed.
            /// </summary>
            public EndNoStroke(TGraphics Parent)
            {
                m_parent = Parent;
            }
            #region IGraphicalBlock Members

            /// <summary>
            /// Reset drops all figures and sets the fill mode back to Alternate; the caret and the
            /// open flag are left alone.
            /// </summary>
            public bool Execute()
            {
                if (!m_parent.IsWrapper) m_parent.GfxPath.Reset();
                else
                {
                    // Wrapper mode needs both parents.
                    if (m_parent == null || m_WrappingParent == null) return false;
                    m_WrappingParent.GfxPath.Reset();
                }

                return true;
            }

            /// <summary>
            /// Offsets are not used.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                return Execute();
            }

            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }


            #endregion

            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // Path group: stored, ends the wrapper, not run at recording time.
                    return EnumOperationGroupType.Path;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }
            #endregion

            #region ISaveable Members

            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                // Header only.
                byte[] ret = ew.AllocateMemory(0, 0);

                ew.SetRunningOffset(0);

                // Tag and page number twice.
                ew.WriteHeader(ret, typeEndNoStroke, 0, 0, m_parent.GfxPage, m_parent.GfxPage);

                return ret;
            }

            /// <summary>
            /// Whole-buffer overload.
            /// </summary>
            internal static EndNoStroke FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// Only the header is checked.
            /// </summary>
            internal static EndNoStroke FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {
                // Header size check.
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typeEndNoStroke) return null;

                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Page slots must agree.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Page must be registered.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                TGraphics parent;

                // Page lookup under the lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }

                return new EndNoStroke(parent);

            }

            #endregion

        }

        /// <summary>
        /// Narrows the clipping region of the graphics state to its intersection with the current
        /// path; the path itself is kept.
        /// </summary>
        [Serializable]
        public class SetClippingPathNonZero : IGraphicalOperation
        {

            TGraphics m_parent;
            Wrapper m_WrappingParent;
            bool m_AlreadyExecutedOnce;
            int m_Index;

            /// <summary>
            /// Only the parent is needed.
            /// </summary>
            public SetClippingPathNonZero(TGraphics Parent)
            {
                m_parent = Parent;
            }

            #region IGraphicalBlock Members

            /// <summary>
            /// Intersects the clip with the TGraphics path in direct mode, or with the wrapper's
            /// path in wrapper mode.
            /// </summary>
            public bool Execute()
            {
                if (!m_parent.IsWrapper)
                {
                    // The clip can only shrink; PopGraphicsStack is the way back to a wider saved
                    // state.
                    m_parent.GState.IntersectClippingRegion(m_parent.GfxPath);
                }
                else
                {
                    // Wrapper mode needs both parents.
                    if (m_parent == null || m_WrappingParent == null) return false;
                    // Only the wrapper's state is narrowed here.
                    m_WrappingParent.GState.IntersectClippingRegion(m_WrappingParent.GfxPath);
                }

                return true;
            }

            /// <summary>
            /// Offsets are not used.
            /// </summary>
            public bool Execute(float OffsetX, float OffsetY)
            {
                return Execute();
            }

            public void SetTGraphicsParentRefrence(TGraphics parent)
            {
                m_parent = parent;
            }

            public void SetWrappingParent(Wrapper parent)
            {
                m_WrappingParent = parent;
            }

            public Wrapper GetWrappeingParent()
            {
                return m_WrappingParent;
            }


            #endregion

            #region IGraphicalOperation Members

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            public bool AlreadyExecutedOnce
            {
                get
                {
                    return m_AlreadyExecutedOnce;
                }
                set
                {
                    m_AlreadyExecutedOnce = value;
                }
            }

            public EnumOperationGroupType GroupType
            {
                get
                {
                    // Shape group; AddToWrapperOperationsList also sets AlwaysRender on the
                    // wrapper, which makes IsInBounds return true for it.
                    return EnumOperationGroupType.GeomtricalGraphicalElemts;
                }
            }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            public int Index
            {
                get
                {
                    return m_Index;
                }
                set
                {
                    m_Index = value;
                }
            }
            #endregion

            #region ISaveable Members

            public byte[] ToArray()
            {
                ElementWriter ew = new ElementWriter();

                // Header only.
                byte[] ret = ew.AllocateMemory(0, 0);

                ew.SetRunningOffset(0);

                // Tag and page number twice.
                ew.WriteHeader(ret, typeSetClippingPathNonZero, 0, 0, m_parent.GfxPage, m_parent.GfxPage);

                return ret;
            }

            /// <summary>
            /// Whole-buffer overload.
            /// </summary>
            internal static SetClippingPathNonZero FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
            {
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            /// <summary>
            /// Only the header is checked.
            /// </summary>
            internal static SetClippingPathNonZero FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
            {
                // Header size check.
                if (Buffer == null || Count < 20) return null;

                if (BitConverter.ToInt32(Buffer, Start) != typeSetClippingPathNonZero) return null;

                int rpage = BitConverter.ToInt32(Buffer, Start + 12);

                int wpage = BitConverter.ToInt32(Buffer, Start + 16);

                // Page slots must agree.
                if (rpage != wpage) return null;

                string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

                // Page must be registered.
                if (!BinRes.ContainsInitializedEntry(pageName, BinRes.Mode)) return null;

                TGraphics parent;

                // Page lookup under the lock.
                lock (BinRes.Mode.CommonLockObject)
                {
                    parent = BinRes.GetReference(pageName) as TGraphics;
                }


                return new SetClippingPathNonZero(parent);

            }

            #endregion

        }

        #endregion

        #endregion



       
        /// <summary>
        /// Helper for emptying a list of operations.
        /// </summary>
        public static class Utility
        {
           /// <summary>
           /// Walks the list from the end, detaching each operation from its TGraphics and Wrapper,
           /// disposing those that are IDisposable, and removing every entry, so the caller's list
           /// ends empty. A null list is ignored.
           /// </summary>
           public static void CleanAndDispose(IList<IGraphicalOperation> operators)
            {
                if (operators != null)
                {
                    // Going backwards keeps the remaining indexes valid while RemoveAt shrinks the
                    // list.
                    for (int i = operators.Count - 1; i >= 0; --i)
                    {
                        if (operators[i] != null)
                        {
                            // Links are cleared before disposal, so the operation no longer points
                            // at its owners.
                            operators[i].SetTGraphicsParentRefrence(null);
                            operators[i].SetWrappingParent(null);
                            if (operators[i] is IDisposable) (operators[i] as IDisposable).Dispose();

                            operators[i] = null;
                        }
                        // Null entries are removed too.
                        operators.RemoveAt(i);
                    }
                    operators = null;
                }
            }
        }

        /// <summary>
        /// <para>This enumeration type represents the possibles structure-types of operations.</para>
        /// <para>This info is used so the operation can be executed properly. The <code>None</code> type
        /// specifies an operation that does not ultimately alter the Graphics output, such as changing
        /// the color of the stroke or the brush. It can be executed as many times as wished, e.g. for
        /// every iteration of the operations that require the use of the stroke. The <code>GeomterticalGraphicalElemts</code>
        /// type represents the set of the elements whose execution will alter the bounds of the graphical output,
        /// indicating the bounds to be rendered. The <code>Path</code> type represents such elements  whose execution
        /// will prepare a path to be rendered with filling or stroking. When these operations are encountered, it is
        /// known that a filling or stroking operation is about to come undertaken.</para>
        /// </summary>
        public enum EnumOperationGroupType : sbyte 
        {
            /// <summary>
            /// An operation type that performs no rendering but that is executed to set parameters that will be applied
            /// when rendering is needed, such as the change of the pen's color.
            /// </summary>
            NotRelevant =0,
            /// <summary>
            /// An operation type that performs no rendering but that is executed to set parameters that will be applied
            /// when rendering is needed, such as the change of the pen's color.
            /// </summary>
            Parameter =0,
            /// <summary>
            /// An operation that is executed to create graphical elements that observe the clipping region of the wrapper.
            /// This type of operation is also executed when a pop/push operation is encountered or if this flag of an operation
            /// is set. This operation is executed disregarding the bounds of the current wrapper.
            /// </summary>
            GeomtricalGraphicalElemts =1,
            /// <summary>
            /// An operation that is executed to create an geometrical path that is later rendered onto the graphics context.
            /// </summary>
            Path =2
        }
        /// <summary>
        /// <para>Specifies an operation of TGraphics that will be ultimately performed on a rendered output device.</para>
        /// </summary>
        /// <seealso cref="TGraphics"/>
        /// <seealso cref="System.Drawing.Graphics"/>
        public interface IGraphicalOperation : IGraphicalBlock, ISaveable
        {
            /// <summary>
            /// <para>Sets the Wrapping container of this operation</para>
            /// <para>Prepares this operation for an alternative invocation, or just a different invocation than that set ot. This method should be called
            /// if this operation is to be <code>Execute</code>d over a different <code>Wrapper</code> than the one it belongs. This method should also
            /// be used over operations that maintain a relationship with a dedicated instance or know the operations they are to be on runtime after
            /// being constructed. The <code>Wrapper</code> is acquirerable through <code>GetParentWrapping</code></para>
            /// </summary>
            /// <seealso cref="GetWrappeingParent"/>
            void SetWrappingParent(Wrapper parent);

            /// <summary>
            /// Sets the <code>TGraphics</code> parent of this operation.
            /// </summary>
            /// <seealso cref="TGraphics"/>
            void SetTGraphicsParentRefrence(TGraphics parent);

            /// <summary>
            /// Gets the containing <code>Wrapper</code> of this operation
            /// </summary>
            /// <returns>A <code>Wrapper</code> object as the parent of this object.</returns>
            /// <seealso cref="SetWrappingParent"/>
            Wrapper GetWrappeingParent();

            /// <summary>
            /// <para>Gets the structure type of this operation.</para>
            /// <para>This gives a hint of the manipulations required so this operation is executed properly.
            /// Type <code>NotRelevant</code> corresponds to operations which have no basic bounded effect 
            /// to contents to the bounds, e.g. a change in the color of non-stroke.</para>
            /// </summary>
            EnumOperationGroupType GroupType { get; }

            /// <summary>
            /// <para>Gets or sets a value indicating whether this operation had already been executed on a Wrapper (RenderedPage).</para>
            /// <para>This flag should be help so it indicates whether the operation has already taken place on a Wrapper. This flag's
            /// value should not be altered many times, since it specifies a fact that cannot be later on changed. The status
            /// of this flag can be validated by the <code>Execute</code> method, or any other methods that take care of passing the operations</para>
            /// </summary>
            bool AlreadyExecutedOnce { get; set; }

            /// <summary>
            /// <para>Gets or sets (in a read-only manner in this case) the index of the operation in its operation collection.</para>
            /// </summary>
            int Index { get; set; }
        }
        #endregion

        /// <summary>
        /// Tag written as the first int of a whole TGraphics buffer and checked by
        /// TGraphics.FromArray.
        /// </summary>
        const int m_mainHeader = 536870912;

        #region Binary format identifiers

        /// <summary>
        /// Prefix of the name each page is registered under while it loads; the page number is
        /// appended.
        /// </summary>
        const string RES_TGRAPHICS_NAME = "TGraphics_PAGE";

        /// <summary>
        /// Tag of the element that wraps one serialized operation inside the page body.
        /// </summary>
        const int elemGraphics = 536871168;

        /// <summary>
        /// Operation tags and their field tags. Readers compare the first int of a buffer with an
        /// operation tag and the first int of each inner element with field tags, and none of these
        /// values is 0, which readers take as the end of the data. Changing any value stops data
        /// written with the old value from being read.
        /// </summary>
        const int typeChangePenDashPath = 536936448;
        const int typeChangePenDashPath_Float1 = 536936704;
        const int typeChangePenDashPath_Floats = 536936960;

        /// <summary>
        /// Stroking colour: one packed ARGB field.
        /// </summary>
        const int typeChangeStrokingColor = 537001984;
        const int typeChangeStrokingColor_Argb = 537002240;

        /// <summary>
        /// Non-stroking colour: one packed ARGB field.
        /// </summary>
        const int typeChangeNonStrokingColor = 537067520;
        const int typeChangeNonStrokingColor_Argb = 537067776;

        /// <summary>
        /// New subpath: start x and y.
        /// </summary>
        const int typeBeginNewSubPath = 537133056;
        const int typeBeginNewSubPath_X = 537133312;
        const int typeBeginNewSubPath_Y = 537133568;

        /// <summary>
        /// Caret move: x and y.
        /// </summary>
        const int typeMoveCaret = 537198592;
        const int typeMoveCaret_X = 537198848;
        const int typeMoveCaret_Y = 537199104;

        /// <summary>
        /// Line segment: end x and y.
        /// </summary>
        const int typeAppendStraightLineSegment = 537264128;
        const int typeAppendStraightLineSegment_X = 537264384;
        const int typeAppendStraightLineSegment_Y = 537264640;

        /// <summary>
        /// Close subpath: no fields.
        /// </summary>
        const int typeCloseSubPath = 537329664;

        /// <summary>
        /// Bézier curve: three points as six fields.
        /// </summary>
        const int typeAppendCubicBezierCurve = 537395200;
        const int typeAppendCubicBezierCurve_X1 = 537395456;
        const int typeAppendCubicBezierCurve_Y1 = 537395712;
        const int typeAppendCubicBezierCurve_X2 = 537395968;
        const int typeAppendCubicBezierCurve_Y2 = 537396224;
        const int typeAppendCubicBezierCurve_X3 = 537396480;
        const int typeAppendCubicBezierCurve_Y3 = 537396736;

        /// <summary>
        /// Rectangle with bottom-edge y: four fields.
        /// </summary>
        const int typeAppendRectangle = 537460736;
        const int typeAppendRectangle_X = 537460992;
        const int typeAppendRectangle_Y = 537461248;
        const int typeAppendRectangle_Width = 537461504;
        const int typeAppendRectangle_Height = 537461760;

        /// <summary>
        /// Rectangle with top-edge y: four fields.
        /// </summary>
        const int typeAppendRectangleAlt = 537526272;
        const int typeAppendRectangleAlt_X = 537526528;
        const int typeAppendRectangleAlt_Y = 537526784;
        const int typeAppendRectangleAlt_Width = 537527040;
        const int typeAppendRectangleAlt_Height = 537527296;

        /// <summary>
        /// Non-zero fill: optional alpha.
        /// </summary>
        const int typeFillPathNonZero = 537591808;
        const int typeFillPathNonZero_Alpha = 537592064;

        /// <summary>
        /// Even-odd fill: optional alpha.
        /// </summary>
        const int typeFillPathEvenOdd = 537657344;
        const int typeFillPathEvenOdd_Alpha = 537657600;

        /// <summary>
        /// Push pen: one nested pen element.
        /// </summary>
        const int typePushPen = 537722880;
        const int typePushPen_Pen = 540016640;

        /// <summary>
        /// Push brush: one nested brush element.
        /// </summary>
        const int typePushBrush = 537723136;
        const int typePushBrush_Brush = 538968064;

        /// <summary>
        /// Dismiss brush: no fields.
        /// </summary>
        const int typeDismissBrush = 537723392;

        /// <summary>
        /// Ellipse: four fields.
        /// </summary>
        const int typeAppendEllipse = 537788416;
        const int typeAppendEllipse_X = 537788672;
        const int typeAppendEllipse_Y = 537788928;
        const int typeAppendEllipse_Width = 537789184;
        const int typeAppendEllipse_Height = 537789440;

        /// <summary>
        /// Stroke: optional alpha.
        /// </summary>
        const int typeStrokePath = 537853952;
        const int typeStrokePath_Alpha = 537854208;

        /// <summary>
        /// Close and stroke: no fields.
        /// </summary>
        const int typeCloseStrokePath = 537919488;

        /// <summary>
        /// End without stroke: no fields.
        /// </summary>
        const int typeEndNoStroke = 537985024;

        /// <summary>
        /// Line width: one float.
        /// </summary>
        const int typeChangeLineWidth = 538050560;
        const int typeChangeLineWidth_Float1 = 538054656;

        /// <summary>
        /// Miter limit: one float.
        /// </summary>
        const int typeChangeMiterLimit = 538116096;
        const int typeChangeMiterLimit_Float1 = 538120192;

        /// <summary>
        /// Replaced path: points, point types and fill mode.
        /// </summary>
        const int typeManuallyReplaceGraphicsPath = 538181632;
        const int typeManuallyReplaceGraphicsPath_Points = 538185728;
        const int typeManuallyReplaceGraphicsPath_PathTypes = 538189824;
        const int typeManuallyReplaceGraphicsPath_FillMode = 538193920;

        /// <summary>
        /// Clip to path: no fields.
        /// </summary>
        const int typeSetClippingPathNonZero = 538247168;

        /// <summary>
        /// Push state: no fields.
        /// </summary>
        const int typePushGraphicsStack = 538312704;

        /// <summary>
        /// Pop state: no fields.
        /// </summary>
        const int typePopGraphicsStack = 538378240;

        #endregion

        /// <summary>
        /// Source of each operation's Index in AddToWrapperOperationsList; it is pre-incremented,
        /// so the first operation gets 1.
        /// </summary>
        int m_GraphicalOperationsAdded = 0;

        /// <summary>
        /// Guards Dispose against a second run.
        /// </summary>
        bool m_IsDisposing = false;
        /// <summary>
        /// Every added operation in order, whatever its wrapper; ToArray writes this list and
        /// direct-mode ExecuteAll replays it.
        /// </summary>
        List<IGraphicalOperation> m_gfxops;

        /// <summary>
        /// Target area set by SetBounds; direct-mode drawing is skipped when recorded geometry does
        /// not meet it.
        /// </summary>
        RectangleF m_bounds;
        /// <summary>
        /// Box grown by shapes in direct mode; (-1, -1, 0, 0) means nothing recorded yet.
        /// </summary>
        RectangleF m_runningBounds;
        /// <summary>
        /// Lock for adding operations, phased execution and ExecuteAll; created by the constructor.
        /// </summary>
        object m_lock;

        /// <summary>
        /// Groups of operations, each closed by a Path group operation; filled by
        /// AddToWrapperOperationsList.
        /// </summary>
        List<Wrapper> m_Wrappers = null;

        /// <summary>
        /// Width of the pen Init creates.
        /// </summary>
        public const float DEFAULT_PEN_WIDTH = 0.5f;

        #region Runtime volatile variables

        /// <summary>
        /// Current point x, stored already scaled.
        /// </summary>
        float m_ptx;
        /// <summary>
        /// Current point y, stored already scaled.
        /// </summary>
        float m_pty;
        /// <summary>
        /// Start x of an open path, in page units plus offset.
        /// </summary>
        float m_inx;
        float m_iny;
        /// <summary>
        /// True after an open BeginNewSubPath and until CloseSubPath runs.
        /// </summary>
        bool m_ipo;
        /// <summary>
        /// Page number written into every header and used for the page name.
        /// </summary>
        int m_gfxPage;
        /// <summary>
        /// Scale factor, 1 after Init.
        /// </summary>
        float m_sf;

        /// <summary>
        /// This and the other NonSerialized fields are null after .NET deserialization; Init
        /// recreates the pen, path and state when they are null.
        /// </summary>
        [NonSerialized]
        TInternalPen m_rp;

        /// <summary>
        /// Reset by Init and disposed by Dispose; exposed as RunningPathGradientBrush.
        /// </summary>
        TInternalBrush m_ipgb = null;

        /// <summary>
        /// Black after Init.
        /// </summary>
        Color m_clstrk;
        /// <summary>
        /// Transparent after Init, so fills without a brush draw nothing visible until a
        /// non-stroking colour is set.
        /// </summary>
        Color m_clnstrk;

        /// <summary>
        /// Live path the shape operations add to in direct mode.
        /// </summary>
        [NonSerialized]
        GraphicsPath m_gfxp;

        /// <summary>
        /// Live state holding the clip, dash, line width and miter limit.
        /// </summary>
        [NonSerialized]
        GraphicsState m_state;

        /// <summary>
        /// Saved states, pushed and popped by the stack operations in both modes.
        /// </summary>
        Stack<GraphicsState> m_gStateStack;

        /// <summary>
        /// Set by ExecuteAll or SignalStartPhasedExecution; ExecuteAll and Dispose dispose whatever
        /// is held here.
        /// </summary>
        [NonSerialized]
        Graphics m_gfx;

        /// <summary>
        /// Chooses between wrapper mode and direct mode; the constructor sets it to true and
        /// ExecuteAll overwrites it.
        /// </summary>
        bool m_IsWrapper = false;

        #endregion
            
        /// <summary>
        /// Represents the width and height of the size the manipulated image should normally have.
        /// </summary>
        public SizeF PageSize;

        
        /// <summary>
        /// Initializes a new instance of this class.
        /// </summary>
        /// <param name="Page">The page index that corresponds to the page this object represents.</param>
        public TGraphics(int Page)
        {

            // Init runs first so the list, path, state and pen exist before anything is added.
            Init();
            m_gfxPage = Page;
            // The lock must exist before any call that takes it.
            m_lock = new object();
                Wrappers = new List<Wrapper>();
            // Wrapper mode is the default, so operations added later are filed into wrappers.
            IsWrapper = true;
        }

        /// <summary>
        /// Turns a rectangle with negative width or height into the same area with positive sizes:
        /// (10, 20, -4, 6) becomes (6, 20, 4, 6).
        /// </summary>
        public RectangleF CorrectRunningBounds(RectangleF toBeChecked)
        {
            float x = toBeChecked.X;
            float y = toBeChecked.Y;
            float w = toBeChecked.Width;
            float h = toBeChecked.Height;

            // Moves the left edge by the negative width, then flips the sign.
            if (w < 0)
            {
                x += w;
                w = -w;
            }

            // Moves the top edge by the negative height, then flips the sign.
            if (h < 0)
            {
                y += h;
                h = -h;
            }

            return new RectangleF(x, y, w, h);
        }

        #region List manimulators for operations based upon indexes and enumerators

        /// <summary>
        /// <para>Adds the operations contained within a <code>List</code> instance.</para>
        /// </summary>
        /// <param name="gops">The <code>List</code> instance whose contents are to be added to the current <code>TGraphics</code> instance.</param>
        public void AddRange2GraphicalOpearationsAndWrappers(List<IGraphicalOperation> gops)
        {
            // Null or empty lists are ignored, and null entries are skipped; each operation goes
            // through AddOperatorToList.
            if (gops != null && gops.Count > 0)
            {
                foreach (IGraphicalOperation op in gops)
                    if (op != null) AddOperatorToList(op);
            }
        }

        /// <summary>
        /// Clears the master operation list only; the Wrappers list and its operations stay, and
        /// nothing is disposed.
        /// </summary>
        public void ClearGraphicalOperatorsAndWrappers()
        {
            GraphicalOperations.Clear();
        }


        /// <summary>
        /// Removes an operation from the operations list of the wrapper that contains it.
        /// </summary>
        /// <param name="gOp">Represents a <code>IGraphicalOperation</code> whose index determines which operation will be removed.</param>
        public void RemoveOperationFromOperationListByIndex(IGraphicalOperation gOp)
        {
            // Exceptions are swallowed, so a failed removal leaves the lists unchanged without
            // notice.
            try
            {
                // NotRelevant operations are not stored in wrappers by AddToWrapperOperationsList,
                // so they are ignored; the wrapper is found through the operation's own link.
                Wrapper nudContentToBeRemoved = gOp != null && Wrappers != null && Wrappers.Count != 0 && gOp.GroupType != EnumOperationGroupType.NotRelevant ? gOp.GetWrappeingParent() : null;

                    // The wrapper's WrappereId is used as its position in the Wrappers list.
                    if (nudContentToBeRemoved == null || nudContentToBeRemoved.WrappereId > Wrappers.Count) return;

                    // Removes from the wrapper only; the master list still holds the operation.
                    Wrappers[nudContentToBeRemoved.WrappereId].GraphicalOperations.Remove(gOp);
            }
            catch
            {

            }
        }


        /// <summary>
        /// Adds an operation to the <code>IGraphicalOperation</code>'s collection. This method should be
        /// used provided that no recording of operations is in motion.
        /// </summary>
        /// <param name="gOp">The <code>IGraphicalOperation</code>instance 
        /// whose type of <code>IGraphicalOperation</code> will determine the action taken.</param>
        public void AddToWrapperOperationsList(IGraphicalOperation gOp)
        {
            // Files an operation into the current wrapper, starting a new one after a Path
            // operation, runs it at once unless it is a Path operation, and snapshots the running
            // pen and colours onto the wrapper.
            try
            {
                // All filing happens under the instance lock.
                lock (m_lock)
                {
                    if (gOp == null || Wrappers == null) return;

                    // An operation already linked to a wrapper is not filed again; ChangeWrapper
                    // applies it to that wrapper instead, and it gets no new Index.
                    if (gOp.GetWrappeingParent() != null)
                    {
                        ChangeWrapper(gOp);
                        return;
                    }

                    // Every newly filed operation gets the next number.
                    gOp.Index = ++m_GraphicalOperationsAdded;

                    Wrapper LastWrapper = null;
                    IGraphicalOperation LastWrapperOp = null;

                    // Looks at the last stored operation of the last wrapper to decide whether it
                    // closed a path.
                    if (Wrappers.Count != 0)
                    {
                        LastWrapper = Wrappers[Wrappers.Count - 1];
                        if (LastWrapper.GraphicalOperations.Count != 0)
                            LastWrapperOp = LastWrapper.GraphicalOperations[LastWrapper.GraphicalOperations.Count - 1];
                    }

                    // A new wrapper starts when none exists or the last stored operation ended a
                    // path. Trace: MoveCaret and a line segment go into wrapper 0 and StrokePath
                    // closes it; a later colour change finds StrokePath last and opens wrapper 1,
                    // and the next MoveCaret is stored there.
                    if (Wrappers.Count == 0 || (LastWrapperOp != null && LastWrapperOp.GroupType == EnumOperationGroupType.Path))
                        Wrappers.Add(new Wrapper(this, Wrappers.Count));

                    // The wrapper every operation from this call is linked to.
                    Wrapper lastWrapper = Wrappers[Wrappers.Count - 1];


                    // Every operation, stored or not, is linked to the current wrapper so its
                    // Execute can target it.
                    gOp.SetWrappingParent(lastWrapper);

                    // Only shape and Path operations are stored; parameter changes act through the
                    // snapshot below.
                    if (gOp.GroupType == EnumOperationGroupType.GeomtricalGraphicalElemts || gOp.GroupType == EnumOperationGroupType.Path)
                    {
                        lastWrapper.GraphicalOperations.Add(gOp);

                        // A clip change makes the wrapper always render; a push or pop marks it as
                        // changing the state stack.
                        lastWrapper.AlwaysRender |= gOp is SetClippingPathNonZero;
                        lastWrapper.GfxStateManip |= (gOp is PushGraphicsStack) || (gOp is PopGraphicsStack);
                    }


                    // Path operations wait for replay; everything else runs now, which for shape
                    // operations in wrapper mode only grows the wrapper's bounds, since
                    // AlreadyExecutedOnce is still false.
                    if (gOp.GroupType != EnumOperationGroupType.Path)
                    {
                        gOp.Execute();

                        // From now on, shape operations draw into the wrapper's path when
                        // replayed.
                        gOp.AlreadyExecutedOnce = true;

                        // Snapshots the running pen, colours and open flag onto the current
                        // wrapper. Replays of this wrapper then use the state in force when it was
                        // recorded; the pen is copied, so later changes to the running pen (a
                        // dismissed brush, a dash) do not reach wrappers already recorded.
                        Wrappers[Wrappers.Count - 1].RunningPen = (TInternalPen)RunningPen.Clone();
                        Wrappers[Wrappers.Count - 1].StrokingColor = StrokingColor;
                        Wrappers[Wrappers.Count - 1].NonStrokingColor = NonStrokingColor;
                        Wrappers[Wrappers.Count - 1].IsPathOpen = IsPathOpen;
                    }



                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Inserts gOp at position index in each wrapper that already holds an operation with the
        /// same Index. The position counts within that wrapper's list; a position past its end
        /// throws, and the catch then ends the search for all wrappers.
        /// </summary>
        public void InsertOperationInToWrapper(int index, IGraphicalOperation gOp)
        {
            // Nothing to do without an operation or wrappers.
            if (gOp == null || Wrappers == null || Wrappers.Count == 0) return;
            try
            {
                // Every wrapper is searched, so one Index present in several wrappers gets an
                // insertion in each.
                for (int i = 0; Wrappers.Count > i; i++)
                    if (Wrappers[i] != null)
                    {
                        for (int j = 0; Wrappers[i].GraphicalOperations.Count > j; j++)
                        {
                            if (Wrappers[i].GraphicalOperations[j] != null && Wrappers[i].GraphicalOperations[j].Index == gOp.Index)
                            {
                                // Once per wrapper: the inserted operation matches its own index.
                                Wrappers[i].GraphicalOperations.Insert(index, gOp);
                                // Flags are updated as AddToWrapperOperationsList does for a newly
                                // stored operation.
                                Wrappers[i].AlwaysRender |= gOp is SetClippingPathNonZero;
                                Wrappers[i].GfxStateManip |= (gOp is PushGraphicsStack) || (gOp is PopGraphicsStack);
                                break;
                            }
                        }
                    }
            }
            catch
            {

            }
        }


        /// <summary>
        /// <para>Prepares the instance for an alternative invocation, or just a different invocation than that set ot.</para>
        /// </summary>
        public void ChangeWrapper(IGraphicalOperation toBeMOdiffied)
        {
            // Reapplies an already-linked operation to its own wrapper: shape, stack and clip
            // operations run again, while parameter operations are copied straight onto the
            // wrapper's fields, bypassing the TGraphics. Path operations are ignored.
            Wrapper that = toBeMOdiffied != null ? toBeMOdiffied.GetWrappeingParent() : null;

            // Nothing happens without a wrapper, and Path operations are never rerun here.
            if (that == null || toBeMOdiffied.GroupType == EnumOperationGroupType.Path) return;

            // For these, AlreadyExecutedOnce decides whether Execute only gathers bounds or draws
            // into the wrapper's path.
            if ((toBeMOdiffied is AppendCubicBezierCurve)
                || (toBeMOdiffied is AppendEllipse)
                || (toBeMOdiffied is AppendRectangle)
                || (toBeMOdiffied is AppendRectangleAlt)
                || (toBeMOdiffied is AppendStraightLineSegment)
                || (toBeMOdiffied is BeginNewSubPath)
                || (toBeMOdiffied is CloseSubPath) 
                || (toBeMOdiffied is ManuallyReplaceGraphicsPath) 
                || (toBeMOdiffied is MoveCaret) 
                || (toBeMOdiffied is PopGraphicsStack)
                || (toBeMOdiffied is PushGraphicsStack)
                || (toBeMOdiffied is SetClippingPathNonZero)
                )
                toBeMOdiffied.Execute();
            else if (toBeMOdiffied is EndNoStroke) that.GfxPath.Reset();
            else if (toBeMOdiffied is ChangeLineWidth) that.LineWidth = (toBeMOdiffied as ChangeLineWidth).LineWidth;
            else if (toBeMOdiffied is ChangeMiterLimit)that.MiterLimit = (toBeMOdiffied as ChangeMiterLimit).MitterLimmer;
            else if(toBeMOdiffied is ChangeNonStrokingColor) that.NonStrokingColor = (toBeMOdiffied as ChangeNonStrokingColor).Nstrkc;
            else if (toBeMOdiffied is ChangePenDashPath) 
            {
                // An empty pattern switches the wrapper's pen to a solid line instead of setting a
                // dash.
                ChangePenDashPath cpdp = (toBeMOdiffied as ChangePenDashPath);

                that.RunningPen.DashOffset = cpdp.Offset;
                if (cpdp.Pattern.Length != 0) that.RunningPen.DashPattern = cpdp.Pattern;
                else that.RunningPen.DashStyle = DashStyle.Solid;
            }
            else if (toBeMOdiffied is ChangeStrokingColor) that.StrokingColor = (toBeMOdiffied as ChangeStrokingColor).Strkc;
            else if (toBeMOdiffied is DismissBrush) that.RunningPen.Brush = null;
            else if (toBeMOdiffied is PushBrush) 
            {
                // The wrapper gets a clone of the brush; a missing brush is replaced by a default
                // one that stays on the operation.
                PushBrush pb = toBeMOdiffied as PushBrush;
                if (pb.Np == null) pb.Np = new TInternalBrush();

                that.RunningPen.Brush = (TInternalBrush)pb.Np.Clone();
            }
            else if (toBeMOdiffied is PushPen)
            {
                // Unlike the brush, the pen object itself is shared with the wrapper, and its
                // colour becomes the wrapper's stroking colour.
                PushPen pp = toBeMOdiffied as PushPen;

                if (pp.Pen == null) pp.Pen = new TInternalPen(Color.Black);
                that.RunningPen = pp.Pen;
                that.StrokingColor = pp.Pen.Color;

            }
        }


        /// <summary>
        /// Executes all the operations that are contained in the <code>List</code> that is accessed by the current <code>TGraphics</code>, once on a <code>Graphics</code> wrapper.
        /// </summary>
        /// <param name="w">The wrapper of execution of the operations.</param>
        public void SingleWrapperExecuteAll(Wrapper w, float OffsetX, float OffsetY)
        {
            // Replays one wrapper's stored operations in order with the given offsets, without a
            // bounds test; null entries are skipped.
            if (w == null || w.GraphicalOperations.Count == 0) return;

            for (int i = 0; i < w.GraphicalOperations.Count; i++)
                if (w.GraphicalOperations[i] != null) w.GraphicalOperations[i].Execute(OffsetX, OffsetY);
        }

        /// <summary>
        /// Direct-mode bounds test for fills and strokes; rectangles that only touch along an edge
        /// do not intersect.
        /// </summary>
        internal bool CheckIntersection()
        {
            return (m_bounds.IntersectsWith(m_runningBounds));
        }

        /// <summary>
        /// Wrappers that set a clip always render, and so do those with an empty recorded size;
        /// otherwise both rectangles are normalized and tested for overlap. Bounds (0, 0, 100, 100)
        /// and wrapper bounds (120, 10, -30, 5) normalize to (90, 10, 30, 5), which overlaps.
        /// </summary>
        public bool IsInBounds(Wrapper w)
        {
            if (w.AlwaysRender) return true;
            // Only a size of exactly (0, 0) counts as empty.
            if (w.RunningBounds.Size == SizeF.Empty) return true;
            RectangleF rw = CorrectRunningBounds(w.RunningBounds);
            RectangleF rfg = CorrectRunningBounds(m_bounds);

            return rfg.IntersectsWith(rw);
        }

        /// <summary>
        /// The target bounds as last set by SetBounds.
        /// </summary>
        public RectangleF GetBounds()
        {
            return m_bounds;
        }
        #endregion

        /// <summary>
        /// Initializes the current instance.
        /// </summary>
        public void Init()
        {
            // Rebuilds the state stack on every call, creates the list, path, state and pen only
            // when missing, and resets the colours, the brush reference and the scale to their
            // defaults.
            m_gStateStack = new Stack<GraphicsState>();
            if (m_gfxops == null) m_gfxops = new List<IGraphicalOperation>();
            if (m_gfxp == null) m_gfxp = new GraphicsPath();
            // New state created with the values this class also uses when resetting the clip.
            if (m_state == null) m_state = new GraphicsState(32767, 32767);
            if (m_rp == null) m_rp = new TInternalPen(Brushes.Black, DEFAULT_PEN_WIDTH);
            m_clstrk = Color.Black;
            m_clnstrk = Color.Transparent;
            m_ipgb = null;
            m_sf = 1.0f;
        }


        /// <summary>
        /// Points the operation at this object, appends it to the master list and, in wrapper mode,
        /// files it into a wrapper, which may run it at once.
        /// </summary>
        public void AddOperatorToList(IGraphicalOperation op)
        {
            if (op == null) return;
            op.SetTGraphicsParentRefrence(this);
            m_gfxops.Add(op);
            if (IsWrapper) AddToWrapperOperationsList(op);
        }


        /// <summary>
        /// Sets the scaling factor used to enlarge and shrink the output graphics.
        /// </summary>
        /// <param name="ScalingFactor">The new scaling factor that will be applied subsequently.</param>
        public void SetScale(float ScalingFactor)
        {
            // Applies to operations run afterwards; carets and paths already built keep the scale
            // they were made with.
            m_sf = ScalingFactor;
        }

        /// <summary>
        /// Returns the current scale set to the spcified graphics.
        /// </summary>
        public float GetScale()
        {
            return m_sf;
        }



        #region Execution of GraphicalOperations
        /// <summary>
        /// Signals the preparation for an execution, phased of the graphics object. This way, given a bunch of operations ready
        /// to be executed, the representation of these perceived on the immendiate graphics device can be escaped. This type of execution
        /// is refered to as phased since the items can be gradually be executed and the image be formed partially.
        /// </summary>
        /// <param name="gfx">A <code>Graphics</code> context that is set tp prepare for a phased execution.</param>
        public void SignalStartPhasedExecution(Graphics gfx)
        {
            // Prepares for ExecuteLast: drops the pen's brush reference, resets the clip region,
            // stores the Graphics and empties the running bounds.
            lock (m_lock)
            {
                m_rp.Brush = null;
                m_state.ClippingRegionReset(32767, 32767);
                m_gfx = gfx;
                m_runningBounds = new RectangleF(-1, -1, 0f, 0f);
                RectangleF rc = m_gfx.ClipBounds;
            }
        }

        /// <summary>
        /// Signals the end of a phased execution process of the graphics object.
        /// </summary>
        public void SignalEndPhasedExecution()
        {
            // Forgets the Graphics without disposing it, so ExecuteLast becomes a no-op.
            m_gfx = null;
        }

        /// <summary>
        /// Executes the last operation in the operations list during a started phased execution.
        /// </summary>
        public void ExecuteLast()
        {
            // Runs only between SignalStartPhasedExecution and SignalEndPhasedExecution.
            if (m_gfx != null)
            {
                lock (m_lock)
                {
                    // Only the final operation in the master list runs, with no offsets.
                    if (m_gfxops != null && m_gfxops.Count != 0)
                        m_gfxops[m_gfxops.Count - 1].Execute();
                }
            }
        }

        /// <summary>
        /// Executes all the operations that are contained in the <code>List</code> that is accessed by the current <code>TGraphics</code>.
        /// </summary>
        /// <param name="gfx">The graphical device wrapper that will be used to execute the list.</param>

        public void ExecuteAll(Graphics gfx)
        {
            // Defaults to no offset and wrapper mode.
            ExecuteAll(gfx, 0f, 0f, true);
        }

        public void ExecuteAll(Graphics gfx, float x, float y)
        {
            // Offsets given, wrapper mode.
            ExecuteAll(gfx, x, y, true);
        }

        /// <summary>
        /// Executes all the operations that are contained in the <code>List</code> that is accessed by the current <code>TGraphics</code>.
        /// </summary>
        /// <param name="gfx">The graphical device wrapper that will be used to execute the list</param>
        /// <param name="OffsetX">The horizontal offset.</param>
        /// <param name="OffsetY">The vertical offset.</param>
        public void ExecuteAll(Graphics gfx, float OffsetX, float OffsetY, bool isWrapper)
        {
            // Replays the recorded operations onto gfx, in wrapper mode per wrapper or in direct
            // mode from the master list; exceptions are swallowed.
            try
            {
                lock (m_lock)
                {

                    // The mode flag is stored on the object, so it also governs operations added
                    // afterwards.
                    IsWrapper = isWrapper;
                    // The pen's brush is disposed and cleared so replay starts without a brush.
                    if (m_rp.Brush != null)
                    {
                        m_rp.Brush.Dispose();
                        m_rp.Brush = null;
                    }
                    // A Graphics kept from an earlier call is disposed before the new one is
                    // stored, so this object takes over disposal of each Graphics it is given.
                    if (m_gfx != null)
                    {
                        m_gfx.Dispose();
                        m_gfx = null;
                    }

                    m_gfx = gfx;

                    // The clip bounds are normalized and reapplied; they are restored again after
                    // the wrappers have set their own clips.
                    RectangleF clipBounds = CorrectRunningBounds(m_gfx.ClipBounds);

                    m_gfx.SetClip(clipBounds);
                    // The state's clip region is reset before replay.
                    m_state.ClippingRegionReset(32767, 32767);

                    // Direct mode: every operation in the master list runs against this object's
                    // own state, with the running bounds starting from the empty marker.
                    if (!isWrapper)
                    {
                        m_runningBounds = new RectangleF(-1, -1, 0f, 0f);
                        foreach (IGraphicalOperation op in m_gfxops)
                            if (op != null) op.Execute(OffsetX, OffsetY);
                    }
                    else
                    {
                        if (m_Wrappers != null && m_Wrappers.Count != 0)
                        {
                            // Each wrapper receives the result of IsInBounds, and the original
                            // clip is restored afterwards.
                            foreach (Wrapper w in m_Wrappers)
                                if (w != null) w.Execute(OffsetX, OffsetY, IsInBounds(w));
                            m_gfx.SetClip(clipBounds);
                        }

                    }
                }
            }
            catch
            {
            }
        } 
        #endregion

        #region Properties

        /// <summary>
        /// Sets the bounds for this TGraphics, as a <code>TLocation</code> structure.
        /// </summary>
        /// <param name="bounds">The boundary rectangle.</param>
        /// <seealso cref="TLocation"/>
        public void SetBounds(TLocation bounds)
        {
            // Copies the location into a rectangle; later replays test recorded geometry against
            // it.
            m_bounds = new RectangleF(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
        }

        /// <summary>
        /// Sets the bounds for this TGraphics, as a <code>RectangleF</code> strcuture.
        /// </summary>
        /// <param name="bounds">The boundary rectangle.</param>
        public void SetBounds(RectangleF bounds)
        {
            // A copy of the rectangle is stored.
            m_bounds = new RectangleF(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <code>TGraphics</code> object will be rendered with wrapper boundaries, or if the generated geometry is to be executed against the output device.
        /// </summary>
        public bool IsWrapper
        {
            get { return m_IsWrapper; }
            set { m_IsWrapper = value; }
        }

        /// <summary>
        /// Gets the page that corresponds to this instance.
        /// </summary>
        internal int GfxPage { get { return m_gfxPage; } }



        /// <summary>
        /// <para>Gets or sets the rectangle that denotes the bounds of execution of operations.</para>
        /// <para>This property should only be set so right before executing the operations.</para>
        /// </summary>
        internal RectangleF RunningBounds
        {
            // Shape operations read and widen this box; ExecuteAll and CloseStrokePath reset it to
            // the empty marker.
            get { return m_runningBounds; }
            set { m_runningBounds = value; }
        }

        /// <summary>
        /// Gets or sets the x-axis starting position of the current path.
        /// </summary>
        public float PathBeginX
        {
            get { return m_inx; }
            set { m_inx = value; }
        }

        /// <summary>
        /// Gets or sets the y-axis starting position of the current path.
        /// </summary>
        public float PathBeginY
        {
            get { return m_iny; }
            set { m_iny = value; }
        }

        /// <summary>
        /// Gets or sets a flag indicating whether the current path is open.
        /// </summary>
        public bool IsPathOpen
        {
            get { return m_ipo; }
            set { m_ipo = value; }
        }

        /// <summary>
        /// Gets a list of the graphical operations that are stored into this object.
        /// </summary>
        public List<IGraphicalOperation> GraphicalOperations
        {
            // The live list, not a copy; changes to it bypass the wrapper bookkeeping.
            get { return m_gfxops; }
        }

        /// <summary>
        /// Gets or sets the running pen of this instance.
        /// </summary>
        public TInternalPen RunningPen
        {
            get { return m_rp; }
            // Setting replaces the pen reference without disposing the previous pen.
            set { m_rp = value; }
        }

        /// <summary>
        /// Gets or sets the running path gradient brush of his instance.
        /// </summary>
        public TInternalBrush RunningPathGradientBrush
        {
            get { return m_ipgb; }
            set { m_ipgb = value; }
        }

        /// <summary>
        /// Gets or sets the stroking color to be used in the graphics operations.
        /// </summary>
        public Color StrokingColor
        {
            get { return m_clstrk; }
            set { m_clstrk = value; }
        }

        /// <summary>
        /// Gets or sets the non-stroking color to be used in the graphics operations.
        /// </summary>
        public Color NonStrokingColor
        {
            get { return m_clnstrk; }
            set { m_clnstrk = value; }
        }

        /// <summary>
        /// Gets or sets the graphical device that will be used in this execution operation, internally.
        /// </summary>
        public Graphics Gfx
        {
            get { return m_gfx; }
            // Setting replaces the reference without disposing the previous Graphics.
            set { m_gfx = value; }
        }

        /// <summary>
        /// Gets or sets the Graphics paths object that is in use up until now.
        /// </summary>
        public GraphicsPath GfxPath
        {
            get { return m_gfxp; }
            // Setting replaces the path reference without disposing the previous path.
            set { m_gfxp = value; }
        }

        /// <summary>
        /// Gets or sets the running graphics device state to be set on the <code>Graphics</code> context.
        /// </summary>
        public GraphicsState GState
        {
            get { return m_state; }
            // PopGraphicsStack replaces this with the popped state.
            set { m_state = value; }
        }

        /// <summary>
        /// Gets or sets the state stack of graphics device states.
        /// </summary>
        public Stack<GraphicsState> GSStack
        {
            get { return m_gStateStack; }
            // PushGraphicsStack and PopGraphicsStack use this stack in both modes.
            set { m_gStateStack = value; }
        }

        /// <summary>
        /// Gets or sets the x-axis position of the implicit caret at the graphics.
        /// </summary>
        public float PointX
        {
            get { return m_ptx; }
            set { m_ptx = value; }
        }

        /// <summary>
        /// Gets or sets the y-axis position of the implicit caret at the graphics.
        /// </summary>
        public float PointY
        {
            get { return m_pty; }
            set { m_pty = value; }
        }

        public List<Wrapper> Wrappers
        {
            get
            {
                return m_Wrappers;
            }
            set
            {
                // Setting replaces the list without disposing the old wrappers.
                m_Wrappers = value;
            }
        }
        #endregion

        #region Serialization

        /// <summary>
        /// Determines whether the tagged element (type, length and data) at the given offset lies completely
        /// within the buffer and before the given end offset.
        /// </summary>
        private static bool IsElementInRange(byte[] buffer, int offset, int end)
        {
            // Limit is the smaller of the body end and the buffer length. With both at 40, an
            // element at 28 with length 4 ends at exactly 40 and passes, while length 5 ends at 41
            // and fails.
            long limit = Math.Min((long)end, (long)buffer.Length);
            // There must be room for the 8-byte tag and length prefix.
            if (offset < 0 || offset + 8L > limit) return false;
            int length = BitConverter.ToInt32(buffer, offset + 4);
            // Negative lengths are rejected; long arithmetic keeps large lengths from wrapping.
            return length >= 0 && offset + 8L + length <= limit;
        }

        /// <summary>
        /// Serializes each operation and wraps it in an elemGraphics element after the page header;
        /// operations of 12 and 20 bytes give a body of 20 + 28 = 48 bytes.
        /// </summary>
        public byte[] ToArray()
        {
            ElementWriter ew = new ElementWriter();

            List<byte[]> _mainChildren = new List<byte[]>();

            int totalChildSize = 0;

            // Operations are written in master-list order, which FromArray keeps when it rebuilds
            // them.
            foreach (IGraphicalOperation op in m_gfxops)
            {
                byte[] data = op.ToArray();

                _mainChildren.Add(data);

                // Each wrapped operation costs its own bytes plus the 8-byte prefix.
                totalChildSize += data.Length + 8;
            }


            // Buffer for the page header and every wrapped operation.
            byte[] rslt = ew.AllocateMemory(totalChildSize, 0);

            ew.SetRunningOffset(0);


            // Page header with the main tag, the body length and the page number twice.
            ew.WriteHeader(rslt, m_mainHeader, totalChildSize, 0, m_gfxPage, m_gfxPage);

            ew.SetRunningOffset(20);


            // Each operation becomes the data of one element with the same wrapping tag.
            foreach (byte[] currChildElem in _mainChildren)
                ew.WriteDataElement(currChildElem, rslt, elemGraphics);

            return rslt;
        }

        /// <summary>
        /// Whole-buffer overload.
        /// </summary>
        internal static TGraphics FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
        {
            return FromArray(Buffer, BinRes, 0, Buffer.Length);
        }

        /// <summary>
        /// Rebuilds a TGraphics from a page buffer: registers the new object under its page name,
        /// parses each wrapped operation with its own FromArray, adds the results in order, and
        /// removes the registration.
        /// </summary>
        internal static TGraphics FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
        {

            // Header size check.
            if (Buffer == null || Count < 20) return null;


            // The first int must be the page tag.
            if (BitConverter.ToInt32(Buffer, Start) != m_mainHeader) return null;


            // End of the page body, from Start.
            int mainLen = Start + 20 + BitConverter.ToInt32(Buffer, Start + 4);

            int rpage = BitConverter.ToInt32(Buffer, Start + 12);

            int wpage = BitConverter.ToInt32(Buffer, Start + 16);

            // Both page slots must match.
            if (rpage != wpage) return null;

            // The new TGraphics is in wrapper mode, so each parsed operation is filed into
            // wrappers as it is added and non-path operations run during loading.
            TGraphics rslt = new TGraphics(rpage);

            string pageName = RES_TGRAPHICS_NAME + rpage.ToString();

            // Registered before the children are parsed, since each operation's FromArray looks
            // its parent up under this name and returns null when it is absent.
            lock (BinRes.Mode.CommonLockObject)
            {
                BinRes.AddWholeEntry(pageName, rslt);
            }

            int loopRunningOffset = Start + 20;

            int len;
            int typeOfNext;
            bool breakLoop = false;
            // Walks the wrapped operations up to the body end.
            while (loopRunningOffset < mainLen)
            {
                ChangeLineWidth _nlw;
                PushPen _npen;
                PushBrush _nbrush;
                ChangeNonStrokingColor _nnonstrokingcolor;
                ChangeStrokingColor _nstrokingcolor;
                ChangePenDashPath _cpdp;
                MoveCaret _mcp;
                AppendStraightLineSegment _aslp;
                AppendRectangle _arp;
                FillPathEvenOdd _fpeop;
                FillPathNonZero _fpnop;
                CloseSubPath _cspp;
                BeginNewSubPath _bnsp;
                DismissBrush _dbp;
                AppendEllipse _aep;
                AppendCubicBezierCurve _acbc;
                StrokePath _sp;
                AppendRectangleAlt _xp;
                ManuallyReplaceGraphicsPath _mrgp;
                PushGraphicsStack _pgsp;
                PopGraphicsStack _pgsp2;
                EndNoStroke _ensp;
                CloseStrokePath _cspp2;
                ChangeMiterLimit _cml;
                SetClippingPathNonZero _cpnz;

                len = 0;
                // An element that would run past the body or buffer ends loading with what has
                // been read so far.
                if (!IsElementInRange(Buffer, loopRunningOffset, mainLen)) break;
                typeOfNext = BitConverter.ToInt32(Buffer, loopRunningOffset);

                switch (typeOfNext)
                {
                    case 0:
                        // A zero tag ends loading.
                        breakLoop = true;
                        break;
                    // An elemGraphics element holds one complete operation; its first int, at +8,
                    // selects the parser, which receives the element's data as Start and its
                    // length as Count.
                    case elemGraphics:
                        if ((len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4)) != 0)
                        {
                            switch (BitConverter.ToInt32(Buffer, loopRunningOffset + 8))
                            {
                                case typeChangePenDashPath:
                                    // Parsers returning null are skipped, so one bad operation
                                    // does not stop the rest.
                                    if ((_cpdp = ChangePenDashPath.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_cpdp);
                                    break;
                                case typeChangeStrokingColor:
                                    if ((_nstrokingcolor = ChangeStrokingColor.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_nstrokingcolor);
                                    break;
                                case typeChangeNonStrokingColor:
                                    if ((_nnonstrokingcolor = ChangeNonStrokingColor.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_nnonstrokingcolor);
                                    break;
                                case typeBeginNewSubPath:
                                    if ((_bnsp = BeginNewSubPath.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_bnsp);
                                    break;
                                case typeMoveCaret:
                                    if ((_mcp = MoveCaret.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_mcp);
                                    break;
                                case typeAppendStraightLineSegment:
                                    if ((_aslp = AppendStraightLineSegment.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_aslp);
                                    break;
                                case typeCloseSubPath:
                                    if ((_cspp = CloseSubPath.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_cspp);
                                    break;
                                case typeAppendCubicBezierCurve:
                                    if ((_acbc = AppendCubicBezierCurve.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_acbc);
                                    break;
                                case typeAppendRectangle:
                                    if ((_arp = AppendRectangle.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_arp);
                                    break;
                                case typeAppendRectangleAlt:
                                    if ((_xp = AppendRectangleAlt.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_xp);
                                    break;
                                case typeFillPathNonZero:
                                    if ((_fpnop = FillPathNonZero.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_fpnop);
                                    break;
                                case typeFillPathEvenOdd:
                                    if ((_fpeop = FillPathEvenOdd.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_fpeop);
                                    break;
                                case typePushPen:
                                    if ((_npen = PushPen.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_npen);
                                    break;
                                case typePushBrush:
                                    if ((_nbrush = PushBrush.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_nbrush);
                                    break;
                                case typeDismissBrush:
                                    if ((_dbp = DismissBrush.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_dbp);
                                    break;
                                case typeAppendEllipse:
                                    if ((_aep = AppendEllipse.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_aep);
                                    break;
                                case typeStrokePath:
                                    if ((_sp = StrokePath.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_sp);
                                    break;
                                case typeCloseStrokePath:
                                    if ((_cspp2 = CloseStrokePath.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_cspp2);
                                    break;
                                case typeEndNoStroke:
                                    if ((_ensp = EndNoStroke.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_ensp);
                                    break;
                                case typeManuallyReplaceGraphicsPath:
                                    if ((_mrgp = ManuallyReplaceGraphicsPath.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_mrgp);
                                    break;
                                case typePushGraphicsStack:
                                    if ((_pgsp = PushGraphicsStack.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_pgsp);
                                    break;
                                case typePopGraphicsStack:
                                    if ((_pgsp2 = PopGraphicsStack.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_pgsp2);
                                    break;
                                case typeChangeLineWidth:
                                    if ((_nlw = ChangeLineWidth.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_nlw);
                                    break;
                                case typeChangeMiterLimit:
                                    if ((_cml = ChangeMiterLimit.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_cml);
                                    break;
                                case typeSetClippingPathNonZero:
                                    if ((_cpnz = SetClippingPathNonZero.FromArray(Buffer, BinRes, loopRunningOffset + 8, len)) != null)
                                        rslt.AddOperatorToList(_cpnz);
                                    break;
                                // Unknown operation tags are skipped; the outer loop still moves
                                // past the element.
                                default:
                                    break;
                            }
                        }
                        break;
                    default:
                        // Elements other than wrapped operations are skipped by their length.
                        len = BitConverter.ToInt32(Buffer, loopRunningOffset + 4);
                        break;
                }

                if (breakLoop) break;

                // Advance past the prefix and the wrapped operation.
                loopRunningOffset += (len + 8);
            }


            // The registration is removed after loading so it does not outlive this call.
            lock (BinRes.Mode.CommonLockObject)
            {
                BinRes.RemoveReference(pageName);
            }

            // Returned in wrapper mode, with wrappers already built from the loaded operations.
            return rslt;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Disposes the owned operations, saved states, live state, path, Graphics, brush, pen and
        /// wrappers, clearing each reference; a second call does nothing and errors are swallowed.
        /// </summary>
        public void Dispose()
        {
            if (m_IsDisposing) return;

            try
            {
                // Marked first, so a failure part-way is not retried.
                m_IsDisposing = true;

                if (m_gfxops != null)
                {
                    // Going backwards keeps indexes valid during RemoveAt; only disposable
                    // operations are disposed.
                    for (int i = (m_gfxops.Count - 1); i >= 0; --i)
                    {
                        if (m_gfxops[i] != null && m_gfxops[i] is IDisposable)
                        {
                            (m_gfxops[i] as IDisposable).Dispose();
                            m_gfxops[i] = null;
                        }
                        m_gfxops.RemoveAt(i);
                    }
                    m_gfxops = null;
                }
                if (m_gStateStack != null)
                {
                    // Every saved state is disposed before the stack is cleared.
                    foreach (GraphicsState gs in m_gStateStack)
                        if (gs != null) gs.Dispose();
                    m_gStateStack.Clear();
                    m_gStateStack = null;
                }

                if (m_state != null)
                {
                    m_state.Dispose();
                    m_state = null;
                }

                if (m_gfxp != null)
                {
                    m_gfxp.Dispose();
                    m_gfxp = null;
                }
                // This includes a Graphics the caller handed to ExecuteAll or
                // SignalStartPhasedExecution.
                if (m_gfx != null)
                {
                    m_gfx.Dispose();
                    m_gfx = null;
                }

                if (m_ipgb != null)
                {
                    m_ipgb.Dispose();
                    m_ipgb = null;
                }

                // The running pen may be the same object a PushPen operation holds.
                if (m_rp != null)
                {
                    m_rp.Dispose();
                    m_rp = null;
                }

                if (m_Wrappers != null)
                {
                    // Wrappers are disposed from the end, then the list is dropped.
                    for (int i = (m_Wrappers.Count - 1); i >= 0; --i)
                    {
                        if (m_Wrappers[i] != null)
                        {
                            m_Wrappers[i].Dispose();
                            m_Wrappers[i] = null;
                        }
                        m_Wrappers.RemoveAt(i);
                    }
                    m_Wrappers = null;
                }
            }
            catch
            {

            }
        }

        #endregion
    }
}
