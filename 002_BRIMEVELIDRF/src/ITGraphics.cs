/*
 * Contract for a recorder of graphical operations. Operations are appended to a list and later
 * replayed onto a System.Drawing.Graphics, either all at once, with an X/Y offset, the last one
 * only, or in a phased run between start and end signals. Alongside the list it carries the
 * running drawing state: graphics path, pen, gradient brush, stroking and non-stroking colors,
 * path start and current point, and a stack of saved states.
 */
using System.Collections.Generic;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Recorded graphical operations of a graphical element, with their drawing state.
    /// </summary>
    public interface ITGraphics : BRIMEVEL.COMMON.BinaryFormat.ISaveable
    {
        System.Drawing.Graphics Gfx { get; set; }
        System.Drawing.Drawing2D.GraphicsPath GfxPath { get; set; }
        List<TGraphics.IGraphicalOperation> GraphicalOperations { get; }
        Stack<GraphicsState> GSStack { get; set; }
        GraphicsState GState { get; set; }
        System.Drawing.Color StrokingColor { get; set; }
        bool IsPathOpen { get; set; }
        System.Drawing.Color NonStrokingColor { get; set; }
        float PathBeginX { get; set; }
        float PathBeginY { get; set; }
        float PointX { get; set; }
        float PointY { get; set; }
        TInternalBrush RunningPathGradientBrush { get; set; }
        TInternalPen RunningPen { get; set; }

        void Init();
        void AddOperatorToList(TGraphics.IGraphicalOperation op);
        void ExecuteAll(System.Drawing.Graphics gfx);
        void ExecuteAll(System.Drawing.Graphics gfx, float OffsetX, float OffsetY);
        void ExecuteLast();
        float GetScale();
        void SetBounds(TLocation bounds);
        void SetScale(float ScalingFactor);
        void SignalEndPhasedExecution();
        /// <summary>
        /// Takes the target Graphics for the phased run that SignalEndPhasedExecution closes.
        /// </summary>
        void SignalStartPhasedExecution(System.Drawing.Graphics gfx);
    }
}
