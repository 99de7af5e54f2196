/*
 * Wraps document elements so that a cached element which has lost its TreeNode is looked up again
 * by name in the owning TDocument. It also gathers such wrappers in a list that is searched by
 * element name, and orders elements by a fixed type rank. Wrapper equality compares the resolved
 * elements, so two wrappers are equal when they resolve to the same element object, and a null
 * wrapper equals one whose element cannot be resolved.
 */
using System;
using System.Collections.Generic;
using BRIMEVEL.COMMON.BinaryFormat;

namespace BRIMEVEL.IDRF
{
	public class TComplexElementWrapper
	{
		private IDocumentElement m_elem;
		private TDocument m_document;

		public TComplexElementWrapper(IDocumentElement de, TDocument document)
		{
			m_elem = de;
			m_document = document;
		}

		public IDocumentElement Element
		{
			get
			{
				if (m_elem == null) return null;
				// An element with no TreeNode is looked up again in the document by name, and a
				// found result replaces the cached one.
				if (m_elem.TreeNode == null)
				{
					IDocumentElement found = m_document.GetIDocumentElement(m_elem.Name);
					if (found == null) return null;
					m_elem = found;
				}
				return m_elem;
			}
			set
			{
				m_elem = value;
			}
		}

		/// <summary>
		/// Uses the same re-lookup as Element, then returns null if the resolved element is not an
		/// IMultirunElement; the setter stores null for a value that is not an IDocumentElement.
		/// </summary>
		public IMultirunElement MRElement
		{
			get
			{
				if (m_elem == null) return null;
				if (m_elem.TreeNode == null)
				{
					IDocumentElement found = m_document.GetIDocumentElement(m_elem.Name);
					if (found == null) return null;
					m_elem = found;
				}
				return m_elem as IMultirunElement;
			}
			set
			{
				m_elem = value as IDocumentElement;
			}
		}

		/// <summary>
		/// Reads the cached element directly, without the re-lookup that Element performs.
		/// </summary>
		public string Name
		{
			get
			{
				return m_elem.Name;
			}
		}

		public TLocation Location
		{
			get
			{
				return m_elem.Location;
			}
		}

		/// <summary>
		/// Both sides go through Element, so a lookup may replace the cached element; the casts to
		/// object keep the null checks from calling this operator again. The elements themselves
		/// are compared as references.
		/// </summary>
		public static bool operator ==(TComplexElementWrapper elem1, TComplexElementWrapper elem2)
		{
			if ((object)elem1 == null) return ((object)elem2 == null) || (elem2.Element == null);
			if ((object)elem2 == null) return ((object)elem1 == null) || (elem1.Element == null);
			return elem1.Element == elem2.Element;
		}

		public static bool operator !=(TComplexElementWrapper elem1, TComplexElementWrapper elem2)
		{
			if ((object)elem1 == null) return ((object)elem2 != null) && (elem2.Element != null);
			if ((object)elem2 == null) return ((object)elem1 != null) && (elem1.Element != null);
			return elem1.Element != elem2.Element;
		}
	}

	public class TComplexElementWrapperCollection
	{
	    private readonly List<TComplexElementWrapper> m_elems;

		public TComplexElementWrapperCollection()
		{
            m_elems = new List<TComplexElementWrapper>();
		}

		public void Add(TComplexElementWrapper elem)
		{
            m_elems.Add(elem);
		}

		public void Add(TComplexElementWrapperCollection collection)
		{
            m_elems.AddRange(collection.m_elems);
		}

		public TComplexElementWrapper this[int index]
		{
			get
			{
                return m_elems[index];
			}
		}

		public int Count
		{
			get
			{
                return m_elems.Count;
			}
		}

		/// <summary>
		/// Matches by Name, not by reference, so any element with the same name as a wrapped one
		/// counts as contained.
		/// </summary>
		public bool Contains(IDocumentElement elem)
		{
            for (int i = 0; i < m_elems.Count; i++)
                if (m_elems[i].Name == elem.Name) return true;
			return false;
		}

		public int IndexOf(IDocumentElement elem)
		{
            for (int i = 0; i < m_elems.Count; i++)
                if (m_elems[i].Name == elem.Name) return i;
			return -1;
		}

		public void Sort(Comparison<TComplexElementWrapper> comparison)
		{
            m_elems.Sort(comparison);
		}
	}

	public class ElementsComparer: IComparer<IDocumentElement>
	{
		#region Implementation of IComparer<IDocumentElement>

		/// <summary>
		/// Higher rank sorts first: a TImage (10) comes before a TMetaTag (7), which comes before a
		/// TParagraph (0); equal ranks fall back to comparing Name with String.CompareTo.
		/// </summary>
		public int Compare(IDocumentElement x, IDocumentElement y)
		{
			int ix = GetTypeIndex(x);
			int iy = GetTypeIndex(y);

			if (ix < iy)
				return 1;
			if (ix > iy)
				return -1;

			return x.Name.CompareTo(y.Name);
		}

		#endregion

		private int GetTypeIndex(IDocumentElement elm)
		{
			switch (elm.GetType().Name)
			{
				case "TMetaTag":
					return 7;
				case "TImage":
					return 10;
				case "TGraph":
					return 5;
				case "TTextBox":
					return 4;
				case "TTable":
					return 3;
				case "TKeyword":
					return 2;
				case "TAnchor":
					return 1;
				case "TParagraph":
					return 0;
			}

			// Any type not listed gets the highest rank and therefore sorts ahead of every listed
			// type.
			return Int32.MaxValue;
		}
	}
}
