/*
 * Turns a TDictionaryHolder into a hashed, deflated byte buffer and reads such a buffer back into
 * a holder. On write, the dictionary, pattern and holder records are joined and deflated into
 * element 0x7F010000 of record 0x7F000000. A prefix is placed in front holding a marker, a length,
 * a timestamp, a SHA-256 of everything after the prefix, and a product string. On read, the hash
 * is checked first, then ParseByteBuffer walks the records, inflates the container and parses its
 * contents recursively. It passes this processor to each FromArray call so that loaded objects can
 * be registered and looked up by name in the restoration table m_rt. The static array writers
 * share one per-thread running offset, so GetBinaryBuffer must set it before every header or
 * element it writes.
 */
#region UsingDirectives

using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Compression;

using BRIMEVEL.COMMON.BinaryFormat;
using BRIMEVEL.General.CryptoWrappers;

#endregion UsingDirectives

namespace BRIMEVEL.IDRF
{
    public class FRPBinaryProcessor
    {
        #region FieldsRegion

        /// <summary>
        /// Milliseconds taken by the last successful serialize or parse call. It stays -1 until one
        /// succeeds.
        /// </summary>
        int m_duration;

        /// <summary>
        /// Restoration table mapping names to loaded objects. A name may be reserved with a null
        /// reference before its object exists.
        /// </summary>
        Dictionary<string, ISaveable> m_rt;

        /// <summary>
        /// Keyed by name, each holding a list of LinkEnrollmentInfo.
        /// </summary>
        Dictionary<string, List<LinkEnrollmentInfo>> m_links;

        #endregion FieldsRegion

        #region ConstructionDestructionRegion
        
        public FRPBinaryProcessor()
        {
            //Initiate Operation Duration counter to -1 to prevent scenarios of using the property before calling any operation
            m_duration = -1;
            //Reset restoration table
            m_rt = new Dictionary<string, ISaveable>();
            //Reset links container used for coupling
            m_links = new Dictionary<string, List<LinkEnrollmentInfo>>();
        }

        #endregion ConstructionDestructionRegion

        #region PropertiesRegion

        /// <summary>
        /// Built from Environment.TickCount differences. A call that fails or returns null leaves
        /// the previous value.
        /// </summary>
        public int LastOperationDuration
        {
            get
            {
                return m_duration;
            }
        }

        #endregion PropertiesRegion

        #region BinaryIoRegion

        public byte[] GetBinaryBuffer(TDictionaryHolder Holder)
        {
            try
            {
                int start = Environment.TickCount;
                // Size of the zero-filled slot after the timestamp; the 32-byte SHA-256 fills its
                // start.
                int headerLength = 64;
                // A null holder returns null before any timing is recorded.
                if (Holder == null) return null;
                byte[] HldId = Encoding.ASCII.GetBytes("HLD\0");
                byte[] DateTicks = BitConverter.GetBytes(DateTime.Now.ToBinary());
                byte[] ProductInfo = Encoding.ASCII.GetBytes("SR" + '\0' + "PP" + '\0' + "SOLDEZO" + '\0');
                // Stored value plus the 8 bytes of marker and this integer equals headerSize,
                // which the parser uses to find where hashed data starts. For example, with a
                // product string of L bytes the stored value is 72 + L and the hashed data begins
                // at 80 + L.
                byte[] HashLength = BitConverter.GetBytes(DateTicks.Length + ProductInfo.Length + headerLength);
                int headerSize = HldId.Length + HashLength.Length + DateTicks.Length + ProductInfo.Length + headerLength;
                int Offset = 0;
                List<byte[]> lstTemp = new List<byte[]>();
                int slength = 0;
                // The inflated bytes are read back as consecutive records, so each ToArray result
                // must be a whole record with its own header. Order is dictionary (when present),
                // patterns by index, then the holder.
                if (Holder.UXMLDictionary != null)
                {
                    byte[] tby = Holder.UXMLDictionary.ToArray();
                    lstTemp.Add(tby);
                    slength += tby.Length;
                }
                for (int i = 0; i != Holder.PatternCount; i++)
                {
                    byte[] tby = Holder.GetPattern(i).ToArray();
                    lstTemp.Add(tby);
                    slength += tby.Length;
                }
                byte[] Values = Holder.ToArray();
                byte[] UData = new byte[Values.Length + slength];
                Offset = 0;
                foreach (byte[] tby in lstTemp)
                {
                    Buffer.BlockCopy(tby, 0, UData, Offset, tby.Length);
                    Offset += tby.Length;
                }
                Buffer.BlockCopy(Values, 0, UData, Offset, Values.Length);

                MemoryStream stream = new MemoryStream();
                // Closing the deflater also closes the MemoryStream, but ToArray still returns its
                // contents after that.
                DeflateStream deflate = new DeflateStream(stream, CompressionMode.Compress);
                deflate.Write(UData, 0, UData.Length);
                deflate.Flush();
                deflate.Close();
                byte[] CompressedValues = stream.ToArray();
                // Compressed length plus 8, which becomes the container's InternalsLength.
                int allocationPartTwo = GetExpectedBufferLength(new byte[][] { CompressedValues });
                // Prefix, 20-byte container header, then the tagged compressed element.
                byte[] Data = new byte[headerSize + 20 + allocationPartTwo];
                // The static writers share the thread's running offset, so the container header
                // must start exactly after the prefix.
                SetRunningOffset(headerSize);
                WriteHeader(Data, 0x7F000000, allocationPartTwo, 0, 0, 0);
                SetRunningOffset(headerSize + 20);
                WriteDataElement(CompressedValues, Data, 0x7F010000);
                int slIndex = 0;
                Offset = 0;
                // Layout is marker at 0, hash-length value at 4, timestamp at 8, hash slot at 16
                // to 79, and product string from 80.
                Buffer.BlockCopy(HldId, 0, Data, Offset, HldId.Length);
                Offset += HldId.Length;
                Buffer.BlockCopy(HashLength, 0, Data, Offset, HashLength.Length);
                Offset += HashLength.Length;
                Buffer.BlockCopy(DateTicks, 0, Data, Offset, DateTicks.Length);
                // Evaluates to 16: the marker, length and timestamp fill 0 to 15.
                slIndex += (Offset + DateTicks.Length);
                Offset = slIndex + headerLength;
                Buffer.BlockCopy(ProductInfo, 0, Data, Offset, ProductInfo.Length);
                SHA2Cw sha256 = new SHA2Cw(SHA2CwHashVariant.Variant256);
                // Hashes only the container record. It has to run after that record is written,
                // and the result can go into the prefix because the prefix lies outside the hashed
                // range.
                byte[] HashValue = sha256.ComputeHash(Data, headerSize, Data.Length - headerSize);
                Buffer.BlockCopy(HashValue, 0, Data, slIndex, HashValue.Length);
                m_duration = Environment.TickCount - start;
                return Data;
            }
            catch (Exception)
            {
                // Any failure while building yields null rather than an exception.
                return null;
            }
        }

        public TDictionaryHolder ParseBinaryDictionaryHolder(byte[] Buffer)
        {
            try
            {
                // Only the first three marker bytes are checked. Shorter buffers are refused
                // before any offset is read from them.
                if (Buffer == null ||
                    Buffer.Length < 35 ||
                    Encoding.ASCII.GetString(Buffer, 0, 3) != "HLD")
                    return null;
                //Validate hash
                int start = Environment.TickCount;
                // Start of the hashed data: the stored value plus 8. For example, a stored 72 + L
                // gives 80 + L.
                int HashPosition = BitConverter.ToInt32(Buffer, 4)+8;

                // Any exception here or later, such as a stored length that points past the
                // buffer, is turned into null by the catch.
                byte[] HashValue = new SHA2Cw(SHA2CwHashVariant.Variant256).ComputeHash(
                    Buffer,
                    HashPosition,
                    Buffer.Length - HashPosition);
                // The stored hash starts at byte 16, where GetBinaryBuffer wrote it.
                int index = 0;
                for (; index != HashValue.Length; index++)
                    if (HashValue[index] != Buffer[16 + index])
                    {
                        break;
                    }
                if (index != HashValue.Length) return null;
                //Unpack if hashes match
                TDictionaryHolder tdh = ParseByteBuffer(Buffer, HashPosition, Buffer.Length - HashPosition);
                m_duration = Environment.TickCount - start;
                return tdh;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Walks consecutive records from Start to the end of the array. Each record holds a tag at
        /// +0, InternalsLength at +4 and ReferencesLength at +8, and spans 20 bytes plus both
        /// lengths. Returns the holder found, or null when a record is malformed.
        /// </summary>
        TDictionaryHolder ParseByteBuffer(byte[] Buffer, int Start, int Count)
        {
            TDictionaryHolder tdh = null;
            TUXMLDictionary tux = null;
            List<TFRP> lstFrp = new List<TFRP>();
            int Offset = Start;
            while (Offset < Buffer.Length)
            {
                int InternalsLength = BitConverter.ToInt32(Buffer, Offset + 4);
                int ReferencesLength = BitConverter.ToInt32(Buffer, Offset + 8);
                // Computed in long so that huge lengths cannot overflow. A negative length, or a
                // record longer than the bytes left, rejects the whole buffer.
                if (InternalsLength < 0 ||
                    ReferencesLength < 0 ||
                    20L + InternalsLength + ReferencesLength > (long)Buffer.Length - Offset)
                    return null;
                int ElementLength = 20 + InternalsLength + ReferencesLength;
                switch (BitConverter.ToInt32(Buffer, Offset))
                {
                    // The compressed container is accepted only in the outer pass. The inner pass
                    // runs with Start 0, so a container nested inside the inflated data makes the
                    // parse fail instead of recursing further.
                    case 0x7F000000:
                        {
                            if (Start == 0) return null;
                            // A container whose first element has another tag is skipped without
                            // being inflated.
                            if (BitConverter.ToInt32(Buffer, Offset + 20) == 0x7F010000)
                            {
                                // cl is the compressed payload length, and cb is where the payload
                                // starts, after the 20-byte header and the 8-byte tag and length.
                                int cl = BitConverter.ToInt32(Buffer, Offset + 20 + 4);
                                int cb = Offset + 20 + 8;
                                DeflateStream ds = new DeflateStream(
                                    new MemoryStream(
                                        Buffer,
                                        cb,
                                        cl),
                                    CompressionMode.Decompress);
                                MemoryStream ms = new MemoryStream();
                                byte[] tby = new byte[8 * 1024];
                                int len;
                                // Reads at most 1024 bytes per call and copies each chunk until
                                // the deflater reports the end.
                                while ((len = ds.Read(tby, 0, 1024)) != 0)
                                    ms.Write(tby, 0, len);
                                byte[] uby = ms.ToArray();
                                ds.Close();
                                ms.Close();
                                // The holder from the inflated records becomes the result. A later
                                // holder record in the outer pass would replace it.
                                tdh = ParseByteBuffer(uby, 0, uby.Length);
                                if (tdh == null) return null;
                            }
                        }
                        break;
                    case 0x03000000:
                        {
                            // FromArray receives this processor so that it can use the restoration
                            // table. Only the first dictionary is registered, under a fixed name.
                            tux = TUXMLDictionary.FromArray(
                                Buffer,
                                this,
                                Offset,
                                ElementLength);
                            if (tux != null && !ContainsName("TUXMLDictionary"))
                                AddWholeEntry("TUXMLDictionary", tux);
                        }
                        break;
                    case 0x04000000:
                        {
                            // Each pattern is registered under its own Name. When a name repeats,
                            // the first object keeps the entry.
                            TFRP tf = TFRP.FromArray(
                                Buffer,
                                this,
                                Offset,
                                ElementLength);
                            if (tf != null)
                            {
                                lstFrp.Add(tf);
                                if (!ContainsName(tf.Name))
                                    AddWholeEntry(tf.Name, tf);
                            }
                        }
                        break;
                    case 0x01000000:
                        {
                            // With several holder records, the last one parsed wins.
                            tdh = TDictionaryHolder.FromArray(
                                Buffer,
                                this,
                                Offset,
                                ElementLength);
                        }
                        break;
                    default:
                        // Unknown tags are stepped over using their declared lengths.
                        break;
                }
                Offset += ElementLength;
            }
            return tdh;
        }
        #endregion BinaryIoRegion

        #region RestorationMessages

        /// <summary>
        /// Sets every reference to null except the one the dictionary enumerates first, and keeps
        /// all names. The keys are copied first so that assigning values does not invalidate the
        /// loop.
        /// </summary>
        internal void ClearAllReferences()
        {
            bool first = true;
            foreach (string key in new List<string>(m_rt.Keys))
            {
                if (first) first = false;
                else m_rt[key] = null;
            }
        }

        internal bool RemoveReference(string Name)
        {
            // Returns false when the name was not present.
            return m_rt.Remove(Name);
        }

        internal void ClearRestorationTable()
        {
            m_rt.Clear();
        }

        /// <summary>
        /// Reserves a name with a null reference. A duplicate returns false and leaves the existing
        /// reference untouched.
        /// </summary>
        internal bool AddName(string Name)
        {
            if (!m_rt.ContainsKey(Name))
            {
                m_rt.Add(Name, null);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only fills names already reserved. An unknown name returns false and adds nothing.
        /// </summary>
        internal bool SetReference(string Name, ISaveable Reference)
        {
            if (m_rt.ContainsKey(Name))
            {
                m_rt[Name] = Reference;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fails for an existing name, so the first object stored under a name is kept.
        /// </summary>
        internal bool AddWholeEntry(string Name, ISaveable Reference)
        {
            if (!AddName(Name)) return false;
            return SetReference(Name, Reference);
        }

        internal bool ContainsName(string Name)
        {
            return m_rt.ContainsKey(Name);
        }

        internal bool ContainsInitializedEntry(string Name)
        {
            // Tells a name that is only reserved apart from one whose object has been set.
            return ContainsName(Name) && m_rt[Name] != null;
        }

        internal ISaveable GetReference(string Name)
        {
            // An unknown name throws KeyNotFoundException. A name that is only reserved returns
            // null.
            return m_rt[Name];
        }

        #endregion RestorationMessages

        /// <summary>
        /// Each thread has its own offset and starts at 0, so builds running on different threads
        /// do not move each other's write position.
        /// </summary>
        [ThreadStatic]
        static int m_runningOffset = 0;

        /// <summary>
        /// Must be called before each write that does not directly follow the previous one.
        /// </summary>
        internal static void SetRunningOffset(int Offset)
        {
            m_runningOffset = Offset;
        }

        /// <summary>
        /// Same layout as the instance writer: five host-order integers, with the offset advanced
        /// by 20.
        /// </summary>
        internal static void WriteHeader(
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

        /// <summary>
        /// Empty sources write nothing. Otherwise writes tag, length and payload, and advances the
        /// offset by 8 plus the length.
        /// </summary>
        internal static void WriteDataElement(byte[] Source, byte[] Destination, int Type)
        {
            if (Source.Length == 0) return;
            Buffer.BlockCopy(BitConverter.GetBytes(Type), 0, Destination, m_runningOffset, 4);
            m_runningOffset += 4;
            Buffer.BlockCopy(BitConverter.GetBytes(Source.Length), 0, Destination, m_runningOffset, 4);
            m_runningOffset += 4;
            Buffer.BlockCopy(Source, 0, Destination, m_runningOffset, Source.Length);
            m_runningOffset += Source.Length;
        }

        /// <summary>
        /// 20-byte header plus 8 bytes and the payload for every buffer, counting empty buffers
        /// too.
        /// </summary>
        internal static byte[] AllocateMemory(params byte[][] Data)
        {
            int length = 0;
            foreach (byte[] buffer in Data)
                length += buffer.Length + 8;
            return new byte[20 + length];
        }

        internal static byte[] AllocateMemory(int InternalsLength, int ReferencesLength)
        {
            // For example, 30 and 6 give 56 bytes.
            return new byte[20 + InternalsLength + ReferencesLength];
        }

        /// <summary>
        /// Only non-empty buffers count, each adding its length plus 8, which gives a record's
        /// InternalsLength. For example, a 100-byte buffer gives 108.
        /// </summary>
        internal static int GetExpectedBufferLength(params byte[][] Buffer)
        {
            int length = 0;
            foreach (byte[] data in Buffer)
                if (data.Length != 0)
                    length += data.Length + 8;
            return length;
        }
    }
}
