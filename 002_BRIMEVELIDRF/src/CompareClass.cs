/*
 * Orders and matches document elements by page and coordinates. The nested comparers sort
 * paragraphs and words either by one edge, or by page, then top, then left. The delegate types
 * describe comparison callbacks, and the static methods fit them. CompareY and CompareX compare
 * coordinate items, CompareElements and CompareTLocation test for exactly matching locations, and
 * the two Y-in-objects methods compare a y coordinate with a location's top or bottom.
 */
using System.Collections.Generic;

namespace BRIMEVEL.IDRF
{
	public class CompareClass
	{
		#region サブクラス
		public class CompareLeftCoordinates : IComparer<TParagraph>
		{
			public int Compare(TParagraph x, TParagraph y)
			{
				// The sign of the left-edge difference gives the order; for example, lefts 120 and
				// 80 give 40, so x sorts after y.
				return (int)(x.Location.Left - y.Location.Left);
			}
		}
		public class CompareTopLeftCoordinates : IComparer<TParagraph>
		{
			public int Compare(TParagraph obj1, TParagraph obj2)
			{
				TLocation locObj1 = obj1.Location;
				TLocation locObj2 = obj2.Location;

				int aComp = 0;
				// Page decides first: different start pages always yield -1 or 1 whatever the
				// coordinates, and only on the same page do top, then left, break the tie; for
				// example, tops 30 and 50 on one page give -20.
				if (locObj1.StartPage == locObj2.StartPage)
				{
					aComp = (int)(locObj1.Top - locObj2.Top);
					if (aComp == 0) aComp = (int)(locObj1.Left - locObj2.Left);
				}
				if (locObj1.StartPage < locObj2.StartPage) { aComp = -1; }
				if (locObj1.StartPage > locObj2.StartPage) { aComp = 1; }
				return aComp;
			}
		}

        public class CompareWordTopLeftCoordinates : IComparer<TWord>
        {
            /// <summary>
            /// Uses the same page, then top, then left ordering as the paragraph comparer, applied
            /// to words.
            /// </summary>
            public int Compare(TWord obj1, TWord obj2)
            {
                TLocation locObj1 = obj1.Location;
                TLocation locObj2 = obj2.Location;

                int aComp = 0;
                if (locObj1.StartPage == locObj2.StartPage)
                {
                    aComp = (int)(locObj1.Top - locObj2.Top);
                    if (aComp == 0) aComp = (int)(locObj1.Left - locObj2.Left);
                }
                if (locObj1.StartPage < locObj2.StartPage) { aComp = -1; }
                if (locObj1.StartPage > locObj2.StartPage) { aComp = 1; }
                return aComp;
            }
        }
        public class CompareWordRightCoordinates : IComparer<TWord>
        {
            public int Compare(TWord x, TWord y)
            {
                return (int)(x.Location.Right - y.Location.Right);
            }
        }
        #endregion
    }

    public class CompareDelegates
	{
		#region デリゲート
		/// <summary>
		/// Each delegate's signature matches one static method below, so those methods can be
		/// passed as callbacks.
		/// </summary>
		public delegate int CompareObjects(IDocumentElement obj1, IDocumentElement obj2);
		public delegate int CompareLocation(TLocation obj1, TLocation obj2);
		public delegate int CompareXItems(int obj1, int obj2);
		public delegate int CompareYItems(TYCoordinate obj1, TYCoordinate obj2);
		public delegate int CompareYNodes(T2DNode obj1, T2DNode obj2);

		public delegate int    CompareObjectsAndTopCoordinates(TYCoordinate x, TLocation y);
		public delegate int CompareObjectsAndBottomCoordinates(TYCoordinate x, TLocation y);
		#endregion

		#region	静的メソッド

		/// <summary>
		/// Uses the same page-first rule: different pages give -1 or 1, and equal pages give the
		/// coordinate difference cast to int.
		/// </summary>
		public static int CompareY(TYCoordinate obj1, TYCoordinate obj2)
		{
			int iCompResult = 0;
			if (obj1.Pages == obj2.Pages )
			{
				iCompResult = (int)(obj1.Coordinates - obj2.Coordinates);
			}

			if (obj1.Pages < obj2.Pages) { iCompResult = -1; }
			if (obj1.Pages > obj2.Pages) { iCompResult = 1;  }

			return iCompResult;
		}

		public static int CompareX(int obj1, int obj2)
		{
			return obj1 - obj2;
		}

		/// <summary>
		/// Tests exact equality, not order: returns 0 only when all five location values match and
		/// otherwise 1, never a negative number; a null on either side, even both, gives 1.
		/// </summary>
		public static int CompareElements(IDocumentElement x, IDocumentElement y)
		{
			int result = 0;
			if (x == null || y == null)
				result = 1;
			else
			{
				if (x.Location.StartPage == y.Location.StartPage &&
					x.Location.Top == y.Location.Top &&
					x.Location.Bottom == y.Location.Bottom &&
					x.Location.Left == y.Location.Left &&
					x.Location.Right == y.Location.Right)
				{
					result = 0;
				}
				else 
				{
					result = 1;
				}
			}
			return result;
		}

        public static int CompareTLocation(TLocation x, TLocation y)
        {
            int result = 0;
            if (x == null || y == null)
                result = 1;
            else
            {
                if (x.StartPage == y.StartPage &&
                    x.Top == y.Top &&
                    x.Bottom == y.Bottom &&
                    x.Left == y.Left &&
                    x.Right == y.Right)
                {
                    result = 0;
                }
                else
                {
                    result = 1;
                }
            }
            return result;
        }

        /// <summary>
        /// Compares a y coordinate with a location's top, page first; for example, on the same
        /// page, coordinate 100 and top 90 give 10.
        /// </summary>
        public static int CompareYTopInObjects(TYCoordinate x, TLocation y)
		{
			int result = 0;
			if (x.Pages  == y.StartPage)
			{
				result = (int)(x.Coordinates - y.Top);
			}

			if (x.Pages < y.StartPage) { result = -1; }
			if (x.Pages > y.StartPage) { result = 1;  }

			return result;
		}

		/// <summary>
		/// Works like the top version, but against the location's bottom edge.
		/// </summary>
		public static int CompareYBottomInObjects(TYCoordinate x, TLocation y)
		{
			int result = 0;
			if (x.Pages == y.StartPage)
			{
				result = (int)(x.Coordinates - y.Bottom);
			}

			if (x.Pages < y.StartPage) { result = -1; }
			if (x.Pages > y.StartPage) { result = 1; }

			return result;
		}
		#endregion
	}
}
