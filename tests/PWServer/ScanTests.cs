/*
 * Runs whole scans through a fresh server that each test starts, optionally with a clang-tidy
 * wrapper script first on PATH. ScanSolution writes two items that include one header, opens the
 * database, sets the bugprone and readability checks, and sends a one-project batch whose
 * configuration defines QUIET. Scanned waits until a given number of distinct parse guids appear
 * in ParseResultsSketches and the queue is idle. The guids stay in a set for the whole test, so
 * each later wait asks for a higher total, e.g. 3 after one rescan. Findings gives the results as
 * "check file:line" for exact comparison.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using vaIPCnet;
using Xunit;
using static TelvoVan.VaCodeInspections.IPC.Messages.PWServer;

namespace Program.Tests.PWServer;

/// <summary>
/// The scan as a user drives it: the built server runs as its own process, each item is parsed by
/// the clang server stand-in (stubs/parser) that it starts through VAIPC_SERVER_ClangServer, and the
/// findings are clang-tidy's on files the test writes.
/// </summary>
[Collection("PWServer")]
public class ScanTests : PWServerProcess
{
	string Src => Path.Combine(root, "Sol", "Src");
	string Main => Path.Combine(Src, "Main.cpp");
	string Helper => Path.Combine(Src, "Helper.cpp");
	string Shared => Path.Combine(Src, "Shared.h");

	/// <summary>
	/// Starts the server with a double of clang-tidy first on PATH that runs the shell line `tidy`
	/// (e.g. to crash or slow it on a file) before the real one.
	/// </summary>
	void StartWith(string tidy)
	{
		string bin = Directory.CreateDirectory(Path.Combine(root, "bin")).FullName;
		// The wrapper runs the test's line, then replaces itself with /usr/bin/clang-tidy on the
		// same arguments. Because of that, $$ in the line is the wrapper's own process.
		File.WriteAllText(Path.Combine(bin, "clang-tidy"), "#!/bin/sh\n" + tidy + "\nexec /usr/bin/clang-tidy \"$@\"\n");
		File.SetUnixFileMode(Path.Combine(bin, "clang-tidy"), (UnixFileMode)0x1ED);
		// bin goes first on the server's PATH, so the wrapper is found before the real clang-tidy.
		Start(bin);
	}

	/// <summary>
	/// TotalRows counts every matching row; Take only limits the entries sent back.
	/// </summary>
	int Logged(string phrase) => Send<GetLogs.ReturnValue, GetLogs>(new GetLogs { Filter = phrase, Take = 1 }).TotalRows;

	bool Idle()
	{
		var queue = Send<GetQueueState.ReturnValue, GetQueueState>(new GetQueueState());
		// Idle means no task is running and none is waiting in any lane.
		return queue.RunningCount + queue.ControlCount + queue.TopCount + queue.HighCount + queue.NormalCount + queue.LowCount == 0;
	}

	readonly HashSet<string> parses = new();

	/// <summary>
	/// Waits until `count` parses have stored their results in all (each under a new parse guid) and
	/// the queue is idle.
	/// </summary>
	void Scanned(int count) => Until(() =>
	{
		// A parse guid can show up on many polls; the set counts it once.
		foreach (var row in Send<BrowseDb.ReturnValue, BrowseDb>(new BrowseDb { Table = "ParseResultsSketches", Take = 100 }).Rows)
			parses.Add(row.Values[row.Keys.IndexOf("ParseGuid")]);
		return parses.Count >= count && Idle();
	});

	/// <summary>The findings as "check file:line", in fix id order.</summary>
	List<string> Findings() => Send<GetResults.ReturnValue, GetResults>(new GetResults { Limit = 100 }).Fixes
		.Select(f => $"{f.CheckName} {Path.GetFileName(f.FilePath)}:{f.TriggerLine}").ToList();

	/// <summary>
	/// Writes a solution of two items that share a header, sends it as the editor does and waits for
	/// both scans. The configuration's compile flags define QUIET, which hides the header's `int x`.
	/// </summary>
	void ScanSolution(string main = "int twice(int value) { if (value) return value * 2; return 0; }\n", int scans = 2)
	{
		Directory.CreateDirectory(Src);
		File.WriteAllText(Shared, "#pragma once\nint twice(int value);\n#ifndef QUIET\nint x = 0;\n#endif\n");
		File.WriteAllText(Main, "#include \"Shared.h\"\n" + main);
		File.WriteAllText(Helper, "#include \"Shared.h\"\nint helper(int count) { return count > 0 ? twice(count) : 0; }\n");
		File.WriteAllText(Path.Combine(root, "Sol", "App.vcxproj"), "");
		Send<Reply, Initialize>(new Initialize { SolutionName = "App", SolutionFilePath = Path.Combine(root, "Sol", "App.sln"), SolutionId = Guid.NewGuid(), CacheRoot = Path.Combine(root, "cache") });
		// BrowseDb throws IPCException until the database is open.
		Until(() => { try { return Send<BrowseDb.ReturnValue, BrowseDb>(new BrowseDb { Table = "Files" }) != null; } catch (IPCException) { return false; } });
		Send<Reply, SetCheckersConfig>(new SetCheckersConfig { checkFilter = new() { "bugprone-*", "readability-*" } });
		Send<Reply, InitiateSolutionUpdate>(new InitiateSolutionUpdate());
		Send<Reply, UpdateSolutionProject>(new UpdateSolutionProject
		{
			Name = "App", Guid = "{6B8E3C52-1F0A-4E1B-9C7D-2A4F5E6B7C8D}", Path = "App.vcxproj", CurrentConfigurationId = 1,
			Configurations = new() { new IpcConfiguration { Id = 1, Name = "Debug|x64", Target = "x86_64-pc-linux-gnu", AdditionalCompileFlags = "-DQUIET" } },
			ProjectItems = new() { new IpcProjectItem { Name = "Main.cpp", FilePath = "Src/Main.cpp", ConfigurationId = 1 }, new IpcProjectItem { Name = "Helper.cpp", FilePath = "Src/Helper.cpp", ConfigurationId = 1 } },
		});
		Send<Reply, UpdateSolutionEnd>(new UpdateSolutionEnd());
		Scanned(scans);
	}

	void Buffer(string path, string text) =>
		Send<Reply, UpdateBuffers>(new UpdateBuffers { Seq = DateTime.Now.Ticks, Buffers = new() { new BufferEntry { FilePath = path, Content = text } } });

	[Fact]
	public void SolutionUpdateScansEachItemAndDetailsFacetsAndBrowseAgreeWithTheResults()
	{
		Start();
		ScanSolution();
		Assert.Equal(new[] { "readability-implicit-bool-conversion Main.cpp:2", "readability-braces-around-statements Main.cpp:2" }, Findings());
		var fixes = Send<GetResults.ReturnValue, GetResults>(new GetResults { Limit = 100 }).Fixes;
		var details = JObject.Parse(Send<GetFixDetails.ReturnValue, GetFixDetails>(new GetFixDetails { FixId = fixes[0].Id }).QuickFixSketchJson);
		var replacement = details["Actions"][0]["Replacements"][0];
		Assert.Equal(Main, (string)replacement["FilePath"]);
		Assert.Equal(" != 0", (string)replacement["ReplacementText"]);
		// The nine characters before the offset are "if (value", so " != 0" is inserted right
		// after the condition, giving "if (value != 0)".
		Assert.Equal("if (value", File.ReadAllText(Main).Substring((int)replacement["Offset"] - 9, 9));

		var facets = Send<GetResultFacets.ReturnValue, GetResultFacets>(new GetResultFacets());
		Assert.Equal(fixes.Count, facets.Total);
		Assert.Equal(fixes.GroupBy(f => f.CheckName).Select(g => (g.Key, g.Count())).OrderBy(t => t.Key), facets.Checks.Select(c => (c.Key, c.Count)).OrderBy(t => t.Key));
		Assert.Equal(new[] { Main }, facets.Files);
		Assert.Equal(fixes.Count, Send<BrowseDb.ReturnValue, BrowseDb>(new BrowseDb { Table = "Fixes" }).Total);
		var sketches = Send<BrowseDb.ReturnValue, BrowseDb>(new BrowseDb { Table = "ParseResultsSketches", Take = 10 }).Rows;
		Assert.Equal(2, sketches.Count);
		Assert.All(sketches, r => Assert.Equal("0", r.Values[r.Keys.IndexOf("Success")]));
		// The filter is stored as one comma-joined string.
		Assert.All(sketches, r => Assert.Equal("bugprone-*,readability-*", r.Values[r.Keys.IndexOf("CheckerFilter")]));
	}

	[Fact]
	public void SavingAChangedFileRescansIt()
	{
		Start();
		ScanSolution();
		File.WriteAllText(Helper, "#include \"Shared.h\"\nint helper(int c) { return twice(c); }\n");
		Send<Reply, NotifyFilesSaved>(new NotifyFilesSaved { Paths = new() { Helper } });
		Scanned(3);
		Assert.Contains("readability-identifier-length Helper.cpp:2", Findings());
	}

	[Fact]
	public void AnUnsavedBufferIsScannedInsteadOfTheFile()
	{
		Start();
		ScanSolution();
		Buffer(Main, "#include \"Shared.h\"\nint twice(int value) { return value * 2; }\nint main() { int n = 1; return twice(n); }\n");
		Scanned(3);
		Assert.Equal(new[] { "readability-identifier-length Main.cpp:3" }, Findings());
	}

	[Fact]
	public void ReparseOfTheHeaderRescansBothItemsThatIncludeIt()
	{
		Start();
		ScanSolution();
		File.WriteAllText(Shared, "#pragma once\nint twice(int value);\nint y = 0;\n");
		Send<Reply, RequestReparse>(new RequestReparse { Paths = new() { Shared } });
		Scanned(4);
		// Each of the two items stores its own finding on Shared.h:3.
		Assert.Equal(2, Findings().Count(f => f == "readability-identifier-length Shared.h:3"));
	}

	[Fact]
	public void AnEditedHeaderAsksBeforeFanningOutAndTheAnswerQueuesOrDefers()
	{
		Start();
		ScanSolution();
		// With these settings, an edited header buffer raises a question instead of queuing the
		// items at once; the question counts both including items.
		Send<Reply, SetPWSettings>(new SetPWSettings { FanoutThreshold = 1, FanoutPolicy = 3 });
		Buffer(Shared, "#pragma once\nint twice(int value);\nint y = 0;\n");
		GetFanoutQuestions.Question question = null;
		Until(() => (question = Send<GetFanoutQuestions.ReturnValue, GetFanoutQuestions>(new GetFanoutQuestions()).Questions?.FirstOrDefault()) != null);
		Assert.Equal(2, question.Count);
		// Answer 3 queues both items, which become parses 3 and 4.
		Send<Reply, AnswerFanoutQuestion>(new AnswerFanoutQuestion { QuestionId = question.Id, Answer = 3 });
		Scanned(4);
		Assert.Equal(2, Findings().Count(f => f == "readability-identifier-length Shared.h:3"));

		Buffer(Shared, "#pragma once\nint twice(int value);\nint z = 0;\n");
		Until(() => (question = Send<GetFanoutQuestions.ReturnValue, GetFanoutQuestions>(new GetFanoutQuestions()).Questions?.FirstOrDefault()) != null);
		// Answer 1 queues nothing, so the queue is idle at once, and the server logs that it will
		// remember to reparse on save.
		Send<Reply, AnswerFanoutQuestion>(new AnswerFanoutQuestion { QuestionId = question.Id, Answer = 1 });
		Assert.True(Idle());
		Until(() => Logged("remembering 'reparse on save'") == 1);

		// Policy 1 queues the fan-out without asking.
		Send<Reply, SetPWSettings>(new SetPWSettings { FanoutPolicy = 1 });
		Buffer(Shared, "#pragma once\nint twice(int value);\nint w = 0;\n");
		// Policy 1 queues both items without a question, which become parses 5 and 6.
		Scanned(6);
	}

	[Fact]
	public void AFileClangCannotParseEndsFailedLoggedAndKeepsItsFixesOnAHeaderOutsideTheSolution()
	{
		Start();
		string outside = Path.Combine(root, "Outside", "Out.h");
		Directory.CreateDirectory(Path.GetDirectoryName(outside));
		File.WriteAllText(outside, "inline int g(int a) { return a; }\n");
		// From Src, "../../Outside/Out.h" leads to root/Outside/Out.h. Missing.h does not exist,
		// so Main.cpp's parse fails.
		ScanSolution("#include \"../../Outside/Out.h\"\n#include \"Missing.h\"\n");
		Until(() => Logged("finished with failure status=Failed") == 1 && Logged("'Missing.h' file not found") == 1);
		// The finding on Out.h's one-letter parameter is kept, even though the header lies outside
		// the solution and its item failed.
		var fix = Send<GetResults.ReturnValue, GetResults>(new GetResults { Limit = 100 }).Fixes.Single(f => f.FilePath == outside);
		Assert.Equal("readability-identifier-length", fix.CheckName);
	}

	[Fact]
	public void ParserCrashesAreCountedPerFileAndTheFileIsThenSkipped()
	{
		// The wrapper kills itself whenever its arguments name Helper.cpp, so at first only
		// Main.cpp stores a parse.
		StartWith("case \"$*\" in *Helper.cpp*) kill -SEGV $$ ;; esac");
		ScanSolution(scans: 1);
		// Each round waits for one more "parse failed for item 2" row, item 2 being Helper.cpp.
		// The first comes from the batch and the next four from reparses.
		for (int crashes = 1; crashes <= 5; crashes++)
		{
			if (crashes > 1)
				Send<Reply, RequestReparse>(new RequestReparse { Paths = new() { Helper } });
			Until(() => Logged("parse failed for item 2") == crashes && Idle());
		}
		// Five crashes do not yet reach the limit.
		Assert.Equal(0, Logged("MaximumCrashesForASingleFile"));
		Send<Reply, RequestReparse>(new RequestReparse { Paths = new() { Helper, Main } });
		// The sixth request logs the limit once. Main.cpp is parsed again as the second stored
		// parse, and its finding is still listed.
		Until(() => Logged("MaximumCrashesForASingleFile") == 1);
		Scanned(2);
		Assert.Contains("readability-braces-around-statements Main.cpp:2", Findings());
	}

	[Fact]
	public void ABufferChangedDuringTheScanRequeuesTheItem()
	{
		string slow = Path.Combine(root, "slow"), parsing = Path.Combine(root, "parsing");
		// While the slow marker exists, the wrapper touches the parsing marker and sleeps 3
		// seconds before running clang-tidy.
		StartWith($"[ -f {slow} ] && touch {parsing} && sleep 3");
		ScanSolution();
		File.WriteAllText(slow, "");
		Send<Reply, RequestReparse>(new RequestReparse { Paths = new() { Main } });
		// The buffer is sent only after the slow parse has begun.
		Until(() => File.Exists(parsing));
		Buffer(Main, "#include \"Shared.h\"\nint twice(int value) { return value * 2; }\nint main() { int n = 1; return twice(n); }\n");
		// Removing the marker lets the re-queued parse run without the delay.
		File.Delete(slow);
		// Four parses: the batch's two, the slow one and the re-queued one.
		Scanned(4);
		Until(() => Logged("editor buffers changed while parsing; re-queued") == 1);
		// The results come from the buffer's content, not from the file the slow parse read.
		Assert.Equal(new[] { "readability-identifier-length Main.cpp:3" }, Findings());
	}
}
