/*
 * Represents one fingerprint tag: its text, an optional location and an integer importance. It is
 * built either from a metatag's words or from a text and an importance value. ToArray and
 * FromArray use the same coded element layout as TFRP. TFRP stores these blocks in its heap under
 * the code that is also this block's own header code, and matches tags by the text that ToString
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// This class represents the fingerprint tag primitive. These
    /// tags are essentially locations of the document elements
    /// detected during the parsing process.
    /// </summary>
    [Serializable]
    public sealed class TTagPrimitive : COMMON.BinaryFormat.ISaveable, ICloneable
    {

        /// <summary>
        /// Gets or sets the tag importance. The value should be between
        /// 0 and 1 and it reflects relative importance of the tag
        /// according to the context. While having equal tags, the higher
        /// importance of the tag the more situated the document is to the
        /// context. 
        /// </summary>
        public int Importance
        {
            get
            { 
                return m_importance; 
            }
            set
            { 
                m_importance = value; 
            }
        }
        /// <summary>
        /// Null for tags built from text alone; ToArray then writes a zero-length location element.
        /// </summary>
        TLocation m_location;
        /// <summary>
        /// Returned unchanged by ToString, which TFRP uses for its text lookups.
        /// </summary>
        string m_text;
        int m_importance;

        /// <summary>
        /// Constucts new tag primitive from metatag
        /// </summary>
        /// <param name="Tag"></param>
        public TTagPrimitive(TMetaTag Tag)
        {
            // Importance starts at 0; TFRP.AddTag overwrites it afterwards.
            Init(Tag);
            m_importance = 0;
        }

        /// <summary>
        /// Constructs a TTagPrimitive from a string and an initial importance value
        /// </summary>
        /// <param name="Text">Text of the tag</param>
        /// <param name="Importance">Importance value</param>
        public TTagPrimitive(string Text, int Importance)
        {
            // Location stays null here; callers set it separately, as FromArray does.
            m_text = Text;
            m_importance = Importance;
        }

        /// <summary>
        /// Gets or sets the location of the tag 
        /// </summary>
        public TLocation Location
        {
            get { return m_location; }
            set { m_location = value; }
        }

        /// <summary>
        /// Gets or sets the text of the tag
        /// </summary>
        public string Text
        {
            get { return m_text; }
            set { m_text = value; }
        }

        private void Init(TMetaTag Tag)
        {
            // A null metatag leaves both text and location null.
            if (Tag != null) 
            {
                StringBuilder sb = new StringBuilder();
                // Cloned so that later changes to the metatag's location do not reach this tag.
                m_location = (TLocation)Tag.Location.Clone();
                // The foreach casts every element to TWord, so any other element type throws
                // InvalidCastException; at least one element is needed for the trailing-space
                // removal below.
                foreach (TWord wd in Tag.Elements)
                {
                    sb.Append(wd.ToString()).Append(" ");
                }
                // Example: words "a" and "b" build "a b ", and removing the last character gives
                // "a b".
                m_text = sb.ToString().Remove(sb.Length - 1, 1);
            }
        }

        /// <summary>
        /// See base class
        /// </summary>
        /// <returns>Text of the tag</returns>
        public override string ToString()
        {
            return m_text;
        }

        private bool ValidateMetaTag(TMetaTag Tag)
        {
            foreach (IDocumentElement elm in Tag.Elements)
            {
                if (!(elm is TParagraph))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Writes a 20-byte header followed by location, text and importance elements, each behind
        /// a code and length prefix, and returns only the bytes for this tag; m_text must be
        /// non-null for Encoding.GetBytes.
        /// </summary>
        public byte[] ToArray()
        {
            ElementWriter eltW = new ElementWriter();

            // An absent location becomes a zero-length element, which FromArray reads back as a
            // null location.
            byte[] hLocation = m_location != null ? m_location.ToArray() : new byte[0];
            byte[] hText     = Encoding.Unicode.GetBytes(m_text);
            byte[] hImp      = BitConverter.GetBytes(m_importance);

            int RSHeapSize = eltW.GetExpectedBufferLength(new byte[][] { hLocation, hText, hImp });

            byte[] res = eltW.AllocateMemory(RSHeapSize, 0);
            
            // fill header data
            eltW.SetRunningOffset(0);
            // This header code is the one FromArray checks, and the one TFRP uses as the element
            // code for tags.
            eltW.WriteHeader(res, 33554432, RSHeapSize, 0, 0, 0);
            eltW.SetRunningOffset(20);

            // write data
            eltW.WriteDataElement(hLocation, res, 33619968);
            eltW.WriteDataElement(hText, res, 33685504);
            eltW.WriteDataElement(hImp, res, 33751040);

            return res;

        }

        internal static TTagPrimitive FromArray(byte[] Buffer, FRPBinaryProcessor BinRes)
        {
            return FromArray(Buffer, BinRes, 0, Buffer.Length);
        }

        /// <summary>
        /// Scans elements from Start + 20 up to the end given by the header's size field; a code of
        /// 0 ends the scan and unknown codes are skipped by their length.
        /// </summary>
        internal static TTagPrimitive FromArray(byte[] Buffer, FRPBinaryProcessor BinRes, int Start, int Count)
        {
            if (Buffer == null || Count < 20 || BitConverter.ToInt32(Buffer, Start) != 33554432)
                return null;

            // Example: Start 48 with a size field of 60 scans offsets 68 up to 128.
            int EndSearchingOffset = Start + 20 + BitConverter.ToInt32(Buffer, Start + 4);

            TLocation Location = null;
            string Text = null;
            int? Importance = null;
            
            int RunningOffset = Start + 20;
            while (RunningOffset < EndSearchingOffset) // heap
            {
                int InnerDataSize = 0;
                int ElementCode = BitConverter.ToInt32(Buffer, RunningOffset);
                bool EmptyElement = false;
                
                switch (ElementCode)
                {
                    case 0:
                        EmptyElement = true;
                        break;
                    case 33619968:
                        // TLocation.FromArray is given a null processor.
                        if ((InnerDataSize = BitConverter.ToInt32(Buffer, RunningOffset + 4)) != 0)
                            Location = TLocation.FromArray(Buffer, null, RunningOffset + 8, InnerDataSize);
                        break;
                    case 33685504:
                        // Empty text is written with length 0 and is therefore read as missing,
                        // which makes the whole tag come back null.
                        if ((InnerDataSize = BitConverter.ToInt32(Buffer, RunningOffset + 4)) != 0)
                            Text = System.Text.Encoding.Unicode.GetString(Buffer, RunningOffset + 8, InnerDataSize);
                        break;
                    case 33751040:
                        if ((InnerDataSize = BitConverter.ToInt32(Buffer, RunningOffset + 4)) != 0)
                            Importance = BitConverter.ToInt32(Buffer, RunningOffset + 8);
                        break;
                    default:
                        InnerDataSize = BitConverter.ToInt32(Buffer, RunningOffset + 4);
                        break;
                }
                if (EmptyElement)
                    break;
                RunningOffset += InnerDataSize + 8;
            }
            // Text and importance are required; the location is optional.
            if (Text != null && Importance != null)
            {
                TTagPrimitive ret = new TTagPrimitive(Text, Convert.ToInt32(Importance));
                ret.Location = Location;
                return ret;
            }
            return null;
        }


        public object Clone()
        {
            // The location is cloned rather than shared, so changing the copy's location leaves
            // the original alone.
            TTagPrimitive ret = new TTagPrimitive(this.m_text, m_importance);
            if (m_location != null)
                ret.Location = (TLocation)m_location.Clone();
            return ret;
        }
    }
}
