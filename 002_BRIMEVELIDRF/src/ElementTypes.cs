namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Tags of the TIDRF record and of its parts. Stored values.
    /// </summary>
    public enum ElementTypes
    {
        IDRFElementType = 0x02000000,
        RandomNumber = 0x02010000,
        TStateElementType = 0x02020000,
        TMetaDataElementType = 0x02030000,
        TConditionsElementType = 0x02040000,
        TDocumentElementType = 0x02050000
    }
}
