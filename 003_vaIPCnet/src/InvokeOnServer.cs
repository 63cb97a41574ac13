using System;
using System.Threading;

namespace vaIPCnet
{
	/// <summary>
	/// Sends requests to server instances. The target modifier and cancellation token belong to
	/// the calling thread, so concurrent scans each reach their own instance.
	/// </summary>
	public static class InvokeOnServer
	{
		[ThreadStatic]
		public static TargetModifierDelegate target_modifier;

		[ThreadStatic]
		public static CancellationToken cancellation_token;

		public static void clear_target_modifier() => target_modifier = null;

		public static void clear_cancellation_token() => cancellation_token = CancellationToken.None;

		public static void invoke<TReply, TMessage>(TMessage message, string instance, out TReply reply, bool wait)
			where TReply : Reply
			where TMessage : InvokeMessage
		{
			throw new NotImplementedException();
		}

		public static bool is_server_running<M>(string instance)
			where M : InvokeMessage
		{
			throw new NotImplementedException();
		}

		public static string get_instance_name<T>(string instance)
		{
			throw new NotImplementedException();
		}

		public static void RegisterServerRestartingCallback(string instance, Func<DateTime[], bool> callback)
		{
			throw new NotImplementedException();
		}

		public static void UnregisterServerRestartingCallback(string instance)
		{
			throw new NotImplementedException();
		}
	}
}
