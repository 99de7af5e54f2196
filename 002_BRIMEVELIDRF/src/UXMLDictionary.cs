using System;
using System.Collections.Generic;
using System.Text;
using BRIMEVEL.COMMON.BinaryFormat;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Represents a very basic XML storage for storing invitation values, such as names, descriptions, validity dates, etc.
    /// </summary>
    [Serializable]
    public sealed class TUXMLDictionary : ISaveable, ICloneable
    {
        #region Classes

        [Serializable]
        public class UXMLDictionary : ISaveable, ICloneable
        {
            #region Fields

            Dictionary<string, List<string>> m_dict;
            int m_fileTypeID;

            #endregion

            #region Constructor

            /// <summary>
            /// Represents a UXML Dictionary for a specific FileType.
            /// </summary>
            /// <param name="FileType">File Type corresponding to the supported invitation document type.</param>
            public UXMLDictionary(int FileType)
            {
                m_dict = new Dictionary<string, List<string>>();
                m_fileTypeID = FileType;
            }

            #endregion

            #region Properties

            public int FileTypeID
            {
                get { return m_fileTypeID; }
                set { m_fileTypeID = value; }
            }

            public Dictionary<String, List<String>> CurrentDictionary
            {
                get { return m_dict; }
                set { m_dict = value; }
            }

            #endregion

            #region Methods

            /// <summary>
            /// Retrieves a list of items by the unique name of a taxonomy value.
            /// </summary>
            /// <param name="name">Taxonomy value name.</param>
            /// <returns>List containing items.</returns>
            public List<String> GetListByName(String name)
            {
                // Returns the stored list itself, not a copy, so changes made by callers change
                // the dictionary. Returns null when the name is absent.
                return m_dict.ContainsKey(name) ? m_dict[name] : null;
            }

            /// <summary>
            /// Adds a taxonomy value and its value locally.
            /// If Taxonomy value exists so a new item will be added based on the corresponding value.
            /// </summary>
            /// <param name="name">Taxonomy value name.</param>
            /// <param name="value">Taxonomy value.</param>
            public void AddKeywordPrimitive(String name, String value)
            {
                if (m_dict != null && !m_dict.ContainsKey(name))
                {
                    var items = new List<string>();

                    // A null or empty value still creates the name, but with an empty list.
                    if (!String.IsNullOrEmpty(value))
                        items.Add(value);

                    m_dict.Add(name, items);
                }
                else
                {
                    // New values for an existing name go to the front of the list, so later
                    // additions come first in lookups and in ToArray. Duplicates are not filtered
                    // here.
                    if (!String.IsNullOrEmpty(value))
                        m_dict[name].Insert(0, value);
                }
            }

            /// <summary>
            /// Converts the contents of the UXML Dictionary into a byte array.
            /// </summary>
            /// <returns>Byte array representing the UXML Dictionary.</returns>
            public Byte[] ToArray()
            {
                //Filetype

                var ft = BitConverter.GetBytes(m_fileTypeID);

                //An alternative to adding length, using the converted byte arrays.
                var keywordspointer = new List<List<Byte[]>>();

                var size = FRPBinaryProcessor.GetExpectedBufferLength(ft);
                var padding = 0;

                foreach (var kvp in m_dict)
                {
                    var pairs = new List<Byte[]>();

                    //Conversion to byte array for taxonomy name
                    pairs.Add(Encoding.Unicode.GetBytes(kvp.Key));

                    // Every element costs its payload plus 8 bytes for tag and length. For
                    // example, the name "AB" in UTF-16 is 4 bytes, so it adds 12.
                    size += pairs[pairs.Count - 1].Length + 8;

                    //Conversion to byte array for taxonomy item
                    foreach (String value in kvp.Value) 
                    {
                        pairs.Add(Encoding.Unicode.GetBytes(value));
                        size += pairs[pairs.Count - 1].Length + 8;
                    }

                    keywordspointer.Add(pairs);
                }

                var DataBlock = FRPBinaryProcessor.AllocateMemory(size, padding);
                FRPBinaryProcessor.SetRunningOffset(0);
                // The header takes the first 20 bytes. The running offset is then moved to 20 so
                // the elements are written after it, in the same order they were sized.
                FRPBinaryProcessor.WriteHeader(DataBlock, 0x03020000, size, padding, 0, 0);
                FRPBinaryProcessor.SetRunningOffset(20);            

                //Writes FILETYPE
                FRPBinaryProcessor.WriteDataElement(ft, DataBlock, 0x03020100);

                foreach (var val in keywordspointer)
                {
                    for (int i = 0; i != val.Count; ++i)
                    {
                        // Within each key group the first array is the name and the rest are its
                        // values. FromArray relies on this order to attach values to the right
                        // name.
                        int tag = i == 0 ? 0x03020200 : 0x03020201;
                        FRPBinaryProcessor.WriteDataElement(val[i], DataBlock, tag);
                    }
                }

                //Returns the UXMLDictionary
                return DataBlock;
            }

            /// <summary>
            /// Reconstructs a UXML Dictionary from an array of bytes.
            /// </summary>
            /// <param name="Buffer">Byte Array representing a UXML Dictionary.</param>
            /// <param name="BinRes">Binary resolver (this is a left over and can NOT be used)</param>
            internal static TUXMLDictionary.UXMLDictionary FromArray(byte[] Buffer, FRPBinaryProcessor BinRes)
            {
                // Reads the whole buffer starting at offset 0.
                return FromArray(Buffer, BinRes, 0, Buffer.Length);
            }

            internal static TUXMLDictionary.UXMLDictionary FromArray(byte[] Buffer, FRPBinaryProcessor BinRes, int Start, int Count)
            {
                //Test if we are dealing with the correct value.
                if (Buffer == null || Start < 0 || Count < 4 + 8 + 8 || Count > Buffer.Length - Start)
                    return null;

                // A block starts with a 4-byte tag, then the Size at +4 and a second value at +8;
                // the elements begin 20 bytes in and cover Size bytes. A wrong tag gives null, so
                // the outer reader drops this file type.
                if (BitConverter.ToInt32(Buffer, Start) != 0x03020000)
                    return null;

                #region Reconstruction

                //UXML Dictionary
                int Size = BitConverter.ToInt32(Buffer, Start + 4);
                int pad = BitConverter.ToInt32(Buffer, Start + 8);

                // Size must fit inside Count after the 20-byte header. This check lets every later
                // read stay inside the buffer when it is bounded by ContentStart.
                if (Size < 0 || Size > Count - (4 + 8 + 8))
                    return null;

                // Calculate the start offset into the buffer for saveable objects.
                int ContentStart = Size + Start + 4 + 8 + 8;

                int ContentEnd = pad + ContentStart;

                int? filetype = null;

                var dict = new Dictionary<string, List<string>>();
                String lastname = null;

                if (Size + pad > 0)
                {
                    // Each element is a 4-byte tag, a 4-byte length and then the payload. A 0 tag
                    // stops the scan, and fewer than 8 bytes left before ContentStart also ends
                    // it.
                    for (int entry = Start + 4 + 8 + 8; entry < ContentStart; )
                    {
                        if (ContentStart - entry < 8)
                            break;

                        int tsize = 0;
                        int eType = BitConverter.ToInt32(Buffer, entry);
                        bool done = false;

                        switch (eType)
                        {
                            case 0x00000000:
                                done = true;
                                break;

                            case 0x03020100:
                                // The file type payload must be empty or at least 4 bytes, so the
                                // Int32 read at entry + 8 stays inside the element.
                                if ((tsize = ReadElementSize(Buffer, entry, ContentStart)) < 0 || (tsize != 0 && tsize < 4))
                                    return null;
                                if (tsize != 0)
                                    filetype = BitConverter.ToInt32(Buffer, entry + 8);
                                break;

                            case 0x03020200:
                                if ((tsize = ReadElementSize(Buffer, entry, ContentStart)) < 0)
                                    return null;
                                // A name element opens a new list, and later value elements go to
                                // it. If the same name appears twice in the buffer, Dictionary.Add
                                // throws ArgumentException.
                                dict.Add(lastname = Encoding.Unicode.GetString(Buffer, entry + 8, tsize), new List<string>());
                                break;

                            case 0x03020201:
                                // Value elements seen before any name element are not stored.
                                if ((tsize = ReadElementSize(Buffer, entry, ContentStart)) < 0)
                                    return null;
                                if (lastname != null)
                                {
                                    if (tsize != 0)
                                        dict[lastname].Add(Encoding.Unicode.GetString(Buffer, entry + 8, tsize));
                                }
                                break;

                            default:
                                {
                                    // Unknown tags are skipped by their stated length, so new
                                    // element kinds do not stop the parse. A length that runs past
                                    // ContentStart still gives null.
                                    if ((tsize = ReadElementSize(Buffer, entry, ContentStart)) < 0)
                                        return null;
                                }
                                break;
                        }

                        if (done)
                            break;

                        entry += tsize + 8;
                    }
                }

                // A block without a file type element gives null even when names were read.
                if (filetype.HasValue)
                {
                    var uxmldic_res = new TUXMLDictionary.UXMLDictionary(Convert.ToInt32(filetype));
                    uxmldic_res.CurrentDictionary = dict;
                    return uxmldic_res;
                }

                #endregion

                return null;
            }

            #endregion

            #region ICloneable Members

            public object Clone()
            {
                var res = new TUXMLDictionary.UXMLDictionary(this.m_fileTypeID);

                // Each value list is copied, so changes to the clone's lists do not affect this
                // instance. The strings themselves are shared because strings are immutable.
                foreach(var kvp in this.m_dict)
                    res.m_dict.Add(kvp.Key, new List<string>(kvp.Value));

                return res;
            }

            #endregion
        }
        #endregion

        #region Internal Classes for Dictionaries

        Dictionary<int, UXMLDictionary> m_uxmld;

        #endregion

        #region Properties

        internal Dictionary<int, UXMLDictionary> InternalDictionary
        {
            get { return m_uxmld; }
            set { m_uxmld = value; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Represents a unified array of UXML Dictionaries.
        /// </summary>
        public TUXMLDictionary()
        {
            this.m_uxmld = new Dictionary<int, UXMLDictionary>();            
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets a UXML dictionary based on a given file type.
        /// </summary>
        /// <param name="FileTypeID">The file type to be queried.</param>        
        public UXMLDictionary GetUXMLDictionaryByFileType(int FileTypeID)
        {
            // Returns null when no dictionary has been stored for this file type.
            return (m_uxmld != null && m_uxmld.ContainsKey(FileTypeID)) ? m_uxmld[FileTypeID] : null;
        }

        /// <summary>
        /// Replace the UXML Dictionary for a given file type.
        /// </summary>
        /// <param name="FileTypeID">The file type to be queried</param>
        /// <param name="dict">The UXML Dictionary for the given file type.</param>
        public void ReplaceDictionaryForType(int FileTypeID, UXMLDictionary dict)
        {
            if (!m_uxmld.ContainsKey(FileTypeID))
                m_uxmld[FileTypeID] = dict;
            else
                m_uxmld[FileTypeID] = dict;
        }

        /// <summary>
        /// Adds an entry in the UXML Dictionary based on a file type.
        /// </summary>
        /// <param name="FileType">File type where the entry will be added.</param>
        /// <param name="name">Taxonomy value where the entry will be added.</param>
        /// <param name="value">Taxonomy value where the entry will be added.</param>       
        public void AddPair(int FileType, String name, String value)
        {
            if (!m_uxmld.ContainsKey(FileType))
            {
                UXMLDictionary dict = new UXMLDictionary(FileType);
                dict.AddKeywordPrimitive(name, value);
                m_uxmld.Add(FileType, dict);
            }
            else
            {                
                List<String> kwl = m_uxmld[FileType].GetListByName(name);

                // A value already listed under this name is not added again. A name that does not
                // exist yet is created through AddKeywordPrimitive.
                if (kwl == null ||
                    !kwl.Contains(value))
                    m_uxmld[FileType].AddKeywordPrimitive(name, value);
            }
        }

        /// <summary>
        /// Yields only the dictionaries, in the enumeration order of the Dictionary, without their
        /// keys.
        /// </summary>
        public IEnumerator<UXMLDictionary> GetEnumerator()
        {
            foreach (var kvp in m_uxmld)
                yield return kvp.Value;
        }

        /// <summary>
        /// Returns the payload length of the element at entry, or -1 if the 8-byte element header
        /// or the payload would pass end. Callers treat -1 as a corrupt buffer.
        /// </summary>
        private static int ReadElementSize(byte[] buffer, int entry, int end)
        {
            if (end - entry < 8)
                return -1;

            int size = BitConverter.ToInt32(buffer, entry + 4);
            return (size < 0 || size > end - entry - 8) ? -1 : size;
        }

        /// <summary>
        /// Converts the contents of the UXML Dictionary Array into a byte array.
        /// </summary>
        /// <returns>Byte array representing the UXML Dictionary Array.</returns>
        public Byte[] ToArray()
        {
           
            var saveables = new List<byte[]>();
            int size = 0;            

            foreach (var result in m_uxmld)
            {
                saveables.Add(BitConverter.GetBytes(result.Key));
                // The file type key is a 4-byte Int32 plus the 8-byte element header.
                size += 4 + 8;

                // A null dictionary is written as an empty element. FromArray skips empty
                // elements, so that file type does not come back.
                saveables.Add(result.Value != null ? result.Value.ToArray() : new byte[0]);
                size += saveables[saveables.Count - 1].Length + 8;                
            }            

            int padding = 0;
            byte[] Result = FRPBinaryProcessor.AllocateMemory(size, padding);

            FRPBinaryProcessor.SetRunningOffset(0);
            FRPBinaryProcessor.WriteHeader(Result, 0x03000000, size, padding, 0x00000000, 0x00000000);
            FRPBinaryProcessor.SetRunningOffset(20);

            // Writes the UXML Dictionaries to the Byte Array
            for (int count = 0; count != saveables.Count; ++count)            
                FRPBinaryProcessor.WriteDataElement(saveables[count], Result, ((count & 1) == 0) ? 0x03010000 : 0x03010100);

            return Result;
        }

        /// <summary>     
        /// Reconstructs an UXML Dictionary Array from an array of bytes.
        /// </summary>
        /// <param name="Buffer">Byte Array representing an UXML Dictionary.</param>
        /// <param name="BinRes">Binary resolver (not to be used) </param>        
        /// <returns>UXML Dictionary Array, or null if the buffer is not valid.</returns>
        internal static TUXMLDictionary FromArray(byte[] Buffer, FRPBinaryProcessor BinRes)
        {
            // Reads the whole buffer starting at offset 0. Buffer must not be null here, because
            // its Length is read before the null check in the overload.
            return FromArray(Buffer, BinRes, 0, Buffer.Length);
        }

        /// <summary>     
        /// Reconstructs an UXML Dictionary Array from an array of bytes.
        /// </summary>
        /// <param name="Buffer">Byte Array representing an UXML Dictionary.</param>
        /// <param name="BinRes">Binary resolver (not to be used) </param>        
        /// <param name="Start">Start offset in the buffer.</param>
        /// <param name="Count">Number of bytes available from the start offset.</param>
        /// <returns>UXML Dictionary Array, or null if the buffer is not valid.</returns>
        internal static TUXMLDictionary FromArray(byte[] Buffer, FRPBinaryProcessor BinRes, int Start, int Count)
        {            
            if (Buffer == null || Start < 0 || Count < 4 + 8 + 8 || Count > Buffer.Length - Start)
                return null;

            if (BitConverter.ToInt32(Buffer, Start) != 0x03000000)
                return null;

            int Size = BitConverter.ToInt32(Buffer, Start + 4);
            int pad = BitConverter.ToInt32(Buffer, Start + 8);

            if (Size < 0 || Size > Count - (4 + 8 + 8))
                return null;
            int ContentStart = Size + Start + 4 + 8 + 8;
            int ContentEnd = pad + ContentStart;

            var res = new TUXMLDictionary();

            if(Size + pad > 0)
            {
                for (int entry = Start + 4 + 8 + 8; entry < ContentStart; )
                {
                    if (ContentStart - entry < 8)
                        break;

                    int tsize = 0;
                    int eType = BitConverter.ToInt32(Buffer, entry);
                    bool done = false;

                    switch (eType)
                    {
                        case 0x00000000: done = true; break;
                        case 0x03010000:
                            {
                                // The type element holds the Int32 file type key. It is read first
                                // and then skipped, so the next element can be checked for the
                                // matching dictionary.
                                if ((tsize = ReadElementSize(Buffer, entry, ContentStart)) < 0 || (tsize != 0 && tsize < 4))
                                    return null;

                                if (tsize != 0)
                                {
                                    int type = BitConverter.ToInt32(Buffer, entry + 8);
                                    entry += tsize + 8;
                                    // The type element is passed already, so without a dictionary
                                    // element the shared step below must not move on again.
                                    tsize = -8;

                                    UXMLDictionary uxml_dict = null;

                                    // A dictionary element is used only when it comes right after
                                    // its type element. If it is missing, empty or fails to parse,
                                    // the file type is left out and the loop goes on.
                                    if (ContentStart - entry >= 8 && BitConverter.ToInt32(Buffer, entry) == 0x03010100)
                                    {
                                        if ((tsize = ReadElementSize(Buffer, entry, ContentStart)) < 0)
                                            return null;
                                        if (tsize != 0)
                                            uxml_dict = UXMLDictionary.FromArray(Buffer, BinRes, entry + 8, tsize);
                                    }

                                    if(uxml_dict != null)
                                        res.InternalDictionary.Add(type, uxml_dict);
                                }
                            } break;
                        default:
                            {
                                if ((tsize = ReadElementSize(Buffer, entry, ContentStart)) < 0)
                                    return null;
                            }
                            break;
                    }

                    if (done)
                        break;

                    entry += tsize + 8;
                }
            }

            return res;      
        }

        #endregion

        #region ICloneable Members

        public object Clone()
        {
            var res = new TUXMLDictionary();

            foreach(var kvp in m_uxmld)
                res.m_uxmld.Add(kvp.Key, (UXMLDictionary)kvp.Value.Clone());

            return res;
        }

        #endregion
    }
}
