/*
 * Keeps a tally for each kind of document element, keyed by the element's runtime type. AddCount,
 * RemoveCount and SetCount change one tally, GetCount reads it, and ReSetCount clears them all.
 * The word tally sits beside them but is set directly rather than through the type-based methods.
 */
using System;

namespace BRIMEVEL.IDRF
{
	public class ElementCountForT2DTree
	{
		private Int32 m_ParagraphsCount;
		public Int32 ParagraphsCount { get { return m_ParagraphsCount; } }

		private Int32 m_KeyWordsCount;
		public Int32 KeyWordsCount { get { return m_KeyWordsCount; } }

		private Int32 m_TablesCount;
		public Int32 TablesCount { get { return m_TablesCount; } }

		private Int32 m_GraphsCount;
		public Int32 GraphsCount { get { return m_GraphsCount; } }

		private Int32 m_AnchorsCount;
		public Int32 AnchorsCount { get { return m_AnchorsCount; } }

		private Int32 m_ImagesCount;
		public Int32 ImagesCount { get { return m_ImagesCount; } }

		private Int32 m_MetaTagsCount;
		public Int32 MetaTagsCount { get { return m_MetaTagsCount; } }

		private Int32 m_TextBoxCount;
		public Int32 TextBoxCount { get { return m_TextBoxCount; } }

		/// <summary>
		/// The word tally is the only one with a public setter; none of the Type-keyed methods
		/// touch it, though ReSetCount zeroes it.
		/// </summary>
		private Int32 m_WordsCount;
		public Int32 WordsCount { get { return m_WordsCount; } set { m_WordsCount = value; } }

		/// <summary>
		/// Matches the exact type, not subclasses, so a type derived from TTable, or any unlisted
		/// type, changes nothing.
		/// </summary>
		public void AddCount(Type type)
		{
			if (type == typeof(TTable))
				m_TablesCount++;
			else if (type == typeof(TKeyword))
				m_KeyWordsCount++;
			else if (type == typeof(TGraph))
				m_GraphsCount++;
			else if (type == typeof(TImage))
				m_ImagesCount++;
			else if (type == typeof(TParagraph))
				m_ParagraphsCount++;
			else if (type == typeof(TAnchor))
				m_AnchorsCount++;
			else if (type == typeof(TMetaTag))
				m_MetaTagsCount++;
			else if (type == typeof(TTextBox))
				m_TextBoxCount++;
		}

		/// <summary>
		/// No lower bound is kept: removing more of a kind than were added drives that tally
		/// negative.
		/// </summary>
		public void RemoveCount(Type type)
		{
			if (type == typeof(TTable))
				m_TablesCount--;
			else if (type == typeof(TKeyword))
				m_KeyWordsCount--;
			else if (type == typeof(TGraph))
				m_GraphsCount--;
			else if (type == typeof(TImage))
				m_ImagesCount--;
			else if (type == typeof(TParagraph))
				m_ParagraphsCount--;
			else if (type == typeof(TAnchor))
				m_AnchorsCount--;
			else if (type == typeof(TMetaTag))
				m_MetaTagsCount--;
			else if (type == typeof(TTextBox))
				m_TextBoxCount--;
		}

		/// <summary>
		/// Overwrites one tally; as in AddCount, an unlisted type is ignored without notice.
		/// </summary>
		public void SetCount(Type type, Int32 count)
		{
			if (type == typeof(TTable))
				m_TablesCount = count;
			else if (type == typeof(TKeyword))
				m_KeyWordsCount = count;
			else if (type == typeof(TGraph))
				m_GraphsCount = count;
			else if (type == typeof(TImage))
				m_ImagesCount = count;
			else if (type == typeof(TParagraph))
				m_ParagraphsCount = count;
			else if (type == typeof(TAnchor))
				m_AnchorsCount = count;
			else if (type == typeof(TMetaTag))
				m_MetaTagsCount = count;
			else if (type == typeof(TTextBox))
				m_TextBoxCount = count;
		}

		/// <summary>
		/// Returns -1 for any type outside the eight tracked kinds, which a caller can tell apart
		/// from a real tally only while tallies stay non-negative.
		/// </summary>
		public Int32 GetCount(Type type)
		{
			if (type == typeof(TTable))
				return m_TablesCount;
			else if (type == typeof(TKeyword))
				return m_KeyWordsCount;
			else if (type == typeof(TGraph))
				return m_GraphsCount;
			else if (type == typeof(TImage))
				return m_ImagesCount;
			else if (type == typeof(TParagraph))
				return m_ParagraphsCount;
			else if (type == typeof(TAnchor))
				return m_AnchorsCount;
			else if (type == typeof(TMetaTag))
				return m_MetaTagsCount;
			else if (type == typeof(TTextBox))
				return m_TextBoxCount;
			else
				return -1;
		}

		/// <summary>
		/// Zeroes all nine counters, WordsCount included.
		/// </summary>
		public void ReSetCount()
		{
			m_ParagraphsCount = 0;
			m_KeyWordsCount = 0;
			m_TablesCount = 0;
			m_GraphsCount = 0;
			m_AnchorsCount = 0;
			m_ImagesCount = 0;
			m_MetaTagsCount = 0;
			m_TextBoxCount = 0;
			m_WordsCount = 0;
		}
	
	}
}
