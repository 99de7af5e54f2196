using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using BRIMEVEL.TranslationManager;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Serializeable class defining detection conditions.
    /// Not serializeable in regards of the constants like for instance column header texts, etc.
    /// as well as formatting that is used while exporting.
    /// </summary>
    [Serializable, DefaultProperty("MultirunDetectionAllowed")]
    public class TConditions
    {
        /// <summary>
        /// Flags whether internal border overlapping detection needs to be activated.
        /// </summary>
        private bool m_TableBordersDetectionAllowed;


        /// <summary>
        /// Flags whether table detection overlapping detection needs to be activated.
        /// </summary>
        private bool m_TableDetectionAllowed;


        /// <summary>
        /// Flags whether keyword detection needs to be activated.
        /// </summary>
        private bool m_KeywordDetectionAllowed;


        /// <summary>
        /// Flags whether header text in tables and keywords,
        /// eg.: Appearance, Retention time, or Injection, whether these texts
        /// could be detected by translation or not, and if they are required
        /// for instance for search, filtering of template's adaptation.
        /// </summary>
        private bool m_HeadersDetectionAllowed;


        /// <summary>
        /// Flag whether images and document is allowed to detect if multiple TMP or TID found.
        /// Otherwise - dominant template or TID is considered as a winner for all processing.
        /// </summary>
        private bool m_MultirunDetectionAllowed;



        /// <summary>
        /// Reconstruction hints for table.
        /// 
        /// In documents when no tables are avaliable,
        /// but only texts (like for instance Injection Report) including
        /// internal lines, this routine might help to determine whether
        /// this exact line is a boundary of table (i.e. deletion of internal
        /// lines might destroy useful information), or simple information line
        /// somewhere is internals.
        /// </summary>
        private TTableReconstructionHints m_TableRH;


        /// <summary>
        /// Reconstruction hints for any information piece.
        /// </summary>
        private TKeywordReconstructionHints m_KeywordRH;


        private bool m_HeaderSpanToNextElement;

        private float m_coeffFont;
        #region Table reconstruction hints.
        /// <summary>
        /// Maximal row distance coeff, to determine whether set of lines are belonged to the same table, or not.
        /// </summary>
        [Category("Table Detection")]
        public float MaxRowDistanceCoeff
        {
            // This setting lives in the table hints object, so replacing TableRH, or loading a
            // record without table hints, changes it too. When TableRH is null, reading it throws.
            get { return m_TableRH.MaxRowDistanceCoeff; }
            set { m_TableRH.MaxRowDistanceCoeff = value; }
        }



        /// <summary>
        /// Get or set those substrings, that are allowed to be omitted by the sequence while checking if double line are allowed to be connected.
        /// </summary>
        [Category("Table Detection")]
        public String[] IgnorableSubStrings
        {
            get { return m_TableRH.IgnorableSubStrings; }
            set
            {
                // Empty and null entries are dropped before storing. Walking backwards keeps the
                // indexes of entries not yet visited valid while removing, so {"a", "", "b"}
                // becomes {"a", "b"}. A null array passed as the value throws.
                List<string> L = new List<string>(value);
                for (int i = value.Length - 1; i >= 0; i--)
                    if (String.IsNullOrEmpty(value[i])) L.RemoveAt(i);
                m_TableRH.IgnorableSubStrings = L.ToArray();
            }
        }



        /// <summary>
        /// Get or set those substrings, that needs to be filtered out by the template adaptation routine.
        /// </summary>
        [Category("Table Detection")]
        public String[] FilteredSubStrings
        {
            get { return m_TableRH.FilteredSubStrings; }
            set
            {
                // Same filtering as IgnorableSubStrings: null and empty entries are removed, and
                // the order of the rest is kept.
                List<string> L = new List<string>(value);
                for (int i = value.Length - 1; i >= 0; i--)
                    if (String.IsNullOrEmpty(value[i])) L.RemoveAt(i);
                m_TableRH.FilteredSubStrings = L.ToArray();
            }
        }



        /// <summary>
        /// Table borders threshold - the power of dominant color that determines a pixel
        /// as a pixel of horizontal or vertical line.
        /// </summary>
        [Category("Table Borders Detection")]
        public int TableBordersProcessorThreshold
        {
            get { return m_TableRH.TableBordersProcessorThreshold; }
            set
            {
                // A negative value is refused with a message box and the old value is kept. No
                // exception is thrown, so the property grid shows the unchanged value.
                if (value < 0) MessageBox.Show("Value can not be negative.");
                else m_TableRH.TableBordersProcessorThreshold = value;
            }
        }



        /// <summary>
        /// Table borders tolerance coefficient used to determine to what extent horizontal or vertical lines could be disjoint
        /// while they're still belonged to the same table.
        /// </summary>
        [Category("Table Borders Detection")]
        public float TableBordersProcessorTolerance
        {
            get { return m_TableRH.TableBordersProcessorTolerance; }
            set
            {
                // Same rule as the threshold: a negative tolerance is refused and the stored value
                // stays.
                if (value < 0) MessageBox.Show("Value can not be negative.");
                else m_TableRH.TableBordersProcessorTolerance = value;
            }
        }
        #endregion



        #region Keyword reconstruction hints.
        [Category("Generic")]
        [Browsable(false)]
        public TKeywordReconstructionHints KeywordRH
        {
            get { return m_KeywordRH; }
            set { m_KeywordRH = value; }
        }


        [Category("Generic")]
        [Browsable(false)]
        public TTableReconstructionHints TableRH
        {
            get { return m_TableRH; }
            set { m_TableRH = value; }
        }
        #endregion



        /// <summary>
        /// Flags whether internal borders overlapping detection
        /// needs to be activated.
        /// </summary>
        [Category("Generic Properties")]
        public bool TableBordersDetectionAllowed
        {
            get { return m_TableBordersDetectionAllowed; }
            set { m_TableBordersDetectionAllowed = value; }
        }



        /// <summary>
        /// Flags whether table detection overlapping detection needs to be activated.
        /// </summary>
        [Category("Generic Properties")]
        public bool TableDetectionAllowed
        {
            get { return m_TableDetectionAllowed; }
            set { m_TableDetectionAllowed = value; }
        }



        /// <summary>
        /// Flags whether keyword detection overlapping detection needs to be activated.
        /// </summary>
        [Category("Generic Properties")]
        public bool KeywordDetectionAllowed
        {
            get { return m_KeywordDetectionAllowed; }
            set { m_KeywordDetectionAllowed = value; }
        }



        /// <summary>
        /// Flags whether header text in tables and keywords,
        /// eg.: Appearance, Retention time, or Injection, whether these texts
        /// could be detected by translation or not, and if they are required
        /// for instance for search, filtering of template's adaptation.
        /// </summary>
        [Category("Generic Properties")]
        public bool HeadersDetectionAllowed
        {
            get { return m_HeadersDetectionAllowed; }
            set { m_HeadersDetectionAllowed = value; }
        }



        /// <summary>
        /// Flag whether images and document is allowed to detect if multiple TMP or TID found.
        /// Otherwise - dominant template or TID is considered as a winner for all processing.
        /// </summary>
        [Category("Generic Properties")]
        public bool MultirunDetectionAllowed
        {
            get { return m_MultirunDetectionAllowed; }
            set { m_MultirunDetectionAllowed = value; }
        }



        /// <summary>
        /// Get or set whether document keyword needs to contain header common cell keywords
        /// like "Appearance", "Retention Time", or "Amounts".
        /// </summary>
        [Category("Misc")]
        public bool HeaderSpanToNextElement
        {
            get { return m_HeaderSpanToNextElement; }
            set { m_HeaderSpanToNextElement = value; }
        }


        /// <summary>
        /// Font to fit table into cells.
        /// </summary>
        [Category("Misc")]
        public float OfficeFontCoeff
        {
            get { return m_coeffFont; }
            set { m_coeffFont = value; }
        }



        /// <summary>
        /// Delimiters splitting keywords into parts.
        /// </summary>
        [Category("Keyword Detection")]
        public String[] DRPKeywordDelimiters
        {
            get { return m_KeywordRH.DRPKeywordDelimiters; }
            set
            {
                // Same filtering as IgnorableSubStrings. An empty delimiter would otherwise reach
                // the keyword splitting.
                List<string> L = new List<string>(value);
                for (int i = value.Length - 1; i >= 0; i--)
                    if (String.IsNullOrEmpty(value[i])) L.RemoveAt(i);
                m_KeywordRH.DRPKeywordDelimiters = L.ToArray();
            }
        }


        /// <summary>
        /// Ignore list of text, when preceeded and succeeded by a space,
        /// keyword will get split.
        /// </summary>
        [Category("Keyword Detection")]
        public String[] DRPKeywordIgnoreList
        {
            get { return m_KeywordRH.DRPKeywordIgnoreList; }
            set
            {
                // Same filtering as IgnorableSubStrings: null and empty entries are removed before
                // the list is stored.
                List<string> L = new List<string>(value);
                for (int i = value.Length - 1; i >= 0; i--)
                    if (String.IsNullOrEmpty(value[i])) L.RemoveAt(i);
                m_KeywordRH.DRPKeywordIgnoreList = L.ToArray();
            }
        }



        /// <summary>
        /// Timewise, it is sometime more convineint to search keyword from top to bottom.
        /// </summary>
        [Category("Keyword Detection")]
        public bool DRPKeywordSearchBelow
        {
            get { return m_KeywordRH.DRPKeywordSearchBelow; }
            set { m_KeywordRH.DRPKeywordSearchBelow = value; }
        }



        /// <summary>
        /// Tolerance around the area, where header/nested text is allowed to be detected.
        /// </summary>
        [Category("Keyword Detection")]
        [Browsable(false)]
        public TTolerance DRPKeywordTolerance
        {
            get { return m_KeywordRH.Tolerance; }
            set { m_KeywordRH.Tolerance = value; }
        }



        /// <summary>
        /// Maximal word count in the keywords.
        /// </summary>
        [Category("Keyword Detection")]
        public int DRPKeywordKeyMaxWordCount
        {
            get { return m_KeywordRH.DRPKeywordKeyMaxWordCount; }
            set { m_KeywordRH.DRPKeywordKeyMaxWordCount = value; }
        }



        /// <summary>
        /// Tolerance around the area, where header/nested text is allowed to be detected.
        /// </summary>
        [Category("Table Detection")]
        [Browsable(false)]
        public TTolerance TableTolerance
        {
            get { return m_TableRH.Tolerance; }
            set { m_TableRH.Tolerance = value; }
        }



        /// <summary>
        /// Constructor.
        /// </summary>
        public TConditions()
        {
            // [ Routine to detect boundaries in the missing tables (when we don't have tables at all in the file ) ]
            m_TableRH = new TTableReconstructionHints(2);
            // [ ------------------------ Table reconstruction Hints - tables are hated by default ---------------- ]



            // [ --------------------------------- Keyword reconstruction hints ---------------------------------- ]
            m_KeywordRH = new TKeywordReconstructionHints();
            // [ -------------------------------------------------------------------------------------------------- ]



            // [ Generic conditions ]
            m_TableBordersDetectionAllowed = false;
            m_TableDetectionAllowed = false;
            m_KeywordDetectionAllowed = false;
            m_HeadersDetectionAllowed = m_MultirunDetectionAllowed = m_HeaderSpanToNextElement = false;
            // [ ------------------ ]

            m_coeffFont = 1f;
        }



        /// <summary>
        /// Deep copy.
        /// </summary>
        public TConditions Clone()
        {
            TConditions T = new TConditions();
            // The hint objects are cloned instead of shared, so editing a copy in the property
            // grid leaves the source unchanged. A null hint block throws here.
            T.TableRH = m_TableRH.Clone() as TTableReconstructionHints;
            T.KeywordRH = m_KeywordRH.Clone() as TKeywordReconstructionHints;
            T.TableBordersDetectionAllowed = m_TableBordersDetectionAllowed;
            T.TableDetectionAllowed = m_TableDetectionAllowed;
            T.KeywordDetectionAllowed = m_KeywordDetectionAllowed;
            T.HeadersDetectionAllowed = m_HeadersDetectionAllowed;
            T.MultirunDetectionAllowed = m_MultirunDetectionAllowed;
            T.HeaderSpanToNextElement = m_HeaderSpanToNextElement;
            // OfficeFontCoeff is copied along with the flags; any new field must be added here as
            // well as in ToArray and FromArray.
            T.OfficeFontCoeff = m_coeffFont;
            return T;
        }



        /// <summary>
        /// Represent class as byte array.
        /// </summary>
        /// <returns></returns>
        public Byte[] ToArray()
        {
            ElementWriter W = new ElementWriter();

            Byte[] TB_Allowed = BitConverter.GetBytes(m_TableBordersDetectionAllowed);
            Byte[] T_Allowed = BitConverter.GetBytes(m_TableDetectionAllowed);
            Byte[] K_Allowed = BitConverter.GetBytes(m_KeywordDetectionAllowed);
            Byte[] H_Allowed = BitConverter.GetBytes(m_HeadersDetectionAllowed);

            Byte[] MR_Allowed = BitConverter.GetBytes(m_MultirunDetectionAllowed);

            // A null hint block becomes a zero-length array, so serialization does not fail when
            // TableRH or KeywordRH was set to null.
            Byte[] TableRH = m_TableRH != null ? m_TableRH.ToArray() : new byte[0];
            Byte[] KeyRH = m_KeywordRH != null ? m_KeywordRH.ToArray() : new byte[0];

            Byte[] H_Span = BitConverter.GetBytes(m_HeaderSpanToNextElement);
            Byte[] F_Coeff = BitConverter.GetBytes(m_coeffFont);

            // The buffer size is computed from the same nine arrays that are written below, so any
            // element added to the writes must also be added to this list.
            int BufferLength = W.GetExpectedBufferLength(new Byte[][]{
                TB_Allowed, T_Allowed, K_Allowed, H_Allowed, MR_Allowed, TableRH, KeyRH, H_Span, F_Coeff
            });
            Byte[] Buffer = W.AllocateMemory(BufferLength, 0);
            W.SetRunningOffset(0);

            // The header is 20 bytes: tag, total length and three zero fields. The running offset
            // is then moved past it, so element writing starts at offset 20, which is where
            // FromArray begins reading.
            W.WriteHeader(Buffer, 0x03000000, BufferLength, 0, 0, 0);
            W.SetRunningOffset(20);
            W.WriteDataElement(TB_Allowed, Buffer, 0x03010000);
            W.WriteDataElement(T_Allowed, Buffer, 0x03020000);
            W.WriteDataElement(K_Allowed, Buffer, 0x03030000);
            W.WriteDataElement(H_Allowed, Buffer, 0x03040000);
            W.WriteDataElement(MR_Allowed, Buffer, 0x03050000);

            // The hint blocks use their own tags, 0x0A000000 and 0x09000000. A null hint block is
            // written as an empty element, which FromArray skips and leaves null.
            W.WriteDataElement(TableRH, Buffer, 0x0A000000);
            W.WriteDataElement(KeyRH, Buffer, 0x09000000);
            W.WriteDataElement(H_Span, Buffer, 0x03060000);
            // Tag 0x03000000 is reused here for the coefficient; FromArray tells it apart from the
            // header only by its position after offset 20.
            W.WriteDataElement(F_Coeff, Buffer, 0x03000000);
            return Buffer;
        }




        /// <summary>
        /// Parses the whole buffer as a single conditions record; a null buffer throws here, before
        /// the null check inside the overload.
        /// </summary>
        internal static TConditions FromArray(Byte[] Buffer, IDRFBinaryProcessor BinRes)
        {
            return FromArray(Buffer, BinRes, 0, Buffer.Length);
        }
        internal static TConditions FromArray(Byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            // Rejects a null buffer, a window shorter than the 20-byte header, or a window running
            // past the end of the buffer, and requires the header tag 0x03000000 at Start. A
            // failed check returns null rather than throwing.
            if ((Buffer == null || Count < 20 || Start < 0 || Start > Buffer.Length - Count)
                || BitConverter.ToInt32(Buffer, Start) != 0x03000000) return null;

            int DataLength = BitConverter.ToInt32(Buffer, Start + 4);
            if (DataLength < 0) return null;
            // The declared data length is clamped to what the window holds, so a header claiming
            // more bytes than were passed in cannot make the loop read past Start + Count.
            int DataEnd = Start + 20 + Math.Min(DataLength, Count - 20);

            bool? TB_Allowed = null;
            bool? T_Allowed = null;
            bool? K_Allowed = null;
            bool? H_Allowed = null;
            bool? M_Allowed = null;
            TTableReconstructionHints TRH = null;
            TKeywordReconstructionHints KRH = null;
            bool? HS = null;
            float? Coeff = null;

            int i = Start + 20;
            while (i < DataEnd)
            {
                int Length = 0;
                // Each element needs a 4-byte tag and, unless the tag is zero, a 4-byte length, so
                // a partial element at the end ends parsing quietly instead of overrunning the
                // buffer.
                if (i > DataEnd - 4) break;
                int INAME = BitConverter.ToInt32(Buffer, i);
                bool Break = false;

                if (INAME != 0)
                {
                    if (i > DataEnd - 8) break;
                    int ElementLength = BitConverter.ToInt32(Buffer, i + 4);
                    // A negative length or one reaching past the clamped end stops parsing; the
                    // fields found so far are kept and judged by the completeness check below.
                    if (ElementLength < 0 || ElementLength > DataEnd - i - 8) break;
                }

                switch (INAME)
                {
                    // A zero tag acts as a terminator, so zero padding after the last element ends
                    // the loop.
                    case 0:
                        Break = true;
                        break;

                    // A zero-length element leaves the flag unset, which makes the whole record
                    // rejected by the completeness check below.
                    case 0x03010000: if ((Length = BitConverter.ToInt32(Buffer, i + 4)) != 0)
                            TB_Allowed = BitConverter.ToBoolean(Buffer, i + 8);
                        break;


                    case 0x03020000: if ((Length = BitConverter.ToInt32(Buffer, i + 4)) != 0)
                            T_Allowed = BitConverter.ToBoolean(Buffer, i + 8);
                        break;

                    case 0x03030000: if ((Length = BitConverter.ToInt32(Buffer, i + 4)) != 0)
                            K_Allowed = BitConverter.ToBoolean(Buffer, i + 8);
                        break;

                    case 0x03040000: if ((Length = BitConverter.ToInt32(Buffer, i + 4)) != 0)
                            H_Allowed = BitConverter.ToBoolean(Buffer, i + 8);
                        break;

                    case 0x03050000: if ((Length = BitConverter.ToInt32(Buffer, i + 4)) != 0)
                            M_Allowed = BitConverter.ToBoolean(Buffer, i + 8);
                        break;

                    // Table reconstruction hints.
                    case 0x0a000000: if ((Length = BitConverter.ToInt32(Buffer, i + 4)) != 0)
                            TRH = TTableReconstructionHints.FromArray(Buffer, BinRes, i + 8, Length);
                        break;

                    case 0x09000000: if ((Length = BitConverter.ToInt32(Buffer, i + 4)) != 0)
                            KRH = TKeywordReconstructionHints.FromArray(Buffer, BinRes, i + 8, Length);
                        break;
                    // The font coefficient is written under the same tag as the record header,
                    // 0x03000000. Inside the loop this tag means the coefficient and must keep a
                    // length of at least four bytes; changing either tag's meaning breaks old
                    // records.
                    case 0x03000000: if ((Length = BitConverter.ToInt32(Buffer, i + 4)) >= sizeof(float))
                            Coeff = BitConverter.ToSingle(Buffer, i + 8);
                        break;

                    case 0x03060000: if ((Length = BitConverter.ToInt32(Buffer, i + 4)) != 0)
                            HS = BitConverter.ToBoolean(Buffer, i + 8);
                        break;
                    // Unknown tags are skipped by their declared length, so records with extra
                    // elements still load.
                    default: Length = BitConverter.ToInt32(Buffer, i + 4); break;
                }
                if (Break) break;
                // Every element is advanced by its declared length plus the 8-byte tag and length
                // prefix, whether or not its value was used.
                i += Length + 8;
            }
            // Every flag, the header span and the coefficient must be present, or the record is
            // rejected with null. The two hint blocks are not required; when absent they stay null
            // and replace the defaults built by the constructor.
            if
            (
                TB_Allowed != null
                && T_Allowed != null
                && K_Allowed != null
                && H_Allowed != null
                && HS != null
                && M_Allowed != null
                && Coeff != null
            )
            {
                TConditions T = new TConditions();
                T.TableBordersDetectionAllowed = Convert.ToBoolean(TB_Allowed);
                T.TableDetectionAllowed = Convert.ToBoolean(T_Allowed);
                T.KeywordDetectionAllowed = Convert.ToBoolean(K_Allowed);
                T.HeadersDetectionAllowed = Convert.ToBoolean(H_Allowed);
                T.MultirunDetectionAllowed = Convert.ToBoolean(M_Allowed);
                T.TableRH = TRH;
                T.KeywordRH = KRH;
                T.HeaderSpanToNextElement = Convert.ToBoolean(HS);
                T.OfficeFontCoeff = Convert.ToSingle(Coeff);
                return T;
            }
            else return null;
        }
    }
}
