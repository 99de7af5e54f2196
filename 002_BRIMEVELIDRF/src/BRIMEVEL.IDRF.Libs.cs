/*
 * Holds three parts of a drawing pipeline built on System.Drawing. A container keeps a copy of a
 * GDI+ PathGradientBrush's settings so they can be stored, cloned and later rebuilt into a real
 * brush for a given GraphicsPath. A post-processor walks a TGraphics object's operation list and
 * sorts axis-aligned straight segments (from line operations, rectangles and subpath closes) into
 * horizontal and vertical lists, committing them only when the path is stroked or filled. Wrapper
 * groups a block of graphical operations with its pen, colours, path and bounds and replays them
 * with an offset. WrappersCollection is a growable list that ignores null wrappers.
 */
using System;
using System.Drawing.Drawing2D;
using System.Drawing;
namespace BRIMEVEL.IDRF 
{
/// <summary>
/// Snapshot of path-gradient brush settings. The property setters store references as given, while
/// FromPathGradientBrush, ToPathGradientBrush and Clone copy arrays into new ones so the source and
/// the copy don't share Blend, ColorBlend or colour arrays.
/// </summary>
internal class PathGradientBrushContainerAlt : Brush, IDisposable
{
	/// <summary>
	/// Filled by the conversion methods only when Factors and Positions are both non-null and of
	/// equal length; otherwise it stays null and no blend is applied on conversion.
	/// </summary>
	private Blend m_blend;
	private Color m_centerColor;
	private PointF m_centerPoint;
	private PointF m_focusScales;
	private ColorBlend m_interpolationColors;
	private Color[] m_surroundColors;
	/// <summary>
	/// Holds a cloned matrix, which this object disposes in Dispose.
	/// </summary>
	private System.Drawing.Drawing2D.Matrix m_transform;
	private WrapMode m_wrapMode;

	public PathGradientBrushContainerAlt()
	{
	}
	public Blend Blend
	{
		get { return m_blend; }
		set { m_blend = value; }
	}
	public Color CenterColor
	{
		get { return m_centerColor; }
		set { m_centerColor = value; }
	}
	public PointF CenterPoint
	{
		get { return m_centerPoint; }
		set { m_centerPoint = value; }
	}
	public PointF FocusScales
	{
		get { return m_focusScales; }
		set { m_focusScales = value; }
	}
	public ColorBlend InterpolationColors
	{
		get { return m_interpolationColors; }
		set { m_interpolationColors = value; }
	}
	public Color[] SurroundColors
	{
		get { return m_surroundColors; }
		set { m_surroundColors = value; }
	}
	public System.Drawing.Drawing2D.Matrix Transform
	{
		get { return m_transform; }
		set { m_transform = value; }
	}
	public WrapMode WrapMode
	{
		get { return m_wrapMode; }
		set { m_wrapMode = value; }
	}

	/// <summary>
	/// Creates a new Container brush from a Path Gradient Brush
	/// </summary>
	internal static PathGradientBrushContainerAlt FromPathGradientBrush(PathGradientBrush PGB)
	{
		// Builds the container by reading every setting of the source brush; value-type settings
		// are assigned directly and reference-type ones are copied.
		PathGradientBrushContainerAlt PGBContainer = new PathGradientBrushContainerAlt();

		// A blend whose arrays are missing or differ in length is dropped rather than copied; for
		// example 3 factors and 2 positions leave the container's Blend null.
		if (PGB.Blend != null)
		{
			if ((PGB.Blend.Factors != null) && (PGB.Blend.Positions != null))
			{
				if (PGB.Blend.Factors.Length == PGB.Blend.Positions.Length)
				{
					float[] Factors = new float[PGB.Blend.Factors.Length];
					float[] Positions = new float[PGB.Blend.Positions.Length];

					Array.Copy(PGB.Blend.Factors, Factors, PGB.Blend.Factors.Length);
					Array.Copy(PGB.Blend.Positions, Positions, PGB.Blend.Positions.Length);
					PGBContainer.Blend = new Blend();
					PGBContainer.Blend.Factors = Factors;
					PGBContainer.Blend.Positions = Positions;
				}
			}
		}

		PGBContainer.CenterColor = PGB.CenterColor;
		PGBContainer.CenterPoint = PGB.CenterPoint;
		PGBContainer.FocusScales = PGB.FocusScales;

		// Same rule as the blend: colours and positions must both exist and match in length, or
		// InterpolationColors stays null.
		if (PGB.InterpolationColors != null)
		{
			if ((PGB.InterpolationColors.Colors != null) && (PGB.InterpolationColors.Positions != null))
			{
				if (PGB.InterpolationColors.Colors.Length == PGB.InterpolationColors.Positions.Length)
				{
					Color[] Colors = new Color[PGB.InterpolationColors.Colors.Length];
					float[] Positions = new float[PGB.InterpolationColors.Positions.Length];

					Array.Copy(PGB.InterpolationColors.Colors, Colors, PGB.InterpolationColors.Colors.Length);
					Array.Copy(PGB.InterpolationColors.Positions, Positions, PGB.InterpolationColors.Positions.Length);
					PGBContainer.InterpolationColors = new ColorBlend();
					PGBContainer.InterpolationColors.Colors = Colors;
					PGBContainer.InterpolationColors.Positions = Positions;
				}
			}
		}

		// A null SurroundColors stays null; otherwise the colours go into a new array of the same
		// length.
		if (PGB.SurroundColors != null)
		{
			Color[] cls = new Color[PGB.SurroundColors.Length];
			Array.Copy(PGB.SurroundColors, cls, PGB.SurroundColors.Length);
			PGBContainer.SurroundColors = cls;
		}
		
		// The container gets its own Matrix, the one it later disposes.
		PGBContainer.Transform = PGB.Transform.Clone();
		PGBContainer.WrapMode = PGB.WrapMode;

		return PGBContainer;
	}

	/// <summary>
	/// Returns a new PathGradientBrush object
	/// Associates the path to be bound with this path gradient brush
	/// </summary>
	internal PathGradientBrush ToPathGradientBrush(GraphicsPath Path)
	{
		// Any exception raised while creating or configuring the brush, such as a value GDI+
		// rejects in a setter, is caught and the method returns null, so callers must check the
		// result.
		try
		{
			// The brush shape comes from the given path; the stored settings are then applied on
			// top of it.
			PathGradientBrush PGB = new PathGradientBrush(Path);
		
			if (m_blend != null)
			{
				if ((m_blend.Factors != null) && (m_blend.Positions != null))
				{
					if (m_blend.Factors.Length == m_blend.Positions.Length)
					{
						Blend blend = new Blend();
						blend.Factors = new float[m_blend.Factors.Length];
						blend.Positions = new float[m_blend.Positions.Length];
						Array.Copy(m_blend.Factors, blend.Factors, m_blend.Factors.Length);
						Array.Copy(m_blend.Positions, blend.Positions, m_blend.Positions.Length);
						PGB.Blend = blend;
					}
				}
			}

			PGB.CenterColor = m_centerColor;
			PGB.CenterPoint = m_centerPoint;
			PGB.FocusScales = m_focusScales;

			if (m_interpolationColors != null)
			{
				if ((m_interpolationColors.Colors != null) && (m_interpolationColors.Positions != null))
				{
					// A brush without preset colours reports a one-colour blend, which GDI+ refuses to set.
					if (m_interpolationColors.Colors.Length == m_interpolationColors.Positions.Length && m_interpolationColors.Colors.Length > 1)
					{
						ColorBlend colorBlend = new ColorBlend();
						colorBlend.Colors = new Color[m_interpolationColors.Colors.Length];
						colorBlend.Positions = new float[m_interpolationColors.Positions.Length];
						Array.Copy(m_interpolationColors.Colors, colorBlend.Colors, m_interpolationColors.Colors.Length);
						Array.Copy(m_interpolationColors.Positions, colorBlend.Positions, m_interpolationColors.Positions.Length);
						PGB.InterpolationColors = colorBlend;
					}
				}
			}

			// GDI+ rejects more surround colours than the path has points; that throws into the
			// catch below and the whole conversion yields null.
			if (m_surroundColors != null)
			{
				Color[] cls = new Color[m_surroundColors.Length];
				Array.Copy(m_surroundColors, cls, m_surroundColors.Length);
				PGB.SurroundColors = cls;
			}

			// The brush receives its own copy, so disposing the container's matrix doesn't affect
			// the brush.
			PGB.Transform = m_transform.Clone();
			PGB.WrapMode = m_wrapMode;

			return PGB;
		}
		catch(Exception)
		{
		}

		return null;
	}

	/// <summary>
	/// Deep copy built from the fields with the same null and length checks as
	/// FromPathGradientBrush; unlike ToPathGradientBrush it keeps one-entry colour blends, since no
	/// GDI+ setter is involved.
	/// </summary>
	public override object Clone()
	{
		PathGradientBrushContainerAlt PGB = new PathGradientBrushContainerAlt();

		if (m_blend != null)
		{
			if ((m_blend.Factors != null) && (m_blend.Positions != null))
			{
				if (m_blend.Factors.Length == m_blend.Positions.Length)
				{
					PGB.Blend = new Blend();
					PGB.Blend.Factors = new float[m_blend.Factors.Length];
					PGB.Blend.Positions = new float[m_blend.Positions.Length];
					Array.Copy(m_blend.Factors, PGB.Blend.Factors, m_blend.Factors.Length);
					Array.Copy(m_blend.Positions, PGB.Blend.Positions, m_blend.Positions.Length);
				}
			}
		}

		PGB.CenterColor = m_centerColor;
		PGB.CenterPoint = m_centerPoint;
		PGB.FocusScales = m_focusScales;

		if (m_interpolationColors != null)
		{
			if ((m_interpolationColors.Colors != null) && (m_interpolationColors.Positions != null))
			{
				if (m_interpolationColors.Colors.Length == m_interpolationColors.Positions.Length)
				{
					PGB.InterpolationColors = new ColorBlend();
					PGB.InterpolationColors.Colors = new Color[m_interpolationColors.Colors.Length];
					PGB.InterpolationColors.Positions = new float[m_interpolationColors.Positions.Length];
					Array.Copy(m_interpolationColors.Colors, PGB.InterpolationColors.Colors, m_interpolationColors.Colors.Length);
					Array.Copy(m_interpolationColors.Positions, PGB.InterpolationColors.Positions, m_interpolationColors.Positions.Length);
				}
			}
		}

		if (m_surroundColors != null)
		{
			Color[] cls = new Color[m_surroundColors.Length];
			Array.Copy(m_surroundColors, cls, m_surroundColors.Length);
			PGB.SurroundColors = cls;
		}

		PGB.Transform = m_transform.Clone();
		PGB.WrapMode = m_wrapMode;

		return PGB;
	}

	/// <summary>
	/// Set at the start of Dispose so a second call returns at once.
	/// </summary>
	private bool m_IsDisposing = false;

	/// <summary>
	/// Clears the array references inside the blend objects, drops the surround colours, disposes
	/// the matrix and then the base brush; any exception along the way is swallowed and the
	/// remaining steps are skipped.
	/// </summary>
	public void Dispose()
	{
		if (m_IsDisposing)
			return;

		try 
		{
			m_IsDisposing = true;
			if (m_interpolationColors != null)
			{
				m_interpolationColors.Colors = null;
				m_interpolationColors.Positions = null;
			}
			m_surroundColors = null;
			if (m_transform != null)
				m_transform.Dispose();
			if (m_blend != null)
			{
				m_blend.Factors = null;
				m_blend.Positions = null;
			}
		
			base.Dispose();
		}
		catch {}
	}
}

/// <summary>
/// Scans the operations of the TGraphics passed in and collects horizontal and vertical line
/// segments.
/// </summary>
class GraphicalPostProcessor
{
	private TGraphics m_gfx;
	/// <summary>
	/// Starts at 0 and is only stored and returned here.
	/// </summary>
	private float m_tol;

	public GraphicalPostProcessor(TGraphics GraphicsObject)
	{
		m_gfx = GraphicsObject;
		m_tol = 0.0f;
	}

	public float Tolerance
	{
		get {return m_tol;}
		set {m_tol = value;}
	}

	public void IndexCells(TIDRF IDRF)
	{
		IndexCells(IDRF, 0);
	}

	/// <summary>
	/// Runs only when a graphics object exists and either Threshold is 0 (no limit) or the
	/// operation count is at most Threshold. For example Threshold 500 with 600 operations does
	/// nothing, and a negative Threshold never runs.
	/// </summary>
	public void IndexCells(TIDRF IDRF, int Threshold)
	{
		if (m_gfx != null)
		{
			if (((Threshold > 0) && (m_gfx.GraphicalOperations.Count <= Threshold)) || (Threshold == 0))
			{
				System.Collections.Generic.List<DrawerCoordinates> HList = new System.Collections.Generic.List<DrawerCoordinates>();
				System.Collections.Generic.List<DrawerCoordinates> VList = new System.Collections.Generic.List<DrawerCoordinates>();
				FillLines(HList, VList);
			}
		}
	}

	/// <summary>
	/// Gets all the horizontal and vertical lines
	/// </summary>
	/// <param name="HList">List of horizontal lines</param>
	/// <param name="VList">List of vertical lines</param>
	private void FillLines(System.Collections.Generic.List<DrawerCoordinates> HList, System.Collections.Generic.List<DrawerCoordinates> VList)
	{
		// HL and VL collect the segments of the current path; they move to HList/VList only when a
		// new subpath starts or the path is stroked or filled. openingX/Y track the current point,
		// and lastClosedX/Y the subpath start used by CloseSubPath.
		System.Collections.Generic.List<DrawerCoordinates> HL = new System.Collections.Generic.List<DrawerCoordinates>();
		System.Collections.Generic.List<DrawerCoordinates> VL = new System.Collections.Generic.List<DrawerCoordinates>();
		/// Main compare variables
		float openingX = 0.0F, openingY = 0.0F, lastClosedX = 0.0F, lastClosedY = 0.0F;
		System.Collections.Generic.Dictionary<string, bool> dict = new System.Collections.Generic.Dictionary<string, bool>();

		/// Go thru all graphical operations
		foreach (TGraphics.IGraphicalOperation igo in m_gfx.GraphicalOperations)
		{
			// Pending segments are committed first, then the new point becomes both the current
			// point and the subpath start.
			if (igo is TGraphics.BeginNewSubPath)
			{
				VList.AddRange(VL);
				HList.AddRange(HL);
				HL.Clear();
				VL.Clear();
				
				TGraphics.BeginNewSubPath BNSP = igo as TGraphics.BeginNewSubPath;
				openingX = lastClosedX = BNSP.X;
				openingY = lastClosedY = BNSP.Y;
			}
			else if (igo is TGraphics.MoveCaret)
			{
				// Only the current point moves; the subpath start is kept, so a later CloseSubPath
				// still returns to where BeginNewSubPath began.
				TGraphics.MoveCaret MC = igo as TGraphics.MoveCaret;
				openingX = MC.X;
				openingY = MC.Y;
			}
			else if (igo is TGraphics.AppendStraightLineSegment)
			{
				TGraphics.AppendStraightLineSegment ASLS = igo as TGraphics.AppendStraightLineSegment;
				// The segment runs from the current point to the target. It counts as horizontal
				// when the Y values are exactly equal, otherwise as vertical when the X values are
				// equal. Diagonal segments are dropped but still advance the current point. For
				// example (10,5)->(2,5) is stored as (2,5)-(10,5) in HL. With float equality, 5.0
				// against 5.0001 counts as diagonal.
				DrawerCoordinates dwc = new DrawerCoordinates(openingX, openingY, ASLS.X, ASLS.Y);
				dwc.Normalize();

				if (openingY == ASLS.Y)
					HL.Add(dwc);
				else
				if (openingX == ASLS.X)
					VL.Add(dwc);

				openingX = ASLS.X;
				openingY = ASLS.Y;
			}
			else if (igo is TGraphics.CloseStrokePath || igo is TGraphics.StrokePath || igo is TGraphics.FillPathEvenOdd || igo is TGraphics.FillPathNonZero)
			{
				// Stroke, close-stroke and both fill modes commit the pending segments of the path
				// being painted.
				VList.AddRange(VL);
				HList.AddRange(HL);
				HL.Clear();
				VL.Clear();
			}
			else if (igo is TGraphics.EndNoStroke)
			{
				// A path ended without painting discards its pending segments, so they never reach
				// the output lists.
				HL.Clear();
				VL.Clear();
			}
			///  Find lines belonging to rectangles
			else if (igo is TGraphics.AppendRectangle)		/// Special case handling
			{
				TGraphics.AppendRectangle AR = igo as TGraphics.AppendRectangle;
				float origX, origY, rw;

				float h=0;
				// With rotation set to 0 here, the switch takes the default case and uses the
				// rectangle's X, Y, Width and Height unchanged.
				int rotation = 0;
				// For some reason rotation is returned badly
				// Flip the x and y and width <-> height
				switch (rotation)
				{
					case -90:
						origX = AR.Y - AR.Height;
						origY = AR.X - AR.Width;
						rw = AR.Height;
						h = AR.Width;
						break;
					case +90:
						origX = AR.Y;
						origY = AR.X;
						rw = AR.Height;
						h = AR.Width;
						break;
					default:
						origX = AR.X;
						origY = AR.Y;
						rw = AR.Width;
						h = AR.Height;
						break;
				}

				// -ve width.
				//now correct the signs of negative width and height using the origin and corner data:
				float cor;
				// A negative width moves the origin left and makes the width positive: X=10,
				// width=-4 gives origX=6 and rw=10-6=4.
				if (rw < 0)
				{
					cor = origX; //hold the value to be used in resetting the width
					origX += rw;
					rw = cor - origX;
				}
				// A negative height moves the origin to the larger Y and makes the height
				// positive: Y=20, height=-5 gives origY=25 and h=5.
				if (h < 0)
				{
					cor = origY; //hold the value to be used in resetting the height
					origY += Math.Abs(h);
					h = origY - cor;
				}

				// Rectangles under 3 units on both sides yield one horizontal line at origY+h and
				// one vertical line at the right edge. A zero width or height fails the positive
				// check and falls through, so rw=0 with h=10 adds just one vertical line.
				if (rw < 3.0f && h < 3.0f && rw > 0 && h > 0)
				{
					HL.Add(new DrawerCoordinates(origX, origY + h, origX + rw, origY + h));
					VL.Add(new DrawerCoordinates(origX + rw, origY - h, origX + rw, origY));
					HL[HL.Count - 1].Normalize();
					VL[VL.Count - 1].Normalize();
				}
				else if (rw < 3.0f)
				{
					if (AR.Height < 0.0F)
						VL.Add(new DrawerCoordinates(origX + rw, origY - h, origX + rw, origY));
					else
						VL.Add(new DrawerCoordinates(origX + rw, origY - h, origX + rw, origY));
					VL[VL.Count - 1].Normalize();
				}
				else if (h < 3.0f)
				{
					HL.Add(new DrawerCoordinates(origX, origY + h, origX + rw, origY + h));
					HL[HL.Count - 1].Normalize();
				}
				else
				{
					// Larger rectangles give four edges: bottom, right, top, left, spanning
					// origY-h to origY, and the current point ends at (origX, origY-h). With
					// origX=0, origY=10, rw=5, h=10 the edges are (0,0)-(5,0), (5,0)-(5,10),
					// (5,10)-(0,10) and (0,10)-(0,0); the last two are then normalized to
					// (0,10)-(5,10) and (0,0)-(0,10).
					openingX = origX;
					openingY = origY - h;
					HL.Add(new DrawerCoordinates(openingX, openingY, origX + rw, origY - h));		/// bottom

					openingX = origX + rw;
					VL.Add(new DrawerCoordinates(openingX, openingY, origX + rw, origY));	/// right hand

					openingY = origY;
					HL.Add(new DrawerCoordinates(openingX, openingY, origX, origY));		/// top

					openingX = origX;
					VL.Add(new DrawerCoordinates(openingX, openingY, origX, origY - h));		/// left hand

					openingY = origY - h;
					// The last two entries of each list are exactly the four edges just added.
					VL[VL.Count - 2].Normalize();
					VL[VL.Count - 1].Normalize();
					HL[HL.Count - 2].Normalize();
					HL[HL.Count - 1].Normalize();
				}

			}
			/// Close path op fix
			else if (igo is TGraphics.CloseSubPath)
			{
				// Closing adds a segment from the current point back to the subpath start and
				// classifies it like a line segment; the current point itself isn't reset.
				DrawerCoordinates dwc = new DrawerCoordinates(openingX, openingY, lastClosedX, lastClosedY);
				dwc.Normalize();

				if (openingY == lastClosedY)
					HL.Add(dwc);
				else
				if (openingX == lastClosedX)
					VL.Add(dwc);
			}
		}
	}


	/// <summary>
	/// Access coordination data
	/// </summary>
	public class DrawerCoordinates
	{
		/// <summary>
		/// Begin and end points of one segment; only Normalize and JoinBy change them after
		/// construction.
		/// </summary>
		private float m_begx, m_begy, m_endx, m_endy;

		public DrawerCoordinates(float OpeningX, float OpeningY, float ClosingX, float ClosingY)
		{
			m_begx = OpeningX;
			m_endx = ClosingX;
			m_begy = OpeningY;
			m_endy = ClosingY;
		}

		/// <summary>
		/// Make corner in the bottom left corner
		/// </summary>
		public void Normalize()
		{
			// Orders the endpoints so a horizontal segment runs from lower to higher X and a
			// vertical one from lower to higher Y; a diagonal or single-point segment is left as
			// is. For example (5,3)-(1,3) becomes (1,3)-(5,3).
			if (OpeningY == ClosingY)
			{
				if (m_begx > m_endx)
				{
					float tx = m_begx;
					m_begx = m_endx;
					m_endx = tx;
				}
			}
			else if (OpeningX == ClosingX)
			{
				if (m_begy > m_endy)
				{
					float ty = m_begy;
					m_begy = m_endy;
					m_endy = ty;
				}
			}
		}

		public float OpeningX
		{
			get {return m_begx;}
		}

		public float OpeningY
		{
			get {return m_begy;}
		}

		public float ClosingX
		{
			get {return m_endx;}
		}

		public float ClosingY
		{
			get {return m_endy;}
		}

		/// <summary>
		/// Check wether the comparator object is direction vector of this object
		/// </summary>
		/// <param name="dwc">Other drawercoordinate object</param>
		/// <returns>Whether the comparator object is direction vector of this object</returns>
		public bool CompareAnother(DrawerCoordinates dwc)
		{
			// All four coordinates must match exactly, so two reversed copies of one segment match
			// only after both are normalized.
			return (dwc.OpeningX == OpeningX &&
				dwc.OpeningY == OpeningY &&
				dwc.ClosingX == ClosingX &&
				dwc.ClosingY == ClosingY);
		}

		/// <summary>
		/// Joins-by another rectangle. i.e
		/// Extends the line recangle to highest and lowest points
		/// Therefore creating a merge
		/// </summary>
		public void JoinBy(DrawerCoordinates dwc)
		{
			// Moves only the end point to the other segment's end along this segment's axis and
			// keeps the start: (0,2)-(4,2) joined by (4,2)-(9,2) gives (0,2)-(9,2). A diagonal
			// segment is left unchanged.
			if (m_begy == m_endy)
				m_endx = dwc.ClosingX;
			else if (m_begx == m_endx)
				m_endy = dwc.ClosingY;
		}

		/// <summary>
		/// string representation of this object - debug purposes
		/// </summary>
		/// <returns>The string representation (for debug purposes only!)</returns>
		public override string ToString()
		{
			// Output looks like [(1, 2), (3, 4)]; numbers use the current culture's formatting.
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append("[(").Append(m_begx).Append(", ").Append(m_begy).Append("), (");
			sb.Append(m_endx).Append(", ").Append(m_endy).Append(")]");
			return sb.ToString();
		}
	}
}

/// <summary>
/// A block of graphical operations with the pen, colours, path and bounds they draw with, replayed
/// through Execute and owned until Dispose.
/// </summary>
public class Wrapper : IGraphicalBlock, IDisposable
{
	private int m_WrapperId;
	private System.Collections.Generic.List<TGraphics.IGraphicalOperation> m_GraphicalOperations;
	private System.Drawing.Color m_StrokingColor;
	private System.Drawing.Color m_NonStrokingColor;
	private System.Drawing.Drawing2D.GraphicsPath m_GfxPath;
	private RectangleF m_RunningBounds;
	private TInternalPen m_RunningPen;
	private bool m_IsPathOpen;
	/// Last move-to point
	private float m_PointX;
	private float m_PointY;
	private float m_LineWidth;
	private float m_MiterLimit;
	private TGraphics m_parent;

	public override string ToString()
	{
		// Needs a non-null RunningPen, which holds from construction until Dispose.
		return string.Format("{0}, {1}, {2}, {3}  {4}",RunningBounds.Left,RunningBounds.Top,RunningBounds.Right,RunningBounds.Bottom,RunningPen.Color);
	}

	public Wrapper(TGraphics parent, int wrapperId)
	{
		// Init creates the path and pen only when they are absent, so calling it again keeps them
		// and resets just the colours and bounds.
		Init();
		GraphicalOperations = new System.Collections.Generic.List<TGraphics.IGraphicalOperation>();
		m_parent = parent;
		WrappereId = wrapperId;
		AlwaysRender = false;
		GfxStateManip = false;
	}

	public void Init()
	{
		if (GfxPath == null)
			m_GfxPath = new System.Drawing.Drawing2D.GraphicsPath();
		if (RunningPen == null)
			m_RunningPen = new TInternalPen(System.Drawing.Brushes.Black, 0.5F);
		// Default initialization
		m_StrokingColor = Color.Black;
		m_NonStrokingColor = Color.Transparent;
		// Bounds start as an empty rectangle at (-1,-1).
		RunningBounds = new RectangleF(-1, -1, 0, 0);
	}

	public System.Collections.Generic.List<TGraphics.IGraphicalOperation> GraphicalOperations
	{
		get {return m_GraphicalOperations;}
		set {m_GraphicalOperations = value;}
	}

	public GraphicsState GState
	{
		// Delegates to the parent graphics object, so it needs m_parent, which Dispose sets to
		// null.
		get {return m_parent.GState;}
	}

	public RectangleF RunningBounds
	{
		get {return m_RunningBounds;}
		set {m_RunningBounds = value;}
	}

	public int WrappereId
	{
		get {return m_WrapperId;}
		set {m_WrapperId = value;}
	}

	public TInternalPen RunningPen
	{
		get {return m_RunningPen;}
		set {m_RunningPen = value;}
	}

	public bool IsPathOpen
	{
		get {return m_IsPathOpen;}
		set {m_IsPathOpen = value;}
	}

	public Color StrokingColor
	{
		get {return m_StrokingColor;}
		set {m_StrokingColor = value;}
	}

	public Color NonStrokingColor
	{
		get {return m_NonStrokingColor;}
		set {m_NonStrokingColor = value;}
	}
	public GraphicsPath GfxPath
	{
		get {return m_GfxPath;}
		set {m_GfxPath = value;}
	}

	public float PointX
	{
		get {return m_PointX;}
		set {m_PointX = value;}
	}

	public float PointY
	{
		get {return m_PointY;}
		set {m_PointY = value;}
	}

	public float LineWidth
	{
		get {return m_LineWidth;}
		set {m_LineWidth = value;}
	}

	public float MiterLimit
	{
		get {return m_MiterLimit;}
		set {m_MiterLimit = value;}
	}

	public bool AlwaysRender
	{
		get;
		set;
	}

	public bool GfxStateManip 
	{
		get;
		set;
	}

	public bool Execute()
	{
		// Replays with no offset and in-bounds, so every operation runs.
		return Execute(0, 0);
	}

	public bool Execute(float OffsetX, float OffsetY)
	{
		return Execute(OffsetX, OffsetY, true);
	}

	public bool Execute(float OffsetX, float OffsetY, bool inBounds)
	{
		// When inBounds is true, every non-null operation runs with the offset. When it is false
		// but GfxStateManip is set, only push and pop of the graphics stack run, so state changes
		// still happen while drawing is skipped. With both false nothing runs. The result is true
		// in every case.
		if (inBounds || GfxStateManip)
		{
			foreach (TGraphics.IGraphicalOperation igo in GraphicalOperations)
				if (igo != null)
				    if (inBounds ||(!inBounds && (igo is TGraphics.PushGraphicsStack || igo is TGraphics.PopGraphicsStack)))
					    igo.Execute(OffsetX, OffsetY);;
		}
		return true;
	}

	private bool m_IsDisposing = false;

	public void Dispose()
	{
		if (m_IsDisposing)
			return;

		try 
		{
			// Disposes the pen, the path, then each operation that implements IDisposable, and
			// drops the parent; any exception is swallowed and the remaining steps are skipped.
			m_IsDisposing = true;
			if (m_RunningPen != null)
			{
				m_RunningPen.Dispose();
				m_RunningPen = null;
			}
			
			if (m_GfxPath != null)
			{
				m_GfxPath.Dispose();
				m_GfxPath = null;
			}

			if (m_GraphicalOperations != null)
			{
				// Walking from the end lets RemoveAt(i) remove items without shifting the indexes
				// still to be visited.
				for (int i=m_GraphicalOperations.Count - 1; i >= 0; i--)
				{
					if (m_GraphicalOperations[i] != null)
					{
						if (m_GraphicalOperations[i] is IDisposable)
							(m_GraphicalOperations[i] as IDisposable).Dispose();
						m_GraphicalOperations[i] = null;
					}
					m_GraphicalOperations.RemoveAt(i);
				}
				m_GraphicalOperations = null;
			}
			m_parent = null;
		}
		catch {}
	}
}

/// <summary>
/// List of wrappers that skips null entries on every add path.
/// </summary>
public class WrappersCollection 
{
	private System.Collections.Generic.List<Wrapper> m_Wrappers;

	public WrappersCollection() : this(4) {}

	public WrappersCollection(int capcity)
	{
		// A capacity of zero or less falls back to 4, so 0 or -3 both give 4.
		m_Wrappers = new System.Collections.Generic.List<Wrapper>(capcity > 0 ? capcity : 4);
	}

	public void Add(Wrapper wrapper)
	{
		if (wrapper != null)
		{
			m_Wrappers.Add(wrapper);
		}
	}

	public void Add (params Wrapper [] wrappers)
	{
		if (wrappers != null)
		{
			// Each element goes through Add(Wrapper), so null elements are skipped and a null
			// array is ignored.
			foreach (Wrapper wrap in wrappers)
				Add(wrap);
		}
	}

	public void AddRange(System.Collections.Generic.IEnumerable<Wrapper> wrappers)
	{
		if (wrappers != null)
		{
			// Same per-item null filtering as the params overload, for any enumerable.
			foreach (Wrapper wrap in wrappers)
				Add(wrap);
		}
	}

	public int Count
	{
		get {return m_Wrappers.Count;}
	}
}
}
