/*
 * Holds fixed parser settings; FileParser_client reads MaxCrashesPerFile to stop parsing a file
 * after five server crashes, and SourceManager_client sends ShowDebugTabs with Initialize.
 */
namespace TelvoVan.VaCodeInspections.IPC
{
	internal static class ParserDefaults
	{
		public static readonly bool ShowDebugTabs = true;

		public static readonly int MaxCrashesPerFile = 5;

		public static bool UseLocalCache = true;


		public static readonly bool DisableOutputCache = false;


		public static readonly int? MaxServerCrashes = 10;
		public static readonly int? MaxRecentCrashes = 3;
		public static readonly int? CrashWindowMinutes = 1;
		public static string DefaultSuffix = "";

		public static readonly bool EnableCheckerFilter = true;

		public static readonly bool EnableWarnings = true;
	}
}
