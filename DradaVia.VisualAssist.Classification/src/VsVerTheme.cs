namespace DradaVia.VisualAssist.Classification
{
    /// <summary>
    /// The IDE theme that picks the tooltip type suffix ("_tt", "_tt_11l" or "_tt_11d").
    /// </summary>
    internal enum VsVerTheme
    {
        vs10,
        vs11Light,
        vs11Blue,
        vs11Dark,
    }
}
