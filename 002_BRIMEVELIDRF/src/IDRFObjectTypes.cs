namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Tags of the pen record and of its elements; ODT_INVALID ends a record. Stored values.
    /// </summary>
    public enum IDRFObjectTypes
    {
        ODT_INVALID = 0x00000000,
        ODT_PEN = 0x22000001,
        ODT_BRUSH = 0x22010000,
        ODT_COLOR = 0x22020000,
        ODT_REAL = 0x22030000,
        ODT_INT = 0x22040000,
        ODT_REAL_ARRAY = 0x22050000,
        ODT_PEN_DASHCAP = 0x22060000,
        ODT_PEN_DASHOFFSET = 0x22070000,
        ODT_PEN_DASHPATTERN = 0x22080000,
        ODT_PEN_DASHSTYLE = 0x22090000,
        ODT_PEN_STARTCAP = 0x220A0000,
        ODT_PEN_ENDCAP = 0x220B0000,
        ODT_PEN_LINEJOIN = 0x220C0000,
        ODT_PEN_MITERLIMIT = 0x220D0000,
        ODT_PEN_PENTYPE = 0x220E0000
    }
}
