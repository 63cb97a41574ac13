/*
 * Wraps one parser instance that lives in a separate server process and is reached only through
 * IpcClient messages. The constructor fills a compiler version year into the options and asks the
 * server for an instance handle, which each per-instance message (Parse, Enable, CheckInstance,
 * Destructor) carries. A failure makes the client broken, after which its instance methods do
 * nothing and a new client is needed. Server crashes are also counted per file path in a static
 * table shared by all clients, so a file that keeps crashing the server is skipped.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TelvoVan.VaCodeInspections.IPC.Messages;
using static TelvoVan.VaCodeInspections.IPC.Messages.FileParser;

namespace TelvoVan.VaCodeInspections.IPC
{
	public class FileParser_client : IFileParser2, IFileParser, IDisposable
	{
		#region static

		/// <summary>
		/// Counts server crashes per source file path across all clients for the life of the
		/// process, guarded by locking the dictionary itself; Parse refuses a path once its count
		/// reaches ParserDefaults.MaxCrashesPerFile.
		/// </summary>
		protected static readonly Dictionary<string, int> server_crash_counters = new Dictionary<string, int>();

		#endregion







		#region fields and properties

		bool disposed = false;
		/// <summary>
		/// Starts true so a client whose constructor threw before the server replied stays broken;
		/// the constructor clears it only after the Constructor call returns, and Parse sets it
		/// again on failure.
		/// </summary>
		private bool brokenVal = true;
		/// <summary>
		/// Server-side handle from the Constructor reply, sent with every per-instance message.
		/// </summary>
		protected vaIPCnet.Instance instance;
		private string exceptionVal;
		internal string sourceFilePath;
		private CompilationOptions compilationOptions_val;

		public string filePath
		{
			get { return sourceFilePath; }
		}

		public CompilationOptions compilationOptions
		{
			get
			{
				return compilationOptions_val;
			}
			protected set
			{
				compilationOptions_val = value;
			}
		}

		public virtual bool broken
		{
			get { return brokenVal; }
			protected set { brokenVal = value; }
		}

		public virtual string exception
		{
			get { return exceptionVal; }
			protected set { exceptionVal = value; }
		}

		#endregion






		#region construction and destruction

		protected FileParser_client(string filePath, CompilationOptions compilationOptions)
		{
			this.sourceFilePath = filePath;
			this.compilationOptions = compilationOptions;

			// The year from the toolset name wins, and the version string's year is used only when
			// the toolset gives none, while its update number is always stored; e.g. toolset
			// "v142" with version "17.4" gives year 2019 and update 4.
			compilationOptions.VSVer_year = VSVer_year_from_toolsetName(compilationOptions.PlatformToolset);
			var vsver_year = VSVer_year_from_VSVer(compilationOptions.VSVer, out compilationOptions.VSVer_update);
			if (compilationOptions.VSVer_year == null)
				compilationOptions.VSVer_year = vsver_year;

			IpcClient.Invoke<vaIPCnet.ConstructorReply, Constructor>(
				new Constructor() { filePath = filePath, compilationOptions = compilationOptions },
				out var retval, true
			);
			// A missing reply leaves instance null, which Create treats as failure.
			instance = retval?.instance;
			broken = false;
		}

		/// <summary>
		/// Captures the digits right after a leading v or V, e.g. "v143" yields 143; names without
		/// that prefix don't match.
		/// </summary>
		static readonly Lazy<Regex> RxToolsetNumber = new Lazy<Regex>(() => new Regex(@"(?<=^[vV])\d+", RegexOptions.Compiled));

		/// <summary>
		/// Picks the first threshold reached, checking from highest down, so 143 gives 2022 and 141
		/// gives 2017; numbers below 70, unparsable digits or unmatched names give null.
		/// </summary>
		static uint? VSVer_year_from_toolsetName(string toolset)
		{
			if (string.IsNullOrWhiteSpace(toolset))
				return null;

			var match = RxToolsetNumber.Value.Match(toolset);
			if (match.Success)
				if (uint.TryParse(match.Value, out uint toolset_num))
				{
					// https://en.wikipedia.org/wiki/Microsoft_Visual_C%2B%2B

					if (toolset_num >= 145)
						return 2026;

					if (toolset_num >= 143)
						return 2022;

					if (toolset_num >= 142)
						return 2019;

					if (toolset_num >= 141)
						return 2017;

					if (toolset_num >= 140)
						return 2015;

					if (toolset_num >= 120)
						return 2013;

					if (toolset_num >= 110)
						return 2012;

					if (toolset_num >= 100)
						return 2010;

					if (toolset_num >= 90)
						return 2008;

					if (toolset_num >= 80)
						return 2005;

					if (toolset_num >= 71)
						return 2003;

					if (toolset_num >= 70)
						return 2002;
				}

			return null;
		}

		static uint? VSVer_year_from_VSVer(string vsver)
		{
			uint? discard;
			return VSVer_year_from_VSVer(vsver, out discard);
		}

		/// <summary>
		/// The major number before the first dot picks the year, and the second part is read as the
		/// update number. The finally block sets the update even after a year is returned or when
		/// none matches, so "17.8.3" gives 2022 with update 8 and "6.1" gives null with update 1.
		/// </summary>
		static uint? VSVer_year_from_VSVer(string vsver, out uint? vsver_update)
		{
			vsver_update = null;

			if (string.IsNullOrWhiteSpace(vsver))
				return null;

			var strs = vsver.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
			if (strs == null || strs.Length == 0)
				return null;

			if (uint.TryParse(strs[0], out uint vsver_num))
				try
				{
					// https://en.wikipedia.org/wiki/Microsoft_Visual_C%2B%2B

					if (vsver_num >= 18)
						return 2026;

					if (vsver_num >= 17)
						return 2022;

					if (vsver_num >= 16)
						return 2019;

					if (vsver_num >= 15)
						return 2017;

					if (vsver_num >= 14)
						return 2015;

					if (vsver_num >= 12)
						return 2013;

					if (vsver_num >= 11)
						return 2012;

					if (vsver_num >= 10)
						return 2010;

					if (vsver_num >= 9)
						return 2008;

					if (vsver_num >= 8)
						return 2005;

					if (vsver_num >= 7)
						return 2003;
				}
				finally
				{
					if (strs.Length >= 2)
						if (uint.TryParse(strs[1], out uint vsver_upd))
							vsver_update = vsver_upd;
				}

			return null;
		}

		/// <summary>
		/// Skipped when broken; exceptions are swallowed since this also runs from the finalizer,
		/// where an escaping exception would end the process.
		/// </summary>
		void Destroy()
		{
			if (broken)
				return;

			try
			{
				var r = new Destructor() { instance = instance };
				IpcClient.Send(r, null, true);
			}
			catch { }
		}

		#endregion







		#region public methods

		public static IFileParser2 Create(string filePath, CompilationOptions compilationOptions)
		{
			try
			{
				var client = new FileParser_client(filePath, compilationOptions);
				// A constructor exception and a null instance both yield null, so callers get
				// either a client holding a handle or nothing.
				return client.instance == null ? null : client;
			}
			catch
			{ return null; }
		}

		public bool CheckInstance()
		{
			if (broken)
				return false;

			try
			{
				var msg = new CheckInstance() { instance = instance };
				IpcClient.Invoke<vaIPCnet.CheckInstanceReply, CheckInstance>(msg, out var reply, false);
				// Returns false for a broken client, a missing reply or any exception, without
				// marking the client broken.
				return reply == null ? false : reply.ok;
			}
			catch
			{ return false; }
		}

		public void Enable(bool enabled)
		{
			if (broken)
				return;

			try
			{
				var msg = new Enable()
				{
					instance = instance,
					enabled = enabled,
				};
				IpcClient.Send(msg, null, true);
			}
			catch
			{ }
		}

		public ParseResultsSketch Parse(ParseData data)
		{
			string discard;
			return Parse(data, out discard);
		}

		public ParseResultsSketch Parse(ParseFlags flags, Dictionary<string, string> modified_files, out string skipped, string project_dir = null)
		{
			ParseData data;
			// Validation parses send only the project directory and no checker settings; other
			// parses ignore project_dir and attach the second filter set plus a snapshot of its
			// options, so later SetCheckerOption2 calls don't change this request.
			if (flags.HasFlag(ParseFlags.ValidateConfig))
				data = new ParseData() { flags = flags, modified_files = modified_files, project_dir = project_dir };
			else
				data = new ParseData()
				{
					flags = flags,
					modified_files = modified_files,
					checker_filter = SourceManager_client.checkFilter2,
					warning_filter = SourceManager_client.warningFilter2,
					checker_options = SourceManager_client.GetCheckerOptionsCopy2(),
				};
			return Parse(data, out skipped);
		}

		public ParseResultsSketch Parse(ParseData data, out string skipped)
		{
			skipped = null;
			if (broken)
				return null;

			try
			{
				// Read under the same lock the crash handler writes with; e.g. after five recorded
				// crashes for a path, every client returns null here with that reason.
				lock (server_crash_counters)
					if (server_crash_counters.TryGetValue(sourceFilePath, out int crashCount))
						if (crashCount >= ParserDefaults.MaxCrashesPerFile)
						{
							// give up because we already crashed the parser N times while parsing this file
							skipped = "MaximumCrashesForASingleFile";
							return null;
						}

				return ParseOnServer(data, out skipped);
			}
			catch (System.OperationCanceledException)
			{
				// Cancellation propagates and leaves the client usable.
				throw;
			}
			catch (vaIPCnet.ServerCrashedIPCException e)    // server crashed - increment the counter for this file
			{
				// TryGetValue yields 0 for a new path, so the first crash stores 1.
				lock (server_crash_counters)
				{
					server_crash_counters.TryGetValue(sourceFilePath, out var crashCount);
					server_crash_counters[sourceFilePath] = ++crashCount;
				}

				broken = true;  // I can continue painlessly if I just create a new client
				exception = e.Message;
				return null;
			}
			catch (Exception e)
			{
				// Other failures break this client without counting against the file.
				broken = true;
				exception = e.Message;
				return null;
			}
		}

		protected ParseResultsSketch ParseOnServer(ParseData data, out string skipped)
		{
			if (!data.flags.HasFlag(ParseFlags.ValidateConfig))
				if (!ShouldFileBeParsed(sourceFilePath, compilationOptions, out skipped))
					return null;

			string filterSkipped = "";
			skipped = null;

			var msg = new Parse();
			msg.instance = instance;
			msg.data = data;

			IpcClient.Invoke<Parse.ReturnValue, Parse>(msg, out var retval, false);

			if (!data.flags.HasFlag(ParseFlags.FixHaltedParseErrors))
				retval?.results?.Fixes.RemoveAll(f => !ShouldFileBeParsed(f.Filename, compilationOptions, out string r));

			if (retval != null)
			{
				// Clears the modified files on the caller's ParseData once the server has replied,
				// so reusing the same object doesn't resend them.
				data.modified_files = null;
				foreach (var fix in retval.results.Fixes)
					fix.parent = retval.results;
				if (0 < filterSkipped.Length)
				{
					retval.results.info.debug_stdout += "\nSkipped filters:\n";
					retval.results.info.debug_stdout += filterSkipped;
					retval.results.info.debug_params += filterSkipped;
					retval.results.info.debug_stdout += "\n";
				}
			}

			return retval == null ? null : retval.results;
		}

		protected static bool ShouldFileBeParsed(string filename, CompilationOptions compilationOptions, out string reason)
		{
			reason = null;
			return true;
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				// The disposed flag makes Destroy run at most once, whether reached from Dispose
				// or the finalizer.
				Destroy();

				disposed = true;
			}
		}

		~FileParser_client()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) above.
			Dispose(false);
		}

		// This code added to correctly implement the disposable pattern.
		public void Dispose()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) above.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion







		#region FileParser interface

		public static List<ReplacementSketch> ClaimReplacementsNew(int token)
		{
			IpcClient.Invoke<ClaimReplacementsNew.ReturnValue, ClaimReplacementsNew>(
				new ClaimReplacementsNew() { token = token },
				out var retval, true
			);
			return retval?.replacements;
		}

		public static void DumpAll()
		{
			IpcClient.Send(new DumpAll(), null, true);
		}

		/// <summary>
		/// Unset options fall back to a column limit of 80, indent width 2 and spaces instead of
		/// tabs; null comes back on any exception or missing reply.
		/// </summary>
		public static string FormatCode(string code, FormatStyle style, uint? columnLimit = null, uint? indentWidth = null, bool? useTabs = null)
		{
			try
			{
				IpcClient.Invoke<FormatCode.ReturnValue, FormatCode>(
					new FormatCode()
					{
						code = code,
						style = style,
						column_limit = columnLimit ?? 80,
						indent_width = indentWidth ?? 2,
						use_tabs = useTabs ?? false,
					},
					out var retval, true
				);
				return retval?.formatted_code;
			}
			catch
			{ return null; }
		}

		#endregion
	}
}
