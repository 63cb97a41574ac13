/*
 * Stores one parse run of a project item: its parameters, debug output, start and end times,
 * filters and the fixes it produced.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;


namespace TelvoVan.VaCodeInspections.PWServer {
internal class dbParseResultsSketch
{
	public int Id { get; set; }
	public int ProjectItemId { get; set; }
	public dbProjectItem ProjectItem { get; set; }
	public string DebugParams { get; set; }
	public byte[] DebugStdoutZ { get; set; }
	public string DebugStderr { get; set; }
	public byte[] DebugYamlZ { get; set; }
	public DateTimeOffset? StartTime { get; set; }
	public DateTimeOffset? EndTime { get; set; }

	public string ParseGuid { get; set; }
	public int? Success { get; set; }

	public string CheckerOptions { get; set; }
	public int? ParseFlags { get; set; }
	public string ProjectDir { get; set; }

	public string CheckerFilter { get; set; }

	public string WarningFilter { get; set; }

	/// <summary>
	/// Starts as an empty list rather than null, so fixes can be added to a new run before it is
	/// saved.
	/// </summary>
	public ICollection<dbFix> Fixes { get; set; } = new List<dbFix>();
}


}
