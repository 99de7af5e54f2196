namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Tags of the TIDRF record (the binary processor's document header) and of its parts.
    /// Stored values.
    /// </summary>
    public enum ElementTypes
    {
        IDRFElementType = 0x01000000,
        RandomNumber = 0x01010000,
        TStateElementType = 0x01020000,
        TMetaDataElementType = 0x01030000,
        TConditionsElementType = 0x01040000,
        TDocumentElementType = 0x01050000
    }
}
