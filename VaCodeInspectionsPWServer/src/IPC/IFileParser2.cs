using System.Collections.Generic;
using System;
using VaCore;

namespace TelvoVan.VaCodeInspections.IPC {
  /// <summary>
  /// IFileParser2 interface that extends IFileParser with additional functionality.
  /// </summary>
  public interface IFileParser2 : IFileParser, IDisposable {
    /// <summary>
    /// Checks if this file parser instance is valid and usable.
    /// </summary>
    bool CheckInstance();

    /// <summary>
    /// Gets a value indicating whether the file parser encountered an error that caused it to stop working.
    /// </summary>
    bool broken { get; }

    /// <summary>
    /// Gets the exception that caused the file parser to stop working.
    /// </summary>
    string exception { get; }

    /// <summary>
    /// Gets preprocessing and parsing options used by the parser.
    /// </summary>
    CompilationOptions compilationOptions { get; }

    /// <summary>
    /// Parses source files of a project and returns the sketches of all parsed files and all errors in the project.
    /// </summary>
    /// <param name="flags">Custom ParseFlags for this invocation.</param>
    /// <param name="modified_files">Modified files overriding the file system content.</param>
    /// <param name="skipped">List of skipped file paths.</param>
    /// <param name="project_dir">The project directory (may be null or empty).</param>
    ParseResultsSketch Parse(ParseFlags flags, Dictionary<string, string> modified_files, out string skipped, string project_dir = null);
  }
}
