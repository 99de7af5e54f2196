using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using BRIMEVEL.General;
using BRIMEVEL.General.CryptoWrappers;


namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// This class represents the FRP (fingerprint). Fingerprint contains information
    /// about the file type, the FRP name, fingerprint tags and fingerprint tags location
    /// and importance.
    /// 
    /// The file type itself is described by UXML dictionary contained in the <see cref="UXMLDictionary"/> 
    /// field of this class. The entire parsing data model is contained in this dictionary.
    /// Fingerprint Tags are actually strings put into the fingerprint with several attributes:
    /// location and the importance. 
    /// 
    /// Property <see cref="TTagPrimitive.Location"/> contains file location for the fingerprint tag, while 
    /// property <see cref="TTagPrimitive.Importance"/> offers a measurement of how
    /// situated this tag is from other tags in the system.
    /// 
    /// This class also contains method for serialization, deserialization and export/import of the
    /// fingerprint in base64 encoded strings.
    /// </summary>
    [Serializable]
    public sealed class TFRP: COMMON.BinaryFormat.ISaveable, ICloneable
    {
        List<TTagPrimitive> m_tagplist;
        TUXMLDictionary m_uxmld;
        string m_name;
        int m_uniqueId;
        IdName m_ft;
        IdName m_wf;
        int m_epid;
        int m_generation;
        public delegate void TagUpdateDlg(TTagPrimitive Tag);
        // The holder that listens is not written with the pattern, so a loaded pattern holds no
        // delegate, which PatternBinder refuses.
        [field: NonSerialized]
        public event TagUpdateDlg TagUpdateEvt;

        /// <summary>
        /// Creates empry instance of the FRP
        /// </summary>
        public TFRP()
            : this(-1)
        {

        }

        /// <summary>
        /// Creates new FRP with a specified file type Id and empty string for a name.
        /// </summary>
        /// <param name="FileTypeID">FileType Id</param>
        public TFRP(int FileTypeID)
            : this( new IdName( FileTypeID, null ), string.Empty )
        {

        }

        /// <summary>
        /// Creates new FRP with a specified Name and empty file type Id.
        /// </summary>
        /// <param name="Name">The name of the new FRP</param>
        public TFRP(string Name)
            : this( new IdName( -1, null ), Name)
        {
            
        }

        /// <summary>
        /// Creates new FRP with a specified file type and a name
        /// </summary>
        /// <param name="FileType">File type</param>
        /// <param name="Name">File type name</param>
        public TFRP(IdName FileType, string Name)
        {
            m_tagplist = new List<TTagPrimitive>();
            m_uxmld = null;
            m_ft = FileType;
            m_wf = new IdName(-1, null);
            m_name = Name;
        }

        /// <summary>
        /// Entry point Id
        /// </summary>
        public int EntryPointId
        {
            get
            {
                return m_epid;
            }
            set
            {
                m_epid = value;
            }
        }

        /// <summary>
        /// Generation number (how many times the workflow was recursively called)
        /// </summary>
        public int Generation
        {
            get
            {
                return m_generation;
            }
            set
            {
                m_generation = value;
            }
        }

        /// <summary>
        /// Unique file ID
        /// </summary>
        public int UniqueID
        {
            get
            {
                return m_uniqueId;
            }
            set
            {
                m_uniqueId = value;
            }
        }

        /// <summary>
        /// Gets or sets workflow Id and a name
        /// </summary>
        public IdName Workflow
        {
            get
            {
                return m_wf;
            }
            set
            {
                m_wf = value;
            }
        }

        /// <summary>
        /// FRP name
        /// </summary>
        public string Name
        {
            get
            {
                return m_name; 
            }
            set
            {
                m_name = value; 
            }
        }

        /// <summary>
        /// File type Id and file type name
        /// </summary>
        public IdName FileType
        {
            get
            {
                return m_ft;
            }
            set
            {
                if (value.Id >= 0)
                    m_ft = value;
            }
        }

        /// <summary>
        /// UXML dictionary for the file type
        /// </summary>
        public TUXMLDictionary UXMLDictionary
        {
            get
            {
                return m_uxmld;
            }
            set
            {
                m_uxmld = value;
            }
        }

        /// <summary>
        /// UXML dictionary for the lcal file type (associated with the <see cref="FileType.Id"/>)
        /// </summary>
        public TUXMLDictionary.UXMLDictionary LocalUXMLDictionary
        {
            get
            {
                return m_uxmld != null ? m_uxmld.GetUXMLDictionaryByFileType(m_ft.Id) : null;
            }
            set
            {
                if (m_uxmld != null)
                    m_uxmld.ReplaceDictionaryForType(m_ft.Id, value);
            }
        }

        /// <summary>
        /// Reloads new FRP on the existing one
        /// </summary>
        /// <param name="new_ptn"></param>
        public void Reload( TFRP new_ptn )
        {
            m_tagplist = new_ptn.m_tagplist;
            m_ft = new_ptn.m_ft;
        }

        /// <summary>
        /// Clears the internal data
        /// </summary>
        public void ResetFRPData()
        {
            m_tagplist = new List<TTagPrimitive>();
        }

        /// <summary>
        /// Returns enumerator of the internal fptags
        /// </summary>
        /// <returns></returns>
        public IEnumerator<TTagPrimitive> GetEnumerator()
        {
            foreach (TTagPrimitive tg in m_tagplist)
            {
                yield return tg;
            }
        }

        /// <summary>
        /// Checks if the updater event had at least one handler attached to it
        /// </summary>
        /// <returns>True if the event was initialized</returns>
        public bool IsUpdaterEventInitialized()
        {
            return TagUpdateEvt != null;
        }

        /// <summary>
        /// Adds existing tag to the internal tags list
        /// </summary>
        public void AddTag(TTagPrimitive Tag)
        {
            m_tagplist.Add(Tag);
        }

        /// <summary>
        /// Creates a new tag primitive entry and adds to the FRP class
        /// </summary>
        /// <param name="Tag">Source metatag</param>
        /// <param name="Importance">tag importance value</param>
        public void AddTag(TMetaTag Tag, int Importance)
        {
            TTagPrimitive frpTag = new TTagPrimitive(Tag);
            frpTag.Importance = Importance;
            AddTag(frpTag);
        }

        /// <summary>
        /// Finds the tag by a hash and returns its importance
        /// </summary>
        /// <param name="Hash">Tag hash</param>
        /// <returns>Tag importance or -1 if the tag was not found</returns>
        public float GetImportanceByHash(int Hash)
        {
            foreach (TTagPrimitive tg in m_tagplist)
            {
                if (tg.GetHashCode() == Hash)
                    return tg.Importance;
            }
            return -1f;
        }

        /// <summary>
        /// Gets a tag primitive by hash of the object
        /// </summary>
        /// <param name="Hash">Hash code value</param>
        /// <returns>TTagPrimitive object or null if tag with specified hash was not found</returns>
        public TTagPrimitive GetTagPrimitiveByHash(int Hash)
        {
            foreach (TTagPrimitive tg in m_tagplist)
            {
                if (tg.GetHashCode() == Hash)
                    return tg;
            }
            return null;
        }

        /// <summary>
        /// Removes the fingerprint tag by hash value specified
        /// </summary>
        /// <param name="Hash">Hash code value</param>
        /// <returns>TTagPrimitive object or null if tag with specified hash was not found</returns>
        public TTagPrimitive RemoveTagPrimitiveByHash(int Hash)
        {
            for (int ind = 0; ind != m_tagplist.Count; ind++)
            {
                if (m_tagplist[ind].GetHashCode() == Hash)
                {
                    TTagPrimitive retTag = m_tagplist[ind];
                    m_tagplist.RemoveAt(ind);
                    if (TagUpdateEvt != null)
                        TagUpdateEvt(retTag);
                    return retTag;
                }
            }
            return null;
        }

        /// <summary>
        /// Checks if the fingerprint already contains a fingerprint tag with identical 
        /// text. Leading and trailing white space is ignored
        /// </summary>
        /// <param name="Tag">TTagPrimitive to check</param>
        /// <returns>True if the tag already exists in the FRP's tag list</returns>
        public bool ContainsTagByText(TTagPrimitive Tag)
        {
            foreach (TTagPrimitive tgp in m_tagplist)
            {
                if (tgp.ToString().Trim() == Tag.ToString().Trim())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if the fingerprint already contains tag with identical 
        /// text. Leading and trailing white space is ignored
        /// </summary>
        /// <param name="Text">Tag text to check</param>
        /// <returns>The matching tag or null if no tag has this text</returns>
        public TTagPrimitive ContainsTagText(string Text)
        {
            foreach (TTagPrimitive tgp in m_tagplist)
            {
                if (tgp.ToString().Trim() == Text.Trim())
                    return tgp;
            }
            return null;
        }

        /// <summary>
        /// Finds the tag based on a MetaTag object and returns its importance
        /// </summary>
        /// <param name="Tag">Meta tag object</param>
        /// <returns>FRP tag importance or -1 if tag not found</returns>
        public float FindTag(TMetaTag Tag)
        {
            string tagText = GetTagText(Tag);
            if (tagText == string.Empty)
                return -1;
            
            foreach (TTagPrimitive tg in m_tagplist)
            {
                if (tg.ToString() == tagText)
                    return tg.Importance;
            }
            return -1;
        }

        /// <summary>
        /// Returns the copy list of FP tags stored in the FRP
        /// </summary>
        /// <returns>List of the tags</returns>
        internal List<TTagPrimitive> GetTagPrimitives()
        {
            List<TTagPrimitive> retVal = new List<TTagPrimitive>();
            retVal.AddRange(m_tagplist);
            return retVal;
        }

        static TFRP()
        {
            System.AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        private static System.Reflection.Assembly CurrentDomain_AssemblyResolve(Object sender, ResolveEventArgs args)
        {
            System.Reflection.Assembly result = null;
            string assemblyName = args.Name.Split(',')[0];
            System.Reflection.Assembly[] assemblies = System.AppDomain.CurrentDomain.GetAssemblies();

            foreach (System.Reflection.Assembly asm in assemblies)
            {
                if (assemblyName == asm.FullName.Split(',')[0])
                {
                    result = asm;
                    break;
                }
            }
            return result;
        }


        /// <summary>
        /// This function serializes the fingerprint and returns memory stream containing the serialized data
        /// </summary>
        /// <returns>Memory stream with serialized data</returns>
        public MemoryStream GetSerializedFPNStream() 
        {
            try
            {
                MemoryStream ms = new MemoryStream();
                BinaryFormatter bf = new BinaryFormatter();
                TUXMLDictionary localUxmld = m_uxmld;
                m_uxmld = null;
                try
                {
                    bf.Serialize(ms, this);
                }
                finally
                {
                    m_uxmld = localUxmld;
                }

                byte[] sha2key = null;

                MemoryStream msnew = new MemoryStream();
                DeflateStream dfs = new DeflateStream(msnew, CompressionMode.Compress);

                sha2key = ms.ToArray();
                dfs.Write(sha2key, 0, sha2key.Length);
                dfs.Flush();
                dfs.Close();
                sha2key = msnew.ToArray();


                SHA2Cw DigGenerator = new SHA2Cw(SHA2CwHashVariant.SHA256);


                byte[] bufferKey = DigGenerator.ComputeHash(sha2key);

                MemoryStream resbuff = new MemoryStream();
                resbuff.Write(bufferKey, 0, bufferKey.Length);
                resbuff.Write(sha2key, 0, sha2key.Length);
                resbuff.Position = 0;

                return resbuff;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the stream of an encrypted object
        /// </summary>
        /// <returns>Byte buffer with serialized and encrypted data</returns>
        public byte[] GetSerializedFPNBuffer()
        {
            MemoryStream ms = GetSerializedFPNStream();
            if (ms != null)
            {
                byte[] buf = ms.ToArray();
                ms.Close();
                return buf;
            }
            else
                return null;
        }

        /// <summary>
        /// Returns the base64 representation of a binary serialized
        /// FRP object
        /// </summary>
        /// <returns>System.String with base64 encoding</returns>
        public string GetSerializedFPNBase64()
        {
            byte[] buffer = GetSerializedFPNBuffer();
            if (buffer != null)
                return Convert.ToBase64String(buffer);
            else
                return string.Empty;
        }

        /// <summary>
        /// This function decrypts and deserializes stream containing encrypted resultant data
        /// </summary>
        /// <param name="Stream">Resultant stream</param>
        /// <returns>An instance of the TFRP constructed form the resultant stream</returns>
        public static TFRP GetDeserializedFPN(MemoryStream Stream)
        {
            try
            {
                byte[] hash = new byte[32];
                Stream.Read(hash, 0, hash.Length);
                byte[] buff = new byte[Stream.Length - hash.Length];
                Stream.Read(buff, 0, buff.Length);

                SHA2Cw DigGenerator = new SHA2Cw(SHA2CwHashVariant.SHA256);

                byte[] bufferKey = DigGenerator.ComputeHash(buff);

                if (!CompareBuffers(hash, bufferKey))
                    return null;

                DeflateStream dfl = new DeflateStream(new MemoryStream(buff), CompressionMode.Decompress, true);
                MemoryStream msnew = new MemoryStream();

                byte[] test = new byte[1024];
                int cnt = 0;
                while ((cnt = dfl.Read(test, 0, 1024)) != 0)
                {
                    msnew.Write(test, 0, cnt);
                }
                msnew.Position = 0;
                

                BinaryFormatter bf = new BinaryFormatter();
                bf.Binder = new PatternBinder();
                TFRP nptn = (TFRP)bf.Deserialize(msnew);
                dfl.Close();
                msnew.Close();
                Stream.Close();

                GC.Collect();

                return nptn;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Lets the formatter build only the types a pattern is made of: this library's own
        /// classes except delegates, primitives, strings, their arrays and the generic collections
        /// over them. Any other type in the stream ends the load.
        /// </summary>
        sealed class PatternBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null || !IsPatternType(type))
                    throw new SerializationException("A pattern does not hold the type " + typeName);
                return type;
            }

            static bool IsPatternType(Type type)
            {
                if (type.IsArray)
                    return IsPatternType(type.GetElementType());
                if (typeof(Delegate).IsAssignableFrom(type))
                    return false;
                if (type.Assembly == typeof(TFRP).Assembly || type.IsPrimitive || type == typeof(string))
                    return true;
                if (!type.IsGenericType || type.Namespace != "System.Collections.Generic")
                    return false;
                foreach (Type argument in type.GetGenericArguments())
                    if (!IsPatternType(argument))
                        return false;
                return true;
            }
        }

        /// <summary>
        /// This function calls <see cref="TFRP.GetDeserializedFPN(MemoryStream)"/>
        /// </summary>
        /// <param name="Buffer"></param>
        /// <returns></returns>
        public static TFRP GetDeserializedFPN(byte[] Buffer)
        {
            if (Buffer != null)
                return GetDeserializedFPN(new MemoryStream(Buffer));
            else
                return null;
        }

        /// <summary>
        /// This function deserializes an object from a base64 encoded string
        /// </summary>
        /// <param name="Base64String"></param>
        /// <returns></returns>
        public static TFRP GetDeserializedFPN(string Base64String)
        {
            if (!string.IsNullOrEmpty(Base64String))
            {
                return GetDeserializedFPN(Convert.FromBase64String(Base64String));
            }
            return null;
        }


        /// <summary>
        /// This function compares two buffers
        /// </summary>
        /// <param name="a">1st source</param>
        /// <param name="b">2nd source</param>
        /// <returns>True if buffers are equal</returns>
        private static bool CompareBuffers(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return false;
            for (int ind = 0; ind != a.Length; ind++)
            {
                if ((a[ind] ^ b[ind]) != 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the string representation of the TFRP class
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return "FRP; Name: " + this.Name + " ; FileType: " + this.FileType.Name + '(' + this.FileType.Id.ToString() + ").";
        }

        private bool ValidateMetaTag(TMetaTag Tag)
        {
            foreach (IDocumentElement elm in Tag.Elements)
            {
                if (!(elm is TParagraph) && !(elm is TWord))
                    return false;
            }
            return true;
        }

        private string GetTagText(TMetaTag Tag)
        {
            if (!ValidateMetaTag(Tag))
                return string.Empty;
            StringBuilder s = new StringBuilder();
            foreach (IDocumentElement elm in Tag.Elements)
            {
                if (elm is TWord)
                    s.Append(((TWord)elm).Text).Append(" ");
                else
                    foreach (TWord w in ((TParagraph)elm).Words)
                        s.Append(w.Text).Append(" ");
            }
            return s.Length == 0 ? string.Empty : s.Remove(s.Length - 1, 1).ToString();

        }




        public byte[] ToArray()
        {
            byte[] hTagName = Encoding.Unicode.GetBytes(m_name);
            byte[] hUniqueId = BitConverter.GetBytes(m_uniqueId);
            byte[] hFt = BitConverter.GetBytes(m_ft.Id);
            byte[] hFTname = Encoding.Unicode.GetBytes(m_ft.Name ?? string.Empty);
            byte[] hWf = BitConverter.GetBytes(m_wf.Id);
            byte[] hWFname = Encoding.Unicode.GetBytes(m_wf.Name ?? string.Empty);
            byte[] hEpId = BitConverter.GetBytes(m_epid);
            byte[] hGeneration = BitConverter.GetBytes(m_generation);
            byte[] hUxml = Encoding.Unicode.GetBytes("TUXMLDictionary");

            int RSHeapSize = FRPBinaryProcessor.GetExpectedBufferLength(new byte[][] { 
                                        hTagName, hUniqueId, hFt, hFTname, 
                                        hWf, hWFname, hEpId, hGeneration });
            int RSFrpSize = FRPBinaryProcessor.GetExpectedBufferLength(new byte[][] { hUxml });

            List<byte[]> hTagPrim = new List<byte[]>();
            int RSTagPrimSize = 0;
            foreach (TTagPrimitive tp in m_tagplist)
            {
                hTagPrim.Add(tp.ToArray());
                RSTagPrimSize += (hTagPrim[hTagPrim.Count - 1]).Length + 8;
            }

            RSHeapSize += RSTagPrimSize;

            byte[] res = FRPBinaryProcessor.AllocateMemory(RSHeapSize, RSFrpSize);

            FRPBinaryProcessor.SetRunningOffset(0);
            FRPBinaryProcessor.WriteHeader(res, 67108864, RSHeapSize, RSFrpSize, 0, 0);
            FRPBinaryProcessor.SetRunningOffset(20);

            FRPBinaryProcessor.WriteDataElement(hTagName, res, 67174400);
            FRPBinaryProcessor.WriteDataElement(hUniqueId, res, 67239936);
            FRPBinaryProcessor.WriteDataElement(hFt, res, 67305728);
            FRPBinaryProcessor.WriteDataElement(hFTname, res, 67305729);
            FRPBinaryProcessor.WriteDataElement(hWf, res, 67371264);
            FRPBinaryProcessor.WriteDataElement(hWFname, res, 67371265);
            FRPBinaryProcessor.WriteDataElement(hEpId, res, 67436544);
            FRPBinaryProcessor.WriteDataElement(hGeneration, res, 67502080);

            foreach (byte[] tp in hTagPrim)
                FRPBinaryProcessor.WriteDataElement(tp, res, 33554432);



            FRPBinaryProcessor.SetRunningOffset(20 + RSHeapSize);
            FRPBinaryProcessor.WriteDataElement(hUxml, res, 50331648); //only type info

            return res;

        }

        /// <summary>
        /// Creates FRP object from a buffer
        /// </summary>
        /// <param name="Buffer">Serialized FRP repesentation</param>
        /// <param name="BinRes">Binary resource handler</param>
        /// <returns></returns>
        /// <remarks><b>Binary format.</b></remarks>
        internal static TFRP FromArray(byte[] Buffer, FRPBinaryProcessor BinRes)
        {
            return FromArray(Buffer, BinRes, 0, Buffer.Length);
        }

        /// <summary>
        /// Creates FRP object from a buffer
        /// </summary>
        /// <param name="Buffer">Serialized FRP repesentation</param>
        /// <param name="BinRes">Binary resource handler</param>
        /// <param name="Start">The start offset in the Buffer</param>
        /// <param name="Count">Number of bytes to read</param>
        /// <returns>An instance of the TFRP class; null if parsing error occurred.</returns>
        /// <remarks><b>Binary format.</b></remarks>
        internal static TFRP FromArray(byte[] Buffer, FRPBinaryProcessor BinRes, int Start, int Count)
        {
            if (Buffer == null || Count < 20 ||
                    BitConverter.ToInt32(Buffer, Start) != 67108864) // if not a FP header
                return null;

            int unencHeapSize = BitConverter.ToInt32(Buffer, Start + 4);
            int unencResSize = BitConverter.ToInt32(Buffer, Start + 8);

            int RSFrpOff = unencHeapSize + Start + 20;
            int EndSearchingOffset = unencResSize + RSFrpOff;

            if (unencHeapSize + unencResSize > 0)
            {
                
                string TagName = null;
                
                int? UniqueId = null;
                
                int? FTId = null;
                string FTName = null;

                int? WFId = null;

                string WFName = null;

                int? EntryPointId = null;

                int? Generation = null;
                
                TUXMLDictionary FPUXMLD = null;
                List<TTagPrimitive> TagList = new List<TTagPrimitive>();
                


                int RunningOffset = Start + 20;
                while (RunningOffset < RSFrpOff) // heap
                {
                    int InnerDataSize = 0;
                    int ElementCode = BitConverter.ToInt32(Buffer, RunningOffset);
                    bool EmptyElement = false;

                    switch (ElementCode)
                    {
                        case 0:
                            EmptyElement = true;
                            break;
                        case 67174400:
                            InnerDataSize = BitConverter.ToInt32(Buffer, RunningOffset + 4);
                            TagName = System.Text.Encoding.Unicode.GetString(Buffer, RunningOffset + 8, InnerDataSize);
                            break;
                        case 67239936:
                            if ((InnerDataSize = BitConverter.ToInt32(Buffer, RunningOffset + 4)) != 0)
                                UniqueId = BitConverter.ToInt32(Buffer, RunningOffset + 8);
                            break;
                        case 67305472:
                            if ((InnerDataSize = BitConverter.ToInt32(Buffer, RunningOffset + 4)) != 0)
                                FTId = BitConverter.ToInt32(Buffer, RunningOffset + 8);
                            break;
                        case 67305728:
                            if ((InnerDataSize = BitConverter.ToInt32(Buffer, RunningOffset + 4)) != 0)
                                FTId = BitConverter.ToInt32(Buffer, RunningOffset + 8);
                            break;
                        case 67305729:
                            if ((InnerDataSize = BitConverter.ToInt32(Buffer, RunningOffset + 4)) != 0)
                                FTName = System.Text.Encoding.Unicode.GetString(Buffer, RunningOffset + 8, InnerDataSize);
                            break;
                        case 67371008:
                            if ((InnerDataSize = BitConverter.ToInt32(Buffer, RunningOffset + 4)) != 0)
                                WFId = BitConverter.ToInt32(Buffer, RunningOffset + 8);
                            break;
                        case 67371264:
                            if ((InnerDataSize = BitConverter.ToInt32(Buffer, RunningOffset + 4)) != 0)
                                WFId = BitConverter.ToInt32(Buffer, RunningOffset + 8);
                            break;
                        case 67371265:
                            if ((InnerDataSize = BitConverter.ToInt32(Buffer, RunningOffset + 4)) != 0)
                                WFName = System.Text.Encoding.Unicode.GetString(Buffer, RunningOffset + 8, InnerDataSize);
                            break;
                        case 67436544:
                            if ((InnerDataSize = BitConverter.ToInt32(Buffer, RunningOffset + 4)) != 0)
                                EntryPointId = BitConverter.ToInt32(Buffer, RunningOffset + 8);
                            break;
                        case 67502080:
                            if ((InnerDataSize = BitConverter.ToInt32(Buffer, RunningOffset + 4)) != 0)
                                Generation = BitConverter.ToInt32(Buffer, RunningOffset + 8);
                            break;
                        case 33554432:
                            if ((InnerDataSize = BitConverter.ToInt32(Buffer, RunningOffset + 4)) != 0)
                                TagList.Add(TTagPrimitive.FromArray(Buffer, BinRes, RunningOffset + 8, InnerDataSize));
                            break;
                        default:
                            InnerDataSize = BitConverter.ToInt32(Buffer, RunningOffset + 4);
                            break;
                    }
                    if (EmptyElement)
                        break;
                    RunningOffset += InnerDataSize + 8;
                }

                RunningOffset = RSFrpOff;

                while (RunningOffset < EndSearchingOffset) // reserved section
                {
                    int InnerDataSize = 0;
                    int ElementCode = BitConverter.ToInt32(Buffer, RunningOffset);
                    bool EmptyElement = false;

                    switch (ElementCode)
                    {
                        case 0:
                            EmptyElement = true;
                            break;
                        case 50331648:
                            if ((InnerDataSize = BitConverter.ToInt32(Buffer, RunningOffset + 4)) != 0)
                            {
                                string UXMLDContent = System.Text.Encoding.Unicode.GetString(Buffer, RunningOffset + 8, InnerDataSize);
                                if (BinRes.ContainsInitializedEntry(UXMLDContent))
                                    FPUXMLD = BinRes.GetReference(UXMLDContent) as TUXMLDictionary;
                                else
                                    return null;
                            }
                            break;
                        default:
                            InnerDataSize = BitConverter.ToInt32(Buffer, RunningOffset + 4);
                            break;
                    }
                    if (EmptyElement)
                        break;
                    RunningOffset += InnerDataSize + 8;
                }

                // Verifying values and construction of the return value.
                if (TagName != null &&
                    UniqueId != null &&
                    FTId != null &&
                    WFId != null &&
                    EntryPointId != null &&
                    Generation != null &&
                    FPUXMLD != null)
                {
                    if (FTId.Value > 0 && string.IsNullOrEmpty(FTName))
                    {
                        try
                        {
                            FTName = SupportingWebServices.WebServiceSingleton.WebService.UtilityService.GetObjectNameById(FTId.Value, SupportingWebServices.UtilityWS.SystemObject.FileType);
                        }
                        catch
                        {
                            FTName = null;
                        }
                    }

                    TFRP retFrp = new TFRP(new IdName(FTId.Value, FTName), TagName);

                    retFrp.UniqueID = Convert.ToInt32(UniqueId);
                    
                    if (WFId.HasValue && WFId.Value > 0 && string.IsNullOrEmpty(WFName))
                    {
                        try
                        {
                            WFName = SupportingWebServices.WebServiceSingleton.WebService.UtilityService.GetObjectNameById(WFId.Value, SupportingWebServices.UtilityWS.SystemObject.Workflow);
                        }
                        catch
                        {
                            WFName = null;
                        }
                    }
                    retFrp.Workflow = new IdName(WFId.Value, WFName);
                    retFrp.EntryPointId = EntryPointId.Value;

                    retFrp.Generation = Generation.Value;

                    retFrp.UXMLDictionary = FPUXMLD;
                    foreach (TTagPrimitive txp in TagList)
                        retFrp.AddTag(txp);
                    return retFrp;
                }
            }

            return null;
        }

        public object Clone()
        {
            TFRP tf = new TFRP();
            foreach (TTagPrimitive tg in m_tagplist)
            {
                tf.m_tagplist.Add((TTagPrimitive)tg.Clone());
            }
            tf.m_uxmld = m_uxmld != null ? (TUXMLDictionary)m_uxmld.Clone() : null;
            tf.m_name = m_name;
            tf.m_uniqueId = m_uniqueId;
            tf.m_ft = m_ft;
            tf.m_wf = m_wf;
            tf.m_epid = m_epid;
            tf.m_generation = m_generation;

            return tf;
        }
    }
}
