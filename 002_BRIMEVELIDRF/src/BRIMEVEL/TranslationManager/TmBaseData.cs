using System.Collections.Generic;

namespace BRIMEVEL.TranslationManager
{
    /// <summary>
    /// The process-wide store of translated texts. Components register their texts as
    /// key=text pairs (TmDicComponent.MultiLangTexts); a lookup falls back to the default text
    /// that the caller passes.
    /// </summary>
    public class TmBaseData
    {
        private static readonly TmBaseData m_instance = new TmBaseData();

        private readonly Dictionary<string, string> m_texts = new Dictionary<string, string>();

        private TmBaseData()
        {
        }

        public static TmBaseData Instance()
        {
            return m_instance;
        }

        /// <summary>
        /// Returns the text registered under Key, else DefaultText. ClassKey names the class the
        /// text belongs to; keys are shared by all classes.
        /// </summary>
        public string TextFromDictionary(string ClassKey, string Key, string DefaultText)
        {
            lock (m_texts)
            {
                string text;
                return Key != null && m_texts.TryGetValue(Key, out text) ? text : DefaultText;
            }
        }

        /// <summary>
        /// Sets the translated text of Key (the caller's language). It replaces the text
        /// registered under Key, and later registrations (AddText) do not replace it.
        /// </summary>
        public void SetText(string Key, string Text)
        {
            lock (m_texts)
                m_texts[Key] = Text;
        }

        /// <summary>
        /// Registers a text under Key unless one is registered already.
        /// </summary>
        internal void AddText(string Key, string Text)
        {
            lock (m_texts)
            {
                if (!m_texts.ContainsKey(Key))
                    m_texts.Add(Key, Text);
            }
        }
    }
}
