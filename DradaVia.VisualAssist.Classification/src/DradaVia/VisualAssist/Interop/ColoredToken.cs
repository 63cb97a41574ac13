namespace DradaVia.VisualAssist.Interop
{
    /// <summary>
    /// A token whose colour is stored by the symbol engine. Line is relative to the first line
    /// asked for, Start is the column in that line, and Attr is a packed colour attribute
    /// (see VAMEF_ColorAttribute).
    /// </summary>
    public struct ColoredToken
    {
        public int Line;
        public int Start;
        public int Length;
        public int Attr;
    }
}
