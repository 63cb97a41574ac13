using System;
using Newtonsoft.Json;

namespace TelvoVan.VaCodeInspections.PWServer
{
	/// <summary>
	/// One suppression rule: silences a checker for the whole solution, for one project or for one file.
	/// </summary>
	internal sealed class SuppressionRule
	{
		public const string ScopeSolution = "solution";

		public const string ScopeProject = "project";

		public const string ScopeFile = "file";

		/// <summary>"solution" - the checker is silent for the whole solution; "project" is the whole project; "file" - a specific file</summary>
		public string Scope;

		/// <summary>
		/// For "project" - the project name, for "file" - the path to the file. Case-insensitive.
		/// </summary>
		public string Target;

		/// <summary>Checker name; a trailing "*" matches by prefix, "*" alone matches any</summary>
		public string Checker;

		/// <summary>When added (ISO)</summary>
		public string Added;

		/// <summary>Key used to deduplicate and remove rules</summary>
		[JsonIgnore]
		public string Key => MakeKey(Scope, Target, Checker);

		/// <summary>
		/// The key is lowercased, so rules that differ only in letter case are treated as
		/// duplicates. Scope, target and checker are not trimmed here, which is why callers trim
		/// before building it.
		/// </summary>
		public static string MakeKey(string scope, string target, string checker)
		{
			return (scope + "|" + target + "|" + checker).ToLowerInvariant();
		}

		/// <summary>The rule applies to something concrete: the name of the checker and a non-empty target</summary>
		public bool IsValid()
		{
			if (string.IsNullOrWhiteSpace(Checker))
			{
				return false;
			}
			if (string.Equals(Scope, ScopeSolution, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			if (string.Equals(Scope, ScopeProject, StringComparison.OrdinalIgnoreCase) || string.Equals(Scope, ScopeFile, StringComparison.OrdinalIgnoreCase))
			{
				return !string.IsNullOrWhiteSpace(Target);
			}
			return false;
		}
	}
}
