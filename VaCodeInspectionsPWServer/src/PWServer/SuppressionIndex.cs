using System;
using System.Collections.Generic;
using System.Linq;

namespace TelvoVan.VaCodeInspections.PWServer
{
	/// <summary>
	/// A snapshot of the suppression rules, indexed by checker for the solution, by project and by file.
	/// </summary>
	internal sealed class SuppressionIndex
	{
		/// <summary>Empty snapshot</summary>
		public static readonly SuppressionIndex Empty = new SuppressionIndex(null, null);

		/// <summary>
		/// Checker names of the solution rules that have no wildcard.
		/// </summary>
		public readonly List<string> SolutionCheckers = new List<string>();

		/// <summary>
		/// Each entry holds the trimmed checker pattern and the rule key reported on a match.
		/// </summary>
		private readonly List<ValueTuple<string, string>> solutionRules = new List<ValueTuple<string, string>>();

		private readonly Dictionary<string, List<ValueTuple<string, string>>> projectRules = new Dictionary<string, List<ValueTuple<string, string>>>(StringComparer.OrdinalIgnoreCase);

		private readonly Dictionary<string, List<ValueTuple<string, string>>> fileRules = new Dictionary<string, List<ValueTuple<string, string>>>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// The valid rules this snapshot was built from.
		/// </summary>
		public readonly List<SuppressionRule> Rules;

		/// <summary>Number of rules</summary>
		public int RuleCount()
		{
			return Rules.Count;
		}

		/// <summary>True when there is nothing to suppress</summary>
		public bool IsEmpty()
		{
			return Rules.Count == 0;
		}

		/// <param name="rules">The stored rules</param>
		/// <param name="solutionDir">The solution directory, against which relative file paths are resolved</param>
		public SuppressionIndex(IEnumerable<SuppressionRule> rules, string solutionDir)
		{
			// Invalid and null rules are dropped here, so Rules holds only rules that can match.
			Rules = (rules ?? Enumerable.Empty<SuppressionRule>()).Where((SuppressionRule r) => r != null && r.IsValid()).ToList();
			foreach (SuppressionRule item in Rules)
			{
				ValueTuple<string, string> entry = new ValueTuple<string, string>(item.Checker.Trim(), item.Key);
				if (string.Equals(item.Scope, SuppressionRule.ScopeSolution, StringComparison.OrdinalIgnoreCase))
				{
					solutionRules.Add(entry);
					// Wildcard rules are left out of SolutionCheckers, because that list holds
					// exact names only.
					if (!entry.Item1.EndsWith("*", StringComparison.Ordinal))
					{
						SolutionCheckers.Add(entry.Item1);
					}
				}
				else if (string.Equals(item.Scope, SuppressionRule.ScopeProject, StringComparison.OrdinalIgnoreCase))
				{
					AddToBucket(projectRules, item.Target.Trim(), entry);
				}
				else
				{
					// File targets are normalized to full paths so that TryFind can look them up
					// by full path. A target that normalizes to null or empty is skipped by
					// AddToBucket.
					AddToBucket(fileRules, SuppressionStore.NormalizePath(item.Target, solutionDir), entry);
				}
			}
		}

		private static void AddToBucket(Dictionary<string, List<ValueTuple<string, string>>> buckets, string target, ValueTuple<string, string> entry)
		{
			if (!string.IsNullOrEmpty(target))
			{
				List<ValueTuple<string, string>> bucket;
				if (!buckets.TryGetValue(target, out bucket))
				{
					buckets[target] = bucket = new List<ValueTuple<string, string>>();
				}
				bucket.Add(entry);
			}
		}

		/// <summary>Finds a rule that suppresses the checker for the file or project; outputs its key</summary>
		public bool TryFind(string checker, string filePath, string project, out string ruleKey)
		{
			ruleKey = null;
			if (Rules.Count == 0 || string.IsNullOrEmpty(checker))
			{
				return false;
			}
			if (FindMatch(solutionRules, checker, out ruleKey))
			{
				return true;
			}
			if (project != null && projectRules.TryGetValue(project, out var projectBucket) && FindMatch(projectBucket, checker, out ruleKey))
			{
				return true;
			}
			if (filePath != null && fileRules.TryGetValue(filePath, out var fileBucket) && FindMatch(fileBucket, checker, out ruleKey))
			{
				return true;
			}
			return false;
		}

		/// <summary>Is there a matching rule in the bucket; wildcard (<c>name*</c>) - by prefix</summary>
		private static bool FindMatch(List<ValueTuple<string, string>> bucket, string checker, out string ruleKey)
		{
			foreach (ValueTuple<string, string> item in bucket)
			{
				// Example: "bugprone-*" matches "bugprone-use-after-move", and "*" alone has an
				// empty prefix, so it matches any checker.
				if (item.Item1.EndsWith("*", StringComparison.Ordinal) ? checker.StartsWith(item.Item1.Substring(0, item.Item1.Length - 1), StringComparison.OrdinalIgnoreCase) : string.Equals(checker, item.Item1, StringComparison.OrdinalIgnoreCase))
				{
					ruleKey = item.Item2;
					return true;
				}
			}
			ruleKey = null;
			return false;
		}
	}
}
