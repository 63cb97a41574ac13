/*
 * Stores one log line with its time, component, level and message under an integer key.
 */
using System;


namespace TelvoVan.VaCodeInspections.PWServer {
internal class dbLogEntry
{
	public int Id { get; set; }

	public DateTimeOffset Time { get; set; }
	public string Component { get; set; }
	public string Level { get; set; }
	public string Message { get; set; }
}


}
