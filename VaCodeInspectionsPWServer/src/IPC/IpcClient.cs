/*
 * Static wrappers over vaIPCnet.InvokeOnServer that send an InvokeMessage to a server, optionally
 * naming a server instance, and that check whether a server is running.
 */
using vaIPCnet;

namespace TelvoVan.VaCodeInspections.IPC
{
    internal class IpcClient
    {
        public static void Send<TMessage>(TMessage message, string instance = null, bool wait = true)
            where TMessage : InvokeMessage
        {
            // The reply comes back as the base Reply type and is then dropped, so callers of Send
            // never see it.
            InvokeOnServer(message, instance, out Reply reply, wait);
        }

        public static void Invoke<TReply, TMessage>(TMessage message, out TReply reply, bool wait = true)
            where TReply : Reply
            where TMessage : InvokeMessage
        {
            // Passes null for the instance, so this overload cannot address a named instance.
            InvokeOnServer(message, null, out reply, wait);
        }

        public static void InvokeOnServer<TReply, TMessage>(TMessage message, string instance, out TReply reply, bool wait = true)
            where TReply : Reply
            where TMessage : InvokeMessage
        {
            vaIPCnet.InvokeOnServer.invoke<TReply, TMessage>(message, instance, out reply, wait);
        }

        public static bool IsServerRunning<M>(string instance = null)
            where M : InvokeMessage
        {
            return vaIPCnet.InvokeOnServer.is_server_running<M>(instance);
        }
    }
}
