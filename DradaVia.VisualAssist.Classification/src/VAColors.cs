namespace DradaVia.VisualAssist.Classification
{
    /// <summary>
    /// The colour ids the symbol-colour service packs into the low five bits of a colour attribute
    /// (see VAMEF_ColorAttribute.ColorID). 0 means the service gave no colour.
    /// </summary>
    public enum VAColors
    {
        C_Text = 1,
        C_Keyword = 2,
        C_Comment = 3,
        C_Operator = 4,
        C_String = 5,
        C_Number = 6,
        C_Type = 7,
        C_Function = 8,
        C_Var = 9,
        C_Macro = 10,
        C_EnumMember = 11,
        C_Namespace = 12,
        C_Undefined = 31,
    }
}
