using System;
using System.Collections.Generic;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Eine Berechnungsklasse für die GraphicsEngi
    /// </summary>
    public class GraphicsState : ICloneable, IDisposable
    {
        private float m_lineWidth;
        private float m_miterLimit;
        private System.Drawing.Drawing2D.LineJoin m_lineJoin;
        private float[] m_dashPattern;
        private float m_dashOffset;
        private System.Drawing.Region m_clippingRegion;


        private bool m_IsDisposing;

        /// <summary>
        /// Erzeugt eine neue Instanz der GraphicsState-Klasse.
        /// </summary>
        private GraphicsState()
        {
            m_miterLimit = 10.0f;
        }

        /// <summary>
        /// Initialisiere die Klasse GraphicsState.
        /// </summary>
        public GraphicsState(int PageWidth, int PageHeight)
        {
            ClippingRegionReset(PageWidth, PageHeight);
        }
        /// <summary>
        /// Überschneidet den aktuellen ClippingRegion mit der als Argum
        /// </summary>
        public void IntersectClippingRegion(
            System.Drawing.Drawing2D.GraphicsPath Path)
        {
            m_clippingRegion.Intersect(Path);
        }

        public void ClippingRegionReset(int PageWidth, int PageHeight)
        {
            m_clippingRegion = new System.Drawing.Region(
                                 new System.Drawing.Rectangle(0, 0,
                                 PageWidth, PageHeight));
        }

        public object Clone()
        {
            GraphicsState _State = new GraphicsState();
            _State.LineWidth = this.m_lineWidth;
            _State.MiterLimit = this.m_miterLimit;
            _State.LineJoin = this.m_lineJoin;
            if (this.m_dashPattern != null)
            {
                _State.DashPattern = new Single[this.m_dashPattern.Length];
                this.m_dashPattern.CopyTo(_State.DashPattern, 0);
            }
            _State.DashOffset = this.m_dashOffset;
            if (this.ClippingRegion != null)
                _State.ClippingRegion = this.ClippingRegion.Clone();
            return _State;
        }

        #region IDisposable-Mitglieder
        public void Dispose()
        {
            if (m_IsDisposing)
                return;

            try
            {
                m_IsDisposing = true;
                if (m_clippingRegion != null)
                    m_clippingRegion.Dispose();
            }
            catch
            {
            }
        }
        #endregion

        #region public Properties
        public float LineWidth { get { return m_lineWidth; } set { m_lineWidth = value; } }
        public float MiterLimit { get { return m_miterLimit; } set { m_miterLimit = value; } }
        public System.Drawing.Drawing2D.LineJoin LineJoin { get { return m_lineJoin; } set { m_lineJoin = value; } }
        public float[] DashPattern { get { return m_dashPattern; } set { m_dashPattern = value; } }
        public float DashOffset { get { return m_dashOffset; } set { m_dashOffset = value; } }
        public System.Drawing.Region ClippingRegion { get { return m_clippingRegion; } set { m_clippingRegion = value; } }
        #endregion
    }

}
