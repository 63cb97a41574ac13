using System;

namespace vaIPCnet
{
	public static class Dispatcher
	{
		public static void AddInvokeHandler<TMessage, THandler>(string cls, string method)
			where TMessage : InvokeMessage
		{
			throw new NotImplementedException();
		}

		public static string Dispatch(object server, object connection, string request, bool throwOnError)
		{
			throw new NotImplementedException();
		}
	}
}
