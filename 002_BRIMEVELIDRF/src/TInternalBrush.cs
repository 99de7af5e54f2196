/*
 * Wraps a GDI+ brush so it can be deep-copied, turned back into a drawing brush, and stored as a
 * compact binary record. Every constructor that takes a brush, and Clone, rebuild it value by
 * value through StructuralCloneGivenBrush. Path gradients are the exception: they are held as a
 * PathGradientBrushContainerAlt and become a real PathGradientBrush only when ToBrush is given a
 * path. ToArray writes a 20-byte header followed by tagged elements, one per scalar value or per
 * array item, and ends with the brush mode. FromArray checks the header and hands the record to
 * one reader per brush kind; each reader collects elements into nullable or list slots and builds
 * the brush only when its required slots were filled. Dispose releases the held brush once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using BRIMEVEL.COMMON.BinaryFormat;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Internal class representing Brush object
    /// </summary>
    public class TInternalBrush : ICloneable, ISaveable, IDisposable
    {
        /// <summary>
        /// Brush mode for internal representation
        /// </summary>
        public enum InternalBrushMode
        {
            /// <summary>
            /// Default brush mode
            /// </summary>
            Default = 0,
            /// <summary>
            /// Linear gradient with linear interpolation colors
            /// </summary>
            LinearInterpolation = 1,
            /// <summary>
            /// Linear gradient in simple mode
            /// </summary>
            LinearSimple = 2,
            /// <summary>
            /// Path gradient in simple mode
            /// </summary>
            PathSimple = 3,
            /// <summary>
            /// Texture brush
            /// </summary>
            Texture = 4,
            /// <summary>
            /// Hatch brush
            /// </summary>
            Hatch = 5
        }
        /// <summary>
        /// The held brush. For solid, texture, hatch and linear brushes it is an object built here
        /// by StructuralCloneGivenBrush, not the instance a caller passed in, so disposing it in
        /// Dispose does not touch the caller's brush. It stays null after the first two
        /// constructors until something assigns it.
        /// </summary>
        private Brush m_brush; //Internal object of this brush
        /// <summary>
        /// Besides being saved as the last element of every record, the lowest bit of this mode
        /// decides whether a linear gradient's interpolation colors are copied and saved.
        /// </summary>
        private InternalBrushMode m_ibm;//Brush mode
        /// <summary>
        /// Set by the first Dispose call so that later calls return at once.
        /// </summary>
        private bool m_IsDisposing;
        /// <summary>
        /// Default constructor
        /// </summary>
        public TInternalBrush()
        { 
            // m_brush stays null here, so ToArray returns null for such an object until a brush is
            // assigned.
            m_ibm = InternalBrushMode.Default;
        }
        /// <summary>
        /// Constructor with brush mode
        /// </summary>
        /// <param name="Mode">Internal brush mode</param>
        public TInternalBrush(InternalBrushMode Mode)
        {
            // FromArrayPathGradientContainerAlt uses this and assigns the container to m_brush
            // afterwards.
            m_ibm = Mode;
        }
        /// <summary>
        /// Constructor with concept by <see cref="TInternalBrush"/> from given brush and brush mode as form
        /// </summary>
        /// <param name="Brush">Brush object to creata from</param>
        /// <param name="Mode">Brush mode</param>
        public TInternalBrush(Brush Brush,InternalBrushMode Mode)
        {
            // The mode is stored before the brush is copied because StructuralCloneGivenBrush
            // reads m_ibm to decide whether to copy a linear gradient's interpolation colors.
            m_ibm=Mode;
            // Path gradients go into a container that ToBrush later rebuilds against a path. Every
            // other kind is rebuilt by StructuralCloneGivenBrush, and a kind it does not handle
            // leaves m_brush null. For the rebuilt kinds the argument is not kept, so the caller
            // still owns it and may dispose it, as FromArrayTexture does.
            m_brush = Brush is PathGradientBrush ? PathGradientBrushContainerAlt.FromPathGradientBrush(Brush as PathGradientBrush) : this.StructuralCloneGivenBrush(Brush) as Brush;
        }

        /// <summary>
        /// Convert this internal brush into system brush object
        /// </summary>
        /// <param name="GraphicsPath">Graphics path for decorating Path gradient brush, if null, the only graphics path will be used for decorating.</param>
        /// <returns>System brush object</returns>
        internal Brush ToBrush(GraphicsPath GraphicsPath)
        {
            // Each call returns a new brush that the caller must dispose: a container builds a
            // PathGradientBrush around the given path, and any other brush is cloned. m_brush must
            // be set before this is called.
            return m_brush is PathGradientBrushContainerAlt ? (m_brush as PathGradientBrushContainerAlt).ToPathGradientBrush(GraphicsPath) : m_brush.Clone() as Brush;
        }
        /// <summary>
        /// Builds an independent copy of B by reading its public properties and creating a new
        /// brush of the same kind, so the copy can be disposed apart from the source. It handles
        /// solid, texture, hatch, linear-gradient and container brushes; anything else, including a
        /// plain PathGradientBrush, gives null.
        /// </summary>
        private object StructuralCloneGivenBrush(Brush B)
        {
            //Solid: return new system solid brush
            if (B is SolidBrush) return new SolidBrush((B as SolidBrush).Color);
            else if (B is TextureBrush)
            {
                TextureBrush text = B as TextureBrush;
                // Image hands out a copy of the brush's bitmap, which the new brush copies again.
                TextureBrush ret;
                // The using block disposes that bitmap copy once the new brush has been built from
                // it.
                using (Image image = text.Image)
                    ret = new TextureBrush(image);
                // The six matrix elements are copied into a new Matrix, so the copy's transform is
                // its own object and matches the six-argument Matrix constructor.
                if (text.Transform != null && text.Transform.Elements != null) ret.Transform = new Matrix(text.Transform.Elements[0], text.Transform.Elements[1], text.Transform.Elements[2], text.Transform.Elements[3], text.Transform.Elements[4], text.Transform.Elements[5]);
                // The single-image TextureBrush constructor takes no wrap mode, so it is set
                // afterwards.
                ret.WrapMode = text.WrapMode;
                return ret;
            }
            else if (B is HatchBrush)
            {
                HatchBrush h= B as HatchBrush;
                // Style plus foreground and background colors fully describe a hatch brush, so
                // these three values make an exact copy.
                return new HatchBrush(h.HatchStyle, h.ForegroundColor, h.BackgroundColor);
            }
            else if (B is LinearGradientBrush)
            {
                LinearGradientBrush lin = B as LinearGradientBrush;
                // Built from the rectangle and the first two end colors with angle 0; any further
                // orientation comes only from the transform copied at the end of this branch.
                LinearGradientBrush ret = new LinearGradientBrush(lin.Rectangle, lin.LinearColors[0], lin.LinearColors[1], 0.0f);
                if (lin.Blend != null)
                {
                    // A blend is copied only when factors and positions both exist and have equal
                    // length, since a Blend pairs one position with each factor. Otherwise the new
                    // brush keeps its default blend.
                    if (lin.Blend.Factors != null && lin.Blend.Positions != null && lin.Blend.Factors.Length == lin.Blend.Positions.Length)
                    {
                        // Fresh arrays keep the copy from sharing storage with the source's Blend.
                        float[] factorArry = new float[lin.Blend.Factors.Length];
                        float[] positionArry=new float[lin.Blend.Positions.Length];
                        Array.Copy(lin.Blend.Factors, factorArry, lin.Blend.Factors.Length);
                        Array.Copy(lin.Blend.Positions, positionArry, lin.Blend.Positions.Length);
                        // A new Blend object is assigned, rather than the source's, so later
                        // changes to either brush stay separate.
                        Blend bl = new Blend();
                        bl.Factors = factorArry;
                        bl.Positions = positionArry;
                        ret.Blend = bl;
                    }
                }
                ret.GammaCorrection = lin.GammaCorrection;
                // The bitwise test passes whenever the mode's lowest bit is set: for
                // LinearInterpolation (1), and also PathSimple (3) and Hatch (5). For other modes
                // the interpolation colors are not copied and the copy keeps a plain two-color
                // gradient.
                if ((m_ibm & InternalBrushMode.LinearInterpolation) == InternalBrushMode.LinearInterpolation && lin.InterpolationColors != null)
                {
                    // Colors and positions must both exist and pair up one to one before a
                    // ColorBlend is built.
                    if (lin.InterpolationColors.Colors != null && lin.InterpolationColors.Positions != null && lin.InterpolationColors.Colors.Length == lin.InterpolationColors.Positions.Length)
                    {
                        Color[] colors = new Color[lin.InterpolationColors.Colors.Length];
                        float[] positions=new float[lin.InterpolationColors.Positions.Length];
                        Array.Copy(lin.InterpolationColors.Colors, colors, lin.InterpolationColors.Colors.Length);
                        Array.Copy(lin.InterpolationColors.Positions, positions, lin.InterpolationColors.Positions.Length);
                        ColorBlend colorBlend = new ColorBlend();
                        colorBlend.Colors = colors;
                        colorBlend.Positions=positions;
                        ret.InterpolationColors = colorBlend;
                    }
                }
                // The end colors are assigned again from a copied array after the blend and
                // interpolation settings.
                if (lin.LinearColors != null)
                {
                    Color[] colr = new Color[lin.LinearColors.Length];
                    Array.Copy(lin.LinearColors, colr, lin.LinearColors.Length);
                    ret.LinearColors = colr;
                }
                // The transform is copied element by element, as in the texture branch.
                if (lin.Transform != null && lin.Transform.Elements != null) ret.Transform = new Matrix(lin.Transform.Elements[0], lin.Transform.Elements[1], lin.Transform.Elements[2], lin.Transform.Elements[3], lin.Transform.Elements[4], lin.Transform.Elements[5]);
                ret.WrapMode = lin.WrapMode;
                return ret;
            }
            else if (B is PathGradientBrushContainerAlt) return (B as PathGradientBrushContainerAlt).Clone();
            return null;
        }
        /// <summary>
        /// Clone brush object
        /// </summary>
        /// <returns>Clone of this brush object</returns>
        public object Clone()
        {
            // The copy gets the same mode and a structural copy of the brush; a held brush of a
            // kind StructuralCloneGivenBrush does not handle becomes null in the copy.
            TInternalBrush nb = new TInternalBrush();
            nb.m_ibm = this.m_ibm;
            nb.m_brush = this.StructuralCloneGivenBrush(m_brush) as Brush;
            return nb;
        }
        #region Save and load
        /// <summary>
        /// Convert this brush object to binary array
        /// </summary>
        /// <returns>Binary array</returns>
        public byte[] ToArray()
        {
            // Each branch sizes the whole record before writing anything. GetExpectedBufferLength
            // sizes the fixed values, each repeated value adds 12 bytes, the buffer is allocated
            // once, the header goes at offset 0 and elements start at offset 20. A null or
            // unhandled m_brush returns null.
            ElementWriter ew=new ElementWriter();
            byte[] Ret=null;
            // The mode is encoded up front, counted in every branch's length, and written as the
            // last element after the type-specific ones.
            byte[] mode = BitConverter.GetBytes((int)m_ibm);
            if (m_brush is SolidBrush)
            {
                SolidBrush sld = (m_brush as SolidBrush);
                byte[] color = BitConverter.GetBytes(sld.Color.ToArgb());
                // Only the color and the mode are sized for a solid brush.
                int Length = ew.GetExpectedBufferLength(new byte[][]{color,mode});
                Ret = ew.AllocateMemory(Length ,0);
                ew.SetRunningOffset(0);
                ew.WriteHeader(Ret, (long)(InternalBrushID.Solid), Length, 0, -1, -1);
                // Elements begin after the 20-byte header that FromArray checks.
                ew.SetRunningOffset(20);
                ew.WriteDataElement(color, Ret, (long)InternalBrushParam.Color);
            }
            else if (m_brush is TextureBrush)
            {
                TextureBrush text = (m_brush as TextureBrush);
                byte[] image = null;
                using (MemoryStream ms = new MemoryStream())
                {
                    // The bitmap is stored as PNG bytes, which FromArrayTexture decodes with
                    // Image.FromStream.
                    text.Image.Save(ms, ImageFormat.Png);
                    image = ms.ToArray();
                }
                if (image == null) return null;
                byte[] wrap = BitConverter.GetBytes((int)text.WrapMode);
                int Length = ew.GetExpectedBufferLength(new byte[][] { image, wrap, mode });
                byte[][] transform = null;
                if (text.Transform != null && text.Transform.Elements != null)
                {
                    transform = new byte[text.Transform.Elements.Length][];
                    // Each transform value becomes its own 4-byte element.
                    for (int i = 0; i != text.Transform.Elements.Length; i++) transform[i] = BitConverter.GetBytes(text.Transform.Elements[i]);
                    // Each transform value costs 12 bytes, matching the reader's 4-byte id, 4-byte
                    // length and 4-byte float. A 2D matrix has six elements, so this adds 72.
                    Length += (12 * text.Transform.Elements.Length);
                }
                else transform = new byte[0][];
                Ret = ew.AllocateMemory(Length, 0);
                ew.SetRunningOffset(0);
                ew.WriteHeader(Ret, (long)InternalBrushID.Texture, Length, 0, -1, -1);
                ew.SetRunningOffset(20);
                ew.WriteDataElement(image, Ret, (long)InternalBrushParam.Texture_Image);
                ew.WriteDataElement(wrap,Ret,(long)InternalBrushParam.Texture_WrapMode);
                // Six consecutive Texture_Transform elements; the reader rebuilds the matrix only
                // if it collects exactly six.
                foreach(var t in transform) ew.WriteDataElement(t,Ret,(long)InternalBrushParam.Texture_Transform);
            }
            else if (m_brush is HatchBrush)
            {
                HatchBrush hatch = (m_brush as HatchBrush);
                // Background is written before foreground. FromArrayHatch passes them to
                // HatchBrush in reverse, matching its (style, fore, back) order.
                byte[] c1 = BitConverter.GetBytes(hatch.BackgroundColor.ToArgb());
                byte[] c2 = BitConverter.GetBytes(hatch.ForegroundColor.ToArgb());
                byte[] h = BitConverter.GetBytes((int)hatch.HatchStyle);
                int Length = ew.GetExpectedBufferLength(new byte[][] { c1, c2, h, mode });
                Ret = ew.AllocateMemory(Length, 0);
                ew.SetRunningOffset(0);
                ew.WriteHeader(Ret, (long)InternalBrushID.Hatch, Length, 0, -1, -1);
                ew.SetRunningOffset(20);
                ew.WriteDataElement(c1, Ret, (long)InternalBrushParam.Hatch_BackColor);
                ew.WriteDataElement(c2, Ret, (long)InternalBrushParam.Hatch_ForeColor);
                ew.WriteDataElement(h, Ret, (long)InternalBrushParam.Hatch_HatchStyle);
            }
            else if (m_brush is LinearGradientBrush)
            {
                LinearGradientBrush lin = m_brush as LinearGradientBrush;
                // GammaCorrection is a bool, so this payload is a single byte; the reader advances
                // by the stored length rather than assuming four.
                byte[] gr = BitConverter.GetBytes(lin.GammaCorrection);
                byte[] res1 = BitConverter.GetBytes(lin.Rectangle.X);
                byte[] res2 = BitConverter.GetBytes(lin.Rectangle.Y);
                byte[] res3 = BitConverter.GetBytes(lin.Rectangle.Width);
                byte[] res4 = BitConverter.GetBytes(lin.Rectangle.Height);
                byte[] wrap = BitConverter.GetBytes((int)lin.WrapMode);
                byte[][] colors = null;
                // The fixed values are sized here; every array below adds 12 bytes per item.
                int Length = ew.GetExpectedBufferLength(new byte[][] { gr, res1, res2, res3, res4,wrap,mode});
                if (lin.LinearColors != null)
                {
                    colors = new byte[lin.LinearColors.Length][];
                    // Each end color is stored as its 32-bit ARGB value.
                    for (int i = 0; i != lin.LinearColors.Length; i++) colors[i] = BitConverter.GetBytes(lin.LinearColors[i].ToArgb());
                    Length += (lin.LinearColors.Length * 12);
                }else colors = new byte[0][];
                byte[][] trans=null;
                if (lin.Transform != null && lin.Transform.Elements != null)
                {
                    trans=new byte[lin.Transform.Elements.Length][];
                    for (int i = 0; i != lin.Transform.Elements.Length; i++) trans[i] = BitConverter.GetBytes(lin.Transform.Elements[i]);
                    Length += (lin.Transform.Elements.Length * 12);
                }
                else trans = new byte[0][];
                byte[][] fact1, fact2,posi1,posi2;
                // This is the same lowest-bit test as in StructuralCloneGivenBrush, so
                // interpolation colors are saved under exactly the modes that copy them.
                if ((m_ibm & InternalBrushMode.LinearInterpolation) == InternalBrushMode.LinearInterpolation && lin.InterpolationColors != null)
                {
                    if (lin.InterpolationColors.Colors != null)
                    {
                        // posi1 holds the interpolation colors and posi2 their positions, one
                        // element per item. Counts are saved as they are, and only the reader
                        // checks that they match.
                        posi1 = new byte[lin.InterpolationColors.Colors.Length][];
                        for (int i = 0; i != lin.InterpolationColors.Colors.Length; i++) posi1[i] = BitConverter.GetBytes(lin.InterpolationColors.Colors[i].ToArgb());
                        Length += (lin.InterpolationColors.Colors.Length * 12);
                    }else posi1=new byte[0][];
                    if (lin.InterpolationColors.Positions != null)
                    {
                        posi2 = new byte[lin.InterpolationColors.Positions.Length][];
                        for (int i = 0; i != lin.InterpolationColors.Positions.Length; i++) posi2[i] = BitConverter.GetBytes(lin.InterpolationColors.Positions[i]);
                        Length += (lin.InterpolationColors.Positions.Length * 12);
                    }else posi2=new byte[0][];
                }
                else {posi1 = new byte[0][];  posi2 = new byte[0][];}
                if (lin.Blend != null)
                {
                    // Blend factors go to fact1 and positions to fact2, one element each.
                    if (lin.Blend.Factors != null)
                    {
                        fact1 = new byte[lin.Blend.Factors.Length][];
                        for (int i = 0; i != lin.Blend.Factors.Length; i++) fact1[i] = BitConverter.GetBytes(lin.Blend.Factors[i]);
                        Length += (lin.Blend.Factors.Length * 12);
                    }else fact1=new byte[0][];
                    if (lin.Blend.Positions != null)
                    {
                        fact2 = new byte[lin.Blend.Positions.Length][];
                        for (int i = 0; i != lin.Blend.Positions.Length; i++) fact2[i] = BitConverter.GetBytes(lin.Blend.Positions[i]);
                        Length += (lin.Blend.Positions.Length * 12);
                    }else fact2=new byte[0][];
                }
                else {fact1 = new byte[0][];fact2 = new byte[0][];}
                Ret = ew.AllocateMemory(Length, 0);
                ew.SetRunningOffset(0);
                // The header carries the linear-gradient id and the total length computed above.
                ew.WriteHeader(Ret, (long)InternalBrushID.LinearGradient, Length, 0, -1, -1);
                ew.SetRunningOffset(20);
                // Write order matters to the reader: rectangle X, Y, Width and Height must arrive
                // in this order, because each later part is accepted only after the earlier ones.
                ew.WriteDataElement(gr, Ret, (long)InternalBrushParam.LinearGradient_GammaCorrection);
                ew.WriteDataElement(res1, Ret, (long)InternalBrushParam.LinearGradient_Rectangle_X);
                ew.WriteDataElement(res2, Ret, (long)InternalBrushParam.LinearGradient_Rectangle_Y);
                ew.WriteDataElement(res3, Ret,(long) InternalBrushParam.LinearGradient_Rectangle_Width);
                ew.WriteDataElement(res4, Ret, (long)InternalBrushParam.LinearGradient_Rectangle_Height);
                ew.WriteDataElement(wrap, Ret, (long)InternalBrushParam.LinearGradient_WrapMode);
                // The end colors; the reader builds a brush only if it finds exactly two.
                foreach (var c in colors) ew.WriteDataElement(c, Ret, (long)InternalBrushParam.LinearGradient_Color);
                foreach (var t in trans) ew.WriteDataElement(t, Ret, (long)InternalBrushParam.LinearGradient_Transform);
                foreach (var f in fact1) ew.WriteDataElement(f, Ret, (long)InternalBrushParam.LinearGradient_Blend_Factor);
                foreach (var p in fact2) ew.WriteDataElement(p, Ret, (long)InternalBrushParam.LinearGradient_Blend_Position);
                foreach (var pc in posi1) ew.WriteDataElement(pc, Ret, (long)InternalBrushParam.LinearGradient_ColorInterpolation_Color);
                foreach (var pp in posi2) ew.WriteDataElement(pp, Ret, (long)InternalBrushParam.LinearGradient_ColorInterpolation_Position);
            }
            else if (m_brush is PathGradientBrushContainerAlt)
            {
                PathGradientBrushContainerAlt path = m_brush as PathGradientBrushContainerAlt;
                // The container is saved with the same set of values and element ids as the
                // PathGradientBrush branch below.
                byte[] cc = BitConverter.GetBytes(path.CenterColor.ToArgb());
                byte[] p1 = BitConverter.GetBytes(path.CenterPoint.X);
                byte[] p2 = BitConverter.GetBytes(path.CenterPoint.Y);
                byte[] f1 = BitConverter.GetBytes(path.FocusScales.X);
                byte[] f2 = BitConverter.GetBytes(path.FocusScales.Y);
                byte[] wrap = BitConverter.GetBytes((int)path.WrapMode);
                byte[][] sur = null;
                // Center color, the two halves of the center point, the two focus scales, wrap
                // mode and mode are sized here; arrays add 12 bytes per item.
                int Length = ew.GetExpectedBufferLength(new byte[][] { cc, p1, p2, f1, f2, wrap,mode });
                if (path.SurroundColors != null)
                {
                    sur = new byte[path.SurroundColors.Length][];
                    // Each surround color is one ARGB element.
                    for (int i = 0; i != path.SurroundColors.Length; i++) sur[i] = BitConverter.GetBytes(path.SurroundColors[i].ToArgb());
                    Length += (12 * path.SurroundColors.Length);
                }else sur = new byte[0][];
                byte[][] trans = null;
                if (path.Transform != null && path.Transform.Elements != null)
                {
                    trans=new byte[path.Transform.Elements.Length][];
                    for (int i = 0; i != path.Transform.Elements.Length; i++) trans[i] = BitConverter.GetBytes(path.Transform.Elements[i]);
                    Length += (12 * path.Transform.Elements.Length);
                }else trans=new byte[0][];
                byte[][] fact1, fact2, posi1, posi2;
                if (path.Blend != null)
                {
                    if (path.Blend.Factors != null)
                    {
                        fact1 = new byte[path.Blend.Factors.Length][];
                        for (int i = 0; i != path.Blend.Factors.Length; i++) fact1[i] = BitConverter.GetBytes(path.Blend.Factors[i]);
                        Length += (12 * path.Blend.Factors.Length);
                    }else fact1 = new byte[0][];
                    if (path.Blend.Positions != null)
                    {
                        fact2 = new byte[path.Blend.Positions.Length][];
                        for (int i = 0; i != path.Blend.Positions.Length; i++) fact2[i] = BitConverter.GetBytes(path.Blend.Positions[i]);
                        Length += (12 * path.Blend.Positions.Length);
                    }else fact2 = new byte[0][];
                }
                else { fact1 = new byte[0][]; fact2 = new byte[0][]; }
                // Interpolation colors are saved whenever they exist, whatever the mode; only the
                // linear branch checks the mode bit.
                if (path.InterpolationColors != null)
                {
                    if (path.InterpolationColors.Colors != null)
                    {
                        posi1 = new byte[path.InterpolationColors.Colors.Length][];
                        for (int i = 0; i != path.InterpolationColors.Colors.Length; i++) posi1[i] = BitConverter.GetBytes(path.InterpolationColors.Colors[i].ToArgb());
                        Length += (12 * path.InterpolationColors.Colors.Length);
                    }else posi1 = new byte[0][];
                    if (path.InterpolationColors.Positions != null)
                    {
                        posi2 = new byte[path.InterpolationColors.Positions.Length][];
                        for (int i = 0; i != path.InterpolationColors.Positions.Length; i++) posi2[i] = BitConverter.GetBytes(path.InterpolationColors.Positions[i]);
                        Length += (12 * path.InterpolationColors.Positions.Length);
                    }else posi2 = new byte[0][];
                }
                else { posi1 = new byte[0][]; posi2 = new byte[0][]; }

                Ret=ew.AllocateMemory(Length,0);
                ew.SetRunningOffset(0);
                // Header id for a path-gradient record.
                ew.WriteHeader(Ret, (long)InternalBrushID.PathGradientContainerAlt, Length, 0, -1, -1);
                ew.SetRunningOffset(20);
                ew.WriteDataElement(cc, Ret, (long)InternalBrushParam.PathGradientAlt_CenterColor);
                ew.WriteDataElement(p1, Ret, (long)InternalBrushParam.PathGradientAlt_CenterPoint_1);
                ew.WriteDataElement(p2, Ret, (long)InternalBrushParam.PathGradientAlt_CenterPoint_2);
                ew.WriteDataElement(f1, Ret, (long)InternalBrushParam.PathGradientAlt_FocusScales_1);
                ew.WriteDataElement(f2, Ret, (long)InternalBrushParam.PathGradientAlt_FocusScales_2);
                ew.WriteDataElement(wrap, Ret, (long)InternalBrushParam.PathGradientAlt_WrapMode);
                // Array elements follow the scalars; the reader tells them apart only by element
                // id.
                foreach (var s in sur) ew.WriteDataElement(s, Ret, (long)InternalBrushParam.PathGradientAlt_Surround);
                foreach (var a in trans) ew.WriteDataElement(a, Ret, (long)InternalBrushParam.PathGradientAlt_Transform);
                foreach (var f in fact1) ew.WriteDataElement(f, Ret, (long)InternalBrushParam.PathGradientAlt_Blend_Factors);
                foreach (var f in fact2) ew.WriteDataElement(f, Ret, (long)InternalBrushParam.PathGradientAlt_Blend_Positions);
                foreach (var c in posi1) ew.WriteDataElement(c, Ret, (long)InternalBrushParam.PathGradientAlt_ColorInterpolation_Colors);
                foreach (var p in posi2) ew.WriteDataElement(p, Ret, (long)InternalBrushParam.PathGradientAlt_ColorInterpolation_Positions);
            }
            else if (m_brush is PathGradientBrush)
            {
                // A plain PathGradientBrush is written with the container's header id and element
                // ids, so FromArray reads it back as a PathGradientBrushContainerAlt rather than
                // as a PathGradientBrush.
                PathGradientBrush path = m_brush as PathGradientBrush;
                byte[] cc = BitConverter.GetBytes(path.CenterColor.ToArgb());
                byte[] p1 = BitConverter.GetBytes(path.CenterPoint.X);
                byte[] p2 = BitConverter.GetBytes(path.CenterPoint.Y);
                byte[] f1 = BitConverter.GetBytes(path.FocusScales.X);
                byte[] f2 = BitConverter.GetBytes(path.FocusScales.Y);
                byte[] wrap = BitConverter.GetBytes((int)path.WrapMode);
                byte[][] sur = null;
                int Length = ew.GetExpectedBufferLength(new byte[][] { cc, p1, p2, f1, f2, wrap, mode });
                if (path.SurroundColors != null)
                {
                    sur = new byte[path.SurroundColors.Length][];
                    for (int i = 0; i != path.SurroundColors.Length; i++) sur[i] = BitConverter.GetBytes(path.SurroundColors[i].ToArgb());
                    Length += (12 * path.SurroundColors.Length);
                }else sur = new byte[0][];
                byte[][] trans = null;
                if (path.Transform != null && path.Transform.Elements != null)
                {
                    trans = new byte[path.Transform.Elements.Length][];
                    for (int i = 0; i != path.Transform.Elements.Length; i++) trans[i] = BitConverter.GetBytes(path.Transform.Elements[i]);
                    Length += (12 * path.Transform.Elements.Length);
                }else trans=new byte[0][];
                byte[][] fact1, fact2, posi1, posi2;
                if (path.Blend != null)
                {
                    if (path.Blend.Factors != null)
                    {
                        fact1 = new byte[path.Blend.Factors.Length][];
                        for (int i = 0; i != path.Blend.Factors.Length; i++) fact1[i] = BitConverter.GetBytes(path.Blend.Factors[i]);
                        Length += (12 * path.Blend.Factors.Length);
                    }else fact1=new byte[0][];
                    if (path.Blend.Positions != null)
                    {
                        fact2 = new byte[path.Blend.Positions.Length][];
                        for (int i = 0; i != path.Blend.Positions.Length; i++) fact2[i] = BitConverter.GetBytes(path.Blend.Positions[i]);
                        Length += (12 * path.Blend.Positions.Length);
                    }else fact2=new byte[0][];
                }
                else { fact1 = new byte[0][]; fact2 = new byte[0][]; }
                if (path.InterpolationColors != null)
                {
                    if (path.InterpolationColors.Colors != null)
                    {
                        posi1 = new byte[path.InterpolationColors.Colors.Length][];
                        for (int i = 0; i != path.InterpolationColors.Colors.Length; i++) posi1[i] = BitConverter.GetBytes(path.InterpolationColors.Colors[i].ToArgb());
                        Length += (12 * path.InterpolationColors.Colors.Length);
                    }else posi1=new byte[0][];
                    if (path.InterpolationColors.Positions != null)
                    {
                        posi2 = new byte[path.InterpolationColors.Positions.Length][];
                        for (int i = 0; i != path.InterpolationColors.Positions.Length; i++) posi2[i] = BitConverter.GetBytes(path.InterpolationColors.Positions[i]);
                        Length += (12 * path.InterpolationColors.Positions.Length);
                    }else posi2=new byte[0][];
                }
                else { posi1 = new byte[0][]; posi2 = new byte[0][]; }

                Ret = ew.AllocateMemory(Length, 0);
                ew.SetRunningOffset(0);
                // Same id as the container branch, because there is no separate record type for a
                // plain path gradient.
                ew.WriteHeader(Ret, (long)InternalBrushID.PathGradientContainerAlt, Length, 0, -1, -1);
                ew.SetRunningOffset(20);
                ew.WriteDataElement(cc, Ret, (long)InternalBrushParam.PathGradientAlt_CenterColor);
                ew.WriteDataElement(p1, Ret, (long)InternalBrushParam.PathGradientAlt_CenterPoint_1);
                ew.WriteDataElement(p2, Ret, (long)InternalBrushParam.PathGradientAlt_CenterPoint_2);
                ew.WriteDataElement(f1, Ret, (long)InternalBrushParam.PathGradientAlt_FocusScales_1);
                ew.WriteDataElement(f2, Ret, (long)InternalBrushParam.PathGradientAlt_FocusScales_2);
                ew.WriteDataElement(wrap, Ret, (long)InternalBrushParam.PathGradientAlt_WrapMode);
                foreach (var s in sur) ew.WriteDataElement(s, Ret, (long)InternalBrushParam.PathGradientAlt_Surround);
                foreach (var a in trans) ew.WriteDataElement(a, Ret, (long)InternalBrushParam.PathGradientAlt_Transform);
                foreach (var f in fact1) ew.WriteDataElement(f, Ret, (long)InternalBrushParam.PathGradientAlt_Blend_Factors);
                foreach (var f in fact2) ew.WriteDataElement(f, Ret, (long)InternalBrushParam.PathGradientAlt_Blend_Positions);
                foreach (var c in posi1) ew.WriteDataElement(c, Ret, (long)InternalBrushParam.PathGradientAlt_ColorInterpolation_Colors);
                foreach (var p in posi2) ew.WriteDataElement(p, Ret, (long)InternalBrushParam.PathGradientAlt_ColorInterpolation_Positions);
            }
            else return Ret;
            // Every encoded brush ends with its mode element, written at the writer's running
            // offset after the type-specific elements.
            ew.WriteDataElement(mode, Ret, (long)InternalBrushParam.BrushMode);
            return Ret;
        }
        /// <summary>
        /// Convert from array to TInternalBrush
        /// </summary>
        /// <param name="Buffer">Buffer from which data will be written</param>
        /// <param name="BinRes">Meta file resouce object</param>
        /// <returns>Brush parsed</returns>
        internal static TInternalBrush FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
        {
            // Treats the whole buffer as one record starting at offset 0.
            return FromArray(Buffer, BinRes, 0, Buffer.Length);
        }
        /// <summary>
        /// Convert from array to TInternalBrush
        /// </summary>
        /// <param name="Buffer">Buffer from which data will be written</param>
        /// <param name="BinRes">Meta file resouce object</param>
        /// <param name="Start">Start index of buffer</param>
        /// <param name="Count">Number of bytes in the buffer</param>
        /// <returns>Brush parsed</returns>
        internal static TInternalBrush FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            // A full 20-byte header must fit from Start, and Count must cover it. With a 30-byte
            // buffer, Start 10 is accepted and Start 11 is rejected.
            if (!(Buffer != null && Count >= 20 && Start >= 0 && Start <= Buffer.Length - 20)) return null;
            int id = BitConverter.ToInt32(Buffer, Start);
            // Both bits of the mask must be set in the id; a record lacking either is refused
            // before dispatch.
            if ((id & 0x20000001) != 0x20000001) return null;
            // The header stores a length twice, at offsets 12 and 16; if the two copies differ,
            // the record is rejected.
            int Length = BitConverter.ToInt32(Buffer, Start + 12);
            int Length2 = BitConverter.ToInt32(Buffer, Start + 16);
            if (Length != Length2) return null;
            // The full id selects the reader; an id that passes the mask but matches no brush kind
            // gives null.
            switch (id)
            {
                case (int)InternalBrushID.Solid: return FromArraySolid(Buffer, BinRes, Start, Count);
                case (int)InternalBrushID.Texture: return FromArrayTexture(Buffer, BinRes, Start, Count);
                case (int)InternalBrushID.Hatch: return FromArrayHatch(Buffer, BinRes, Start, Count);
                case (int)InternalBrushID.LinearGradient: return FromArrayLinearGradient(Buffer, BinRes, Start, Count);
                case (int)InternalBrushID.PathGradientContainerAlt: return FromArrayPathGradientContainerAlt(Buffer, BinRes, Start, Count);
                default: return null;
            }
        }
        /// <summary>
        /// Returns the index just past this record's elements, which each reader uses as its scan
        /// limit. It is Start + 20 + the payload length stored at offset 4, clipped to both Start +
        /// Count and the buffer's end. Example: Start 100, payload 40, Count 200 and a 250-byte
        /// buffer give min(160, 250) = 160.
        /// </summary>
        private static int GetRecordEnd(byte[] Buffer, int Start, int Count)
        {
            // For arguments that cannot hold a header it returns Start, which lies 20 below the
            // first element, so the reader's loop never runs.
            if (Buffer == null || Start < 0 || Count < 20 || Start > Buffer.Length - 20) return Start;
            // The sum is computed in long so a large stored length cannot overflow int before
            // clipping. A negative stored length puts the end below Start + 20, which again skips
            // the loop.
            long end = (long)Start + 20 + BitConverter.ToInt32(Buffer, Start + 4);
            long limit = Math.Min((long)Start + Count, (long)Buffer.Length);
            return (int)Math.Min(end, limit);
        }
        /// <summary>
        /// Reads a solid-brush record. Like the other readers, it walks elements made of a 4-byte
        /// id, a 4-byte payload length and the payload. It stops at the record end, at an id of 0,
        /// or at a length that runs past the end; a later duplicate of a single-valued element
        /// overwrites the earlier one.
        /// </summary>
        internal static TInternalBrush FromArraySolid(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            int MaxIndex = GetRecordEnd(Buffer, Start, Count);
            Color? col=null;
            InternalBrushMode? ibm=null;
            int vals = Start + 20;
            // At least 8 bytes must remain for an element header.
            while (MaxIndex - vals >= 8)
            {
                int cnt = 0;
                int id=BitConverter.ToInt32(Buffer,vals);
                int len = BitConverter.ToInt32(Buffer, vals + 4);
                // A negative length, or one reaching past MaxIndex, ends the scan and keeps
                // whatever was read so far.
                if (len < 0 || len > MaxIndex - vals - 8) break;
                bool Break = false;
                switch (id)
                {
                    case 0: Break=true;break;
                    case (int)InternalBrushParam.Color:
                        // cnt takes the payload length so the step below skips this element; a
                        // zero length records nothing and advances only past the 8-byte header.
                        if((cnt=BitConverter.ToInt32(Buffer,vals+4))!=0)col=Color.FromArgb(BitConverter.ToInt32(Buffer,vals+8));
                        break;
                    case (int)InternalBrushParam.BrushMode:
                        if((cnt=BitConverter.ToInt32(Buffer,vals+4))!=0)ibm=(InternalBrushMode)(BitConverter.ToInt32(Buffer,vals+8));
                        break;
                    // Unknown ids are skipped by their stated length, so records with extra
                    // elements still parse.
                    default:cnt=BitConverter.ToInt32(Buffer,vals+4);break;
                }
                if (Break) break;
                else vals += (cnt + 8);
            }
            // Without a color the result is null. A color without a mode element makes ibm.Value
            // throw InvalidOperationException; records from ToArray always end with a mode
            // element.
            if (col != null) return new TInternalBrush(new SolidBrush(col.Value),ibm.Value);
            else return null;
        }
        /// <summary>
        /// Reads a texture record: PNG image, wrap mode, transform values and brush mode, in any
        /// order.
        /// </summary>
        internal static TInternalBrush FromArrayTexture(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            int MaxIndex = GetRecordEnd(Buffer, Start, Count);
            Image img=null;
            WrapMode? wrp=null;
            List<float> trans=new List<float>();
            InternalBrushMode? ibm=null;
            int vals = Start + 20;
            while (MaxIndex - vals >= 8)
            {
                int cnt = 0;
                int id = BitConverter.ToInt32(Buffer, vals);
                int len = BitConverter.ToInt32(Buffer, vals + 4);
                if (len < 0 || len > MaxIndex - vals - 8) break;
                bool Break = false;
                switch (id)
                {
                    case 0: Break = true; break;
                    case (int)InternalBrushParam.Texture_Image:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0)
                        {
                            // The stream reads the payload slice of Buffer in place, starting past
                            // the element header.
                            MemoryStream ms=new MemoryStream(Buffer,vals+8,cnt);
                            img = Image.FromStream(ms);
                        }
                        break;
                    case (int)InternalBrushParam.Texture_WrapMode:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) wrp = (WrapMode)(BitConverter.ToInt32(Buffer, vals + 8));
                        break;
                    case (int)InternalBrushParam.Texture_Transform:
                        // Each transform element appends one float, so their order of appearance
                        // is the matrix order.
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) trans.Add(BitConverter.ToSingle(Buffer, vals + 8));
                        break;
                    case (int)InternalBrushParam.BrushMode:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) ibm = (InternalBrushMode)(BitConverter.ToInt32(Buffer, vals + 8));
                        break;
                    default: cnt = BitConverter.ToInt32(Buffer, vals + 4); break;
                }
                if (Break) break;
                else vals += (cnt + 8);
            }
            // Both the image and the wrap mode are required; a texture record missing either gives
            // null.
            if (img != null && wrp != null)
            {
                // The decoded image and the temporary TextureBrush are both disposed on exit,
                // because the constructor keeps a structural copy of tb rather than tb itself.
                using (img)
                using (TextureBrush tb = new TextureBrush(img, wrp.Value))
                {
                    // The transform is applied only when exactly six values were read; any other
                    // count leaves the brush's default transform.
                    if (trans.Count == 6) tb.Transform = new Matrix(trans[0], trans[1], trans[2], trans[3], trans[4], trans[5]);
                    return new TInternalBrush(tb,ibm.Value);
                }
            }
            else return null;
        }        
        /// <summary>
        /// Reads a hatch record; the style and both colors are required.
        /// </summary>
        internal static TInternalBrush FromArrayHatch(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            int MaxIndex = GetRecordEnd(Buffer, Start, Count);
            Color? col1=null;Color? col2=null;
            HatchStyle? ht=null;InternalBrushMode? ibm=null;
            int vals = Start + 20;
            while (MaxIndex - vals >= 8)
            {
                int cnt = 0;
                int id = BitConverter.ToInt32(Buffer, vals);
                int len = BitConverter.ToInt32(Buffer, vals + 4);
                if (len < 0 || len > MaxIndex - vals - 8) break;
                bool Break = false;
                switch (id)
                {
                    case 0: Break = true; break;
                    case (int)InternalBrushParam.Hatch_BackColor:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) col1 = Color.FromArgb(BitConverter.ToInt32(Buffer, vals + 8));
                        break;
                    case (int)InternalBrushParam.Hatch_ForeColor:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) col2 = Color.FromArgb(BitConverter.ToInt32(Buffer, vals + 8));
                        break;
                    case (int)InternalBrushParam.Hatch_HatchStyle:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) ht = (HatchStyle)BitConverter.ToInt32(Buffer, vals + 8);
                        break;
                    case (int)InternalBrushParam.BrushMode:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) ibm = (InternalBrushMode)(BitConverter.ToInt32(Buffer, vals + 8));
                        break;
                    default: cnt = BitConverter.ToInt32(Buffer, vals + 4); break;
                }
                if (Break) break;
                else vals += (cnt + 8);
            }
            // col2 (foreground) and col1 (background) follow HatchBrush's (style, fore, back)
            // order. As in the solid reader, a missing mode makes ibm.Value throw.
            return (col1 != null && col2 != null && ht != null) ? new TInternalBrush(new HatchBrush(ht.Value, col2.Value, col1.Value),ibm.Value) : null;
        }
        /// <summary>
        /// Reads a linear-gradient record. The four rectangle parts arrive as separate elements and
        /// are assembled step by step in rcx, rcy, rcw and finally rc.
        /// </summary>
        internal static TInternalBrush FromArrayLinearGradient(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            int MaxIndex = GetRecordEnd(Buffer, Start, Count);
            bool? cor = null;RectangleF? rc = null; WrapMode? mode = null;
            List<Color> colr = new List<Color>();
            List<float> trans = new List<float>();
            List<float> bf1 = new List<float>();
            List<float> bf2 = new List<float>();
            List<Color> int1 = new List<Color>();
            List<float> int2 = new List<float>();
            InternalBrushMode? ibm=null;
            float? rcx=null;float? rcy=null;float? rcw=null;
            int vals = Start + 20;
            while (MaxIndex - vals >= 8)
            {
                int cnt = 0;
                int id = BitConverter.ToInt32(Buffer, vals);
                int len = BitConverter.ToInt32(Buffer, vals + 4);
                if (len < 0 || len > MaxIndex - vals - 8) break;
                bool Break = false;
                switch (id)
                {
                    case 0: Break = true; break;
                    case (int)InternalBrushParam.LinearGradient_GammaCorrection:
                        // The gamma payload is the one byte ToArray wrote, read as a bool.
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) cor = BitConverter.ToBoolean(Buffer, vals + 8);
                        break;
                    case (int)InternalBrushParam.LinearGradient_Rectangle_X:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) rcx=BitConverter.ToSingle(Buffer,vals+8);
                        break;
                    case (int)InternalBrushParam.LinearGradient_Rectangle_Y:
                        // Y is kept only if X was already seen, and Width and Height follow the
                        // same chain. A Height that arrives before the others leaves rc null, and
                        // the record gives null.
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0&& rcx!=null) rcy = BitConverter.ToSingle(Buffer,vals+8);
                        break;
                    case (int)InternalBrushParam.LinearGradient_Rectangle_Width:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0&& rcx!=null&&rcy!=null) rcw = BitConverter.ToSingle(Buffer,vals+8);
                        break;
                    case (int)InternalBrushParam.LinearGradient_Rectangle_Height:
                        // The Height element completes the rectangle from the three stored parts
                        // and its own value.
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0&& rcx!=null&&rcy!=null&&rcw!=null) rc = new RectangleF(Convert.ToSingle(rcx), Convert.ToSingle(rcy), Convert.ToSingle(rcw), BitConverter.ToSingle(Buffer, vals + 8));
                        break;
                    case (int)InternalBrushParam.LinearGradient_WrapMode:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) mode = (WrapMode)BitConverter.ToInt32(Buffer, vals + 8);
                        break;
                    case (int)InternalBrushParam.LinearGradient_Color:
                        // End colors are collected in order; the first becomes the start color and
                        // the second the end color.
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) colr.Add(Color.FromArgb(BitConverter.ToInt32(Buffer, vals + 8)));
                        break;
                    case (int)InternalBrushParam.LinearGradient_Transform:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) trans.Add(BitConverter.ToSingle(Buffer, vals + 8));
                        break;
                    case (int)InternalBrushParam.LinearGradient_Blend_Factor:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) bf1.Add(BitConverter.ToSingle(Buffer, vals + 8));
                        break;
                    case (int)InternalBrushParam.LinearGradient_Blend_Position:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) bf2.Add(BitConverter.ToSingle(Buffer, vals + 8));
                        break;
                    case (int)InternalBrushParam.LinearGradient_ColorInterpolation_Color:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) int1.Add(Color.FromArgb(BitConverter.ToInt32(Buffer, vals + 8)));
                        break;
                    case (int)InternalBrushParam.LinearGradient_ColorInterpolation_Position:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) int2.Add(BitConverter.ToSingle(Buffer, vals + 8));
                        break;
                    case (int)InternalBrushParam.BrushMode:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) ibm = (InternalBrushMode)(BitConverter.ToInt32(Buffer, vals + 8));
                        break;
                    default: cnt = BitConverter.ToInt32(Buffer, vals + 4); break;
                }
                if (Break) break;
                else vals += (cnt + 8);
            }
            // A brush is built only with gamma, rectangle, wrap mode and exactly two end colors;
            // for example, a record with three LinearGradient_Color elements gives null.
            if (cor != null && rc != null && mode != null && colr.Count == 2)
            {
                // Angle 0, as in StructuralCloneGivenBrush; the saved transform supplies any
                // further orientation.
                LinearGradientBrush lin = new LinearGradientBrush(rc.Value, colr[0], colr[1], 0.0f);
                lin.WrapMode = mode.Value;
                lin.GammaCorrection = cor.Value;
                // As in the texture reader, only exactly six values form a matrix.
                if (trans.Count == 6) lin.Transform = new Matrix(trans[0], trans[1], trans[2], trans[3], trans[4], trans[5]);
                // A blend is applied only when both lists are non-empty and equal in length;
                // otherwise the brush keeps its default.
                if (bf1.Count != 0 && bf1.Count == bf2.Count)
                {
                    Blend bl = new Blend();
                    bl.Factors = bf1.ToArray();
                    bl.Positions = bf2.ToArray();
                    lin.Blend = bl;
                }
                // Interpolation colors are applied whenever both lists are non-empty and match,
                // whatever mode was read.
                if (int1.Count != 0 && int1.Count == int2.Count)
                {
                    ColorBlend cb = new ColorBlend();
                    cb.Colors = int1.ToArray();
                    cb.Positions = int2.ToArray();
                    lin.InterpolationColors = cb;
                }
                // The constructor stores a structural copy of lin, which again checks the mode's
                // lowest bit, so interpolation colors survive only under modes 1, 3 and 5.
                return new TInternalBrush(lin,ibm.Value);
            }
            else return null;
        }
        /// <summary>
        /// Reads a path-gradient record into a PathGradientBrushContainerAlt. Unlike the other
        /// readers it has no null result: it fills whichever values are present and leaves the rest
        /// at the container's defaults.
        /// </summary>
        internal static TInternalBrush FromArrayPathGradientContainerAlt(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            int MaxIndex = GetRecordEnd(Buffer, Start, Count);
            Color? c1 = null; PointF? p1 = null; PointF? p2 = null; WrapMode? wrap = null;
            List<Color> sur = new List<Color>();
            List<float> trans = new List<float>();
            List<float> f1 = new List<float>();
            List<float> f2 = new List<float>();
            List<Color> co1 = new List<Color>();
            List<float> co2 = new List<float>();
            InternalBrushMode? ibm = null;
            float? f11 = null; float? f12 = null;
            TInternalBrush ret = null; PathGradientBrushContainerAlt path = null;
            int vals = Start + 20;
            while (MaxIndex - vals >= 8)
            {
                int cnt = 0;
                int id = BitConverter.ToInt32(Buffer, vals);
                int len = BitConverter.ToInt32(Buffer, vals + 4);
                if (len < 0 || len > MaxIndex - vals - 8) break;
                bool Break = false;
                switch (id)
                {
                    case 0: Break = true; break;
                    case (int)InternalBrushParam.PathGradientAlt_CenterColor:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) c1 = Color.FromArgb(BitConverter.ToInt32(Buffer, vals + 8));
                        break;
                    case (int)InternalBrushParam.PathGradientAlt_CenterPoint_1:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) f11 = BitConverter.ToSingle(Buffer, vals + 8);
                        break;
                    case (int)InternalBrushParam.PathGradientAlt_CenterPoint_2:
                        // The center point and the focus scales are each stored as two elements.
                        // The second half is used only after the first has been read into f11 or
                        // f12.
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0 && f11 != null) p1 = new PointF(f11.Value, BitConverter.ToSingle(Buffer, vals + 8));
                        break;
                    case (int)InternalBrushParam.PathGradientAlt_FocusScales_1:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) f12 = BitConverter.ToSingle(Buffer, vals + 8);
                        break;
                    case (int)InternalBrushParam.PathGradientAlt_FocusScales_2:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0 && f12 != null) p2 = new PointF(f12.Value, BitConverter.ToSingle(Buffer, vals + 8));
                        break;
                    case (int)InternalBrushParam.PathGradientAlt_WrapMode:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) wrap = (WrapMode)BitConverter.ToInt32(Buffer, vals + 8);
                        break;
                    case (int)InternalBrushParam.PathGradientAlt_Surround:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) sur.Add(Color.FromArgb(BitConverter.ToInt32(Buffer, vals + 8)));
                        break;
                    case (int)InternalBrushParam.PathGradientAlt_Transform:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) trans.Add(BitConverter.ToSingle(Buffer, vals + 8));
                        break;
                    case (int)InternalBrushParam.PathGradientAlt_Blend_Factors:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) f1.Add(BitConverter.ToSingle(Buffer, vals + 8));
                        break;
                    case (int)InternalBrushParam.PathGradientAlt_Blend_Positions:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) f2.Add(BitConverter.ToSingle(Buffer, vals + 8));
                        break;
                    case (int)InternalBrushParam.PathGradientAlt_ColorInterpolation_Colors:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) co1.Add(Color.FromArgb(BitConverter.ToInt32(Buffer, vals + 8)));
                        break;
                    case (int)InternalBrushParam.PathGradientAlt_ColorInterpolation_Positions:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) co2.Add(BitConverter.ToSingle(Buffer, vals + 8));
                        break;
                    case (int)InternalBrushParam.BrushMode:
                        if ((cnt = BitConverter.ToInt32(Buffer, vals + 4)) != 0) ibm = (InternalBrushMode)(BitConverter.ToInt32(Buffer, vals + 8));
                        break;
                    default: cnt = BitConverter.ToInt32(Buffer, vals + 4); break;
                }
                if (Break) break;
                else vals += (cnt + 8);
            }
            // Mode and wrap mode are required here: a record missing either makes .Value throw
            // InvalidOperationException, while every other value is optional.
            ret = new TInternalBrush(ibm.Value);
            path = new PathGradientBrushContainerAlt();
            path.WrapMode = wrap.Value;
            if (c1 != null) path.CenterColor=c1.Value;
            // Center point and focus scales are set only when both halves were read in order.
            if (p1 != null) path.CenterPoint=p1.Value;
            if(p2!=null) path.FocusScales=p2.Value;
            if(trans.Count==6) path.Transform=new Matrix(trans[0],trans[1],trans[2],trans[3],trans[4],trans[5]);
            // Surround colors are always assigned, as an empty array when none were read.
            path.SurroundColors=sur.ToArray();
            // Blend and interpolation colors follow the same non-empty, equal-count rule as the
            // linear reader.
            if (f1.Count != 0 && f1.Count == f2.Count)
            {
                path.Blend = new Blend();
                path.Blend.Factors = f1.ToArray();
                path.Blend.Positions = f2.ToArray();
            }
            if (co1.Count != 0 && co1.Count == co2.Count)
            {
                path.InterpolationColors = new ColorBlend();
                path.InterpolationColors.Colors = co1.ToArray();
                path.InterpolationColors.Positions = co2.ToArray();
            }
            // The container is assigned directly rather than through the brush constructor, so it
            // is neither converted nor copied.
            ret.m_brush = path;
            return ret;
        }
        #endregion
        /// <summary>
        /// Dispose this object
        /// </summary>
        public void Dispose()
        {
            // A second call returns at once.
            if(m_IsDisposing) return;
            try
            {
                // The flag is set before disposing, so later calls skip even if this one throws;
                // any exception from the brush is swallowed.
                m_IsDisposing=true;
                if(m_brush!=null)m_brush.Dispose();
            }
            catch{}
        }
    }
}
