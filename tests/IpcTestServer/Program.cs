// A server process for the vaIPCnet tests: its own messages and handlers, served the way
// VaCodeInspectionsPWServer's ServerHost serves PWServer.
using System.Runtime.Serialization;
using System.Text;
using vaIPCnet;

namespace IpcTestServer;

public class TestServer
{
	[DataContract]
	public class Echo : InvokeMessage
	{
		[DataMember] public string text;

		[DataContract]
		public class ReturnValue : Reply
		{
			[DataMember] public string text;
			[DataMember] public int pid;
		}
	}

	[DataContract] public class Fail : InvokeMessage { }
	[DataContract] public class Die : InvokeMessage { }
	[DataContract] public class Unrouted : InvokeMessage { }
}

public class Handlers
{
	public TestServer.Echo.ReturnValue Echo(TestServer.Echo m) => new() { text = m.text, pid = Environment.ProcessId };
	public Reply Fail(TestServer.Fail m) => throw new InvalidOperationException("handler failed");
	public void Die(TestServer.Die m) => Environment.Exit(3);
}

public class ProcessCallback : Server.IIpcServerProcessCallback
{
	public Server.IIpcServerConnectionCallback CreateCallbackInstance() => new ConnectionCallback();
	public void OnError(string msg) => Console.Error.WriteLine(msg);
	public void OnEndProcess() { }
}

class ConnectionCallback : Server.IIpcServerConnectionCallback
{
	Server.IIpcServerConnectionThread thread;
	public void OnThreadStart(Server.IIpcServerConnectionThread ct) => thread = ct;
	public void OnThreadEnd() { }
	public void OnError(string msg) => Console.Error.WriteLine(msg);
	public void OnCancelResponse() { }
	public void OnRequest(byte[] data) =>
		thread.WriteToClient(Encoding.UTF8.GetBytes(Dispatcher.Dispatch(null, null, Encoding.UTF8.GetString(data), false)), true);
}

static class Program
{
	static void Main(string[] args)
	{
		Dispatcher.AddInvokeHandler<TestServer.Echo, Handlers>("TestServer", "Echo");
		Dispatcher.AddInvokeHandler<TestServer.Fail, Handlers>("TestServer", "Fail");
		Dispatcher.AddInvokeHandler<TestServer.Die, Handlers>("TestServer", "Die");
		Server.RunServer<ProcessCallback>("TestServer", args);
	}
}
