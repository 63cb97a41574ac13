/*
 * Extends the same test class with helpers for scanned solutions, and tests the requests that act
 * on them. WriteSources gives Main.cpp and Helper.cpp one pointer each initialized with 0, Checks
 * enables only the named checks, and ScanSolution chains Initialize, sources, filter and a
 * one-project batch, then waits for two ended scans. Queue records the latest JSON of every scan
 * task by id in a dictionary that lasts for the whole test. Finished therefore counts
 * cumulatively, even across a server restart: a third scan is awaited as Finished() >= 3.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using vaIPCnet;
using Xunit;
using static TelvoVan.VaCodeInspections.IPC.Messages.PWServer;

namespace Program.Tests.PWServer;

/// <summary>The requests that act on a scanned solution; its scans run through the parser stand-in.</summary>
/// <remarks>Servers share their items' parser instances (named by item id), so the server tests run one at a time.</remarks>
[Collection("PWServer")]
public partial class PWServerTests
{
	string Src(string name) => Path.Combine(Solution, "Src", name);

	/// <summary>Main.cpp and Helper.cpp, each including Util.h, with one null-pointer finding each.</summary>
	void WriteSources(string mainExtra = "")
	{
		File.WriteAllText(Src("Util.h"), "int helper();\n");
		File.WriteAllText(Src("Main.cpp"), mainExtra + "#include \"Util.h\"\nint main() { int *p = 0; (void)p; return helper(); }\n");
		File.WriteAllText(Src("Helper.cpp"), "#include \"Util.h\"\nint helper() { int *q = 0; (void)q; return 1; }\n");
	}

	void UpdateSolution(params UpdateSolutionProject[] parts)
	{
		Send<Reply, InitiateSolutionUpdate>(new InitiateSolutionUpdate());
		foreach (UpdateSolutionProject part in parts)
			Send<Reply, UpdateSolutionProject>(part);
		Send<Reply, UpdateSolutionEnd>(new UpdateSolutionEnd());
	}

	/// <summary>
	/// "-*" goes first to turn every check off, e.g. Checks("modernize-use-nullptr") sends ["-*",
	/// "modernize-use-nullptr"].
	/// </summary>
	void Checks(params string[] checks) => Send<Reply, SetCheckersConfig>(new SetCheckersConfig { checkFilter = checks.Prepend("-*").ToList() });


	/// <summary>Initializes and scans both sources for null-pointer findings.</summary>
	void ScanSolution(string mainExtra = "")
	{
		Initialize();
		WriteSources(mainExtra);
		Checks("modernize-use-nullptr");
		UpdateSolution(Part(0, "Main.cpp"), Part(1, "Helper.cpp"));
		// Both scans must have an end time. Because scans lasts for the test, later waits ask for
		// higher counts.
		Until(() => Finished() >= 2);
	}

	List<GetResults.Fix> Results(long since = 0) => Send<GetResults.ReturnValue, GetResults>(new GetResults { Since = since }).Fixes;

	/// <summary>The latest JSON of each scan task the queue state reported.</summary>
	readonly Dictionary<Guid, JObject> scans = new();

	GetQueueState.ReturnValue Queue()
	{
		var state = Send<GetQueueState.ReturnValue, GetQueueState>(new GetQueueState());
		// Messages may be null. Tasks from both lists are kept only if named "Process...", and a
		// later report of the same id replaces the earlier one.
		foreach (JObject task in state.Tasks.Concat(state.Messages ?? new()).Select(JObject.Parse).Where(t => ((string)t["name"]).StartsWith("Process")))
			scans[(Guid)task["id"]] = task;
		return state;
	}

	/// <summary>How many scans have ended.</summary>
	int Finished()
	{
		Queue();
		// A scan has ended once its endedAt is no longer JSON null.
		return scans.Values.Count(t => t["endedAt"].Type != JTokenType.Null);
	}

	/// <summary>Waits for a log row: rows reach the database in batches, seconds later.</summary>
	void UntilLogged(string phrase, int count = 1) => Until(() => Send<GetLogs.ReturnValue, GetLogs>(new GetLogs { Filter = phrase }).TotalRows >= count);

	List<string> Act(string action, params Guid[] ids) => Send<ExecuteTaskActions.ReturnValue, ExecuteTaskActions>(new ExecuteTaskActions { Action = action, TaskIds = ids.ToList() }).Errors;

	void Control(string command) => Send<ControlQueue.ReturnValue, ControlQueue>(new ControlQueue { Command = command });

	/// <summary>
	/// Single throws unless exactly one database file exists under the cache root.
	/// </summary>
	string DbFolder => Path.GetDirectoryName(Directory.GetFiles(Path.Combine(root, "cache"), DbFileName, SearchOption.AllDirectories).Single());

	[Fact]
	public void TaskActionsMoveSnoozeResumeAndTerminateScansAsTheQueueStateShows()
	{
		Initialize();
		WriteSources();
		Checks("modernize-use-nullptr");
		// Pausing before the batch holds the scans back. One step lets the queue advance once, and
		// the wait then sees both scans waiting at normal priority.
		Control("pause");
		UpdateSolution(Part(0, "Main.cpp"), Part(1, "Helper.cpp"));
		Control("step");
		Until(() => Queue().NormalCount == 2);
		// The task's name holds only the item name, unlike the longName with its folder.
		Guid main = scans.Single(t => (string)t.Value["name"] == "Process 'Main.cpp'").Key, helper = scans.Single(t => (string)t.Value["name"] == "Process 'Helper.cpp'").Key;
		Assert.Empty(Act("moveToFront", helper));
		// Errors come back in the order of the ids: first the unsupported action on Helper, then
		// the unknown Guid.Empty.
		Assert.Equal(new[] { $"Action 'jump' not supported on Process 'Helper.cpp'", $"Task {Guid.Empty} not found." }, Act("jump", helper, Guid.Empty));
		// Resume is refused on a task that is still Pending.
		Assert.Equal(new[] { $"Task {main} is not snoozed (state=Pending)." }, Act("resume", main));
		Assert.Empty(Act("snooze", main));
		// One step runs the task moved to the front, though Main.cpp was queued first.
		Control("step");
		// Calling Queue first refreshes scans before the status is read.
		Until(() => Queue() != null && (string)scans[helper]["status"] != "Pending");
		GetQueueState.ReturnValue state = Queue();
		Assert.Equal(new[] { "Process 'Helper.cpp'" }, state.Running);
		// Each status carries its own allowed actions: a running scan may only be terminated, and
		// a snoozed one may only be resumed.
		Assert.Equal("Running terminate", $"{scans[helper]["status"]} {string.Join(",", scans[helper]["allowedActions"])}");
		Assert.Equal("Snoozed resume", $"{scans[main]["status"]} {string.Join(",", scans[main]["allowedActions"])}");
		Assert.Empty(Act("terminate", helper));
		Until(() => Queue() != null && (string)scans[helper]["status"] == "Aborted");
		// Terminating again fails once the scan is Aborted.
		Assert.Equal(new[] { "Task is not running." }, Act("terminate", helper));
		Assert.Empty(Act("resume", main));
		Control("resume");
		Until(() => Queue() != null && (string)scans[main]["status"] == "Succeeded");
		// Main.cpp's single null pointer gives one finding.
		Assert.Equal("1 fix", (string)scans[main]["extraInfo"]);
	}

	[Fact]
	public void StatsCountTheScansAndAppliedFixesAndAResetKeepsThemInTheTotals()
	{
		ScanSolution();
		Send<Reply, NotifyFixesApplied>(new NotifyFixesApplied { FixApplies = 1, FixesApplied = 2 });
		var before = Send<GetStats.ReturnValue, GetStats>(new GetStats());
		JObject session = JObject.Parse(before.SessionJson);
		// Two stored results, one per scanned item, plus the two applied findings reported in one
		// apply.
		Assert.Equal((2, 2, 1), ((int)session["ClangTidyResultStoreCnt"], (int)session["AppliedFixesCnt"], (int)session["ApplyFixesCnt"]));
		// The totals leave out the current session until it is reset.
		Assert.Equal(0, (int)JObject.Parse(before.TotalsJson)["AppliedFixesCnt"]);
		Assert.Equal(2, before.ScanFirstItems);
		DateTime start = Send<ResetStatsSession.ReturnValue, ResetStatsSession>(new ResetStatsSession()).SessionStart;
		var after = Send<GetStats.ReturnValue, GetStats>(new GetStats());
		Assert.True(start > before.SessionStart);
		// The reset starts a session numbered one higher and folds the old session's counts into
		// the totals, which then hold (2, 2, 1).
		Assert.Equal(before.SessionId + 1, after.SessionId);
		Assert.Equal(0, (int)JObject.Parse(after.SessionJson)["ClangTidyResultStoreCnt"]);
		JObject totals = JObject.Parse(after.TotalsJson);
		Assert.Equal((2, 2, 1), ((int)totals["ClangTidyResultStoreCnt"], (int)totals["AppliedFixesCnt"], (int)totals["ApplyFixesCnt"]));
	}

	[Fact]
	public void ACheckersFilterIsPersistedAndTheNextScanAfterARestartUsesIt()
	{
		// The extra struct's empty constructor is what modernize-use-equals-default reports, but
		// this first filter enables only the null-pointer check.
		ScanSolution("struct A { A() {} };\n");
		Assert.All(Results(), f => Assert.Equal("modernize-use-nullptr", f.CheckName));
		Checks("modernize-use-equals-default");
		// Stopped sends Quit. Start then runs a new process under the same instance name, and
		// Initialize points it at the same cache root.
		Assert.True(Stopped());
		Start();
		Initialize();
		WriteSources("struct A { A() {} };\n");
		// The filter comes from what the server persisted, not from a new SetCheckersConfig.
		UntilLogged("Restored persisted checkers config");
		Send<Reply, RequestReparse>(new RequestReparse { Paths = new() { Src("Main.cpp"), Src("Helper.cpp") } });
		// The two earlier scans are still in scans, so four ended scans means both reparses
		// finished.
		Until(() => Finished() >= 4);
		// Only the equals-default finding on Main.cpp remains, showing that the restored filter
		// replaced the null-pointer check.
		Assert.Equal(new[] { ("modernize-use-equals-default", "Main.cpp") }, Results().Select(f => (f.CheckName, Path.GetFileName(f.FilePath))));
	}

	[Fact]
	public void PWSettingsLimitConcurrencyAndNormalPriorityAndTurnDebugOutputOff()
	{
		Initialize();
		WriteSources();
		Checks("modernize-use-nullptr");
		// The test checks two effects of these settings: no poll ever sees more than one running
		// task, and some scan is seen in the RunningLowPriority status.
		Send<Reply, SetPWSettings>(new SetPWSettings { ConcurrencyStage = 1, LowPriorityStage = 1, StoreDebugOutput = false });
		UpdateSolution(Part(0, "Main.cpp"), Part(1, "Helper.cpp"));
		var statuses = new HashSet<string>();
		Until(() =>
		{
			GetQueueState.ReturnValue state = Queue();
			Assert.True(state.RunningCount <= 1);
			statuses.UnionWith(scans.Values.Select(t => (string)t["status"]));
			// Finished polls the queue again. Statuses are gathered from the earlier call, and the
			// wait ends once both scans have ended.
			return Finished() >= 2;
		});
		Assert.Contains("RunningLowPriority", statuses);
		var sketches = Send<BrowseDb.ReturnValue, BrowseDb>(new BrowseDb { Table = "ParseResultsSketches", Take = 10 }).Rows;
		Assert.Equal(2, sketches.Count);
		// With StoreDebugOutput off, both sketch rows leave DebugStdoutZ null.
		Assert.All(sketches, r => Assert.Null(r.Values[r.Keys.IndexOf("DebugStdoutZ")]));
	}

	[Fact]
	public void SuppressionsAreSavedBesideTheDatabaseMarkResultsAndRemovalBringsThemBack()
	{
		ScanSolution();
		// A file-scope rule for one check on Main.cpp; Helper.cpp's finding is meant to stay
		// unmarked.
		var rule = new Suppression { Scope = "file", Target = Src("Main.cpp"), Checker = "modernize-use-nullptr" };
		Assert.Equal(1, Send<AddSuppressions.ReturnValue, AddSuppressions>(new AddSuppressions { Rules = new() { rule } }).Count);
		Suppression stored = Send<GetSuppressions.ReturnValue, GetSuppressions>(new GetSuppressions()).Rules.Single();
		Assert.Equal((Src("Main.cpp"), "modernize-use-nullptr"), (stored.DisplayTarget, stored.Checker));
		Assert.Contains("Src/Main.cpp", File.ReadAllText(Path.Combine(DbFolder, "PWsuppressions.json")));
		// Results carry the rule's Key only on the finding it covers.
		Assert.Equal(new[] { ("Helper.cpp", (string)null), ("Main.cpp", stored.Key) }, Results().Select(f => (Path.GetFileName(f.FilePath), f.SuppressionKey)).Order());
		// The second key matches no rule, so only one removal is counted.
		Assert.Equal(1, Send<RemoveSuppressions.ReturnValue, RemoveSuppressions>(new RemoveSuppressions { Keys = new() { stored.Key, "file|x|y" } }).Count);
		Assert.All(Results(), f => Assert.Null(f.SuppressionKey));
	}

	[Fact]
	public void LogsAreFilteredByLevelAndPhraseBeforeAndAfterTheDatabaseOpens()
	{
		int Count(string level, string filter) => Send<GetLogs.ReturnValue, GetLogs>(new GetLogs { Level = level, Filter = filter }).TotalRows;
		// Before Initialize, only the startup entry is found: one "started" row and no warnings.
		Assert.Equal((1, 0, 0), (Count(null, "started"), Count("Warning", null), Count(null, "nothing like this")));
		Initialize();
		// Warnings that keep coming a tenth of a second apart still reach the database in batches.
		Until(() =>
		{
			// Each poll repeats an export to a path that cannot be written. Every attempt adds a
			// warning, until one reaches the database.
			Assert.False(Send<ExportDb.ReturnValue, ExportDb>(new ExportDb { TargetPath = "/proc/no/such.db" }).Ok);
			return Count("Warning", "Export to") > 0;
		});
		var warnings = Send<GetLogs.ReturnValue, GetLogs>(new GetLogs { Level = "Warning", Filter = "Export to", Take = 10 });
		Assert.All(warnings.Entries, e => Assert.StartsWith("Export to '/proc/no/such.db' failed", e.Message));
		// The level filter applies: the initialization line is logged at Info, not Warning.
		Assert.Equal((1, 0), (Count("Info", "Solution initialized"), Count("Warning", "Solution initialized")));
	}

	[Fact]
	public void ExportBackupAndSupportInfoCopyTheScannedDatabase()
	{
		ScanSolution();
		string copy = Path.Combine(root, "export", "copy.db");
		Assert.True(Send<ExportDb.ReturnValue, ExportDb>(new ExportDb { TargetPath = copy }).Ok);
		// With pooling off, disposing closes the file, so root can be deleted afterward.
		using (var db = new SqliteConnection($"Data Source={copy};Pooling=False"))
		{
			db.Open();
			foreach (string table in new[] { "Projects", "ProjectItems", "Files", "Fixes" })
				Assert.Equal((long)Rows(table), new SqliteCommand($"SELECT COUNT(*) FROM {table}", db).ExecuteScalar());
		}
		Send<Reply, SetPWSettings>(new SetPWSettings { MaxBackups = 2 });
		// With at most two backups, three calls each report PWCI.backup.db as the new backup, and
		// only two backup files remain.
		for (int i = 0; i < 3; i++)
			Assert.Equal(Path.Combine(DbFolder, "PWCI.backup.db"), Send<BackupDb.ReturnValue, BackupDb>(new BackupDb()).BackupPath);
		Assert.Equal(new[] { "PWCI.backup.2.db", "PWCI.backup.db" }, Directory.GetFiles(DbFolder, "PWCI.backup*").Select(Path.GetFileName).Order());

		ZipArchive Dump(CollectSupportInfo request)
		{
			var reply = Send<CollectSupportInfo.ReturnValue, CollectSupportInfo>(request);
			Assert.Null(reply.Error);
			return ZipFile.OpenRead(reply.DumpPath);
		}
		string Text(ZipArchive zip, string name) => new StreamReader(zip.GetEntry(name).Open()).ReadToEnd();
		using (ZipArchive file = Dump(new CollectSupportInfo { FilePath = Src("Main.cpp") }))
		{
			Assert.Contains("requested:        " + Src("Main.cpp"), Text(file, "summary.txt"));
			Assert.Contains("modernize-use-nullptr  " + Src("Main.cpp") + ":2", Text(file, "item-1/fixes.txt"));
		}
		using (ZipArchive project = Dump(new CollectSupportInfo { ProjectName = "App" }))
		{
			Assert.Contains("support information (project)", Text(project, "summary.txt"));
			// The project dump lists each item under items/ by id and name; Helper.cpp is item 2.
			Assert.Contains("modernize-use-nullptr  " + Src("Helper.cpp") + ":2", Text(project, "items/2-Helper.cpp/fixes.txt"));
		}
		// An unknown project is reported in Error, not thrown.
		Assert.Equal("the server has nothing on project 'Nope'", Send<CollectSupportInfo.ReturnValue, CollectSupportInfo>(new CollectSupportInfo { ProjectName = "Nope" }).Error);
	}

	[Fact]
	public void ResultsSinceAVersionCarryOnlyTheChangesOrAResetWhenRecordsWereDropped()
	{
		ScanSolution();
		var first = Send<GetResults.ReturnValue, GetResults>(new GetResults());
		Send<Reply, RequestReparse>(new RequestReparse { Paths = new() { Src("Helper.cpp") } });
		// Two scans have already ended, so the third is Helper's reparse.
		Until(() => Finished() >= 3);
		var since = Send<GetResults.ReturnValue, GetResults>(new GetResults { Since = first.Version });
		int helper = first.Fixes.Single(f => f.FilePath == Src("Helper.cpp")).ProjectItemId;
		Assert.False(since.Reset);
		// Since the first version, only Helper's item and file changed, and its new finding's id
		// is the one first id reported.
		Assert.Equal(new[] { helper }, since.ChangedItemIds);
		Assert.Equal(new[] { Src("Helper.cpp") }, since.ChangedFiles);
		Assert.Equal(since.FirstFixIds.Single(), since.Fixes.Single(f => f.ProjectItemId == helper).Id);
		// A suppression change drops the records: a client behind it starts over.
		Send<AddSuppressions.ReturnValue, AddSuppressions>(new AddSuppressions { Rules = new() { new Suppression { Scope = "solution", Checker = "x" } } });
		// Asked from the old version again, the client is told to reset.
		Assert.True(Send<GetResults.ReturnValue, GetResults>(new GetResults { Since = first.Version }).Reset);
	}

	[Fact]
	public void ARenameRecordTrimmedLaterDoesNotHideRecordsDroppedBefore()
	{
		Initialize();
		// Builds 65 projects with Guids from i + 1, so each i names a distinct project; none has
		// items.
		void Update(Func<int, string> name) => UpdateSolution(Enumerable.Range(0, 65).Select(i => new UpdateSolutionProject
		{
			Name = name(i), Guid = new Guid(i + 1, 0, 0, new byte[8]).ToString(), Path = $"P{i}.vcxproj", CurrentConfigurationId = 1,
			Configurations = new() { new IpcConfiguration { Id = 1, Name = "Debug|x64" } }, ProjectItems = new(),
		}).ToArray());
		int Named(string prefix) => Send<BrowseDb.ReturnValue, BrowseDb>(new BrowseDb { Table = "Projects", Take = 100 }).Rows.Count(r => r.Values[r.Keys.IndexOf("Name")].StartsWith(prefix));
		Update(i => "A" + i);
		Until(() => Named("A") == 65);
		// 65 renames overfill the rename list (64 kept); the oldest record is trimmed.
		Update(i => "B" + i);
		Until(() => Named("B") == 65);
		// The version is taken after the B renames filled the rename list.
		long version = Send<GetResults.ReturnValue, GetResults>(new GetResults()).Version;
		Send<AddSuppressions.ReturnValue, AddSuppressions>(new AddSuppressions { Rules = new() { new Suppression { Scope = "solution", Checker = "x" } } });
		// One more rename trims an older rename record: the reset above must still be reported.
		Update(i => (i == 0 ? "C" : "B") + i);
		Until(() => Named("C") == 1);
		Assert.True(Send<GetResults.ReturnValue, GetResults>(new GetResults { Since = version }).Reset);
	}
}
