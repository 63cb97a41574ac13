/*
 * SessionStats gathers process-wide performance figures into one static class and writes them to
 * the trace log. The public long fields hold counts, milliseconds or raw timer ticks. The *Ms
 * properties turn the tick fields into milliseconds at read time. ResetStats zeroes every counter
 * and ends the session. StartSession and StopSession toggle a flag that ShouldReport checks,
 * together with the time of the last stop, to decide whether a report is due. TraceStats formats
 * all values into a single trace entry and appends the vaIPC statistics as a second entry.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace VaCodeInspectionsPWServer.Properties
{
	/// <summary>
	/// Process-wide counters and timings reported to the trace log
	/// </summary>
	internal static class SessionStats
	{
		/// <summary>
		/// These are fields, not properties, so they can be passed by ref to Interlocked methods,
		/// as ResetStats does. Names ending in Ms hold milliseconds, names ending in Ticks hold raw
		/// timer ticks, and the rest are plain counts.
		/// </summary>
		public static long TasksAdded;
		public static long TasksRun;
		public static long TasksTimeMs;
		public static long NormalTimeMs;
		public static long LowTimeMs;
		public static long TasksPromoted;
		public static long TaskExceptions;
		/// <summary>
		/// The *Ticks fields here, GetOrAddFileTicks and the two DbLock tick fields are reported
		/// only through the matching *Ms properties. Those properties divide by
		/// Stopwatch.Frequency, so they treat the stored values as Stopwatch ticks rather than
		/// DateTime ticks.
		/// </summary>
		public static long QueueBusyTicks;
		public static long QueueCapacityTicks;
		public static long QueueDirtyTicks;
		public static long LockWaitTicks;
		public static long LoadTicks;
		public static long ImportTicks;
		public static long SaveTicks;
		public static long DepCheckTicks;
		public static long DepFileChecks;
		public static long DepPropagations;
		public static long GetOrAddFileCount;
		public static long GetOrAddFileCached;
		public static long GetOrAddFileQueried;
		public static long GetOrAddFileTicks;
		public static long SolutionUpdates;
		public static long SolutionUpdateMs;
		public static long SolutionWalks;
		public static long SolutionWalkMs;
		public static long CollectFilesMs;
		public static long BuildConfigsMs;
		public static long ConfigCalls;
		public static long ConfigCacheHits;
		public static long ProjectConfigMs;
		public static long FileConfigMs;
		public static long FilePropsMs;
		public static long SanitizeCalls;
		public static long SanitizeCacheHits;
		public static long SanitizeMs;
		public static long DirStats;
		public static long DirStatsSkipped;
		public static long MakefileLoadMs;
		public static long MakefileSettingsMs;
		public static long AppendIncludesMs;
		public static long ItemsVisited;
		public static long ItemsCollected;
		public static long ItemEnumMs;
		public static long ItemProbeMs;
		public static long ClangTidyParses;
		public static long ClangTidyMs;
		public static long ChildStartMs;
		public static long ChildSetupMs;
		public static long ChildParseMs;
		public static long ChildStopMs;
		public static long SpawnMs;
		public static long AcquireMs;
		public static long DestroyParserMs;
		public static long ClaimCleanupMs;
		public static long StopInstanceMs;
		public static long WaitExitMs;
		public static long DeleteTempMs;
		public static long Stores;
		public static long StoreTimeMs;
		public static long StoreHoldMs;
		public static long StoreDeleteMs;
		public static long StoreSaveMs;
		public static long ProvenanceHoldMs;
		public static long DebugCompressions;
		public static long DebugCompressionMs;
		/// <summary>
		/// These are byte totals, printed on the same report line as the debug compression count
		/// and time.
		/// </summary>
		public static long BytesIn;
		public static long BytesOut;
		public static long StoreExceptions;
		public static long ParseTaskOverheads;
		public static long ParseTaskOverheadMs;
		public static long OverheadHoldMs;
		public static long IncludeDepsUpdates;
		public static long IncludeDepsUpdateMs;
		public static long LockHeldMs;
		public static long LockLoadMs;
		public static long LockScanMs;
		public static long LockSaveMs;
		public static long ScanStatted;
		public static long ScanSkipped;
		public static long DbLockWaits;
		public static long DbLockWaitTicks;
		public static long DbLockHeldTicks;
		public static long Prewarms;
		public static long FilesHashed;
		public static long PrewarmMs;
		public static long DbUpdates;
		public static long DbUpdateMs;
		public static long DbCleanups;
		public static long DbCleanupMs;
		public static long FileSaveTriggers;
		public static long FileSaveTriggerMs;
		public static long DependentFiles;
		public static long DepPasses;
		public static long ManualReparses;
		public static long ManualReparseMs;
		public static long QueuedFiles;
		public static long QueuedItems;
		public static long BufferUpdates;
		public static long BufferUpdateMs;
		public static long BufferDependentFiles;
		public static long BufferDepPasses;
		public static long FanoutRaised;
		public static long FanoutAnswers;
		public static long FanoutMs;
		public static long FanoutQueuedItems;
		public static long FixesApplied;
		public static long FixApplies;
		public static long EditorLinkProbes;
		public static long EditorLinkProbeUnchanged;
		public static long FullRefetch;
		public static long EditorLinkFetches;
		public static long EditorLinkFetchUnchanged;

		internal static int Sessions;
		/// <summary>
		/// This holds UTC time, set by the static constructor and again by every ResetStats call.
		/// TraceStats prints it as the start of the period being reported.
		/// </summary>
		private static DateTime sessionStart;
		internal static TelvoVan.VaCodeInspections.PWServer.dbStatsSession StatsSession;
		internal static readonly object SyncRoot = new object();
		/// <summary>
		/// The field is volatile, so a ShouldReport call on one thread sees the latest
		/// Start/StopSession write from another thread without taking a lock.
		/// </summary>
		private static volatile bool sessionActive;
		/// <summary>
		/// This holds DateTime ticks (100 ns units) from the last StopSession, always read and
		/// written through Interlocked. Until the first stop it is 0, so an unforced ShouldReport
		/// passes its interval check at once.
		/// </summary>
		private static long lastStopTicks;

		/// <summary>
		/// Minimal time between two periodic reports, 10 seconds
		/// </summary>
		private const long ReportIntervalTicks = 100000000L;

		/// <summary>
		/// The field is taken by ref so Interlocked.Read reads it atomically as a full 64-bit
		/// value, even in a 32-bit process. The code multiplies by 1000 before dividing so
		/// sub-second precision is not lost; the result is truncated. Example: Frequency 10,000,000
		/// and 25,000,000 ticks give 25,000,000,000 / 10,000,000 = 2500 ms.
		/// </summary>
		private static long TicksToMs(ref long ticks)
		{
			return Interlocked.Read(ref ticks) * 1000L / Stopwatch.Frequency;
		}

		/// <summary>
		/// Each of these properties converts on every read and caches nothing, so repeated reads
		/// reflect ticks added in between.
		/// </summary>
		public static long QueueBusyMs => TicksToMs(ref QueueBusyTicks);

		public static long QueueCapacityMs => TicksToMs(ref QueueCapacityTicks);

		public static long QueueDirtyMs => TicksToMs(ref QueueDirtyTicks);

		public static long LockWaitMs => TicksToMs(ref LockWaitTicks);

		public static long LoadMs => TicksToMs(ref LoadTicks);

		public static long ImportMs => TicksToMs(ref ImportTicks);

		public static long SaveMs => TicksToMs(ref SaveTicks);

		public static long DepCheckMs => TicksToMs(ref DepCheckTicks);

		public static long GetOrAddFileMs => TicksToMs(ref GetOrAddFileTicks);

		public static long DbLockWaitMs => TicksToMs(ref DbLockWaitTicks);

		public static long DbLockHeldMs => TicksToMs(ref DbLockHeldTicks);

		/// <summary>
		/// Returns the UTC moment of the last ResetStats call, or of class initialisation if no
		/// reset has happened yet.
		/// </summary>
		internal static DateTime GetSessionStart()
		{
			return sessionStart;
		}

		private static void SetSessionStart(DateTime value)
		{
			sessionStart = value;
		}

		/// <summary>
		/// Runs once before the class is first used, so TraceStats has a meaningful start time even
		/// if ResetStats is never called.
		/// </summary>
		static SessionStats()
		{
			SetSessionStart(DateTime.UtcNow);
		}

		/// <summary>
		/// Starts a new statistics period: zeroes all counters and stops the session
		/// </summary>
		internal static void ResetStats()
		{
			// The new period's start is stamped before the counters are cleared. Each exchange is
			// atomic on its own, but the reset as a whole is not. An increment from another thread
			// that overlaps it may survive in some fields and be lost in others.
			SetSessionStart(DateTime.UtcNow);
			// Every counter field declared above is listed here. A new counter must be added both
			// to this list and to TraceStats, or it will keep accumulating across resets.
			Interlocked.Exchange(ref TasksAdded, 0L);
			Interlocked.Exchange(ref TasksRun, 0L);
			Interlocked.Exchange(ref TasksTimeMs, 0L);
			Interlocked.Exchange(ref NormalTimeMs, 0L);
			Interlocked.Exchange(ref LowTimeMs, 0L);
			Interlocked.Exchange(ref TasksPromoted, 0L);
			Interlocked.Exchange(ref TaskExceptions, 0L);
			Interlocked.Exchange(ref QueueBusyTicks, 0L);
			Interlocked.Exchange(ref QueueCapacityTicks, 0L);
			Interlocked.Exchange(ref QueueDirtyTicks, 0L);
			Interlocked.Exchange(ref LockWaitTicks, 0L);
			Interlocked.Exchange(ref LoadTicks, 0L);
			Interlocked.Exchange(ref ImportTicks, 0L);
			Interlocked.Exchange(ref SaveTicks, 0L);
			Interlocked.Exchange(ref DepCheckTicks, 0L);
			Interlocked.Exchange(ref DepFileChecks, 0L);
			Interlocked.Exchange(ref DepPropagations, 0L);
			Interlocked.Exchange(ref GetOrAddFileCount, 0L);
			Interlocked.Exchange(ref GetOrAddFileCached, 0L);
			Interlocked.Exchange(ref GetOrAddFileQueried, 0L);
			Interlocked.Exchange(ref GetOrAddFileTicks, 0L);
			Interlocked.Exchange(ref SolutionUpdates, 0L);
			Interlocked.Exchange(ref SolutionUpdateMs, 0L);
			Interlocked.Exchange(ref SolutionWalks, 0L);
			Interlocked.Exchange(ref SolutionWalkMs, 0L);
			Interlocked.Exchange(ref CollectFilesMs, 0L);
			Interlocked.Exchange(ref BuildConfigsMs, 0L);
			Interlocked.Exchange(ref ConfigCalls, 0L);
			Interlocked.Exchange(ref ConfigCacheHits, 0L);
			Interlocked.Exchange(ref ProjectConfigMs, 0L);
			Interlocked.Exchange(ref FileConfigMs, 0L);
			Interlocked.Exchange(ref FilePropsMs, 0L);
			Interlocked.Exchange(ref SanitizeCalls, 0L);
			Interlocked.Exchange(ref SanitizeCacheHits, 0L);
			Interlocked.Exchange(ref SanitizeMs, 0L);
			Interlocked.Exchange(ref DirStats, 0L);
			Interlocked.Exchange(ref DirStatsSkipped, 0L);
			Interlocked.Exchange(ref MakefileLoadMs, 0L);
			Interlocked.Exchange(ref MakefileSettingsMs, 0L);
			Interlocked.Exchange(ref AppendIncludesMs, 0L);
			Interlocked.Exchange(ref ItemsVisited, 0L);
			Interlocked.Exchange(ref ItemsCollected, 0L);
			Interlocked.Exchange(ref ItemEnumMs, 0L);
			Interlocked.Exchange(ref ItemProbeMs, 0L);
			Interlocked.Exchange(ref ClangTidyParses, 0L);
			Interlocked.Exchange(ref ClangTidyMs, 0L);
			Interlocked.Exchange(ref ChildStartMs, 0L);
			Interlocked.Exchange(ref ChildSetupMs, 0L);
			Interlocked.Exchange(ref ChildParseMs, 0L);
			Interlocked.Exchange(ref ChildStopMs, 0L);
			Interlocked.Exchange(ref SpawnMs, 0L);
			Interlocked.Exchange(ref AcquireMs, 0L);
			Interlocked.Exchange(ref DestroyParserMs, 0L);
			Interlocked.Exchange(ref ClaimCleanupMs, 0L);
			Interlocked.Exchange(ref StopInstanceMs, 0L);
			Interlocked.Exchange(ref WaitExitMs, 0L);
			Interlocked.Exchange(ref DeleteTempMs, 0L);
			Interlocked.Exchange(ref Stores, 0L);
			Interlocked.Exchange(ref StoreTimeMs, 0L);
			Interlocked.Exchange(ref StoreHoldMs, 0L);
			Interlocked.Exchange(ref StoreDeleteMs, 0L);
			Interlocked.Exchange(ref StoreSaveMs, 0L);
			Interlocked.Exchange(ref ProvenanceHoldMs, 0L);
			Interlocked.Exchange(ref OverheadHoldMs, 0L);
			Interlocked.Exchange(ref DebugCompressions, 0L);
			Interlocked.Exchange(ref DebugCompressionMs, 0L);
			Interlocked.Exchange(ref BytesIn, 0L);
			Interlocked.Exchange(ref BytesOut, 0L);
			Interlocked.Exchange(ref StoreExceptions, 0L);
			Interlocked.Exchange(ref ParseTaskOverheads, 0L);
			Interlocked.Exchange(ref ParseTaskOverheadMs, 0L);
			Interlocked.Exchange(ref IncludeDepsUpdates, 0L);
			Interlocked.Exchange(ref IncludeDepsUpdateMs, 0L);
			Interlocked.Exchange(ref LockHeldMs, 0L);
			Interlocked.Exchange(ref LockLoadMs, 0L);
			Interlocked.Exchange(ref LockScanMs, 0L);
			Interlocked.Exchange(ref LockSaveMs, 0L);
			Interlocked.Exchange(ref ScanStatted, 0L);
			Interlocked.Exchange(ref ScanSkipped, 0L);
			Interlocked.Exchange(ref DbLockWaits, 0L);
			Interlocked.Exchange(ref DbLockWaitTicks, 0L);
			Interlocked.Exchange(ref DbLockHeldTicks, 0L);
			Interlocked.Exchange(ref Prewarms, 0L);
			Interlocked.Exchange(ref FilesHashed, 0L);
			Interlocked.Exchange(ref PrewarmMs, 0L);
			Interlocked.Exchange(ref DbUpdates, 0L);
			Interlocked.Exchange(ref DbUpdateMs, 0L);
			Interlocked.Exchange(ref DbCleanups, 0L);
			Interlocked.Exchange(ref DbCleanupMs, 0L);
			Interlocked.Exchange(ref FileSaveTriggers, 0L);
			Interlocked.Exchange(ref FileSaveTriggerMs, 0L);
			Interlocked.Exchange(ref DependentFiles, 0L);
			Interlocked.Exchange(ref DepPasses, 0L);
			Interlocked.Exchange(ref ManualReparses, 0L);
			Interlocked.Exchange(ref ManualReparseMs, 0L);
			Interlocked.Exchange(ref QueuedFiles, 0L);
			Interlocked.Exchange(ref QueuedItems, 0L);
			Interlocked.Exchange(ref BufferUpdates, 0L);
			Interlocked.Exchange(ref BufferUpdateMs, 0L);
			Interlocked.Exchange(ref BufferDependentFiles, 0L);
			Interlocked.Exchange(ref BufferDepPasses, 0L);
			Interlocked.Exchange(ref FanoutRaised, 0L);
			Interlocked.Exchange(ref FanoutAnswers, 0L);
			Interlocked.Exchange(ref FanoutMs, 0L);
			Interlocked.Exchange(ref FanoutQueuedItems, 0L);
			Interlocked.Exchange(ref FixesApplied, 0L);
			Interlocked.Exchange(ref FixApplies, 0L);
			Interlocked.Exchange(ref EditorLinkProbes, 0L);
			Interlocked.Exchange(ref EditorLinkProbeUnchanged, 0L);
			Interlocked.Exchange(ref FullRefetch, 0L);
			Interlocked.Exchange(ref EditorLinkFetches, 0L);
			Interlocked.Exchange(ref EditorLinkFetchUnchanged, 0L);
			// A reset leaves the session inactive, so ShouldReport returns false until
			// StartSession is called. It also restarts the ten-second interval from this moment.
			StopSession();
		}

		/// <summary>
		/// This is read without a lock; the volatile backing field makes the latest value visible.
		/// </summary>
		internal static bool IsSessionActive => sessionActive;

		/// <summary>
		/// Only the flag is set; lastStopTicks is left alone. An unforced report therefore becomes
		/// due ten seconds after the previous stop or reset, not ten seconds after this start.
		/// </summary>
		internal static void StartSession()
		{
			sessionActive = true;
		}

		/// <summary>
		/// The flag is cleared before the stop time is stored. A concurrent ShouldReport may
		/// therefore see an inactive session paired with the older stop time, and it returns false
		/// in that case.
		/// </summary>
		internal static void StopSession()
		{
			sessionActive = false;
			// This uses DateTime ticks, the same unit as ReportIntervalTicks. The stored value is
			// the reference point for the interval check in ShouldReport.
			Interlocked.Exchange(ref lastStopTicks, DateTime.UtcNow.Ticks);
		}

		/// <summary>
		/// True while a session is active and either a report is forced or the report interval has passed
		/// </summary>
		internal static bool ShouldReport(bool force)
		{
			// An inactive session suppresses every report, even a forced one.
			if (!sessionActive)
				return false;

			// A forced report skips the interval check but still requires an active session.
			if (force)
				return true;

			// The elapsed time is measured from the last StopSession, not from the last report,
			// because nothing here updates lastStopTicks after reporting. Example: with a stop at
			// T, a call at T+5 s gives 50,000,000 < 100,000,000 and returns false. A call at T+12
			// s returns true, and so does every later unforced call until the next stop.
			return DateTime.UtcNow.Ticks - Interlocked.Read(ref lastStopTicks) >= ReportIntervalTicks;
		}

		/// <summary>
		/// Writes all counters and the IPC layer statistics to the trace log
		/// </summary>
		internal static void TraceStats()
		{
			// All lines are built in one StringBuilder so the whole report becomes a single trace
			// entry rather than many interleaved ones.
			var text = new StringBuilder();
			// The "u" format gives the sortable universal pattern ending in Z, which matches the
			// UTC value stored in sessionStart.
			text.AppendLine($"[Stats] session={GetSessionStart():u}");
			// Fields without a Ticks suffix are read directly, not through Interlocked.Read.
			// Values may therefore shift between lines while other threads keep counting, so the
			// report is not one consistent snapshot.
			text.AppendLine($"  tasks  added={TasksAdded}  run={TasksRun}  time={TasksTimeMs}ms  (normal={NormalTimeMs}ms  low={LowTimeMs}ms)  promoted={TasksPromoted}  exceptions={TaskExceptions}");
			text.AppendLine($"  queueSlots  busy={QueueBusyMs}ms  capacity={QueueCapacityMs}ms");
			// The indentation shows grouping: more deeply indented lines list the parts measured
			// within the figures on the line above.
			text.AppendLine($"  solutionUpdates={SolutionUpdates}  time={SolutionUpdateMs}ms  queueDirty={QueueDirtyMs}ms");
			text.AppendLine($"    lockWait={LockWaitMs}ms  load={LoadMs}ms  import={ImportMs}ms  save={SaveMs}ms  depCheck={DepCheckMs}ms  depFileChecks={DepFileChecks}  depPropagations={DepPropagations}");
			text.AppendLine($"    getOrAddFile={GetOrAddFileCount}  cached={GetOrAddFileCached}  queried={GetOrAddFileQueried}  time={GetOrAddFileMs}ms");
			text.AppendLine($"  solutionWalks={SolutionWalks}  total={SolutionWalkMs}ms  collectFiles={CollectFilesMs}ms  buildConfigs={BuildConfigsMs}ms");
			text.AppendLine($"    cfgCalls={ConfigCalls}  cacheHits={ConfigCacheHits}  projectCfg={ProjectConfigMs}ms  fileCfg={FileConfigMs}ms  fileProps={FilePropsMs}ms");
			text.AppendLine($"    sanitizeCalls={SanitizeCalls}  cacheHits={SanitizeCacheHits}  sanitize={SanitizeMs}ms  dirStats={DirStats}  dirStatsSkipped={DirStatsSkipped}");
			text.AppendLine($"    makefileLoad={MakefileLoadMs}ms  makefileSettings={MakefileSettingsMs}ms  appendIncludes={AppendIncludesMs}ms");
			text.AppendLine($"    itemsVisited={ItemsVisited}  itemsCollected={ItemsCollected}  itemEnum={ItemEnumMs}ms  itemProbe={ItemProbeMs}ms");
			// Stores, store time and store exceptions share the clang-tidy line, and the
			// child-process timings below are indented under it.
			text.AppendLine($"  clangTidyParses={ClangTidyParses}  time={ClangTidyMs}ms  stores={Stores}  storeTime={StoreTimeMs}ms  exceptions={StoreExceptions}");
			text.AppendLine($"    childStart={ChildStartMs}ms  childSetup={ChildSetupMs}ms  childParse={ChildParseMs}ms  childStop={ChildStopMs}ms");
			text.AppendLine($"      spawn={SpawnMs}ms  acquire={AcquireMs}ms  destroyParser={DestroyParserMs}ms  claimCleanup={ClaimCleanupMs}ms  stopInstance={StopInstanceMs}ms  waitExit={WaitExitMs}ms  deleteTemp={DeleteTempMs}ms");
			text.AppendLine($"    debugCompressions={DebugCompressions}  time={DebugCompressionMs}ms  bytesIn={BytesIn}  bytesOut={BytesOut}");
			text.AppendLine($"  parseTaskOverheads={ParseTaskOverheads}  time={ParseTaskOverheadMs}ms");
			text.AppendLine($"  includeDepsUpdates={IncludeDepsUpdates}  time={IncludeDepsUpdateMs}ms  (lockHeld={LockHeldMs}ms  load={LockLoadMs}ms  scan={LockScanMs}ms  save={LockSaveMs}ms)  scanStatted={ScanStatted}  scanSkipped={ScanSkipped}");
			// The hold times in brackets are listed beside the database lock held time. They are
			// separate counters, not derived from DbLockHeldTicks.
			text.AppendLine($"  dbLockWaits={DbLockWaits}  time={DbLockWaitMs}ms  held={DbLockHeldMs}ms  (storeHold={StoreHoldMs}ms  storeDelete={StoreDeleteMs}ms  storeSave={StoreSaveMs}ms  provenanceHold={ProvenanceHoldMs}ms  overheadHold={OverheadHoldMs}ms)");
			text.AppendLine($"  prewarms={Prewarms}  filesHashed={FilesHashed}  time={PrewarmMs}ms");
			text.AppendLine($"  dbUpdates={DbUpdates}  time={DbUpdateMs}ms  dbCleanups={DbCleanups}  time={DbCleanupMs}ms");
			text.AppendLine($"  fileSaveTriggers={FileSaveTriggers}  time={FileSaveTriggerMs}ms  dependentFiles={DependentFiles}  depPasses={DepPasses}");
			text.AppendLine($"  manualReparses={ManualReparses}  time={ManualReparseMs}ms  files={QueuedFiles}  queuedItems={QueuedItems}");
			text.AppendLine($"  bufferUpdates={BufferUpdates}  time={BufferUpdateMs}ms  dependentFiles={BufferDependentFiles}  depPasses={BufferDepPasses}");
			text.AppendLine($"  fanoutRaised={FanoutRaised}  fanoutAnswers={FanoutAnswers}  time={FanoutMs}ms  queuedItems={FanoutQueuedItems}");
			text.AppendLine($"  fixApplies={FixApplies}  fixesApplied={FixesApplied}");
			text.AppendLine($"  editorLinkProbes={EditorLinkProbes}  unchanged={EditorLinkProbeUnchanged}  fullRefetch={FullRefetch}");
			// The last line uses Append instead of AppendLine so the trace entry does not end with
			// an empty line.
			text.Append($"  editorLinkFetches={EditorLinkFetches}  unchanged={EditorLinkFetchUnchanged}");
			// The counters are logged before vaIPC is queried, so a failure there cannot lose this
			// report.
			Trace.TraceInformation(text.ToString());

			try
			{
				// The vaIPC statistics go into a second trace entry, placed on the line after the
				// tag.
				Trace.TraceInformation("[Stats] vaIPC" + Environment.NewLine + vaIPCnet.stats.GetStats());
			}
			catch (Exception ex)
			{
				// Any exception is reduced to a warning with its message, so TraceStats itself
				// never throws because of the vaIPC layer.
				Trace.TraceWarning("[Stats] could not read vaIPC stats: " + ex.Message);
			}

			// Flushing pushes both entries to the trace listeners immediately, rather than leaving
			// them in listener buffers.
			Trace.Flush();
		}
	}
}
