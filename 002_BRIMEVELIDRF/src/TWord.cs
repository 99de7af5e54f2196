/*
 * Holds one word of a document: its text, its location, font attributes, angle, weight and
 * character spacing, plus references to the owning document, paragraph, element and tree node.
 * ToArray packs these into a tagged binary record: a 20-byte header with id 0x10000000, then one
 * element per field. FromArray reads such a record in two passes. The data section fills the field
 * values first, then the link section reports link strings to the binary processor under the
 * word's name. A word is built only when the required fields were found. Dispose releases the
 * object references.
 */
using System;
using System.Drawing;
using System.Text;

namespace BRIMEVEL.IDRF
{
    [Serializable]
    public class TWord : IDocumentElement, BRIMEVEL.COMMON.BinaryFormat.ISaveable, IDisposable
    {
        #region Private Properties
        private TLocation m_location;
        private TElementFlags m_elementFlags;
        private IDocumentElement m_parentElement;
        private IDocumentElement m_parentParagraph;

        private TDocument m_parent;

        private FontStyle m_fontStyle;
        private Color m_fontColour;
        private string m_text;
        private string m_fontName;
        private string m_name;
        private int m_fontSize;
        private int m_index;
        private float m_angle;
        /// <summary>
        /// Set to 0 by the constructor and never changed by this class, but ToArray still writes it
        /// as its own element.
        /// </summary>
        private int m_cellIndex;
        private float m_charSpacing;
        private T2DNode m_TreeNode;
        #endregion

        #region Public Properties
        /// <summary>
        /// A word is always reported at level 0, whatever its parents are.
        /// </summary>
        public int ElementLevel
        {
            get { return 0; }
        }

        public IDocumentElement ParentParagraph
        {
            get { return m_parentParagraph; }
            set { m_parentParagraph = value; }
        }

        public IDocumentElement ParentElement
        {
            get { return m_parentElement; }
            set { m_parentElement = value; }
        }

        public TElementFlags ElementFlags
        {
            get { return m_elementFlags; }
            set { m_elementFlags = value; }
        }

        public FontStyle FontStyle { 
            get { return m_fontStyle; }
            set { m_fontStyle = value; }
        }

        public float Angle
        {
            get { return m_angle; }
            set { m_angle = value; }
        }      

        /// <summary>
        /// The constructor builds the default Name from this prefix and the index, so index 7 gives
        /// "TWord_7".
        /// </summary>
        public static string IndexingNamePrefix
        {
            get { return "TWord_"; }
        }

        /// <summary>
        /// Read-only here; SetIndex is the only way to change it after construction.
        /// </summary>
        public int Index
        {
            get { return m_index; }
        }

        public TLocation Location
        {
            get { return m_location; }
            set { m_location = value; }
        }

        public TDocument Parent
        {
            get { return m_parent; }
            set { m_parent = value; }
        }

        public string Text
        {
            get { return m_text; }
            set { m_text = value; }
        }

        /// <summary>
        /// Counts UTF-16 code units of the text, so a character outside the Basic Multilingual
        /// Plane counts as 2.
        /// </summary>
        public int CharacterCount
        {
            get { return m_text.Length; }
        }

        public string FontName
        {
            get { return m_fontName; }
            set { m_fontName = value; }
        }


        public int FontSize
        {
            get { return m_fontSize; }
            set { m_fontSize = value; }
        }

        public float CharSpacing
        {
            get { return m_charSpacing; }
            set { m_charSpacing = value; }
        }

        public Color FontColour { 
            get { return m_fontColour; }
            set { m_fontColour = value; }
        }

        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public T2DNode TreeNode
        {
            get { return m_TreeNode; }
            set { m_TreeNode = value; }
        }

        /// <summary>
        /// Each read builds a new InternalNode from the location's Top and StartPage (OldNodeEnd
        /// uses Bottom and EndPage) and the owning document, which may be null.
        /// </summary>
        public InternalNode OldNodeBegin
        {
            get { return new InternalNode(this.Location.Top, this.Location.StartPage, this.Parent); }
        }
        public InternalNode OldNodeEnd
        {
            get { return new InternalNode(this.Location.Bottom, this.Location.EndPage, this.Parent); }
        }

        private float m_weight;
        public float Weight
        {
            get { return m_weight; }
            set { m_weight = value; }
        }

        #endregion

        /// <summary>
        /// Only the index changes; Name keeps the value built from the old index.
        /// </summary>
        public void SetIndex(int Index)
        {
            this.m_index = Index;
        }

        public override string ToString()
        {
            return m_text;
        }

        /// <summary>
        /// Leaves Parent null. Use the four-argument constructor to attach the word to a document.
        /// </summary>
        public TWord(TLocation Location, string Text, int Index)
            : this(Location, Text, null, Index)
        {
        }
        /// <summary>
        /// Font name starts null, size 0, style Regular, and angle, weight and spacing 0. The
        /// colour is the only font attribute given a non-default value.
        /// </summary>
        public TWord(TLocation Location, string Text, TDocument Parent, int Index)
        {
            // Both null and "" are rejected with a plain Exception, so every constructed word
            // starts with at least one character.
            if (string.IsNullOrEmpty(Text))
                throw new Exception("Word string can not be null.");

            // The flags object is created with this word as its owner; FromArray may replace it
            // later.
            this.m_elementFlags = new TElementFlags(this);

            this.Text = Text;

            this.m_parent = Parent;
            this.m_index = Index;

            // Opaque black: alpha 255 and zero red, green and blue.
            this.m_fontColour = Color.FromArgb(255, 0, 0, 0);

            // Index 12 gives the name "TWord_12"; callers and FromArray may overwrite it.
            this.m_name = TWord.IndexingNamePrefix + Index.ToString();

            this.m_location = Location;
            this.m_weight = 0.0f;
            this.m_cellIndex = 0;
            m_charSpacing = 0.0f;
        }


        /// <summary>
        /// The chained constructor runs first, so the validation and defaults apply before the font
        /// values are copied.
        /// </summary>
        public TWord(TLocation Location, string Text,int Index, Font font, TDocument Parent)
            : this(Location, Text, Parent, Index)
        {
            this.FontName = font.Name;
            // Font.Size is a float and the cast truncates it, so 10.5 becomes 10 and 0.9 becomes
            // 0.
            this.FontSize = (int)font.Size;
            this.FontStyle = font.Style;
        }

        /// <summary>
        /// Because the copy goes through the three-argument constructor, it gets its own new flags
        /// object owned by the copy.
        /// </summary>
        public TWord Clone()
        {
            // The copy has the same location, text, index, name, font, colour, angle, weight and
            // spacing. Parent and flags are not carried over.
            TWord copy = new TWord(this.Location.Clone() as TLocation, this.Text, this.Index);
            copy.Name = this.Name;
            copy.FontName = this.FontName;
            copy.FontSize = this.FontSize;
            copy.FontStyle = this.FontStyle;
            copy.FontColour = this.FontColour;
            copy.Angle = this.Angle;
            copy.Weight = this.Weight;
            copy.CharSpacing = this.CharSpacing;
            return copy;
        }

        #region To & From Array
        /// <summary>
        /// Each field is converted to bytes and written under its own id. Strings are UTF-16 and
        /// numbers use BitConverter's machine byte order. Angle and weight are written in their
        /// float forms, 0x10070100 and 0x10090100.
        /// </summary>
        public byte[] ToArray()
        {
            ElementWriter writer = new ElementWriter();

            byte[] locBuffer = this.m_location.ToArray();
            byte[] flagsBuffer = this.m_elementFlags.ToArray();
            byte[] styleBuffer = BitConverter.GetBytes((int)this.m_fontStyle);
            byte[] colourBuffer = BitConverter.GetBytes(this.m_fontColour.ToArgb());
            byte[] textBuffer = Encoding.Unicode.GetBytes(this.m_text);
            // A null font name is written as an empty element. A zero-length element is skipped
            // when read back, so that field comes back null.
            byte[] fontNameBuffer = Encoding.Unicode.GetBytes(this.m_fontName ?? String.Empty);
            byte[] nameBuffer = Encoding.Unicode.GetBytes(this.m_name);
            byte[] fontSizeBuffer = BitConverter.GetBytes(this.m_fontSize);
            byte[] angleBuffer = BitConverter.GetBytes(this.m_angle);
            byte[] cellIndexBuffer = BitConverter.GetBytes(this.m_cellIndex);
            byte[] weightBuffer = BitConverter.GetBytes(m_weight);
            byte[] spacingBuffer = BitConverter.GetBytes(this.m_charSpacing);

            // The writer works out the full size from all twelve element buffers before anything
            // is written, so the result is allocated once.
            int totalLength = writer.GetExpectedBufferLength(new byte[][] { locBuffer,flagsBuffer,styleBuffer,colourBuffer,textBuffer,fontNameBuffer,nameBuffer,fontSizeBuffer, angleBuffer, cellIndexBuffer, weightBuffer, spacingBuffer });
            // No link section is produced, so a record made here carries no link elements for
            // FromArray's second pass.
            int link = 0;
            byte[] result = writer.AllocateMemory(totalLength, link);

            writer.SetRunningOffset(0);
            writer.WriteHeader(result, 0x10000000, totalLength, link, 0, 0);
            // Elements start after the 20-byte header, the same offset FromArray uses to begin
            // reading data elements.
            writer.SetRunningOffset(20);

            writer.WriteDataElement(locBuffer, result, 0x06000000);
            writer.WriteDataElement(flagsBuffer, result, 0x05000000);
            writer.WriteDataElement(styleBuffer, result, 0x10010000);
            writer.WriteDataElement(colourBuffer, result, 0x10020000);
            writer.WriteDataElement(textBuffer, result, 0x10030000);
            writer.WriteDataElement(fontNameBuffer, result, 0x10040000);
            writer.WriteDataElement(nameBuffer, result, 0x10050000);
            writer.WriteDataElement(fontSizeBuffer, result, 0x10060000);
            writer.WriteDataElement(angleBuffer, result, 0x10070100);
            writer.WriteDataElement(cellIndexBuffer, result, 0x10080000);
            writer.WriteDataElement(weightBuffer, result, 0x10090100);
            writer.WriteDataElement(spacingBuffer, result, 0x100A0000);

            return result;
        }


        internal static TWord FromArray(byte[] Buffer,IDRFBinaryProcessor BinRes)
        {
            return TWord.FromArray(Buffer, BinRes, 0, Buffer.Length);
        }

        /// <summary>
        /// The header holds the id at Start, the data-section length at Start+4 and the
        /// link-section length at Start+8. Bytes Start+12 to Start+19 are not read. Count is only
        /// used for the minimum-size test; element bounds are checked against the whole buffer.
        /// </summary>
        internal static TWord FromArray(byte[] Buffer,IDRFBinaryProcessor BinRes, int Start, int Count)
        {

            // Any buffer too short for a header, or one with a different record id, gives null
            // instead of an exception.
            if (Buffer == null || Count < 20 || BitConverter.ToInt32(Buffer, Start) != 0x10000000)
                return null;

            int serializedLength = BitConverter.ToInt32(Buffer, Start + 4);
            int linkLength = BitConverter.ToInt32(Buffer, Start + 8);

            // The data section spans from Start+20 to endIndex and the link section from endIndex
            // to linkEnd. For Start 0, a data length of 200 and a link length of 40, they are 20
            // to 220 and 220 to 260.
            int startIndex = Start + 20;
            int endIndex = startIndex + serializedLength;
            int linkEnd = endIndex + linkLength;

            // If both lengths are zero, nothing is parsed and null is returned.
            if (serializedLength + linkLength > 0)
            {
                TLocation location = null;
                TElementFlags flags = null;
                FontStyle? fontStyle = null;
                Color? fontColour = null;
                string text = null;
                string fontName = null;
                string name = null;
                int? fontSize = null;
                float? angle = null;
                int? cellIndex = null;
                float? weight = null;
                float? charSpacing = null;

                // Each element is an id (4 bytes), a length (4 bytes), then that many data bytes.
                // A zero-length element leaves its field null, and a repeated id overwrites the
                // earlier value.
                int pos = Start + 20;
                while (pos < endIndex)
                {
                    // At least 8 bytes must remain to read an element's id and length; otherwise
                    // the pass stops and keeps what was read so far.
                    if (pos < 0 || pos > Buffer.Length - 8)
                        break;

                    int length = 0;
                    int id = BitConverter.ToInt32(Buffer, pos);
                    bool exitLoop = false;

                    // A negative length, or one longer than the bytes left in the buffer, rejects
                    // the whole record. A zero id is exempt because it ends the pass.
                    if (id != 0x00000000 && !IsElementLengthInRange(Buffer, pos))
                        return null;

                    switch (id)
                    {
                        case 0x00000000:
                            exitLoop = true;
                            break;
                        case 0x06000000:
                            if ((length = BitConverter.ToInt32(Buffer, pos + 4)) != 0)
                                location = TLocation.FromArray(Buffer, BinRes, pos + 8, length);
                            break;
                        case 0x05000000:
                            if ((length = BitConverter.ToInt32(Buffer, pos + 4)) != 0)
                                flags = TElementFlags.FromArray(Buffer, BinRes, pos + 8, length);
                            break;
                        case 0x10010000:
                            if ((length = BitConverter.ToInt32(Buffer, pos + 4)) != 0)
                            {
                                int existingStyle = BitConverter.ToInt32(Buffer, pos + 8);

                                // Only values 0 to 16 are accepted. Anything else leaves fontStyle
                                // null, and because fontStyle is required, the record is rejected.
                                if (existingStyle >= 0 && existingStyle <= 0x10)
                                    fontStyle = (FontStyle)existingStyle;
                            }
                            break;
                        case 0x10020000:
                            if ((length = BitConverter.ToInt32(Buffer, pos + 4)) != 0)
                                fontColour = Color.FromArgb(BitConverter.ToInt32(Buffer, pos + 8));
                            break;
                        case 0x10030000:
                            // The length is in bytes and UTF-16 uses 2 per character, so a length
                            // of 10 decodes 5 characters.
                            if ((length = BitConverter.ToInt32(Buffer, pos + 4)) != 0)
                                text = Encoding.Unicode.GetString(Buffer, pos + 8, length);
                            break;
                        case 0x10040000:
                            if ((length = BitConverter.ToInt32(Buffer, pos + 4)) != 0)
                                fontName = Encoding.Unicode.GetString(Buffer, pos + 8, length);
                            break;
                        case 0x10050000:
                            if ((length = BitConverter.ToInt32(Buffer, pos + 4)) != 0)
                                name = Encoding.Unicode.GetString(Buffer, pos + 8, length);
                            break;
                        case 0x10060000:
                            if ((length = BitConverter.ToInt32(Buffer, pos + 4)) != 0)
                                fontSize = BitConverter.ToInt32(Buffer, pos + 8);
                            break;
                        // Angle and weight are each accepted in two forms. The 0x...0000 id holds
                        // an Int32 that is converted to float, and the 0x...0100 id holds a
                        // Single. Whichever appears later wins.
                        case 0x10070000:
                            if ((length = BitConverter.ToInt32(Buffer, pos + 4)) != 0)
                                angle = (float)BitConverter.ToInt32(Buffer, pos + 8);
                            break;
                        case 0x10070100:
                            if ((length = BitConverter.ToInt32(Buffer, pos + 4)) != 0)
                                angle = BitConverter.ToSingle(Buffer, pos + 8);
                            break;
                        case 0x10080000:
                            if ((length = BitConverter.ToInt32(Buffer, pos + 4)) != 0)
                                cellIndex = BitConverter.ToInt32(Buffer, pos + 8);
                            break;
                        case 0x10090000:
                            if ((length = BitConverter.ToInt32(Buffer, pos + 4)) != 0)
                                weight = (float)BitConverter.ToInt32(Buffer, pos + 8);
                            break;
                        case 0x10090100:
                            if ((length = BitConverter.ToInt32(Buffer, pos + 4)) != 0)
                                weight = BitConverter.ToSingle(Buffer, pos + 8);
                            break;
                        case 0x100A0000:
                            if ((length = BitConverter.ToInt32(Buffer, pos + 4)) != 0)
                                charSpacing = BitConverter.ToSingle(Buffer, pos + 8);
                            break;
                        // Unknown ids are skipped using their length, so extra element types do
                        // not stop parsing.
                        default:
                            length = BitConverter.ToInt32(Buffer, pos + 4);
                            break;
                    }

                    if (exitLoop)
                        break;

                    // The 8-byte head is added to the data length: an element at 20 with length 4
                    // puts the next one at 32.
                    pos += length + 8;
                }

                // This pass runs after the data pass because it passes along the name read there.
                // If the name element was missing, null is passed instead. The same bounds and
                // zero-id rules apply as in the data pass.
                int pos2 = endIndex;
                while (pos2 < linkEnd)
                {
                    if (pos2 < 0 || pos2 > Buffer.Length - 8)
                        break;

                    int length = 0;
                    int id = BitConverter.ToInt32(Buffer, pos2);
                    bool exitLoop = false;

                    if (id != 0x00000000 && !IsElementLengthInRange(Buffer, pos2))
                        return null;

                    switch (id)
                    {
                        case 0x00000000:
                            exitLoop = true;
                            break;
                        // Both link ids are handled the same way: the UTF-16 string is given to
                        // the processor along with the word name and the id itself, which lets the
                        // processor tell the two kinds apart.
                        case 0x10F10000:
                            if ((length = BitConverter.ToInt32(Buffer, pos2 + 4)) != 0)
                            {
                                string phNoString = Encoding.Unicode.GetString(Buffer, pos2+8, length);
                                // Only one thread at a time can hold this lock object, so these
                                // calls are serialized with any other code that locks on it. Links
                                // are reported before the required-field check, so they are
                                // enrolled even when null is returned.
                                lock (BinRes.Mode.CommonLockObject)
                                {
                                    BinRes.AddLinkToEnroll(phNoString, name, id);
                                }
                            }
                            break;
                        case 0x10F00000:
                            if ((length = BitConverter.ToInt32(Buffer, pos2 + 4)) != 0)
                            {
                                string phNoString = Encoding.Unicode.GetString(Buffer, pos2 + 8, length);
                                lock (BinRes.Mode.CommonLockObject)
                                {
                                    BinRes.AddLinkToEnroll(phNoString, name, id);
                                }
                            }
                            break;
                        default:
                            length = BitConverter.ToInt32(Buffer, pos2 + 4);
                            break;
                    }

                    if (exitLoop)
                        break;

                    pos2 += length + 8;
                }

                // Every field except flags, charSpacing and fontName must be present, otherwise
                // null is returned. Records without a spacing element keep the default of 0, and
                // cellIndex is required here but not assigned.
                if (
                    location != null
                    && fontStyle != null
                    && fontColour != null
                    && text != null
                    && name != null
                    && fontSize != null
                    && angle != null
                    && cellIndex != null
                    && weight != null
                    )
                {
                    // Index 0 sets a provisional name of "TWord_0", which the next lines replace
                    // with the stored name. Callers need SetIndex for the real index, and Parent
                    // stays null.
                    TWord word = new TWord(location, text, 0);

                    word.FontStyle = (FontStyle)fontStyle;
                    word.FontColour = (Color)fontColour;
                    word.FontName = fontName;
                    word.Name = name;
                    word.FontSize = (int)fontSize;
                    word.Angle = (float)angle;
                    word.Weight = (float)weight;
                    // The flags read from the buffer have no owner yet, so they are pointed at the
                    // new word. Without a flags element, the word keeps the fresh flags its
                    // constructor made.
                    if (flags != null)
                    {
                        word.ElementFlags = flags;
                        word.ElementFlags.Parent = word;
                    }
                    if (charSpacing != null)
                        word.CharSpacing = (float)charSpacing;

                    return word;
                }
            }

            return null;
        }

        /// <summary>
        /// An element's length must be non-negative and fit in the bytes after its 8-byte head.
        /// With a 100-byte buffer and an element at 80, lengths 0 to 12 pass.
        /// </summary>
        private static bool IsElementLengthInRange(byte[] Buffer, int ElementStart)
        {
            int length = BitConverter.ToInt32(Buffer, ElementStart + 4);
            return length >= 0 && length <= Buffer.Length - ElementStart - 8;
        }
        #endregion

        #region IDisposable Members
        private bool m_IsDisposing = false;
        /// <summary>
        /// The guard makes repeat calls do nothing. Only references are cleared, while text and
        /// font values stay, so members that read Location, such as OldNodeBegin, cannot be used
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            if (!m_IsDisposing)
            {
                m_IsDisposing = true;

                this.m_parentElement = null;
                this.m_parentParagraph = null;
                this.m_location = null;
                this.m_elementFlags = null;
                this.m_parent = null;
                this.m_TreeNode = null;
            }
        }
        #endregion
    }
}
