using System;
using System.Reflection;
using System.Text;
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

		/// <summary>
		/// Sends the message to its server and returns the reply (null when the handler returns
		/// none). `wait`: start the instance and wait for it when it is not running; else fail.
		/// An error reply raises IPCException, an instance that dies ServerCrashedIPCException.
		/// </summary>
		public static void invoke<TReply, TMessage>(TMessage message, string instance, out TReply reply, bool wait)
			where TReply : Reply
			where TMessage : InvokeMessage
		{
			Target target = GetTarget(message.GetType(), instance);
			target.return_type = typeof(TReply);
			string request = target._class + "\n" + target.method + "\n" + Transport.ToJson(message);
			string text = Encoding.UTF8.GetString(Client.Call(target, Encoding.UTF8.GetBytes(request), wait, cancellation_token));
			if (!text.StartsWith(Transport.Ok, StringComparison.Ordinal))
				throw new IPCException(text.StartsWith(Transport.Error, StringComparison.Ordinal) ? text.Substring(Transport.Error.Length) : text);
			string json = text.Substring(Transport.Ok.Length);
			reply = json.Length == 0 ? null : (TReply)Transport.FromJson(typeof(TReply), json);
		}

		public static bool is_server_running<M>(string instance)
			where M : InvokeMessage
		{
			return Client.GetServerProcessId(GetTarget(typeof(M), instance).server) > 0;
		}

		/// <summary>The instance that this thread's calls to T's server reach.</summary>
		public static string get_instance_name<T>(string instance)
		{
			return GetTarget(typeof(T), instance).server;
		}

		public static void RegisterServerRestartingCallback(string instance, Func<DateTime[], bool> callback)
		{
			Client.restartCallbacks[instance] = callback;
		}

		public static void UnregisterServerRestartingCallback(string instance)
		{
			Client.restartCallbacks.TryRemove(instance, out _);
		}

		/// <summary>
		/// The routing rule: a message nested in a class goes to (class name, message name); the
		/// server is the class's IpcServer name, else the class name; the instance is `instance`,
		/// else the server name, as this thread's target_modifier then rewrites it.
		/// </summary>
		static Target GetTarget(Type type, string instance)
		{
			bool isMessage = typeof(InvokeMessage).IsAssignableFrom(type) && type.DeclaringType != null;
			Type cls = isMessage ? type.DeclaringType : type;
			string server = cls.GetCustomAttribute<IpcServerAttribute>()?.name ?? cls.Name;
			var target = new Target { server = instance ?? server, service = server, _class = cls.Name, method = type.Name, timeout_type = TimeoutType.Normal };
			target_modifier?.Invoke(ref target);
			return target;
		}
	}
}
