using System;

namespace vaIPCnet
{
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
			void OnThreadStart(IIpcServerConnectionThread ct);
			void OnThreadEnd();
			void OnError(string msg);
			void OnRequest(byte[] data);
			void OnCancelResponse();
		}

		public interface IIpcServerConnectionThread
		{
			void WriteToClient(byte[] data, bool flush);
		}

		public static void RunServer<T>(string name, string[] args)
			where T : IIpcServerProcessCallback, new()
		{
			throw new NotImplementedException();
		}
	}
}
