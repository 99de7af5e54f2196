namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Tags of the element wrapper record (type and name of a wrapped element) and of the state
    /// record. Stored values.
    /// </summary>
    public enum IDRFElementBinTypes
    {
        edtS3TN = 0x0F010000,
        edtS3NN = 0x0F010100,
        edtS3ND = 0x0F010200,
        edtTTState = 0x0F020000,
        edtTTStateBinary = 0x0F020100
    }
}
