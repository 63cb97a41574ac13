/*
 * Static front for server-wide IPC requests that need no parser instance: Initialize sends the
 * temp directory and settings and keeps the returned version, while Shutdown, EnableLogging and
 * ClearCaches send one-way messages. It also keeps two independent sets of checker filters and
 * options in local state; the second set is what FileParser_client.Parse attaches to each
 * non-validation parse.
 */
using System.Collections.Generic;
using TelvoVan.VaCodeInspections.IPC.Messages;
using static TelvoVan.VaCodeInspections.IPC.Messages.SourceManager;

namespace TelvoVan.VaCodeInspections.IPC
{
	public class SourceManager_client
	{
		#region static

		/// <summary>
		/// Option name to value, guarded by locking the dictionary itself.
		/// </summary>
		private static readonly Dictionary<string, string> checkerOptions = new Dictionary<string, string>();    // [name => value]

		public static string clangVersion { get; private set; }

		public static string Initialize(string tempDir, bool confirmEachParse = false)
		{
			IpcClient.Invoke<Initialize.ReturnValue, Initialize>(new Initialize()
			{
				tempDir = tempDir,
				ShowDebugTabs = ParserDefaults.ShowDebugTabs,
				ConfirmEachParse = confirmEachParse,
			}, out var retval, true);
			// Only a non-blank reply overwrites clangVersion, so a failed call keeps the earlier
			// value while the raw, possibly null, version is still returned.
			if (!string.IsNullOrWhiteSpace(retval?.version))
				clangVersion = retval.version;
			return retval?.version;
		}

		public static void Shutdown()
		{
			IpcClient.Send(new Shutdown(), null, true);
		}

		public static void EnableLogging(bool enable)
		{
			IpcClient.Send(new EnableLogging() { enable = enable}, null, true);
		}

		public static List<CheckerInfo> GetAvailableCheckers()
		{
			IpcClient.Invoke<GetAvailableCheckers.ReturnValue, GetAvailableCheckers>(new GetAvailableCheckers(), out var retval, true);
			return retval?.checkers;
		}

		public static string checkFilter { get; private set; }

		public static string warningFilter { get; private set; }

		public static void SetCheckerFilter(string checkFilter, string warningFilter)
		{
			SourceManager_client.checkFilter = checkFilter;
			SourceManager_client.warningFilter = warningFilter;
		}

		public static void SetCheckerOption(string option, string value)
		{
			lock (checkerOptions)
			{
				// A null or empty value removes the option rather than storing it.
				if (string.IsNullOrEmpty(value))
				{
					checkerOptions.Remove(option);
					return;
				}
				checkerOptions[option] = value;
			}
		}

		public static Dictionary<string, string> GetCheckerOptionsCopy()
		{
			// Returns a copy made under the lock, so callers can enumerate it while other threads
			// change options.
			lock (checkerOptions)
				return new Dictionary<string, string>(checkerOptions);
		}

		#endregion
		#region static 2

		/// <summary>
		/// Separate from checkerOptions; changes to one set never affect the other.
		/// </summary>
		private static readonly Dictionary<string, string> checkerOptions2 = new Dictionary<string, string>();    // [name => value]

		public static string checkFilter2 { get; private set; }

		public static string warningFilter2 { get; private set; }

		public static void SetCheckerFilter2(string checkFilter, string warningFilter)
		{
			checkFilter2 = checkFilter;
			warningFilter2 = warningFilter;
		}

		public static void SetCheckerOption2(string option, string value)
		{
			lock (checkerOptions2)
			{
				if (string.IsNullOrEmpty(value))
				{
					checkerOptions2.Remove(option);
					return;
				}
				checkerOptions2[option] = value;
			}
		}

		public static Dictionary<string, string> GetCheckerOptionsCopy2()
		{
			lock (checkerOptions2)
				return new Dictionary<string, string>(checkerOptions2);
		}

		#endregion
		#region static 3

		public static void ClearCaches()
		{
			IpcClient.Send(new ClearCaches(), null, true);
		}

		#endregion
	}
}
