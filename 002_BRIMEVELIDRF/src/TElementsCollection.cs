using System;
using System.Collections.Generic;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// TElementsCollection collects all instances of the elements in a page. TElementsCollection defines contructors 
    /// and properties to get list of each structures in the collection.
    /// </summary>
    public class TElementsCollection
    {
        #region C# properties
        private List<TParagraph> m_paragraphs;
        private List<TImage> m_images;
        private List<TGraph> m_graphs;
        private List<TTextBox> m_textboxes;
        private List<TTable> m_tables;
        private List<TAnchor> m_anchors;
        private List<TMetaTag> m_metatags;
        private List<TKeyword> m_keywords;
        private List<TWord> m_words;
        #endregion

        #region constructor
        /// <summary>
        /// default constructor
        /// </summary>
        public TElementsCollection()
        {
            // Every list is created here and has no setter, so none of them is ever null.
            m_paragraphs = new List<TParagraph>();
            m_images = new List<TImage>();
            m_graphs = new List<TGraph>();
            m_textboxes = new List<TTextBox>();
            m_tables = new List<TTable>();
            m_anchors = new List<TAnchor>();
            m_metatags = new List<TMetaTag>();
            m_keywords = new List<TKeyword>();
            m_words = new List<TWord>();
        }
        #endregion

        #region public properties
        /// <summary>
        /// Gets word coollection
        /// </summary>
        public List<TWord> Words
        {
            get { return m_words; }
        }
        /// <summary>
        /// get paragraph collection
        /// </summary>
        public List<TParagraph> Paragraphs
        {
            get { return m_paragraphs; }
        }
        public List<TImage> Images
        {
            get { return m_images; }
        }
        public List<TGraph> Graphs
        {
            get { return m_graphs; }
        }
        public List<TTextBox> Textboxes
        {
            get { return m_textboxes; }
        }
        public List<TTable> Tables
        {
            get { return m_tables; }
        }
        public List<TAnchor> Anchors
        {
            get { return m_anchors; }
        }
        public List<TMetaTag> Metatags
        {
            get { return m_metatags; }
        }
        public List<TKeyword> Keywords
        {
            get { return m_keywords; }
        }
        #endregion
    }

    /// <summary>
    /// This structure stores the action applied to modify a table geometry like inserting or deleting rows
    /// </summary>
    [Serializable]
    public struct ModifiedCommands
    {
        private TableCommands _command;
        private int _arg1;
        private float _arg2;

        public ModifiedCommands(TableCommands command, int argument1, float argument2)
        {
            _command = command;
            _arg1 = argument1;
            _arg2 = argument2;
        }
        public ModifiedCommands(TableCommands command, int argument1)
        {
            _command = command;
            _arg1 = argument1;
            // The second argument is 0 when it is not given.
            _arg2 = 0;
        }

        /// <summary>
        /// Gets the modified action
        /// </summary>
        public TableCommands Command
        {
            get { return _command; }
        }

        /// <summary>
        /// Gets modified action first argument
        /// </summary>
        public int Argument1
        {
            get { return _arg1; }
        }

        /// <summary>
        /// GEts modified action second argument
        /// </summary>
        public float Argument2
        {
            get { return _arg2; }
        }

        /// <summary>
        /// Prints moified commands as a string
        /// </summary>
        /// <returns>Modified commands as a string</returns>
        public override string ToString()
        {
            // Produces "command arg1 arg2" with a space between each; ActionsList uses this text.
            return _command + " " + _arg1 + " " + _arg2;
        }
    }
}
