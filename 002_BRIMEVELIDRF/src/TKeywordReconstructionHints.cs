/*
 * Holds the settings for keyword detection: delimiter and ignore strings, search direction,
 * tolerances, word limits, creation method and boundaries, a mandatory flag and a format version.
 * It can copy itself deeply and convert to and from a tagged binary layout. ToArray writes a
 * 20-byte header and then one element per value, each element being a type code, a byte length and
 * the payload. FromArray walks those elements, keeps each recognised value in a nullable local,
 * and builds a new instance only when every required value was found. Repeated string elements
 * build up lists, while repeated scalar elements keep the last value read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BRIMEVEL.COMMON.BinaryFormat;

namespace BRIMEVEL.IDRF
{
    [Serializable()]
    public class TKeywordReconstructionHints : IReconstructionHints, ICloneable, ISaveable
    {
        public const int DEFAULT_VERSION_MAJOR = 1;
        public const int DEFAULT_VERSION_MINOR = 4;
        public const int DEFAULT_VERSION_BUILD = 2;
        public const int DEFAULT_VERSION_REVISION = 0;

        /// <summary>
        /// Each delimiter string and each ignore-list entry is written by ToArray as its own
        /// element, and FromArray gathers elements back into these arrays in the order they appear
        /// in the buffer.
        /// </summary>
        private String[] m_DRPKeywordDelimiters;
        private String[] m_DRPKeywordIgnoreList;
        private Boolean m_DRPKeywordSearchBelow;
        /// <summary>
        /// Stores five values (left, top, right, bottom, centering), which ToArray writes as Single
        /// elements.
        /// </summary>
        private TTolerance m_Tolerance;
        private Int32 m_DRPKeywordKeyMaxWordCount;
        private Boolean m_DRPKeywordAllowKeyBeginWithNumber;
        /// <summary>
        /// Stored as an enum but serialized as its Int32 value; FromArray drops any value that is
        /// not a defined member.
        /// </summary>
        private TKeywordCreationMethod m_CreationMethod;
        private TCreationBoundaries m_CreationBoundaries;
        private Boolean m_IsMandatory;
        private System.Version m_version;
        /// <summary>
        /// m_CreationMethod, m_CreationBoundaries and m_IsMandatory keep their type defaults here;
        /// only the keyword search settings, tolerance and version get explicit values.
        /// </summary>
        public TKeywordReconstructionHints()
        {
            m_DRPKeywordDelimiters = new String[] {":", ":="};
            m_DRPKeywordIgnoreList = new String[]  {"http://", "https://", "ftp://", "www.", ":\\", ":/"};
            m_DRPKeywordSearchBelow = true;
            // The argument order matches the one FromArray uses (left, top, right, bottom,
            // centering), so left and right are 15, top and bottom are 4, and centering is 10.
            m_Tolerance = new TTolerance(15.0f, 4.0f, 15.0f, 4.0f, 10.0f);
            m_DRPKeywordKeyMaxWordCount = 5;
            m_DRPKeywordAllowKeyBeginWithNumber = false;
            m_version = new Version(TKeywordReconstructionHints.DEFAULT_VERSION_MAJOR,
                                    TKeywordReconstructionHints.DEFAULT_VERSION_MINOR,
                                    TKeywordReconstructionHints.DEFAULT_VERSION_BUILD,
                                    TKeywordReconstructionHints.DEFAULT_VERSION_REVISION);
        }

        /// <summary>
        /// The setter stores the caller's array reference without copying it. A null array makes
        /// ToArray write no delimiter elements, but Clone requires a non-null array.
        /// </summary>
        [System.ComponentModel.Category("Keyword Detection")]
        public String[] DRPKeywordDelimiters
        {
            get { return m_DRPKeywordDelimiters; }
            set { m_DRPKeywordDelimiters = value; }
        }

        [System.ComponentModel.Category("Keyword Detection")]
        public String[] DRPKeywordIgnoreList
        {
            get { return m_DRPKeywordIgnoreList; }
            set { m_DRPKeywordIgnoreList = value; }
        }

        [System.ComponentModel.Category("Keyword Detection")]
        public Boolean DRPKeywordSearchBelow
        {
            get { return m_DRPKeywordSearchBelow; }
            set { m_DRPKeywordSearchBelow = value; }
        }
        /// <summary>
        /// Browsable(false) hides this property from property-grid editors, so tolerance can only
        /// be changed from code.
        /// </summary>
        [System.ComponentModel.Category("Keyword Detection")]
        [System.ComponentModel.Browsable(false)]
        public TTolerance Tolerance
        {
            get { return m_Tolerance; }
            set { m_Tolerance = value; }
        }

        [System.ComponentModel.Category("Keyword Detection")]
        public Boolean IsMandatory
        {
            get { return m_IsMandatory; }
            set { m_IsMandatory = value; }
        }

        [System.ComponentModel.Category("Keyword Detection")]
        public Int32 DRPKeywordKeyMaxWordCount
        {
            get { return m_DRPKeywordKeyMaxWordCount; }
            set { m_DRPKeywordKeyMaxWordCount = value; }
        }

        [System.ComponentModel.Category("Keyword Detection")]
        public Boolean DRPKeywordAllowKeyBeginWithNumber
        {
            get { return m_DRPKeywordAllowKeyBeginWithNumber; }
            set { m_DRPKeywordAllowKeyBeginWithNumber = value; }
        }

        [System.ComponentModel.Category("Keyword Detection")]
        public TCreationBoundaries CreationBoundaries
        {
            get { return m_CreationBoundaries; }
            set { m_CreationBoundaries = value; }
        }
        [System.ComponentModel.Category("Keyword Detection")]
        public TKeywordCreationMethod CreationMethod
        {
            get { return m_CreationMethod; }
            set { m_CreationMethod = value; }
        }
        [System.ComponentModel.Category("Version")]
        public System.Version Version
        {
            get { return m_version; }
            set { m_version = value; }
        }
        /// <summary>
        /// Builds a deep copy, so later edits to either instance do not reach the other. Both
        /// string arrays are copied through Array.Clone, which works because strings are immutable.
        /// Tolerance, boundaries and version are re-created. The call throws if either string
        /// array, CreationBoundaries or the version is null.
        /// </summary>
        public Object Clone()
        {
            // Starting from a default-constructed instance means any field that is not assigned
            // below would keep the constructor default rather than this instance's value.
            TKeywordReconstructionHints toClone = new TKeywordReconstructionHints();
            toClone.DRPKeywordAllowKeyBeginWithNumber = this.DRPKeywordAllowKeyBeginWithNumber;
            toClone.DRPKeywordDelimiters = this.DRPKeywordDelimiters.Clone() as String[];
            toClone.DRPKeywordIgnoreList = this.DRPKeywordIgnoreList.Clone() as String[];
            toClone.DRPKeywordKeyMaxWordCount = this.DRPKeywordKeyMaxWordCount;
            toClone.DRPKeywordSearchBelow = this.DRPKeywordSearchBelow;
            toClone.Tolerance = new TTolerance(this.m_Tolerance);
            toClone.CreationBoundaries = new TCreationBoundaries(CreationBoundaries.Left,
                                                        CreationBoundaries.Top,
                                                        CreationBoundaries.Right,
                                                        CreationBoundaries.Bottom);
            toClone.CreationMethod = this.CreationMethod;
            toClone.IsMandatory = this.IsMandatory;
            // The field is assigned directly, bypassing the property, and Version.Clone is used so
            // the copy does not share the same Version object.
            toClone.m_version = this.m_version.Clone() as System.Version;
            return toClone;
        }
        /// <summary>
        /// Serializes in two passes. The first pass turns every value into bytes and adds up the
        /// size, and the second allocates the buffer, writes the header and then writes each
        /// element with its type code. FromArray matches elements by code rather than position, so
        /// the write order here can change freely as long as each value keeps its code.
        /// </summary>
        public Byte[] ToArray()
        {
            ElementWriter elementWriter = new ElementWriter();
            Int32 bufferLength = 0;

            List<Byte[]> lDelimiters = new List<Byte[]>();
            if (m_DRPKeywordDelimiters != null)
            {
                foreach (String s in m_DRPKeywordDelimiters)
                {
                    // Strings are encoded as UTF-16 (Encoding.Unicode), two bytes per char.
                    // FromArray decodes them with the same encoding, using the stored byte length
                    // as the count.
                    Byte[] element = System.Text.Encoding.Unicode.GetBytes(s);
                    lDelimiters.Add(element);
                    // The extra 8 bytes hold each element's type code and length prefix, which
                    // FromArray reads at offset 0 and 4. For the default ":=" delimiter that is 4
                    // payload bytes plus 8, giving 12.
                    bufferLength += element.Length + 8;
                }
            }
            List<Byte[]> lIgnored = new List<Byte[]>();
            if (m_DRPKeywordIgnoreList != null)
            {
                foreach (String s in m_DRPKeywordIgnoreList)
                {
                    Byte[] element = System.Text.Encoding.Unicode.GetBytes(s);
                    lIgnored.Add(element);
                    bufferLength += element.Length + 8;
                }
            }
            // BitConverter produces 1 byte for each Boolean and 4 bytes for each Int32 or Single,
            // in machine byte order. FromArray reads them back with the matching BitConverter
            // calls.
            Byte[] baDRPKeywordSearchBelow = BitConverter.GetBytes(m_DRPKeywordSearchBelow);
            Byte[] baTopTolerance = BitConverter.GetBytes(m_Tolerance.Top);
            Byte[] baLeftTolerance = BitConverter.GetBytes(m_Tolerance.Left);
            Byte[] baBottomTolerance = BitConverter.GetBytes(m_Tolerance.Bottom);
            Byte[] baRightTolerance = BitConverter.GetBytes(m_Tolerance.Right);
            Byte[] baCenteringTolerance = BitConverter.GetBytes(m_Tolerance.Centering);
            Byte[] baDRPKeywordKeyMaxWordCount = BitConverter.GetBytes(m_DRPKeywordKeyMaxWordCount);
            // The enum is written through its Int32 value so it takes a fixed 4 bytes.
            Byte[] baCreationMethod = BitConverter.GetBytes((Int32)m_CreationMethod);
            Byte[] baCreationBoundaryTop = BitConverter.GetBytes(m_CreationBoundaries.Top);
            Byte[] baCreationBoundaryLeft = BitConverter.GetBytes(m_CreationBoundaries.Left);
            Byte[] baCreationBoundaryBottom = BitConverter.GetBytes(m_CreationBoundaries.Bottom);
            Byte[] baCreationBoundaryRight = BitConverter.GetBytes(m_CreationBoundaries.Right);
            Byte[] baIsMandatory = BitConverter.GetBytes(m_IsMandatory);
            Byte[] baDRPKeywordAllowKeyBeginWithNumber = BitConverter.GetBytes(m_DRPKeywordAllowKeyBeginWithNumber);
            Byte[] baVersionMajor;
            Byte[] baVersionMinor;
            Byte[] baVersionBuild;
            Byte[] baVersionRevision;
            if (m_version != null)
            {
                baVersionMajor = BitConverter.GetBytes(m_version.Major);
                baVersionMinor = BitConverter.GetBytes(m_version.Minor);
                baVersionBuild = BitConverter.GetBytes(m_version.Build);
                baVersionRevision = BitConverter.GetBytes(m_version.Revision);
            }
            else
            {
                baVersionMajor = new Byte[0];
                baVersionMinor = new Byte[0];
                baVersionBuild = new Byte[0];
                baVersionRevision = new Byte[0];
            }
            // The string elements were already counted in the loops above; this adds the header
            // and the fixed-size elements as measured by ElementWriter.
            bufferLength += elementWriter.GetExpectedBufferLength(
                                                                new Byte[][] { baDRPKeywordSearchBelow,
                                                                               baTopTolerance,
                                                                               baLeftTolerance,
                                                                               baBottomTolerance,
                                                                               baRightTolerance,
                                                                               baCenteringTolerance,
                                                                               baDRPKeywordKeyMaxWordCount,
                                                                               baCreationMethod,
                                                                               baCreationBoundaryTop,
                                                                               baCreationBoundaryLeft,
                                                                               baCreationBoundaryBottom,
                                                                               baCreationBoundaryRight,
                                                                               baIsMandatory,
                                                                               baDRPKeywordAllowKeyBeginWithNumber,
                                                                               baVersionMajor,
                                                                               baVersionMinor,
                                                                               baVersionBuild,
                                                                               baVersionRevision});
            Byte[] buffer = elementWriter.AllocateMemory(bufferLength, 0);
            elementWriter.SetRunningOffset(0);
            elementWriter.WriteHeader(buffer, 150994944, bufferLength, 0, 0, 0);
            // Elements begin right after the 20-byte header, which is the same offset FromArray
            // starts reading from (Start + 20).
            elementWriter.SetRunningOffset(20);

            foreach (Byte[] ba in lDelimiters)
                elementWriter.WriteDataElement(ba, buffer, 151060480);

            foreach (Byte[] ba in lIgnored)
                elementWriter.WriteDataElement(ba, buffer, 151126016);

            elementWriter.WriteDataElement(baDRPKeywordSearchBelow, buffer, 151191552);
            // The tolerance and boundary values are written under the codes that FromArray reads
            // with ToSingle, not the codes one lower that it reads as Int32.
            elementWriter.WriteDataElement(baTopTolerance, buffer, 151257345);
            elementWriter.WriteDataElement(baLeftTolerance, buffer, 151257601);
            elementWriter.WriteDataElement(baBottomTolerance, buffer, 151257857);
            elementWriter.WriteDataElement(baRightTolerance, buffer, 151258113);
            elementWriter.WriteDataElement(baCenteringTolerance, buffer, 151258369);
            elementWriter.WriteDataElement(baDRPKeywordKeyMaxWordCount, buffer, 151322624);
            elementWriter.WriteDataElement(baCreationMethod, buffer, 151453696);
            elementWriter.WriteDataElement(baCreationBoundaryTop, buffer, 151519489);
            elementWriter.WriteDataElement(baCreationBoundaryLeft, buffer, 151519745);
            elementWriter.WriteDataElement(baCreationBoundaryBottom, buffer, 151520001);
            elementWriter.WriteDataElement(baCreationBoundaryRight, buffer, 151520257);
            elementWriter.WriteDataElement(baIsMandatory, buffer, 151584768);
            elementWriter.WriteDataElement(baDRPKeywordAllowKeyBeginWithNumber, buffer, 151388160);
            elementWriter.WriteDataElement(baVersionMajor, buffer, 151650560);
            elementWriter.WriteDataElement(baVersionMinor, buffer, 151650816);
            elementWriter.WriteDataElement(baVersionBuild, buffer, 151651072);
            elementWriter.WriteDataElement(baVersionRevision, buffer, 151651328);

            return buffer;
        }
        /// <summary>
        /// Convenience overload that parses the whole buffer from offset 0. It dereferences Buffer
        /// for its length, so a null buffer throws here rather than returning null.
        /// </summary>
        internal static TKeywordReconstructionHints FromArray(Byte[] Buffer, IDRFBinaryProcessor BinRes)
        {
            return TKeywordReconstructionHints.FromArray(Buffer, BinRes, 0, Buffer.Length);
        }
        /// <summary>
        /// Returns null instead of throwing on malformed input: a short or out-of-range slice, a
        /// wrong header code, negative header counts, an empty body, or any missing required value.
        /// Parsing never reads outside Buffer[Start, Start + Count). BinRes is not used in the
        /// shown body.
        /// </summary>
        internal static TKeywordReconstructionHints FromArray(Byte[] Buffer, IDRFBinaryProcessor BinRes, Int32 Start, Int32 Count)
        {
            // 20 bytes is the header size; anything shorter cannot hold the type, length and count
            // fields read below.
            if (Buffer == null || Count < 20)
                return null;
            // Writing the check as Count > Buffer.Length - Start avoids the Int32 overflow that
            // Start + Count could hit.
            if (Start < 0 || Count > Buffer.Length - Start)
                return null;
            if (BitConverter.ToInt32(Buffer, Start) != 150994944)
                return null;

            Int32 end = Start + Count;
            Int32 datalength = BitConverter.ToInt32(Buffer, Start + 4);
            Int32 objectscount = BitConverter.ToInt32(Buffer, Start + 8);

            if (datalength < 0 || objectscount < 0)
                return null;

            // The sums are done in Int64 and clamped to end, so a huge declared length cannot
            // overflow or point past the slice. For example, Start 0, Count 100 and datalength 200
            // give datastart = min(220, 100) = 100.
            Int32 datastart = (Int32)Math.Min((Int64)datalength + Start + 20, end);
            Int32 extradatastart = (Int32)Math.Min((Int64)objectscount + datastart, end);

            // Both counts were checked to be non-negative above, so this rejects only a header
            // that declares zero data and zero extra data.
            if (((Int64)datalength + objectscount) <= 0)
                return null;

            List<String> listDelimiters = new List<String>();
            List<String> listIgnored = new List<String>();

            // Every value starts as null so the final check can tell apart "absent from the
            // buffer" and "present with a default-looking value" such as false or 0.
            Boolean? DRPKeywordSearchBelow = null;
            Single? TopTolerance = null;
            Single? LeftTolerance = null;
            Single? BottomTolerance = null;
            Single? RightTolerance = null;
            Single? CenteringTolerance = null;
            Int32? DRPKeywordKeyMaxWordCount = null;
            TKeywordCreationMethod? CreationMethod = null;
            Single? CreationBoundaryTop = null;
            Single? CreationBoundaryLeft = null;
            Single? CreationBoundaryBottom = null;
            Single? CreationBoundaryRight = null;
            Boolean? IsMandatory = null;
            Boolean? DRPKeywordAllowKeyBeginWithNumber = null;
            Int32? VersionMajor = null;
            Int32? VersionMinor = null;
            Int32? VersionBuild = null;
            Int32? VersionRevision = null;
            Int32 runningoffset = Start + 20;
            // Each element is an 8-byte prefix (Int32 type, Int32 byte length) followed by its
            // payload; the loop advances by length + 8.
            while (runningoffset < datastart)
            {
                // At least 8 bytes must remain to read the type and length of the next element;
                // otherwise parsing stops.
                if (runningoffset > end - 8)
                    break;
                Int32 declaredlength = BitConverter.ToInt32(Buffer, runningoffset + 4);
                Int32 elementlength = 0;
                Int32 elementtype = BitConverter.ToInt32(Buffer, runningoffset);
                // A nonzero type must declare a length that fits in the rest of the slice. A type
                // of zero ends the loop without its length being checked.
                if (elementtype != 0x00000000 && (declaredlength < 0 || declaredlength > end - runningoffset - 8))
                    break;
                Boolean exitandbreak = false;
                switch (elementtype)
                {
                    // A zero type code acts as a terminator, so any elements after it in the data
                    // section are ignored.
                    case 0x00000000: 
                        exitandbreak = true;
                        break;
                    case 151060480:
                        // A zero-length string element is skipped rather than added as an empty
                        // string.
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            listDelimiters.Add(new String(Encoding.Unicode.GetChars(Buffer, runningoffset + 8, elementlength)));
                        break;
                    case 151126016:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            listIgnored.Add(new String(Encoding.Unicode.GetChars(Buffer, runningoffset + 8, elementlength)));
                        break;
                    case 151191552:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            DRPKeywordSearchBelow = BitConverter.ToBoolean(Buffer, runningoffset + 8);
                        break;
                    // These five codes are read as Int32 and converted to Single, whereas the
                    // codes one higher below are read directly as Single. Both forms fill the same
                    // tolerance values, and whichever appears last wins.
                    case 151257344:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            TopTolerance = (Single)BitConverter.ToInt32(Buffer, runningoffset + 8);
                        break;
                    case 151257600:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            LeftTolerance = (Single)BitConverter.ToInt32(Buffer, runningoffset + 8);
                        break;
                    case 151257856:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            BottomTolerance = (Single)BitConverter.ToInt32(Buffer, runningoffset + 8);
                        break;
                    case 151258112:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            RightTolerance = (Single)BitConverter.ToInt32(Buffer, runningoffset + 8);
                        break;
                    case 151258368:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            CenteringTolerance = (Single)BitConverter.ToInt32(Buffer, runningoffset + 8);
                        break;
                    case 151257345:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            TopTolerance = BitConverter.ToSingle(Buffer, runningoffset + 8);
                        break;
                    case 151257601:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            LeftTolerance = BitConverter.ToSingle(Buffer, runningoffset + 8);
                        break;
                    case 151257857:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            BottomTolerance = BitConverter.ToSingle(Buffer, runningoffset + 8);
                        break;
                    case 151258113:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            RightTolerance = BitConverter.ToSingle(Buffer, runningoffset + 8);
                        break;
                    case 151258369:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            CenteringTolerance = BitConverter.ToSingle(Buffer, runningoffset + 8);
                        break;
                    case 151322624:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            DRPKeywordKeyMaxWordCount = BitConverter.ToInt32(Buffer, runningoffset + 8);
                        break;
                    case 151453696:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                        {
                            Int32 creationMethodValue = BitConverter.ToInt32(Buffer, runningoffset + 8);
                            // An undefined creation method leaves the value null, which makes the
                            // whole parse return null.
                            if (Enum.IsDefined(typeof(TKeywordCreationMethod), creationMethodValue))
                                CreationMethod = (TKeywordCreationMethod)creationMethodValue;
                        }
                        break;
                    // As with tolerance, the boundaries can come either as Int32 values converted
                    // to Single or as raw Single values under the next code up.
                    case 151519488:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            CreationBoundaryTop = (Single)BitConverter.ToInt32(Buffer, runningoffset + 8);
                        break;
                    case 151519744:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            CreationBoundaryLeft = (Single)BitConverter.ToInt32(Buffer, runningoffset + 8);
                        break;
                    case 151520000:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            CreationBoundaryBottom = (Single)BitConverter.ToInt32(Buffer, runningoffset + 8);
                        break;
                    case 151520256:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            CreationBoundaryRight = (Single)BitConverter.ToInt32(Buffer, runningoffset + 8);
                        break;
                    case 151519489:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            CreationBoundaryTop = BitConverter.ToSingle(Buffer, runningoffset + 8);
                        break;
                    case 151519745:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            CreationBoundaryLeft = BitConverter.ToSingle(Buffer, runningoffset + 8);
                        break;
                    case 151520001:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            CreationBoundaryBottom = BitConverter.ToSingle(Buffer, runningoffset + 8);
                        break;
                    case 151520257:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            CreationBoundaryRight = BitConverter.ToSingle(Buffer, runningoffset + 8);
                        break;
                    case 151584768:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            IsMandatory = BitConverter.ToBoolean(Buffer, runningoffset + 8);
                        break;
                    // This code falls between the word-count code and the creation-method code
                    // even though ToArray writes it after IsMandatory; only the code matters here.
                    case 151388160:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            DRPKeywordAllowKeyBeginWithNumber = BitConverter.ToBoolean(Buffer, runningoffset + 8);
                        break;
                    case 151650560:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            VersionMajor = BitConverter.ToInt32(Buffer, runningoffset + 8);
                        break;
                    case 151650816:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            VersionMinor = BitConverter.ToInt32(Buffer, runningoffset + 8);
                        break;
                    case 151651072:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            VersionBuild = BitConverter.ToInt32(Buffer, runningoffset + 8);
                        break;
                    case 151651328:
                        if ((elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4)) != 0)
                            VersionRevision = BitConverter.ToInt32(Buffer, runningoffset + 8);
                        break;
                    // Unknown element types are skipped using their declared length, so a buffer
                    // with extra element kinds still parses.
                    default:
                        elementlength = BitConverter.ToInt32(Buffer, runningoffset + 4);
                        break;
                }
                if (exitandbreak) break;
                // A known element with zero length advances only past its 8-byte prefix and leaves
                // its value null.
                runningoffset = runningoffset + elementlength + 8;
            }
            Int32 extradataBase = datastart;
            while(extradataBase < extradatastart)
            {
                if (extradataBase > end - 8)
                    break;
                Int32 declaredlength = BitConverter.ToInt32(Buffer, extradataBase + 4);
                Int32 elementlength = 0;
                Int32 elementtype = BitConverter.ToInt32(Buffer, extradataBase);
                if (elementtype != 0x00000000 && (declaredlength < 0 || declaredlength > end - extradataBase - 8))
                    break;
                Boolean exitandbreak = false;
                switch (elementtype)
                {
                    case 0x00000000:
                        exitandbreak = true;
                        break;
                    default:
                        elementlength = BitConverter.ToInt32(Buffer, extradataBase + 4);
                        break;
                }
                if (exitandbreak) break;
                extradataBase = extradataBase + elementlength + 8;
            }
            // DRPKeywordKeyMaxWordCount and the version parts are not part of this check; the
            // version parts fall back below when any of them is missing.
            if (DRPKeywordSearchBelow != null && TopTolerance != null && LeftTolerance != null &&
                BottomTolerance != null && RightTolerance != null && CenteringTolerance != null &&
                CreationMethod != null && CreationBoundaryTop != null &&
                CreationBoundaryLeft != null && CreationBoundaryBottom != null && CreationBoundaryRight != null &&
                IsMandatory != null && DRPKeywordAllowKeyBeginWithNumber != null)
            {
                TKeywordReconstructionHints t = new TKeywordReconstructionHints();
                // The string lists may be empty when the buffer has no such elements; they then
                // replace the constructor's default delimiters and ignore list with empty arrays.
                t.DRPKeywordDelimiters = listDelimiters.ToArray();
                t.DRPKeywordIgnoreList = listIgnored.ToArray();
                t.DRPKeywordSearchBelow = (Boolean)DRPKeywordSearchBelow;

                // The tolerance is rebuilt in left, top, right, bottom, centering order from the
                // separately parsed values, regardless of the order they appeared in the buffer.
                t.Tolerance = new TTolerance((Single)LeftTolerance, 
                                             (Single)TopTolerance, 
                                             (Single)RightTolerance, 
                                             (Single)BottomTolerance, 
                                             (Single)CenteringTolerance);
                t.DRPKeywordKeyMaxWordCount = (Int32)DRPKeywordKeyMaxWordCount;
                t.CreationMethod = CreationMethod.Value;
                t.CreationBoundaries = new TCreationBoundaries((Single)CreationBoundaryLeft,
                                                                    (Single)CreationBoundaryTop,
                                                                    (Single)CreationBoundaryRight,
                                                                    (Single)CreationBoundaryBottom);
                t.IsMandatory = (Boolean)IsMandatory;
                t.DRPKeywordAllowKeyBeginWithNumber = (Boolean)DRPKeywordAllowKeyBeginWithNumber;

                System.Version version;
                if (VersionMajor != null && VersionMinor != null &&
                    VersionBuild != null && VersionRevision != null)
                {
                    version = new Version((int)VersionMajor, (int)VersionMinor,
                                          (int)VersionBuild, (int)VersionRevision);
                }
                else
                {
                    version = new Version(1, 3, 5, 0);
                }
                t.Version = version;
                return t;
            }
            return null;
        }

    }
}
