namespace TelvoVan.VaCodeInspections.PWServer {
  /// <summary>
  /// Represents the processing state of a project item.
  /// </summary>
  internal enum ProjectItemProcessingState : int {
    /// <summary>
    /// The numeric values are declared explicitly, so changing one changes the stored meaning.
    /// </summary>
    None = 0,
    Queued = 1,
    Processing = 2,
  }
}
