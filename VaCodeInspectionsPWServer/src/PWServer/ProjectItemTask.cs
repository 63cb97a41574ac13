/*
 * Runs one parse of a single project item in a child clang server process of its own and writes
 * the outcome to the inspection database. Execute reloads the item under the database write lock,
 * marks it Processing, snapshots the unsaved editor buffers and calls Parse, which spawns,
 * configures and then retires the child. StoreDependencies, StoreParseResults and
 * UpdateIncludedFileAnchors then persist the results, each under the write lock. Execute's finally
 * block clears the item, leaves it dirty, marks it failed or re-queues it, comparing the change
 * stamp taken at start with the current one. A static pool of normal-priority slots limits how
 * many children run at Normal priority at once; the rest start at BelowNormal and Write promotes
 * them when a slot frees.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using VaCodeInspectionsPWServer.Properties;
using TelvoVan.VaCodeInspections.IPC;
using TelvoVan.VaCodeInspections.PWServer;
using static vaIPCnet.InvokeOnServer;
using vaIPCnet;

namespace TelvoVan.VaCodeInspections.PWServer
{
	/// <summary>
	/// Parses a single ProjectItem (one configuration of one file) and stores the results in the database.
	/// </summary>
	internal partial class ProjectItemTask : LogWriterBase
	{
		/// <summary>Prefix of the parser's stderr lines that are forwarded to the server log.</summary>
		private const string PwLogPrefix = "*** PWLog: ";

		/// <summary>MessageBoxW uType flags for the parse confirmation prompt.</summary>
		private const uint MB_YESNOCANCEL = 0x00000003, MB_ICONQUESTION = 0x00000020, MB_SETFOREGROUND = 0x00010000, MB_TOPMOST = 0x00040000;

		/// <summary>MessageBoxW return values for the Cancel and No buttons.</summary>
		private const int IDCANCEL = 2, IDNO = 7;

		/// <summary>How long to wait for the child server process to exit after it was retired.</summary>
		private const int ChildExitWaitMs = 500;

		/// <summary>
		/// Fallback for the Utf8IfNoBom parse flag when Parse gets no configuration; readonly, so
		/// it can be read but not changed.
		/// </summary>
		public static readonly bool DefaultUtf8 = true;

		/// <summary>Only one confirmation prompt at a time, however many parse tasks are queued.</summary>
		private static readonly object confirmParseLock = new object();

		/// <summary>File names that are never recorded as included files of an item.</summary>
		private static readonly HashSet<string> headerlessDirCacheInvalidatingFilenames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			".clang-format",
			".clang-tidy",
		};

		/// <summary>
		/// Checks whose quick fixes carry a token for replacements that are claimed from the parser after the parse.
		/// </summary>
		private static readonly HashSet<string> checksWithNewReplacements = new HashSet<string>(StringComparer.Ordinal)
		{
			"modernize-use-equals-default",
		};

		/// <summary>
		/// Entity passed to the constructor; its File, Project and ProjectFile navigations are read
		/// without a context, so they must already be loaded, which is why the re-queue path in
		/// Execute loads them before creating the new task.
		/// </summary>
		private readonly dbProjectItem projectItem;

		/// <summary>
		/// Cached "Process '...'" title, filled lazily by getProjectRelativeDisplayFilename or by
		/// Execute; null until one of them succeeds.
		/// </summary>
		private volatile string displayName;

		/// <summary>
		/// Filled by the constructor, or by Execute from the owner project row when still empty;
		/// DebugProjectSuffix is its only reader.
		/// </summary>
		private volatile string projectName;

		/// <summary>
		/// Dirty flags the item was queued with; shown in Details and log lines, and OR'ed back
		/// into DirtyState when the parse is cancelled so the item stays dirty.
		/// </summary>
		private readonly ProjectItemDirtyState queueReason;

		/// <summary>
		/// Taken just before Parse; its values are what the parser sees for unsaved files, and its
		/// hashes are compared afterwards to detect buffers edited during the parse. Null until
		/// Execute reaches that step.
		/// </summary>
		private ValueCache.Snapshot bufferSnapshot;

		/// <summary>
		/// Tracker stamp read first thing in Execute; if the stamp differs when the task finishes,
		/// the results count as stale and the item may be re-queued.
		/// </summary>
		private long changeStampAtStart;

		/// <summary>
		/// -1 means not known yet, and Details only prints the count when it is 0 or more; every
		/// failure and skip path sets it to 0.
		/// </summary>
		private volatile int fixesCount = -1;

		/// <summary>
		/// Does no database work; the project name is captured now, while the entity's Project
		/// navigation can still be read.
		/// </summary>
		public ProjectItemTask(dbProjectItem item, ProjectItemDirtyState queueReason = ProjectItemDirtyState.NotDirty)
		{
			projectItem = item;
			this.queueReason = queueReason;
			CaptureProjectName();
		}

		/// <summary>
		/// Project name captured from the entity's Project navigation.
		/// </summary>
		private void CaptureProjectName()
		{
			// Reading the navigation may throw when it is not loaded; any exception is swallowed
			// and the name stays null.
			try
			{
				projectName = projectItem.Project?.Name;
			}
			catch
			{
				// Project is expected to be loaded before processing; if it isn't, we just won't display which project.
			}
		}

		/// <summary>
		/// Null when the File navigation is null; Execute treats a null or empty path as a degraded
		/// row and skips the parse.
		/// </summary>
		private string FilePath => projectItem.File?.Path;

		/// <summary>
		/// "Process '<file name>'", with the owning project appended when several projects are loaded.
		/// </summary>
		public override string Name
			=> "Process '" + (Path.GetFileName(FilePath) ?? FilePath ?? $"item {_projectItemId}") + "'" + DebugProjectSuffix();

		/// <summary>
		/// "Process '<project-relative path>'" once known, else the task's plain name.
		/// </summary>
		public override string LongName
		{
			get
			{
				// getProjectRelativeDisplayFilename stores its result in displayName, so the
				// relative path is computed at most once after it succeeds; until then the plain
				// Name is returned.
				string name = displayName ?? getProjectRelativeDisplayFilename();
				if (name != null)
					return name + DebugProjectSuffix();
				return Name;
			}
		}

		/// <summary>
		/// Suffix " from 'ProjectName'" when more than one project is loaded; otherwise empty.
		/// </summary>
		private string DebugProjectSuffix()
		{
			// Stays empty with a single project or an unknown name, so titles only grow when they
			// need to tell projects apart.
			if (SolutionManager.ProjectCount <= 1 || string.IsNullOrEmpty(projectName)) return string.Empty;
			return " from '" + projectName + "'";
		}

		/// <summary>
		/// Multi-line details of the item: the source file, the owning project, what made it dirty, and - once
		/// finished - how many fixes it produced.
		/// </summary>
		public override string Details
		{
			get
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder();

				if (!string.IsNullOrEmpty(FilePath))
					sb.AppendLine("File: " + FilePath);

				// Reports whether an unsaved buffer exists in the cache right now, which need not
				// be what the last parse read.
				if (!string.IsNullOrEmpty(FilePath) && ValueCache.TryGetEntry(FilePath, out _, out _))
					sb.AppendLine("Source: editor buffer (unsaved)");

				// The Project navigation may throw when not loaded; that line is skipped and the
				// rest is still shown.
				try
				{
					string project = projectItem.Project?.Name;
					if (!string.IsNullOrEmpty(project))
						sb.AppendLine("Project: " + project);
				}
				catch
				{
					// Show what we have, skip what isn't loaded.
				}

				string reason = DescribeDirtyState(queueReason);
				if (!string.IsNullOrEmpty(reason))
					sb.AppendLine("Reason: " + reason);

				// The fix count and error are set late in Execute, so they are shown only once the
				// task has finished or retired.
				if (State == States.Finished || State == States.Retired)
				{
					if (fixesCount >= 0)
						sb.AppendLine($"Fixes: {fixesCount}");

					if (parseFailed && !string.IsNullOrEmpty(parseFailureReason))
						sb.AppendLine("Error: " + parseFailureReason);
				}

				// Returns null rather than an empty string when nothing is known.
				return sb.Length > 0 ? sb.ToString().TrimEnd() : null;
			}
		}

		/// <summary>One item's dirty flags as a reason string, or null when NotDirty.</summary>
		private static string DescribeDirtyState(ProjectItemDirtyState state)
		{
			// NotDirty gives null so callers can leave out the reason clause entirely.
			if (state == ProjectItemDirtyState.NotDirty) return null;
			var reasons = DirtyReasons(state);
			// Falls back to the enum's own text when flags are set but none of them is one
			// DirtyReasons recognises.
			return reasons.Count > 0 ? string.Join(", ", reasons) : state.ToString();
		}

		/// <summary>Forwards the parser's "*** PWLog: " stderr lines to the server log.</summary>
		private void LogStderrMessages(string stderr)
		{
			// Cheap test first, so output without any prefixed line is never split.
			if (string.IsNullOrEmpty(stderr) || stderr.IndexOf(PwLogPrefix, StringComparison.Ordinal) < 0) return;

			// Splitting on '\n' and trimming '\r' handles CRLF output: "*** PWLog: done\r\n" logs
			// just "done".
			foreach (string line in stderr.Split('\n'))
			{
				if (line.StartsWith(PwLogPrefix, StringComparison.Ordinal))
					PwServerLog.LogInfo("Process", $"item {_projectItemId} ({FilePath}): {line.Substring(PwLogPrefix.Length).TrimEnd('\r')}");
			}
		}

		/// <summary>
		/// Human-readable list of the reasons contained in a dirty state.
		/// </summary>
		private static List<string> DirtyReasons(ProjectItemDirtyState state)
		{
			var reasons = new List<string>();

			// The four file-change flags collapse into one reason, so FileSizeChanged together
			// with FileSHAChanged yields a single "file modified".
			bool fileModified = (state & (ProjectItemDirtyState.FileChanged | ProjectItemDirtyState.FileSizeChanged | ProjectItemDirtyState.FileTimeChanged | ProjectItemDirtyState.FileSHAChanged)) != 0;

			// The order of these tests fixes the order of the reasons in the output.
			if ((state & ProjectItemDirtyState.New) != 0)
				reasons.Add("new file");
			if (fileModified)
				reasons.Add("file modified");
			if ((state & ProjectItemDirtyState.DependencyChanged) != 0)
				reasons.Add("included header changed");
			if ((state & ProjectItemDirtyState.ConfigurationChanged) != 0)
				reasons.Add("project configuration changed");
			if ((state & ProjectItemDirtyState.ForceReparse) != 0)
				reasons.Add("forced reparse");
			if ((state & ProjectItemDirtyState.CheckersConfigChanged) != 0)
				reasons.Add("inspection settings changed");
			if ((state & ProjectItemDirtyState.ParseFailed) != 0)
				reasons.Add("previous parse failed");
			if ((state & ProjectItemDirtyState.FileDoesntExist) != 0)
				reasons.Add("file missing");
			if ((state & ProjectItemDirtyState.FileNotAccessible) != 0)
				reasons.Add("file not accessible");

			return reasons;
		}

		/// <summary>All reasons of several dirty states, each with its count, in order of first appearance.</summary>
		internal static string SummarizeDirtyReasons(IEnumerable<ProjectItemDirtyState> states)
		{
			// Counts by reason text while the list keeps first-seen order; states [New,
			// New|FileChanged] give "new file x2, file modified x1".
			var dirtyCounts = new Dictionary<string, int>();
			var orderedReasons = new List<string>();
			// A null sequence is treated as empty and yields an empty string.
			foreach (ProjectItemDirtyState state in states ?? Enumerable.Empty<ProjectItemDirtyState>())
			{
				foreach (string reason in DirtyReasons(state))
				{
					if (!dirtyCounts.ContainsKey(reason))
					{
						dirtyCounts[reason] = 0;
						orderedReasons.Add(reason);
					}
					dirtyCounts[reason]++;
				}
			}
			return string.Join(", ", orderedReasons.Select(r => $"{r} x{dirtyCounts[r]}"));
		}

		/// <summary>
		/// Adjusts how many child server processes may run at normal priority at the same time.
		/// </summary>
		internal static void AdjustLowPriorityLimit(int limit)
		{
			// A negative limit is clamped to 0, which means no child gets Normal priority.
			if (limit < 0)
				limit = 0;
			lock (lpBalanceLock)
			{
				// The difference is added to the free count instead of resetting it, so slots
				// already held stay accounted for. With limit 2 and both held (free 0), setting 1
				// makes free -1; after one release free is 0, so no new slot until the second
				// release.
				int delta = limit - normalPriorityLimit;
				normalPriorityLimit = limit;
				Interlocked.Add(ref freeNormalPrioritySlots, delta);
			}
		}

		/// <summary>
		/// Serializes only AdjustLowPriorityLimit; acquire and release work on the counter with
		/// Interlocked alone.
		/// </summary>
		private static readonly object lpBalanceLock = new object();
		private static int normalPriorityLimit = 2;
		/// <summary>
		/// Static initializers run in textual order, so this reads the limit of 2 declared above;
		/// placed before it, it would start at 0.
		/// </summary>
		private static int freeNormalPrioritySlots = normalPriorityLimit;

		/// <summary>
		/// Set by AttachChildProcess and cleared in Parse's finally before the slot is released;
		/// Write, KillServer and StatusString read it while the parse runs.
		/// </summary>
		private volatile System.Diagnostics.Process childProcess;
		/// <summary>
		/// 0 or 1; an int so Interlocked.Exchange can flip it, which guarantees a task gives back
		/// at most the one slot it took.
		/// </summary>
		private int holdsNormalPrioritySlot;
		private volatile string progressStatusString;
		private volatile bool parseFailed;
		private volatile string parseFailureReason;
		/// <summary>
		/// Set by Parse when no results come back and by Execute's skip paths; Execute shows it as
		/// the status when the parse produced no info.
		/// </summary>
		private string skipReason;
		/// <summary>
		/// Stopwatch timestamp of the last priority change, 0 when not timing; AccountPriorityTime
		/// swaps it out to book the elapsed time.
		/// </summary>
		private long childStartTimestamp;

		/// <summary>
		/// Used only by the parse confirmation prompt; a zero hWnd shows the box without an owner
		/// window.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
		private static extern int MessageBoxW(IntPtr hWnd, string lpText, string lpCaption, uint uType);

		private int _projectItemId
		{
			get
			{
				return projectItem.Id;
			}
		}

		/// <summary>
		/// Returns null, leaving displayName unset, when the file or project file path is unknown
		/// or a navigation throws; LongName then falls back to Name.
		/// </summary>
		private string getProjectRelativeDisplayFilename()
		{
			try
			{
				if (string.IsNullOrEmpty(FilePath)) return null;
				string projectFilePath = projectItem.Project?.ProjectFile?.Path;
				if (string.IsNullOrEmpty(projectFilePath)) return null;

				string fileRel = ServerUtils.GetRelativePath(Path.GetDirectoryName(projectFilePath), FilePath);
				displayName = "Process '" + fileRel + "'";
				return displayName;
			}
			catch
			{
				return null;
			}
		}

		public override string[] GetAllowedActions()
		{
			// While running, "terminate" is offered first, ahead of the base actions.
			if (State == States.Running)
			{
				string[] baseActions = base.GetAllowedActions();
				if (baseActions.Length == 0)
					return new string[] { "terminate" };
				string[] actions = new string[1 + baseActions.Length];
				actions[0] = "terminate";
				baseActions.CopyTo(actions, 1);
				return actions;
			}
			return base.GetAllowedActions();
		}

		public override string GetUnsupportedActionMessage(string action, string[] args)
		{
			switch (action)
			{
				// Only valid while running; it cancels the task and returns null instead of an
				// error message.
				case "terminate":
					if (State != States.Running)
						return "Task is not running.";
					Cancel();
					return null;

				default:
					return base.GetUnsupportedActionMessage(action, args);
			}
		}

		protected override void Execute()
		{
			InspectionDatabase database = TaskQueue.GetInstance().database;
			// Captured before the database work, so a change made while the item is being loaded
			// still counts as a change during processing.
			changeStampAtStart = SolutionManager.ProjectItemChangeTracker.GetChangeStamp(_projectItemId);

			dbConfiguration configuration;
			string projDir;
			string ownerProjectName;
			// The write lock serializes database writers; the timing scopes split the wait for the
			// lock from the time spent holding it.
			using (TimingScope.StartTimingParseTaskOverhead())
			using (new WriteLockScope(InspectionDatabase.DatabaseLock))
			using (TimingScope.StartTimingParseTaskOverheadHold())
			using (PWCIDbContext db = database.CreateContext())
			{
				// Reloaded in a fresh context with its navigations; the entity in the field is not
				// used for writing state.
				var item = db.ProjectItems
					.Include(p => p.File)
					.Include(p => p.Configuration)
					.Include(p => p.Project)
					.FirstOrDefault(p => p.Id == _projectItemId);

				// Item deleted since it was queued; this return is before the try, so no state is
				// reset or recorded.
				if (item == null)
					return;

				// Mark the row as being processed until the parse has finished.
				item.ProcessingState = ProjectItemProcessingState.Processing;
				// Saved at once so the Processing state is visible while the parse runs outside
				// the lock.
				db.SaveChanges();

				// Null when ConfigurationId is null or the row is gone, which sends Execute down
				// the skip path below.
				configuration = db.Configurations.Find(item.ConfigurationId);

				// Find the owning project's ProjectFile path (if any), to compute project-relative display names.
				var ownerProject = db.Projects.Find(item.ProjectId);
				ownerProjectName = ownerProject?.Name;
				projDir = string.Empty;
				// projDir stays empty without an owner project or project file; Path.Combine with
				// an empty first part returns the path unchanged, so relative include dirs are
				// then resolved against the process working directory.
				if (ownerProject != null)
				{
					if (ownerProject.ProjectFileId.HasValue)
					{
						var projFileRow = db.Files.Find(ownerProject.ProjectFileId);
						if (projFileRow != null)
							projDir = Path.GetDirectoryName(projFileRow.Path) ?? string.Empty;
					}
				}
			}

			bool titleChanged = false;
			if (displayName == null && !string.IsNullOrEmpty(FilePath))
			{
				// Only needed when the entity's own navigations lack the project file path,
				// because getProjectRelativeDisplayFilename returns null in that case; projDir
				// from the database is used instead.
				if (string.IsNullOrEmpty(this.projectItem.Project?.ProjectFile?.Path))
				{
					displayName = "Process '" + ServerUtils.GetRelativePath(projDir, FilePath) + "'";
					titleChanged = true;
				}
			}
			if (String.IsNullOrEmpty(projectName) && !String.IsNullOrEmpty(ownerProjectName))
			{
				projectName = ownerProjectName;
				titleChanged = true;
			}
			// One MarkChanged for both title updates, so listeners refresh once.
			if (titleChanged)
				MarkChanged();

			bool failed = false;
			bool cancelled = false;
			try
			{
				PwServerLog.LogDetail("Process", $"processing item {_projectItemId}: {FilePath}");
				// Cancellation before any work lands in the OperationCanceledException handler
				// below and is rethrown.
				TaskCancellationToken.ThrowIfCancellationRequested();

				// Degraded rows (no file row, or a configuration row that was deleted or is stale) have nothing
				// to parse with. Record a failed parse instead.
				if (string.IsNullOrEmpty(FilePath) || configuration == null)
				{
					// failed=true makes the finally block record ParseFailed on the row, with this
					// text as the reason.
					skipReason = string.IsNullOrEmpty(FilePath)
						? "item has no file row (FileId is null) - needs a full solution walk"
						: "item has no configuration row (ConfigurationId is null or stale) - needs a full solution walk";
					PwServerLog.LogWarning("Process", $"skipping item {_projectItemId} ({FilePath}): {skipReason}");
					failed = true;
					parseFailed = true;
					fixesCount = 0;
					progressStatusString = skipReason;
					parseFailureReason = skipReason;
					return;
				}

				// False only for No; the Cancel button ends the process inside the prompt.
				if (!ConfirmBeforeParsing())
				{
					skipReason = "parse cancelled from the debug confirmation prompt";
					PwServerLog.LogWarning("Process", $"item {_projectItemId} ({FilePath}): {skipReason}");
					failed = true;
					parseFailed = true;
					fixesCount = 0;
					progressStatusString = skipReason;
					parseFailureReason = skipReason;
					return;
				}

				// Must come before Parse, which sends these buffer values to the parser, and
				// before UpdateIncludedFileAnchors, which compares against them.
				bufferSnapshot = ValueCache.CreateSnapshot();

				ProgressStatus("parsing");

				ParseResultsSketch parseResults;
				using (TimingScope.StartTimingClangTidyParse())
				{
					// Parse signals failure with null or with results lacking info; exceptions
					// propagate to the handler below.
					parseResults = Parse(configuration, projDir);
				}

				if (parseResults?.info != null)
				{
					ProgressStatus("storing results");

					using (TimingScope.StartTimingIncludeDepsUpdate())
					{
						StoreDependencies(database, parseResults);
					}

					using (TimingScope.StartTimingResultStore())
					{
						// StoreParseResults and UpdateIncludedFileAnchors each take the write lock
						// and open their own context.
						StoreParseResults(database, parseResults);
						UpdateIncludedFileAnchors(database, parseResults);
					}

					int fixCount = parseResults.Fixes?.Count ?? 0;
					fixesCount = fixCount;
					// Status values of 100 and more count as failure, and the uint cast makes a
					// negative value huge, so -1 fails too while 3 succeeds. This does not set
					// failed, so the results are kept and the finally block does not mark the item
					// ParseFailed.
					parseFailed = (uint)parseResults.info.success >= 100u;
					// E.g. "1 fix" on success, or "<status>, 3 fixes" on failure.
					progressStatusString = !parseFailed
						? $"{fixCount} fix{(fixCount == 1 ? "" : "es")}"
						: $"{parseResults.info.success}, {fixCount} fix{(fixCount == 1 ? "" : "es")}";
					if (parseFailed)
						parseFailureReason = parseResults.info.success.ToString();

					string reasonText = DescribeDirtyState(queueReason);
					string dirtyClause = string.IsNullOrEmpty(reasonText) ? "" : " [" + reasonText + "]";
					if ((uint)parseResults.info.success >= 100u)
					{
						PwServerLog.LogWarning("Process",
							$"item {_projectItemId} ({FilePath}){dirtyClause} finished with failure status={parseResults.info.success}, {fixCount} fix{(fixCount == 1 ? "" : "es")}");
					}
					else
					{
						PwServerLog.LogInfo("Process",
							$"finished item {_projectItemId} ({FilePath}){dirtyClause}: status={parseResults.info.success}, {fixCount} fix{(fixCount == 1 ? "" : "es")}");
					}
					LogStderrMessages(parseResults.info.debug_stderr);
				}
				else
				{
					// A parse that returned nothing because of cancellation is reported as
					// cancelled, not as a failure.
					TaskCancellationToken.ThrowIfCancellationRequested();
					failed = true;
					parseFailed = true;
					fixesCount = 0;
					// skipReason carries the parser's error text when Parse recorded one.
					progressStatusString = string.IsNullOrWhiteSpace(skipReason) ? "parse failed" : skipReason;
					parseFailureReason = progressStatusString;
				}
			}
			catch (OperationCanceledException)
			{
				cancelled = true;
				// Keeps the phase reached, e.g. "cancelled while parsing".
				progressStatusString = string.IsNullOrEmpty(progressStatusString) ? "cancelled" : $"cancelled while {progressStatusString}";
				// Rethrown so the base task sees the cancellation; the finally block runs first.
				throw;
			}
			catch (Exception exc)
			{
				// Any other exception is logged and counted but not rethrown; the task finishes as
				// Failed.
				Interlocked.Increment(ref SessionStats.StoreExceptions);
				SessionStats.StartSession();
				PwServerLog.LogError("ProcessProjectItem", $"Exception for item {_projectItemId}: {exc}");
				failed = true;
				parseFailed = true;
				fixesCount = 0;
				progressStatusString = exc.Message;
				parseFailureReason = exc.Message;
			}
			finally
			{
				// Skipped when the tool is stopping: the item then keeps its processing state.
				if (!CancellationToken.IsCancellationRequested)
				{
					try
					{
						using (TimingScope.StartTimingParseTaskOverhead())
						using (new WriteLockScope(InspectionDatabase.DatabaseLock))
						using (TimingScope.StartTimingParseTaskOverheadHold())
						using (PWCIDbContext db = database.CreateContext())
						{
							var ownItem = db.ProjectItems.Find(_projectItemId);
							if (ownItem != null)
							{
								db.Entry(ownItem).Reference(p => p.Project).Load();
								bool projectExcluded = ownItem.Project?.IsExcluded ?? false;
								// Results are stale when the parse failed or the tracker stamp
								// moved. Re-queueing also needs the row dirty now and its project
								// not excluded; an edit during the parse usually meets all three.
								bool ignoreResults = failed || SolutionManager.ProjectItemChangeTracker.GetChangeStamp(_projectItemId) != changeStampAtStart;
								bool requeue = (ownItem.DirtyState != ProjectItemDirtyState.NotDirty && !projectExcluded) && ignoreResults;

								// Cancelled without a reason to re-queue: the row leaves
								// Processing but gets queueReason back, or ParseFailed when there
								// was none, so it is parsed again later.
								if (cancelled && !requeue)
								{
									// Aborted parse: leave the item dirty.
									ownItem.ProcessingState = ProjectItemProcessingState.None;
									ownItem.DirtyState |= queueReason != ProjectItemDirtyState.NotDirty ? queueReason : ProjectItemDirtyState.ParseFailed;
									SolutionManager.ProjectItemChangeTracker.MarkChanged(ownItem);
									db.SaveChanges();
								}
								else if (requeue)
								{
									// The item changed while it was being parsed: mark it queued and parse it again.
									ProjectItemDirtyState reQueueReason = ownItem.DirtyState;
									ownItem.ProcessingState = ProjectItemProcessingState.Queued;
									ownItem.DirtyState = ProjectItemDirtyState.NotDirty;
									db.SaveChanges();
									// Reload the navigations the new task uses.
									db.Entry(ownItem).Reference(p => p.File).Load();
									db.Entry(ownItem).Reference(p => p.Configuration).Load();
									if (ownItem.Project != null)
									{
										db.Entry(ownItem.Project).Reference(p => p.ProjectFile).Load();
									}

									// The new task gets the same priority this one was scheduled
									// with.
									var requestPriority = (TaskQueue.TaskPriority)base.ScheduledPriority;
									PwServerLog.LogDetail("Queue", $"re-queued item {_projectItemId} (changed during processing) at {requestPriority} priority, reason={reQueueReason}");
									TaskQueue.GetInstance().Enqueue(new ProjectItemTask(ownItem, reQueueReason), requestPriority);
								}
								else
								{
									// Failure replaces all flags with ParseFailed; on success,
									// dirt that arrived while the stamp stayed the same is
									// cleared, since this parse already covered it.
									ownItem.ProcessingState = ProjectItemProcessingState.None;
									if (failed)
									{
										ownItem.DirtyState = ProjectItemDirtyState.ParseFailed;
									}
									else if (ownItem.DirtyState != ProjectItemDirtyState.NotDirty && !projectExcluded)
									{
										PwServerLog.LogDetail("Queue", $"item {_projectItemId}: dirt {ownItem.DirtyState} already reflected by this parse; cleared without re-queue.");
										ownItem.DirtyState = ProjectItemDirtyState.NotDirty;
									}
									db.SaveChanges();
								}
							}
						}
					}
					catch (Exception exc)
					{
						// If this bookkeeping fails, the row keeps the Processing state set at the
						// start.
						PwServerLog.LogError("Process", $"Failed to reset ProcessingState for item {_projectItemId}: {exc}");
					}
				}
			}
		}

		/// <summary>
		/// Replaces the item's stored parse results with the new ones, including its quick fixes.
		/// </summary>
		private void StoreParseResults(InspectionDatabase database, ParseResultsSketch parseResults)
		{
			byte[] debug_stdout_data = null;
			byte[] debug_yaml_data = null;
			// Debug output is compressed and stored only when the server state asks for it;
			// otherwise those columns stay null.
			if (PwServerState.Instance.StoreDebugOutput)
			{
				int debug_stdout_orig_size;
				int debug_yaml_orig_size;
				using (TimingScope.StartTimingDebugCompress())
				{
					debug_stdout_data = ServerUtils.CompressText(parseResults.info.debug_stdout, out debug_stdout_orig_size);
					debug_yaml_data = ServerUtils.CompressText(parseResults.info.debug_yaml, out debug_yaml_orig_size);
				}
				// BytesIn counts the uncompressed sizes and BytesOut the compressed ones.
				Interlocked.Add(ref SessionStats.BytesIn, debug_stdout_orig_size + debug_yaml_orig_size);
				Interlocked.Add(ref SessionStats.BytesOut, (debug_stdout_data?.Length ?? 0) + (debug_yaml_data?.Length ?? 0));
			}

			using (new WriteLockScope(InspectionDatabase.DatabaseLock))
			using (TimingScope.StartTimingStoreHold())
			using (PWCIDbContext db = database.CreateContext())
			{
				using (TimingScope.StartTimingStoreDelete())
				{
					// All earlier sketch rows of this item are deleted before one new row is
					// inserted, under the same write lock.
					db.Database.ExecuteSqlRaw("DELETE FROM ParseResultsSketches WHERE ProjectItemId = {0}", _projectItemId);
				}

				string checkerOptionsJson = null;
				if (parseResults.data?.checker_options != null)
				{
					// Copied into a Dictionary so it serializes as a plain JSON object.
					var checkerOptions = new Dictionary<string, string>();
					foreach (KeyValuePair<string, string> option in parseResults.data.checker_options)
						checkerOptions[option.Key] = option.Value;
					checkerOptionsJson = JsonConvert.SerializeObject(checkerOptions);
				}

				// Start and end times are converted to UTC and stored with a zero offset.
				dbParseResultsSketch sketchToInsert = new dbParseResultsSketch
				{
					ProjectItemId = _projectItemId,
					DebugParams = parseResults.info.debug_params,
					DebugStdoutZ = debug_stdout_data,
					DebugStderr = parseResults.info.debug_stderr,
					DebugYamlZ = debug_yaml_data,
					StartTime = new DateTimeOffset(parseResults.info.start_time.ToUniversalTime(), TimeSpan.Zero),
					EndTime = new DateTimeOffset(parseResults.info.end_time.ToUniversalTime(), TimeSpan.Zero),
					ParseGuid = parseResults.info.parse_guid.ToString(),
					Success = (int)parseResults.info.success,
					CheckerOptions = checkerOptionsJson,
				};
				// ParseFlags and the filter columns stay null when the results carry no data
				// block.
				sketchToInsert.ParseFlags = parseResults.data == null ? (int?)null : (int)parseResults.data.flags;
				sketchToInsert.ProjectDir = parseResults.data?.project_dir;
				sketchToInsert.CheckerFilter = parseResults.data?.checker_filter;
				sketchToInsert.WarningFilter = parseResults.data?.warning_filter;

				// Paths that cannot be canonicalized are dropped from the prefetch; the set
				// ignores case so differently cased names share one entry.
				if (parseResults.Fixes != null)
				{
					// Load the files the fixes refer to in one query, so adding the fixes finds them in the cache.
					var fixFileNames = parseResults.Fixes
						.Where(f => !String.IsNullOrEmpty(f.Filename))
						.Select(f => SolutionManager.GetCanonicalPath(f.Filename, null))
						.Where(p => p != null)
						.ToHashSet(StringComparer.OrdinalIgnoreCase);
					if (fixFileNames.Count > 0)
					{
						foreach (var file in db.Files.Where(f => fixFileNames.Contains(f.Path)))
							db.FileCache[file.Path] = file;
					}

					// Fixes without a file name get no file row and are dropped, so the stored fix
					// count can be lower than parseResults.Fixes.Count.
					foreach (QuickFixSketch fix in parseResults.Fixes)
					{
						dbFile fixFile = null;
						if (!string.IsNullOrEmpty(fix.Filename))
							fixFile = SolutionManager.GetOrAddFile(db, fix.Filename, null, null);
						// A fix whose file cannot be resolved to a row is dropped, since every
						// stored fix needs a file; a row added here gets its id when saved.
						if (fixFile != null)
						{
							// HasFix is true only when some action has a non-empty Replacements
							// list; Replacements_new is not considered.
							sketchToInsert.Fixes.Add(new dbFix
							{
								ProjectItemId = _projectItemId,
								CheckName = fix.CheckName,
								File = fixFile,
								Tooltip = fix.Tooltip,
								TriggerLine = fix.TriggerLine,
								Valid = fix.Valid,
								QuickFixSketchJson = JsonConvert.SerializeObject(fix),
								HasFix = fix.Actions != null && fix.Actions.Any(a => a.Replacements != null && a.Replacements.Count > 0),
								TriggerSpanStart = fix.pendingTriggerSpan?.start,
								TriggerSpanLength = fix.pendingTriggerSpan?.length,
								TriggerSpanMode = fix.pendingTriggerSpan?.mode,
							});
						}
					}
				}

				db.ParseResultsSketches.Add(sketchToInsert);
				using (TimingScope.StartTimingStoreSave())
				{
					// One save inserts the sketch, its fixes and any file rows added for them.
					db.SaveChanges();
				}

				// Lowest id among the new fixes; with no fixes it stays int.MaxValue and is passed
				// to ChangeLog unchanged.
				int firstFixId = int.MaxValue;
				foreach (dbFix storedFix in sketchToInsert.Fixes)
				{
					if (storedFix.Id < firstFixId)
						firstFixId = storedFix.Id;
				}
				ChangeLog.AddIntRecord(_projectItemId, firstFixId, FilePath);
			}
		}

		/// <summary>
		/// Stamps the parsed file and its included files with whether they were parsed from an editor buffer and
		/// which content they had, and marks the item dirty again if an editor buffer changed during the parse.
		/// </summary>
		private void UpdateIncludedFileAnchors(InspectionDatabase database, ParseResultsSketch parseResults)
		{
			// The item's own file plus the canonical paths of its included files, minus the
			// ignored file names.
			List<string> files = new List<string>();
			if (!string.IsNullOrEmpty(FilePath))
				files.Add(FilePath);

			if (parseResults?.info?.included_files != null)
			{
				foreach (string included in parseResults.info.included_files)
				{
					if (!string.IsNullOrEmpty(included) && !IsIgnoredDependency(included))
						files.Add(SolutionManager.GetCanonicalPath(included, null));
				}
			}

			if (files.Count == 0)
				return;

			using (new WriteLockScope(InspectionDatabase.DatabaseLock))
			using (TimingScope.StartTimingBufferProvenanceHold())
			using (PWCIDbContext db = database.CreateContext())
			{
				// One query for all paths; paths with no file row are skipped.
				List<dbFile> fileRows = db.Files.Where(f => files.Contains(f.Path)).ToList();
				bool changed = false;
				foreach (dbFile file in fileRows)
				{
					// A path in the snapshot counts as parsed from a buffer and takes the buffer's
					// hash; otherwise the stored disk hash. Only rows whose values differ are
					// touched.
					bool fromBuffer = bufferSnapshot.TryGetHash(file.Path, out string bufferSha);
					string contentSha = fromBuffer ? bufferSha : file.Sha256Hash;
					if (file.ParsedFromBuffer != fromBuffer || file.ParsedContentSha != contentSha)
					{
						file.ParsedFromBuffer = fromBuffer;
						file.ParsedContentSha = contentSha;
						changed = true;
					}
				}

				// If any of these buffers changed since the snapshot, the row gets FileChanged and
				// a tracker change; Execute's finally re-queues when the row is dirty and its
				// stamp moved.
				if (bufferSnapshot.HasChanged(files))
				{
					dbProjectItem ownItem = db.ProjectItems.Find(_projectItemId);
					if (ownItem != null)
					{
						ownItem.DirtyState |= ProjectItemDirtyState.FileChanged;
						SolutionManager.ProjectItemChangeTracker.MarkChanged(ownItem);
						changed = true;
						PwServerLog.LogInfo("Process", $"item {_projectItemId} ({FilePath}): editor buffers changed while parsing; re-queued.");
					}
				}

				// Saves only when a row was actually modified.
				if (changed)
					db.SaveChanges();
			}
		}

		private static bool IsIgnoredDependency(string path)
		{
			try
			{
				// Compared by file name only and ignoring case; a path Path.GetFileName rejects
				// counts as not ignored.
				return headerlessDirCacheInvalidatingFilenames.Contains(Path.GetFileName(path));
			}
			catch
			{
				return false;
			}
		}

		/// <summary>Inserts one included-file dependency row per file with a single prepared command.</summary>
		private void InsertIncludeDependencies(PWCIDbContext db, IDbContextTransaction transaction, List<dbFile> files)
		{
			// Raw command on EF's own connection; it must join the caller's transaction, and every
			// file needs a saved id.
			using (DbCommand command = db.Database.GetDbConnection().CreateCommand())
			{
				DbParameter AddParameter(string name, object value)
				{
					DbParameter parameter = command.CreateParameter();
					parameter.ParameterName = name;
					parameter.Value = value;
					command.Parameters.Add(parameter);
					return parameter;
				}

				command.Transaction = transaction.GetDbTransaction();
				command.CommandText = "INSERT INTO ProjectItemDependencies (ProjectItemId, DependsOnFileId, DependencyType) VALUES ($item, $file, $type)";
				AddParameter("$item", _projectItemId);
				// Placeholder value; each loop pass sets the real file id before executing.
				DbParameter fileParameter = AddParameter("$file", 0);
				AddParameter("$type", (int)ProjectItemDependencyType.IncludedFile);
				// Prepared once and executed once per file, so a file listed twice is inserted
				// twice.
				command.Prepare();
				foreach (dbFile file in files)
				{
					fileParameter.Value = file.Id;
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Optional confirmation prompt before each parse. Yes parses; No fails the parse (an artificial error);
		/// Cancel crashes the server process.
		/// </summary>
		private bool ConfirmBeforeParsing()
		{
			if (!PwServerState.Instance.ConfirmEachParse)
				return true;

			// The old status is restored in the finally block whatever the answer.
			string previousStatus = progressStatusString;
			progressStatusString = "waiting for parse confirmation";
			MarkChanged();
			try
			{
				// Other tasks wanting a prompt wait here, inside their Execute, until this box is
				// answered.
				lock (confirmParseLock)
				{
					string text = $"Parse item {_projectItemId}?\n\n{FilePath}\n\nYes - parse it.\nNo - fail this parse (artificial error).\nCancel - crash the server process (artificial crash).";
					int answer = MessageBoxW(IntPtr.Zero, text, "VA project-wide inspections - confirm parse", MB_YESNOCANCEL | MB_ICONQUESTION | MB_SETFOREGROUND | MB_TOPMOST);
					// FailFast ends the process at once, without running finally blocks.
					if (answer == IDCANCEL)
						Environment.FailFast($"PW debug tools: artificial crash while parsing item {_projectItemId} ({FilePath}).");
					// Only No returns false; Yes, and any other return value, let the parse go on.
					return answer != IDNO;
				}
			}
			finally
			{
				progressStatusString = previousStatus;
				MarkChanged();
			}
		}

		/// <summary>
		/// Parses the item's file in a child clang server of its own, with the given configuration.
		/// </summary>
		private ParseResultsSketch Parse(dbConfiguration configuration, string projectDir)
		{
			string instanceName = null;
			string tempDir = null;

			// Relative paths are taken as relative to the project directory.
			string ResolvePath(string path)
			{
				if (!Path.IsPathRooted(path))
					return Path.Combine(projectDir, path);
				return path;
			}

			// Example: "inc; ..\shared;" with projectDir C:\p becomes "C:\p\inc;C:\shared"; empty
			// entries are dropped. On any exception the list is returned as given.
			string NormalizePaths(string list)
			{
				if (string.IsNullOrWhiteSpace(list))
					return list;
				try
				{
					IEnumerable<string> paths = list.Split(';')
						.Select(p => p.Trim())
						.Where(p => !string.IsNullOrWhiteSpace(p))
						.Select(ResolvePath)
						.Select(p => Path.GetFullPath(p));
					return string.Join(";", paths);
				}
				catch (Exception exc)
				{
					Trace.TraceWarning($"[ProcessProjectItem] failed to normalize include/source paths for item {_projectItemId}: {exc.Message}");
					return list;
				}
			}

			try
			{
				// Set before get_instance_name so both the instance name and the spawned server
				// use the "$CIPW_<id>" suffix; these static settings are cleared in the finally
				// block.
				InvokeOnServer.target_modifier = (ref vaIPCnet.Target target) => target.server += $"$CIPW_{_projectItemId}";
				InvokeOnServer.cancellation_token = TaskCancellationToken;
				instanceName = InvokeOnServer.get_instance_name<TelvoVan.VaCodeInspections.IPC.Messages.SourceManager>(null);
				using (TimingScope.StartTimingChildStart())
				{
					// Registered before the child is initialized, so a crash during setup already
					// goes through OnServerRestarting.
					InvokeOnServer.RegisterServerRestartingCallback(instanceName, OnServerRestarting);
					// Per-item temp folder, removed by DeleteTempDir in the finally block.
					tempDir = Path.Combine(PwServerState.Instance.TempDir, $"CIPW_{_projectItemId}");
					using (TimingScope.StartTimingChildSpawn())
					{
						SourceManager_client.Initialize(tempDir, PwServerState.Instance.ConfirmFlagToParser);
					}
					using (TimingScope.StartTimingChildAcquire())
					{
						// Leaves childProcess null when no process id is found yet; it is tried
						// again after the parser is created.
						AttachChildProcess(instanceName);
					}
				}

				TimingScope setupTiming = TimingScope.StartTimingChildSetup();
				PwServerState state = PwServerState.Instance;
				CheckersConfig checkersConfig;
				// The read lock is held only while the settings reference is fetched.
				using (ReadLockScope readLock = state.AcquireReadLock())
				{
					checkersConfig = state.CheckerSettings;
				}
				// Null settings give empty filters.
				string checkFilter = string.Join(",", checkersConfig?.checkFilter ?? new List<string>());
				string warningFilter = string.Join(",", checkersConfig?.warningFilter ?? new List<string>());
				SourceManager_client.SetCheckerFilter2(checkFilter, warningFilter);
				if (checkersConfig?.checkerOptions != null)
				{
					foreach (KeyValuePair<string, string> option in checkersConfig.checkerOptions)
						SourceManager_client.SetCheckerOption2(option.Key, option.Value);
				}

				CompilationOptions options = new CompilationOptions
				{
					SystemIncludeDirs = NormalizePaths(configuration?.SystemIncludeDirs ?? ""),
					UserIncludeDirs = NormalizePaths(configuration?.UserIncludeDirs ?? ""),
					SourceDirs = NormalizePaths(configuration?.SourceDirs ?? ""),
					ForcedIncludes = NormalizePaths(configuration?.ForcedIncludes ?? ""),
					Defines = configuration?.Defines ?? "",
					Flags = configuration?.AdditionalCompileFlags ?? "",
					ProjectDir = projectDir,
				};
				// These defaults apply only when configuration is null.
				options.SuppressErrors = configuration?.SuppressErrors ?? true;
				options.EnableWarnings = configuration?.EnableWarnings ?? false;
				options.EnableProfiling = configuration?.EnableProfiling ?? false;
				options.IsManaged = configuration?.IsManaged ?? false;
				options.Is64Bit = configuration?.Is64Bit ?? false;
				options.CompileAsC = configuration?.CompileAsC ?? false;
				options.CppStd = configuration?.CppStd ?? 0;
				options.stdafx_h = configuration?.StdafxH ?? string.Empty;
				options.UTF8IfNoBom = configuration?.UTF8IfNoBom ?? false;
				options.ExtensionlessFileIsHeader = configuration?.ExtensionlessFileIsHeader ?? true;
				options.ExtHeader = configuration?.ExtHeader;
				options.DefaultOptions = false;
				options.PlatformToolset = configuration?.PlatformToolset ?? string.Empty;
				options.VSVer = configuration?.VSVer ?? string.Empty;
				if (configuration?.NoStdInc ?? false)
					options.Flags += ";-nostdinc";
				// Flags is a semicolon list and a target is always appended; with empty Flags and
				// no Target it becomes ";-target;x86_64-pc-windows-msvc19.5.0".
				options.Flags = options.Flags + ";-target;" + (string.IsNullOrWhiteSpace(configuration?.Target) ? "x86_64-pc-windows-msvc19.5.0" : configuration.Target);

				IFileParser2 parser = FileParser_client.Create(FilePath, options);
				try
				{
					// Ended by hand so the parse itself is not counted as setup time.
					setupTiming.Dispose();
					if (childProcess == null)
						AttachChildProcess(instanceName);

					string error = null;
					// Check, Fixes and Includes are always set; Utf8IfNoBom is added when the
					// configuration reads UTF-8 without a BOM (DefaultUtf8 when there is no
					// configuration), and NoLocalCache when the local cache is off.
					ParseFlags flags = ParseFlags.Check | ParseFlags.Fixes | ((configuration?.UTF8IfNoBom ?? DefaultUtf8) ? ParseFlags.Utf8IfNoBom : ParseFlags.None) | ParseFlags.Includes | (ParserDefaults.UseLocalCache ? ParseFlags.None : ParseFlags.NoLocalCache);
					// Buffer values come from the snapshot, so the content parsed matches what
					// UpdateIncludedFileAnchors records.
					Dictionary<string, string> bufferValues = bufferSnapshot.GetValues();
					ParseResultsSketch parseResults;
					using (TimingScope.StartTimingChildParse())
					{
						// With no parser the results are null and error stays null, so the generic
						// reason below is used.
						parseResults = parser != null ? parser.Parse(flags, bufferValues, out error, options?.ProjectDir) : null;
					}

					if (parseResults?.info == null)
					{
						skipReason = string.IsNullOrWhiteSpace(error) ? "parse failed (no results returned)" : error;
						if (!TaskCancellationToken.IsCancellationRequested)
							PwServerLog.LogWarning("Process", $"parse failed for item {_projectItemId} ({FilePath}): {skipReason}");
					}

					// Replacements are claimed only when the local cache is in use.
					if (ParserDefaults.UseLocalCache && parseResults != null)
					{
						using (TimingScope.StartTimingClaimCleanup())
						{
							ClaimNewReplacements(parseResults);
						}
					}

					InvokeOnServer.clear_cancellation_token();
					return parseResults;
				}
				finally
				{
					if (parser != null)
						GC.SuppressFinalize(parser);
				}
			}
			finally
			{
				// Books the last stretch as low priority when no slot is held at the end.
				AccountPriorityTime(holdsNormalPrioritySlot == 0);
				// Cleared before the slot is released, so Write sees no child and cannot promote
				// one that is being retired.
				System.Diagnostics.Process child = childProcess;
				childProcess = null;
				ReleaseNormalPrioritySlot();
				using (TimingScope.StartTimingChildStop())
				{
					try
					{
						using (TimingScope.StartTimingStopInstance())
						{
							InvokeOnServer.UnregisterServerRestartingCallback(instanceName);
							// Retiring comes before waiting for exit and deleting the temp folder,
							// so the folder is deleted only after the child was asked to stop.
							vaIPCnet.Client.RetireServerInstance(instanceName);
						}
					}
					catch (Exception exc)
					{
						Trace.TraceWarning($"[ProcessProjectItem] failed to stop child clang server instance for item {_projectItemId}: {exc.Message}");
					}

					InvokeOnServer.clear_target_modifier();
					InvokeOnServer.clear_cancellation_token();

					try
					{
						using (TimingScope.StartTimingWaitExit())
						{
							// Waits at most ChildExitWaitMs; a child still running after that is
							// disposed anyway.
							child?.WaitForExit(ChildExitWaitMs);
						}
					}
					catch (Exception exc)
					{
						Trace.TraceWarning($"[ProcessProjectItem] waiting for child clang server of item {_projectItemId} to exit failed: {exc.Message}");
					}
					child?.Dispose();

					using (TimingScope.StartTimingDeleteTemp())
					{
						DeleteTempDir(tempDir);
					}
				}
			}
		}

		/// <summary>Deletes the item's temporary folder, retrying a few times.</summary>
		private void DeleteTempDir(string tempDir)
		{
			if (string.IsNullOrWhiteSpace(tempDir))
				return;

			// Up to four tries with sleeps of 50, 100 and 150 ms between them; after the fourth
			// failure a warning is traced and it gives up.
			int attempt = 0;
			while (true)
			{
				try
				{
					// A folder already gone counts as done.
					if (!Directory.Exists(tempDir))
						break;
					Directory.Delete(tempDir, true);
					break;
				}
				catch (Exception exc)
				{
					if (attempt == 3)
					{
						Trace.TraceWarning($"[ProcessProjectItem] temp dir cleanup failed for item {_projectItemId}: {exc.Message}");
						break;
					}
					Thread.Sleep(50 * (attempt + 1));
				}
				attempt++;
			}
		}

		/// <summary>Fetches the pending new replacements of the quick fixes that carry a token for them.</summary>
		private void ClaimNewReplacements(ParseResultsSketch parseResults)
		{
			if (parseResults?.Fixes == null)
				return;

			foreach (QuickFixSketch fix in parseResults.Fixes)
			{
				// Only checks listed in checksWithNewReplacements are claimed.
				if (fix?.Actions != null && fix.CheckName != null && checksWithNewReplacements.Contains(fix.CheckName))
				{
					foreach (QuickFixActionSketch action in fix.Actions)
					{
						if (action != null && action.Replacements_new__token > 0)
						{
							try
							{
								// A failed claim is ignored; the list is replaced only with a
								// non-empty result.
								List<ReplacementSketch> replacements = FileParser_client.ClaimReplacementsNew(action.Replacements_new__token);
								if (replacements != null && replacements.Count > 0)
									action.Replacements_new = replacements;
							}
							catch (Exception)
							{
							}
							// Zeroed in every case so a token is never claimed twice and
							// serialized fixes carry no live token.
							action.Replacements_new__token = 0;
						}
					}
				}
			}
		}

		protected override string StatusString
		{
			get
			{
				// Running with a child but no slot means it is at BelowNormal priority.
				if (State == States.Running && childProcess != null && holdsNormalPrioritySlot == 0)
					return "RunningLowPriority";
				if (State == States.Finished || State == States.Retired)
					return parseFailed ? "Failed" : "Succeeded";
				return base.StatusString;
			}
		}

		public override string ExtraInfo => progressStatusString;

		/// <summary>
		/// Sets the phase shown as ExtraInfo and notifies listeners.
		/// </summary>
		private void ProgressStatus(string phase)
		{
			progressStatusString = phase;
			MarkChanged();
		}

		/// <summary>Raises the child server to normal priority once a normal-priority slot is free.</summary>
		internal override void Write(TaskBase task, bool added)
		{
			// Notifications with added true are ignored; others give this task a chance to take a
			// freed slot.
			if (added)
				return;

			System.Diagnostics.Process child = childProcess;
			try
			{
				// HasExited may throw for a process being torn down; that is treated as nothing to
				// promote.
				if (holdsNormalPrioritySlot != 0 || child == null || child.HasExited)
					return;
			}
			catch
			{
				return;
			}

			if (TryAcquireNormalPrioritySlot())
			{
				try
				{
					child.PriorityClass = ProcessPriorityClass.Normal;
					// Books the time spent at low priority and restarts the timer for the
					// normal-priority stretch.
					AccountPriorityTime(true, true);
					Interlocked.Increment(ref SessionStats.TasksPromoted);
					MarkChanged();
				}
				catch
				{
					// The slot is given back if the priority cannot be changed.
					ReleaseNormalPrioritySlot();
					PwServerLog.LogWarning("Process", "Failed to set Normal priority for server process; keeping BelowNormal");
				}
			}
		}

		internal void KillServer()
		{
			try
			{
				// Kills the child only; the rest of Parse's cleanup still runs in its finally
				// block.
				childProcess?.Kill();
			}
			catch (Exception exc)
			{
				Trace.TraceWarning($"[ProcessProjectItem] failed to kill child clang server of item {_projectItemId} on shutdown: {exc.Message}");
			}
		}

		/// <summary>Finds the child server process and sets its priority.</summary>
		private void AttachChildProcess(string ipc_server_instance)
		{
			// A process id of 0 or less leaves the task without a tracked child or a slot.
			int processId = vaIPCnet.Client.GetServerProcessId(ipc_server_instance);
			if (processId <= 0)
				return;

			try
			{
				childProcess = System.Diagnostics.Process.GetProcessById(processId);
				// Reading Handle opens the process handle now, so an inaccessible process fails
				// inside this try.
				_ = childProcess.Handle;
				// Normal when a slot is free, otherwise BelowNormal until Write promotes it.
				childProcess.PriorityClass = TryAcquireNormalPrioritySlot() ? ProcessPriorityClass.Normal : ProcessPriorityClass.BelowNormal;
				Interlocked.Exchange(ref childStartTimestamp, Stopwatch.GetTimestamp());
				MarkChanged();
			}
			catch (Exception exc)
			{
				Trace.TraceWarning($"[ProcessProjectItem] could not set child server priority for item {_projectItemId}: {exc.Message}");
				// Any slot taken above is returned when attaching fails.
				ReleaseNormalPrioritySlot();
			}
		}

		/// <summary>Adds the time since the last priority change to the low- or normal-priority statistics.</summary>
		private void AccountPriorityTime(bool lowPriority, bool restart = false)
		{
			// Swaps the timestamp for a new one or for 0, so one interval is never booked twice; 0
			// means nothing was being timed.
			long start = Interlocked.Exchange(ref childStartTimestamp, restart ? Stopwatch.GetTimestamp() : 0L);
			if (start == 0L)
				return;

			// Ticks to milliseconds: 5,000,000 ticks at a 10,000,000 Hz frequency give 500 ms.
			long elapsedMs = (Stopwatch.GetTimestamp() - start) * 1000L / Stopwatch.Frequency;
			if (lowPriority)
				Interlocked.Add(ref SessionStats.LowTimeMs, elapsedMs);
			else
				Interlocked.Add(ref SessionStats.NormalTimeMs, elapsedMs);
			SessionStats.StartSession();
		}

		private bool TryAcquireNormalPrioritySlot()
		{
			// A task already holding a slot reports success without taking another.
			if (holdsNormalPrioritySlot != 0)
				return true;

			// Decrements first and undoes it when the count goes negative: free 0 becomes -1, is
			// restored to 0, and the call fails.
			if (Interlocked.Decrement(ref freeNormalPrioritySlots) < 0)
			{
				Interlocked.Increment(ref freeNormalPrioritySlots);
				return false;
			}

			// If the flag was already set by a concurrent call, the extra slot is returned.
			if (Interlocked.Exchange(ref holdsNormalPrioritySlot, 1) == 1)
				Interlocked.Increment(ref freeNormalPrioritySlots);
			return true;
		}

		private void ReleaseNormalPrioritySlot()
		{
			// Returns a slot only if this task held one, so repeated calls are harmless.
			if (Interlocked.Exchange(ref holdsNormalPrioritySlot, 0) == 1)
				Interlocked.Increment(ref freeNormalPrioritySlots);
		}

		/// <summary>
		/// Called when the child server crashed (with its crash times) or was restarted (null); returns whether to go on.
		/// </summary>
		private bool OnServerRestarting(DateTime[] crashTimes)
		{
			if (crashTimes != null)
			{
				// A cancelled task never has its child restarted.
				if (TaskCancellationToken.IsCancellationRequested)
					return false;

				// Total crash cap: with MaxServerCrashes 3, the third crash stops the restarts.
				if (ParserDefaults.MaxServerCrashes.HasValue && crashTimes.Length >= ParserDefaults.MaxServerCrashes.Value)
				{
					PwServerLog.LogError("Process", $"child clang server for item {_projectItemId} ({FilePath}) crashed {crashTimes.Length} time(s); giving up - will not restart, parses for this item will fail.");
					return false;
				}

				if (ParserDefaults.CrashWindowMinutes.HasValue)
				{
					// With a 5-minute window and MaxRecentCrashes 2, a third crash within 5
					// minutes stops the restarts.
					int recentCrashes = 0;
					foreach (DateTime crashTime in crashTimes)
					{
						// A crash counts as recent when it lies within CrashWindowMinutes minutes; more
						// than MaxRecentCrashes of those stops the restarts.
						if ((DateTime.Now - crashTime).TotalSeconds <= ParserDefaults.CrashWindowMinutes.Value * 60)
						{
							recentCrashes++;
							if (recentCrashes > ParserDefaults.MaxRecentCrashes)
							{
								PwServerLog.LogError("Process", $"child clang server for item {_projectItemId} ({FilePath}) crashed too often in a short window; giving up - will not restart, parses for this item will fail.");
								return false;
							}
						}
					}
				}

				PwServerLog.LogWarning("Process", $"child clang server for item {_projectItemId} ({FilePath}) crashed (crash #{crashTimes.Length}); restarting.");
				return true;
			}

			try
			{
				// After a restart the child is set up again with the system temp path and the
				// confirm flag off, not with the per-item folder used at first start.
				SourceManager_client.Initialize(Path.GetTempPath(), false);
				PwServerLog.LogDetail("Process", $"child clang server for item {_projectItemId} ({FilePath}) restarted and reinitialized.");
				return true;
			}
			catch (Exception exc)
			{
				PwServerLog.LogError("Process", $"Failed to reinitialize child clang server for item {_projectItemId} ({FilePath}) after restart: {exc}");
				return false;
			}
		}
	}
}
