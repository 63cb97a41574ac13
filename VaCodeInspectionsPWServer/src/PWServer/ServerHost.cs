using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using vaIPCnet;

namespace TelvoVan.VaCodeInspections.PWServer {
  static class ServerHost {
    /// <summary>
    /// Cancellation source shared by the server's main tasks.
    /// </summary>
    private static CancellationTokenSource cancellation;

    /// <summary>
    /// Runs the PWServer application with the specified command line arguments.
    /// Sets up an unobserved task exception handler, logs startup info, and runs the server
    /// using parallel tasks for the task queue and the IPC listener.
    /// </summary>
    internal static void Run(string[] args) {
      // This handler logs faulted tasks nobody awaited and marks them observed, so they are not
      // rethrown at finalization.
      TaskScheduler.UnobservedTaskException += (object sender, UnobservedTaskExceptionEventArgs e) =>
      {
        try
        {
          // Logging failures are swallowed so the handler itself can never throw.
          PwServerLog.LogError("Task", $"Unobserved task exception: {e.Exception}");
        } catch { }
        e.SetObserved();
      };
      try
      {
        // Use using block to dispose process after logging.
        using (var process = Process.GetCurrentProcess()) {
          PwServerLog.LogInfo("PWServer", $"PWServer started: pid {process.Id}, {IntPtr.Size * 8}-bit, {Assembly.GetExecutingAssembly().GetName().Version}.");
        }
      } catch { }
      // The token source is disposed after both tasks finish, so StopServer afterwards may hit a
      // disposed source; its catch absorbs that.
      using (cancellation = new CancellationTokenSource()) {
        var ready = new ManualResetEventSlim(false);
        try {
          // Both tasks share one token, so a stop from either side ends both and WaitAll returns.
          Task.WaitAll(Task.Run(() => TaskQueue.Run(cancellation.Token, ready, false), cancellation.Token), Task.Run(() => RunIpcLoop(args, cancellation.Token, ready), cancellation.Token));
        } finally {
          if (ready != null)
            ready.Dispose();
        }
      }
    }

    /// <summary>
    /// Cancels the cancellation token if it exists.
    /// </summary>
    internal static void StopServer() {
      try {
        cancellation?.Cancel();
      } catch { }
    }

    /// <summary>
    /// Runs the PWServer IPC loop, handling IPC initialization and lifecycle management.
    /// </summary>
    private static void RunIpcLoop(string[] args, CancellationToken token, ManualResetEventSlim ready) {
      try {
        // The IPC side waits until the task queue signals readiness, so no request arrives before
        // the queue can accept work.
        ready.Wait(token);
        if (token.IsCancellationRequested) return;
        // Handlers are registered before the server thread starts, so the first dispatched message
        // can find them.
        PWServerRegistrar.RegisterHandlers();
        var ipcThread = new Thread(() => {
          Server.RunServer<ProcessCallback>("PWServer", args);
          // When the IPC server returns on its own, cancelling here releases the queue task and
          // the wait below.
          StopServer(); // Unblock the main thread to shut down the other threads.
        });
        // A background thread does not keep the process alive if the IPC server is still blocked
        // at shutdown.
        ipcThread.IsBackground = true;
        ipcThread.Name = "PWServer IPC";
        ipcThread.Start();
        // This blocks until cancellation; the IPC work happens on its own thread.
        token.WaitHandle.WaitOne();
      }
      catch(OperationCanceledException) when (token.IsCancellationRequested)
      {
        // ignore: shutdown is in progress
      }
      catch(Exception ex) {
        PwServerLog.LogError("IPC", $"IPC thread terminated unexpectedly: {ex}");
        StopServer(); // Unblock the main thread to shut down the other threads.
      } finally {
        // This runs on every exit path, including cancellation, so server instances are told to
        // exit.
        Client.ExitAllServerInstances();
      }
    }

    /// <summary>
    /// A class for handling IPC server processing and messages.
    /// </summary>
    class ProcessCallback : Server.IIpcServerProcessCallback, IDisposable {
      /// <summary>
      /// The list of active connection callbacks, guarded by a lock.
      /// </summary>
      readonly List<Server.IIpcServerConnectionCallback> connections = new List<Server.IIpcServerConnectionCallback>();

      /// <summary>
      /// Nothing to dispose.
      /// </summary>
      public void Dispose() {
      }

      /// <summary>
      /// No action at the end of the process.
      /// </summary>
      public void OnEndProcess() {
      }

      /// <summary>
      /// Logs an error message from the IPC server.
      /// </summary>
      public void OnError(string msg) {
        PwServerLog.LogErrorThrottled("IPC", "IPC server error: " + msg);
      }

      /// <summary>
      /// Creates and returns a new IPC server connection callback instance.
      /// </summary>
      /// <returns>An IIpcServerConnectionCallback instance</returns>
      public Server.IIpcServerConnectionCallback CreateCallbackInstance() {
        var callback = new ConnectionCallback(this);
        // Connection threads add and remove entries concurrently, so every access takes the list
        // lock.
        lock(connections)
          connections.Add(callback);
        return callback;
      }

      /// <summary>
      /// Removes a connection callback from the internal list of active connections.
      /// </summary>
      /// <param name="conn">The connection callback to be removed from the list</param>
      public void ReleaseConnection(Server.IIpcServerConnectionCallback conn) {
        lock(connections)
          connections.Remove(conn);
      }
    }

    /// <summary>
    /// A class that implements IIpcServerConnectionCallback for an IPC server.
    /// It handles communication with IPC clients and delegates logic to the dispatcher.
    /// </summary>
    class ConnectionCallback : Server.IIpcServerConnectionCallback {
      /// <summary>
      /// The owning IPC server process callback.
      /// </summary>
      readonly ProcessCallback owner;
      /// <summary>
      /// The IPC server connection thread instance.
      /// </summary>
      Server.IIpcServerConnectionThread connectionThread;

      /// <summary>
      /// Initializes a new instance of the ConnectionCallback class.
      /// </summary>
      public ConnectionCallback(ProcessCallback owner) {
        this.owner = owner;
      }

      /// <summary>
      /// Stores the IPC server connection thread when it starts.
      /// </summary>
      /// <param name="ct">The IPC server connection thread that started.</param>
      public void OnThreadStart(Server.IIpcServerConnectionThread ct) {
        connectionThread = ct;
      }

      /// <summary>
      /// Handles thread termination by notifying the server to release this connection.
      /// </summary>
      public void OnThreadEnd() {
        owner.ReleaseConnection(this);
      }

      /// <summary>
      /// Logs an error message for IPC connection issues.
      /// </summary>
      /// <param name="msg">The error message to log.</param>
      public void OnError(string msg) {
        PwServerLog.LogErrorThrottled("IPC", "IPC connection error: " + msg);
      }

      /// <summary>
      /// Processes IPC requests from the client by dispatching data and sending back responses.
      /// </summary>
      /// <param name="data">The request data to process.</param>
      public void OnRequest(byte[] data) {
        // Messages arriving before OnThreadStart stored the thread are dropped, since there is no
        // way to reply.
        if(connectionThread == null) return;
        var response = Dispatcher.Dispatch(null, null, Encoding.UTF8.GetString(data), false);
        // Each request gets exactly one response encoded as UTF-8, the same encoding used to
        // decode the request.
        connectionThread.WriteToClient(Encoding.UTF8.GetBytes(response), true);
      }

      /// <summary>
      /// Processes incoming IPC notification by dispatching it through the Dispatcher.
      /// </summary>
      /// <param name="data">The notification data to process.</param>
      public void OnNotify(byte[] data) {
        if(connectionThread == null) return;
        // Notifications are dispatched like requests, but the result is discarded and nothing is
        // written back.
        Dispatcher.Dispatch(null, null, Encoding.UTF8.GetString(data), false);
      }

      /// <summary>
      /// No action on response cancellation.
      /// </summary>
      public void OnCancelResponse() {
      }
    }
  }
}
