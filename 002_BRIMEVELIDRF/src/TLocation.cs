/*
 * A rectangle in document coordinates that can span from StartPage to EndPage. The property
 * setters and the six-argument constructor clamp coordinates to zero or more, and only the
 * seven-argument constructor with AllowNegative keeps negatives. Equality, hashing and cloning use
 * the four edges and both pages, but not Tag. ToArray writes a header plus one tagged record per
 * field, and FromArray reads that layout back, accepting either float or integer records for the
 * coordinates.
 */
using System;
using System.Text;

using BRIMEVEL.COMMON.BinaryFormat;

namespace BRIMEVEL.IDRF
{
	[Serializable]
	public class TLocation : ICloneable, ISaveable
	{
		private float m_top;
		public float Top
		{
			get { return m_top; }
			// Every coordinate setter clamps negatives to 0, even on a location built with
			// AllowNegative.
			set { m_top = Math.Max(value, 0); }
		}
		private float m_left;
		public float Left
		{
			get { return m_left; }
			set { m_left = Math.Max(value, 0); }
		}
		private float m_bottom;
		public float Bottom
		{
			get { return m_bottom; }
			set { m_bottom = Math.Max(value, 0); }
		}
		private float m_right;
		public float Right
		{
			get { return m_right; }
			set { m_right = Math.Max(value, 0); }
		}
		/// <summary>
		/// Width and Height are not clamped, so they turn negative when Right &lt; Left or Bottom
		/// &lt; Top.
		/// </summary>
		public float Width
		{
			get { return Right - Left; }
		}
		public float Height
		{
			get { return Bottom - Top; }
		}
		private int m_startPage;
		public int StartPage
		{
			get { return m_startPage; }
			set { m_startPage = value; }
		}
		private int m_endPage;
		public int EndPage
		{
			get { return m_endPage; }
			set { m_endPage = value; }
		}
		/// <summary>
		/// Tag is not used by Equals, GetHashCode, Clone or ToArray.
		/// </summary>
		private object m_tag;
		public object Tag
		{
			get { return m_tag; }
			set { m_tag = value; }
		}
		/// <returns>
		/// A string that represents the current object
		/// </returns>
		public override string ToString()
		{
			StringBuilder Common = new StringBuilder();

			Common.Append("Top: ").Append(Top).Append("; Left: ").Append(Left).Append("; Bottom: ").Append(Bottom);
			Common.Append("; Right: ").Append(Right).Append("; Width: ").Append(Width).Append("; Height: ").Append(Height);
			Common.Append(".");
			return Common.ToString();
		}
		public string ToStringFull()
		{
			StringBuilder Common = new StringBuilder();

			Common.Append("Top: ").Append(Top).Append("; Left: ").Append(Left).Append("; Bottom: ").Append(Bottom);
			Common.Append("; Right: ").Append(Right).Append("; StartPage: ").Append(StartPage).Append("; EndPage: ").Append(EndPage);
			Common.Append(".");
			return Common.ToString();
		}

		/// <summary>
		/// Sorts larger areas first: it returns -2 for null, 0 for equal locations or equal areas,
		/// -1 when this is larger and 1 when it is smaller. Example: 10×10 (100) against 5×30 (150)
		/// returns 1.
		/// </summary>
		public int CompareArea(TLocation b)
		{
			if (ReferenceEquals(b, null))
				return -2;
			if (this.Equals(b))
				return 0;
			float sa = this.Width * this.Height, sb = b.Width * b.Height;
			if (sa == sb)
				return 0;
			if (sa > sb)
				return -1;
			return 1;
		}
		/// <summary>
		/// Orders by Top, then by Left. The float difference is truncated to int, so Tops of 10.3
		/// and 10.0 compare as 0.
		/// </summary>
		public static int SortComparerFunction(TLocation a, TLocation b)
		{
			if (ReferenceEquals(a, b) || a.Equals(b))
				return 0;
			return (int)(a.Top == b.Top ? (a.Left - b.Left) : (a.Top - b.Top));
		}

		/// <summary>
		/// Compares floats exactly; a non-null argument that is not a TLocation throws
		/// InvalidCastException at the cast.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			TLocation loc = (TLocation)obj;
			return (Top == loc.Top && Left == loc.Left && Bottom == loc.Bottom && Right == loc.Right && StartPage == loc.StartPage && EndPage == loc.EndPage);
		}
		public override int GetHashCode()
		{
			// Equal locations truncate to the same integers, so their hashes match, as Equals
			// requires.
			return (int)Top ^ (int)Left ^ (int)Bottom ^ (int)Right ^ StartPage ^ EndPage;
		}
		/// <summary>
		/// Two nulls are equal, and null never equals a non-null location.
		/// </summary>
		public static bool operator ==(TLocation loc1, TLocation loc2)
		{
			if (ReferenceEquals(loc1, null) || ReferenceEquals(loc2, null))
				return ReferenceEquals(loc1, loc2);
			return loc1.Equals(loc2);
		}
		public static bool operator !=(TLocation loc1, TLocation loc2)
		{
			if (ReferenceEquals(loc1, null) || ReferenceEquals(loc2, null))
				return !ReferenceEquals(loc1, loc2);
			return !(loc1.Equals(loc2));
		}

		/// <summary>
		/// Goes through the clamping constructor, so a clone of a location built with AllowNegative
		/// loses its negative coordinates.
		/// </summary>
		public object Clone()
		{
			return new TLocation(Top, Left, Bottom, Right, StartPage, EndPage);
		}

		public TLocation(float Top, float Left, float Bottom, float Right, int StartPage, int EndPage)
			: this(Top, Left, Bottom, Right, StartPage, EndPage, false)
		{
		}
		public TLocation(float Top, float Left, float Bottom, float Right, int StartPage, int EndPage, bool AllowNegative)
		{
			if (AllowNegative)
			{
				m_top = Top;
				m_left = Left;
				m_bottom = Bottom;
				m_right = Right;
			}
			else
			{
				m_top = Math.Max(Top, 0);
				m_left = Math.Max(Left, 0);
				m_bottom = Math.Max(Bottom, 0);
				m_right = Math.Max(Right, 0);
			}
			m_startPage = StartPage;
			m_endPage = EndPage;
		}

		/// <summary>
		/// Writes the header at offset 0 with the total length from GetExpectedBufferLength, then
		/// writes records from offset 20. Coordinates are written as floats and pages as ints, each
		/// under the tag that FromArray matches.
		/// </summary>
		public Byte[] ToArray()
		{
			ElementWriter Writer = new ElementWriter();
			Byte[] bTop = BitConverter.GetBytes(m_top);
			Byte[] bLeft = BitConverter.GetBytes(m_left);
			Byte[] bBottom = BitConverter.GetBytes(m_bottom);
			Byte[] bRight = BitConverter.GetBytes(m_right);
			Byte[] bStartPage = BitConverter.GetBytes(m_startPage);
			Byte[] bEndPage = BitConverter.GetBytes(m_endPage);

			int iSize = Writer.GetExpectedBufferLength(new Byte[][] { bTop, bLeft, bBottom, bRight, bStartPage, bEndPage });
			Byte[] result = Writer.AllocateMemory(iSize, 0);
			Writer.SetRunningOffset(0);
			Writer.WriteHeader(result, 0x06000000, iSize, 0, 0, 0);
			Writer.SetRunningOffset(20);

			Writer.WriteDataElement(bTop, result, 0x06010100);
			Writer.WriteDataElement(bLeft, result, 0x06020100);
			Writer.WriteDataElement(bBottom, result, 0x06030100);
			Writer.WriteDataElement(bRight, result, 0x06040100);
			Writer.WriteDataElement(bStartPage, result, 0x06050000);
			Writer.WriteDataElement(bEndPage, result, 0x06060000);
			return result;
		}
		internal static TLocation FromArray(Byte[] Buffer, IDRFBinaryProcessor BinRes)
		{
			// A null buffer gives Count 0, which FromArray rejects by returning null.
			return FromArray(Buffer, BinRes, 0, Buffer != null ? Buffer.Length : 0);
		}
		/// <summary>
		/// Returns null for a null buffer, a negative Start, fewer than 20 bytes, a range past the
		/// buffer end, or a wrong header marker. The parse end is the header length field plus 20,
		/// capped at Start + Count; long arithmetic keeps that sum from overflowing.
		/// </summary>
		internal static TLocation FromArray(Byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
		{
			if (Buffer == null || Start < 0 || Count < 20 || Start > Buffer.Length - Count || (BitConverter.ToInt32(Buffer, Start) != 0x06000000))
				return null;
			int iFinish = (int)Math.Min((long)Start + 20 + BitConverter.ToInt32(Buffer, Start + 4), (long)Start + Count);
			float? iTop = null, iLeft = null, iBottom = null, iRight = null;
			int? iStartPage = null, iEndPage = null;
			int iCurrent = Start + 20, iTmp, iLength;
			bool fTerminated;
			// Each record is a 4-byte tag, a 4-byte payload length and the payload. A zero tag
			// ends the loop, as does a negative length or one that runs past the end. Unknown tags
			// are skipped by their length.
			while (iCurrent < iFinish)
			{
				iTmp = 0;
				if (iCurrent > iFinish - 4)
					break;
				iLength = BitConverter.ToInt32(Buffer, iCurrent);
				fTerminated = false;
				if (iLength != 0)
				{
					if (iCurrent > iFinish - 8)
						break;
					iTmp = BitConverter.ToInt32(Buffer, iCurrent + 4);
					if (iTmp < 0 || iTmp > iFinish - iCurrent - 8)
						break;
					// A non-empty payload needs at least the 4 bytes that the cases below read.
					if (iTmp != 0 && iCurrent > iFinish - 12)
						break;
				}
				switch (iLength)
				{
					case 0:
						fTerminated = true;
						break;
					case 0x06010000:
						if ((iTmp = BitConverter.ToInt32(Buffer, iCurrent + 4)) != 0)
							iTop = (float)BitConverter.ToInt32(Buffer, iCurrent + 8);
						break;
					case 0x06010100:
						if ((iTmp = BitConverter.ToInt32(Buffer, iCurrent + 4)) != 0)
							iTop = BitConverter.ToSingle(Buffer, iCurrent + 8);
						break;
					case 0x06020000:
						if ((iTmp = BitConverter.ToInt32(Buffer, iCurrent + 4)) != 0)
							iLeft = (float)BitConverter.ToInt32(Buffer, iCurrent + 8);
						break;
					case 0x06020100:
						if ((iTmp = BitConverter.ToInt32(Buffer, iCurrent + 4)) != 0)
							iLeft = BitConverter.ToSingle(Buffer, iCurrent + 8);
						break;
					case 0x06030000:
						if ((iTmp = BitConverter.ToInt32(Buffer, iCurrent + 4)) != 0)
							iBottom = (float)BitConverter.ToInt32(Buffer, iCurrent + 8);
						break;
					case 0x06030100:
						if ((iTmp = BitConverter.ToInt32(Buffer, iCurrent + 4)) != 0)
							iBottom = BitConverter.ToSingle(Buffer, iCurrent + 8);
						break;
					case 0x06040000:
						if ((iTmp = BitConverter.ToInt32(Buffer, iCurrent + 4)) != 0)
							iRight = (float)BitConverter.ToInt32(Buffer, iCurrent + 8);
						break;
					case 0x06040100:
						if ((iTmp = BitConverter.ToInt32(Buffer, iCurrent + 4)) != 0)
							iRight = BitConverter.ToSingle(Buffer, iCurrent + 8);
						break;
					case 0x06050000:
						if ((iTmp = BitConverter.ToInt32(Buffer, iCurrent + 4)) != 0)
							iStartPage = BitConverter.ToInt32(Buffer, iCurrent + 8);
						break;
					case 0x06060000:
						if ((iTmp = BitConverter.ToInt32(Buffer, iCurrent + 4)) != 0)
							iEndPage = BitConverter.ToInt32(Buffer, iCurrent + 8);
						break;
					default:
						iTmp = BitConverter.ToInt32(Buffer, iCurrent + 4);
						break;
				}
				if (fTerminated)
					break;
				// Advances past the payload and the 8-byte record head.
				iCurrent += iTmp + 8;
			}
			// Returns null unless all six fields were found; when a field repeats, the later
			// record wins, and the constructor clamps negative coordinates.
			return (iTop.HasValue && iLeft.HasValue && iBottom.HasValue && iRight.HasValue && iStartPage.HasValue && iEndPage.HasValue) ? new TLocation(iTop.Value, iLeft.Value, iBottom.Value, iRight.Value, iStartPage.Value, iEndPage.Value) : null;
		}
	}
}
