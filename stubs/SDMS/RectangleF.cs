// STAND-IN: replaces SDMS.Silverlight.Drawing.RectangleF from the outside SDMS Silverlight drawing
// library, which can't be had. It is only the return type of
// IVisualizationProcessor.MeasureStringInPixels: the rectangle of a measured string.
namespace SDMS.Silverlight.Drawing
{
    /// <summary>
    /// A rectangle in floating-point pixels: the position and size of a measured string.
    /// </summary>
    public struct RectangleF
    {
        private float m_x, m_y, m_width, m_height;

        public RectangleF(float X, float Y, float Width, float Height)
        {
            m_x = X;
            m_y = Y;
            m_width = Width;
            m_height = Height;
        }

        public float X { get { return m_x; } set { m_x = value; } }
        public float Y { get { return m_y; } set { m_y = value; } }
        public float Width { get { return m_width; } set { m_width = value; } }
        public float Height { get { return m_height; } set { m_height = value; } }
    }
}
