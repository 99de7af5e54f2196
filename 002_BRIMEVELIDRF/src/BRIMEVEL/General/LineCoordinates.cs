namespace BRIMEVEL.General
{
    /// <summary>
    /// The ruled lines that a table border processor finds in a range. The processor is handed
    /// in by the library's caller, which fills it.
    /// </summary>
    public class LineCoordinates
    {
    }
}
