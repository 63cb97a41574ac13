/*
 * Defines the data contracts exchanged between the editor add-in and the inspections server. These
 * are shared records (configurations, project items, buffers, suppressions), request messages
 * deriving from InvokeMessage, and their nested ReturnValue replies. Replies that can report a
 * failure as text without throwing derive from ErrorReply, and the suppression edits share
 * CountReply. A solution is sent in steps: InitiateSolutionUpdate, then UpdateSolutionProject
 * messages, then UpdateSolutionEnd, which the handlers pass to SolutionManager's reset, queue and
 * complete methods. Results are read incrementally through GetResults' AfterFixId and Since
 * cursors.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using vaIPCnet;

namespace TelvoVan.VaCodeInspections.IPC.Messages
{
	/// <summary>
	/// The requests the editor add-in sends to the inspections server (route class "PWServer",
	/// method = the message's name), each with its reply where one is read.
	/// </summary>
	public class PWServer
	{
		public const string DbFileName = "PWCI.db";

		[DataContract]
		public class IpcConfiguration
		{
			[DataMember] public int Id;
			[DataMember] public string Name, SystemIncludeDirs, UserIncludeDirs, ForcedIncludes, Defines, PlatformToolset, VSVer, Target, StdafxH, SourceDirs, ExtHeader, AdditionalCompileFlags;
			/// <summary>
			/// Nullable, unlike the plain bools of CompilationOptions, so a setting the client did
			/// not send can be told apart from false.
			/// </summary>
			[DataMember] public bool? SuppressErrors, EnableWarnings, EnableProfiling, Is64Bit, IsManaged, CompileAsC, NoStdInc, UTF8IfNoBom, ExtensionlessFileIsHeader;
			/// <summary>
			/// Nullable for the same reason; a missing standard is distinct from any numbered one.
			/// </summary>
			[DataMember] public int? CppStd;
		}

		[DataContract]
		public class IpcProjectItem
		{
			[DataMember] public string Name, FilePath;
			[DataMember] public int ConfigurationId;
		}

		[DataContract]
		public class BufferEntry
		{
			/// <summary>
			/// One editor buffer in an UpdateBuffers batch; Content is that buffer's text for
			/// FilePath.
			/// </summary>
			[DataMember] public string FilePath, Content, ExpectedDiskSha;
		}

		/// <summary>
		/// Base of replies that carry a failure as text in Error instead of an exception;
		/// ControlQueue and GetFixDetails leave it null when the request succeeds.
		/// </summary>
		[DataContract]
		public class ErrorReply : Reply
		{
			[DataMember] public string Error;
		}

		[DataContract]
		public class Initialize : InvokeMessage
		{
			/// <summary>
			/// Copied field by field into a SolutionManager.SolutionInitRequest. There is no reply
			/// type because the handler only enqueues startup tasks, so the database may not be
			/// open yet when the request returns.
			/// </summary>
			[DataMember] public string SolutionName, SolutionFilePath, CacheRoot, IntermediateSubdir, DatabaseSubdir, TargetName;
			[DataMember] public Guid SolutionId;
		}

		/// <summary>
		/// Stops the server through ServerHost.StopServer; no reply is defined.
		/// </summary>
		[DataContract] public class Quit : InvokeMessage { }

		[DataContract]
		public class GetStats : InvokeMessage
		{
			[DataContract]
			public class ReturnValue : Reply
			{
				[DataMember] public DateTime SessionStart;
				/// <summary>
				/// SessionId is the current session number from SessionStats.Sessions. ProjectCount
				/// is SolutionManager's project count at the time of the call.
				/// </summary>
				[DataMember] public int SessionId, ProjectCount;
				/// <summary>The current session's counters and the earlier sessions' totals, as JSON.</summary>
				[DataMember] public string SessionJson, TotalsJson;
				[DataMember] public string ScanLabel, ScanFirstAt;
				/// <summary>
				/// Counts and millisecond durations filled by one StartupScanTracker.GetSnapshot
				/// call; the ScanFirst fields are a second group from the same snapshot.
				/// </summary>
				[DataMember] public long ScanItems, ScanElapsedMs, ScanBusyMs, ScanCapMs, ScanFirstItems, ScanFirstMs, ScanFirstBusyMs, ScanFirstCapMs;
				[DataMember] public bool ScanRunning, ScanReported, ScanInterrupted;
			}
		}

		[DataContract]
		public class ResetStatsSession : InvokeMessage
		{
			[DataContract] public class ReturnValue : Reply { [DataMember] public DateTime SessionStart; }
		}

		[DataContract]
		public class GetQueueState : InvokeMessage
		{
			[DataContract]
			public class ReturnValue : Reply
			{
				/// <summary>
				/// Per-level counts from TaskQueue.GetStats at the moment of the call; Running
				/// lists the names of the running tasks.
				/// </summary>
				[DataMember] public int RunningCount, ControlCount, TopCount, HighCount, NormalCount, LowCount;
				[DataMember] public List<string> Running;
				[DataMember] public PWQueueRunState RunState;
				/// <summary>Tasks changed since the last poll, each as TaskBase.ToJson text.</summary>
				[DataMember] public List<string> Tasks;
				/// <summary>
				/// Drained from the queue on each call, so a message is returned to one poll only.
				/// </summary>
				[DataMember] public List<string> Messages;
			}
		}

		[DataContract]
		public class GetRunState : InvokeMessage
		{
			[DataContract] public class ReturnValue : Reply { [DataMember] public PWQueueRunState RunState; }
		}

		[DataContract]
		public class ControlQueue : InvokeMessage
		{
			[DataMember] public string Command;
			/// <summary>
			/// On an ArgumentException from the queue, RunState holds the current state and Error
			/// holds the exception text.
			/// </summary>
			[DataContract] public class ReturnValue : ErrorReply { [DataMember] public PWQueueRunState RunState; }
		}

		[DataContract]
		public class ExecuteTaskActions : InvokeMessage
		{
			[DataMember] public string Action;
			/// <summary>
			/// A null TaskIds or Args is treated as empty by the handler. Errors is whatever list
			/// TaskQueue.ApplyAction returns.
			/// </summary>
			[DataMember] public List<Guid> TaskIds;
			[DataMember] public string[] Args;
			[DataContract] public class ReturnValue : Reply { [DataMember] public List<string> Errors; }
		}

		[DataContract]
		public class GetLogs : InvokeMessage
		{
			[DataMember] public string Level, Filter;
			/// <summary>
			/// Skip and Take select one page. The handler reads it from the database once one is
			/// open, otherwise from PwServerLog, and TotalRows gives the size of the whole filtered
			/// set.
			/// </summary>
			[DataMember] public int Skip, Take;

			[DataContract]
			public class LogEntry
			{
				[DataMember] public int Id;
				[DataMember] public DateTimeOffset Time;
				[DataMember] public string Component, Level, Message;
			}

			[DataContract]
			public class ReturnValue : Reply
			{
				[DataMember] public List<LogEntry> Entries;
				[DataMember] public int TotalRows;
			}
		}

		[DataContract]
		public class InitiateSolutionUpdate : InvokeMessage
		{
			/// <summary>
			/// Passed unchanged to SolutionManager.ResetSolutionState.
			/// </summary>
			[DataMember] public bool AcceptAsNew;
		}

		[DataContract]
		public class UpdateSolutionProject : InvokeMessage
		{
			[DataMember] public string Name, Guid, Path;
			[DataMember] public int Part, CurrentConfigurationId;
			[DataMember] public bool IsStartupProject, IsUnloaded, IsExcluded, PreserveWhenAbsent;
			/// <summary>
			/// One message describes one project: its configurations, its items and the files open
			/// in it. Each message is queued through SolutionManager.QueueSolutionProject.
			/// </summary>
			[DataMember] public List<IpcConfiguration> Configurations;
			[DataMember] public List<IpcProjectItem> ProjectItems;
			[DataMember] public List<string> OpenedFiles;
		}

		[DataContract]
		public class UpdateSolutionEnd : InvokeMessage
		{
			[DataMember] public bool IsIncrementalUpdate;
			/// <summary>
			/// Timings named with an _ms suffix, handed as a whole message to
			/// SolutionManager.CompleteSolutionUpdate with the counters below.
			/// </summary>
			[DataMember] public long SendSolution_ms, CollectFiles_ms, BuildConfigurations_ms, ProjectCfg_ms, FileCfg_ms, FileProps_ms, Sanitize_ms, MakefileLoad_ms, MakefileSettings_ms, AppendIncludes_ms, ItemEnum_ms, ItemProbe_ms;
			/// <summary>
			/// Call, cache-hit and visit counters that travel with the timings.
			/// </summary>
			[DataMember] public long CfgCalls, CfgCacheHits, SanitizeCalls, SanitizeCacheHits, DirStats, DirStatsSkipped, ItemsVisited, ItemsCollected;
		}

		[DataContract] public class NotifyFilesSaved : InvokeMessage { [DataMember] public List<string> Paths; }

		[DataContract] public class RequestReparse : InvokeMessage { [DataMember] public List<string> Paths; }

		[DataContract]
		public class UpdateBuffers : InvokeMessage
		{
			[DataMember] public long Seq;
			[DataMember] public List<BufferEntry> Buffers;
		}

		[DataContract]
		public class NotifyFixesApplied : InvokeMessage
		{
			/// <summary>
			/// Both values are added atomically to the session counters of the same names.
			/// </summary>
			[DataMember] public int FixesApplied, FixApplies;
		}

		[DataContract]
		public class SetCheckersConfig : InvokeMessage
		{
			/// <summary>
			/// Together with checkerOptions these form a CheckersConfig whose hash id is stored
			/// beside it on the server.
			/// </summary>
			[DataMember] public List<string> checkFilter, warningFilter;
			[DataMember] public Dictionary<string, string> checkerOptions;
		}

		/// <summary>
		/// Server settings. A null value leaves the setting as it is.
		/// </summary>
		[DataContract]
		public class SetPWSettings : InvokeMessage
		{
			/// <summary>Concurrency stage (WorkerStage) and requested task count; Maximum caps both limits.</summary>
			[DataMember] public int? ConcurrencyStage, Concurrency, LowPriorityStage, LowPriorityLimit, Maximum;
			/// <summary>
			/// Passed to PWCIDbContext.SetMaxBackups only when present.
			/// </summary>
			[DataMember] public int? MaxBackups;
			/// <summary>Fan-out threshold (files) and policy: 1 queue, 2 defer, 3 ask.</summary>
			[DataMember] public int? FanoutThreshold, FanoutPolicy;
			[DataMember] public bool? ConfirmEachParse, ConfirmFlagToParser, StoreDebugOutput;
		}

		[DataContract]
		public class ExportDb : InvokeMessage
		{
			/// <summary>
			/// The handler exports under the database read lock; Ok is the result of
			/// PWCIDbContext.ExportDatabase.
			/// </summary>
			[DataMember] public string TargetPath;
			[DataContract] public class ReturnValue : Reply { [DataMember] public bool Ok; }
		}

		[DataContract]
		public class BackupDb : InvokeMessage
		{
			/// <summary>
			/// The path returned by PWCIDbContext.BackupDatabase for the new copy.
			/// </summary>
			[DataContract] public class ReturnValue : Reply { [DataMember] public string BackupPath; }
		}

		[DataContract]
		public class CollectSupportInfo : InvokeMessage
		{
			/// <summary>
			/// A null or empty FilePath selects a dump of the project named by ProjectName;
			/// otherwise a dump for that one file.
			/// </summary>
			[DataMember] public string FilePath, ProjectName;
			[DataContract] public class ReturnValue : ErrorReply { [DataMember] public string DumpPath; }
		}

		[DataContract]
		public class GetFanoutQuestions : InvokeMessage
		{
			[DataContract]
			public class Question
			{
				/// <summary>
				/// Id is what AnswerFanoutQuestion sends back as QuestionId; Count is the
				/// question's file count.
				/// </summary>
				[DataMember] public int Id, Count;
				[DataMember] public string Message;
			}
			[DataContract] public class ReturnValue : Reply { [DataMember] public List<Question> Questions; }
		}

		[DataContract]
		public class AnswerFanoutQuestion : InvokeMessage
		{
			/// <summary>
			/// QuestionId and Answer are passed to SolutionManager.AnswerFanOutQuestion as they
			/// are.
			/// </summary>
			[DataMember] public int QuestionId, Answer;
		}

		/// <summary>Fixes after AfterFixId, filtered (an empty list is no filter), and the changes since the change-log version Since.</summary>
		[DataContract]
		public class GetResults : InvokeMessage
		{
			[DataMember] public List<string> CheckWhiteList, CheckBlackList, ProjectWhiteList, ProjectBlackList, ProjectGuidWhiteList, ProjectGuidBlackList, FileWhiteList, FileBlackList;
			/// <summary>
			/// AfterFixId acts as a paging cursor over fix ids, and Limit caps how many fixes come
			/// back.
			/// </summary>
			[DataMember] public int AfterFixId, Limit;
			[DataMember] public long Since;

			[DataContract]
			public class Fix
			{
				[DataMember] public int Id, ProjectItemId, TriggerLine;
				[DataMember] public int? TriggerSpanStart, TriggerSpanLength, TriggerSpanMode;
				/// <summary>
				/// SuppressionKey is the key of a matching suppression rule, or null when no rule
				/// matches the check, file and project.
				/// </summary>
				[DataMember] public string CheckName, FilePath, Tooltip, ProjectName, SuppressionKey;
				[DataMember] public bool Valid, HasFix;
			}

			[DataContract]
			public class ReturnValue : Reply
			{
				[DataMember] public List<Fix> Fixes;
				/// <summary>
				/// Version is the change-log version reached, matching the Since of the request.
				/// ChangedItemIds and FirstFixIds are parallel: a change (12, 40) yields 12 at some
				/// index of the first list and 40 at the same index of the second.
				/// </summary>
				[DataMember] public long Version;
				/// <summary>
				/// True when either change log reports a reset since Since.
				/// </summary>
				[DataMember] public bool Reset;
				/// <summary>Since Since: re-stored items with their first fix id (int.MaxValue: none), renamed projects, files re-stored.</summary>
				[DataMember] public List<int> ChangedItemIds, FirstFixIds;
				/// <summary>
				/// RenamedFrom and RenamedTo are parallel in the same way, old name and new name at
				/// one index.
				/// </summary>
				[DataMember] public List<string> RenamedFrom, RenamedTo, ChangedFiles;
			}
		}

		[DataContract]
		public class GetFixDetails : InvokeMessage
		{
			[DataMember] public int FixId;
			/// <summary>
			/// When no fix has FixId, QuickFixSketchJson is null and Error names the missing id.
			/// </summary>
			[DataContract] public class ReturnValue : ErrorReply { [DataMember] public string QuickFixSketchJson; }
		}

		/// <summary>Facets of the results; a filter list left empty is no filter.</summary>
		[DataContract]
		public class GetResultFacets : InvokeMessage
		{
			/// <summary>
			/// Filters on check names, project names and file paths, passed unchanged to
			/// InspectionDatabase.GetResultFacets.
			/// </summary>
			[DataMember] public List<string> Checks, Projects, Files;

			[DataContract]
			public class Total
			{
				[DataMember] public string Key;
				[DataMember] public int Count;
			}
			[DataContract]
			public class Project
			{
				[DataMember] public string Name, Guid;
			}
			[DataContract]
			public class Configuration
			{
				[DataMember] public int Id;
				[DataMember] public string Json, CheckerOptionsJson;
			}
			[DataContract]
			public class ReturnValue : Reply
			{
				/// <summary>Fixes per check.</summary>
				[DataMember] public List<Total> Checks;
				[DataMember] public List<Project> Projects;
				/// <summary>Files that have fixes.</summary>
				[DataMember] public List<string> Files;
				[DataMember] public List<Configuration> Configurations;
				/// <summary>
				/// Taken from the facet query's own total.
				/// </summary>
				[DataMember] public int Total;
			}
		}

		[DataContract]
		public class Suppression
		{
			/// <summary>
			/// Key and DisplayTarget are set by the server. AddSuppressions ignores them, and it
			/// fills a null Added with the current UTC time in round-trip format.
			/// </summary>
			[DataMember] public string Key, Scope, Target, DisplayTarget, Checker, Added;
		}

		[DataContract]
		public class GetSuppressions : InvokeMessage
		{
			[DataContract] public class ReturnValue : Reply { [DataMember] public List<Suppression> Rules; }
		}

		[DataContract]
		public class CountReply : Reply
		{
			/// <summary>
			/// The number of rules SuppressionStore reports as added or removed.
			/// </summary>
			[DataMember] public int Count;
		}

		[DataContract]
		public class AddSuppressions : InvokeMessage
		{
			[DataMember] public List<Suppression> Rules;
			[DataContract] public class ReturnValue : CountReply { }
		}

		[DataContract]
		public class RemoveSuppressions : InvokeMessage
		{
			/// <summary>
			/// Values of Suppression.Key as returned by GetSuppressions.
			/// </summary>
			[DataMember] public List<string> Keys;
			[DataContract] public class ReturnValue : CountReply { }
		}

		[DataContract]
		public class BrowseDb : InvokeMessage
		{
			[DataMember] public string Table;
			/// <summary>
			/// Table, Skip and Take are passed to InspectionDatabase.BrowseTable, which also
			/// supplies Total.
			/// </summary>
			[DataMember] public int Skip, Take;

			[DataContract]
			public class DbRow
			{
				[DataMember] public List<string> Keys, Values;
			}

			[DataContract]
			public class ReturnValue : Reply
			{
				[DataMember] public List<DbRow> Rows;
				[DataMember] public int Total;
			}
		}
	}
}
