namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// A list of commands which can be issued to the table.
    /// </summary>
    public enum TableCommands
    {
        /// <summary>
        /// Commands that ChangeCols applies to columns.
        /// </summary>
        ADDCOL,
        MOVECOL,
        REMOVECOL,
        REMOVELEFT,
        REMOVERIGHT,
        ADDLEFT,
        ADDRIGHT
    }
    
}
