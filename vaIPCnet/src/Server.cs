using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace vaIPCnet
{
	/// <summary>
	/// Serves one instance name: each client connection gets its own thread and connection
	/// callback; the reply to a request is written with WriteToClient.
	/// </summary>
	public static class Server
	{
		public interface IIpcServerProcessCallback
		{
			IIpcServerConnectionCallback CreateCallbackInstance();
			void OnError(string msg);
			void OnEndProcess();
		}

		public interface IIpcServerConnectionCallback
		{
			/// <summary>Called before the connection's first OnRequest.</summary>
			void OnThreadStart(IIpcServerConnectionThread ct);
			void OnThreadEnd();
			void OnError(string msg);
			void OnRequest(byte[] data);
			/// <summary>The client went away before its reply could be written.</summary>
			void OnCancelResponse();
		}

		public interface IIpcServerConnectionThread
		{
			void WriteToClient(byte[] data, bool flush);
		}

		/// <summary>The command line option that names the instance a started server serves.</summary>
		internal const string InstanceOption = "--vaipc-instance";

		class ConnectionThread : IIpcServerConnectionThread
		{
			internal readonly Stream pipe;

			internal ConnectionThread(Stream pipe) { this.pipe = pipe; }

			public void WriteToClient(byte[] data, bool flush) => Transport.WriteFrame(pipe, Transport.Request, data);
		}

		/// <summary>
		/// Serves the instance named after "--vaipc-instance" in args (as the client starts it),
		/// else the instance `name`, until a client retires it. Returns after OnEndProcess.
		/// </summary>
		public static void RunServer<T>(string name, string[] args)
			where T : IIpcServerProcessCallback, new()
		{
			int option = Array.IndexOf(args ?? Array.Empty<string>(), InstanceOption);
			string instance = option >= 0 && option + 1 < args.Length ? args[option + 1] : name;
			var callback = new T();
			try
			{
				// One server per instance name: a second one leaves at once.
				using (var probe = new NamedPipeClientStream(".", Transport.PipeName(instance), PipeDirection.InOut))
				{
					try
					{
						probe.Connect(100);
						throw new IOException($"instance {instance} is already served");
					}
					catch (TimeoutException) { }
				}
				using (var stop = new CancellationTokenSource())
				{
					NamedPipeServerStream listening = Listen(instance);
					try
					{
						while (true)
						{
							try { listening.WaitForConnectionAsync(stop.Token).GetAwaiter().GetResult(); }
							catch (OperationCanceledException) { break; }
							var accepted = listening;
							// The next listening instance exists before this one is handed on, so
							// clients queued meanwhile are kept.
							listening = Listen(instance);
							new Thread(() => Serve(accepted, callback, stop)) { IsBackground = true, Name = "vaIPC " + instance }.Start();
						}
					}
					finally { listening.Dispose(); }
				}
			}
			catch (Exception e)
			{
				callback.OnError(e.Message);
			}
			finally
			{
				callback.OnEndProcess();
				(callback as IDisposable)?.Dispose();
			}
		}

		static NamedPipeServerStream Listen(string instance) => new NamedPipeServerStream(Transport.PipeName(instance), PipeDirection.InOut,
			NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

		static void Serve(NamedPipeServerStream pipe, IIpcServerProcessCallback process, CancellationTokenSource stop)
		{
			IIpcServerConnectionCallback connection = null;
			var thread = new ConnectionThread(pipe);
			try
			{
				byte[] data;
				while ((data = Transport.ReadFrame(pipe, out byte kind, CancellationToken.None)) != null)
				{
					if (kind == Transport.Exit)
					{
						stop.Cancel();
						thread.WriteToClient(Encoding.UTF8.GetBytes(Transport.Ok), true);
						break;
					}
					if (kind == Transport.ProcessId)
					{
						thread.WriteToClient(Encoding.UTF8.GetBytes(Environment.ProcessId.ToString()), true);
						continue;
					}
					if (connection == null)
					{
						connection = process.CreateCallbackInstance();
						connection.OnThreadStart(thread);
					}
					stats.Count(ref stats.requestsServed);
					try { connection.OnRequest(data); }
					catch (IOException) { connection.OnCancelResponse(); break; }
				}
			}
			catch (Exception e)
			{
				if (connection != null) connection.OnError(e.Message);
				else process.OnError(e.Message);
			}
			finally
			{
				connection?.OnThreadEnd();
				pipe.Dispose();
			}
		}
	}
}
