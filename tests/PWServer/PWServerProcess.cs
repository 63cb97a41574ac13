using System.Diagnostics;
using vaIPCnet;
using Xunit;
using static TelvoVan.VaCodeInspections.IPC.Messages.PWServer;

namespace Program.Tests.PWServer;

/// <summary>
/// The inspections server as the editor add-in drives it: the built server runs as its own
/// process on an instance named per test, and each request goes through vaIPCnet. The clang
/// server stand-in (stubs/parser) parses what it scans.
/// </summary>
public abstract class PWServerProcess : IDisposable
{
	/// <summary>
	/// The pipes of this run's servers, and of the clang server instances they start (named after
	/// the scanned item, not the server), live in a folder of this run, apart from other runs on the
	/// machine. Set before the first pipe is made.
	/// </summary>
	[System.Runtime.CompilerServices.ModuleInitializer]
	internal static void UseOwnPipeFolder()
	{
		string folder = Directory.CreateTempSubdirectory("vaipc").FullName;
		Environment.SetEnvironmentVariable("TMPDIR", folder);
		AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
		{
			try { Directory.Delete(folder, true); } catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
		};
	}

	protected readonly string instance = $"PWServer_t{Environment.ProcessId}_{Guid.NewGuid():N}";
	protected readonly string root = Directory.CreateTempSubdirectory("pwserver").FullName;
	protected Process server;

	/// <summary>Starts the server; `path` goes first on its PATH (where a test puts a tool's double).</summary>
	protected void Start(string path = null)
	{
		var info = new ProcessStartInfo("dotnet") { ArgumentList = { typeof(Initialize).Assembly.Location, "--vaipc-instance", instance }, RedirectStandardOutput = true };
		info.Environment["VAIPC_SERVER_ClangServer"] = "dotnet " + Path.Combine(AppContext.BaseDirectory, "parser.dll");
		if (path != null)
			info.Environment["PATH"] = path + ":" + Environment.GetEnvironmentVariable("PATH");
		server = Process.Start(info);
		server.BeginOutputReadLine();
		Until(() => Client.GetServerProcessId(instance) > 0);
	}

	/// <summary>Sends Quit and waits for the server to exit; the server may end before its reply is written.</summary>
	protected bool Stopped()
	{
		try { Send<Reply, Quit>(new Quit()); } catch (IPCException) { }
		return server.WaitForExit(10000);
	}

	public void Dispose()
	{
		if (server != null && !Stopped())
			server.Kill(true);
		Directory.Delete(root, true);
	}

	protected TReply Send<TReply, TMessage>(TMessage message) where TReply : Reply where TMessage : InvokeMessage
	{
		InvokeOnServer.invoke<TReply, TMessage>(message, instance, out TReply reply, false);
		return reply;
	}

	protected static void Until(Func<bool> done)
	{
		var watch = Stopwatch.StartNew();
		while (!done())
		{
			Assert.True(watch.ElapsedMilliseconds < 60000, "timed out");
			Thread.Sleep(100);
		}
	}
}
