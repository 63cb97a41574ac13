// Stand-in for the remote "clang server" that parses files for the inspections server (it cannot be
// had here). It serves the project's own SourceManager and FileParser messages through vaIPCnet, one
// instance per scanned item, and hands the work to the tools on this machine: clang-tidy for the
// findings and their fixes, clang for the included files. Unsaved editor buffers (modified_files)
// are laid over the files on disk through a virtual file system overlay, so results keep real paths.
// Started by vaIPCnet's client through VAIPC_SERVER_ClangServer="dotnet /path/to/parser.dll".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using TelvoVan.VaCodeInspections.IPC;
using vaIPCnet;
using static TelvoVan.VaCodeInspections.IPC.Messages.FileParser;
using Initialize = TelvoVan.VaCodeInspections.IPC.Messages.SourceManager.Initialize;

// Registers the four message handlers with vaIPCnet's Dispatcher and then hands control to
// Server.RunServer. Its connections pass each request's UTF-8 text to Dispatcher.Dispatch and
// write the reply back to the client. Constructor stores each instance's compilation options under
// a new id, and Parse can only look up an id that Constructor issued. For fixes of the checks in
// tokenChecks, Parse stores the replacements under a new token, and ClaimReplacementsNew hands
// them out once and removes them.
Dispatcher.AddInvokeHandler<Initialize, ClangServer>("SourceManager", "Initialize");
Dispatcher.AddInvokeHandler<Constructor, ClangServer>("FileParser", "Constructor");
Dispatcher.AddInvokeHandler<Parse, ClangServer>("FileParser", "Parse");
Dispatcher.AddInvokeHandler<ClaimReplacementsNew, ClangServer>("FileParser", "ClaimReplacementsNew");
Server.RunServer<ClangServer>("ClangServer", args);

/// <summary>The request handlers and the vaIPCnet callbacks of the clang server stand-in.</summary>
class ClangServer : Server.IIpcServerProcessCallback
{
	/// <summary>The checks whose replacements the scan claims by token after the parse.</summary>
	static readonly HashSet<string> tokenChecks = new HashSet<string> { "modernize-use-equals-default" };

	static readonly ConcurrentDictionary<long, Constructor> parsers = new ConcurrentDictionary<long, Constructor>();
	static readonly ConcurrentDictionary<int, List<ReplacementSketch>> held = new ConcurrentDictionary<int, List<ReplacementSketch>>();
	static long lastInstance;
	static int lastToken;
	static string tempDir = Path.GetTempPath();

	public Initialize.ReturnValue Initialize(Initialize msg)
	{
		if (!string.IsNullOrWhiteSpace(msg.tempDir))
			tempDir = Directory.CreateDirectory(msg.tempDir).FullName;
		string version = Run("clang-tidy", new List<string> { "--version" }, null, out _).Split('\n').FirstOrDefault(l => l.Contains("version"));
		return new Initialize.ReturnValue { version = version?.Trim() };
	}

	public ConstructorReply Constructor(Constructor msg)
	{
		var instance = new Instance { id = System.Threading.Interlocked.Increment(ref lastInstance) };
		parsers[instance.id] = msg;
		return new ConstructorReply { instance = instance };
	}

	public ClaimReplacementsNew.ReturnValue ClaimReplacementsNew(ClaimReplacementsNew msg)
	{
		held.TryRemove(msg.token, out var replacements);
		return new ClaimReplacementsNew.ReturnValue { replacements = replacements };
	}

	/// <summary>Runs clang-tidy on the instance's file, then clang for the files it includes.</summary>
	public Parse.ReturnValue Parse(Parse msg)
	{
		Constructor parser = parsers[msg.instance.id];
		ParseData data = msg.data;
		var info = new ParseResultsInfo { start_time = DateTime.Now, parse_guid = Guid.NewGuid(), included_files = new List<string>() };
		var results = new ParseResultsSketch { info = info, data = data };
		string work = Directory.CreateDirectory(Path.Combine(tempDir, info.parse_guid.ToString("N"))).FullName;
		var buffers = new Dictionary<string, string>();
		var overlay = new List<string>();
		foreach (var buffer in data.modified_files ?? new Dictionary<string, string>())
		{
			string copy = Path.Combine(work, overlay.Count + Path.GetExtension(buffer.Key));
			File.WriteAllText(copy, buffer.Value);
			buffers[Path.GetFullPath(buffer.Key)] = buffer.Value;
			overlay.Add($"{{\"type\":\"file\",\"name\":{JsonSerializer.Serialize(buffer.Key)},\"external-contents\":{JsonSerializer.Serialize(copy)}}}");
		}
		string overlayFile = Path.Combine(work, "overlay.yaml");
		File.WriteAllText(overlayFile, "{\"version\":0,\"use-external-names\":false,\"roots\":[" + string.Join(",", overlay) + "]}");

		List<string> compile = CompileArgs(parser.compilationOptions);
		string checks = string.Join(",", new[] { data.checker_filter, data.warning_filter }.Where(f => !string.IsNullOrWhiteSpace(f)));
		string yamlFile = Path.Combine(work, "fixes.yaml");
		var tidy = new List<string> { "--header-filter=.*", "--export-fixes=" + yamlFile, "--vfsoverlay=" + overlayFile };
		if (checks.Length > 0)
			tidy.Add("--checks=-*," + checks);
		if (data.checker_options?.Count > 0)
			tidy.Add("--config={CheckOptions: [" + string.Join(", ", data.checker_options.Select(o => $"{{key: {JsonSerializer.Serialize(o.Key)}, value: {JsonSerializer.Serialize(o.Value)}}}")) + "]}");
		tidy.Add(parser.filePath);
		tidy.Add("--");
		tidy.AddRange(compile);
		info.debug_params = "clang-tidy " + string.Join(" ", tidy);
		info.debug_stdout = Run("clang-tidy", tidy, null, out int exitCode);
		// The real server parses in its own process, so a parser that crashes takes it down.
		if (exitCode > 128)
			Environment.Exit(exitCode);
		info.success = exitCode == 0 ? SuccessType.Success : SuccessType.Failed;
		info.debug_stderr = string.Concat(info.debug_stdout.Split('\n').Where(l => l.Contains(": error: ")).Select(l => "*** PWLog: " + l + "\n"));
		if (File.Exists(yamlFile))
		{
			info.debug_yaml = File.ReadAllText(yamlFile);
			foreach (QuickFixSketch fix in ReadFixes(info.debug_yaml, buffers))
			{
				QuickFixActionSketch action = fix.Actions.FirstOrDefault();
				if (action != null && tokenChecks.Contains(fix.CheckName))
					held[action.Replacements_new__token = System.Threading.Interlocked.Increment(ref lastToken)] = action.Replacements;
				results.Fixes.Add(fix);
			}
		}

		// The included files, as clang's dependency output lists them (headers in system dirs left out).
		string deps = Path.Combine(work, "deps.d");
		var depArgs = new List<string> { "-MM", "-MT", "x", "-MF", deps, "-ivfsoverlay", overlayFile };
		depArgs.AddRange(compile);
		depArgs.Add(parser.filePath);
		Run("clang", depArgs, Path.GetDirectoryName(parser.filePath), out int depsExit);
		if (depsExit == 0 && File.Exists(deps))
		{
			string text = File.ReadAllText(deps).Replace("\\\n", " ").Replace("\\ ", "\0");
			foreach (string file in text.Substring(text.IndexOf(':') + 1).Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Skip(1))
				info.included_files.Add(Path.GetFullPath(file.Replace('\0', ' '), Path.GetDirectoryName(parser.filePath)));
		}
		info.end_time = DateTime.Now;
		Directory.Delete(work, true);
		return new Parse.ReturnValue { results = results };
	}

	/// <summary>The compiler arguments of CompilationOptions: include dirs, defines, forced includes and flags.</summary>
	static List<string> CompileArgs(CompilationOptions options)
	{
		var args = new List<string>();
		void Add(string list, string option)
		{
			foreach (string value in (list ?? "").Split(';').Select(v => v.Trim()).Where(v => v.Length > 0))
			{
				if (option != null)
					args.Add(option);
				args.Add(value);
			}
		}
		Add(options.UserIncludeDirs, "-I");
		Add(options.SystemIncludeDirs, "-isystem");
		Add(options.Defines, "-D");
		Add(options.ForcedIncludes, "-include");
		Add(options.Flags, null);
		return args;
	}

	/// <summary>
	/// Reads the diagnostics of clang-tidy's --export-fixes YAML: each DiagnosticName and its
	/// DiagnosticMessage (Message, FilePath, FileOffset, Replacements, Ranges); Notes are skipped.
	/// </summary>
	static List<QuickFixSketch> ReadFixes(string yaml, Dictionary<string, string> buffers)
	{
		var fixes = new List<QuickFixSketch>();
		QuickFixSketch fix = null;
		ReplacementSketch replacement = null;
		string section = null;
		int offset = 0;
		void Finish()
		{
			if (fix == null)
				return;
			string text = buffers.TryGetValue(fix.Filename, out string buffer) ? buffer : File.Exists(fix.Filename) ? File.ReadAllText(fix.Filename) : "";
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			fix.TriggerLine = 1 + bytes.Take(Math.Min(offset, bytes.Length)).Count(b => b == '\n');
			fix.pendingTriggerSpan ??= new TriggerSpanSketch();
			fix.pendingTriggerSpan.start = offset;
			if (fix.Actions[0].Replacements.Count == 0)
				fix.Actions.Clear();
			fixes.Add(fix);
		}
		foreach (string line in yaml.Split('\n'))
		{
			string trimmed = line.TrimStart(' ', '-');
			int colon = trimmed.IndexOf(':');
			if (colon < 0)
				continue;
			string key = trimmed.Substring(0, colon), value = Scalar(trimmed.Substring(colon + 1).Trim());
			int indent = line.Length - line.TrimStart(' ').Length;
			if (key == "DiagnosticName")
			{
				Finish();
				fix = new QuickFixSketch { CheckName = value, Valid = true, Actions = new List<QuickFixActionSketch> { new QuickFixActionSketch { Title = value, Replacements = new List<ReplacementSketch>() } } };
				section = null;
			}
			else if (fix == null)
				continue;
			else if (indent <= 4)
				section = key == "DiagnosticMessage" ? "message" : null;
			else if (section == null)
				continue;
			else if (indent == 6)
				switch (key)
				{
					case "Message": fix.Tooltip = value; break;
					case "FilePath": fix.Filename = value; break;
					case "FileOffset": offset = int.Parse(value); break;
					case "Replacements": case "Ranges": section = key; break;
				}
			else if (section == "Replacements")
			{
				if (line.TrimStart(' ').StartsWith("- "))
					fix.Actions[0].Replacements.Add(replacement = new ReplacementSketch());
				switch (key)
				{
					case "FilePath": replacement.FilePath = value; break;
					case "Offset": replacement.Offset = int.Parse(value); break;
					case "Length": replacement.Length = int.Parse(value); break;
					case "ReplacementText": replacement.ReplacementText = value; break;
				}
			}
			else if (section == "Ranges" && key == "Length" && fix.pendingTriggerSpan == null)
				fix.pendingTriggerSpan = new TriggerSpanSketch { length = int.Parse(value) };
		}
		Finish();
		return fixes;
	}

	/// <summary>A YAML scalar as clang-tidy writes it: plain, 'single-quoted' or "double-quoted".</summary>
	static string Scalar(string value)
	{
		if (value.Length >= 2 && value[0] == '\'')
			return value.Substring(1, value.Length - 2).Replace("''", "'");
		if (value.Length >= 2 && value[0] == '"')
			return JsonSerializer.Deserialize<string>(value);
		return value;
	}

	static string Run(string tool, List<string> args, string dir, out int exitCode)
	{
		var info = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = dir ?? "" };
		args.ForEach(info.ArgumentList.Add);
		using (var process = Process.Start(info))
		{
			var error = process.StandardError.ReadToEndAsync();
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			exitCode = process.ExitCode;
			return output + error.Result;
		}
	}

	public Server.IIpcServerConnectionCallback CreateCallbackInstance() => new Connection();

	public void OnError(string msg) => Console.Error.WriteLine("clang server: " + msg);

	public void OnEndProcess() { }

	class Connection : Server.IIpcServerConnectionCallback
	{
		Server.IIpcServerConnectionThread thread;

		public void OnThreadStart(Server.IIpcServerConnectionThread ct) => thread = ct;

		public void OnThreadEnd() { }

		public void OnError(string msg) => Console.Error.WriteLine("clang server: " + msg);

		public void OnRequest(byte[] data) => thread.WriteToClient(Encoding.UTF8.GetBytes(Dispatcher.Dispatch(null, null, Encoding.UTF8.GetString(data), false)), true);

		public void OnCancelResponse() { }
	}
}
