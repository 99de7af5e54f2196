using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using BRIMEVEL.IDRF.IntervalTree;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Methods for reconstruction preparation
    /// Rows, columns and cells
    /// </summary>
    public class ReconstructionPreparation : IConsole
    {
        //Source
        TIDRF m_Idrf;
        //Conditions operator
        TConditions m_Conditions;
        //Builder
        RowsBuilder m_rowsBuilder;
        //Operate with tree
        TreeFunctions m_TreeFunc;

        /// <summary>
        /// Event: write to console
        /// </summary>
        public event SendToConsoleTree GetConsoleMessage;

        /// <summary>
        /// Get or set conditions operator
        /// </summary>
        public TConditions Conditions
        {
            get { return m_Conditions; }
            set { m_Conditions = value; }
        }

        /// <summary>
        /// Get IDRF
        /// </summary>
        public TIDRF IDRF
        {
            get { return m_Idrf; }
        }

        /// <summary>
        /// Get row builder
        /// </summary>
        public RowsBuilder RowsBuilder
        {
            get { return m_rowsBuilder; }
        }

        /// <summary>
        /// Get or set tree functions
        /// </summary>
        public TreeFunctions TreeFunc
        {
            get { return m_TreeFunc; }
            set { m_TreeFunc = value; }
        }

        /// <summary>
        /// Constructor prepares reconstruction
        /// </summary>
        /// <param name="Idrf">IDRF</param>
        /// <param name="Conditions">Conditions</param>
        public ReconstructionPreparation(TIDRF Idrf, TConditions Conditions)
        {
            m_Idrf = Idrf;
            m_Conditions = Conditions;
            m_rowsBuilder = new RowsBuilder(Idrf);
            m_TreeFunc = new TreeFunctions(Idrf);
            m_Idrf.Document.TreeFunctions = this.TreeFunc;
        }

        //Console
        public void WriteMessageToConsole(String Message)
        {
            if (GetConsoleMessage != null)
                GetConsoleMessage(Message);
        }

        public List<TParagraph> GetParagraphsFromAtomicElements(List<IDocumentElement> Elements)
        {
            List<TParagraph> Paragraphs = new List<TParagraph>();
            // Matches the exact type only, so subclasses of TParagraph are left out.
            for (int i = 0; i < Elements.Count; i++)
                if (Elements[i].GetType() == typeof(TParagraph))
                    Paragraphs.Add((TParagraph)Elements[i]);
            return Paragraphs;
        }

        public List<TParagraph> GetParagraphsFromNativeElements(List<INativeElement> Elements)
        {
            List<TParagraph> Paragraphs = new List<TParagraph>();
            for (int i = 0; i < Elements.Count; i++)
                if (Elements[i].GetType() == typeof(TParagraph))
                    Paragraphs.Add((TParagraph)Elements[i]);
            return Paragraphs;
        }

        /// <summary>
        /// Test array of TParagraph. if any paragraph is MetaData, then return true; else return false
        /// </summary>
        /// <param name="Paragraphs">list of paragraphs</param>
        /// <returns>bool vlaue</returns>
        public bool ParagraphsIsMetaData(List<TParagraph> Paragraphs)
        {
            // Returns true as soon as one paragraph has IsKeyword set; an empty list gives false.
            for (int i = 0; i < Paragraphs.Count; i++)
                if (Paragraphs[i].ElementFlags.IsKeyword == true)
                    return true;
            return false;
        }

        /// <summary>
        /// Returns true if any paragraph has IsIgnorable set; an empty list gives false.
        /// </summary>
        public bool ParagraphsIsIgnorable(List<TParagraph> Paragraphs)
        {
            for (int i = 0; i < Paragraphs.Count; i++)
                if (Paragraphs[i].ElementFlags.IsIgnorable == true)
                    return true;
            return false;
        }

        /// <summary>
        /// Build list of words from paragraphs
        /// </summary>
        /// <param name="Paragraphs">List of TParagraph</param>
        /// <returns>List of TWord object</returns>
        public List<TWord> BuildListWordsFromParagraphs(List<TParagraph> Paragraphs)
        {
            List<TWord> Words = new List<TWord>();
            for (int i = 0; i < Paragraphs.Count; i++)
            {
                for (int j = 0; j < Paragraphs[i].Words.Count; j++)
                    Words.Add(Paragraphs[i].Words[j]);
            }
            return Words;
        }


        /// <summary>
        /// Build string from list list of TWord keeping order of elements.
        /// </summary>
        /// <param name="Words">List of words</param>
        /// <returns>String</returns>
        public string StringBuild(List<TWord> Words, bool flagSpace)
        {
            StringBuilder Str = new StringBuilder();
            // With flagSpace set, a space follows every word, including the last one.
            for (int i = 0; i < Words.Count; i++)
            {
                Str.Append(Words[i].Text);
                if (flagSpace)
                    Str.Append(" ");
            }
            return Str.ToString();
        }

        /// <summary>
        /// Find the minimal top coordinate from the lists of words
        /// </summary>
        /// <returns>value of Top</returns>
        public float MinTop(List<TWord> Words1, List<TWord> Words2)
        {
            List<TWord> Words = new List<TWord>();
            Words.AddRange(Words1);
            Words.AddRange(Words2);
            // Returns -1 when both lists are empty, which callers must tell apart from a real top
            // coordinate.
            if (Words.Count == 0)
                return -1;
            float ret_value = Words[0].Location.Top;

            for (int i = 0; i < Words.Count; i++)
                if (Words[i].Location.Top < ret_value)
                    ret_value = Words[i].Location.Top;
            return ret_value;
        }

        /// <summary>
        /// Find the maximal bottom coordinate from the lists of words
        /// </summary>
        /// <returns>value of Bottom</returns>
        public float MaxBottom(List<TWord> Words1, List<TWord> Words2)
        {
            List<TWord> Words = new List<TWord>();
            Words.AddRange(Words1);
            Words.AddRange(Words2);
            // Returns -1 when both lists are empty, the same sentinel MinTop uses.
            if (Words.Count == 0)
                return -1;
            float ret_value = Words[0].Location.Bottom;

            for (int i = 0; i < Words.Count; i++)
                if (Words[i].Location.Bottom > ret_value)
                    ret_value = Words[i].Location.Bottom;
            return ret_value;
        }

        /// <summary>
        /// Build string of concatenations of Word.Text
        /// </summary>
        /// <param name="Words">List of words</param>
        /// <returns>String</returns>
        public string BuildStringFromWords(List<TWord> Words)
        {
            StringBuilder str = new StringBuilder();
            for (int i = 0; i < Words.Count; i++)
            {
                str.Append(Words[i].Text);
            }
            return str.ToString();
        }

        /// <summary>
        /// Determines whether the string contains any of the delimiters
        /// </summary>
        /// <param name="str"></param>
        /// <param name="delimiters"></param>
        /// <returns></returns>
        private bool ContainDelimiter(string str, string[] delimiters)
        {
            // Null or empty delimiters are skipped; str itself must be non-null or Contains
            // throws.
            foreach (var delim in delimiters)
            {
                if (!String.IsNullOrEmpty(delim))
                    if (str.Contains(delim))
                        return true;
            }
            return false;
        }
    }
}
