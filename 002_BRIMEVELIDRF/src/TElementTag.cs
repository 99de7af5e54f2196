namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Tags of the generic reconstruction hints and of the table modifications records. A tag
    /// ending in _Double holds a float; the plain tag is the older integer form. Stored values.
    /// </summary>
    public enum TElementTag
    {
        EndOfDocument = 0x00000000,

        Hint_Header = 0x0C000000,
        Hint_Tolerance_Top = 0x0C010000,
        Hint_Tolerance_Top_Double = 0x0C010100,
        Hint_Tolerance_Left = 0x0C020000,
        Hint_Tolerance_Left_Double = 0x0C020100,
        Hint_Tolerance_Bottom = 0x0C030000,
        Hint_Tolerance_Bottom_Double = 0x0C030100,
        Hint_Tolerance_Right = 0x0C040000,
        Hint_Tolerance_Right_Double = 0x0C040100,
        Hint_Tolerance_Centering = 0x0C050000,
        Hint_Tolerance_Centering_Double = 0x0C050100,
        Hint_CreationMethod = 0x0C060000,
        Hint_CreationBoundaries_Top = 0x0C070000,
        Hint_CreationBoundaries_Top_Double = 0x0C070100,
        Hint_CreationBoundaries_Left = 0x0C080000,
        Hint_CreationBoundaries_Left_Double = 0x0C080100,
        Hint_CreationBoundaries_Bottom = 0x0C090000,
        Hint_CreationBoundaries_Bottom_Double = 0x0C090100,
        Hint_CreationBoundaries_Right = 0x0C0A0000,
        Hint_CreationBoundaries_Right_Double = 0x0C0A0100,
        Hint_IsMandatory = 0x0C0B0000,
        Hint_Version_Major = 0x0C0C0000,
        Hint_Version_Minor = 0x0C0C0100,
        Hint_Version_Build = 0x0C0C0200,
        Hint_Version_Revision = 0x0C0C0300,

        ModifiedCommands_Header = 0x0E000000,
        ModifiedCommands_Command = 0x0E010000,
        ModifiedCommands_Command_Double = 0x0E010100,
        ModifiedCommands_Argument1 = 0x0E020000,
        ModifiedCommands_Argument2 = 0x0E030000
    }
}
