/*
 * Stores one setting as a string keyed by name, with typed views that convert the string on every
 * read and write.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace TelvoVan.VaCodeInspections.PWServer {
internal class dbVar
{
	[Key]
	public string Key { get; set; }

	public string Value { get; set; }

	[NotMapped]
	public int Int
	{
		get { return Int32.Parse(Value); }
		set { Value = value.ToString(); }
	}
	[NotMapped]
	public double Double
	{
		get { return Double.Parse(Value); }
		// The R format writes a string that parses back to the same double.
		set { Value = value.ToString("R"); }
	}
	[NotMapped]
	public bool Bool
	{
		// Any value other than "1", including null, reads as false.
		get { return Value == "1"; }
		set { Value = value ? "1" : "0"; }
	}
	[NotMapped]
	public string String
	{
		get { return Value; }
		set { Value = value; }
	}
}


}
