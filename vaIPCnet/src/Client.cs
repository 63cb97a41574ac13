using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace vaIPCnet
{
	/// <summary>
	/// Connects to server instances, and starts, restarts and retires the ones it needs. The
	/// program that serves a server name is the command line in the environment variable
	/// VAIPC_SERVER_&lt;server name&gt; (e.g. VAIPC_SERVER_PWServer="dotnet /opt/pw/server.dll");
	/// the client appends "--vaipc-instance &lt;instance name&gt;" to it.
	/// </summary>
	public static class Client
	{
		internal const string ServerVariable = "VAIPC_SERVER_";

		/// <summary>A server process this client started, and the crash times of its instance.</summary>
		class Started
		{
			internal Process process;
			internal string service;
			internal List<DateTime> crashes;
			internal bool retired;
		}

		static readonly Dictionary<string, Started> started = new Dictionary<string, Started>();
		static readonly ConcurrentDictionary<string, object> startLocks = new ConcurrentDictionary<string, object>();
		internal static readonly ConcurrentDictionary<string, Func<DateTime[], bool>> restartCallbacks = new ConcurrentDictionary<string, Func<DateTime[], bool>>();

		/// <summary>Retires every instance this client started.</summary>
		public static void ExitAllServerInstances()
		{
			string[] instances;
			lock (started)
				instances = new List<string>(started.Keys).ToArray();
			foreach (string instance in instances)
				RetireServerInstance(instance);
		}

		/// <summary>Tells the instance to exit and waits for a process this client started to end.</summary>
		public static void RetireServerInstance(string instance)
		{
			Started server;
			lock (started)
			{
				if (started.Remove(instance, out server))
					server.retired = true;
			}
			try
			{
				using (var pipe = TryConnect(instance, 100))
					if (pipe != null)
						Exchange(pipe, Transport.Exit, Array.Empty<byte>(), CancellationToken.None, 5000);
			}
			catch (IPCException) { }
			if (server != null && !server.process.WaitForExit(5000))
				server.process.Kill();
		}

		/// <summary>The process id of the running instance, or 0 when it is not running.</summary>
		public static int GetServerProcessId(string instance)
		{
			try
			{
				using (var pipe = TryConnect(instance, 100))
					return pipe == null ? 0 : int.Parse(Encoding.UTF8.GetString(Exchange(pipe, Transport.ProcessId, Array.Empty<byte>(), CancellationToken.None, 5000)));
			}
			catch (IPCException) { return 0; }
		}

		/// <summary>
		/// Sends one frame to target.server and returns the reply frame; starts the instance when
		/// it is not running and start is set.
		/// </summary>
		internal static byte[] Call(Target target, byte[] request, bool start, CancellationToken token)
		{
			stats.Count(ref stats.calls);
			var pipe = TryConnect(target.server, 50);
			if (pipe == null)
			{
				if (!start)
					throw new IPCException($"server instance {target.server} is not running");
				lock (startLocks.GetOrAdd(target.server, _ => new object()))
					pipe = TryConnect(target.server, 50) ?? StartAndConnect(target.server, target.service, null, target.timeout_type);
			}
			using (pipe)
				return Exchange(pipe, Transport.Request, request, token, ReplyTimeoutMs(target.timeout_type));
		}

		static int ReplyTimeoutMs(TimeoutType type) => type switch
		{
			TimeoutType.Normal => 300000,
			TimeoutType.SmallTimeout => 10000,
			_ => Timeout.Infinite,
		};

		static byte[] Exchange(NamedPipeClientStream pipe, byte kind, byte[] request, CancellationToken token, int timeoutMs)
		{
			using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
			{
				timeout.CancelAfter(timeoutMs);
				try
				{
					Transport.WriteFrame(pipe, kind, request);
					byte[] reply = Transport.ReadFrame(pipe, out _, timeout.Token);
					if (reply != null)
						return reply;
				}
				catch (OperationCanceledException) when (!token.IsCancellationRequested)
				{
					throw new TimeoutException($"no reply within {timeoutMs} ms");
				}
				catch (IOException) { }
				stats.Count(ref stats.crashes);
				throw new ServerCrashedIPCException("the server instance ended before it replied");
			}
		}

		static NamedPipeClientStream TryConnect(string instance, int timeoutMs)
		{
			var pipe = new NamedPipeClientStream(".", Transport.PipeName(instance), PipeDirection.InOut, PipeOptions.Asynchronous);
			try
			{
				pipe.Connect(timeoutMs);
				return pipe;
			}
			catch (Exception e) when (e is TimeoutException || e is IOException)
			{
				pipe.Dispose();
				return null;
			}
		}

		/// <summary>Starts the program that serves `service` for `instance` and waits until it accepts.</summary>
		static NamedPipeClientStream StartAndConnect(string instance, string service, List<DateTime> crashes, TimeoutType timeoutType)
		{
			string command = Environment.GetEnvironmentVariable(ServerVariable + service);
			if (string.IsNullOrWhiteSpace(command))
				throw new IPCException($"no program serves {service}: set {ServerVariable}{service} to its command line");
			var words = new List<string>();
			foreach (Match word in Regex.Matches(command, "\"([^\"]*)\"|(\\S+)"))
				words.Add(word.Groups[1].Success ? word.Groups[1].Value : word.Groups[2].Value);
			var info = new ProcessStartInfo(words[0]) { UseShellExecute = false };
			for (int i = 1; i < words.Count; i++)
				info.ArgumentList.Add(words[i]);
			info.ArgumentList.Add(Server.InstanceOption);
			info.ArgumentList.Add(instance);

			var server = new Started { process = new Process { StartInfo = info, EnableRaisingEvents = true }, service = service, crashes = crashes ?? new List<DateTime>() };
			server.process.Exited += (sender, e) => OnExited(instance, server);
			lock (started)
			{
				server.process.Start();
				started[instance] = server;
			}
			stats.Count(ref stats.starts);
			var deadline = Stopwatch.StartNew();
			while (timeoutType == TimeoutType.NoTimeoutServer || deadline.ElapsedMilliseconds < 30000)
			{
				var pipe = TryConnect(instance, 100);
				if (pipe != null)
					return pipe;
				if (server.process.HasExited)
					throw new IPCException($"server {service} for {instance} exited on start with code {server.process.ExitCode}");
			}
			throw new TimeoutException($"server {service} for {instance} did not start within 30 s");
		}

		/// <summary>
		/// A started instance that ends without being retired has crashed: its registered callback
		/// gets the crash times and decides on a restart; after the restart it gets null.
		/// </summary>
		static void OnExited(string instance, Started server)
		{
			lock (started)
			{
				if (server.retired || !started.TryGetValue(instance, out var current) || current != server)
					return;
				started.Remove(instance);
			}
			server.crashes.Add(DateTime.Now);
			if (!restartCallbacks.TryGetValue(instance, out var callback) || !callback(server.crashes.ToArray()))
				return;
			try
			{
				lock (startLocks.GetOrAdd(instance, _ => new object()))
					(TryConnect(instance, 50) ?? StartAndConnect(instance, server.service, server.crashes, TimeoutType.Normal)).Dispose();
			}
			catch (Exception) { return; }
			stats.Count(ref stats.restarts);
			// The callback runs on this exit thread, which has no target modifier of its own: the
			// calls it makes go to the restarted instance.
			InvokeOnServer.target_modifier = (ref Target target) => { if (target.service == server.service) target.server = instance; };
			try { callback(null); }
			finally { InvokeOnServer.clear_target_modifier(); }
		}
	}
}
