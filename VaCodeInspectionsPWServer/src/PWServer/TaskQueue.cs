/*
 * Schedules background tasks on one dedicated thread. Run creates the queue, publishes it as the
 * process-wide instance and drives RunLoop until the token is cancelled. Producers call Enqueue,
 * which puts a task into one of five priority collections. RunLoop takes tasks in priority order
 * and starts them while under the concurrency limit, and each task comes back through
 * completedTasks when its state-changed handler fires. Finished tasks wait in finishedTasks for
 * Snapshot and DrainMessages until PruneFinished evicts them. Blocking tasks run alone, pause and
 * step work through runGate, and SessionStats counters are flushed to the inspection database.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using VaCodeInspectionsPWServer.Properties;
using TelvoVan.VaCodeInspections.IPC.Messages;

namespace TelvoVan.VaCodeInspections.PWServer
{
	internal sealed class TaskQueue : IDisposable
	{
		/// <summary>
		/// Set by Run before the started event fires, and cleared again when Run exits, even after
		/// a crash.
		/// </summary>
		private static TaskQueue instance;
		private bool disposed;
		/// <summary>
		/// The same token stops RunLoop, makes Enqueue drop new tasks and is handed to every
		/// CancellableTask.
		/// </summary>
		private CancellationToken cancellationToken;
		/// <summary>
		/// Null until the InitializeAndUpgradeDatabase startup task opens it, and null again after
		/// Dispose, so readers must check it.
		/// </summary>
		internal InspectionDatabase database;
		/// <summary>
		/// The state reported to callers. RunLoop itself waits on runGate, which a step opens
		/// without changing this value.
		/// </summary>
		private volatile PWQueueRunState runState;
		/// <summary>
		/// Holds 1 while a step is pending. ApplyCommand sets it and RunLoop clears it with
		/// CompareExchange after starting one task.
		/// </summary>
		private int stepRequested;

		/// <summary>
		/// Runs the queue loop on the current thread until cancelled.  Sets <paramref name="started" />
		/// once the instance singleton has been published (i.e. before the task loop begins), so
		/// callers that need the queue to exist before sending commands can wait on it.
		/// </summary>
		public static void Run(CancellationToken cancellationToken, ManualResetEventSlim started = null, bool startPaused = false)
		{
			// Naming can fail if the thread already has a name, and that failure is ignored.
			try
			{
				Thread.CurrentThread.Name = "PWServer Queue";
			}
			catch
			{
			}

			try
			{
				using TaskQueue queue = new TaskQueue(cancellationToken, startPaused);
				// The instance is published before started is signalled, so a waiter on started
				// always sees a non-null GetInstance.
				SetInstance(queue);
				started?.Set();

				// This finally closes the stats session with an end time even when RunLoop throws.
				// It runs before the using declaration disposes the queue, so the database is
				// still open here.
				try
				{
					queue.RunLoop();
				}
				finally
				{
					try
					{
						SessionStats.TraceStats();
						lock (SessionStats.SyncRoot)
						{
							queue.database?.EndStatsSession(SessionStats.Sessions, DateTime.UtcNow);
						}
					}
					catch (Exception ex)
					{
						// A failed flush must not replace the original exit path, so even logging
						// that failure is allowed to fail silently.
						try
						{
							Trace.TraceError("PWServer: end-of-session stats flush failed: " + ex);
						}
						catch
						{
						}
					}
				}
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception exception)
			{
				try
				{
					PwServerLog.LogError("Queue", string.Format("Queue thread crashed: {0}", exception));
				}
				catch
				{
				}

				// Any exception other than cancellation stops the whole server, because nothing
				// else would take tasks off the queue.
				ServerHost.StopServer();
			}
			finally
			{
				SetInstance(null);
			}
		}

		/// <summary>
		/// When set, the queue is running and may start tasks. When reset, the queue is paused, and
		/// RunLoop blocks on it once nothing is running.
		/// </summary>
		private readonly ManualResetEventSlim runGate = new ManualResetEventSlim();
		/// <summary>
		/// Blocking tasks that were taken while others ran. They sit at index 1 of the take order,
		/// so they start before any priority collection once the running set empties.
		/// </summary>
		private readonly BlockingCollection<TaskBase> deferredTasks = new BlockingCollection<TaskBase>(); // Blocking tasks deferred until running tasks finish
		/// <summary>
		/// Control and Top are backed by stacks, so the newest entry is taken first. High, Normal
		/// and Low use the default FIFO queue.
		/// </summary>
		readonly BlockingCollection<TaskBase> controlTasks = new BlockingCollection<TaskBase>(new ConcurrentStack<TaskBase>()); // Control tasks
		readonly BlockingCollection<TaskBase> topTasks = new BlockingCollection<TaskBase>(new ConcurrentStack<TaskBase>()); // Top priority tasks.
		readonly BlockingCollection<TaskBase> highTasks = new BlockingCollection<TaskBase>(); // High priority tasks
		readonly BlockingCollection<TaskBase> normalTasks = new BlockingCollection<TaskBase>(); // Normal (default) priority tasks.
		readonly BlockingCollection<TaskBase> lowTasks = new BlockingCollection<TaskBase>(); // Low priority tasks
		readonly RunningTaskSet runningTasks = new RunningTaskSet(); // Currently running tasks.
		/// <summary>
		/// Filled from task threads by OnTaskStateChanged and read by RunLoop at index 0, ahead of
		/// every executable source.
		/// </summary>
		readonly BlockingCollection<TaskBase> completedTasks = new BlockingCollection<TaskBase>();
		/// <summary>
		/// Also the lock guarding pendingChangeRecords, in both PruneFinished and DrainMessages.
		/// </summary>
		readonly List<TaskBase> finishedTasks = new();
		/// <summary>
		/// Keyed by task Id and locked on itself. A snoozed task stays in its priority collection
		/// and is discarded there when taken; this map keeps it reachable for resume and Snapshot.
		/// </summary>
		readonly Dictionary<Guid, TaskBase> snoozedTasks = new();
		/// <summary>
		/// With 2150 records after a prune, the oldest 150 are dropped.
		/// </summary>
		const int MaxPendingChangeRecords = 2000;
		/// <summary>
		/// Raised to at least 1 by SetConcurrencyLimit, and read by RunLoop on every iteration.
		/// </summary>
		int concurrencyLimit = 8;
		/// <summary>
		/// Starts true, so a queue that is empty at start does not report; a report needs work to
		/// arrive and then drain.
		/// </summary>
		bool wasDrained = true;
		/// <summary>
		/// How long finished tasks with unfetched changes are kept before they are evicted.
		/// </summary>
		readonly static TimeSpan FinishedTaskExpiry = TimeSpan.FromMinutes(2);
		/// <summary>
		/// The check runs only at the end of a loop iteration, so pruning pauses while RunLoop is
		/// blocked waiting.
		/// </summary>
		readonly static TimeSpan PruneInterval = TimeSpan.FromSeconds(10);
		/// <summary>
		/// Last time <see cref="PruneFinished" /> ran.
		/// </summary>
		DateTimeOffset lastPrune = DateTimeOffset.UtcNow;
		/// <summary>
		/// Change records for tasks removed from <see cref="finishedTasks" />, waiting to be
		/// returned with the next poll.  Bounded: when nothing ever polls the queue state,
		/// the oldest records are dropped.
		/// </summary>
		readonly List<string> pendingChangeRecords = new List<string>();

		public static TaskQueue GetInstance() => instance;

		private static void SetInstance(TaskQueue queue) => instance = queue;

		/// <summary>
		/// Counts are read one at a time without a shared lock. Deferred and snoozed tasks are not
		/// counted, so IsEmpty can be true while such tasks exist.
		/// </summary>
		public struct QueueStats
		{
			public int RunningCount;

			public int ControlCount;

			public int TopCount;

			public int HighCount;

			public int NormalCount;

			public int LowCount;

			public List<string> RunningNames;

			public PWQueueRunState RunState;

			public int QueuedCount() => ControlCount + TopCount + HighCount + NormalCount + LowCount;

			public bool IsEmpty() => RunningCount == 0 && QueuedCount() == 0;
		}

		/// <summary>
		/// The numeric value is stored in ScheduledPriority. A lower value means the task is taken
		/// earlier, matching the order of the executable sources in RunLoop. Default is an alias
		/// for Normal.
		/// </summary>
		public enum TaskPriority
		{
			Control = 0,
			Top = 1,
			High = 2,
			Normal = 3,
			Low = 4,
			Default = 3,
		}

		/// <summary>
		/// With startPaused the gate stays reset, so RunLoop starts nothing until a resume or step
		/// command arrives.
		/// </summary>
		private TaskQueue(CancellationToken cancellationToken, bool startPaused = false)
		{
			this.cancellationToken = cancellationToken;
			runState = startPaused ? PWQueueRunState.Paused : PWQueueRunState.Running;
			if (!startPaused)
			{
				runGate.Set();
			}
		}

		private bool IsRunning() => runGate.IsSet;

		/// <summary>
		/// Follows the gate, not runState: while a step is pending the gate is open, so this
		/// returns false even though runState says Paused.
		/// </summary>
		private bool IsPaused() => !runGate.IsSet;

		/// <summary>
		/// Command names are matched case-insensitively. The returned value is the state after the
		/// command, and an unknown name throws ArgumentException.
		/// </summary>
		public PWQueueRunState ApplyCommand(string command)
		{
			switch (command.ToLower())
			{
				case "pause":
					runState = PWQueueRunState.Paused;
					runGate.Reset();
					return runState;
				case "resume":
					runState = PWQueueRunState.Running;
					runGate.Set();
					return runState;
				// Step leaves runState as it was. It opens the gate until one task has started,
				// and RunLoop then resets the gate if the queue is paused.
				case "step":
					Interlocked.Exchange(ref stepRequested, 1);
					runGate.Set();
					return runState;
				default:
					throw new ArgumentException("Unknown command: " + command);
			}
		}

		public PWQueueRunState CurrentRunState() => runState;

		/// <summary>
		/// Ends the current stats session, clears the counters, then starts a new session and loads
		/// its summary. All of this happens under SessionStats.SyncRoot, so it cannot interleave
		/// with the flush in RunLoop or the final flush in Run. Returns the new session start.
		/// </summary>
		internal DateTime ResetStats()
		{
			// Copied into a local because Dispose can null the field meanwhile.
			InspectionDatabase db = database;
			if (db == null)
			{
				throw new InvalidOperationException("database is not open");
			}

			lock (SessionStats.SyncRoot)
			{
				int session = SessionStats.Sessions;
				// Zero means no session was ever started, so there is nothing to end.
				if (session != 0)
				{
					db.EndStatsSession(session, DateTime.UtcNow);
				}

				SessionStats.ResetStats();
				SessionStats.Sessions = db.StartStatsSession(SessionStats.GetSessionStart());
				SessionStats.StatsSession = db.GetStatsSummary(SessionStats.Sessions);
			}

			PwServerLog.LogInfo("Queue", string.Format("Stats session reset; session {0} started.", SessionStats.Sessions));
			return SessionStats.GetSessionStart();
		}

		/// <summary>
		/// An insertion-ordered set of the running tasks, with every access locked on the
		/// dictionary. Each add or remove charges busy time and tells the other running log writers
		/// about the change.
		/// </summary>
		private sealed class RunningTaskSet
		{
			public int GetCount()
			{
				lock (tasks)
				{
					return tasks.Count;
				}
			}

			public bool ContainsTask(TaskBase task)
			{
				lock (tasks)
				{
					return tasks.Contains(task);
				}
			}

			/// <summary>
			/// The predicate runs while the lock is held.
			/// </summary>
			public bool AnyTask(Func<TaskBase, bool> predicate)
			{
				lock (tasks)
				{
					foreach (DictionaryEntry entry in tasks)
					{
						if (predicate((TaskBase)entry.Key))
						{
							return true;
						}
					}
				}

				return false;
			}

			/// <summary>
			/// Must be called under the lock and before the count changes, so the interval since
			/// the last change is charged at the old count. For example, 3 tasks over 1000 ticks
			/// with capacity 8 add 3000 busy ticks and 8000 capacity ticks. With 10 tasks running,
			/// capacity uses 10, so busy never exceeds capacity.
			/// </summary>
			private void AccountBusyTime(int capacity)
			{
				var stamp = Stopwatch.GetTimestamp();
				var previous = lastStamp;
				lastStamp = stamp;
				var active = tasks.Count;
				// On the first call only the timestamp is recorded, and an interval with no
				// running tasks charges nothing.
				if (previous == 0 || active == 0)
				{
					return;
				}

				var elapsed = stamp - previous;
				Interlocked.Add(ref SessionStats.QueueBusyTicks, elapsed * active);
				Interlocked.Add(ref SessionStats.QueueCapacityTicks, elapsed * Math.Max(active, capacity));
				SessionStats.StartSession();
			}

			public void AddTask(TaskBase task, int capacity)
			{
				if (task == null)
				{
					return;
				}

				lock (tasks)
				{
					// A duplicate add is ignored, so busy time is not counted twice and no one is
					// notified twice.
					if (!tasks.Contains(task))
					{
						AccountBusyTime(capacity);
						tasks.Add(task, null);
						NotifyRunningTasksChanged(task, true);
					}
				}
			}

			public void RemoveTask(TaskBase task, int capacity)
			{
				if (task == null)
				{
					return;
				}

				lock (tasks)
				{
					if (tasks.Contains(task))
					{
						AccountBusyTime(capacity);
						tasks.Remove(task);
						NotifyRunningTasksChanged(task, false);
					}
				}
			}

			/// <summary>
			/// Removes the first entry until the set is empty, so each removal is accounted and
			/// notified. The nested lock in RemoveTask re-enters the same monitor.
			/// </summary>
			public void RemoveAll(int capacity)
			{
				lock (tasks)
				{
					while (tasks.Count > 0)
					{
						RemoveTask(tasks.Keys.Cast<TaskBase>().First(), capacity);
					}
				}
			}

			public List<string> GetNames()
			{
				lock (tasks)
				{
					List<string> list = new List<string>(tasks.Count);
					foreach (TaskBase key in tasks.Keys)
					{
						list.Add(key.Name);
					}

					return list;
				}
			}

			public List<TaskBase> GetTasks()
			{
				lock (tasks)
				{
					List<TaskBase> list = new List<TaskBase>(tasks.Count);
					foreach (TaskBase key in tasks.Keys)
					{
						list.Add(key);
					}

					return list;
				}
			}

			/// <summary>
			/// Runs under the lock. It skips the task that changed, and a writer that throws is
			/// logged while the remaining writers are still notified.
			/// </summary>
			private void NotifyRunningTasksChanged(TaskBase task, bool added)
			{
				foreach (object key in tasks.Keys)
				{
					if (key == task)
					{
						continue;
					}

					if (key is LogWriterBase writer)
					{
						try
						{
							writer.Write(task, added);
						}
						catch (Exception ex)
						{
							PwServerLog.LogWarning("Queue", "OnRunningTasksChanged failed for '" + (writer?.Name) + "': " + ex.Message);
						}
					}
				}
			}

			/// <summary>
			/// Used as an ordered set: keys are tasks, values are always null. It also serves as
			/// the lock object.
			/// </summary>
			readonly OrderedDictionary tasks = new OrderedDictionary();
			/// <summary>
			/// Stopwatch timestamp of the last add or remove, and 0 until the first one.
			/// </summary>
			long lastStamp;
		}

		/// <summary>
		/// The finalizer passes false, which only marks the object disposed and touches no managed
		/// members.
		/// </summary>
		~TaskQueue() => Dispose(false);

		/// <summary>
		/// The disposed flag makes this run once. With disposing true, the stop message is logged
		/// before the log shuts down, then the database is closed and the instance mutex released.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposed)
			{
				return;
			}

			if (disposing)
			{
				PwServerLog.LogInfo("PWServer", "PWServer stopping.");
				PwServerLog.Shutdown();
				database?.Dispose();
				// Nulled so that ResetStats and the RunLoop flush treat the database as closed.
				database = null;
				PwServerState.Instance?.ReleaseInstanceMutex();
			}

			disposed = true;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// High uses a FIFO collection, so these six tasks are taken in the listed order. Whether
		/// each one waits for the previous depends on whether the tasks are blocking.
		/// </summary>
		internal void EnqueueStartupTasks(SolutionManager.SolutionInitRequest request)
		{
			Enqueue(new CancellableActionTask("InitializeSolution", () => SolutionManager.InitializeSolution(request)), TaskPriority.High);
			Enqueue(new CancellableActionTask("CleanupStaleTempDirs", SolutionManager.CleanStaleTempDirs), TaskPriority.High);
			Enqueue(new CancellableActionTask("LoadSuppressions", SuppressionStore.Reload), TaskPriority.High);
			Enqueue(new CancellableActionTask("BackupDatabase", BackupDatabase), TaskPriority.High);
			Enqueue(new CancellableActionTask("InitializeAndUpgradeDatabase", InitializeDatabase), TaskPriority.High);
			Enqueue(new CancellableActionTask("ResetInterruptedProcessingStates", () => SolutionManager.RecoverInterruptedItems(), null, null), TaskPriority.High);
		}

		/// <summary>
		/// A blank database path skips the backup.
		/// </summary>
		private void BackupDatabase()
		{
			var settings = PwServerState.Instance;
			string databasePath;
			using (settings.AcquireReadLock())
			{
				databasePath = settings.DatabasePath;
			}
			if (!string.IsNullOrWhiteSpace(databasePath))
			{
				PWCIDbContext.BackupDatabase(databasePath);
			}
		}

		/// <summary>
		/// Opens the database, attaches it as a log sink and starts a stats session, then restores
		/// the checkers config and rebases the solution paths. An empty path aborts with the
		/// database still null, which keeps stats flushing and ResetStats disabled.
		/// </summary>
		private void InitializeDatabase()
		{
			using (TimingScope.StartTimingDatabaseUpdate())
			{
				var settings = PwServerState.Instance;
				string databaseDir, databasePath;
				using (settings.AcquireReadLock())
				{
					databaseDir = settings.DatabaseDir;
					databasePath = settings.DatabasePath;
				}
				// Set up before the path check so the abort message can reach the file listener.
				InitializeTraceLog(databaseDir);
				if (string.IsNullOrEmpty(databasePath))
				{
					PwServerLog.LogError("Queue", "Database path is not set (solution not initialized); aborting DB init.");
					Trace.TraceError("[Queue] Database path is not set; aborting DB init.");
					return;
				}

				database = new InspectionDatabase(databasePath);
				PwServerLog.AttachSink(database);
				SessionStats.Sessions = database.StartStatsSession(SessionStats.GetSessionStart());
				PwServerLog.LogInfo("Queue", string.Format("Stats session {0} started.", SessionStats.Sessions));
				// A failed summary load only warns; the session that was just started stays open.
				try
				{
					SessionStats.StatsSession = database.GetStatsSummary(SessionStats.Sessions);
				}
				catch (Exception ex)
				{
					PwServerLog.LogWarning("Queue", "Failed to load stats totals: " + ex.Message);
				}
				SolutionManager.RestoreCheckersConfig();
				SolutionManager.RebaseSolutionPaths();
			}
		}

		/// <summary>
		/// Creates a logs folder under the database folder and replaces the Default trace listener
		/// with a rolling file listener named by the UTC start time in yyyyMMdd_HHmmss form. Writes
		/// are buffered because AutoFlush is off, and any failure only warns.
		/// </summary>
		private static void InitializeTraceLog(string databaseDir)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(databaseDir))
				{
					return;
				}

				var startTime = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
				var logDir = Path.Combine(databaseDir, "logs");
				Directory.CreateDirectory(logDir);

				// Replace the default listener with a per-file listener.
				var listener = new RollingFileTraceListener(logDir, startTime);
				Trace.Listeners.Remove("Default");
				Trace.Listeners.Add(listener);
				Trace.AutoFlush = false;

				Trace.TraceInformation(string.Format("[Queue] PWServer started at {0:u}", DateTime.UtcNow));
			}
			catch (Exception ex)
			{
				PwServerLog.LogWarning("Queue", "Failed to initialize .log file in '" + databaseDir + "': " + ex.Message);
			}
		}

		/// <summary>
		/// Runs on whatever thread raises the event and does not look at the new state. Each time
		/// it fires, the task leaves the running set, which does nothing if it is absent, and goes
		/// to RunLoop as a completion.
		/// </summary>
		private void OnTaskStateChanged(object sender, EventArgs e)
		{
			if (sender is TaskBase task)
			{
				runningTasks.RemoveTask(task, concurrencyLimit);
				completedTasks.Add(task);
			}
		}

		/// <summary>
		/// After cancellation, new tasks are dropped silently.
		/// </summary>
		public void Enqueue(TaskBase task, TaskPriority priority = TaskPriority.Normal)
		{
			if (cancellationToken.IsCancellationRequested)
			{
				return;
			}

			if (task is CancellableTask cancellable)
			{
				cancellable.SetToken(cancellationToken);
			}

			// Re-enqueueing resets the state to Pending. The handler is subscribed again each
			// time, so callers must remove it first, as resume does. It is subscribed before the
			// task is added, so a task that finishes at once is still seen.
			task.State = TaskBase.States.Pending;
			task.AddStateChangedHandler(OnTaskStateChanged);
			// Stored so that Requeue and resume put the task back into the same collection.
			task.ScheduledPriority = (int)priority;
			Interlocked.Increment(ref SessionStats.TasksAdded);
			SessionStats.StartSession();
			switch (priority)
			{
				case TaskPriority.Control:
					controlTasks.Add(task);
					break;
				case TaskPriority.Top:
					topTasks.Add(task);
					break;
				case TaskPriority.High:
					highTasks.Add(task);
					break;
				case TaskPriority.Normal:
					normalTasks.Add(task);
					break;
				case TaskPriority.Low:
					lowTasks.Add(task);
					break;
			}
		}

		/// <summary>
		/// Returns a task taken while paused. Into Control or Top it goes back on top, so it comes
		/// out next again; into the other collections it goes to the back. An unknown priority goes
		/// to Normal.
		/// </summary>
		private void Requeue(TaskBase task)
		{
			switch ((TaskPriority)task.ScheduledPriority)
			{
				case TaskPriority.Control:
					controlTasks.Add(task);
					break;
				case TaskPriority.Top:
					topTasks.Add(task);
					break;
				case TaskPriority.High:
					highTasks.Add(task);
					break;
				case TaskPriority.Low:
					lowTasks.Add(task);
					break;
				default:
					normalTasks.Add(task);
					break;
			}
		}

		/// <summary>
		/// A new limit applies at the next loop check. Tasks already running above the limit keep
		/// running.
		/// </summary>
		internal void SetConcurrencyLimit(int limit)
		{
			if (limit < 1)
			{
				limit = 1;
			}

			concurrencyLimit = limit;
		}

		/// <summary>
		/// The result is always between 1 and maximum. For example, with maximum = 10, Third gives
		/// 3, Quarter gives 2, and One gives 1. A maximum below 1 is raised to 1.
		/// </summary>
		internal static int ComputeConcurrency(WorkerStage stage, int requested, int maximum)
		{
			if (maximum < 1)
			{
				maximum = 1;
			}

			int value = stage switch
			{
				WorkerStage.All => maximum,
				WorkerStage.One => 1,
				WorkerStage.Half => maximum / 2,
				WorkerStage.Third => maximum / 3,
				WorkerStage.Quarter => maximum / 4,
				WorkerStage.TwoThirds => maximum * 2 / 3,
				WorkerStage.ThreeQuarters => maximum * 3 / 4,
				WorkerStage.Custom => requested > 0 ? requested : maximum,
				_ => maximum,
			};

			if (value < 1)
			{
				value = 1;
			}

			if (value > maximum)
			{
				value = maximum;
			}

			return value;
		}

		/// <summary>
		/// The result is always between 0 and maximum. For example, with maximum = 10, AllButOne gives
		/// 9 and Custom gives requested clamped to 0..10. Unknown stages give 0.
		/// </summary>
		internal static int ComputeLimit(QueueStage stage, int requested, int maximum)
		{
			if (maximum < 0)
			{
				maximum = 0;
			}

			int value = stage switch
			{
				QueueStage.All => maximum,
				QueueStage.AllButOne => maximum - 1,
				QueueStage.Zero => 0,
				QueueStage.Half => maximum / 2,
				QueueStage.Third => maximum / 3,
				QueueStage.Quarter => maximum / 4,
				QueueStage.TwoThirds => maximum * 2 / 3,
				QueueStage.ThreeQuarters => maximum * 3 / 4,
				QueueStage.Custom => requested,
				_ => 0,
			};

			if (value < 0)
			{
				value = 0;
			}

			if (value > maximum)
			{
				value = maximum;
			}

			return value;
		}

		/// <summary>
		/// IsIdle counts snoozed tasks but not deferred ones, and IsDrained does the opposite.
		/// IsIdle drives stats reporting and IsDrained drives the startup scan report.
		/// </summary>
		private bool IsIdle() => runningTasks.GetCount() == 0 && controlTasks.Count == 0 && topTasks.Count == 0 && highTasks.Count == 0 && normalTasks.Count == 0 && lowTasks.Count == 0 && snoozedTasks.Count == 0;

		private bool IsDrained() => runningTasks.GetCount() == 0 && deferredTasks.Count == 0 && controlTasks.Count == 0 && topTasks.Count == 0 && highTasks.Count == 0 && normalTasks.Count == 0 && lowTasks.Count == 0;

		public QueueStats GetStats() => new QueueStats
		{
			RunningCount = runningTasks.GetCount(),
			ControlCount = controlTasks.Count,
			TopCount = topTasks.Count,
			HighCount = highTasks.Count,
			NormalCount = normalTasks.Count,
			LowCount = lowTasks.Count,
			RunningNames = runningTasks.GetNames(),
			RunState = runState,
		};

		/// <summary>
		/// Removes finished tasks from <see cref="finishedTasks" />.  Tasks with unfetched
		/// changes are kept until the expiry window has passed; their change records are then
		/// moved to <see cref="pendingChangeRecords" />.  Removed tasks are disposed.
		/// </summary>
		public void PruneFinished()
		{
			// A changed task that ended 3 minutes ago is before this threshold, so it is evicted.
			// One that ended 1 minute ago is kept.
			DateTimeOffset threshold = DateTimeOffset.UtcNow - FinishedTaskExpiry;
			int records;
			lock (finishedTasks)
			{
				finishedTasks.RemoveAll(task =>
				{
					// Unchanged tasks are removed on the first prune, whatever their age.
					if (task.IsChanged && !(task.EndedAt < threshold))
					{
						return false;
					}

					if (task.IsChanged)
					{
						try
						{
							// The record is captured before the flag is cleared. If either step
							// throws, the task is still removed and disposed.
							pendingChangeRecords.Add(task.ToJson());
							task.ClearChanged();
						}
						catch
						{
						}
					}

					try
					{
						(task as IDisposable)?.Dispose();
					}
					catch
					{
					}

					return true;
				});
				// Keeps only the newest 2000 records by dropping from the front.
				records = pendingChangeRecords.Count - MaxPendingChangeRecords;
				if (records > 0)
				{
					pendingChangeRecords.RemoveRange(0, records);
				}
			}

			// Logged after the lock is released.
			if (records > 0)
			{
				PwServerLog.LogDetail("Queue", string.Format("Dropped {0} unflushed task update(s): nothing has polled the queue state.", records));
			}
		}

		/// <summary>
		/// Returns the change records accumulated since the previous call, or null if there
		/// are none.  Thread-safe.
		/// </summary>
		public List<string> DrainMessages()
		{
			lock (finishedTasks)
			{
				if (pendingChangeRecords.Count == 0)
				{
					return null;
				}

				List<string> result = new List<string>(pendingChangeRecords);
				pendingChangeRecords.Clear();
				return result;
			}
		}

		/// <summary>
		/// Returns each task once, by Id, and the first collection it is found in wins. The order
		/// is finished, completed, running, deferred, Control to Low, then snoozed. Enumerating a
		/// BlockingCollection does not remove items.
		/// </summary>
		public List<TaskBase> Snapshot()
		{
			HashSet<Guid> ids = new HashSet<Guid>();
			List<TaskBase> list = new List<TaskBase>();
			lock (finishedTasks)
			{
				foreach (TaskBase task in finishedTasks)
				{
					if (ids.Add(task.Id))
					{
						list.Add(task);
					}
				}
			}

			foreach (TaskBase task in completedTasks)
			{
				if (ids.Add(task.Id))
				{
					list.Add(task);
				}
			}

			foreach (TaskBase task in runningTasks.GetTasks())
			{
				if (ids.Add(task.Id))
				{
					list.Add(task);
				}
			}

			foreach (BlockingCollection<TaskBase> coll in new[] { deferredTasks, controlTasks, topTasks, highTasks, normalTasks, lowTasks })
			{
				foreach (TaskBase task in coll)
				{
					if (ids.Add(task.Id))
					{
						list.Add(task);
					}
				}
			}

			lock (snoozedTasks)
			{
				foreach (TaskBase task in snoozedTasks.Values)
				{
					if (ids.Add(task.Id))
					{
						list.Add(task);
					}
				}
			}

			return list;
		}

		/// <summary>
		/// Resolves the ids against a Snapshot and applies the action to each task found. The
		/// result lists the errors and is empty when every task succeeded. An action other than the
		/// three built-in ones goes to the task, where a null message means it was applied.
		/// </summary>
		public List<string> ApplyAction(string action, IEnumerable<Guid> taskIds, string[] args)
		{
			List<string> errors = new();
			List<string> appliedNames = new();
			Dictionary<Guid, TaskBase> tasksById = new();
			foreach (TaskBase task in Snapshot())
			{
				tasksById[task.Id] = task;
			}

			foreach (Guid taskId in taskIds)
			{
				if (!tasksById.TryGetValue(taskId, out TaskBase task))
				{
					errors.Add(string.Format("Task {0} not found.", taskId));
					continue;
				}

				switch (action)
				{
					case "snooze":
						// Only a pending task can be snoozed. RunLoop later discards its queued
						// entry because the state is no longer Pending.
						if (!task.TryTransition(TaskBase.States.Pending, TaskBase.States.Snoozed))
						{
							errors.Add(string.Format("Task {0} is not pending (state={1}).", taskId, task.State));
							continue;
						}

						lock (snoozedTasks)
						{
							snoozedTasks[task.Id] = task;
						}

						appliedNames.Add(task.Name);
						break;
					case "resume":
						if (!task.TryTransition(TaskBase.States.Snoozed, TaskBase.States.Pending))
						{
							errors.Add(string.Format("Task {0} is not snoozed (state={1}).", taskId, task.State));
							continue;
						}

						lock (snoozedTasks)
						{
							snoozedTasks.Remove(task.Id);
						}

						// Enqueue resets the state and counts the task as newly added. If the old
						// entry has not been taken yet, the task sits in two places, and whichever
						// copy is taken second is skipped because its state is no longer Pending.
						task.RemoveStateChangedHandler(OnTaskStateChanged);
						Enqueue(task, (TaskPriority)task.ScheduledPriority);
						appliedNames.Add(task.Name);
						break;
					case "moveToFront":
						if (task.State != TaskBase.States.Pending)
						{
							errors.Add(string.Format("Task {0} is not pending (state={1}).", taskId, task.State));
							continue;
						}

						// Pushed onto the Top stack, so it is taken next among top tasks. The
						// original entry stays and is skipped once the task has started.
						topTasks.Add(task);
						appliedNames.Add(task.Name);
						break;
					default:
						{
							string text = task.GetUnsupportedActionMessage(action, args);
							if (text != null)
							{
								errors.Add(text);
							}
							else
							{
								appliedNames.Add(task.Name);
							}

							break;
						}
				}
			}

			// With 7 tasks applied, the message shows 5 names and "+2 more". At most five errors
			// are included.
			if (appliedNames.Count > 0 || errors.Count > 0)
			{
				var names = appliedNames.Take(5).ToList();
				if (appliedNames.Count > 5) names.Add(string.Format("+{0} more", appliedNames.Count - 5));
				string taskText = appliedNames.Count > 0
					? string.Format(" on {0} task(s): {1}", appliedNames.Count, string.Join(", ", names))
					: "";
				string errorText = errors.Count > 0
					? string.Format(" ({0} failed: {1})", errors.Count, string.Join("; ", errors.Take(5)))
					: "";
				PwServerLog.LogInfo("Queue", $"Task action '{action}'{taskText}{errorText}.");
			}

			return errors;
		}

		/// <summary>
		/// Each iteration chooses the allowed sources, takes one item, starts or retires it, then
		/// does housekeeping in the finally block. Cancellation ends the loop, and the outer
		/// finally discards everything still queued.
		/// </summary>
		private void RunLoop()
		{
			BlockingCollection<TaskBase>[] completionsOnly = new[] { completedTasks };
			// Array order sets priority: when several collections hold items, TakeFromAny takes
			// from the earliest one. Index 0 is completions, 1 is deferred and 2 to 6 are Control
			// to Low.
			var executableSources = new[] { completedTasks, deferredTasks, controlTasks, topTasks, highTasks, normalTasks, lowTasks };
			BlockingCollection<TaskBase>[] takeables;
			TaskBase item;
			int sourceIndex;
			try
			{
				while (true)
				{
					cancellationToken.ThrowIfCancellationRequested();
					// While paused, the loop blocks on the gate only if nothing is running and no
					// completions are waiting. Otherwise it keeps collecting completions so
					// finished tasks still reach finishedTasks.
					if (IsPaused())
					{
						if (runningTasks.GetCount() == 0 && completedTasks.Count == 0)
						{
							runGate.Wait(cancellationToken);
							continue;
						}

						takeables = completionsOnly;
					}
					else
					{
						// Only completions are taken in three cases: deferred blocking tasks are
						// waiting on running ones, a blocking task is running and must run alone,
						// or the limit is reached. For example, with 8 of 8 running, the loop
						// waits for a completion.
						takeables = ((deferredTasks.Count > 0 && runningTasks.GetCount() > 0 || runningTasks.AnyTask((task) => task.IsBlocking) || runningTasks.GetCount() >= concurrencyLimit) ? completionsOnly : executableSources);
					}

					try
					{
						sourceIndex = BlockingCollection<TaskBase>.TakeFromAny(takeables, out item, cancellationToken);
						if (sourceIndex >= 1 && sourceIndex <= 6)
						{
							// Skips snoozed tasks and second entries of tasks that have already
							// started.
							if (item.State != TaskBase.States.Pending)
							{
								continue;
							}

							// The gate can close after the take has begun, so a taken task is put
							// back. Blocking tasks are exempt and go on to the checks below.
							if (IsPaused() && stepRequested == 0 && !item.IsBlocking)
							{
								Requeue(item);
								continue;
							}

							// Once deferred, the task blocks new starts until the running set
							// empties, and then it is taken before any priority collection.
							if (runningTasks.GetCount() > 0 && item.IsBlocking)
							{
								deferredTasks.Add(item);
								continue;
							}

							// Fails if the state changed since the check above, for example
							// through a snooze.
							if (!item.TryTransition(TaskBase.States.Pending, TaskBase.States.Running))
							{
								continue;
							}

							// The task is added before Start, so a task that finishes inside Start
							// is removed by its handler instead of staying in the set.
							runningTasks.AddTask(item, concurrencyLimit);
							try
							{
								item.Start();
							}
							catch (Exception ex)
							{
								// After a failed Start the task stays in the running set until it
								// raises a state change.
								PwServerLog.LogError("Queue", string.Format("OnRun failed for task '{0}': {1}", item.Name, ex));
							}

							// Consumes the step. The gate is closed again only if this call
							// cleared the flag, so a step requested during Start is not lost,
							// and only while paused, so a step sent while running stops nothing.
							if (Interlocked.CompareExchange(ref stepRequested, 0, 1) == 1 && runState == PWQueueRunState.Paused)
							{
								runGate.Reset();
							}
						}
						else if (sourceIndex == 0)
						{
							try
							{
								// Retire runs only for Finished, but every completion is kept for
								// polling.
								if (item.State == TaskBase.States.Finished)
								{
									item.Retire();
								}

								lock (finishedTasks)
								{
									finishedTasks.Add(item);
								}
							}
							catch (Exception ex)
							{
								PwServerLog.LogError("Queue", string.Format("OnDone failed for task '{0}': {1}", item.Name, ex));
							}
						}
					}
					finally
					{
						// Prune finished tasks at most once per interval.
						if (DateTimeOffset.UtcNow - lastPrune >= PruneInterval)
						{
							lastPrune = DateTimeOffset.UtcNow;
							PruneFinished();
						}

						// Report the startup scan when the queue becomes drained.
						bool isComplete = IsDrained();
						// Complete is called once per change from busy to drained, not on every
						// drained iteration.
						if (isComplete && !wasDrained)
						{
							try
							{
								StartupScanTracker.Complete(database);
							}
							catch (Exception ex)
							{
								PwServerLog.LogWarning("Startup", "Startup scan reporting failed: " + ex.Message);
							}
						}

						wasDrained = isComplete;

						// Flush stats when due.
						if (SessionStats.ShouldReport(IsIdle()) && database != null && SessionStats.Sessions != 0)
						{
							try
							{
								lock (SessionStats.SyncRoot)
								{
									database.EndStatsSession(SessionStats.Sessions, null);
									SessionStats.StopSession();
								}
							}
							catch (Exception ex)
							{
								PwServerLog.LogWarning("Queue", "Failed to flush stats: " + ex.Message);
							}
						}
					}
				}
			}
			catch (OperationCanceledException)
			{
			}
			finally
			{
				// Queued tasks are discarded without being run. Snoozed and finished tasks are
				// left as they are.
				var drainables = new[] { completedTasks, deferredTasks, controlTasks, topTasks, highTasks, normalTasks, lowTasks };
				foreach (var drainable in drainables)
				{
					while (drainable.TryTake(out _)) { }
				}

				// GetTasks returns a copy, so KillServer runs outside the set's lock. The set is
				// then emptied with its accounting and notifications.
				foreach (TaskBase task in runningTasks.GetTasks())
				{
					(task as ProjectItemTask)?.KillServer();
				}

				runningTasks.RemoveAll(concurrencyLimit);
			}
		}
	}
}
