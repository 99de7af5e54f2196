namespace BRIMEVEL.General
{
    /// <summary>
    /// A range of colours that a table border processor filters ruled lines by. The processor
    /// is handed in by the library's caller, which defines the range's contents.
    /// </summary>
    public class ColourRange
    {
    }
}
