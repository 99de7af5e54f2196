namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Tags of the brush records, one per brush kind. Every one has the bits 0x20000001 set,
    /// which TInternalBrush.FromArray checks. Stored values.
    /// </summary>
    public enum InternalBrushID
    {
        Solid = 0x21000001,
        Texture = 0x21010001,
        Hatch = 0x21020001,
        LinearGradient = 0x21030001,
        PathGradientContainerAlt = 0x21040001
    }

    /// <summary>
    /// Tags of the elements of a brush record, grouped by brush kind. Stored values.
    /// </summary>
    public enum InternalBrushParam
    {
        BrushMode = 0x21FF0000,

        Color = 0x21000100,

        Texture_Image = 0x21010100,
        Texture_WrapMode = 0x21010200,
        Texture_Transform = 0x21010300,

        Hatch_BackColor = 0x21020100,
        Hatch_ForeColor = 0x21020200,
        Hatch_HatchStyle = 0x21020300,

        LinearGradient_GammaCorrection = 0x21030100,
        LinearGradient_Rectangle_X = 0x21030200,
        LinearGradient_Rectangle_Y = 0x21030300,
        LinearGradient_Rectangle_Width = 0x21030400,
        LinearGradient_Rectangle_Height = 0x21030500,
        LinearGradient_WrapMode = 0x21030600,
        LinearGradient_Color = 0x21030700,
        LinearGradient_Transform = 0x21030800,
        LinearGradient_Blend_Factor = 0x21030900,
        LinearGradient_Blend_Position = 0x21030A00,
        LinearGradient_ColorInterpolation_Color = 0x21030B00,
        LinearGradient_ColorInterpolation_Position = 0x21030C00,

        PathGradientAlt_CenterColor = 0x21040100,
        PathGradientAlt_CenterPoint_1 = 0x21040200,
        PathGradientAlt_CenterPoint_2 = 0x21040300,
        PathGradientAlt_FocusScales_1 = 0x21040400,
        PathGradientAlt_FocusScales_2 = 0x21040500,
        PathGradientAlt_WrapMode = 0x21040600,
        PathGradientAlt_Surround = 0x21040700,
        PathGradientAlt_Transform = 0x21040800,
        PathGradientAlt_Blend_Factors = 0x21040900,
        PathGradientAlt_Blend_Positions = 0x21040A00,
        PathGradientAlt_ColorInterpolation_Colors = 0x21040B00,
        PathGradientAlt_ColorInterpolation_Positions = 0x21040C00
    }
}
