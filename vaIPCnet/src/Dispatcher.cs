using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;

namespace vaIPCnet
{
	/// <summary>
	/// Routes a request text to the handler registered for its (class, method).
	/// </summary>
	public static class Dispatcher
	{
		static readonly ConcurrentDictionary<(string, string), Func<string, Reply>> routes = new ConcurrentDictionary<(string, string), Func<string, Reply>>();
		static readonly ConcurrentDictionary<Type, object> handlers = new ConcurrentDictionary<Type, object>();

		/// <summary>
		/// The handler is THandler's public method whose only parameter is a TMessage; it returns
		/// the reply (a Reply, or void for none). An instance method runs on one shared THandler.
		/// </summary>
		public static void AddInvokeHandler<TMessage, THandler>(string cls, string method)
			where TMessage : InvokeMessage
		{
			MethodInfo handler = typeof(THandler).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
				.FirstOrDefault(m => m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(TMessage));
			if (handler == null)
				throw new ArgumentException($"{typeof(THandler).Name} has no public method taking {typeof(TMessage).Name}");
			object target = handler.IsStatic ? null : handlers.GetOrAdd(typeof(THandler), t => Activator.CreateInstance(t));
			routes[(cls, method)] = json => handler.Invoke(target, new[] { Transport.FromJson(typeof(TMessage), json) }) as Reply;
		}

		/// <summary>
		/// Returns the reply text, never null. Unless throwOnError, a handler's exception or an
		/// unknown route becomes an error reply, which the caller raises as an IPCException.
		/// </summary>
		public static string Dispatch(object server, object connection, string request, bool throwOnError)
		{
			try
			{
				string[] parts = request.Split('\n', 3);
				if (parts.Length < 3)
					throw new IPCException("malformed request");
				if (!routes.TryGetValue((parts[0], parts[1]), out var route))
					throw new IPCException($"no handler for {parts[0]}.{parts[1]}");
				Reply reply = route(parts[2]);
				return Transport.Ok + (reply == null ? "" : Transport.ToJson(reply));
			}
			catch (Exception e) when (!throwOnError)
			{
				if (e is TargetInvocationException && e.InnerException != null)
					e = e.InnerException;
				stats.Count(ref stats.errorReplies);
				return Transport.Error + e.GetType().Name + ": " + e.Message;
			}
		}
	}
}
