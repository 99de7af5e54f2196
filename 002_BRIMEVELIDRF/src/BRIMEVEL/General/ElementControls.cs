namespace BRIMEVEL.General
{
    /// <summary>
    /// The handles of a selected element: resize handles on its corners and edges, and the move
    /// and convert handles.
    /// </summary>
    public enum ElementControls
    {
        TopLeft,
        TopCenter,
        TopRight,
        RightCenter,
        BottomRight,
        BottomCenter,
        BottomLeft,
        LeftCenter,
        Top,
        Right,
        Bottom,
        Center,
        MoveItem,
        MoveCell,
        ConvertFromTable
    }
}
