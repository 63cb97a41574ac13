/*
 * Stores one finding from a check: the parse run and project item it came from, an optional file,
 * the trigger line and an optional quick fix held as JSON.
 */
using System.IO;
using System.Collections.Concurrent;


namespace TelvoVan.VaCodeInspections.PWServer {
internal class dbFix
{
	public int Id { get; set; }

	public int ParseResultsSketchId { get; set; }
	public dbParseResultsSketch ParseResultsSketch { get; set; }
	public int ProjectItemId { get; set; }
	public dbProjectItem ProjectItem { get; set; }


	public string CheckName { get; set; }

	public int? FileId { get; set; }
	public dbFile File { get; set; }
	public string Tooltip { get; set; }

	public int TriggerLine { get; set; }
	public bool Valid { get; set; }
	public string QuickFixSketchJson { get; set; }
	public bool HasFix { get; set; }

	/// <summary>
	/// The span fields are nullable, so a finding may carry only its trigger line.
	/// </summary>
	public int? TriggerSpanStart { get; set; }
	public int? TriggerSpanLength { get; set; }
	public int? TriggerSpanMode { get; set; }
}


}
