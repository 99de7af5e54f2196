/*
 * Writes binary records made of a 20-byte header followed by tagged data elements, either into a
 * preallocated byte array or onto a MemoryStream. Array writes go to the index held in
 * m_runningOffset, which each write advances. A caller therefore sizes the array with
 * AllocateMemory or GetExpectedBufferLength, sets the start with SetRunningOffset, and writes the
 * header before its elements. Stream writes use the stream's own position instead. The
 * compressed-element methods reserve room for the header, deflate the payload after it, then seek
 * back and fill in the lengths once the compressed size is known.
 */
#region UsingDirectives

using System;
using System.Text;
using System.IO;
using System.IO.Compression;

#endregion UsingDirectives

namespace BRIMEVEL.IDRF
{
    internal class ElementWriter
    {
        #region ConstantsRegion

        // Offsets inside a 20-byte record header and inside a tagged element.
        internal const int TagLength = 4;
        /// <summary>
        /// Four-byte element tag plus four-byte payload length that come before every data
        /// element's payload.
        /// </summary>
        internal const int MandatoryControlBlockLength = 8;
        /// <summary>
        /// Five four-byte integers: type, internals length, references length and two reserved
        /// values.
        /// </summary>
        internal const int CWDHeaderLength = 20;

        // Table reconstruction hints: the record tag and the tags of its elements. A "Tint"
        // tag without a field name is the older integer form of the float tag after it.
        internal const int TTableReconstructionHints = 0x0D000000;
        internal const int TfloatMaxRowDistanceCoeff = 0x0D010100;
        internal const int TByteArrayIgnorableSubstring = 0x0D020000;
        internal const int TByteArrayFilteredSubstring = 0x0D030000;
        internal const int TintMinRowsCount = 0x0D040000;
        internal const int TintMaxMergeRowsCount = 0x0D050000;
        internal const int TintMaxMergeWorstRowsCount = 0x0D060000;
        internal const int TboolTableWithoutHeaderAllowed = 0x0D070000;
        internal const int Tints = 0x0D080000;
        internal const int TfloatToleranceTop = 0x0D080100;
        internal const int Tintl = 0x0D090000;
        internal const int TfloatToleranceLeft = 0x0D090100;
        internal const int Tintb = 0x0D0A0000;
        internal const int TfloatToleranceBottom = 0x0D0A0100;
        internal const int Tintr = 0x0D0B0000;
        internal const int TfloatToleranceRight = 0x0D0B0100;
        internal const int Tintc = 0x0D0C0000;
        internal const int TfloatToleranceCentering = 0x0D0C0100;
        internal const int TboolIsMandatory = 0x0D0D0000;
        internal const int TfloatTableBordersProcessorTolerance = 0x0D0E0100;
        internal const int TintTableBordersProcessorThreshold = 0x0D0F0000;
        internal const int TfloatMinimumColumnFillRatio = 0x0D100100;
        internal const int TintCreationHintsMethod = 0x0D110000;
        internal const int Tintty = 0x0D120000;
        internal const int TintCreationHintsBoundariesTop = 0x0D120100;
        internal const int Tintly = 0x0D130000;
        internal const int TintCreationHintsBoundariesLeft = 0x0D130100;
        internal const int Tintby = 0x0D140000;
        internal const int TintCreationHintsBoundariesBottom = 0x0D140100;
        internal const int Tintry = 0x0D150000;
        internal const int TintCreationHintsBoundariesRight = 0x0D150100;
        internal const int TBTableReconstructionHintsModifications = 0x0D160000;
        internal const int TintSimilarMaxDistance = 0x0D170000;
        internal const int TboolHorizontallyBound = 0x0D180000;
        internal const int TboolSearchSimilar = 0x0D190000;
        internal const int TboolHeaderApproximation = 0x0D1A0000;
        internal const int TboolUseByBorderInAutomatic = 0x0D1B0000;
        internal const int TboolLockBordersColor = 0x0D1C0000;
        internal const int TboolLockByColCount = 0x0D1D0000;
        internal const int TboolLockByRowCount = 0x0D1E0000;
        internal const int TbyteArrayCustomColor = 0x0D1F0000;
        internal const int TintVersionMajor = 0x0D200000;
        internal const int TintVersionMinor = 0x0D200100;
        internal const int TintVersionBuild = 0x0D200200;
        internal const int TintVersionRevision = 0x0D200300;
        internal const int TfloatTableFillRatio = 0x0D210100;
        internal const int TintMaxVerifiedColMergeCount = 0x0D220000;
        internal const int TintMaxProblematicColMergeCount = 0x0D230000;
        internal const int TboolRowMergeAllowed = 0x0D240000;
        internal const int TboolMaintainOriginalCells = 0x0D250000;
        internal const int TintHeaderRowsCount = 0x0D260000;

        #endregion ConstantsRegion

        #region FieldsRegion

        /// <summary>
        /// Index in the destination array where the next array-based write starts. Array writes
        /// advance it by what they wrote; the MemoryStream overloads never read or change it.
        /// </summary>
        int m_runningOffset;

        #endregion FieldsRegion

        #region ExternalMethodsRegion

        internal ElementWriter()
        {
            // A fresh writer therefore writes a record's header at the very start of the array.
            m_runningOffset = 0;
        }

        #endregion //ExternalMethodsRegion

        #region HelperMethodsRegion

        /// <summary>
        /// Needed before writing anywhere but the current offset. For example, after a header
        /// written from 0 the offset is already 20.
        /// </summary>
        internal void SetRunningOffset(int Offset)
        {
            m_runningOffset = Offset;
        }

        /// <summary>
        /// Writes the five integers in BitConverter's host byte order (little-endian on common
        /// platforms) and advances the offset by 20. For example, a call at offset 40 fills bytes
        /// 40 to 59 and leaves the offset at 60.
        /// </summary>
        internal void WriteHeader(
            byte[] Destination,
            int Type,
            int InternalsLength,
            int ReferencesLength,
            int Reserved1,
            int Reserved2)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(Type), 0, Destination, m_runningOffset, 4);
            m_runningOffset += 4;
            Buffer.BlockCopy(BitConverter.GetBytes(InternalsLength), 0, Destination, m_runningOffset, 4);
            m_runningOffset += 4;
            Buffer.BlockCopy(BitConverter.GetBytes(ReferencesLength), 0, Destination, m_runningOffset, 4);
            m_runningOffset += 4;
            Buffer.BlockCopy(BitConverter.GetBytes(Reserved1), 0, Destination, m_runningOffset, 4);
            m_runningOffset += 4;
            Buffer.BlockCopy(BitConverter.GetBytes(Reserved2), 0, Destination, m_runningOffset, 4);
            m_runningOffset += 4;
        }

        internal void WriteHeader(byte[] Destination, long Type, int InternalsLength, int ReferencesLength, int Reserved1, int Reserved2)
        {
            // The cast keeps only the low 32 bits, so tag values such as 0x7F000000L pass through
            // unchanged.
            WriteHeader(Destination, (int)Type, InternalsLength, ReferencesLength, Reserved1, Reserved2);
        }

        /// <summary>
        /// A header whose two reserved values both repeat the length, for readers that check
        /// that they agree.
        /// </summary>
        internal void WriteHeader(byte[] Destination, int Type, int InternalsLength)
        {
            WriteHeader(Destination, Type, InternalsLength, 0, InternalsLength, InternalsLength);
        }

        /// <summary>
        /// Writes the same 20-byte layout at the stream's current position. The compressed-element
        /// methods call it after seeking back to a reserved gap.
        /// </summary>
        internal void WriteHeader(
            MemoryStream Buffer,
            int Type,
            int InternalsLength,
            int ReferencesLength,
            int Reserved1,
            int Reserved2)
        {
            Buffer.Write(BitConverter.GetBytes(Type), 0, 4);
            Buffer.Write(BitConverter.GetBytes(InternalsLength), 0, 4);
            Buffer.Write(BitConverter.GetBytes(ReferencesLength), 0, 4);
            Buffer.Write(BitConverter.GetBytes(Reserved1), 0, 4);
            Buffer.Write(BitConverter.GetBytes(Reserved2), 0, 4);
        }

        /// <summary>
        /// Layout is tag, payload length, payload, and the offset advances by 8 plus the length.
        /// For example, a 5-byte source at offset 20 fills 20 to 32 and leaves the offset at 33. A
        /// null source throws when its Length is read.
        /// </summary>
        internal void WriteDataElement(byte[] Source, byte[] Destination, int Type)
        {
            // An empty source writes nothing, not even its tag, so the element is simply absent
            // for readers.
            if (Source.Length == 0) return;
            Buffer.BlockCopy(BitConverter.GetBytes(Type), 0, Destination, m_runningOffset, 4);
            m_runningOffset += 4;
            Buffer.BlockCopy(BitConverter.GetBytes(Source.Length), 0, Destination, m_runningOffset, 4);
            m_runningOffset += 4;
            Buffer.BlockCopy(Source, 0, Destination, m_runningOffset, Source.Length);
            m_runningOffset += Source.Length;
        }

        internal void WriteDataElement(byte[] Source, byte[] Destination, long Type)
        {
            // Keeps the low 32 bits of the tag.
            WriteDataElement(Source, Destination, (int)Type);
        }

        /// <summary>
        /// Same layout as the array overload, written at the stream's position. Empty sources are
        /// skipped here too.
        /// </summary>
        internal void WriteDataElement(byte[] Source, System.IO.MemoryStream DestinationStream, int Type)
        {
            if (Source.Length == 0) return;
            DestinationStream.Write(BitConverter.GetBytes(Type), 0, 4);
            DestinationStream.Write(BitConverter.GetBytes(Source.Length), 0, 4);
            DestinationStream.Write(Source, 0, Source.Length);
        }

        /// <summary>
        /// WriteTo copies the source's whole buffer whatever its current position is.
        /// </summary>
        internal void WriteDataElement(MemoryStream SourceStream, MemoryStream DestinationStream, int Type)
        {
            if (SourceStream.Length == 0) return;
            DestinationStream.Write(BitConverter.GetBytes(Type), 0, 4);
            // Length is a long. Only the first four of its eight bytes are written, which on a
            // little-endian host are the low 32 bits.
            DestinationStream.Write(BitConverter.GetBytes(SourceStream.Length), 0, 4);
            SourceStream.WriteTo(DestinationStream);
        }

        /// <summary>
        /// Produces a 20-byte header and a TypeData tag and length, followed by the deflated
        /// concatenation of all source arrays. When it returns, the destination stream is
        /// positioned at the end of the record.
        /// </summary>
        internal void WriteCompressedElement(
            MemoryStream DestinationStream,
            int TypeBlock,
            int TypeData,
            int Reserved1,
            int Reserved2,
            params byte[][] SourceData)
        {
            // A null or empty source list, or no destination, writes nothing at all.
            if (SourceData == null || SourceData.Length == 0 || DestinationStream == null)
                return;
            byte[] buffer = null;
            // With one array the input is compressed in place without copying. A single empty
            // array still produces a record.
            if (SourceData.Length == 1) buffer = SourceData[0];
            else
            {
                // Several arrays are joined in argument order. For example, arrays of 3 and 4
                // bytes become one 7-byte buffer.
                int length = 0;
                foreach (byte[] data in SourceData)
                    length += data.Length;
                buffer = new byte[length];
                int Index = 0;
                foreach (byte[] data in SourceData)
                {
                    Buffer.BlockCopy(data, 0, buffer, Index, data.Length);
                    Index += data.Length;
                }
            }
            // leaveOpen is true so that closing the deflater later does not close the destination,
            // which is still needed for the header back-patch.
            DeflateStream deflate = new DeflateStream(DestinationStream, CompressionMode.Compress, true);
            // Start of the record, remembered so the header can be written there once the size is
            // known.
            long headerPosition = DestinationStream.Position;
            // Skips 28 bytes, the 20-byte header plus the 8-byte tag and length, so compressed
            // output begins right after them. Writing past the end of a MemoryStream extends it.
            DestinationStream.Seek(28, SeekOrigin.Current);
            deflate.Write(buffer, 0, buffer.Length);
            deflate.Flush();
            // Close writes the final deflate block. The position read next is only the true end
            // after this.
            deflate.Close();
            long dataPosition = DestinationStream.Position;
            DestinationStream.Seek(headerPosition, SeekOrigin.Begin);
            // InternalsLength covers the control block and the compressed bytes. For example, a
            // record at 100 with 50 compressed bytes ends at 178, giving 58.
            WriteHeader(DestinationStream, TypeBlock, Convert.ToInt32(dataPosition - headerPosition - CWDHeaderLength), 0, Reserved1, Reserved2);
            DestinationStream.Write(BitConverter.GetBytes(TypeData), 0, 4);
            // Payload length excludes the control block (50 in the example above). It is a long,
            // so only its first four bytes are written.
            DestinationStream.Write(BitConverter.GetBytes(dataPosition - headerPosition - CWDHeaderLength - MandatoryControlBlockLength), 0, 4);
            // Returns to the end of the record so that later writes append after it.
            DestinationStream.Seek(dataPosition, SeekOrigin.Begin);
        }

        /// <summary>
        /// Same record layout as the array overload, with the stream's whole buffer as input. An
        /// empty source stream is not skipped: a record is still written.
        /// </summary>
        internal void WriteCompressedElement(
            MemoryStream DestinationStream,
            int TypeBlock,
            int TypeData,
            int Reserved1,
            int Reserved2,
            MemoryStream SourceStream)
        {
            if (SourceStream == null || DestinationStream == null)
                return;
            DeflateStream deflate = new DeflateStream(DestinationStream, CompressionMode.Compress, true);
            long headerPosition = DestinationStream.Position;
            DestinationStream.Seek(28, SeekOrigin.Current);
            // WriteTo sends the entire source buffer into the deflater, whatever the source's
            // position is.
            SourceStream.WriteTo(deflate);
            deflate.Flush();
            deflate.Close();
            long dataPosition = DestinationStream.Position;
            DestinationStream.Seek(headerPosition, SeekOrigin.Begin);
            WriteHeader(DestinationStream, TypeBlock, Convert.ToInt32(dataPosition - headerPosition - CWDHeaderLength), 0, Reserved1, Reserved2);
            DestinationStream.Write(BitConverter.GetBytes(TypeData), 0, 4);
            DestinationStream.Write(BitConverter.GetBytes(dataPosition - headerPosition - CWDHeaderLength - MandatoryControlBlockLength), 0, 4);
            DestinationStream.Seek(dataPosition, SeekOrigin.Begin);
        }

        /// <summary>
        /// Reserves the header plus tag, length and payload for every buffer, empty ones included.
        /// For example, buffers of 10 and 0 bytes give 20 + 18 + 8 = 46.
        /// </summary>
        internal byte[] AllocateMemory(params byte[][] Data)
        {
            int length = 0;
            foreach (byte[] buffer in Data)
                length += buffer.Length + MandatoryControlBlockLength;
            return new byte[CWDHeaderLength + length];
        }

        internal byte[] AllocateMemory(int InternalsLength)
        {
            // Record with no references section.
            return AllocateMemory(InternalsLength, 0);
        }

        internal byte[] AllocateMemory(int InternalsLength, int ReferencesLength)
        {
            // Header plus both sections. For example, 30 and 6 give 56 bytes.
            return new byte[CWDHeaderLength + InternalsLength + ReferencesLength];
        }

        /// <summary>
        /// Returns what a record's InternalsLength should be for these elements, without the
        /// 20-byte header. Empty buffers count nothing, matching WriteDataElement, which skips
        /// them. For example, buffers of 10 and 0 bytes give 18.
        /// </summary>
        internal int GetExpectedBufferLength(params byte[][] Buffer)
        {
            int length = 0;
            foreach (byte[] data in Buffer)
                if (data.Length != 0)
                    length += data.Length + MandatoryControlBlockLength;
            return length;
        }
        #endregion //HelperMethodsRegion
    }
}
