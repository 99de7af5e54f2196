/*
 * Keeps the settings of a GDI+ line pen in plain fields so they can be cloned, stored as a tagged
 * byte record and turned into a System.Drawing.Pen on demand. ToArray writes a 20-byte header,
 * then one tagged element per setting, with each compound-array and dash-pattern value written as
 * its own element. FromArray walks those elements, keeps the last value seen for each scalar
 * setting and collects array values in order. ToPen builds a new native Pen on every call, and the
 * caller must dispose it. Clone and ToPen copy the transform and custom caps, but ToArray does not
 * write them, so they are lost in a byte round trip.
 */
namespace BRIMEVEL.IDRF
{
	using System;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using BRIMEVEL.COMMON.BinaryFormat;
	using System.Collections.Generic;

	/// <summary>
	/// Die InternalPen-Klasse reproduziert das Verhalten der .NET-Pen-Klasse,
	/// implementiert aber binäre Formatierungsmechanismen über ISaveable.
	/// </summary>
	/// <remarks>
	/// Schreibzugriffe auf das Brush-Objekt sind NICHT threadsicher.
	/// </remarks>
	public class TInternalPen : ISaveable, IDisposable
	{
		#region privates Data
		/// <summary>
		/// Lock taken only by ToPen. It is created in the parameterless constructor, and every
		/// other constructor chains to that one, so it is never null.
		/// </summary>
		Object m_lockObject;
		TInternalBrush	m_brush;
		Color	m_color;
		float	m_width,
			m_dashOffset,
			m_miterLimit;
		/// <summary>
		/// Backs both the Alignment and the PenAlignment property, so setting either one changes
		/// both.
		/// </summary>
		PenAlignment	m_penAlignment;
		/// <summary>
		/// The setters store the caller's array by reference. Clone and ToPen work on copies
		/// instead, so later edits to a pen's array do not reach the clone or the native pen.
		/// </summary>
		float[]			m_compoundArray,
			m_dashPattern;
		CustomLineCap	m_customStartCap,
			m_customEndCap;
		DashCap			m_dashCap;
		DashStyle		m_dashStyle;
		LineCap			m_endCap,
			m_startCap;
		LineJoin		m_lineJoin;
		PenType			m_penType;
		/// <summary>
		/// Not written by ToArray, so it is null on any pen rebuilt by FromArray.
		/// </summary>
		Matrix			m_transform;

		
		/// <summary>
		/// Set on the first Dispose call so that any later call returns at once.
		/// </summary>
		bool m_IsDisposing;
		#endregion

		#region public Constructors
		/// <summary>
		/// Erzeugt ein Pen-Objekt mit einer transparenten Farbe.
		/// </summary>
		public TInternalPen()
		{
            // Only this constructor creates the lock, so any new constructor must chain to it with
            // this().
            m_lockObject = new Object();
		}

		/// <summary>
		/// Erzeugt ein Pen-Objekt mit der spezifierten Brush.
		/// </summary>
		/// <param name="brush">Brush</param>
		public TInternalPen(TInternalBrush brush) : this()
		{
			// The brush is kept by reference, not copied, and this pen's Dispose will dispose it.
			m_brush = brush;
			m_color = Color.Empty;
			// With width 0 and the default scale, ToPen still draws 0 * 1 + 0.1 = 0.1 wide.
			m_width = 0.0f;
		}

		/// <summary>
		/// Erzeugt ein Pen-Objekt mit der spezifierten Farbe.
		/// </summary>
		/// <param name="color">Farbe</param>
		public TInternalPen(Color color) : this()
		{
			m_color = color;
			m_width = 0.0f;
		}


		/// <summary>
		/// Erzeugt ein Pen-Objekt mit einer Brush und 
		/// einer bestimmten Breite.
		/// </summary>
		/// <param name="brush">Brush</param>
		/// <param name="width">float</param>
		public TInternalPen(Brush brush, float width) : this()
		{
			m_color = Color.Empty;
			// The width is stored unscaled; ToPen multiplies it by the scaling factor later.
			m_width = width;
		}

		/// <summary>
		/// Erzeugt ein Pen-Objekt mit einer Farbe und 
		/// einer bestimmten Breite.
		/// </summary>
		/// <param name="color">Farbe</param>
		/// <param name="width">float</param>
		public TInternalPen(Color color, float width) : this()
		{
			m_color = color;
			m_width = width;
		}
		#endregion

		#region public Properties
		/// <summary>
		/// PenAlignment des Pens.
		/// </summary>
		public PenAlignment Alignment
		{
			get
			{
				return m_penAlignment;
			}

			set
			{
				m_penAlignment = value;
			}
		}

		/// <summary>
		/// Brush des Pens.
		/// </summary>
		public TInternalBrush Brush
		{
			get
			{
				return m_brush;
			}

			set
			{
				m_brush = value;
			}
		}

		/// <summary>
		/// Farbe des Pens.
		/// </summary>
		public Color Color
		{
			get
			{
				return m_color;
			}

			set
			{
				m_color = value;
			}
		}

		/// <summary>
		/// CompoundArray des Pens.
		/// </summary>
		public float[] CompoundArray
		{
			get
			{
				return m_compoundArray;
			}

			set
			{
				m_compoundArray = value;
			}
		}

		/// <summary>
		/// CustomEndCap des Pens.
		/// </summary>
		public CustomLineCap CustomEndCap
		{
			get
			{
				return m_customEndCap;
			}

			set
			{
				m_customEndCap = value;
			}
		}

		/// <summary>
		/// CustomStartCap des Pens.
		/// </summary>
		public CustomLineCap CustomStartCap
		{
			get
			{
				return m_customStartCap;
			}

			set
			{
				m_customStartCap = value;
			}
		}

		/// <summary>
		/// DashCap des Pens.
		/// </summary>
		public DashCap DashCap
		{
			get
			{
				return m_dashCap;
			}

			set
			{
				m_dashCap = value;
			}
		}

		/// <summary>
		/// DashOffset des Pens.
		/// </summary>
		public float DashOffset
		{
			get
			{
				return m_dashOffset;
			}

			set
			{
				m_dashOffset = value;
			}
		}

		/// <summary>
		/// DashPattern des Pens.
		/// </summary>
		public float[] DashPattern
		{
			get
			{
				return m_dashPattern;
			}

			set
			{
				m_dashPattern = value;
			}
		}

		/// <summary>
		/// DashStyle des Pens.
		/// </summary>
		public DashStyle DashStyle
		{
			get
			{
				return m_dashStyle;
			}

			set
			{
				m_dashStyle = value;
			}
		}

		/// <summary>
		/// EndCap des Pens.
		/// </summary>
		public LineCap EndCap
		{
			get
			{
				return m_endCap;
			}

			set
			{
				m_endCap = value;
			}
		}

		/// <summary>
		/// LineJoin des Pens.
		/// </summary>
		public LineJoin LineJoin
		{
			get
			{
				return m_lineJoin;
			}

			set
			{
				m_lineJoin = value;
			}
		}
		
		/// <summary>
		/// MiterLimit des Pens.
		/// </summary>
		public float MiterLimit
		{
			get
			{
				return m_miterLimit;
			}

			set
			{
				m_miterLimit = value;
			}
		}

		/// <summary>
		/// PenType des Pens.
		/// </summary>
		public PenType PenType
		{
			get
			{
				return m_penType;
			}

			set
			{
				m_penType = value;
			}
		}

		/// <summary>
		/// StartCap des Pens.
		/// </summary>
		public LineCap StartCap
		{
			get
			{
				return m_startCap;
			}

			set
			{
				m_startCap = value;
			}
		}

		/// <summary>
		/// Transform des Pens.
		/// </summary>
		public Matrix Transform
		{
			get
			{
				return m_transform;
			}

			// The matrix is stored as given, and Dispose will dispose it.
			set
			{
				m_transform = value;
			}
		}

		/// <summary>
		/// Linienbreite des Pens.
		/// </summary>
		public float Width
		{
			get
			{
				return m_width;
			}

			set
			{
				m_width = value;
			}
		}

		/// <summary>
		/// PenAlignment des Pens.
		/// </summary>
		public PenAlignment PenAlignment
		{ 
			get 
			{ 
				return m_penAlignment;
			} 
			set 
			{ 
				m_penAlignment = value; 
			}
		}
		#endregion

		#region ICloneable-Mitglieder

		/// <summary>
		/// Deep copy: the brush, transform, custom caps and both arrays are cloned or copied, so
		/// disposing or editing the copy does not touch this pen.
		/// </summary>
		public object Clone()
        {
            // The copy gets its own lock object from the parameterless constructor.
            TInternalPen _Pen = new TInternalPen();

			// If the brush's Clone returns something other than a TInternalBrush, the "as" cast
			// leaves the copy without a brush.
			if (this.m_brush!=null)
				_Pen.Brush = this.m_brush.Clone() as TInternalBrush;
			_Pen.Color = this.m_color;
			_Pen.Width = this.m_width;
			_Pen.PenAlignment = this.m_penAlignment;

			if (this.m_compoundArray!=null)
			{
				float[] _tmpArray = new float[this.m_compoundArray.Length];
				Array.Copy(this.m_compoundArray, _tmpArray, this.m_compoundArray.Length);
				_Pen.CompoundArray = _tmpArray;
			}
			
			if (this.m_customStartCap!=null)
				_Pen.CustomStartCap = this.m_customStartCap.Clone() as CustomLineCap;
			
			if (this.m_customEndCap!=null)
				_Pen.CustomEndCap = this.m_customEndCap.Clone() as CustomLineCap;
			
			_Pen.DashCap = this.m_dashCap;
			_Pen.DashOffset = this.m_dashOffset;
			_Pen.DashStyle = this.m_dashStyle;
			
			if (this.m_dashPattern!=null)
			{
				float[] _tmpArray = new float[this.m_dashPattern.Length];
				Array.Copy(this.m_dashPattern, _tmpArray, this.m_dashPattern.Length);
				_Pen.DashPattern = _tmpArray;
			}
			
			_Pen.StartCap = this.m_startCap;
			_Pen.EndCap = this.m_endCap;
			_Pen.LineJoin = this.m_lineJoin;
			_Pen.MiterLimit = this.m_miterLimit;
			_Pen.PenType = this.m_penType;

			if (this.m_transform!=null)
				_Pen.Transform = (Matrix)this.m_transform.Clone();

			return _Pen;
		}

		/// <summary>
		/// Wandelt die ReDrawBox-Pen-Instanz in eine native Pen-Instanz um.
		/// </summary>
		/// <param name="Path">GraphicsPath</param>
		/// <returns>Pen</returns>
		public Pen ToPen(GraphicsPath Path)
		{
			// Uses a scaling factor of 1, which still adds the 0.1 width padding.
			return ToPen(Path, 1.0f);
		}

		/// <summary>
		/// Wandelt die ReDrawBox-Pen-Instanz in eine native Pen-Instanz um.
		/// </summary>
		/// <param name="Path">GraphicsPath</param>
		/// <param name="ScalingFactor">Faktor zur Skalierung</param>
		/// <returns>Pen</returns>
		public Pen ToPen(GraphicsPath Path, float ScalingFactor)
		{
			// Draws in the stored color. The three-argument overload lets a caller override the
			// color without changing the pen.
			return ToPen(Path, ScalingFactor, m_color);
		}

		/// <summary>
		/// Wandelt die ReDrawBox-Pen-Instanz in eine native Pen-Instanz um.
		/// </summary>
		/// <param name="Path">GraphicsPath</param>
		/// <param name="ScalingFactor">Faktor zur Skalierung</param>
		/// <param name="PenColor">Farbe des Pens</param>
		/// <returns>Pen</returns>
		public Pen ToPen(GraphicsPath Path, float ScalingFactor, Color PenColor)
		{
			// Serializes concurrent ToPen calls on the same instance; the property setters do not
			// take this lock.
			lock (m_lockObject)
			{
				try
				{

					// Width is scaled, then padded by 0.1. For example, width 2 at scale 1.5 gives
					// 2 * 1.5 + 0.1 = 3.1.
					Pen p = new Pen(PenColor, this.m_width*ScalingFactor + 0.1f);

					// Setting Brush on a GDI+ pen replaces the solid color passed to the
					// constructor, so PenColor has no effect when a brush is present.
					if (this.m_brush!=null)
						p.Brush = this.m_brush.ToBrush(Path);

					p.Alignment = this.m_penAlignment;

				
				   // Copies the array so the native pen never shares an array with this object.
				   if (this.m_compoundArray!=null)
				   {
					   float[] _tmpArray = new float[this.m_compoundArray.Length];
					   Array.Copy(this.m_compoundArray, _tmpArray, this.m_compoundArray.Length);
					   p.CompoundArray = _tmpArray;
				   }
			
				   if (this.m_customStartCap!=null)
				   {
                       // Each native pen gets its own clone of the cap, so disposing the pen
                       // leaves this object's caps intact.
                       p.CustomStartCap =this.m_customStartCap.Clone() as CustomLineCap;
				   }
			
				   if (this.m_customEndCap!=null)
				   {
                       p.CustomEndCap = this.m_customEndCap.Clone() as CustomLineCap;
				   }
					p.DashCap = this.m_dashCap;
				   p.DashOffset = this.m_dashOffset;
				   p.DashStyle = this.m_dashStyle;
			
                   // Zero entries are dropped before the pattern is applied. For example, {4, 0,
                   // 2} becomes {4, 2}. A null or empty pattern leaves the native pen's default.
                   if ((this.m_dashPattern != null) && (this.m_dashPattern.Length > 0))
				   {
                       List<float> FltList = new List<float>();
                       for (int i = 0; i < this.m_dashPattern.Length; ++i)
                           if (this.m_dashPattern[i] != 0)
                               FltList.Add(this.m_dashPattern[i]);
                       p.DashPattern = FltList.ToArray();
				   }
			
				   p.StartCap = this.m_startCap;
				   p.EndCap = this.m_endCap;
				   p.LineJoin = this.m_lineJoin;
				   p.MiterLimit = this.m_miterLimit;

				   if (this.m_transform!=null)
					   p.Transform = (Matrix)this.m_transform.Clone();

					return p;
				}
					
				catch
				{
					// Any exception in the steps above lands here. The fallback uses the stored
					// color instead of PenColor, and the unscaled width without the 0.1 padding;
					// none of the other settings are applied.
					return new Pen(this.m_color, m_width);
				}
			}
		}
		#endregion

		#region ISaveable-Mitglieder
		/// <summary>
		/// Speichert diese Instanz in eine Byte-Repräsentation.
		/// </summary>
		/// <returns>Byte-Array</returns>
		public byte[] ToArray()
        {
            ElementWriter WRaw = new ElementWriter();

			// Starts with the array elements' share of the size; the scalar elements are added
			// below through GetExpectedBufferLength.
			int initialTotalLength = 0;
			
			// A missing brush is written as a zero-length element, which FromArray skips.
			byte[] _brush = (m_brush!=null) ? m_brush.ToArray() : new byte[0];
			byte[] _color = BitConverter.GetBytes(m_color.ToArgb());
			byte[] _width = BitConverter.GetBytes(m_width);
			byte[] _penAlignment = BitConverter.GetBytes((int)m_penAlignment);
			byte[][] _compoundArray = null;
			if (m_compoundArray!=null)
			{
				_compoundArray = new byte[m_compoundArray.Length][];
				for (int i = 0; i != m_compoundArray.Length; ++i)
					_compoundArray[i] = BitConverter.GetBytes(m_compoundArray[i]);
				// Each value becomes its own element of 12 bytes: an 8-byte tag and length, then 4
				// bytes of float. Two compound values add 24 bytes.
				initialTotalLength += 3 * 4 * m_compoundArray.Length;
			}
			else
				_compoundArray = new byte[0][];

			byte[] _dashCap = BitConverter.GetBytes((int)m_dashCap);
			byte[] _dashOffset = BitConverter.GetBytes(m_dashOffset);
			byte[][] _dashPattern = null;
			if (m_dashPattern!=null)
			{
				_dashPattern = new byte[m_dashPattern.Length][];
				for (int i = 0; i != m_dashPattern.Length; ++i)
					_dashPattern[i] = BitConverter.GetBytes(m_dashPattern[i]);
				initialTotalLength += 3 * 4 * m_dashPattern.Length;
			}
			else
				_dashPattern = new byte[0][];
			byte[] _dashStyle = BitConverter.GetBytes((int)m_dashStyle);
			byte[] _startCap = BitConverter.GetBytes((int)m_startCap);
			byte[] _endCap = BitConverter.GetBytes((int)m_endCap);
			byte[] _lineJoin = BitConverter.GetBytes((int)m_lineJoin);
			byte[] _miterLimit = BitConverter.GetBytes(m_miterLimit);
			byte[] _penType = BitConverter.GetBytes((int)m_penType);

			initialTotalLength += WRaw.GetExpectedBufferLength(_brush, 
			                      _color, _width, _penAlignment, _dashCap, _dashOffset, _dashStyle,
			                      _startCap, _endCap, _lineJoin, _miterLimit, _penType);

			byte[] ret = WRaw.AllocateMemory(initialTotalLength);
			WRaw.SetRunningOffset(0);
			// The header is written at offset 0, and the elements start right after its 20 bytes.
			WRaw.WriteHeader(ret, (int)IDRFObjectTypes.ODT_PEN, initialTotalLength);
			WRaw.SetRunningOffset(20);
			WRaw.WriteDataElement(_brush, ret, (int)IDRFObjectTypes.ODT_BRUSH);
			WRaw.WriteDataElement(_color, ret, (int)IDRFObjectTypes.ODT_COLOR);
			WRaw.WriteDataElement(_width, ret, (int)IDRFObjectTypes.ODT_REAL);
			WRaw.WriteDataElement(_penAlignment, ret, (int)IDRFObjectTypes.ODT_INT);
			// Writes one element per compound value, in array order, all under the same tag;
			// FromArray rebuilds the array by appending them in the order they are read.
			foreach(byte[] t in _compoundArray)
				WRaw.WriteDataElement(t, ret, (int)IDRFObjectTypes.ODT_REAL_ARRAY);
			WRaw.WriteDataElement(_dashCap, ret, (int)IDRFObjectTypes.ODT_PEN_DASHCAP);
			WRaw.WriteDataElement(_dashOffset, ret, (int)IDRFObjectTypes.ODT_PEN_DASHOFFSET);
			foreach(byte[] t in _dashPattern)
				WRaw.WriteDataElement(t, ret, (int)IDRFObjectTypes.ODT_PEN_DASHPATTERN);
			WRaw.WriteDataElement(_dashStyle, ret, (int)IDRFObjectTypes.ODT_PEN_DASHSTYLE);
			WRaw.WriteDataElement(_startCap, ret, (int)IDRFObjectTypes.ODT_PEN_STARTCAP);
			WRaw.WriteDataElement(_endCap, ret, (int)IDRFObjectTypes.ODT_PEN_ENDCAP);
			WRaw.WriteDataElement(_lineJoin, ret, (int)IDRFObjectTypes.ODT_PEN_LINEJOIN);
			WRaw.WriteDataElement(_miterLimit, ret, (int)IDRFObjectTypes.ODT_PEN_MITERLIMIT);
			WRaw.WriteDataElement(_penType, ret, (int)IDRFObjectTypes.ODT_PEN_PENTYPE);
			return ret;
		}
		
		/// <summary>
		/// Parses the whole buffer from offset 0.
		/// </summary>
		internal static TInternalPen FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
		{
			return FromArray(Buffer, BinRes, 0, Buffer.Length);
		}

        internal static TInternalPen FromArray(byte[] Buffer,
            IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            // Rejects a null buffer, a range too short for the 20-byte header, or a leading tag
            // other than ODT_PEN by returning null, not by throwing.
            if (Buffer == null || Count < 20 || Start < 0 || Start > Buffer.Length - 20 ||
                BitConverter.ToInt32(Buffer, Start) != (int)IDRFObjectTypes.ODT_PEN)
                return null;

            // The two ints at offsets 12 and 16 must match, or the record counts as inconsistent.
            int headerLength    = BitConverter.ToInt32(Buffer, Start + 12);
            int headerLength_EX = BitConverter.ToInt32(Buffer, Start + 16);
			
            if (headerLength != headerLength_EX)
                return null; //inkonsistent
			
            // The payload is bounded by both the declared length and the caller's range. For
            // example, Start 0, payload 100, Count 80 and a buffer of 200 bytes give Length =
            // min(120, 80) = 80.
            int payloadLength   = BitConverter.ToInt32(Buffer, Start + 4);
            long payloadEnd     = (long)Start + 20 + payloadLength;
            long bufferEnd      = Math.Min((long)Start + Count, (long)Buffer.Length);
            int Length          = (int)Math.Min(payloadEnd, bufferEnd);
			
            int typeTag         = -1;
            int length          = 0;
            int itr             = Start + 20;
			
			TInternalBrush	_brush = null;
			Nullable<Color>	_color = null;
			Nullable<float>	_width = null,
                _dashOffset = null,
                _miterLimit = null;
			Nullable<PenAlignment>	_penAlignment = null;
			List<float>	    _compoundArray      = new List<float>();
			Nullable<DashCap>	    _dashCap    = null;
			List<float>      _dashPattern		= new List<float>();
			Nullable<DashStyle>	    _dashStyle  = null;
			Nullable<LineCap>	    _endCap     = null,
                                    _startCap   = null;
			Nullable<LineJoin>	    _lineJoin   = null;
			Nullable<PenType>		_penType    = null;
			
			TInternalPen _localPen;
			
			// Each element is a 4-byte tag and a 4-byte length, followed by that many bytes of
			// data; itr always points at a tag.
			while(itr < Length)
			{
				// Stops when fewer than 8 bytes remain, since no tag and length fit there.
				if (itr > Length - 8)
					break;

				typeTag = BitConverter.ToInt32(Buffer, itr);
				if (typeTag != (int)IDRFObjectTypes.ODT_INVALID)
				{
					int elementLength = BitConverter.ToInt32(Buffer, itr + 4);
					// Stops, keeping what was parsed so far, if the declared length is negative,
					// runs past the payload end, or a 4-byte value read at itr + 8 would run past
					// the buffer.
					if (elementLength < 0 || elementLength > Length - itr - 8 ||
						(elementLength != 0 && itr + 12 > Buffer.Length))
						break;
				}
                // Reset so that the ODT_INVALID case, which reads no length, cannot reuse a stale
                // value.
                length = 0;
				bool exitFlag = false;
				switch(typeTag)
				{
					// An ODT_INVALID tag ends the element list.
					case (int)IDRFObjectTypes.ODT_INVALID:
						exitFlag = true;
						break;
					case (int)IDRFObjectTypes.ODT_BRUSH:
						length = BitConverter.ToInt32(Buffer, itr + 4);
						if (length != 0)
							_brush = TInternalBrush.FromArray(Buffer, BinRes, itr+8, length);
						break;
					case (int)IDRFObjectTypes.ODT_COLOR:
						length = BitConverter.ToInt32(Buffer, itr + 4);
						if (length != 0)
							_color = Color.FromArgb(BitConverter.ToInt32(Buffer, itr+8));
						break;
					case (int)IDRFObjectTypes.ODT_REAL:
						length = BitConverter.ToInt32(Buffer, itr + 4);
						if (length != 0)
							_width = BitConverter.ToSingle(Buffer, itr+8);
						break;
					case (int)IDRFObjectTypes.ODT_INT:
						length = BitConverter.ToInt32(Buffer, itr + 4);
						if (length != 0)
							_penAlignment = (PenAlignment)BitConverter.ToInt32(Buffer, itr+8);
						break;
					// Each element carries one float; repeated elements are appended in order to
					// rebuild the array.
					case (int)IDRFObjectTypes.ODT_REAL_ARRAY:
						length = BitConverter.ToInt32(Buffer, itr + 4);
						if (length != 0)
							_compoundArray.Add(BitConverter.ToSingle(Buffer, itr+8));
						break;
					case (int)IDRFObjectTypes.ODT_PEN_DASHCAP:
						length = BitConverter.ToInt32(Buffer, itr + 4);
						if (length != 0)
							_dashCap = (DashCap)BitConverter.ToInt32(Buffer, itr+8);
						break;
					case (int)IDRFObjectTypes.ODT_PEN_DASHOFFSET:
						length = BitConverter.ToInt32(Buffer, itr + 4);
						if (length != 0)
							_dashOffset = BitConverter.ToSingle(Buffer, itr+8);
						break;
					case (int)IDRFObjectTypes.ODT_PEN_DASHPATTERN:
						length = BitConverter.ToInt32(Buffer, itr + 4);
						if (length != 0)
							_dashPattern.Add(BitConverter.ToSingle(Buffer, itr+8));
						break;
					case (int)IDRFObjectTypes.ODT_PEN_DASHSTYLE:
						length = BitConverter.ToInt32(Buffer, itr + 4);
						if (length != 0)
							_dashStyle = (DashStyle)BitConverter.ToInt32(Buffer, itr+8);
						break;
					case (int)IDRFObjectTypes.ODT_PEN_STARTCAP:
						length = BitConverter.ToInt32(Buffer, itr + 4);
						if (length != 0)
							_startCap = (LineCap)BitConverter.ToInt32(Buffer, itr+8);
						break;
					case (int)IDRFObjectTypes.ODT_PEN_ENDCAP:
						length = BitConverter.ToInt32(Buffer, itr + 4);
						if (length != 0)
							_endCap = (LineCap)BitConverter.ToInt32(Buffer, itr+8);
						break;
					case (int)IDRFObjectTypes.ODT_PEN_LINEJOIN:
						length = BitConverter.ToInt32(Buffer, itr + 4);
						if (length != 0)
							_lineJoin = (LineJoin)BitConverter.ToInt32(Buffer, itr+8);
						break;
					case (int)IDRFObjectTypes.ODT_PEN_MITERLIMIT:
						length = BitConverter.ToInt32(Buffer, itr + 4);
						if (length != 0)
							_miterLimit = BitConverter.ToSingle(Buffer, itr+8);
						break;
					case (int)IDRFObjectTypes.ODT_PEN_PENTYPE:
						length = BitConverter.ToInt32(Buffer, itr + 4);
						if (length != 0)
							_penType = (PenType)BitConverter.ToInt32(Buffer, itr+8);
						break;
					// Unknown tags are skipped by their declared length, so new element types do
					// not break older readers.
					default:
						length = BitConverter.ToInt32(Buffer, itr + 4);
						break;
				}
				
				if (exitFlag)
					break;
				
				// Moves to the next element; a zero-length element advances by the 8-byte tag and
				// length alone.
				itr += length + 8;
			}
			
			// Settings with no element keep the new pen's defaults: Color.Empty, zero floats, the
			// first member of each enum, and null brush, arrays and transform.
			_localPen = new TInternalPen();
			
			_localPen.Brush = _brush;
			
			if (_color.HasValue)
				_localPen.Color = _color.Value;
			
			if (_width.HasValue)
				_localPen.Width = Convert.ToSingle(_width);
			
			if (_penAlignment.HasValue)
				_localPen.PenAlignment = _penAlignment.Value;
			
			// An empty list leaves the property null instead of setting a zero-length array.
			if (_compoundArray.Count != 0)
				_localPen.CompoundArray = _compoundArray.ToArray();
			
			if (_dashCap.HasValue)
				_localPen.DashCap = _dashCap.Value;
			
			if (_dashOffset.HasValue)
				_localPen.DashOffset = Convert.ToSingle(_dashOffset);
			
			if (_dashPattern.Count != 0)
				_localPen.DashPattern = _dashPattern.ToArray();
			
			if (_dashStyle.HasValue)
				_localPen.DashStyle = _dashStyle.Value;
			
			if (_startCap.HasValue)
				_localPen.StartCap = _startCap.Value;
			
			if (_endCap.HasValue)
				_localPen.EndCap = _endCap.Value;
			
			if (_lineJoin.HasValue)
				_localPen.LineJoin = _lineJoin.Value;
			
			if (_miterLimit.HasValue)
				_localPen.MiterLimit = Convert.ToSingle(_miterLimit);
			
			if (_penType.HasValue)
				_localPen.PenType = _penType.Value;
			
			return _localPen;
		}
        #endregion

		/// <summary>
		/// Releases the transform, brush and custom caps that this pen holds.
		/// </summary>
		public void Dispose()
		{
            if (m_IsDisposing)
                return;

            try
            {
                // Set before any release, so a call made while disposing returns at once.
                m_IsDisposing = true;
                m_compoundArray = null;
                m_dashPattern = null;
                if (m_transform != null)
                    m_transform.Dispose();

                if (m_brush != null)
                    m_brush.Dispose();

                if (m_customStartCap != null)
                    m_customStartCap.Dispose();

                if (m_customEndCap != null)
                    m_customEndCap.Dispose();
            }
            catch
            {
            }

		}
	}
}
