/*
 * TIDRF is the root object that owns a document, metadata, state and conditions. It converts
 * itself to and from a binary layout: ToArray writes a header of random ID, state, metadata and
 * conditions, plus a footer naming the document. FromArray reads that layout back into an existing
 * root and reports when the buffer's random ID clashes with the one the root already holds. Saving
 * to file, saving to a stream and cloning go through IDRFBinaryProcessor. InitPreparation sets the
 * conditions and attaches TreeFunctions to the document. Dispose releases the owned parts once.
 */
namespace BRIMEVEL.IDRF
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Threading;
    using BRIMEVEL.IDRF.IntervalTree;
    using BRIMEVEL.COMMON.BinaryFormat;

    [Serializable]
    // Root Idrf element.  Contains Transformation Source Document and State
    public class TIDRF : ICloneable, ISaveable, IDisposable
    {
        public static class Utility
        {
            /// <summary>
            /// The list is walked from the end so that RemoveAt never shifts an index still to be
            /// visited. Each non-null element is disposed and its slot cleared before removal,
            /// which leaves the list empty.
            /// </summary>
            public static void ClearAndDisposeList<T>(IList<T> list) where T : class, IDocumentElement
            {
                if (list != null)
                {
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        if (list[i] != null)
                        {
                            list[i].Dispose();
                            list[i] = null;
                        }
                        list.RemoveAt(i);
                    }
                    list = null;
                }
            }
        }

        #region Variables

        private TState m_state;
        private TDocument m_document;
        private TMetaData m_metaData;
        private TConditions m_conditions;

        /// <summary>
        /// Kept out of serialization. FromArray compares it with the ID in a buffer; while it is
        /// null, any ID in the buffer is accepted.
        /// </summary>
        [NonSerialized]
        private ulong? m_binaryRandomID;
        #endregion

        /// <summary>
        /// SubscribeConsoleMessageEvent lets this hold at most one handler.
        /// </summary>
        private event SendToConsoleTree ConsoleMessageDelegate;

        #region Construction
        // Create state
        public TIDRF()
        {
            // The document gets a back reference to this root. The metadata records the current
            // thread's culture and UI culture names at construction time.
            m_document = new TDocument();
            m_document.IDRFRoot = this;
            m_metaData = new TMetaData();
            m_state = new TState();
            m_metaData.AddMetaData(new TMetaField("SourceSystemLocale", Thread.CurrentThread.CurrentCulture.ToString(), false));
            m_metaData.AddMetaData(new TMetaField("SourceSystemUILocale", Thread.CurrentThread.CurrentUICulture.ToString(), false));
            m_binaryRandomID = null;
        }

        #endregion

        #region Public Functions

        public TDocument Document { get { return m_document; } }
        public TMetaData Metadata { get { return m_metaData; } }
        public TState State { get { return m_state; } }
        

        /// <summary>
        /// Stores the conditions and builds a TreeFunctions bound to this root for the document.
        /// DoLoadState is not read here.
        /// </summary>
        public void InitPreparation(TConditions Conditions, bool DoLoadState)
        {
            m_conditions = Conditions;
            Document.TreeFunctions = new TreeFunctions(this);
        }

        internal ulong? BinaryRandomID
        {
            get { return m_binaryRandomID; }
            set { m_binaryRandomID = value; }
        }

        public TConditions Conditions
        {
            set { m_conditions = value; }
            get { return m_conditions; }
        }

        /// <summary>
        /// Builds a frame from Document.SavedIDRF and gives the copy its own TreeFunctions. Any
        /// exception yields null, so callers must check the result.
        /// </summary>
        public object Clone()
        {
            try
            {
                TIDRF IDRFClone = IDRFBinaryProcessor.CreateFrameIDRF(Document.SavedIDRF);
                IDRFClone.Document.TreeFunctions = new TreeFunctions(IDRFClone);
                return IDRFClone;
            }
            catch (System.Exception) { return null; }
        }

        /// <summary>
        /// Returns false without writing when the file exists and overwriting is not allowed, and
        /// also when serialization or writing throws.
        /// </summary>
        public bool SaveToFile(string FilePath, bool OverwriteExistingFile)
        {
            // If the directory does not exist nothing is written, and false is returned.
            bool saved = Directory.Exists(Path.GetDirectoryName(FilePath));
            if (saved)
            {
                if (!OverwriteExistingFile && File.Exists(FilePath))
                    return false;
                // OpenOrCreate does not truncate an existing file, so the SetLength call below
                // cuts off any longer old content.
                using (FileStream fileStream = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    BinaryWriter binaryWriter = new BinaryWriter(fileStream);
                    // Only SaveToStream and the write are inside the try; exceptions from opening
                    // the FileStream are not caught here.
                    try
                    {
                        byte[] data = SaveToStream().ToArray();
                        fileStream.SetLength(data.Length);
                        binaryWriter.Write(data);
                    }
                    catch (System.Exception)
                    {
                        saved = false;
                    }
                    finally
                    {
                        binaryWriter.Close();
                    }
                }
            }
            return saved;
        }

        /// <summary>
        /// Serializes the whole root with per-page processing into a new memory stream.
        /// </summary>
        public IDRFMemoryStream SaveToStream()
        {
            IDRFBinaryProcessor processor = new IDRFBinaryProcessor();
            return new IDRFMemoryStream(processor.GetBinaryBuffer(this, BinaryProcessorFlagsEnum.PerPageProcessing));
        }

        /// <summary>
        /// Serializes with the integrity check skipped and parses the result into a fresh TIDRF.
        /// Unlike Clone, exceptions from the processor reach the caller.
        /// </summary>
        public TIDRF NewClone()
        {
            IDRFBinaryProcessor processor = new IDRFBinaryProcessor();
            BinaryProcessorFlagsEnum flags = BinaryProcessorFlagsEnum.IgnoreIntegrityCheck | BinaryProcessorFlagsEnum.PerPageProcessing;
            MemoryStream buffer = processor.GetStreamBuffer(this, flags);
            BinaryProcessorDecoderMode decoderMode = new BinaryProcessorDecoderMode(buffer);
            TIDRF clone = new TIDRF();
            processor.ParseBinaryIDRF(buffer, ref clone, decoderMode);
            return clone;
        }

        /// <summary>
        /// The handler is added only when none exists yet, so later subscriptions are ignored while
        /// the first one remains.
        /// </summary>
        public void SubscribeConsoleMessageEvent(SendToConsoleTree ConsoleDelegate)
        {
            if (ConsoleMessageDelegate == null)
                ConsoleMessageDelegate += ConsoleDelegate;
        }

        /// <summary>
        /// With no subscriber the message is silently dropped.
        /// </summary>
        public void WriteMessageToConsole(string Message)
        {
            if (ConsoleMessageDelegate != null)
                ConsoleMessageDelegate(Message);
        }

        #endregion
        #region Saveable intrface implemnetation

        /// <summary>
        /// Layout: a 20-byte block from WriteHeader holding the type and lengths, then the header
        /// elements from offset 20, then the footer elements from offset 20 + headerSize. Each call
        /// draws a fresh 8-byte random ID. Null conditions are written as an empty element. The
        /// footer holds only the UTF-16 name "TDocument", not the document's content.
        /// </summary>
        public byte[] ToArray()
        {
            ElementWriter writer = new ElementWriter();
            byte[] state = m_state.ToArray();
            byte[] metadata = m_metaData.ToArray();
            byte[] conditions = m_conditions != null ? m_conditions.ToArray():new byte[0];

            byte[] doctree = Encoding.Unicode.GetBytes("TDocument");
            byte[] randomid = new byte[8];

            new Random().NextBytes(randomid);
            int headerSize = writer.GetExpectedBufferLength(new byte[][] { randomid, state, metadata, conditions });
            int footerSize = writer.GetExpectedBufferLength(new byte[][] { doctree });
            byte[] total = writer.AllocateMemory(headerSize, footerSize);
            writer.SetRunningOffset(0);
            // header:
            writer.WriteHeader(total, (int)ElementTypes.IDRFElementType,
                headerSize, footerSize, 0, 0);
            // Skips the 20-byte block just written so the elements start right after it.
            writer.SetRunningOffset(20);
            writer.WriteDataElement(randomid, total, (int)ElementTypes.RandomNumber);
            writer.WriteDataElement(state, total, (int)ElementTypes.TStateElementType);
            writer.WriteDataElement(metadata, total, (int)ElementTypes.TMetaDataElementType);
            writer.WriteDataElement(conditions, total, (int)ElementTypes.TConditionsElementType);
            // The footer begins immediately after the header elements.
            writer.SetRunningOffset(20 + headerSize);
            // footer: 
            writer.WriteDataElement(doctree, total, (int)ElementTypes.TDocumentElementType);
            return total;
        }

        /// <summary>
        /// Parses the whole buffer starting at offset 0.
        /// </summary>
        internal static ulong? FromArray(byte[] Buffer, ref TIDRF IDRF, ref bool ClashDetected, IDRFBinaryProcessor BinRes)
        {
            return FromArray(Buffer, ref IDRF, ref ClashDetected,  BinRes, 0, Buffer.Length);
        }

        /// <summary>
        /// The leading 20 bytes hold the element type at Start, the header length at Start+4 and
        /// the footer length at Start+8. Each element after that is a type int, a length int and
        /// the data, so the loop steps by length + 8; an element of length 8 at i puts the next one
        /// at i + 16. Returns null for a null buffer, fewer than 20 bytes, a wrong type, or a
        /// non-positive total length.
        /// </summary>
        internal static ulong? FromArray(byte[] Buffer, ref TIDRF IDRF, ref bool ClashDetected, 
            IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            if (Buffer == null || Count < 20 ||
                BitConverter.ToInt32(Buffer, Start) != (int)ElementTypes.IDRFElementType)
                return null;
            int HeaderLength = BitConverter.ToInt32(Buffer, Start + 4);
            int FooterLength = BitConverter.ToInt32(Buffer, Start + 8);
            ulong? PartialNRandomNumber = null;
            int HeaderEnd = HeaderLength + Start + 20;
            int FooterEnd = FooterLength + HeaderEnd;
            if (HeaderLength + FooterLength <= 0)
                return null;
            TState State = null;
            // header parsing:
            for (int i = Start + 20; i < HeaderEnd; )
            {
                int DataLength = 0;
                int DataType = BitConverter.ToInt32(Buffer, i);
                bool StopParsing = false;
                switch (DataType)
                {
                    // A zero type ends the section early.
                    case 0:
                        StopParsing = true;
                        break;
                    // When the root already holds a different ID, the clash flag is set and
                    // parsing stops at once. Elements after the ID are then not applied. ToArray
                    // writes the ID first, so for its buffers nothing from the header has been
                    // applied at that point.
                    case (int)ElementTypes.RandomNumber:
                        DataLength = BitConverter.ToInt32(Buffer, i + 4);
                        if (DataLength != 0)
                        {
                            PartialNRandomNumber = BitConverter.ToUInt64(Buffer, i + 8);
                            if (IDRF.BinaryRandomID != null &&
                                (System.Convert.ToUInt64(IDRF.BinaryRandomID) != System.Convert.ToUInt64(PartialNRandomNumber)))
                            {
                                ClashDetected = true;
                                return PartialNRandomNumber;
                            }
                        }
                        break;
                    case (int)ElementTypes.TStateElementType:
                        DataLength = BitConverter.ToInt32(Buffer, i + 4);
                        // A state that does not parse leaves the root's current one.
                        if (DataLength != 0)
                            State = TState.FromArray(Buffer, BinRes, i + 8, DataLength);
                        IDRF.m_state = State ?? IDRF.m_state;
                        break;
                    case (int)ElementTypes.TMetaDataElementType:
                        DataLength = BitConverter.ToInt32(Buffer, i + 4);
                        if (DataLength != 0)
                        {
                            // The root's metadata is replaced, not merged. It is reset and
                            // refilled field by field, together with Multirun and SourceFormat, so
                            // the locale fields added by the constructor are lost.
                            TMetaData MetaData = TMetaData.FromArray(Buffer, BinRes, i + 8, DataLength);
                            IDRF.Metadata.ResetMetaData();
                            for (int j = 0; (j != MetaData.ElementCount); j++)
                                IDRF.Metadata.AddMetaData(MetaData[j]);
                            IDRF.Metadata.Multirun = MetaData.Multirun;
                            IDRF.Metadata.SourceFormat = MetaData.SourceFormat;
                        }
                        break;
                    case (int)ElementTypes.TConditionsElementType:
                        // A zero-length conditions element keeps the root's current conditions.
                        DataLength = BitConverter.ToInt32(Buffer, i + 4);
                        if (DataLength != 0)
                            IDRF.Conditions = TConditions.FromArray(Buffer, BinRes, i + 8, DataLength);
                        break;
                    // Unknown element types are skipped by their stated length.
                    default:
                        DataLength = BitConverter.ToInt32(Buffer, i + 4);
                        break;
                }
                if (StopParsing)
                    break;
                i += DataLength + 8;
            }
            // footer parsing:
            for (int i = HeaderEnd; i < FooterEnd; )
            {
                int DataLength = 0;
                int DataType = BitConverter.ToInt32(Buffer, i);
                bool StopParsing = false;
                switch (DataType)
                {
                    case 0:
                        StopParsing = true;
                        break;
                    // we parse IDRF
                    case (int)ElementTypes.TDocumentElementType:
                        // The document is not decoded here. The root's existing Document is
                        // registered with the processor under "TDocument", and this is skipped
                        // when BinRes is null.
                        if (BinRes != null)
                            BinRes.AddWholeEntry("TDocument", IDRF.Document);
                        DataLength = BitConverter.ToInt32(Buffer, i + 4);
                        break;
                    default:
                        DataLength = BitConverter.ToInt32(Buffer, i + 4);
                        break;
                }
                if (StopParsing)
                    break;
                i += DataLength + 8;
            }
            // The buffer's random ID, or null when it has none.
            return PartialNRandomNumber;
        }

        #endregion
        #region IDisposable Members

        /// <summary>
        /// The flag makes a second call do nothing. The document and metadata are disposed, while
        /// state and conditions are only dropped. Afterwards Document, Metadata and State return
        /// null.
        /// </summary>
        public void Dispose()
        {
            if (!m_IsDisposing)
            {
                m_IsDisposing = true;
                m_state = null;
                if (m_document != null)
                {
                    m_document.Dispose();
                    m_document = null;
                }
                if (m_metaData != null)
                {
                    m_metaData.Dispose();
                    m_metaData = null;
                }
                m_conditions = null;
            }
        }

        private bool m_IsDisposing;

        #endregion
    }


    /// <summary>
    /// Has no members beyond an empty constructor.
    /// </summary>
    public class TIDRFProcessorConfiguration
    {
        public TIDRFProcessorConfiguration()
        {
        }
    }
}
