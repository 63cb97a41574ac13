using System;

namespace vaIPCnet
{
	/// <summary>
	/// A call that failed: no server, an error reply (a handler's exception or an unknown route).
	/// </summary>
	public class IPCException : Exception
	{
		public IPCException(string message) : base(message) { }
	}

	/// <summary>
	/// The server instance went away before it replied. Not a cancellation: the caller may retry
	/// with a new instance.
	/// </summary>
	public class ServerCrashedIPCException : IPCException
	{
		public ServerCrashedIPCException(string message) : base(message) { }
	}
}
