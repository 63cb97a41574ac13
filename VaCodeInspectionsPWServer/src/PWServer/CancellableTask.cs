using System;
using System.Threading;
using System.Threading.Tasks;
using VaCodeInspectionsPWServer.Properties;


namespace TelvoVan.VaCodeInspections.PWServer {
    /// <summary>
    /// Base type for all tasks that want to expose an abort-mechanism. Contains an <see cref="CancellationTokenSource"/>
    /// that is triggered by <see cref="Cancel"/>.
    /// <para/>
    /// The token (or a linked with another token) is exposed via <see cref="TaskCancellationToken"/>.
    /// </summary>
    abstract class CancellableTask : TaskBase
    {
        /// <summary>
        /// Holds the cancellation source that is triggered by <see cref="Cancel"/>.
        /// </summary>
        readonly CancellationTokenSource cancellationSource = new CancellationTokenSource();

        /// <summary>
        /// Holds a source linked to <see cref="cancellationSource"/> and the token most recently passed
        /// into <see cref="SetToken"/>, so that <see cref="Cancel()"/> works as well.
        /// </summary>
        CancellationTokenSource linkedCancellationSource;

        CancellationToken cancellationToken;

        /// <summary>
        /// Gets the token most recently passed into <see cref="SetToken"/>.
        /// </summary>
        public CancellationToken CancellationToken => cancellationToken;

        /// <summary>
        /// Sets the token that is triggered when the server is shut down.
        /// </summary>
        public void SetToken(CancellationToken value) {
            // dispoase the old source
            linkedCancellationSource?.Dispose();
            // The old linked source has already been disposed. The new one fires when either
            // Cancel is called or the passed token is cancelled. Only the most recent token is
            // linked.
            linkedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationSource.Token, value);
            cancellationToken = value;
        }

        /// <summary>
        /// Gets the actual token, which is either the linked token or the one from the task.
        /// </summary>
        protected CancellationToken TaskCancellationToken => linkedCancellationSource?.Token ?? cancellationSource.Token;

        /// <summary>
        /// Requests that the work is canceled (usually not immediately). This triggers the
        /// token returned by <see cref="TaskCancellationToken"/>.
        /// </summary>
        public virtual void Cancel() {
            // The state becomes Aborting before the token is triggered. When the runner catches
            // the cancellation, it moves the state to Aborted from there.
            State = States.Aborting;
            cancellationSource.Cancel();
        }

        // implement IDisposable
        protected override void Dispose(bool disposing) {
            // The sources are released only on explicit dispose. The finalizer path goes straight
            // to the base.
            if (disposing) {
                linkedCancellationSource?.Dispose();
                linkedCancellationSource = null;

                cancellationSource?.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A base-type for a task that runs on a separate thread.
    /// </summary>
    abstract class ThreadedTask : CancellableTask
    {
        protected abstract void Execute();

        internal override void Start() {
            base.Start();
            // Start returns right after queuing the work, with the state already Running.
            // Exceptions rethrown by the runner stay in the returned Task, not with the caller of
            // Start.
            Task.Run(ThisTaskRunner);
        }

        void ThisTaskRunner() {
            try {
                // If the server is no longer active, the task is marked Aborted without executing.
                // The finally block still notifies handlers.
                if(TryAbort())
                    return;

                using(TimingScope.StartTimingTaskRun()) {
                    Execute();
                }

                State = States.Finished;

            } catch(OperationCanceledException) when(TaskCancellationToken.IsCancellationRequested) {
                // Only a cancellation requested through this task's token counts as an abort. Any
                // other OperationCanceledException goes to the general handler and marks the task
                // Invalid.
                MarkAborted();
            } catch(Exception ex) {
                // Each failure is counted in the session statistics before the task is marked
                // Invalid and logged.
                Interlocked.Increment(ref SessionStats.TaskExceptions);
                SessionStats.StartSession();

                State = States.Invalid;
                PwServerLog.LogError("Task", $"Task '{Name}' failed: {ex}");

                // The exception is rethrown after logging, and the finally block still runs the
                // handlers.
                throw;
            } finally {
                // Handlers run on every exit path: finished, aborted, failed, or skipped by
                // TryAbort.
                RaiseStateChanged();
            }
        }
    }

    /// <summary>
    /// A base-type for a task that runs synchronously on the calling thread.
    /// </summary>
    abstract class SynchronousTask : CancellableTask
    {
        protected abstract void Execute();

		public override bool IsBlocking => true;

		/// <summary>
		/// This runs the task's code on the calling thread. It does not have to immediately change its state:
		/// it is OK for the derived class to manipulate the state after this method has exited.
		/// </summary>
		internal override void Start() {
            // The state is Running before Execute begins. A derived class may change it again
            // after Start returns.
            base.Start();
            try {
                if(TryAbort())
                    return;

                using(TimingScope.StartTimingTaskRun()) {
                    Execute();
                }

                State = States.Finished;
            } catch(OperationCanceledException) when(TaskCancellationToken.IsCancellationRequested) {
                MarkAborted();
            } catch(Exception) {
                Interlocked.Increment(ref SessionStats.TaskExceptions);
                SessionStats.StartSession();

                State = States.Invalid;
                // Unlike the threaded variant, the exception reaches the caller of Start directly.
                // This path does not log it.
                throw;
            } finally {
                RaiseStateChanged();
            }
        }
    }

    class ActionTask : ThreadedTask
    {
        private readonly Action action;
        private readonly string name;
        private readonly string longName;
        private readonly string details;

        public override string Name => name;

        /// <summary>
        /// Without a long name, the short name is reported.
        /// </summary>
        public override string LongName => longName ?? name;

        public override string Details => details;

        public ActionTask(string name, Action action, string longName = null, string details = null) {
            // A null name is rejected because Name, LongName and the JSON status all depend on it.
            this.name = name ?? throw new ArgumentNullException(nameof(name));
            this.action = action ?? throw new ArgumentNullException(nameof(action));
            this.longName = longName;
            this.details = details;
        }

        protected override void Execute() {
            action();
        }
    }

    class CancellableActionTask : SynchronousTask
    {
        private readonly Action<CancellationToken> action;
        private readonly string name;
        private readonly string longName;
        private readonly string details;

        public override string Name => name;

        public override string LongName => longName ?? name;

        public override string Details => details;

        public CancellableActionTask(string name, Action action, string longName = null, string details = null)
            : this(name, WrapAction(action), longName, details) {
        }

        private static Action<CancellationToken> WrapAction(Action action) {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            // The wrapper ignores the token. For such actions, Cancel only changes the state and
            // signals the token; it does not stop the running action.
            return token => action();
        }

        public CancellableActionTask(string name, Action<CancellationToken> action, string longName = null, string details = null) {
            this.name = name ?? throw new ArgumentNullException(nameof(name));
            this.action = action ?? throw new ArgumentNullException(nameof(action));
            this.longName = longName;
            this.details = details;
        }

        protected override void Execute() {
            action(TaskCancellationToken);
        }
    }
}
