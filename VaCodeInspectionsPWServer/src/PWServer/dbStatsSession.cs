/*
 * Stores one row of counters for a stats session, running from SessionStart to an optional
 * SessionEnd. The counters are grouped by area: task queue, solution updates, file lookups,
 * clang-tidy parsing and result storage, include dependency scans, database write locking,
 * prewarming, database batches, solution walks and editor-driven events. Every counter is a
 * non-nullable long, so a new row starts with each one at zero.
 */
using System;
using System.Linq;


namespace TelvoVan.VaCodeInspections.PWServer {
internal class dbStatsSession
{
	public int Id { get; set; }

	/// <summary>
	/// A DateTime rather than the DateTimeOffset used by the other entities here, so its time zone
	/// depends on whoever sets it.
	/// </summary>
	public DateTime SessionStart { get; set; }
	/// <summary>
	/// Nullable, so a row can be saved before the session has an end.
	/// </summary>
	public DateTime? SessionEnd { get; set; }

	// Run / queue counters.
	public long AddedTasksCnt { get; set; }
	public long RunTasksCnt { get; set; }
	public long RunTasks_ms { get; set; }
	public long RunTasksNormalPri_ms { get; set; }
	public long RunTasksLowPri_ms { get; set; }
	public long RunTasksLowToNormalPriCnt { get; set; }
	public long RunTasksExceptionsCnt { get; set; }

	/// <summary>
	/// Busy and capacity are kept as two raw totals; no ratio between them is stored.
	/// </summary>
	public long QueueSlotsBusy_ms { get; set; }
	public long QueueSlotsCap_ms { get; set; }

	// PW_UpdateSolutionTask totals.
	public long SolutionUpdateCnt { get; set; }
	public long SolutionUpdate_ms { get; set; }
	public long SolutionUpdateQueueDirty_ms { get; set; }
	public long SolutionUpdateLockWait_ms { get; set; }
	public long SolutionUpdateLoad_ms { get; set; }
	public long SolutionUpdateImport_ms { get; set; }
	public long SolutionUpdateSave_ms { get; set; }
	public long SolutionUpdateDepCheck_ms { get; set; }
	public long SolutionUpdateDepFileChecks { get; set; }
	public long SolutionUpdateDepPropagations { get; set; }

	// GetOrAddFile split (cached = collection hit, queried = DbSet.Single).
	public long GetOrAddFileCnt { get; set; }
	public long GetOrAddFileCached { get; set; }
	public long GetOrAddFileQueried { get; set; }
	public long GetOrAddFile_ms { get; set; }

	/// <summary>
	/// Several timings here have a matching count column, such as ClangTidyParse_ms with
	/// ClangTidyParseCnt; no average is stored.
	/// </summary>
	public long ClangTidyParseCnt { get; set; }
	public long ClangTidyParse_ms { get; set; }
	public long ClangTidyChildStart_ms { get; set; }
	public long ClangTidyChildSetup_ms { get; set; }
	public long ClangTidyChildParse_ms { get; set; }
	public long ClangTidyChildStop_ms { get; set; }
	public long ClangTidyChildSpawn_ms { get; set; }
	public long ClangTidyChildAcquire_ms { get; set; }
	public long ClangTidyParserDestroy_ms { get; set; }
	public long ClangTidyClaimCleanup_ms { get; set; }
	public long ClangTidyStopInstance_ms { get; set; }
	public long ClangTidyWaitExit_ms { get; set; }
	public long ClangTidyDeleteTemp_ms { get; set; }
	public long ClangTidyResultStoreCnt { get; set; }
	public long ClangTidyResultStore_ms { get; set; }
	public long DebugCompressCnt { get; set; }
	public long DebugCompress_ms { get; set; }
	/// <summary>
	/// Bytes in and bytes out are kept separately; no compression ratio is stored.
	/// </summary>
	public long DebugCompressBytesIn { get; set; }
	public long DebugCompressBytesOut { get; set; }
	public long ClangTidyParseExceptionsCnt { get; set; }
	public long ParseTaskOverheadCnt { get; set; }
	public long ParseTaskOverhead_ms { get; set; }
	public long IncludeDepsUpdateCnt { get; set; }
	public long IncludeDepsUpdate_ms { get; set; }
	public long IncludeDepsHold_ms { get; set; }
	public long IncludeDepsLoad_ms { get; set; }
	public long IncludeDepsScan_ms { get; set; }
	public long IncludeDepsSave_ms { get; set; }
	/// <summary>
	/// The stat and skip counts are separate columns, and neither is derived from the other here.
	/// </summary>
	public long IncludeDepsScanStatCnt { get; set; }
	public long IncludeDepsScanSkipCnt { get; set; }
	public long DbWriteLockWaitCnt { get; set; }
	public long DbWriteLockWait_ms { get; set; }
	public long DbWriteLockHeld_ms { get; set; }
	public long ClangTidyStoreHold_ms { get; set; }
	public long ClangTidyStoreDelete_ms { get; set; }
	public long ClangTidyStoreSave_ms { get; set; }
	public long BufferProvenanceHold_ms { get; set; }
	public long ParseTaskOverheadHold_ms { get; set; }
	public long PrewarmCnt { get; set; }
	public long PrewarmFilesCnt { get; set; }
	public long Prewarm_ms { get; set; }

	// PW_UpdateDatabaseTask per-batch totals.
	public long DatabaseUpdateCnt { get; set; }
	public long DatabaseUpdate_ms { get; set; }
	public long DatabaseCleanupCnt { get; set; }
	public long DatabaseCleanup_ms { get; set; }

	public long SolutionWalkCnt { get; set; }
	public long SolutionWalk_ms { get; set; }
	public long SolutionWalkCollectFiles_ms { get; set; }
	public long SolutionWalkBuildConfigs_ms { get; set; }

	/// <summary>
	/// Calls and cache hits are raw counts; a hit rate, such as 40 hits in 100 calls, has to be
	/// worked out when the row is read.
	/// </summary>
	public long SolutionWalkCfgCalls { get; set; }
	public long SolutionWalkCfgCacheHits { get; set; }
	public long SolutionWalkProjectCfg_ms { get; set; }
	public long SolutionWalkFileCfg_ms { get; set; }

	public long SolutionWalkFileProps_ms { get; set; }

	public long SolutionWalkSanitizeCalls { get; set; }
	public long SolutionWalkSanitizeCacheHits { get; set; }
	public long SolutionWalkSanitize_ms { get; set; }

	public long SolutionWalkDirStats { get; set; }
	public long SolutionWalkDirStatsSkipped { get; set; }

	public long SolutionWalkMakefileLoad_ms { get; set; }
	public long SolutionWalkMakefileSettings_ms { get; set; }
	public long SolutionWalkAppendIncludes_ms { get; set; }

	public long SolutionWalkItemsVisited { get; set; }
	public long SolutionWalkItemsCollected { get; set; }
	public long SolutionWalkItemEnum_ms { get; set; }
	public long SolutionWalkItemProbe_ms { get; set; }

	// Editor-driven events.
	public long FileSaveTriggerCnt { get; set; }
	public long FileSaveTrigger_ms { get; set; }
	public long FileSaveTriggerDependentFilesCnt { get; set; }
	public long FileSaveTriggerDependencyPassesCnt { get; set; }
	public long ManualReparseCnt { get; set; }
	public long ManualReparse_ms { get; set; }
	public long ManualReparseFilesCnt { get; set; }
	public long ManualReparseQueuedItemsCnt { get; set; }
	public long BufferUpdateCnt { get; set; }
	public long BufferUpdate_ms { get; set; }
	public long BufferUpdateDependentFilesCnt { get; set; }
	public long BufferUpdateDependencyPassesCnt { get; set; }
	public long FanoutRaisedCnt { get; set; }
	public long FanoutAnswerCnt { get; set; }
	public long FanoutAnswer_ms { get; set; }
	public long FanoutQueuedItemsCnt { get; set; }
	/// <summary>
	/// AppliedFixesCnt and ApplyFixesCnt are distinct columns; by Entity Framework's default each
	/// property name becomes its column name, so renaming either one changes the schema.
	/// </summary>
	public long AppliedFixesCnt { get; set; }
	public long ApplyFixesCnt { get; set; }
	/// <summary>
	/// Probes and fetches each have an Unchanged count beside their total; full refetches have only
	/// a count.
	/// </summary>
	public long EditorLinkProbesCnt { get; set; }
	public long EditorLinkProbesUnchangedCnt { get; set; }
	public long EditorLinkFullRefetchCnt { get; set; }
	public long EditorLinkFetchesCnt { get; set; }
	public long EditorLinkFetchesUnchangedCnt { get; set; }
}
}
