/*
 * Holds a list of TFRP patterns and a dictionary from metatag text to TMetaClass, builds and
 * scores patterns from TIDRF documents, and converts itself to and from a two-block binary form.
 * UpdateDictionary reads the weighted metatags of a document, records a per-text compensation in
 * the dictionary, and builds a pattern through BuildFRP whose tag importances are brought up to
 * about 100. MatchBestFRP scores each held pattern with CompareIDRFWithFRP and picks one. The add,
 * remove, rename and merge methods edit the pattern list, the metatag dictionary and the shared
 * TUXMLDictionary together, and UniqueIDs come from one counter. ToArray and FromArray write and
 * read the holder's own fields, but FRPs and the UXML dictionary are stored by name, so the
 * FRPBinaryProcessor passed to FromArray must already hold them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BRIMEVEL.COMMON.BinaryFormat;
using System.IO;
using System.Reflection;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Marked Serializable, but Clone and the public serializers in this class go through
    /// FRPBinaryProcessor and the ToArray/FromArray layout rather than runtime serialization.
    /// </summary>
    [Serializable]
    public sealed class TDictionaryHolder : ICloneable, ISaveable
    {
        /// <summary>
        /// Runs once, the first time the type is touched, and hooks the resolver into the current
        /// AppDomain. From then on, an assembly that the runtime fails to load by its full name can
        /// be matched to one that is already loaded.
        /// </summary>
        static TDictionaryHolder()
        {
            System.AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        /// <summary>
        /// Compares only the simple name, the text before the first comma, and ignores every other
        /// part of the identity. For example, a request for "Name, Culture=neutral" matches any
        /// loaded assembly whose full name starts with "Name,". The first match is returned.
        /// Returning null leaves the load failure as it was.
        /// </summary>
        static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly asm = null;
            string asmName = args.Name.Split(',')[0];
            Assembly[] availableAsms = System.AppDomain.CurrentDomain.GetAssemblies();
            foreach( Assembly asm1 in availableAsms)
                if( asmName == asm1.FullName.Split(',')[0])
                {
                    asm = asm1;
                    break;
                }
            return asm;
        }


        /// <summary>
        /// Private, so instances come only from GetInstance, GetPartialDictionary and FromArray.
        /// The pattern counter starts at 1, so the first UniqueID handed out is 1. The generation
        /// counter starts at 0.
        /// </summary>
        private TDictionaryHolder()
        {
            m_mcdict = new Dictionary<string, TMetaClass>();
            m_uxmld = new TUXMLDictionary();
            m_frpsl = new List<TFRP>();
            m_partial = false;
            m_gencounter = 0;
            m_patternIndexCounter = 1;
        }

        /// <summary>
        /// Creates the shared holder lazily on the first call and returns that same object
        /// afterwards. Holders produced by deserialization or by GetPartialDictionary are separate
        /// objects and are not this instance.
        /// </summary>
        public static TDictionaryHolder GetInstance()
        {
            if (m_dch == null)
                m_dch = new TDictionaryHolder();
            return m_dch;
        }

        /// <summary>
        /// MemoryStream.ToArray copies the whole contents of the stream, whatever its current
        /// Position is.
        /// </summary>
        public static TDictionaryHolder GetDeserializedHolder(MemoryStream Stream)
        {
            return GetDeserializedHolder(Stream.ToArray());
        }

        public static TDictionaryHolder GetDeserializedHolder(byte[] Buffer)
        {
            FRPBinaryProcessor pb = new FRPBinaryProcessor();
            return pb.ParseBinaryDictionaryHolder(Buffer);
        }

        /// <summary>
        /// An empty string returns null without decoding. This mirrors GetSerializedHolderBase64,
        /// which returns an empty string when no buffer was produced.
        /// </summary>
        public static TDictionaryHolder GetDeserializedHolder(string Base64String)
        {
            return Base64String != string.Empty ? GetDeserializedHolder(Convert.FromBase64String(Base64String)) : null;
        }

        public MemoryStream GetSerializedHolderStream()
        {
            FRPBinaryProcessor pb = new FRPBinaryProcessor();
            return new MemoryStream(pb.GetBinaryBuffer(this));
        }

        /// <summary>
        /// Copies the list itself, not the TFRP objects. Later calls to ShiftUpFRP or ShiftDownFRP
        /// reorder only m_frpsl. The intended order of calls is SaveUnshiftedList, then the shifts,
        /// then either CommitShiftChanges or RestoreUnshiftedState.
        /// </summary>
        public void SaveUnshiftedList()
        {
            m_savedBeforeShifting = new List<TFRP>(m_frpsl);
        }

        /// <summary>
        /// Drops the snapshot, so a later RestoreUnshiftedState returns false and keeps the current
        /// order.
        /// </summary>
        public void CommitShiftChanges()
        {
            m_savedBeforeShifting = null;
        }

        /// <summary>
        /// Puts the snapshot back as the live list and clears it, so a restore works once per save.
        /// It returns false when nothing was saved.
        /// </summary>
        public bool RestoreUnshiftedState()
        {
            if (m_savedBeforeShifting != null)
            {
                m_frpsl = m_savedBeforeShifting;
                m_savedBeforeShifting = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Swaps the pattern with the one after it. For example, [A,B,C] with B becomes [A,C,B]. It
        /// returns false for a one-item list, for a pattern that is not held (IndexOf gives -1) and
        /// for the last pattern.
        /// </summary>
        public bool ShiftDownFRP(TFRP frp)
        {
            if (m_frpsl.Count == 1)
                return false;
            int oldIndex = m_frpsl.IndexOf(frp);
            if (oldIndex == -1 || oldIndex == m_frpsl.Count - 1)
                return false;
            TFRP t = m_frpsl[oldIndex + 1];
            m_frpsl[oldIndex + 1] = m_frpsl[oldIndex];
            m_frpsl[oldIndex] = t;
            return true;
        }

        public bool ShiftUpFRP(TFRP frp)
        {
            if (m_frpsl.Count == 1)
                return false;
            // An index below 1 covers both "not held" (-1) and "already first" (0). In either case
            // no swap is made.
            int oldIndex = m_frpsl.IndexOf(frp);
            if (oldIndex < 1)
                return false;
            TFRP t = m_frpsl[oldIndex - 1];
            m_frpsl[oldIndex - 1] = m_frpsl[oldIndex];
            m_frpsl[oldIndex] = t;
            return true;
        }

        public bool DoesMetatagExist(TMetaTag Tag)
        {
            // The text is built by GetTagText, the same way UpdateDictionary builds its keys, so a
            // tag and its stored entry compare equal.
            return DoesMetatagExist(GetTagText( Tag ));
        }

        public bool DoesMetatagExist(string TagText)
        {
            // Each key is compared with the string == operator, which is an ordinal comparison.
            foreach (KeyValuePair<string, TMetaClass> kvp in m_mcdict)
                if (kvp.Key == TagText )
                    return true;
            return false;
        }

        /// <summary>
        /// The indexer throws KeyNotFoundException when oldName is absent. If newName is free, the
        /// metaclass simply moves to it, and that includes the case where oldName equals newName.
        /// If newName already exists, the two are merged: the higher Compensation is kept and every
        /// FRP of the old entry is appended, without a check for duplicates.
        /// </summary>
        public void Rename(string oldName, string newName)
        {
            TMetaClass tmc =  m_mcdict[oldName];
            m_mcdict.Remove(oldName);
            if (!m_mcdict.ContainsKey(newName))
                m_mcdict.Add(newName, tmc);
            else
            {
                if (m_mcdict[newName].Compensation < tmc.Compensation)
                    m_mcdict[newName].Compensation = tmc.Compensation;
                foreach (TFRP frp in tmc.FRPs)
                    m_mcdict[newName].FRPs.Add(frp);
            }
        }

        public byte[] GetSerializedHolderBuffer()
        {
            FRPBinaryProcessor pb = new FRPBinaryProcessor();
            return pb.GetBinaryBuffer(this);
        }

        /// <summary>
        /// Returns an empty string when the processor produces no buffer, which is the value
        /// GetDeserializedHolder(string) turns back into null.
        /// </summary>
        public string GetSerializedHolderBase64()
        {
            byte[] buffer = GetSerializedHolderBuffer();
            return buffer != null ? Convert.ToBase64String(buffer) : string.Empty;
        }

        /// <summary>
        /// Runs only for a holder whose m_partial flag is set, that is, one made by
        /// GetPartialDictionary or read back with that flag set. Merging into itself or from null
        /// does nothing. Patterns are matched by Name, metaclasses by key, and UXML pairs are added
        /// per file type.
        /// </summary>
        public void MergeInDictionary(TDictionaryHolder partial)
        {
            if (partial != null && partial != this && partial.m_partial)
            {
                // Holds only the names present before the merge. A partial pattern whose name is
                // already held is skipped entirely.
                List<string> m_tmp_uniq_list = new List<string>();

                //Get the FRP names
                foreach (TFRP f in m_frpsl)
                    m_tmp_uniq_list.Add(f.Name);

                //Merge the FRP's
                foreach (TFRP f in partial.FRPs)
                    if (!m_tmp_uniq_list.Contains(f.Name))
                    {
                        m_frpsl.Add(f);
                        //Add the metatags
                        foreach (TTagPrimitive tp in f)
                            if (tp.Text != null && !partial.m_mcdict.ContainsKey(tp.Text) && !m_mcdict.ContainsKey(tp.Text))
                            {
                                TMetaClass tmc = new TMetaClass();
                                tmc.FRPs.Add(f);
                                m_mcdict.Add(tp.Text, tmc);
                            }
                        // The pattern is renumbered from this holder's counter, so its UniqueID
                        // cannot collide with the IDs already held here.
                        f.UniqueID = m_patternIndexCounter++;
                    }

                //Merge the dictionaries
                foreach (KeyValuePair<string, TMetaClass> kvp in partial.m_mcdict)
                {
                    // For a shared key, the merge keeps the larger Compensation and the smaller
                    // Generation and adds the partial's FRPs that are not already listed (by
                    // reference). A new key takes the partial's TMetaClass object itself, not a
                    // copy.
                    if (m_mcdict.ContainsKey(kvp.Key))
                    {
                        m_mcdict[kvp.Key].Compensation = Math.Max(m_mcdict[kvp.Key].Compensation, kvp.Value.Compensation);
                        m_mcdict[kvp.Key].Generation = Math.Min(m_mcdict[kvp.Key].Generation, kvp.Value.Generation);

                        foreach (TFRP f in kvp.Value.FRPs)
                            if (!m_mcdict[kvp.Key].FRPs.Contains(f))
                                m_mcdict[kvp.Key].FRPs.Add(f);
                    }
                    else
                        m_mcdict.Add(kvp.Key, kvp.Value);
                }

                //Merge UXMLDictionary
                foreach (TUXMLDictionary.UXMLDictionary uxml in partial.m_uxmld)
                {
                    // Entries that are null are skipped. For each remaining entry, every value of
                    // every editor key is re-added under the entry's FileTypeID.
                    if (uxml == null)
                        continue;
                    Dictionary<string, List<string>> tdict = uxml.CurrentDictionary;
                    foreach (KeyValuePair<string, List<string>> editor in tdict)
                    {
                        foreach (string val in editor.Value)
                            m_uxmld.AddPair(uxml.FileTypeID, editor.Key, val );
                    }
                }
            }
        }

        /// <summary>
        /// A public GetEnumerator lets foreach walk the holder directly. It yields the live pairs,
        /// so changing m_mcdict during the walk makes the dictionary enumerator throw.
        /// </summary>
        public IEnumerator<KeyValuePair<string, TMetaClass> > GetEnumerator()
        {
            foreach (KeyValuePair<string, TMetaClass> kvp in m_mcdict)
                yield return kvp;
        }

        #region ICloneable Members

        /// <summary>
        /// Produces an independent copy by writing this holder to bytes and parsing them back, so
        /// it carries only what that binary form holds.
        /// </summary>
        public object Clone()
        {
            return GetDeserializedHolder(GetSerializedHolderBuffer());
        }

        #endregion

        /// <summary>
        /// Returns false at once on a length difference and otherwise compares byte by byte,
        /// stopping at the first mismatch.
        /// </summary>
        private static bool CompareBuffers(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return false;
            for (int indx = 0; indx != a.Length; indx++)
                if (a[indx] != b[indx])
                    return false;
            return true;
        }

        public int PatternCount
        {
            get
            {
                // Counts patterns, not metatag entries.
                return m_frpsl.Count;
            }
        }

        public Dictionary<string, TMetaClass> InternalDictionary
        {
            get
            {
                // Returns the live dictionary, so callers who change it change this holder.
                return m_mcdict;
            }
        }

        internal TUXMLDictionary UXMLDictionary
        {
            get
            {
                return m_uxmld;
            }
        }

        /// <summary>
        /// The setter replaces the list object. It leaves the metaclass FRP lists, the event
        /// subscriptions and any saved snapshot as they are.
        /// </summary>
        internal List<TFRP> FRPs
        {
            get
            {
                return m_frpsl;
            }
            set
            {
                m_frpsl = value;
            }
        }

        public TMetaClass this[string Name]
        {
            get
            {
                // Returns null for an unknown name instead of throwing as the dictionary indexer
                // would.
                return m_mcdict.ContainsKey(Name) ? m_mcdict[Name] : null;
            }
        }

        public List<TFRP> GetFRPListByTag(TMetaTag Tag)
        {
            return GetFRPListByTag(GetTagText(Tag));
        }

        /// <summary>
        /// Every pattern whose ContainsTagText returns non-null is collected, in list order. The
        /// result is a new list, so changing it does not affect the holder.
        /// </summary>
        public List<TFRP> GetFRPListByTag(string TagText)
        {
            List<TFRP> list = new List<TFRP>();
            foreach (TFRP p in m_frpsl)
                if (p.ContainsTagText(TagText) != null)
                    list.Add(p);
            return list;
        }

        public bool ContainsFRPByName(string name)
        {
            foreach (TFRP p in m_frpsl)
                if (p.Name == name )
                    return true;
            return false;
        }

        /// <summary>
        /// A null pattern is ignored. Otherwise the pattern is tied to this holder's UXML
        /// dictionary, subscribed to TagLoadCallback unless it already has a handler, and given the
        /// next UniqueID. No metaclass entries are created here. The new count is returned.
        /// </summary>
        public int AddPattern(TFRP pattern)
        {
            if (pattern != null)
            {
                pattern.UXMLDictionary = m_uxmld;                
                m_frpsl.Add(pattern);
                if( !pattern.IsUpdaterEventInitialized())
                    pattern.TagUpdateEvt += new TFRP.TagUpdateDlg(TagLoadCallback);
                pattern.UniqueID = m_patternIndexCounter++;
            }
            return m_frpsl.Count;
        }

        /// <summary>
        /// Matches by Name rather than by reference and reloads the held object in place from
        /// newPattern. Because the object stays the same, metaclass lists that reference it stay
        /// valid. Only the first match is reloaded.
        /// </summary>
        public bool ReplacePattern(TFRP original, TFRP newPattern)
        {
            for (int indx = 0; indx != m_frpsl.Count; indx++)
            {
                if (m_frpsl[indx].Name == original.Name )
                {
                    m_frpsl[indx].Reload(newPattern);
                    return true;
                }
            }
            return false;
        }

        public bool RemovePattern(TFRP Pattern)
        {
            // For each tag of the pattern, the metaclass keyed by tag.ToString() is deleted only
            // if no other held pattern contains that tag. If another pattern still uses it, the
            // entry is left untouched. RemovePatternByUniqueID, by contrast, also unlists the
            // pattern from it.
            if (m_frpsl.Contains(Pattern))
            {
                foreach (TTagPrimitive tag in Pattern)
                {
                    bool isAloneOrphan = true;
                    foreach (TFRP tfrp in m_frpsl)
                        if (tfrp != Pattern && tfrp.ContainsTagByText(tag))
                            isAloneOrphan = false;

                    if (isAloneOrphan && m_mcdict.ContainsKey(tag.ToString()))
                        m_mcdict.Remove(tag.ToString());
                }
                m_frpsl.Remove(Pattern);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same orphan rule as RemovePattern, but it finds the pattern by UniqueID, stops the inner
        /// scan at the first other user, and removes the pattern from a still-shared metaclass's
        /// FRP list.
        /// </summary>
        public bool RemovePatternByUniqueID(int UniqueID)
        {
            foreach (TFRP TargetPattern in m_frpsl)
            {
                if (TargetPattern.UniqueID == UniqueID)
                {
                    foreach (TTagPrimitive tag in TargetPattern)
                    {
                        bool isAloneOrphan = true;
                        foreach (TFRP tfrp in m_frpsl)
                        {
                            if (tfrp != TargetPattern && tfrp.ContainsTagByText(tag))
                            {
                                isAloneOrphan = false;
                                break;
                            }
                        }
                        string ts = tag.ToString();
                        if (m_mcdict.ContainsKey(ts))
                        {
                            if (isAloneOrphan)
                                m_mcdict.Remove(ts);
                            else 
                            {
                                TMetaClass tmc = m_mcdict[ts];
                                if (tmc.FRPs.Contains(TargetPattern))
                                    tmc.FRPs.Remove(TargetPattern);
                            }
                        }
                    }
                    // Returning right after Remove keeps the enclosing foreach from advancing over
                    // the changed list, which would throw.
                    m_frpsl.Remove(TargetPattern);
                    return true;
                }
            }
            return false;
        }

        public TFRP GetPattern(int PatternIndex)
        {
            // Only the upper bound is checked, so an index at or past Count gives null while a
            // negative index throws ArgumentOutOfRangeException.
            return m_frpsl.Count > PatternIndex ? m_frpsl[PatternIndex] : null;
        }
        
        public TFRP GetPatternByUniqueID(int UniqueID)
        {
            foreach (TFRP tfrp in m_frpsl)
                if (tfrp.UniqueID == UniqueID)
                    return tfrp;
            return null;
        }

        public int ClearPatterns()
        {
            // Returns how many patterns were removed. The metatag dictionary, the UniqueID counter
            // and the generation counter are not reset.
            int retVal = m_frpsl.Count;
            m_frpsl.Clear();
            return retVal;
        }

        public TFRP UpdateDictionary(TIDRF IDRF)
        {
            return UpdateDictionary(IDRF, null);
        }

        /// <summary>
        /// With FRP null, a new pattern is trained. Otherwise FRP is retrained under its own name.
        /// A null IDRF returns null without touching the holder. Auto-decompression is switched on
        /// for this processor id, and the finally block switches it off again even if training
        /// throws.
        /// </summary>
        public TFRP UpdateDictionary(TIDRF IDRF, TFRP FRP)
        {
            if (IDRF != null)
            {
                IDRF.Document.SetAutoDecompression(MutexProcessors.FRP_UpdateDictionary);
                try
                {
                    List<TMetaClass> PatternsList = new List<TMetaClass>();

                    // Only pages that report metatags are scanned. The location from (0,0) to
                    // float.MaxValue on that single page takes in every metatag on it.
                    for (int page = 0; page < IDRF.Document.PagesCount; page++)
                        if (IDRF.Document.GetPage(page).ElementCounts.MetaTagsCount > 0)
                        {
                            List<IDocumentElement> MetaTags = IDRF.Document.GetElementsInLocation(new TLocation(0, 0, float.MaxValue, float.MaxValue, page, page), TDocument.ElementType.Metatag);
                            foreach (TMetaTag tmt in MetaTags)
                            {
                                string ts = GetTagText(tmt);
                                if (!String.IsNullOrEmpty(ts))
                                {
                                    //Computes the weight
                                    float weight = GetTagWeight(tmt);
                                    // Tags whose average word weight rounds to 0 are skipped,
                                    // which also keeps the division below from dividing by zero.
                                    if( weight == 0 )  //Do not write non defined weights
                                        continue;
                                    // For example, a minimum detection value of 40 with weight 20
                                    // gives 2, while weight 80 gives 0.5, which is raised to 1.
                                    // Compensation is therefore always at least 1.
                                    float compensation = IDRF.Document.MinimumMetaTagDetectionValue / weight;
                                    if (compensation < 1 )  //See that the compensation is normalized
                                        compensation = 1;
                                    // A new text gets its own metaclass. An existing one keeps the
                                    // larger compensation. Either way, the metaclass is collected
                                    // once in PatternsList so it can be linked to the built
                                    // pattern below.
                                    if (!m_mcdict.ContainsKey(ts))
                                    {
                                        TMetaClass tmc = new TMetaClass(compensation);
                                        m_mcdict.Add(ts, tmc);
                                        PatternsList.Add(tmc);
                                    }
                                    else
                                    {
                                        if (compensation > m_mcdict[ts].Compensation)
                                            m_mcdict[ts].Compensation = compensation;
                                        if (!PatternsList.Contains(m_mcdict[ts]))
                                            PatternsList.Add(m_mcdict[ts]);
                                    }
                                }
                            }
                            // Released per page, and only for pages that were scanned.
                            IDRF.Document.MutexRelease(page, MutexProcessors.FRP_UpdateDictionary);
                        }
                    // BuildFRP stamps the pattern with the current m_gencounter before it is
                    // incremented below, so the first new training produces generation 0.
                    TFRP l_FRP = BuildFRP(IDRF);
                    l_FRP.UXMLDictionary = m_uxmld;
                    if (FRP != null)
                        l_FRP.Name = FRP.Name;
                    //It is a new training
                    if (FRP == null)
                    {
                        // The generation counter rises only on new trainings. The pattern is
                        // appended, numbered, and added to every metaclass collected from the
                        // document.
                        m_gencounter++;
                        m_frpsl.Add(l_FRP);
                        l_FRP.UniqueID = m_patternIndexCounter++;
                        foreach (TMetaClass tmt in PatternsList)
                            if (!tmt.FRPs.Contains(l_FRP))
                                tmt.FRPs.Add(l_FRP);
                        return l_FRP;
                    }
                    else //retraining - replace
                    {
                        // The file type is read before ReplacePattern reloads the held pattern,
                        // and then written back, so the reload cannot change it.
                        General.IdName ftype = FRP.FileType;

                        // If no held pattern has that name, the built pattern is appended instead
                        // and becomes the one linked and returned.
                        if (!this.ReplacePattern(FRP, l_FRP))
                        {
                            m_frpsl.Add(l_FRP);
                            FRP = l_FRP;
                        }
                        FRP.FileType = ftype;

                        // Each collected metaclass is linked to the pattern unless it already
                        // lists a pattern with the same name, which keeps retraining from adding a
                        // second entry.
                        foreach (TMetaClass tmt in PatternsList)
                        {
                            bool contains = false;
                            foreach (TFRP tfrp in tmt.FRPs)
                            {
                                if (tfrp.Name == FRP.Name)
                                {
                                    contains = true;
                                    break;

                                }
                            }

                            if (!contains)
                                tmt.FRPs.Add(FRP);
                        }
                        return FRP;
                    }
                }
                finally
                {
                    IDRF.Document.ReleaseAutoDecompression(MutexProcessors.FRP_UpdateDictionary);
                }
            }
            else
                return null;
        }

        /// <summary>
        /// Matches on FileType.Id and keeps list order.
        /// </summary>
        public List<TFRP> GetFRPListByFileTypeID(int FileTypeID)
        {
            List<TFRP> retVal = new List<TFRP>();
            foreach (TFRP p in m_frpsl)
                if (p.FileType.Id == FileTypeID)
                    retVal.Add(p);
            return retVal;
        }

        /// <summary>
        /// Scores patterns from last to first, so among perfect matches the most recently added one
        /// wins. MatchRatio is 1 for such a match, the chosen score otherwise, and 0 with a null
        /// result when nothing qualifies.
        /// </summary>
        public TFRP MatchBestFRP(TIDRF IDRF, out float MatchRatio)
        {
            List<KeyValuePair<float, KeyValuePair<int, TFRP>>> map = new List<KeyValuePair<float, KeyValuePair<int, TFRP>>>();
            bool missing;
            for (int i = m_frpsl.Count - 1; i >= 0; i--)
            {
                missing = false;
                map.Add(new KeyValuePair<float, KeyValuePair<int, TFRP>>(CompareIDRFWithFRP(IDRF, m_frpsl[i], out missing), new KeyValuePair<int, TFRP>(i, m_frpsl[i])));
                // A score above 0.999 counts as perfect only when every metatag of the document
                // was found in the pattern.
                if ( map[map.Count - 1].Key > 0.999f && !missing)
                {
                    MatchRatio = 1;
                    return m_frpsl[i];
                }
            }

            // After sorting, scores run from high to low, and equal scores put the higher list
            // index first.
            map.Sort(ComparePairs);
            TFRP retVal = null;
            MatchRatio = 0;
            for (int indx = 0; indx != map.Count; indx++)
            {
                // Scores below 0.8 are never chosen. Because the list is sorted, the first one
                // below 0.8 ends the search.
                if (map[indx].Key < 0.8f )
                {
                    break;
                }
                else
                {
                   int fileType = map[indx].Value.Value.FileType.Id;
                   //If the next pattern with the same weight belongs to a different file type, then this might cause problems
                   //But the current version of the program simply rolls back to the next best weight
                   int j;
                   // A candidate is skipped while any entry at or after it with a different file
                   // type scores less than 0.2 below it. For example, with A 0.95 type 1, B 0.90
                   // type 2 and C 0.60 type 1, A is skipped because of B, and B is chosen with
                   // 0.90 because C is 0.30 lower.
                   for( j = indx; j != map.Count; j++)
                       if (fileType != map[j].Value.Value.FileType.Id)
                       {
                           if ((decimal)(map[indx].Key - map[j].Key) < 0.2M)
                               break;
                       }
                   if (j != map.Count)
                       continue;

                   if (MatchRatio < map[indx].Key)
                   {
                       MatchRatio = map[indx].Key;
                       retVal = map[indx].Value.Value;
                   }
                   break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Each pattern goes through RemovePattern, so the same orphan rule applies. The count
        /// covers only the patterns that were actually held.
        /// </summary>
        public int RemoveFRPList(List<TFRP> FRPList)
        {
            int count = 0;
            foreach (TFRP FRP in FRPList)
                if( RemovePattern(FRP) )
                    count++;

            return count;
        }

        /// <summary>
        /// Returns false when no pattern has the file type. Each matching pattern gets the new
        /// workflow id and entry point id.
        /// </summary>
        public bool UpdateFTDetails(int ftid, int wfid, int epid)
        {
            try
            {
                List<TFRP> frps = GetFRPListByFileTypeID(ftid);
                if (frps.Count == 0)
                    return false;
                foreach (TFRP frp in frps)
                {
                    // The workflow name is carried over and only the id changes.
                    frp.Workflow = new General.IdName(wfid, frp.Workflow.Name);
                    frp.EntryPointId = epid;
                }
                return true;
            }
            catch (Exception)
            {
                // Any exception is reported as false. Patterns updated before it stay updated.
                return false;
            }
        }

        public void ReplaceUXMLHolderEntry(int FileTypeID, TUXMLDictionary.UXMLDictionary uxmld)
        {
            m_uxmld.ReplaceDictionaryForType(FileTypeID, uxmld);
        }

        public TUXMLDictionary.UXMLDictionary GetUXMLDictionaryForFileType(int FileTypeID)
        {
            return m_uxmld.GetUXMLDictionaryByFileType(FileTypeID);
        }

        public void AddUXMLPair(int FileType, string Name, string Key)
        {
            m_uxmld.AddPair(FileType, Name, Key);
        }

        /// <summary>
        /// Builds a holder flagged partial that carries a clone of the first pattern named FRPName,
        /// metaclasses for its tag texts that list only that clone, and the UXML dictionary of its
        /// file type. The result is meant for MergeInDictionary. It returns null when no pattern
        /// has the name.
        /// </summary>
        public TDictionaryHolder GetPartialDictionary(string FRPName)
        {
            TDictionaryHolder tmpdh = new TDictionaryHolder();
            tmpdh.m_partial = true;
            
            TFRP newpttrn = null;
            foreach (TFRP f in FRPs)
            {
                if (f.Name == FRPName)
                {
                    newpttrn = (TFRP)f.Clone();
                    TMetaClass tmptmc;
                    foreach (TTagPrimitive tp in newpttrn)
                        if (tp.Text != null && m_mcdict.TryGetValue(tp.Text, out tmptmc))
                        {
                            // Compensation and Generation are copied into a new metaclass, so the
                            // partial holder does not share TMetaClass objects with this one.
                            TMetaClass copiedTMC = new TMetaClass(tmptmc.Compensation);
                            copiedTMC.Generation = tmptmc.Generation;
                            copiedTMC.FRPs.Add(newpttrn);
                            tmpdh.m_mcdict.Add(tp.Text, copiedTMC);
                        }
                    // Because the partial holder's counter starts at 1, the clone gets UniqueID 1
                    // there and is tied to that holder's UXML dictionary.
                    tmpdh.AddPattern(newpttrn);
                    break;
                }             
            }
            if (newpttrn != null)
            {
                //Prepare the FRP blocks
                foreach (KeyValuePair<string, TMetaClass> kvp in this.InternalDictionary)
                {
                    if (kvp.Value.FRPs.Contains(newpttrn))
                    {
                        TMetaClass frltmc = (TMetaClass)kvp.Value.CreateShallowCopy();
                        // Decrementing the index after RemoveAt keeps the next item, which has
                        // moved into the freed slot, from being skipped.
                        for (int indx = 0; indx != frltmc.FRPs.Count; indx++)
                            if (frltmc.FRPs[indx].Name != FRPName )
                                frltmc.FRPs.RemoveAt(indx--);
                        tmpdh.InternalDictionary.Add(kvp.Key, frltmc);
                    }
                }

                // Only the UXML entry for the clone's file type is copied across.
                tmpdh.m_uxmld.ReplaceDictionaryForType(newpttrn.FileType.Id, GetUXMLDictionaryForFileType(newpttrn.FileType.Id));

                return tmpdh;
            }
            return null;
        }

        public static float GetThreshold()
        {
            // Exposes the fixed value 0.55.
            return THRESHOLD;
        }


        /// <summary>
        /// Swaps in an empty dictionary and an empty pattern list. The counters, the UXML
        /// dictionary and any saved snapshot are kept.
        /// </summary>
        public void ResetDHS()
        {
            m_mcdict = new Dictionary<string, TMetaClass>();
            m_frpsl = new List<TFRP>();
        }

        #region Private

        /// <summary>
        /// Builds a pattern in two passes: first the total weight of the non-deleted tags, then
        /// each tag's whole-percent share of it. Shares that fall short of 100 are then topped up.
        /// Deleted tags are recorded with importance 0.
        /// </summary>
        private TFRP BuildFRP(TIDRF idrf)
        {
            idrf.Document.SetAutoDecompression(MutexProcessors.FRP_BuildFRP);
            TFRP tfrp = new TFRP();
            try
            {
                tfrp.Generation = m_gencounter;

                //Build the FRD
                float totalWeight = 0;
                //count the win pts
                for (int i = 0; i != idrf.Document.MetaTagsCount; i++)
                {
                    TMetaTag metaTag = idrf.Document.GetMetaTag(i, Dimention.Y);
                    // Deleted tags add nothing to the total.
                    totalWeight += metaTag.ElementFlags.IsDeleted ? 0 : GetTagWeight(metaTag);
                }
                // With no usable weight, an empty pattern carrying only the generation is
                // returned.
                if (totalWeight == 0)
                    return tfrp;
                int percent = 0;
                for (int i = 0; i != idrf.Document.MetaTagsCount; i++)
                {
                    TMetaTag metaTag = idrf.Document.GetMetaTag(i, Dimention.Y);
                    // The share is rounded down. For example, weights 1, 1 and 1 give a total of 3
                    // and a share of 33 each, so percent reaches 99.
                    int tmppercent = Convert.ToInt32(Math.Floor(GetTagWeight(metaTag) * 100 / totalWeight));
                    // A tag whose share rounds down to 0 is left out of the pattern altogether.
                    if (tmppercent == 0)
                        continue;
                    if (!metaTag.ElementFlags.IsDeleted)
                        percent += tmppercent;
                    tfrp.AddTag(metaTag, metaTag.ElementFlags.IsDeleted ? 0 : tmppercent);
                }

                //Check whether the sum of the weights is equal to 100%, if not normalize it
                if (percent < 100)
                {
                    // What floor rounding lost is handed back to non-zero tags. The list is sorted
                    // by ascending importance and the zero-importance deleted tags are dropped.
                    int rest = 100 - percent;
                    List<TTagPrimitive> ttpl = tfrp.GetTagPrimitives();
                    ttpl.Sort(delegate(TTagPrimitive a, TTagPrimitive b) { return a.Importance - b.Importance; });
                    ttpl = ttpl.FindAll(delegate(TTagPrimitive t) { return t.Importance != 0; });
                    // When the rest is no larger than the tag count, the lowest tags get 1 each.
                    // In the 33/33/33 case the first tag becomes 34.
                    if (rest <= ttpl.Count)
                        for (int i = 0; rest > 0; i++, rest--)
                            ++ttpl[i].Importance;
                    else if (ttpl.Count != 0)
                    {
                        int totalrest = rest;
                        for (int i = 0; i != ttpl.Count; i++)
                        {
                            // Otherwise the rest is split in proportion to importance. For
                            // example, weights 100 and five times 1 give 95 for the heavy tag, and
                            // the light tags drop out; the rest of 5 gives it floor(5*0.95)=4 and
                            // the remaining 1, for 100.
                            int trest = (int)Math.Floor(rest * (ttpl[i].Importance / 100.0));
                            ttpl[i].Importance += trest;
                            totalrest -= trest;
                        }
                        ttpl[0].Importance += totalrest; //This might result to greater than 100 % but no matters
                    }
                }
            }
            finally
            {
                idrf.Document.ReleaseAutoDecompression(MutexProcessors.FRP_BuildFRP);
            }

            return tfrp;
        }

        /// <summary>
        /// Builds a pattern like BuildFRP, but it does not set a generation or decompression, does
        /// not normalize, keeps tags with a zero share, and rounds to nearest with Convert.ToInt32
        /// (ties to even). For example, weights 1 and 2 give 33 and 67, so shares need not sum to
        /// 100.
        /// </summary>
        public TFRP BuildDummyFRP(TIDRF idrf, bool IgnoreDeleted)
        {
            TFRP tfrp = new TFRP();

            //count the win pts
            float totalWeight = 0;
            for (int i = 0; i != idrf.Document.MetaTagsCount; i++)
            {
                TMetaTag metaTag = idrf.Document.GetMetaTag(i, Dimention.Y);
                totalWeight += metaTag.ElementFlags.IsDeleted ? 0 : GetTagWeight(metaTag);
            }
            for (int i = 0; i != idrf.Document.MetaTagsCount; i++)
            {
                TMetaTag metaTag = idrf.Document.GetMetaTag(i, Dimention.Y);
                // With IgnoreDeleted, deleted tags are left out. Without it, they are added with
                // importance 0.
                if (metaTag.ElementFlags.IsDeleted && IgnoreDeleted)
                    continue;
                // Unlike BuildFRP, a zero total does not end the build. Every non-deleted weight
                // is then 0, so each tag gets a share of 0.
                int tmppercent = totalWeight == 0 ? 0 : Convert.ToInt32(GetTagWeight(metaTag) * 100 / totalWeight);
                tfrp.AddTag(metaTag, metaTag.ElementFlags.IsDeleted ? 0 : tmppercent);
            }

            return tfrp;
        }

        /// <summary>
        /// Averages the Weight of the tag's words and rounds with Convert.ToInt32, which rounds
        /// halves to even: weights 3 and 4 give 4, while 2 and 3 give 2. A tag with no words weighs
        /// 0.
        /// </summary>
        private float GetTagWeight(TMetaTag Tag)
        {
            float total = 0;
            foreach (TWord w in Tag.Elements)
            {
                total += w.Weight;
            }
            return Tag.Elements.Count != 0 ? Convert.ToInt32( total / Tag.Elements.Count ) : 0;
        }

        /// <summary>
        /// Sorts by score from high to low, and equal scores by list index from high to low. It
        /// never returns 0.
        /// </summary>
        private int ComparePairs(KeyValuePair<float, KeyValuePair<int, TFRP>> first, KeyValuePair<float, KeyValuePair<int, TFRP>> second)
        {
            if (first.Key == second.Key)
                return first.Value.Key > second.Value.Key ? -1 : 1;
            return first.Key > second.Key ? -1 : 1;
        }

        /// <summary>
        /// Sums the importance, inside FRP, of the document's metatags that FRP contains, and
        /// divides by 100. MissingTags is set when any document metatag, deleted ones included, is
        /// absent from FRP. A text that occurs on several metatags is counted once per occurrence.
        /// </summary>
        private float CompareIDRFWithFRP(TIDRF IDRF, TFRP FRP, out bool MissingTags)
        {
            IDRF.Document.SetAutoDecompression(MutexProcessors.FRP_CompareIDRFWithFRP);
            try
            {
                float result = 0.0f;
                // The document is built into its own pattern so the check below can tell which
                // tags received a non-zero share.
                TFRP tfrp_That = BuildFRP(IDRF);
                MissingTags = false;
                float TotalDistance = 0;

                for (int i = 0; i != IDRF.Document.MetaTagsCount; i++)
                {
                    TMetaTag tmt = IDRF.Document.GetMetaTag(i, Dimention.Y);
                    TTagPrimitive ttp = null;
                    if ((ttp = FRP.ContainsTagText(GetTagText(tmt))) != null)
                    {
                        TotalDistance += ttp.Importance;
                        // A tag counts only if its metaclass exists with a generation of at least
                        // 0 and no later than FRP's generation, and the document's own pattern
                        // also holds it.
                        int dynamicGen = -1;
                        string ts = ttp.ToString();
                        if (m_mcdict.ContainsKey(ts) && m_mcdict[ts].Generation > dynamicGen)
                            dynamicGen = m_mcdict[ts].Generation;
                        TTagPrimitive ttp2 = null;
                        if (dynamicGen >= 0 && dynamicGen <= FRP.Generation && (ttp2 = tfrp_That.ContainsTagText(ttp.ToString())) != null)
                            result += ttp.Importance;
                    }
                    else
                        MissingTags = true;
                }
                // For example, found importances of 60 and 30 give 0.9.
                return result / 100;
            }
            finally
            {
                IDRF.Document.ReleaseAutoDecompression(MutexProcessors.FRP_CompareIDRFWithFRP);
            }
        }

        /// <summary>
        /// Joins the words' texts with single spaces and trims, so the words "Total" and "Due" give
        /// "Total Due". This is the form used as a dictionary key.
        /// </summary>
        private string GetTagText(TMetaTag Tag)
        {
            StringBuilder sb = new StringBuilder();
            foreach (TWord w in Tag.Elements)
                sb.Append(w.Text).Append(" ");

            // With no words, the builder is empty and an empty string is returned, because there
            // is no trailing space to remove.
            if (sb.Length == 0)
                return sb.ToString().Trim();

            return sb.Remove(sb.Length - 1, 1).ToString().Trim();
        }

        /// <summary>
        /// Called through a pattern's TagUpdateEvt. The tag's metaclass is deleted once no held
        /// pattern contains its text any longer.
        /// </summary>
        private void TagLoadCallback(TTagPrimitive Tag)
        {
            foreach (TFRP p in m_frpsl)
                if (p.ContainsTagByText(Tag))
                    return;

            string retVal = Tag.ToString();
            if (m_mcdict.ContainsKey(retVal))
                m_mcdict.Remove(retVal);
        }

        #endregion

        /// <summary>
        /// Same orphan rule as TagLoadCallback, but it looks up the text with ContainsTagText.
        /// </summary>
        public void CheckDeleteOrphans(string Text)
        {
            foreach (TFRP p in m_frpsl)
                if (p.ContainsTagText(Text) != null)
                    return;
            if (m_mcdict.ContainsKey(Text))
                m_mcdict.Remove(Text);
        }

        /// <summary>
        /// Only reports whether any held pattern still uses the text, without changing anything.
        /// </summary>
        public bool CheckOrphans(string Text)
        {
            foreach (TFRP p in m_frpsl)
                if (p.ContainsTagText(Text) != null)
                    return false;
            return true;
        }

        /// <summary>
        /// FromArray fills m_frpsl directly rather than through AddPattern, so this is the call
        /// that subscribes loaded patterns to TagLoadCallback.
        /// </summary>
        public void InitCallbacks()
        {
            foreach (TFRP p in m_frpsl)
                if (!p.IsUpdaterEventInitialized())
                    p.TagUpdateEvt += new TFRP.TagUpdateDlg(TagLoadCallback);
        }

        #region ISaveable Members

        /// <summary>
        /// Writes a header, then a first block with the counters, the partial flag and alternating
        /// key and TMetaClass entries, then a second block with a signature string and the pattern
        /// names. Each entry starts with a 4-byte signature and a 4-byte length, as FromArray reads
        /// it.
        /// </summary>
        public byte[] ToArray()
        {
            byte[] pic = BitConverter.GetBytes(m_patternIndexCounter);
            byte[] bprt = BitConverter.GetBytes(m_partial);
            byte[] cnt = BitConverter.GetBytes(m_gencounter);

            // This UTF-16 string is written as the signature entry of the second block, and
            // FromArray resolves it by name through the processor.
            byte[] mattelms = Encoding.Unicode.GetBytes("TUXMLDictionary");
            // The block lengths start from the fixed entries and grow by each variable entry's
            // byte length plus the 8-byte prefix.
            int mablen = FRPBinaryProcessor.GetExpectedBufferLength(new byte[][] { pic, bprt, cnt});
            int uxmlbln = FRPBinaryProcessor.GetExpectedBufferLength(new byte[][] { mattelms });
            List<byte[]> mattags = new List<byte[]>();
            foreach (KeyValuePair<string, TMetaClass> kvp in m_mcdict)
            {
                mattags.Add(Encoding.Unicode.GetBytes(kvp.Key));
                mablen += mattags[mattags.Count - 1].Length + 8;
                mattags.Add(kvp.Value.ToArray());
                mablen += mattags[mattags.Count - 1].Length + 8;
            }
            List<byte[]> uxmltags = new List<byte[]>();
            foreach (TFRP tfrp in m_frpsl)
            {
                uxmltags.Add(Encoding.Unicode.GetBytes(tfrp.Name));
                uxmlbln += uxmltags[uxmltags.Count - 1].Length + 8;
            }
            byte[] retVal = FRPBinaryProcessor.AllocateMemory(mablen, uxmlbln);

            // The processor keeps a shared running offset. It must be set to 0 for the header and
            // to HEADER_LENGTH for the first block before the entries are written in sequence.
            FRPBinaryProcessor.SetRunningOffset( 0 );
            FRPBinaryProcessor.WriteHeader(retVal, FRP_DICTIONARY_MAGIC, mablen, uxmlbln, 0, 0);
            FRPBinaryProcessor.SetRunningOffset(HEADER_LENGTH);

            FRPBinaryProcessor.WriteDataElement(pic, retVal, (int)DictionaryControlMask.PatternIndex);
            FRPBinaryProcessor.WriteDataElement(bprt, retVal, (int)DictionaryControlMask.IsPartial);
            FRPBinaryProcessor.WriteDataElement(cnt, retVal, (int)DictionaryControlMask.GenCounter);
            // Keys and metaclasses were added in pairs, so even indexes are written as keys and
            // odd ones as metaclasses.
            for (int indx = 0; indx != mattags.Count; indx++)
                FRPBinaryProcessor.WriteDataElement(mattags[indx], retVal, (indx % 2 == 0 ? (int)DictionaryControlMask.MatTagEntry : (int)DictionaryControlMask.MatTagEntry_Metaclass));

            // The second block begins right after the first, at HEADER_LENGTH plus mablen, which
            // is where FromArray looks for it.
            FRPBinaryProcessor.SetRunningOffset(HEADER_LENGTH + mablen);

            FRPBinaryProcessor.WriteDataElement(mattelms, retVal, (int)DictionaryControlMask.UXmlSignature);
            foreach (byte[] tag in uxmltags)
                FRPBinaryProcessor.WriteDataElement(tag, retVal, (int)DictionaryControlMask.UXmlBlockEntry);

            return retVal; 
        }

        public static TDictionaryHolder FromArray(byte[] Buffer, FRPBinaryProcessor BinRes)
        {
            return FromArray(Buffer, BinRes, 0, Buffer.Length);
        }

        /// <summary>
        /// Returns null on any framing problem rather than throwing. Only Buffer[Start,
        /// Start+Count) is read. FRP and UXML names must already be registered in BinRes.
        /// </summary>
        public static TDictionaryHolder FromArray(byte[] Buffer, FRPBinaryProcessor BinRes, int Start, int Count)
        {
            // The window check is written as Start > Length - Count so that adding Start and Count
            // cannot overflow.
            if (Buffer == null || Start < 0 || Count < HEADER_LENGTH || Start > Buffer.Length - Count || BitConverter.ToInt32(Buffer, Start) != FRP_DICTIONARY_MAGIC)
                return null;

            int limit = Start + Count;
            int matactuallen = BitConverter.ToInt32(Buffer, Start + 4);
            int uxmlactuallen = BitConverter.ToInt32(Buffer, Start + 8);
            // The lengths are added as long so that two large values cannot wrap around and pass
            // the check.
            if (matactuallen < 0 || uxmlactuallen < 0 || (long)matactuallen + uxmlactuallen > Count - HEADER_LENGTH)
                return null;
            int uxmlstart = matactuallen + Start + HEADER_LENGTH;
            int dhanchor = uxmlstart + uxmlactuallen;

            // A header that announces two empty blocks yields null, not an empty holder.
            if (matactuallen + uxmlactuallen > 0)
            {
                TDictionaryHolder Retval = new TDictionaryHolder();
                int cur_offset = Start + HEADER_LENGTH;

                while (cur_offset < uxmlstart)
                {
                    int entrylen = 0;
                    // At least 4 bytes must remain so the signature can be read.
                    if (cur_offset > limit - 4)
                        return null;
                    int entrysig = BitConverter.ToInt32(Buffer, cur_offset);
                    // EndOfRecord needs no length field. Every other entry must pass
                    // IsEntryInRange before its data is touched.
                    if (entrysig != (int)DictionaryControlMask.EndOfRecord && !IsEntryInRange(Buffer, cur_offset, limit))
                        return null;
                    bool break_out = false;
                    switch (entrysig)
                    {
                        case (int)DictionaryControlMask.EndOfRecord: break_out = true; break; //'end of record' signature
                        // The counters are read only when the entry holds at least 4 bytes, and
                        // the flag only when it is non-empty. Otherwise the defaults from the
                        // constructor stay.
                        case (int)DictionaryControlMask.PatternIndex: if ((entrylen = BitConverter.ToInt32(Buffer, cur_offset + 4)) >= 4) Retval.m_patternIndexCounter = BitConverter.ToInt32(Buffer, cur_offset + 8); break;
                        case (int)DictionaryControlMask.GenCounter: if ((entrylen = BitConverter.ToInt32(Buffer, cur_offset + 4)) >= 4) Retval.m_gencounter = BitConverter.ToInt32(Buffer, cur_offset + 8); break;
                        case (int)DictionaryControlMask.IsPartial: if ((entrylen = BitConverter.ToInt32(Buffer, cur_offset + 4)) != 0) Retval.m_partial = BitConverter.ToBoolean(Buffer, cur_offset + 8); break;
                        // A key entry is expected to be followed directly by its metaclass entry.
                        // A key whose metaclass cannot be parsed is not added.
                        case (int)DictionaryControlMask.MatTagEntry:
                            if ((entrylen = BitConverter.ToInt32(Buffer, cur_offset + 4)) != 0)
                            {
                                string ks = Encoding.Unicode.GetString(Buffer, cur_offset + 8, entrylen);
                                cur_offset += entrylen + 8;
                                TMetaClass tmc = null;
                                if (cur_offset > limit - 4)
                                    return null;
                                if (BitConverter.ToInt32(Buffer, cur_offset) == (int)DictionaryControlMask.MatTagEntry_Metaclass)
                                {
                                    if (!IsEntryInRange(Buffer, cur_offset, limit))
                                        return null;
                                    entrylen = BitConverter.ToInt32(Buffer, cur_offset + 4);
                                    tmc = TMetaClass.FromArray(Buffer, BinRes, cur_offset + 8, entrylen);
                                }
                                if( tmc != null )
                                    Retval.m_mcdict.Add(ks, tmc);
                            }
                            break;
                        // Unknown signatures are skipped using their own length field.
                        default: entrylen = BitConverter.ToInt32(Buffer, cur_offset + 4); break;
                    }
                    if (break_out)
                        break;
                    cur_offset += entrylen + 8;
                }
                // The second block is entered at its recorded start, however the first loop ended.
                cur_offset = uxmlstart;

                while (cur_offset < dhanchor)
                {
                    int entrylen = 0;
                    if (cur_offset > limit - 4)
                        return null;
                    int entrysig = BitConverter.ToInt32(Buffer, cur_offset);
                    if (entrysig != (int)DictionaryControlMask.EndOfRecord && !IsEntryInRange(Buffer, cur_offset, limit))
                        return null;
                    bool break_out = false;
                    switch (entrysig)
                    {
                        case (int)DictionaryControlMask.EndOfRecord: break_out = true; break; //'end of record' signature
                        // A pattern name that BinRes has not initialized makes the whole parse
                        // fail.
                        case (int)DictionaryControlMask.UXmlBlockEntry:
                            if ((entrylen = BitConverter.ToInt32(Buffer, cur_offset + 4)) != 0)
                            {
                                string ks = Encoding.Unicode.GetString(Buffer, cur_offset + 8, entrylen);
                                if (BinRes.ContainsInitializedEntry(ks))
                                    Retval.m_frpsl.Add(BinRes.GetReference(ks) as TFRP);
                                else
                                    return null;
                            }
                            break;
                        // The UXML dictionary is taken by reference from BinRes, replacing the
                        // empty one made by the constructor.
                        case (int)DictionaryControlMask.UXmlSignature:
                            if ((entrylen = BitConverter.ToInt32(Buffer, cur_offset + 4)) != 0)
                            {
                                string ks = Encoding.Unicode.GetString(Buffer, cur_offset + 8, entrylen);
                                if (BinRes.ContainsInitializedEntry(ks))
                                    Retval.m_uxmld = BinRes.GetReference(ks) as TUXMLDictionary;
                                else
                                    return null;
                            }
                            break;
                        default: entrylen = BitConverter.ToInt32(Buffer, cur_offset + 4); break;
                    }
                    if (break_out)
                        break;
                    cur_offset += entrylen + 8;
                }

                return Retval;
            }

            return null;
        }

        /// <summary>
        /// Checks that the 8-byte prefix and the data both fit before Limit. For example, with
        /// Limit 100 and Offset 80, the length may be at most 12.
        /// </summary>
        private static bool IsEntryInRange(byte[] Buffer, int Offset, int Limit)
        {
            if (Offset < 0 || Offset > Limit - 8)
                return false;
            int length = BitConverter.ToInt32(Buffer, Offset + 4);
            return length >= 0 && length <= Limit - Offset - 8;
        }

        #endregion

        #region Data Members

        /// <summary>
        /// The first 4 bytes of a serialized holder must equal this value, or FromArray rejects the
        /// buffer.
        /// </summary>
        private const int FRP_DICTIONARY_MAGIC = 0x01000000;
        /// <summary>
        /// FromArray reads the magic value, the first block's length and the second block's length
        /// from the first 12 of these bytes.
        /// </summary>
        private const int HEADER_LENGTH = 20;

        /// <summary>
        /// These values are the 4-byte signatures that start each entry. EndOfRecord (0) ends a
        /// block early.
        /// </summary>
        private enum DictionaryControlMask
        {
            EndOfRecord = 0,
            PatternIndex = 0x01010000,
            IsPartial = 0x01020000,
            GenCounter = 0x01030000,
            MatTagEntry_Metaclass = 0x01040100,
            MatTagEntry = 0x01040200,
            UXmlSignature = 0x03000000,
            UXmlBlockEntry = 0x04000000
        }

        /// <summary>
        /// The shared instance handed out by GetInstance.
        /// </summary>
        static TDictionaryHolder m_dch;
        /// <summary>
        /// Returned by GetThreshold.
        /// </summary>
        readonly static float THRESHOLD = 0.55f;
        
        /// <summary>
        /// The next UniqueID to hand out. It is written by ToArray and restored by FromArray.
        /// </summary>
        int m_patternIndexCounter;

        /// <summary>
        /// The order of this list matters to GetPattern, to the shift methods and to the
        /// tie-breaking in MatchBestFRP.
        /// </summary>
        List<TFRP> m_frpsl;
        /// <summary>
        /// Null means no snapshot has been taken.
        /// </summary>
        List<TFRP> m_savedBeforeShifting;

        TUXMLDictionary m_uxmld;
        Dictionary<string, TMetaClass> m_mcdict;

        /// <summary>
        /// Set only on holders made for merging, and required by MergeInDictionary.
        /// </summary>
        bool m_partial;
        /// <summary>
        /// The generation stamped on newly built patterns. It is raised after each new training.
        /// </summary>
        int m_gencounter;

        #endregion

    }
}
