namespace BRIMEVEL.TranslationManager
{
    /// <summary>
    /// Holds a component's texts as key=text pairs and registers them with TmBaseData.
    /// </summary>
    public class TmDicComponent
    {
        private string[] m_multiLangTexts = new string[0];

        public string[] MultiLangTexts
        {
            get { return m_multiLangTexts; }
            set
            {
                m_multiLangTexts = value ?? new string[0];
                foreach (string pair in m_multiLangTexts)
                {
                    int separator = pair == null ? -1 : pair.IndexOf('=');
                    if (separator > 0)
                        TmBaseData.Instance().AddText(pair.Substring(0, separator), pair.Substring(separator + 1));
                }
            }
        }
    }
}
