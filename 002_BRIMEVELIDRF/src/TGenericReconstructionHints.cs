/*
 * Holds the hints used when a keyword is reconstructed (tolerance margins, a creation method,
 * creation boundaries, a mandatory flag and a format version) and turns them into and out of
 * tagged byte buffers. ToArray writes each value as a tagged element after an ElementWriter
 * header. FromArray walks the same elements back, accepting both the older integer-valued tags and
 * the float-valued *_Double tags. FromArray builds an object only when all eleven non-version
 * values are found, and picks a default version when the four version parts are not all present.
 * TTolerance carries the margins and can scale them to a bitmap height, and TCreationBoundaries is
 * a plain four-field value.
 */
using System;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    ///  Basic keyword type whose keyword will not be reconstructed. 
    ///  This kind of keyword remains unmodified.
    /// </summary>
    [Serializable]
    public class TGenericReconstructionHints : IReconstructionHints, ICloneable
    {
        public const int DEFAULT_VERSION_MAJOR = 1;
        public const int DEFAULT_VERSION_MINOR = 4;
        public const int DEFAULT_VERSION_BUILD = 2;
        public const int DEFAULT_VERSION_REVISION = 0;

        /// <summary>
        /// Tolerance and creation boundaries are structs. A new instance therefore starts with all
        /// margins and boundaries at zero, and CreationMethod at the enum's zero value, until the
        /// setters run. Only m_version is set by the constructor.
        /// </summary>
        private TTolerance m_Tolerance;
        private TKeywordCreationMethod m_CreationMethod;
        private TCreationBoundaries m_CreationBoundaries;
        private bool m_IsMandatory;
        private Version m_version;

        //IV. FULL CONSTRUCTOR =========================================================================       

        /// <summary>
        /// Constructor of new ReconstructionHints type
        /// </summary>
        public TGenericReconstructionHints()
        {
            m_version = new Version(DEFAULT_VERSION_MAJOR, DEFAULT_VERSION_MINOR, DEFAULT_VERSION_BUILD, DEFAULT_VERSION_REVISION);            
        }
               
        //V. PUBLIC PROPERTIES =========================================================================
        /// <summary>
        /// Gets or sets wether keyword's definition of boundaries is mandatory durin extraction or not.
        /// </summary>
        public TCreationBoundaries CreationBoundaries
        {
            // ToArray writes these as four floats, and FromArray needs all four to return hints.
            get { return m_CreationBoundaries; }
            set { m_CreationBoundaries = value; }
        }

        /// <summary>
        /// Gets o sets methods used in keyword extraction.
        /// </summary>
        public TKeywordCreationMethod CreationMethod
        {
            // This is stored as its int value. FromArray accepts only values defined in
            // TKeywordCreationMethod.
            get { return m_CreationMethod; }
            set { m_CreationMethod = value; }
        }

        #region IReconstructionHints Members

        /// <summary>
        /// Tolerance objects with   the margins of a keyword.
        /// </summary>
        public TTolerance Tolerance
        {
            // ToArray writes all five values, Centering included, and FromArray needs every one of
            // them to return hints.
            get { return m_Tolerance; }
            set { m_Tolerance = value; }
        }

        /// <summary>
        /// This is written as a single BitConverter boolean byte under Hint_IsMandatory. FromArray
        /// returns null when it is absent.
        /// </summary>
        public bool IsMandatory
        {
            get { return m_IsMandatory; }
            set { m_IsMandatory = value; }
        }

        /// <summary>
        /// Added for IDRF 1.3.4. Main purpose is to be used when reading old files. These new
        /// reconstruction hints were introduced becasue extraction mode can handle them.
        /// </summary>
        public Version Version
        {
            // Clone calls Clone on this value directly, so Clone needs it non-null. ToArray
            // instead writes version elements with no data bytes when it is null.
            get { return m_version; }
            set { m_version = value; }
        }

        #endregion

        //VI. PUBLIC METHODS =========================================================================

        #region ICloneable Members
        public object Clone()
        {
            // Copies every field, IsMandatory included, from this instance.
            TGenericReconstructionHints o_reconstructionHints = new TGenericReconstructionHints();

            // Each hint value is copied into the new instance. The boundaries are rebuilt with the
            // constructor's left, top, right, bottom argument order.
            o_reconstructionHints.Tolerance = new TTolerance(this.Tolerance);
            o_reconstructionHints.CreationMethod = this.CreationMethod;
            o_reconstructionHints.CreationBoundaries = new TCreationBoundaries(this.CreationBoundaries.Left,
                this.CreationBoundaries.Top, this.CreationBoundaries.Right, this.CreationBoundaries.Bottom);
            o_reconstructionHints.IsMandatory = this.IsMandatory;
            o_reconstructionHints.m_version = this.m_version.Clone() as Version;
            return o_reconstructionHints;
        }

        #endregion

        #region IReconstructionHints Members

        /// <summary>
        /// Converts the hints into an array of bytes using the following scheme. If there is information 
        /// related to a future version that you do not understand do not use it
        /// To support IDRF 1.3.4 added new Major.Minor element.
        /// </summary>
        public byte[] ToArray()
        {
            ElementWriter o_writer = new ElementWriter();
            // Every value is converted before anything is written, so all the byte arrays can be
            // measured together before the buffer is allocated. Tolerance and boundary values are
            // floats and give four bytes each.
            byte[] t = BitConverter.GetBytes(this.m_Tolerance.Top); //4
            byte[] l = BitConverter.GetBytes(this.m_Tolerance.Left);//4
            byte[] d = BitConverter.GetBytes(this.m_Tolerance.Bottom);//4
            byte[] r = BitConverter.GetBytes(this.m_Tolerance.Right);//4
            byte[] c = BitConverter.GetBytes(this.m_Tolerance.Centering);//4
            byte[] m = BitConverter.GetBytes((int)this.m_CreationMethod);//4
            byte[] tb = BitConverter.GetBytes(this.m_CreationBoundaries.Top);//4
            byte[] lb = BitConverter.GetBytes(this.m_CreationBoundaries.Left);//4
            byte[] db = BitConverter.GetBytes(this.m_CreationBoundaries.Bottom);//4
            byte[] rb = BitConverter.GetBytes(this.m_CreationBoundaries.Right);//4
            // A bool converts to a single byte, so this element's data is shorter than the others.
            byte[] mand = BitConverter.GetBytes(this.m_IsMandatory);
            #region applicable for IDRF 1.3.4
            byte[] bMajor;
            byte[] bMinor;
            byte[] bBuild;
            byte[] bRevision;
            // Without a version the four version elements are still written, but with no data
            // bytes.
            if(m_version != null)   
            {
                bMajor = BitConverter.GetBytes(m_version.Major);
                bMinor = BitConverter.GetBytes(m_version.Minor);
                bBuild = BitConverter.GetBytes(m_version.Build);
                bRevision = BitConverter.GetBytes(m_version.Revision);
            }
            else
            {
                bMajor = new byte[0];
                bMinor = new byte[0];
                bBuild = new byte[0];
                bRevision = new byte[0];
            }
            #endregion

            // The expected length covers all fifteen arrays, in the same order they are written
            // below. An element added to the writes must also be added here, or the allocated size
            // will not match what is written.
            int Length = o_writer.GetExpectedBufferLength(new byte[][] { t, l, d, r, c, 
                m, tb, lb, db, rb, mand, bMajor, bMinor, bBuild, bRevision});

            // Allocation, the header write and the running offsets must come in this order. The
            // header goes at offset 0 and carries the tag and total length that FromArray checks
            // first. Writing then resumes just past the CWD header, where the data elements begin.
            byte[] buffer = o_writer.AllocateMemory(Length, 0);
            o_writer.SetRunningOffset(0);
            o_writer.WriteHeader(buffer, (int)TElementTag.Hint_Header, Length, 0, 0, 0);
            o_writer.SetRunningOffset(ElementWriter.CWDHeaderLength);

            // The float margins go under the *_Double tags, which FromArray reads back with
            // ToSingle, bit for bit.
            o_writer.WriteDataElement(t, buffer, (int)TElementTag.Hint_Tolerance_Top_Double);
            o_writer.WriteDataElement(l, buffer, (int)TElementTag.Hint_Tolerance_Left_Double);
            o_writer.WriteDataElement(d, buffer, (int)TElementTag.Hint_Tolerance_Bottom_Double);
            o_writer.WriteDataElement(r, buffer, (int)TElementTag.Hint_Tolerance_Right_Double);
            o_writer.WriteDataElement(c, buffer, (int)TElementTag.Hint_Tolerance_Centering_Double);
            o_writer.WriteDataElement(m, buffer, (int)TElementTag.Hint_CreationMethod);
            o_writer.WriteDataElement(tb, buffer, (int)TElementTag.Hint_CreationBoundaries_Top_Double);
            o_writer.WriteDataElement(lb, buffer, (int)TElementTag.Hint_CreationBoundaries_Left_Double);
            o_writer.WriteDataElement(db, buffer, (int)TElementTag.Hint_CreationBoundaries_Bottom_Double);
            o_writer.WriteDataElement(rb, buffer, (int)TElementTag.Hint_CreationBoundaries_Right_Double);
            o_writer.WriteDataElement(mand, buffer, (int)TElementTag.Hint_IsMandatory);

            #region former IDRF 1.3.4
            // The version parts come last. FromArray does not depend on this order, because it
            // dispatches on each element's tag.
            o_writer.WriteDataElement(bMajor, buffer, (int)TElementTag.Hint_Version_Major);
            o_writer.WriteDataElement(bMinor, buffer, (int)TElementTag.Hint_Version_Minor);
            o_writer.WriteDataElement(bBuild, buffer, (int)TElementTag.Hint_Version_Build);
            o_writer.WriteDataElement(bRevision, buffer, (int)TElementTag.Hint_Version_Revision);
            #endregion

            return buffer;
        }
        internal static TGenericReconstructionHints FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
        {
            // This overload parses the whole buffer, starting at offset 0.
            return FromArray(Buffer, BinRes, 0, Buffer.Length);
        }
        internal static TGenericReconstructionHints FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            // A null buffer, a count too short for the header, or a first tag other than
            // Hint_Header all give null.
            if (Buffer == null || Count < ElementWriter.CWDHeaderLength || BitConverter.ToInt32(Buffer, Start) != (int)TElementTag.Hint_Header)
                return null;

            // The header holds the length of the reconstruction data and, after it, the length of
            // a trailing mandatory block. A negative value in either makes the buffer invalid.
            int length = BitConverter.ToInt32(Buffer, Start + ElementWriter.TagLength);
            int mandatoryLength = BitConverter.ToInt32(Buffer, Start + ElementWriter.MandatoryControlBlockLength);

            if (length < 0 || mandatoryLength < 0)
                return null;

            // The sums are done in long so a huge length cannot wrap around, and each end is
            // clamped to the buffer size. For example, with a 100-byte buffer, Start 0 and a
            // header length of int.MaxValue, the data end becomes 100 rather than a negative int.
            int ReconstructionDataEndPos = (int)Math.Min((long)Start + ElementWriter.CWDHeaderLength + length, Buffer.Length);
            int MandatoryEndPos = (int)Math.Min((long)ReconstructionDataEndPos + mandatoryLength, Buffer.Length);

            // A header that declares no data at all gives null. Because this sum is an int, two
            // very large lengths whose total wraps negative are rejected here too.
            if (length + mandatoryLength <= 0)
                return null;

            // Each hint starts as null and is set only when its tag is met with a non-zero length.
            // The final check uses this to tell which values were actually found.
            float? T = null;
            float? L = null;
            float? D = null;
            float? R = null;
            float? C = null;
            TKeywordCreationMethod? M = null;
            float? TB = null;
            float? LB = null;
            float? DB = null;
            float? RB = null;
            bool? Mand = null;
            #region applicable for IDRF 1.3.4
            int? major = null;
            int? minor = null;
            int? build = null;
            int? revision = null;
            #endregion

            // Each element is a tag, then its data length read TagLength bytes past the tag, then
            // the data MandatoryControlBlockLength bytes past the tag.
            int currPos = Start + 20 /* header (8) + HeaderSizeof(4) + LengthOfData(4) + CWD(4)*/;
            int length2 = 0;

            // The loop walks elements up to the clamped data end. If a tag appears twice, the
            // later element overwrites the earlier value.
            while (currPos < ReconstructionDataEndPos)
            {
                length2 = 0;
                // The break inside the switch only leaves the switch. exitflag is what lets an
                // EndOfDocument tag also leave the while loop.
                int currTag = BitConverter.ToInt32(Buffer, currPos);
                bool exitflag = false;
                switch (currTag)
                {
                    /// if currTag is 0 then exit
                    case (int)TElementTag.EndOfDocument:
                        exitflag = true;
                        break;

                    /// Keyword tolerance top             
                    case (int)TElementTag.Hint_Tolerance_Top:
                        // Tags without the _Double suffix hold the margin as an int, which is
                        // widened to float; a stored 3 becomes 3.0f. A zero length leaves the
                        // value null.
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        if (length2 != 0) T = Convert.ToSingle(BitConverter.ToInt32(Buffer, currPos
                            + ElementWriter.MandatoryControlBlockLength));
                        break;
                    case (int)TElementTag.Hint_Tolerance_Top_Double:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        // The _Double tags hold the float bits directly, exactly as ToArray writes
                        // them.
                        if (length2 != 0) T = BitConverter.ToSingle(Buffer, currPos + ElementWriter.MandatoryControlBlockLength);
                        break;

                    /// Keyword tolerance left             
                    case (int)TElementTag.Hint_Tolerance_Left:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        if (length2 != 0) L = Convert.ToSingle(BitConverter.ToInt32(Buffer, currPos
                            + ElementWriter.MandatoryControlBlockLength));
                        break;
                    case (int)TElementTag.Hint_Tolerance_Left_Double:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        if (length2 != 0) L = BitConverter.ToSingle(Buffer, currPos + ElementWriter.MandatoryControlBlockLength);
                        break;

                    /// Keyword tolerance bottom             
                    case (int)TElementTag.Hint_Tolerance_Bottom:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        if (length2 != 0) D = Convert.ToSingle(BitConverter.ToInt32(Buffer, currPos
                            + ElementWriter.MandatoryControlBlockLength));
                        break;
                    case (int)TElementTag.Hint_Tolerance_Bottom_Double:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        if (length2 != 0) D = BitConverter.ToSingle(Buffer, currPos + ElementWriter.MandatoryControlBlockLength);
                        break;

                    /// Keyword tolerance right             
                    case (int)TElementTag.Hint_Tolerance_Right:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        if (length2 != 0) R = Convert.ToSingle(BitConverter.ToInt32(Buffer, currPos
                            + ElementWriter.MandatoryControlBlockLength));
                        break;
                    case (int)TElementTag.Hint_Tolerance_Right_Double:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        if (length2 != 0) R = BitConverter.ToSingle(Buffer, currPos + ElementWriter.MandatoryControlBlockLength);
                        break;

                    /// Keyword tolerance centering             
                    case (int)TElementTag.Hint_Tolerance_Centering:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        if (length2 != 0) C = Convert.ToSingle(BitConverter.ToInt32(Buffer, currPos
                            + ElementWriter.MandatoryControlBlockLength));
                        break;
                    case (int)TElementTag.Hint_Tolerance_Centering_Double:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        if (length2 != 0) C = BitConverter.ToSingle(Buffer, currPos + ElementWriter.MandatoryControlBlockLength);
                        break;

                    /// Keyword creation method             
                    case (int)TElementTag.Hint_CreationMethod:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        if (length2 != 0)
                        {
                            // An int that is not a defined TKeywordCreationMethod leaves M null.
                            // Such a buffer then yields no hints at all rather than an
                            // out-of-range enum value.
                            int method = BitConverter.ToInt32(Buffer, currPos
                                + ElementWriter.MandatoryControlBlockLength);
                            if (Enum.IsDefined(typeof(TKeywordCreationMethod), method))
                                M = (TKeywordCreationMethod)method;
                        } break;

                    /// Keyword creation boundaries top             
                    case (int)TElementTag.Hint_CreationBoundaries_Top:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        if (length2 != 0) TB = Convert.ToSingle(BitConverter.ToInt32(Buffer, currPos
                            + ElementWriter.MandatoryControlBlockLength));
                        break;
                    case (int)TElementTag.Hint_CreationBoundaries_Top_Double:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        if (length2 != 0) TB = BitConverter.ToSingle(Buffer, currPos + ElementWriter.MandatoryControlBlockLength);
                        break;

                    /// Keyword creation boundaries left             
                    case (int)TElementTag.Hint_CreationBoundaries_Left:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        if (length2 != 0) LB = Convert.ToSingle(BitConverter.ToInt32(Buffer, currPos
                            + ElementWriter.MandatoryControlBlockLength));
                        break;
                    case (int)TElementTag.Hint_CreationBoundaries_Left_Double:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        if (length2 != 0) LB = BitConverter.ToSingle(Buffer, currPos + ElementWriter.MandatoryControlBlockLength);
                        break;

                    /// Keyword creation boundaries bottom             
                    case (int)TElementTag.Hint_CreationBoundaries_Bottom:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        if (length2 != 0) DB = Convert.ToSingle(BitConverter.ToInt32(Buffer, currPos
                            + ElementWriter.MandatoryControlBlockLength));
                        break;
                    case (int)TElementTag.Hint_CreationBoundaries_Bottom_Double:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        if (length2 != 0) DB = BitConverter.ToSingle(Buffer, currPos + ElementWriter.MandatoryControlBlockLength);
                        break;

                    /// Keyword creation boundaries right             
                    case (int)TElementTag.Hint_CreationBoundaries_Right:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        if (length2 != 0) RB = Convert.ToSingle(BitConverter.ToInt32(Buffer, currPos
                            + ElementWriter.MandatoryControlBlockLength));
                        break;
                    case (int)TElementTag.Hint_CreationBoundaries_Right_Double:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        if (length2 != 0) RB = BitConverter.ToSingle(Buffer, currPos + ElementWriter.MandatoryControlBlockLength);
                        break;

                    /// Keyword Mandatory              
                    case (int)TElementTag.Hint_IsMandatory:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        // Only the first data byte is read, and any non-zero byte reads as true.
                        if (length2 != 0) Mand = new bool?(BitConverter.ToBoolean(Buffer, currPos + ElementWriter.MandatoryControlBlockLength));
                        break;

                    #region IDRF 1.3.4
                    case (int)TElementTag.Hint_Version_Major:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        // Version parts are plain ints. A missing part only changes the version
                        // chosen below, not whether hints are returned.
                        if (length2 != 0) major = BitConverter.ToInt32(Buffer, currPos + ElementWriter.MandatoryControlBlockLength);
                        break;
                    case (int)TElementTag.Hint_Version_Minor:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        if (length2 != 0) minor = BitConverter.ToInt32(Buffer, currPos + ElementWriter.MandatoryControlBlockLength);
                        break;
                    case (int)TElementTag.Hint_Version_Build:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        if (length2 != 0) build = BitConverter.ToInt32(Buffer, currPos + ElementWriter.MandatoryControlBlockLength);
                        break;
                    case (int)TElementTag.Hint_Version_Revision:
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        if (length2 != 0) revision = BitConverter.ToInt32(Buffer, currPos + ElementWriter.MandatoryControlBlockLength);
                        break;
                    #endregion
                    // unknown, skip
                    default:
                        // An unknown tag is stepped over using its own length field, so elements
                        // this switch does not list are skipped rather than rejected.
                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                        break;
                }
                if (exitflag)
                {
                    break;
                }
                // The length must be non-negative and must fit between the element's data start
                // and the buffer end. Otherwise the buffer is treated as malformed and null is
                // returned, instead of the next read going out of range.
                if (length2 < 0 || length2 > Buffer.Length - currPos - ElementWriter.MandatoryControlBlockLength)
                    return null;
                // This moves past the control block and the data to the start of the next element.
                currPos += length2 + ElementWriter.MandatoryControlBlockLength;              
            }
            // read mandatory part
            int mp = ReconstructionDataEndPos;
            // The mandatory block after the data is walked only to check that each element length
            // fits. Its contents are not stored, but a bad length still makes the whole parse
            // return null.
            while (mp < MandatoryEndPos)
            {
                int mandLength = 0;
                // As in the data loop, exitflag is needed because the break inside the switch does
                // not leave the while loop.
                int mandcurrTag = BitConverter.ToInt32(Buffer, mp);
                bool exitflag = false;
                switch (mandcurrTag)
                {
                    /// if currTag is 0 then exit
                    case (int)TElementTag.EndOfDocument:
                        exitflag = true;
                        break;

                    default:
                        mandLength = BitConverter.ToInt32(Buffer, mp + ElementWriter.TagLength);
                        break;
                }
                if (exitflag)
                   break;
                if (mandLength < 0 || mandLength > Buffer.Length - mp - ElementWriter.MandatoryControlBlockLength)
                    return null;
                mp += mandLength + ElementWriter.MandatoryControlBlockLength ;
            }

            // All eleven non-version values must be present. A missing one, including a creation
            // method rejected above, gives null.
            if (T != null && L != null && D != null && R != null && C != null && M != null && TB != null && LB != null
                && DB != null && RB != null && Mand != null)
            {
                TGenericReconstructionHints hints = new TGenericReconstructionHints();
                // TTolerance takes left, top, right, bottom, centering, so the parsed T, L, R, D
                // values are reordered here. TCreationBoundaries likewise takes left, top, right,
                // bottom.
                hints.Tolerance = new TTolerance(L.Value, T.Value, R.Value, D.Value, C.Value);
                hints.CreationMethod = M.Value;
                hints.CreationBoundaries = new TCreationBoundaries(LB.Value, TB.Value, RB.Value, DB.Value);
                hints.IsMandatory = Mand.Value;
                Version version;
                                
                if(major != null && minor != null && build != null && revision!= null)
                    version = new Version(major.Value, minor.Value, build.Value, revision.Value);
                else
                    version = new Version(1,3,5,0);               

                hints.Version = version;
                return hints;
            }
            return null;       
        }
        #endregion
    }

    /// <summary>
    /// Defines tolerance as left, top, right and bottom margings of a keyword. Units are in pixel at the reference scale.
    /// </summary>
    [Serializable()]
    public struct TTolerance
    {
        // Private Attributes ===========================================================================
        private float m_Left;
        /// <summary>
        /// Centering is kept apart from the four margins because Normalized treats a value of -1
        /// differently from every other value.
        /// </summary>
        private float m_Top;
        private float m_Right;
        private float m_Bottom;

        private float m_Centering;

        // Constructor ==================================================================================
        public TTolerance(float left, float top, float right, float bottom)
        {
            m_Left = left;
            m_Top = top;
            m_Right = right;
            m_Bottom = bottom;
            // This constructor sets Centering to 0, not -1, so Normalized scales it like the
            // margins.
            m_Centering = 0;
        }

        public TTolerance(float left, float top, float right, float bottom, float centering)
        {
            m_Left = left;
            m_Top = top;
            m_Right = right;
            m_Bottom = bottom;
            m_Centering = centering;
        }

        public TTolerance(TTolerance tolerance)
        {
            // This copies all five values, Centering included.
            m_Left = tolerance.Left;
            m_Top = tolerance.Top;
            m_Right = tolerance.Right;
            m_Bottom = tolerance.Bottom;
            m_Centering = tolerance.Centering;
        }

        // Public Methods ===============================================================================
        /// <summary>
        /// Converts margin tolerance to real pixels
        /// </summary>
        /// <param name="Height">Height of bitmap containg this keyword</param>
        /// <returns>pixel value for tolerances in all directions</returns>
        public TTolerance Normalized(float Height)
        {
            // The struct starts at its default, all values zero, and each value is then filled in.
            TTolerance normalized = new TTolerance();
            
            // Each margin is scaled by a fifth of the height, then rounded up to a whole number
            // and stored back as a float. For example, with Height 20 the factor is 4, so a Top of
            // 1.3 becomes 5.2 and then 6.
            float scaleFactor = Height / 5f;            
            normalized.Bottom = (int)(Math.Ceiling((double)(this.Bottom * scaleFactor)));
            normalized.Top = (int)(Math.Ceiling((double)(this.Top * scaleFactor)));
            normalized.Left = (int)(Math.Ceiling((double)(this.Left * scaleFactor)));
            normalized.Right = (int)(Math.Ceiling((double)(this.Right * scaleFactor)));
            // A Centering of exactly -1 is passed through as -1. Any other value is scaled and
            // rounded up like the margins.
            normalized.Centering = (this.Centering != -1f) ?
                (int)(Math.Ceiling((double)(this.Centering * scaleFactor))) : -1;
            
            return normalized;
        }

        // Public Properties ============================================================================
        public float Centering
        {
            get { return m_Centering; }
            set { m_Centering = value; }
        }
        /// <summary>
        /// Gets or sets tolerance margin in the bottom of the keyword.
        /// </summary>
        public float Bottom
        {
            get { return m_Bottom; }
            set { m_Bottom = value; }
        }
        
        /// <summary>
        /// Gets or sets tolerance margin in the right of the keyword.
        /// </summary>
        public float Right
        {
            get { return m_Right; }
            set { m_Right = value; }
        }
                
        /// <summary>
        /// Gets or sets tolerance margin in the top of the keyword.
        /// </summary>
        public float Top
        {
            get { return m_Top; }
            set { m_Top = value; }
        }

        /// <summary>
        /// Gets or sets tolerance margin in the left of the keyword.
        /// </summary>
        public float Left
        {
            get { return m_Left; }
            set { m_Left = value; }
        }
    }

    /// <summary>
    /// The boundaries are plain public fields. The constructor's argument order is left, top,
    /// right, bottom, matching how Clone and FromArray call it.
    /// </summary>
    [Serializable()]
    public struct TCreationBoundaries
    {
        // Private Attributes ===========================================================================
        public float Left;
        public float Right;
        public float Top;
        public float Bottom;

        // Constructor ==================================================================================
        public TCreationBoundaries(float _Left, float _Top, float _Right, float _Bottom)
        {
            Left = _Left;
            Top = _Top;
            Right = _Right;
            Bottom = _Bottom;
        }
    }

}
