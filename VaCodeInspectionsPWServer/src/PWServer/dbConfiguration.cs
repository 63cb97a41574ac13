/*
 * Stores one build configuration's settings under a key derived from those settings, so identical
 * settings map to the same key.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;


namespace TelvoVan.VaCodeInspections.PWServer {
internal class dbConfiguration
{
	/// <summary>
	/// Meant to hold the result of CalculateHashId; that method returns the id but does not assign
	/// it.
	/// </summary>
	[Key]
	public string HashId { get; set; }
	public string Name { get; set; }
	public string SystemIncludeDirs { get; set; }
	public string UserIncludeDirs { get; set; }
	public string ForcedIncludes { get; set; }
	public string Defines { get; set; }
	public string PlatformToolset { get; set; }
	public string VSVer { get; set; }
	public bool? SuppressErrors { get; set; }
	public bool? EnableWarnings { get; set; }
	public bool? EnableProfiling { get; set; }
	public bool? Is64Bit { get; set; }
	public bool? IsManaged { get; set; }
	public bool? CompileAsC { get; set; }
	public int? CppStd { get; set; }
	public string Target { get; set; }
	public bool? NoStdInc { get; set; }
	public string StdafxH { get; set; }
	public bool? UTF8IfNoBom { get; set; }
	public bool? AutoDetectUtf8 { get; set; }
	public string SourceDirs { get; set; }
	public string AdditionalCompileFlags { get; set; }
	public bool? ExtensionlessFileIsHeader { get; set; }
	public string ExtHeader { get; set; }
	public string Checkers { get; set; }

	/// <summary>
	/// Included in the hash, so a change to the checker configuration alone gives a different id.
	/// </summary>
	public string CheckersConfigHashId { get; set; }

	/// <summary>
	/// Returns the hash id for the configuration, computed over all of its settings.
	/// </summary>
	/// <returns>Hash id.</returns>
	public string CalculateHashId()
	{
		// Joins all 25 values in this fixed order with '|', turning null into empty, and hashes
		// the result; with only Name set to Debug, the input is Debug followed by 24 separators.
		// Null and empty therefore hash alike, and reordering or adding fields changes every id.
		return ServerUtils.ComputeSha256Folded( String.Join( "|", ( new[] { Name, SystemIncludeDirs, UserIncludeDirs, ForcedIncludes, Defines, PlatformToolset, VSVer,
			SuppressErrors?.ToString(), EnableWarnings?.ToString(), EnableProfiling?.ToString(), Is64Bit?.ToString(),
				IsManaged?.ToString(), CompileAsC?.ToString(), CppStd?.ToString(), Target, NoStdInc?.ToString(), StdafxH, UTF8IfNoBom?.ToString(),
				AutoDetectUtf8?.ToString(), SourceDirs, AdditionalCompileFlags,
				ExtensionlessFileIsHeader?.ToString(), ExtHeader, Checkers, CheckersConfigHashId
			} ).Select( p => p ?? String.Empty ) ) );
	}
}


}
