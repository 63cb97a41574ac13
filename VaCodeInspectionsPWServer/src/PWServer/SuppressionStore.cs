using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace TelvoVan.VaCodeInspections.PWServer
{
	/// <summary>
	/// Keeps the suppression rules in a JSON file and holds the current snapshot of them.
	/// </summary>
	internal static class SuppressionStore
	{
		/// <summary>
		/// The name of the rule file.
		/// </summary>
		public const string SuppressionsFileName = "PWsuppressions.json";

		/// <summary>
		/// Load sets this flag only when a rule file path exists, so EnsureLoaded tries again once
		/// the folder is known.
		/// </summary>
		private static bool loaded;

		/// <summary>The current snapshot of the rules</summary>
		public static SuppressionIndex Current()
		{
			return current;
		}

		/// <summary>
		/// Path of the rule file, or null when the server has no folder for it.
		/// </summary>
		private static string GetRulesFilePath()
		{
			PwServerState state = PwServerState.Instance;
			string settingsDir;
			using (ReadLockScope scope = state.AcquireReadLock())
			{
				settingsDir = state.SolutionCacheDir;
			}
			if (!string.IsNullOrEmpty(settingsDir))
			{
				return Path.Combine(settingsDir, SuppressionsFileName);
			}
			return null;
		}

		/// <summary>The solution directory (for the relative file paths in the rules)</summary>
		private static string GetSolutionDirectory()
		{
			PwServerState state = PwServerState.Instance;
			using (ReadLockScope scope = state.AcquireReadLock())
			{
				return state.SolutionDir;
			}
		}

		public static void Reload()
		{
			lock (syncRoot)
			{
				Load();
			}
		}

		private static void EnsureLoaded()
		{
			if (!loaded)
			{
				Load();
			}
		}

		/// <summary>
		/// Must run under syncRoot. If the file cannot be parsed, a copy is kept with a ".bad"
		/// suffix and the session starts with no rules. The broken file itself stays in place until
		/// the next save overwrites it.
		/// </summary>
		private static void Load()
		{
			string path = GetRulesFilePath();
			loaded = !string.IsNullOrEmpty(path);
			if (!string.IsNullOrEmpty(path) && File.Exists(path))
			{
				List<SuppressionRule> list = null;
				try
				{
					list = JsonConvert.DeserializeObject<List<SuppressionRule>>(File.ReadAllText(path));
				}
				catch (Exception ex)
				{
					PwServerLog.LogError("Suppressions", "'" + path + "' could not be read (" + ex.Message + "); it is being kept as 'PWsuppressions.json.bad' and this session starts with no suppressions.");
					try
					{
						File.Copy(path, path + ".bad", true);
					}
					catch
					{
					}
				}
				current = new SuppressionIndex(list, GetSolutionDirectory());
				if (current.RuleCount() > 0)
				{
					PwServerLog.LogInfo("Suppressions", string.Format("Loaded {0} suppression rule(s).", current.RuleCount()));
				}
			}
			else
			{
				current = new SuppressionIndex(null, GetSolutionDirectory());
			}
		}

		/// <summary>
		/// Add rules. A rule whose key is already present is skipped.
		/// </summary>
		/// <returns>How many rules were added for the first time; <c>0</c> - everything was already in place</returns>
		public static int AddRules(IEnumerable<SuppressionRule> rules)
		{
			// Filtering happens before the lock, so a call with nothing usable never loads the
			// rules or writes the file.
			List<SuppressionRule> valid = (rules ?? Enumerable.Empty<SuppressionRule>()).Where((SuppressionRule r) => r != null && r.IsValid()).ToList();
			if (valid.Count == 0)
			{
				return 0;
			}
			string solutionDir = GetSolutionDirectory();
			int added = 0;
			lock (syncRoot)
			{
				EnsureLoaded();
				List<SuppressionRule> list = new List<SuppressionRule>(current.Rules);
				// Existing keys are collected first, so duplicates already stored and duplicates
				// within the same call are both skipped.
				HashSet<string> keys = new HashSet<string>(list.Select((SuppressionRule r) => r.Key), StringComparer.Ordinal);
				string now = DateTime.Now.ToString("o");
				foreach (SuppressionRule rule in valid)
				{
					// The copy is normalized before its key is computed: scope lowercased, checker
					// trimmed, and file targets made relative. This lets the same file given by
					// full path match its stored relative form.
					SuppressionRule copy = new SuppressionRule
					{
						Scope = rule.Scope.ToLowerInvariant(),
						Target = (string.Equals(rule.Scope, SuppressionRule.ScopeFile, StringComparison.OrdinalIgnoreCase) ? RelativeTarget(rule.Target, solutionDir) : rule.Target?.Trim()),
						Checker = rule.Checker.Trim(),
						Added = (string.IsNullOrEmpty(rule.Added) ? now : rule.Added)
					};
					if (keys.Add(copy.Key))
					{
						list.Add(copy);
						added++;
					}
				}
				if (added == 0)
				{
					return 0;
				}
				ApplyRules(list, solutionDir);
			}
			// current is read after the lock is released, so the total in this message may already
			// include a later change.
			PwServerLog.LogInfo("Suppressions", string.Format("Added {0} suppression rule(s); {1} in total.", added, current.RuleCount()));
			return added;
		}

		/// <summary>
		/// The project has been renamed: its project rules are moved to the new name.
		/// </summary>
		/// <returns>How many rules were redirected to the new name</returns>
		public static int RenameProject(string oldName, string newName)
		{
			if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName) || string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
			{
				return 0;
			}
			int renamed;
			lock (syncRoot)
			{
				EnsureLoaded();
				List<SuppressionRule> list = new List<SuppressionRule>();
				HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
				renamed = 0;
				foreach (SuppressionRule item in current.Rules)
				{
					SuppressionRule suppressionRule = item;
					// After a rename, a rule can collide with one that already targets the new
					// name. Deduplicating by key keeps the first of the two.
					if (string.Equals(item.Scope, SuppressionRule.ScopeProject, StringComparison.OrdinalIgnoreCase) && string.Equals(item.Target?.Trim(), oldName, StringComparison.OrdinalIgnoreCase))
					{
						suppressionRule = new SuppressionRule
						{
							Scope = item.Scope,
							Target = newName,
							Checker = item.Checker,
							Added = item.Added
						};
						renamed++;
					}
					if (keys.Add(suppressionRule.Key))
					{
						list.Add(suppressionRule);
					}
				}
				if (renamed == 0)
				{
					return 0;
				}
				ApplyRules(list, GetSolutionDirectory());
			}
			PwServerLog.LogInfo("Suppressions", string.Format("Project renamed '{0}' -> '{1}': {2} rule(s) now target the new name.", oldName, newName, renamed));
			return renamed;
		}

		/// <summary>
		/// Delete the rules with the given keys.
		/// </summary>
		/// <returns>How many have been removed; nothing has been written to the file if <c>0</c></returns>
		public static int RemoveRules(IEnumerable<string> ruleKeys)
		{
			// Keys are matched case-insensitively. Rule keys are always lowercase, so the letter
			// case of the supplied keys does not matter.
			HashSet<string> keys = new HashSet<string>((ruleKeys ?? Enumerable.Empty<string>()).Where((string k) => !string.IsNullOrEmpty(k)), StringComparer.OrdinalIgnoreCase);
			if (keys.Count == 0)
			{
				return 0;
			}
			int removed;
			lock (syncRoot)
			{
				EnsureLoaded();
				List<SuppressionRule> list = current.Rules.Where((SuppressionRule r) => !keys.Contains(r.Key)).ToList();
				removed = current.Rules.Count - list.Count;
				if (removed == 0)
				{
					return 0;
				}
				ApplyRules(list, GetSolutionDirectory());
			}
			PwServerLog.LogInfo("Suppressions", string.Format("Removed {0} suppression rule(s); {1} left.", removed, current.RuleCount()));
			return removed;
		}

		/// <summary>
		/// Replace the current snapshot, save the rules and reset the change log. Called under the lock.
		/// </summary>
		private static void ApplyRules(List<SuppressionRule> rules, string solutionDir)
		{
			current = new SuppressionIndex(rules, solutionDir);
			SaveRules(rules);
			ChangeLog.Reset();
		}

		private static void SaveRules(List<SuppressionRule> rules)
		{
			string path = GetRulesFilePath();
			if (!string.IsNullOrEmpty(path))
			{
				try
				{
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					// The file is overwritten in place. A failure is logged and not thrown, so
					// callers still report success.
					File.WriteAllText(path, JsonConvert.SerializeObject(rules, Formatting.Indented));
				}
				catch (Exception ex)
				{
					PwServerLog.LogError("Suppressions", "Saving '" + path + "' failed: " + ex.Message);
				}
			}
		}

		/// <summary>
		/// A file path inside the solution directory is stored relative to it, so the rules do not depend on where
		/// the solution lies on this computer.
		/// </summary>
		public static string RelativeTarget(string path, string solutionDir)
		{
			string result = SolutionManager.GetCanonicalPath(path, null);
			if (!string.IsNullOrEmpty(solutionDir) && !string.IsNullOrEmpty(result))
			{
				string baseDir = SolutionManager.GetCanonicalPath(solutionDir, null);
				// The trailing separator stops a sibling folder with a longer name from matching
				// as if it were inside the directory.
				string prefix = baseDir + Path.DirectorySeparatorChar;
				if (result.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				{
					return result.Substring(prefix.Length);
				}
			}
			return result;
		}

		/// <summary>
		/// The target of the rule for display: a file target as a full path, any other target as is.
		/// </summary>
		public static string GetDisplayTarget(SuppressionRule rule)
		{
			if (rule == null)
			{
				return null;
			}
			if (!string.Equals(rule.Scope, SuppressionRule.ScopeFile, StringComparison.OrdinalIgnoreCase))
			{
				return rule.Target;
			}
			return NormalizePath(rule.Target, GetSolutionDirectory());
		}

		/// <summary>
		/// An absolute path is taken as is; a relative one is resolved against the solution directory.
		/// </summary>
		public static string NormalizePath(string path, string solutionDir)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				return null;
			}
			if (!Path.IsPathRooted(path) && !string.IsNullOrEmpty(solutionDir))
			{
				return SolutionManager.GetCanonicalPath(path, solutionDir);
			}
			return SolutionManager.GetCanonicalPath(path, null);
		}

		private static readonly object syncRoot = new object();

		/// <summary>
		/// volatile so that readers calling Current without the lock see the newest snapshot.
		/// </summary>
		private static volatile SuppressionIndex current = SuppressionIndex.Empty;
	}
}
