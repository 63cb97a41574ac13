/*
 * Each test gets its own TestServer instance. The constructor points VAIPC_SERVER_TestServer at
 * the built IpcTestServer.dll and installs a thread-static target modifier, so calls from the test
 * thread start and reach a separately named process. Dispose retires that instance and then
 * removes the modifier.
 */
using System.Diagnostics;
using IpcTestServer;
using vaIPCnet;
using Xunit;

namespace Program.Tests.VaIpc;

/// <summary>
/// vaIPCnet as VaCodeInspectionsPWServer uses it: the client starts IpcTestServer (VAIPC_SERVER_TestServer) for an
/// instance named per test, and calls it across the process boundary.
/// </summary>
public class IpcTests : IDisposable
{
	/// <summary>
	/// The process id plus a new GUID keeps instance names apart between tests and between test
	/// runs.
	/// </summary>
	readonly string suffix = $"$t{Environment.ProcessId}_{Guid.NewGuid():N}";

	public IpcTests()
	{
		string server = Path.Combine(AppContext.BaseDirectory, "IpcTestServer.dll");
		Environment.SetEnvironmentVariable("VAIPC_SERVER_TestServer", $"dotnet \"{server}\"");
		string s = suffix;
		// GetTarget applies this after building the target, so Normal becomes SmallTimeout, a
		// 10000 ms reply limit.
		InvokeOnServer.target_modifier = (ref Target target) => { target.server += s; target.timeout_type = TimeoutType.SmallTimeout; };
	}

	public void Dispose()
	{
		// This must come before clearing the modifier, because the null instance resolves to the
		// suffixed name only while the modifier is set.
		Client.RetireServerInstance(InvokeOnServer.get_instance_name<TestServer>(null));
		InvokeOnServer.clear_target_modifier();
	}

	static TestServer.Echo.ReturnValue Echo(string text)
	{
		// wait is true, so the first call starts the instance.
		InvokeOnServer.invoke<TestServer.Echo.ReturnValue, TestServer.Echo>(new TestServer.Echo { text = text }, null, out var reply, true);
		return reply;
	}

	[Fact]
	public void RequestGetsItsReplyFromTheStartedServerProcess()
	{
		var reply = Echo("hello");
		Assert.Equal("hello", reply.text);
		Assert.NotEqual(Environment.ProcessId, reply.pid);
		// The ProcessId frame reports the same process that answered the request.
		Assert.Equal(reply.pid, Client.GetServerProcessId(InvokeOnServer.get_instance_name<TestServer>(null)));
	}

	[Fact]
	public void UnknownRouteAndHandlerExceptionComeBackAsErrors()
	{
		var unrouted = Assert.Throws<IPCException>(() => InvokeOnServer.invoke<Reply, TestServer.Unrouted>(new TestServer.Unrouted(), null, out _, true));
		Assert.Contains("no handler for TestServer.Unrouted", unrouted.Message);
		var failed = Assert.Throws<IPCException>(() => InvokeOnServer.invoke<Reply, TestServer.Fail>(new TestServer.Fail(), null, out _, true));
		Assert.Contains("handler failed", failed.Message);
		// After the error replies, the server still serves.
		Assert.Equal("still serving", Echo("still serving").text);
	}

	[Fact]
	public void TargetModifierBelongsToItsThread()
	{
		string other = null;
		var thread = new Thread(() =>
		{
			// A new thread has no target modifier of its own, so the name is unsuffixed.
			other = InvokeOnServer.get_instance_name<TestServer>(null);
			InvokeOnServer.target_modifier = (ref Target target) => target.server += "$other";
		});
		thread.Start();
		thread.Join();
		Assert.Equal("TestServer", other);
		Assert.Equal("TestServer" + suffix, InvokeOnServer.get_instance_name<TestServer>(null));
	}

	[Fact]
	public void CrashMidCallRaisesAndRestartCallbackSeesCrashTimesThenNull()
	{
		string instance = InvokeOnServer.get_instance_name<TestServer>(null);
		int firstPid = Echo("up").pid;
		var calls = new List<DateTime[]>();
		string restartedTarget = null;
		var restarted = new ManualResetEventSlim();
		// First the callback gets the crash times, here one. After the restart it gets null on the
		// exit thread, whose modifier sends this service to the instance.
		InvokeOnServer.RegisterServerRestartingCallback(instance, times =>
		{
			lock (calls) calls.Add(times);
			if (times == null) { restartedTarget = InvokeOnServer.get_instance_name<TestServer>(null); restarted.Set(); }
			return true;
		});
		try
		{
			// wait is false; the server dies before it replies.
			Assert.Throws<ServerCrashedIPCException>(() => InvokeOnServer.invoke<Reply, TestServer.Die>(new TestServer.Die(), null, out _, false));
			Assert.True(restarted.Wait(20000));
			Assert.Single(calls[0]);
			Assert.Null(calls[1]);
			Assert.NotEqual(firstPid, Client.GetServerProcessId(instance));
			Assert.Equal(instance, restartedTarget);
		}
		finally { InvokeOnServer.UnregisterServerRestartingCallback(instance); }
	}

	[Fact]
	public void RetireEndsTheStartedInstance()
	{
		int pid = Echo("up").pid;
		// Take the Process before retiring so that its exit can be awaited.
		var process = Process.GetProcessById(pid);
		Client.RetireServerInstance(InvokeOnServer.get_instance_name<TestServer>(null));
		Assert.True(process.WaitForExit(5000));
		Assert.Equal(0, Client.GetServerProcessId(InvokeOnServer.get_instance_name<TestServer>(null)));
	}
}
