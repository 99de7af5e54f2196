using System;

namespace FlowChartGraphics
{
    #region Vector

    /// <summary>
    /// A 2-D vector, used for the arrowhead geometry.
    /// </summary>
    public struct Vector
    {
        private readonly float m_X;
        private readonly float m_Y;

        /// <summary>
        /// Vector (x, y).
        /// </summary>
        public Vector(float x, float y)
        {
            m_X = x;
            m_Y = y;
        }

        /// <summary>
        /// Component 0 (x) or 1 (y).
        /// </summary>
        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return m_X;
                    case 1: return m_Y;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Euclidean length.
        /// </summary>
        public float Length
        {
            get { return (float)Math.Sqrt(m_X * m_X + m_Y * m_Y); }
        }
    }

    #endregion
}
