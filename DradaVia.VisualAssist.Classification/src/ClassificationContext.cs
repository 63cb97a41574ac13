namespace DradaVia.VisualAssist.Classification
{
    /// <summary>
    /// Where a classification is shown. The value is handed to the symbol-colour service as the
    /// line id; the editor tagger passes Editor there.
    /// </summary>
    public enum ClassificationContext
    {
        Editor = 1,
        ParamInfo = 2,
        QuickInfo = 3,
        FindResults = 4,
    }
}
