namespace TelvoVan.VaCodeInspections.PWServer {
  /// <summary>
  /// Specifies the type of dependency for a project item.
  /// </summary>
  internal enum ProjectItemDependencyType : int {
    /// <summary>
    /// The project item is a source file.
    /// </summary>
    SourceFile = 0,

    /// <summary>
    /// The project item is an included file.
    /// </summary>
    IncludedFile = 1
  }

  /// <summary>
  /// Represents the state of dirty flags for project items.
  /// </summary>
  [System.Flags]
  internal enum ProjectItemDirtyState : int {
    /// <summary>
    /// Zero means no flag is set; test it by equality, because HasFlag(NotDirty) is true for every
    /// value.
    /// </summary>
    NotDirty = 0,
    /// <summary>
    /// Each member is a single bit, so several reasons can be combined in one value.
    /// </summary>
    New = 1 << 0,
    FileChanged = 1 << 1,
    DependencyChanged = 1 << 2,
    ConfigurationChanged = 1 << 3,
    ForceReparse = 1 << 4,
    CheckersConfigChanged = 1 << 5,
    ParseFailed = 1 << 6,
    /// <summary>
    /// The file-level flags start at bit 12 and stay clear of the bits 0 to 6 above.
    /// </summary>
    FileDoesntExist = 1 << 12,
    FileNotAccessible = 1 << 13,
    FileSizeChanged = 1 << 14,
    FileTimeChanged = 1 << 15,
    FileSHAChanged = 1 << 16,
  }
}
