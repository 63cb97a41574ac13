using System;
using System.Threading;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace TelvoVan.VaCodeInspections.PWServer {
    /// <summary>
    /// The debugger shows each task by its Name.
    /// </summary>
    [DebuggerDisplay("{Name}")]
    abstract class TaskBase : IDisposable
    {
        /// <summary>
        /// Only Finished, Aborted and Invalid count as terminal in IsTerminal. Aborting, Retired
        /// and Snoozed are not terminal.
        /// </summary>
        public enum States
        {
            None,
            Pending,
            Running,
            Finished,
            Aborting,
            Aborted,
            Invalid,
            Retired,
            Snoozed,
        }

        public readonly Guid Id = Guid.NewGuid();

        /// <summary>
        /// The default hint is Normal. ToJson casts this value to TaskQueue.TaskPriority to report it.
        /// </summary>
        private int m_ScheduledPriority = (int)TaskQueue.TaskPriority.Normal;

        private readonly object stateLock = new object();
        /// <summary>
        /// Holds the current state.
        /// </summary>
        private States m_State;
        /// <summary>
        /// Holds the time the task state was last changed to <see cref="States.Pending"/>.
        /// </summary>
        private DateTimeOffset? m_QueuedAt;
        /// <summary>
        /// Holds the time the task was last started.
        /// </summary>
        private DateTimeOffset? m_StartedAt;
        /// <summary>
        /// Holds the time the task state was first set to an end state, or null if it is still not in one.
        /// </summary>
        private DateTimeOffset? m_EndedAt;

        /// <summary>
        /// This starts as true so that the first check after construction reports the new task as
        /// changed.
        /// </summary>
        private volatile bool isChanged = true;

        protected TaskBase() {
        }

        /// <summary>
        /// Gets the name of this task.
        /// </summary>
        public virtual string Name {
            get {
                return GetType().Name;
            }
        }

        public virtual string LongName {
            get {
                return Name;
            }
        }

        /// <summary>
        /// Gets the scheduled priority of this task. No matter the setting it is only a hint,
        /// as not all tasks run in their own thread.
        /// </summary>
        public int ScheduledPriority {
            get {
                return m_ScheduledPriority;
            }
            internal set {
                m_ScheduledPriority = value;
            }
        }

        public States State {
            get {
                return m_State;
            }

            // QueuedAt is refreshed only when the state enters Pending. Setting Pending again
            // while already Pending keeps the original time.
            internal set {
                if(value == States.Pending && m_State != States.Pending)
                    QueuedAt = DateTimeOffset.UtcNow;

                // EndedAt is set only at the first terminal state and is never cleared. A later
                // move to Retired keeps the original end time.
                if (EndedAt == null && IsTerminal(value))
                    EndedAt = DateTimeOffset.UtcNow;

                // Only an actual change of value raises the changed flag. Repeating the same state
                // does not.
                if(m_State != value)
                    MarkChanged();
                m_State = value;
            }
        }

        /// <summary>
        /// Atomically changes the state to the new <paramref name="state"/> if it is currently
        /// set to the given <paramref name="previousState"/>. If the state doesn't match, no change is made.
        /// </summary>
        /// <param name="previousState"></param>
        /// <param name="state"></param>
        /// <returns>True if the state is changed, false otherwise</returns>
        internal bool TryTransition(States previousState, States state) {
            // The lock makes the compare and the set one step with respect to other TryTransition
            // callers. Two racing transitions from the same previous state cannot both succeed.
            lock(stateLock) {
                if(m_State != previousState)
                    return false;
                State = state;
                return true;
            }
        }

        /// <summary>
        /// Gets or sets the queued-time. Is also set every time the task state is changed to "pending".
        /// </summary>
        public DateTimeOffset? QueuedAt {
            get {
                return m_QueuedAt;
            }
            internal set {
                m_QueuedAt = value;
            }
        }

        /// <summary>
        /// Gets or sets the start time. Is also set every time the task is started.
        /// </summary>
        public DateTimeOffset? StartedAt {
            get {
                return m_StartedAt;
            }
            internal set {
                m_StartedAt = value;
            }
        }

        /// <summary>
        /// Gets or sets the end time. Is also set the first time the task state is set to an ended state.
        /// </summary>
        public DateTimeOffset? EndedAt {
            get {
                return m_EndedAt;
            }
            internal set {
                m_EndedAt = value;
            }
        }

        /// <summary>
        /// The switch lists the end states that stamp EndedAt in the State setter.
        /// </summary>
        internal static bool IsTerminal(States state) {
            switch(state) {
            case States.Finished:
            case States.Aborted:
            case States.Invalid:
                return true;
            default:
                return false;
            }
        }

        internal virtual void Start() {
            // The start time is overwritten on every start. It must be set before the state
            // changes to Running so the two agree when the change is observed.
            StartedAt = DateTimeOffset.UtcNow;
            State = States.Running;
        }

        protected virtual void MarkAborted() {
            State = States.Aborted;
        }

        internal virtual void MarkInvalid() {
            State = States.Invalid;
        }

        internal virtual void Retire() {
            State = States.Retired;
        }

        /// <summary>
        /// Marks the task as aborted if the server is no longer active.
        /// </summary>
        /// <returns>True if the task was aborted, false otherwise</returns>
        protected bool TryAbort() {
            bool isActive;
            // The read lock is held only while IsActive is read. MarkAborted runs after the lock
            // is released.
            using(var scope = PwServerState.Instance.AcquireReadLock()) {
                isActive = PwServerState.Instance.IsActive;
            }
            if(!isActive) {
                MarkAborted();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets a value indicating whether this task *always* blocks while running.
        /// </summary>
        public virtual bool IsBlocking {
            get {
                return false;
            }
        }

        protected virtual void MarkChanged() {
            isChanged = true;
        }

        /// <summary>
        /// Gets a value indicating whether the task has changed since <see cref="ClearChanged"/> was last called.
        /// </summary>
        public bool IsChanged {
            get {
                return isChanged;
            }
        }

        public void ClearChanged() {
            isChanged = false;
        }

        /// <summary>
        /// Gets a description of what the task is currently doing or null if no further information
        /// is available.
        /// </summary>
        public virtual string ExtraInfo {
            get {
                return null;
            }
        }

        /// <summary>
        /// Gets a more detailed description of the current state, or null.
        /// </summary>
        public virtual string Details {
            get {
                return null;
            }
        }
        
        protected virtual string StatusString {
            get {
                return State.ToString();
            }
        }

        /// <summary>
        /// Pending tasks may be snoozed or moved to the front, and snoozed tasks may be resumed.
        /// Every other state returns an empty array, never null, so ToJson always emits a JSON
        /// array.
        /// </summary>
        public virtual string[] GetAllowedActions() {
            switch(State) {
            case States.Pending:
                return new[] { "snooze", "moveToFront" };
            case States.Snoozed:
                return new[] { "resume" };
            default:
                return new string[] { };
            }
        }

        public virtual string GetUnsupportedActionMessage(string action, string[] param) {
            return "Action '" + action + "' not supported on " + Name;
        }

        /// <summary>
        /// Null timestamps become JSON null. The priority is written as the enum member name. A
        /// value with no matching member is written as its number, following Enum.ToString.
        /// </summary>
        public string ToJson() {
            var ret = new JObject {
                ["id"] = Id,
                ["name"] = Name,
                ["longName"] = LongName,
                ["queuedAt"] = QueuedAt,
                ["startedAt"] = StartedAt,
                ["endedAt"] = EndedAt,
                ["priority"] = ((TaskQueue.TaskPriority)ScheduledPriority).ToString(),
                ["status"] = StatusString,
                ["allowedActions"] = new JArray(GetAllowedActions()),
                ["extraInfo"] = ExtraInfo,
                ["details"] = Details,
            };
            return JsonConvert.SerializeObject(ret);
        }

        private EventHandler stateChanged;

        /// <summary>
        /// "Adds" another <see cref="EventHandler"/> to the list of event handlers that are called by
        /// <see cref="RaiseStateChanged"/>, which happens once the task has stopped running.
        /// </summary>
        /// <param name="handler"></param>
        public void AddStateChangedHandler(EventHandler handler) {
            // This is a lock-free update. If another thread replaces the handler list between the
            // read and the CompareExchange, the loop retries with the new list so no handler is
            // lost. Combining with a null list yields just the handler.
            EventHandler initialHandler, computedHandler;
            do {
                initialHandler = stateChanged;
                computedHandler = (EventHandler)Delegate.Combine(initialHandler, handler);
            } while(initialHandler != Interlocked.CompareExchange(ref stateChanged, computedHandler, initialHandler));
        }

        /// <summary>
        /// "Removes" a handler from the handlers called by <see cref="RaiseStateChanged"/>.
        /// </summary>
        /// <param name="handler"></param>
        public void RemoveStateChangedHandler(EventHandler handler) {
            EventHandler initialHandler, computedHandler;
            do {
                initialHandler = stateChanged;
                // Delegate.Remove drops the last matching registration. The list becomes null once
                // the final handler is removed.
                computedHandler = (EventHandler)Delegate.Remove(initialHandler, handler);
            } while(initialHandler != Interlocked.CompareExchange(ref stateChanged, computedHandler, initialHandler));
        }

        /// <summary>
        /// Notify all registered handlers.
        /// </summary>
        protected virtual void RaiseStateChanged() {
            // The field is read once by the null-conditional call, so a handler removed
            // concurrently cannot cause a null invocation.
            stateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Marks this object as disposed, preventing any interaction where that is applicable.
        /// <para>
        /// The base type implementation is automatically called from the destructor.
        /// </para>
        /// </summary>
        /// <param name="disposing">Set to <see langword="true"/> if called from <see cref="Dispose()"/>, and
        /// <see langword="false"/> if called from the destructor.
        /// <para>
        /// When set, this also tells the implementing class to clean up all event handlers.</para></param>
        protected virtual void Dispose(bool disposing) {
            // Repeated calls do nothing. Handlers are released only when disposing is true; the
            // finalizer path leaves them alone.
            if(!IsDisposed) {
                if (disposing) {
                    stateChanged = null;
                }
                IsDisposed = true;
            }
        }

        bool IsDisposed = false;

        ~TaskBase() {
            Dispose(false);
        }

        /// <summary>
        /// Marks this object as disposed, either from the destructor or from a call to <see cref="Dispose()"/>.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            // After an explicit dispose the finalizer is suppressed, so Dispose(bool) is not run a
            // second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Throws an <see cref="ObjectDisposedException"/> if <see cref="Dispose"/> has been called.
        /// </summary>
        protected virtual void ThrowIfDisposed() {
            if(IsDisposed)
                throw new ObjectDisposedException(Name, "PWTask.CancellationTokenSource_Disposed");
        }
    }
}
