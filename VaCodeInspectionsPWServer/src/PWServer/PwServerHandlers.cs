/*
 * Implements the PWServer requests as static methods, one per message, each taking the message and
 * returning its ReturnValue or nothing. Most handlers translate between wire records and internal
 * records and delegate to TaskQueue, SolutionManager, InspectionDatabase, SuppressionStore or the
 * session statistics. Two accessors guard shared state: Queue throws while no task queue exists,
 * and Database throws until the queue has a database. Any handler that reads Database therefore
 * fails until Initialize's startup tasks have opened it. Settings and checker configuration are
 * written to PwServerState under its write lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using VaCodeInspectionsPWServer.Properties;
using static TelvoVan.VaCodeInspections.IPC.Messages.PWServer;

namespace TelvoVan.VaCodeInspections.PWServer
{
	/// <summary>
	/// The handlers of the "PWServer" requests (PWServerRegistrar binds each): every one hands its
	/// message to the code that does the work. An exception reaches the client as an error reply.
	/// </summary>
	internal class PwServerHandlers
	{
		/// <summary>
		/// Resolved on every access rather than cached, so a queue created later is found; the
		/// exception becomes an error reply.
		/// </summary>
		static TaskQueue Queue => TaskQueue.GetInstance() ?? throw new InvalidOperationException("task queue is not running");

		/// <summary>The database, opened by Initialize's startup tasks.</summary>
		static InspectionDatabase Database => Queue.database ?? throw new InvalidOperationException("solution not initialized (no database)");

		/// <summary>
		/// Returns as soon as the startup tasks are enqueued, before the database is opened, so the
		/// client cannot assume Database is usable yet.
		/// </summary>
		public static void Initialize(Initialize m) => Queue.EnqueueStartupTasks(new SolutionManager.SolutionInitRequest
		{
			SolutionName = m.SolutionName, SolutionFilePath = m.SolutionFilePath, SolutionId = m.SolutionId, CacheRoot = m.CacheRoot,
			IntermediateSubdir = m.IntermediateSubdir, DatabaseSubdir = m.DatabaseSubdir, TargetName = m.TargetName,
		});

		public static void Quit(Quit m) => ServerHost.StopServer();

		public static GetStats.ReturnValue GetStats(GetStats m)
		{
			// The session start, project count and scan snapshot are read outside the stats lock.
			GetStats.ReturnValue r = new GetStats.ReturnValue { SessionStart = SessionStats.GetSessionStart(), ProjectCount = SolutionManager.ProjectCount };
			StartupScanTracker.GetSnapshot(out r.ScanLabel, out r.ScanItems, out r.ScanElapsedMs, out r.ScanRunning, out r.ScanReported, out r.ScanInterrupted, out r.ScanBusyMs, out r.ScanCapMs, out r.ScanFirstItems, out r.ScanFirstMs, out r.ScanFirstAt, out r.ScanFirstBusyMs, out r.ScanFirstCapMs);
			InspectionDatabase database = Database;
			// The session id, the row write and the totals are taken together under SyncRoot, so
			// no other holder of the lock can change them in between.
			lock (SessionStats.SyncRoot)
			{
				r.SessionId = SessionStats.Sessions;
				// The session's counters are written to its row first, so the row is current.
				database.EndStatsSession(r.SessionId, null);
				// Uses a fresh context to read back the row just written; if no row has that id,
				// Find yields null and the JSON is the text null.
				using (PWCIDbContext db = database.CreateContext())
					r.SessionJson = JsonConvert.SerializeObject(db.StatsSessions.Find(r.SessionId));
				r.TotalsJson = JsonConvert.SerializeObject(SessionStats.StatsSession);
			}
			return r;
		}

		/// <summary>
		/// Queue.ResetStats supplies the start time of the new session it begins.
		/// </summary>
		public static ResetStatsSession.ReturnValue ResetStatsSession(ResetStatsSession m) => new ResetStatsSession.ReturnValue { SessionStart = Queue.ResetStats() };

		public static GetQueueState.ReturnValue GetQueueState(GetQueueState m)
		{
			// Queue is read once so that stats, snapshot and messages all come from the same
			// instance.
			TaskQueue queue = Queue;
			TaskQueue.QueueStats stats = queue.GetStats();
			List<string> tasks = new List<string>();
			// Each changed task is serialised and then its changed flag is cleared, so a change is
			// reported once. A second poller would see only what the first one left.
			foreach (TaskBase task in queue.Snapshot().Where(t => t.IsChanged))
			{
				tasks.Add(task.ToJson());
				task.ClearChanged();
			}
			return new GetQueueState.ReturnValue
			{
				RunningCount = stats.RunningCount, ControlCount = stats.ControlCount, TopCount = stats.TopCount, HighCount = stats.HighCount,
				NormalCount = stats.NormalCount, LowCount = stats.LowCount, Running = stats.RunningNames, RunState = stats.RunState,
				Tasks = tasks, Messages = queue.DrainMessages(),
			};
		}

		public static GetRunState.ReturnValue GetRunState(GetRunState m) => new GetRunState.ReturnValue { RunState = Queue.CurrentRunState() };

		public static ControlQueue.ReturnValue ControlQueue(ControlQueue m)
		{
			try
			{
				// A null Command is passed as an empty string. Only ArgumentException becomes an
				// in-reply error; any other exception goes out as an error reply.
				return new ControlQueue.ReturnValue { RunState = Queue.ApplyCommand(m.Command ?? "") };
			}
			catch (ArgumentException e)
			{
				return new ControlQueue.ReturnValue { RunState = Queue.CurrentRunState(), Error = e.Message };
			}
		}

		public static ExecuteTaskActions.ReturnValue ExecuteTaskActions(ExecuteTaskActions m) =>
			new ExecuteTaskActions.ReturnValue { Errors = Queue.ApplyAction(m.Action, m.TaskIds ?? new List<Guid>(), m.Args ?? new string[0]) };

		public static GetLogs.ReturnValue GetLogs(GetLogs m)
		{
			int total;
			// Uses GetInstance directly rather than Queue or Database, so logs stay readable
			// before initialisation or with no queue at all, through PwServerLog.
			InspectionDatabase database = TaskQueue.GetInstance()?.database;
			List<dbLogEntry> entries = database != null
				? database.GetLogPage(m.Level, m.Filter, m.Skip, m.Take, out total)
				: PwServerLog.QueryEntries(m.Level, m.Filter, m.Skip, m.Take, out total);
			return new GetLogs.ReturnValue
			{
				TotalRows = total,
				Entries = entries.Select(e => new GetLogs.LogEntry { Id = e.Id, Time = e.Time, Component = e.Component, Level = e.Level, Message = e.Message }).ToList(),
			};
		}

		/// <summary>
		/// The solution-update handlers, and those that follow, forward their message or its fields
		/// to SolutionManager and send no reply.
		/// </summary>
		public static void InitiateSolutionUpdate(InitiateSolutionUpdate m) => SolutionManager.ResetSolutionState(m.AcceptAsNew);

		public static void UpdateSolutionProject(UpdateSolutionProject m) => SolutionManager.QueueSolutionProject(m);

		public static void UpdateSolutionEnd(UpdateSolutionEnd m) => SolutionManager.CompleteSolutionUpdate(m);

		public static void NotifyFilesSaved(NotifyFilesSaved m) => SolutionManager.OnFilesSaved(m.Paths);

		public static void RequestReparse(RequestReparse m) => SolutionManager.RequestReparse(m.Paths);

		public static void UpdateBuffers(UpdateBuffers m) => SolutionManager.UpdateEditorBuffers(m);

		public static void NotifyFixesApplied(NotifyFixesApplied m)
		{
			// Interlocked because these counters are static and handlers may run concurrently.
			// StartSession is called after the counts are added.
			System.Threading.Interlocked.Add(ref SessionStats.FixApplies, m.FixApplies);
			System.Threading.Interlocked.Add(ref SessionStats.FixesApplied, m.FixesApplied);
			SessionStats.StartSession();
		}

		public static void SetCheckersConfig(SetCheckersConfig m)
		{
			CheckersConfig config = new CheckersConfig { checkFilter = m.checkFilter, warningFilter = m.warningFilter, checkerOptions = m.checkerOptions };
			// The hash is computed before the lock is taken. The config and its hash are then
			// replaced together, so readers under the lock never see one without the other.
			// Persistence happens after the lock is released.
			string hashId = config.ComputeHashId();
			PwServerState state = PwServerState.Instance;
			using (state.AcquireWriteLock())
			{
				state.CheckerSettings = config;
				state.CheckersConfigHashId = hashId;
			}
			SolutionManager.PersistCheckersConfig(config);
		}

		public static void SetPWSettings(SetPWSettings m)
		{
			// Without Maximum the processor count is the cap; on 8 processors both
			// ComputeConcurrency and ComputeLimit receive 8.
			int maximum = m.Maximum ?? Environment.ProcessorCount;
			if (m.ConcurrencyStage.HasValue)
				Queue.SetConcurrencyLimit(TaskQueue.ComputeConcurrency((WorkerStage)m.ConcurrencyStage.Value, m.Concurrency ?? 0, maximum));
			if (m.LowPriorityStage.HasValue)
				ProjectItemTask.AdjustLowPriorityLimit(TaskQueue.ComputeLimit((QueueStage)m.LowPriorityStage.Value, m.LowPriorityLimit ?? 0, maximum));
			if (m.MaxBackups.HasValue)
				PWCIDbContext.SetMaxBackups(m.MaxBackups.Value);
			PwServerState state = PwServerState.Instance;
			using (state.AcquireWriteLock())
			{
				// Each null setting keeps its current value through the ?? fallback.
				state.FanoutThreshold = m.FanoutThreshold ?? state.FanoutThreshold;
				state.FanoutPolicy = m.FanoutPolicy ?? state.FanoutPolicy;
				state.ConfirmEachParse = m.ConfirmEachParse ?? state.ConfirmEachParse;
				state.ConfirmFlagToParser = m.ConfirmFlagToParser ?? state.ConfirmFlagToParser;
				state.StoreDebugOutput = m.StoreDebugOutput ?? state.StoreDebugOutput;
			}
		}

		public static ExportDb.ReturnValue ExportDb(ExportDb m)
		{
			// Touching Database throws before any file work when no database is open. The export
			// then runs under the read lock, so writers such as StoreDependencies wait until it
			// finishes.
			_ = Database;
			using (new ReadLockScope(InspectionDatabase.DatabaseLock))
				return new ExportDb.ReturnValue { Ok = PWCIDbContext.ExportDatabase(PwServerState.Instance.DatabasePath, m.TargetPath) };
		}

		public static BackupDb.ReturnValue BackupDb(BackupDb m)
		{
			// Same check for an open database before the backup is made.
			_ = Database;
			return new BackupDb.ReturnValue { BackupPath = PWCIDbContext.BackupDatabase(PwServerState.Instance.DatabasePath) };
		}

		public static CollectSupportInfo.ReturnValue CollectSupportInfo(CollectSupportInfo m)
		{
			string error;
			// A null or empty FilePath selects the project dump; both dumps report failure text
			// through error.
			string path = string.IsNullOrEmpty(m.FilePath)
				? SupportDump.CollectProjectDump(Database, m.ProjectName, out error)
				: SupportDump.CollectFileDump(Database, m.FilePath, out error);
			return new CollectSupportInfo.ReturnValue { DumpPath = path, Error = error };
		}

		public static GetFanoutQuestions.ReturnValue GetFanoutQuestions(GetFanoutQuestions m) => new GetFanoutQuestions.ReturnValue
		{
			Questions = HeaderImpactCache.Snapshot().Select(q => new GetFanoutQuestions.Question { Id = q.Id, Count = q.FileCount, Message = q.Message }).ToList(),
		};

		public static void AnswerFanoutQuestion(AnswerFanoutQuestion m) => SolutionManager.AnswerFanOutQuestion(m.QuestionId, m.Answer);

		public static GetResults.ReturnValue GetResults(GetResults m)
		{
			// The suppression index is taken once, so every fix in this reply is matched against
			// the same rule set.
			SuppressionIndex suppressions = SuppressionStore.Current();
			GetResults.ReturnValue r = new GetResults.ReturnValue
			{
				Fixes = Database.GetFixes(m.CheckWhiteList, m.CheckBlackList, m.ProjectWhiteList, m.ProjectBlackList, m.ProjectGuidWhiteList, m.ProjectGuidBlackList, m.FileWhiteList, m.FileBlackList, m.AfterFixId, m.Limit)
					.Select(f => new GetResults.Fix
					{
						Id = f.Id, ProjectItemId = f.ProjectItemId, CheckName = f.CheckName, FilePath = f.FilePath, TriggerLine = f.TriggerLine,
						TriggerSpanStart = f.TriggerSpanStart, TriggerSpanLength = f.TriggerSpanLength, TriggerSpanMode = f.TriggerSpanMode,
						Tooltip = f.Tooltip, Valid = f.Valid, HasFix = f.HasFix, ProjectName = f.ProjectName,
						SuppressionKey = suppressions.TryFind(f.CheckName, f.FilePath, f.ProjectName, out string key) ? key : null,
					}).ToList(),
			};
			// The item changes and renames come from one log, the changed file names from another.
			// Version comes from the first, and the second's version is discarded.
			ChangeLog.GetChangesSince(m.Since, out r.Version, out List<(int, int)> items, out List<(string, string)> renames, out bool reset);
			ChangeLog.GetChangedNamesSince(m.Since, out _, out r.ChangedFiles, out bool namesReset);
			// If either log reports a reset, the reply's Reset flag is set.
			r.Reset = reset || namesReset;
			// The tuples are split into parallel lists: items [(12, 40), (15, int.MaxValue)]
			// become ChangedItemIds [12, 15] and FirstFixIds [40, int.MaxValue].
			r.ChangedItemIds = items.Select(i => i.Item1).ToList();
			r.FirstFixIds = items.Select(i => i.Item2).ToList();
			r.RenamedFrom = renames.Select(n => n.Item1).ToList();
			r.RenamedTo = renames.Select(n => n.Item2).ToList();
			return r;
		}

		public static GetFixDetails.ReturnValue GetFixDetails(GetFixDetails m)
		{
			string json = Database.GetFixDetails(m.FixId);
			// A null JSON means no fix has this id, and only then is Error set.
			return new GetFixDetails.ReturnValue { QuickFixSketchJson = json, Error = json == null ? $"Fix {m.FixId} not found." : null };
		}

		public static GetResultFacets.ReturnValue GetResultFacets(GetResultFacets m)
		{
			// One query returns the facets and, through the out parameter, the stored
			// configurations.
			InspectionDatabase.ProjectScanResult facets = Database.GetResultFacets(m.Checks, m.Projects, m.Files, out List<InspectionDatabase.ConfigurationRecord> configurations);
			return new GetResultFacets.ReturnValue
			{
				Checks = facets.Summaries.Select(s => new GetResultFacets.Total { Key = s.Key, Count = s.Total }).ToList(),
				Projects = facets.Projects.Select(p => new GetResultFacets.Project { Name = p.Name, Guid = p.Guid }).ToList(),
				Files = facets.Names,
				Configurations = configurations.Select(c => new GetResultFacets.Configuration { Id = c.Id, Json = c.Json, CheckerOptionsJson = c.CheckerOptionsJson }).ToList(),
				Total = facets.Total,
			};
		}

		public static GetSuppressions.ReturnValue GetSuppressions(GetSuppressions m) => new GetSuppressions.ReturnValue
		{
			Rules = SuppressionStore.Current().Rules.Select(r => new Suppression { Key = r.Key, Scope = r.Scope, Target = r.Target, DisplayTarget = SuppressionStore.GetDisplayTarget(r), Checker = r.Checker, Added = r.Added }).ToList(),
		};

		public static AddSuppressions.ReturnValue AddSuppressions(AddSuppressions m) => new AddSuppressions.ReturnValue
		{
			Count = SuppressionStore.AddRules((m.Rules ?? new List<Suppression>()).Select(r => new SuppressionRule { Scope = r.Scope, Target = r.Target, Checker = r.Checker, Added = r.Added ?? DateTime.UtcNow.ToString("o") })),
		};

		/// <summary>
		/// A null Keys list removes nothing; the count comes from SuppressionStore.RemoveRules.
		/// </summary>
		public static RemoveSuppressions.ReturnValue RemoveSuppressions(RemoveSuppressions m) => new RemoveSuppressions.ReturnValue { Count = SuppressionStore.RemoveRules(m.Keys ?? new List<string>()) };

		public static BrowseDb.ReturnValue BrowseDb(BrowseDb m)
		{
			// BrowseTable returns the requested page and the table's total row count through
			// total.
			List<BrowseDb.DbRow> rows = Database.BrowseTable(m.Table, m.Skip, m.Take, out int total);
			return new BrowseDb.ReturnValue { Rows = rows, Total = total };
		}
	}
}
