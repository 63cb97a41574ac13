/*
 * Tests requests that do not depend on a scan's output, each against a fresh server that the
 * constructor starts. Initialize writes a small solution under the test's root, sends Initialize
 * with a cache folder beside it, and polls until the database answers and the queue has drained.
 * Part builds one batch part for one fixed project, so several parts still describe a single
 * project. The tests read the server's state back through BrowseDb, GetQueueState, GetLogs and
 * GetStats.
 */
using System.Diagnostics;
using vaIPCnet;
using Xunit;
using static TelvoVan.VaCodeInspections.IPC.Messages.PWServer;

namespace Program.Tests.PWServer;

/// <summary>The server's requests outside the scan.</summary>
public partial class PWServerTests : PWServerProcess
{
	/// <summary>
	/// xUnit builds a new instance for each test, so every test gets its own server process and
	/// instance name; the base class's Dispose stops it.
	/// </summary>
	public PWServerTests() => Start();

	string Solution => Path.Combine(root, "Sol");

	/// <summary>Initializes a solution folder and waits until its database is open.</summary>
	void Initialize()
	{
		Directory.CreateDirectory(Path.Combine(Solution, "Src"));
		// This content is 25 bytes with its newline, the Size the Files table is later expected to
		// hold for Main.cpp.
		File.WriteAllText(Path.Combine(Solution, "Src", "Main.cpp"), "int main() { return 0; }\n");
		File.WriteAllText(Path.Combine(Solution, "Src", "Helper.cpp"), "int helper() { return 1; }\n");
		File.WriteAllText(Path.Combine(Solution, "App.vcxproj"), "");
		// The cache root lies under the test's root, so the database, logs and suppressions file
		// are deleted along with it.
		Send<Reply, Initialize>(new Initialize { SolutionName = "App", SolutionFilePath = Path.Combine(Solution, "App.sln"), SolutionId = Guid.NewGuid(), CacheRoot = Path.Combine(root, "cache") });
		Until(() =>
		{
			// BrowseDb throws IPCException until the database is open, so the catch keeps the poll
			// going. The wait ends once the Log table holds rows and no task is running or waiting
			// at high priority.
			try { return Rows("Log") > 0 && Send<GetQueueState.ReturnValue, GetQueueState>(new GetQueueState()) is { HighCount: 0, RunningCount: 0 }; }
			catch (IPCException) { return false; }
		});
	}

	int Rows(string table) => Send<BrowseDb.ReturnValue, BrowseDb>(new BrowseDb { Table = table }).Total;

	/// <summary>
	/// Each item's FilePath is "Src/" plus the item, e.g. Part(1, "Helper.cpp") sends
	/// "Src/Helper.cpp". The name and Guid never change, so all parts of a batch describe the same
	/// project.
	/// </summary>
	UpdateSolutionProject Part(int part, string item) => new UpdateSolutionProject
	{
		Name = "App", Guid = "{6B8E3C52-1F0A-4E1B-9C7D-2A4F5E6B7C8D}", Part = part, Path = "App.vcxproj", CurrentConfigurationId = 1,
		Configurations = new() { new IpcConfiguration { Id = 1, Name = "Debug|x64", Target = "x86_64-pc-linux-gnu" } },
		ProjectItems = new() { new IpcProjectItem { Name = item, FilePath = "Src/" + item, ConfigurationId = 1 } },
	};

	[Fact]
	public void InitializeCreatesDatabaseLogsAndSuppressionsUnderTheCacheRoot()
	{
		Initialize();
		Send<AddSuppressions.ReturnValue, AddSuppressions>(new AddSuppressions { Rules = new() { new Suppression { Scope = "solution", Checker = "modernize-*" } } });
		string cache = Path.Combine(root, "cache");
		Assert.Single(Directory.GetFiles(cache, DbFileName, SearchOption.AllDirectories));
		Assert.NotEmpty(Directory.GetFiles(cache, "*.log", SearchOption.AllDirectories));
		Assert.Single(Directory.GetFiles(cache, "PWsuppressions.json", SearchOption.AllDirectories));
		var logs = Send<GetLogs.ReturnValue, GetLogs>(new GetLogs { Take = 50 });
		Assert.Contains(logs.Entries, e => e.Message.StartsWith("Solution initialized: 'App'"));
	}

	[Fact]
	public void SolutionUpdateImportsTheProjectAndQueuesOneScanPerItem()
	{
		Initialize();
		Send<Reply, InitiateSolutionUpdate>(new InitiateSolutionUpdate());
		Send<Reply, UpdateSolutionProject>(Part(1, "Helper.cpp"));
		Send<Reply, UpdateSolutionProject>(Part(0, "Main.cpp"));
		// An item in a folder beside the project's whose name starts with it.
		string other = Path.Combine(Directory.CreateDirectory(Solution + "2").FullName, "Other.cpp");
		File.WriteAllText(other, "int other() { return 2; }\n");
		// "Src/../../Sol2/Other.cpp" leads from the project's folder Sol up to root and into Sol2,
		// where the file above was written.
		Send<Reply, UpdateSolutionProject>(Part(2, "../../Sol2/Other.cpp"));
		Send<Reply, UpdateSolutionEnd>(new UpdateSolutionEnd { ItemsCollected = 3 });
		// The queue reports each scan, by its path from the project's folder where it lies inside.
		var scans = new HashSet<string>();
		Until(() =>
		{
			// A task can be reported on several polls; the set keeps each longName once, counting
			// only tasks whose name starts with "Process".
			foreach (string task in Send<GetQueueState.ReturnValue, GetQueueState>(new GetQueueState()).Tasks)
				if (((string)Newtonsoft.Json.Linq.JObject.Parse(task)["name"]).StartsWith("Process"))
					scans.Add((string)Newtonsoft.Json.Linq.JObject.Parse(task)["longName"]);
			return scans.Count >= 3;
		});
		// The two items inside Sol are named relative to it, while Other.cpp, which lies outside,
		// keeps its full path.
		Assert.Equal(new[] { $"Process '{other}'", "Process 'Src/Helper.cpp'", "Process 'Src/Main.cpp'" }, scans.Order());
		Assert.Equal(1, Rows("Projects"));
		Assert.Equal(3, Rows("ProjectItems"));
		// Paths keep their case: the mixed-case files are found on disk (size read).
		var files = Send<BrowseDb.ReturnValue, BrowseDb>(new BrowseDb { Table = "Files", Take = 10 }).Rows;
		var main = files.Single(r => r.Values[r.Keys.IndexOf("Path")].EndsWith(Path.Combine("Sol", "Src", "Main.cpp")));
		Assert.Equal("25", main.Values[main.Keys.IndexOf("Size")]);
		Assert.Equal(1, Send<GetStats.ReturnValue, GetStats>(new GetStats()).ProjectCount);
	}

	[Fact]
	public void QueueIsPausedResumedAndRejectsUnknownCommands()
	{
		Assert.Equal("Running", Send<GetRunState.ReturnValue, GetRunState>(new GetRunState()).RunState.ToString());
		Send<ControlQueue.ReturnValue, ControlQueue>(new ControlQueue { Command = "pause" });
		Assert.Equal("Paused", Send<GetRunState.ReturnValue, GetRunState>(new GetRunState()).RunState.ToString());
		// An unknown command comes back as an Error string in the reply rather than as an
		// IPCException.
		var unknown = Send<ControlQueue.ReturnValue, ControlQueue>(new ControlQueue { Command = "jump" });
		Assert.Equal("Unknown command: jump", unknown.Error);
		Assert.Equal("Running", Send<ControlQueue.ReturnValue, ControlQueue>(new ControlQueue { Command = "resume" }).RunState.ToString());
		// A step while running lets the next task through and stops nothing: the startup tasks all run.
		Assert.Equal("Running", Send<ControlQueue.ReturnValue, ControlQueue>(new ControlQueue { Command = "step" }).RunState.ToString());
		// Initialize waits for the queue to drain, so it passes only if the step left the queue
		// running.
		Initialize();
	}

	[Fact]
	public void RequestsBeforeInitializeAndProjectsOutsideABatchAreRefusedOrIgnored()
	{
		Assert.Contains("not initialized", Assert.Throws<IPCException>(() => Rows("Files")).Message);
		// One log entry is held before the database opens.
		Assert.Single(Send<GetLogs.ReturnValue, GetLogs>(new GetLogs { Take = 10 }).Entries);
		Initialize();
		// No InitiateSolutionUpdate comes before this part, so it falls outside a batch and no
		// project row is stored.
		Send<Reply, UpdateSolutionProject>(Part(0, "Main.cpp"));
		Send<Reply, UpdateSolutionEnd>(new UpdateSolutionEnd());
		Assert.Equal(0, Rows("Projects"));
	}
}
