/*
 * Keeps one solution's project, item, file and configuration rows in a per-solution database, and
 * turns solution updates, saves, buffer edits and reparse requests into ProjectItemTask work on
 * the TaskQueue. InitializeSolution picks the folders and claims a named mutex, while
 * RecoverInterruptedItems and RebaseSolutionPaths repair rows left by an earlier run.
 * QueueSolutionProject collects update parts, CompleteSolutionUpdate merges them, and
 * ImportSolution applies the result, removing unvisited rows and queuing dirty items. Other events
 * go through MarkDependentsDirtyAndQueue, which walks dependents and may defer or ask when too
 * many items are hit. Database work holds InspectionDatabase.DatabaseLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using VaCodeInspectionsPWServer.Properties;
using static TelvoVan.VaCodeInspections.IPC.Messages.PWServer;

namespace TelvoVan.VaCodeInspections.PWServer
{
    /// <summary>
    /// Every member is static, so the class holds no instance state. Persistent data lives in the
    /// database reached through TaskQueue, shared settings live in PwServerState, and process-wide
    /// caches live in the static fields below.
    /// </summary>
    internal class SolutionManager
    {
        /// <summary>
        /// Parameters for InitializeSolution. CacheRoot is made absolute and extended with
        /// PwServerState.DbIdentifier. IntermediateSubdir and DatabaseSubdir pass through
        /// NormalizeSubdirectory, so a blank or unsafe value is dropped and the parent folder is
        /// used instead.
        /// </summary>
        public class SolutionInitRequest
        {
            public string SolutionName;

            public string SolutionFilePath;

            public Guid SolutionId;

            public string CacheRoot;

            public string IntermediateSubdir;

            public string DatabaseSubdir;

            public string TargetName;
        }

        /// <summary>
        /// Gives project items an in-memory change stamp. Every mark draws the next value from one
        /// shared counter, so stamps are ordered across all items: a larger stamp means a more
        /// recent mark. An item not marked since the process started reads as 0. Stamps are kept
        /// only in the static dictionary, so they start over with each process.
        /// </summary>
        internal static class ProjectItemChangeTracker
        {
            private static long lastStamp;

            internal static void MarkChanged(dbProjectItem item)
            {
                // A null item is ignored, so callers can pass query results without checking them.
                // The stamp is keyed by the item's Id as it stands at the time of the call.
                if (item != null)
                {
                    ProjectItemChangeTracker.SetChangeStamp(item.Id);
                }
            }

            internal static void SetChangeStamp(int itemId)
            {
                // Interlocked.Increment hands each caller a distinct value even when marks happen
                // at once, and a later mark overwrites the item's earlier stamp. Example: after
                // marking items 7, then 3, then 7 again, item 7 holds 3 and item 3 holds 2.
                stamps[itemId] = Interlocked.Increment(ref ProjectItemChangeTracker.lastStamp);
            }

            internal static long GetChangeStamp(int itemId)
            {
                long stamp;
                // A missing entry means no change was recorded in this process. It is reported as
                // 0, which is below any real stamp because the counter's first value is 1.
                if (!ProjectItemChangeTracker.stamps.TryGetValue(itemId, out stamp))
                {
                    return 0;
                }
                return stamp;
            }

            /// <summary>
            /// Maps an item Id to its latest stamp. The concurrent dictionary lets marking and
            /// reading proceed without an extra lock.
            /// </summary>
            private static readonly ConcurrentDictionary<int, long> stamps = new ConcurrentDictionary<int, long>();
        }

        /// <summary>
        /// Number of project rows. It is reset to 0 when a solution is initialized, and reloaded
        /// from the database after recovery and after an import. Volatile, so a thread reading it
        /// sees the last value another thread wrote.
        /// </summary>
        internal static volatile int ProjectCount;

        /// <summary>
        /// Key of the Vars row that remembers which solution folder the stored paths were written
        /// against. RebaseSolutionPaths compares it with the current folder.
        /// </summary>
        private const string SolutionDirKey = "SolutionDir";

        /// <summary>
        /// Characters that may follow a matched prefix for ReplacePathPrefix to treat the match as
        /// a whole path: both separators, the ';' that joins path lists, and a closing quote.
        /// </summary>
        private static readonly char[] PathTerminators;

        /// <summary>
        /// Maps a combined input path to its canonical form. Keys are compared ordinally, and so
        /// case-sensitively, which gives differently cased spellings of one file separate entries.
        /// Only absolute inputs without '~' are stored, and nothing in this class removes entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> CanonicalPathCache;

        /// <summary>
        /// Text of the empty Guid. FindProject compares a project's Guid string against it to tell
        /// a project with no real identity from one that has one.
        /// </summary>
        private static readonly string EmptyGuidText;

        /// <summary>
        /// Key of the Vars row holding the JSON-serialized CheckersConfig. PersistCheckersConfig
        /// writes it and RestoreCheckersConfig reads it back.
        /// </summary>
        private const string CheckersConfigKey = "CheckersConfig";

        static SolutionManager()
        {
            PathTerminators = new char[] { '\\', '/', ';', '"' };
            CanonicalPathCache = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
            EmptyGuidText = Guid.Empty.ToString();
        }

        /// <summary>
        /// Reads the project count from the database. Any exception is swallowed and leaves
        /// ProjectCount at its previous value.
        /// </summary>
        internal static void RefreshProjectCount(PWCIDbContext db)
        {
            try
            {
                SolutionManager.ProjectCount = db.Projects.Count<dbProject>();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Points the server at a solution: computes the cache, database and temp folders, creates
        /// them, and claims a named mutex so only one process uses a given database folder.
        /// IsActive ends up true only when every required parameter is present, every path step
        /// succeeds and the mutex is obtained. Otherwise a warning is logged and the state stays
        /// inactive.
        /// </summary>
        public static void InitializeSolution(SolutionInitRequest request)
        {
            // The project count and the startup scan tracker are reset first, so neither carries
            // over from a previous solution, even when this initialization fails.
            ProjectCount = 0;
            StartupScanTracker.Reset();
            PwServerState state = PwServerState.Instance;
            bool initialized;
            string solutionName, targetName, databaseDir;
            using (WriteLockScope writeLock = state.AcquireWriteLock())
            {
                // The earlier instance mutex is released under the same write lock that sets the
                // new paths, so no reader sees a half-switched state.
                state.ReleaseInstanceMutex();
                try
                {
                    state.SolutionName = request.SolutionName;
                    // GetFullPath throws for a null or malformed path. The catch below then leaves
                    // the server inactive.
                    state.SolutionFilePath = Path.GetFullPath(request.SolutionFilePath);
                    state.SolutionDir = Path.GetDirectoryName(state.SolutionFilePath);
                    state.SolutionId = request.SolutionId;
                    // A relative CacheRoot is resolved against the current folder before the
                    // DbIdentifier folder is appended, so all solutions share that one parent
                    // folder.
                    string cacheDir = Path.Combine(Path.GetFullPath(request.CacheRoot), PwServerState.DbIdentifier);
                    string intermediateDir = NormalizeSubdirectory(request.IntermediateSubdir);
                    // A rejected or missing intermediate subdirectory falls back to the bare cache
                    // folder without any message.
                    state.CacheDir = intermediateDir == null ? cacheDir : Path.Combine(cacheDir, intermediateDir);
                    state.TargetName = request.TargetName;
                    // SolutionFilePath is already absolute here, so this test rejects a missing
                    // name, an empty Guid or a missing cache folder. A false result skips all
                    // folder creation and locking.
                    state.IsActive = !string.IsNullOrEmpty(state.SolutionName) && !string.IsNullOrEmpty(state.SolutionFilePath) && state.SolutionId != Guid.Empty && !string.IsNullOrEmpty(state.CacheDir);
                    if (state.IsActive)
                    {
                        // The folder name joins the sanitized solution name with a folded SHA-256
                        // of the lowercased full solution path. Two solutions with the same name
                        // in different folders therefore get separate databases, while a change
                        // only in path casing maps to the same one.
                        state.SolutionCacheDir = Path.Combine(state.CacheDir, ServerUtils.SanitizeFileName(state.SolutionName, '_') + "_" + ServerUtils.ComputeSha256Folded(state.SolutionFilePath.ToLowerInvariant()));
                        string databaseSubdir = NormalizeSubdirectory(request.DatabaseSubdir);
                        state.DatabaseDir = databaseSubdir == null ? state.SolutionCacheDir : Path.Combine(state.SolutionCacheDir, databaseSubdir);
                        state.DatabasePath = Path.Combine(state.DatabaseDir, PWCIDbContext.dbName);
                        // CreateDirectory builds any missing parent folders and does nothing if
                        // the folder already exists, so reinitializing the same solution reuses
                        // it.
                        Directory.CreateDirectory(state.DatabaseDir);
                        state.TempDir = Path.Combine(state.DatabaseDir, state.TempFolder);
                        Directory.CreateDirectory(state.TempDir);
                        // The name hashes the lowercased solution cache folder, so every process
                        // aiming at the same database folder contends for the same mutex whatever
                        // the path's casing. The Global\ prefix places the mutex in the namespace
                        // shared by all sessions on the machine.
                        string mutexName = "Global\\VaPWCI_" + ServerUtils.ComputeSha256Folded(state.SolutionCacheDir.ToLowerInvariant());
                        Mutex mutex = new Mutex(false, mutexName);
                        try
                        {
                            // WaitOne(0) tries once without waiting. True means this process now
                            // owns the mutex; false means another process holds it.
                            state.IsActive = mutex.WaitOne(0);
                        }
                        catch (AbandonedMutexException)
                        {
                            // An abandoned mutex was left by a thread or process that ended while
                            // owning it. Ownership passes to this thread, so the database is
                            // treated as available.
                            state.IsActive = true;
                        }
                        if (state.IsActive)
                        {
                            // The owned mutex is kept in state, so the claim lasts until
                            // ReleaseInstanceMutex is called, for example by the next
                            // InitializeSolution.
                            state.InstanceMutex = mutex;
                            state.IsDatabaseLockedElsewhere = false;
                        }
                        else
                        {
                            // When the mutex is owned elsewhere, the handle is disposed and the
                            // server is marked as locked out rather than active, so this instance
                            // does not open the database.
                            state.IsDatabaseLockedElsewhere = true;
                            mutex.Dispose();
                        }
                    }
                }
                catch
                {
                    // Any exception from path handling, folder creation or the mutex leaves the
                    // server inactive. Paths already assigned to state before the exception remain
                    // there.
                    state.IsActive = false;
                }
            }
            // The outcome is copied under a read lock, so the log lines below are written without
            // holding any lock.
            using (ReadLockScope readLock = state.AcquireReadLock())
            {
                initialized = state.IsActive;
                solutionName = state.SolutionName;
                targetName = state.TargetName;
                databaseDir = state.DatabaseDir;
            }
            if (initialized)
            {
                PwServerLog.LogInfo("Solution", "Solution initialized: '" + solutionName + "'" + (string.IsNullOrEmpty(targetName) ? "" : ", target '" + targetName + "'") + ", database in '" + databaseDir + "'.");
                return;
            }
            PwServerLog.LogWarning("Solution", "Solution not initialized (missing parameters, or database already locked by another process).");
        }

        /// <summary>
        /// Turns a caller-supplied relative folder into a platform path, or returns null to mean
        /// the parent is used as is. Rooted paths, invalid characters, empty segments and '.' or
        /// '..' segments are all rejected, so the result can only name a folder beneath the base it
        /// is combined with. Example: a//b splits into a, an empty segment and b, and is rejected;
        /// ../x is rejected too.
        /// </summary>
        private static string NormalizeSubdirectory(string sub)
        {
            if (string.IsNullOrWhiteSpace(sub))
            {
                return null;
            }
            // Forward slashes become backslashes and outer slashes are trimmed. Example: " /a/b/ "
            // becomes "a\b" (joined below with the platform's separator).
            sub = sub.Trim().Replace('/', '\\').Trim('\\');
            // A value made only of slashes is empty after trimming and is rejected. On Windows a
            // drive-qualified value such as C:\data counts as rooted and is rejected as well.
            if (sub.Length == 0 || Path.IsPathRooted(sub) || sub.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                return null;
            }
            string[] parts = sub.Split('\\');
            char[] invalidChars = Path.GetInvalidFileNameChars();
            foreach (string part in parts)
            {
                if (string.IsNullOrWhiteSpace(part) || part == "." || part == ".." || part.IndexOfAny(invalidChars) >= 0)
                {
                    return null;
                }
            }
            // Segments are joined with the platform's separator, so a\b stays as it is on Windows
            // and becomes a/b elsewhere.
            return string.Join(Path.DirectorySeparatorChar.ToString(), parts);
        }

        /// <summary>
        /// Keeps stored paths valid when the solution folder has moved. If the Vars table holds no
        /// folder yet, the current folder is stored. If the stored folder matches, ignoring case
        /// and trailing separators, nothing happens. Otherwise RebasePaths rewrites every stored
        /// path in one transaction, together with the new Vars value. On failure the transaction
        /// rolls back, the old value stays, and the next call tries the rebase again.
        /// </summary>
        public static void RebaseSolutionPaths()
        {
            PwServerState state = PwServerState.Instance;
            string solutionFile, solutionDir, newBase;
            using (ReadLockScope readLock = state.AcquireReadLock())
            {
                solutionFile = state.SolutionFilePath;
                solutionDir = state.SolutionDir;
            }
            // The solution folder is preferred and the solution file's folder is the fallback.
            // With neither known there is nothing to rebase against.
            newBase = !string.IsNullOrEmpty(solutionDir) ? solutionDir : !string.IsNullOrEmpty(solutionFile) ? Path.GetDirectoryName(solutionFile) : null;
            if (string.IsNullOrEmpty(newBase))
            {
                return;
            }
            // Trailing separators are trimmed on both sides, so C:\src\ and C:\src compare equal
            // and the prefix match does not depend on them.
            newBase = newBase.TrimEnd('\\', '/');
            // Without a database there are no stored paths, so the call returns without recording
            // the folder.
            InspectionDatabase database = TaskQueue.GetInstance()?.database;
            if (database == null)
            {
                return;
            }
            using (WriteLockScope dbLock = new WriteLockScope(InspectionDatabase.DatabaseLock))
            {
                using (PWCIDbContext db = database.CreateContext())
                {
                    string oldBase = db.Vars.FirstOrDefault(v => v.Key == SolutionDirKey)?.Value;
                    // First run against this database: the current folder becomes the reference
                    // and no other rows change.
                    if (string.IsNullOrEmpty(oldBase))
                    {
                        SetSolutionDir(db, newBase);
                        db.SaveChanges();
                        return;
                    }
                    oldBase = oldBase.TrimEnd('\\', '/');
                    if (string.Equals(oldBase, newBase, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    PwServerLog.LogInfo("Rebase", "Solution base changed:  old='" + oldBase + "'  new='" + newBase + "'. Rebasing stored paths so unchanged files are reused (not reparsed).");
                    // The transaction covers the tracked path edits, the raw SQL key updates and
                    // the new SolutionDir value, so they are committed together.
                    using (IDbContextTransaction transaction = db.Database.BeginTransaction())
                    {
                        try
                        {
                            RebasePaths(db, oldBase, newBase);
                            SetSolutionDir(db, newBase);
                            db.SaveChanges();
                            transaction.Commit();
                            PwServerLog.LogSuccess("Rebase", "Path rebase complete.");
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                // A failing rollback is swallowed, so the error that gets logged
                                // is the original one.
                                transaction.Rollback();
                            }
                            catch
                            {
                            }
                            PwServerLog.LogError("Rebase", string.Format("Path rebase failed; DB left unchanged (mismatches will reparse): {0}", ex));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inserts or updates the SolutionDir row in the context only. The caller's SaveChanges
        /// writes it.
        /// </summary>
        private static void SetSolutionDir(PWCIDbContext db, string solutionDir)
        {
            dbVar variable = db.Vars.FirstOrDefault(x => x.Key == SolutionDirKey);
            if (variable == null)
            {
                db.Vars.Add(new dbVar { Key = SolutionDirKey, Value = solutionDir });
                return;
            }
            variable.Value = solutionDir;
        }

        /// <summary>
        /// Rewrites every stored form of the old solution folder. File paths receive the lowercased
        /// new prefix, matching the lowercased keys GetCanonicalPath produces on Windows. Sketch
        /// and configuration text use the prefixes as given, and QuickFixSketchJson is rewritten in
        /// both its JSON-escaped and plain forms. A configuration row is keyed by a hash of its
        /// content, so a changed path means a new primary key, which raw SQL writes together with
        /// the rows that reference it.
        /// </summary>
        private static void RebasePaths(PWCIDbContext db, string oldBase, string newBase)
        {
            string oldLower = oldBase.ToLowerInvariant();
            string newLower = newBase.ToLowerInvariant();
            // Example: a base written as C:\old appears inside JSON text as C:\\old, which is the
            // form produced here.
            string oldEscaped = oldBase.Replace("\\", "\\\\");
            string newEscaped = newBase.Replace("\\", "\\\\");

            List<dbFile> files = db.Files.ToList();
            int fileCount = 0;
            foreach (dbFile file in files)
            {
                string rebased = RebaseLowerPath(file.Path);
                // Only paths that actually changed are counted, so the log reports moved files
                // rather than all rows.
                if (!string.Equals(rebased, file.Path, StringComparison.Ordinal))
                {
                    file.Path = rebased;
                    fileCount++;
                }
            }
            List<dbParseResultsSketch> sketches = db.ParseResultsSketches.ToList();
            foreach (dbParseResultsSketch sketch in sketches)
            {
                sketch.ProjectDir = RebaseText(sketch.ProjectDir);
            }
            List<dbFix> fixes = db.Fixes.ToList();
            foreach (dbFix fix in fixes)
            {
                fix.QuickFixSketchJson = RebaseJson(fix.QuickFixSketchJson);
            }
            // Tracked file, sketch and QuickFixSketchJson edits are saved inside the open
            // transaction before any raw SQL below runs.
            db.SaveChanges();
            // SQLite's defer_foreign_keys postpones foreign key checks until commit. A
            // configuration's key can therefore change before the ProjectItems and Projects rows
            // pointing at it are updated. SQLite switches the setting off again when the
            // transaction ends.
            db.Database.ExecuteSqlRaw("PRAGMA defer_foreign_keys=ON;");
            // Configurations are read untracked because EF Core cannot change a tracked entity's
            // key. The edited copies only feed the raw SQL below.
            List<dbConfiguration> configurations = db.Configurations.AsNoTracking().ToList();
            int configurationCount = 0;
            foreach (dbConfiguration configuration in configurations)
            {
                configuration.SystemIncludeDirs = RebaseText(configuration.SystemIncludeDirs);
                configuration.UserIncludeDirs = RebaseText(configuration.UserIncludeDirs);
                configuration.ForcedIncludes = RebaseText(configuration.ForcedIncludes);
                configuration.Defines = RebaseText(configuration.Defines);
                configuration.SourceDirs = RebaseText(configuration.SourceDirs);
                configuration.StdafxH = RebaseText(configuration.StdafxH);
                configuration.ExtHeader = RebaseText(configuration.ExtHeader);
                configuration.AdditionalCompileFlags = RebaseText(configuration.AdditionalCompileFlags);
                // A new HashId is computed from the rebased fields. A configuration whose HashId
                // comes out the same is not written at all.
                string newHashId = configuration.CalculateHashId();
                if (!string.Equals(newHashId, configuration.HashId, StringComparison.Ordinal))
                {
                    string oldHashId = configuration.HashId;
                    // The WHERE clause uses the old key. ExecuteSqlRaw sends the {n} placeholders
                    // as parameters, so path text containing quotes needs no escaping.
                    db.Database.ExecuteSqlRaw("UPDATE Configurations SET HashId={0}, SystemIncludeDirs={1}, UserIncludeDirs={2}, ForcedIncludes={3}, Defines={4}, SourceDirs={5}, StdafxH={6}, ExtHeader={7}, AdditionalCompileFlags={8} WHERE HashId={9}", new object[] { newHashId, configuration.SystemIncludeDirs, configuration.UserIncludeDirs, configuration.ForcedIncludes, configuration.Defines, configuration.SourceDirs, configuration.StdafxH, configuration.ExtHeader, configuration.AdditionalCompileFlags, oldHashId });
                    // Items and projects that used the old key are pointed at the new one, so the
                    // references are consistent when the deferred check runs at commit.
                    db.Database.ExecuteSqlRaw("UPDATE ProjectItems SET ConfigurationId={0} WHERE ConfigurationId={1}", new object[] { newHashId, oldHashId });
                    db.Database.ExecuteSqlRaw("UPDATE Projects SET CurrentConfigurationId={0} WHERE CurrentConfigurationId={1}", new object[] { newHashId, oldHashId });
                    configurationCount++;
                }
            }
            // The sketch and QuickFixSketchJson counts are the numbers of rows processed, not the
            // numbers of rows whose text changed.
            PwServerLog.LogInfo("Rebase", string.Format("Rebased {0} file path(s), {1} configuration(s), {2} sketch(es), {3} fix(es).", fileCount, configurationCount, sketches.Count, fixes.Count));

            // RebaseText swaps the folder exactly as written, matched case-insensitively by
            // ReplacePathPrefix.
            string RebaseText(string text) => ReplacePathPrefix(text, oldBase, newBase);

            // RebaseLowerPath writes the lowercased new folder into file paths.
            string RebaseLowerPath(string text) => ReplacePathPrefix(text, oldLower, newLower);

            // RebaseJson replaces the escaped form first and then the plain one, so both spellings
            // inside the JSON end up pointing at the new folder.
            string RebaseJson(string text) => ReplacePathPrefix(ReplacePathPrefix(text, oldEscaped, newEscaped), oldBase, newBase);
        }

        /// <summary>
        /// Replaces each case-insensitive occurrence of oldPrefix that either ends the text or is
        /// followed by a PathTerminators character, and leaves the rest of the text as it was.
        /// Example: with text C:\a\x;C:\ab, oldPrefix C:\a and newPrefix D:\b, the first hit is
        /// followed by a separator and is replaced, while the second is followed by b and is kept,
        /// giving D:\b\x;C:\ab.
        /// </summary>
        private static string ReplacePathPrefix(string text, string oldPrefix, string newPrefix)
        {
            // An empty prefix would match at every position, so empty text or an empty prefix
            // returns the text unchanged.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(oldPrefix))
            {
                return text;
            }
            StringBuilder builder = new StringBuilder(text.Length);
            int position = 0;
            while (true)
            {
                int found = text.IndexOf(oldPrefix, position, StringComparison.OrdinalIgnoreCase);
                if (found < 0)
                {
                    // When no hits remain, the tail from the current position is copied and the
                    // loop ends.
                    builder.Append(text, position, text.Length - position);
                    break;
                }
                int end = found + oldPrefix.Length;
                // A hit counts as a whole path only when nothing follows it or a terminator does.
                // For example, C:\src inside C:\src2 is rejected because of the 2.
                if (end >= text.Length || Array.IndexOf(PathTerminators, text[end]) >= 0)
                {
                    builder.Append(text, position, found - position);
                    builder.Append(newPrefix);
                    position = end;
                }
                else
                {
                    // For a rejected hit only its first character is copied, and the search
                    // resumes one character later. A real hit that starts inside the rejected one
                    // is therefore still found.
                    builder.Append(text, position, found - position + 1);
                    position = found + 1;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Deletes leftover CIPW_* folders directly under TempDir, including their contents. It
        /// needs TempDir from InitializeSolution and returns if that is unset or missing. A folder
        /// that cannot be deleted is counted and traced, and the loop continues with the rest.
        /// </summary>
        public static void CleanStaleTempDirs()
        {
            PwServerState state = PwServerState.Instance;
            string tempDir;
            int deleted, failed;
            using (ReadLockScope readLock = state.AcquireReadLock())
            {
                tempDir = state.TempDir;
            }
            if (string.IsNullOrWhiteSpace(tempDir) || !Directory.Exists(tempDir))
            {
                return;
            }
            deleted = 0;
            failed = 0;
            foreach (string directory in Directory.GetDirectories(tempDir, "CIPW_*"))
            {
                try
                {
                    Directory.Delete(directory, true);
                    deleted++;
                }
                catch (Exception ex)
                {
                    failed++;
                    Trace.TraceWarning("[Solution] could not delete stale clang temp dir '" + directory + "': " + ex.Message);
                }
            }
            if (deleted > 0 || failed > 0)
            {
                // A summary is logged only when something was found. Example: 3 deleted and 1
                // failed gives a line ending in "; 1 could not be deleted."
                PwServerLog.LogInfo("Solution", string.Format("Removed {0} stale clang temp dir(s) left by a previous run", deleted) + (failed > 0 ? string.Format("; {0} could not be deleted.", failed) : "."));
            }
        }

        /// <summary>
        /// Items whose ProcessingState is not None are treated as interrupted. Each is reset to
        /// None and, if it was otherwise clean, marked FileChanged, so the next queueing pass picks
        /// it up again. The method also loads persisted startup scan results, reconciles files last
        /// parsed from editor buffers, and sets IsDatabaseEmpty and IsRecovered. The TaskQueue
        /// instance must already exist, because its database is used directly.
        /// </summary>
        public static void RecoverInterruptedItems()
        {
            InspectionDatabase database = TaskQueue.GetInstance().database;
            using (WriteLockScope dbLock = new WriteLockScope(InspectionDatabase.DatabaseLock))
            {
                using (PWCIDbContext db = database.CreateContext())
                {
                    RefreshProjectCount(db);
                    StartupScanTracker.LoadPersistedResults(db);
                    List<dbProjectItem> interrupted = db.ProjectItems.Where(pi => pi.ProcessingState != ProjectItemProcessingState.None).ToList();
                    foreach (dbProjectItem item in interrupted)
                    {
                        item.ProcessingState = ProjectItemProcessingState.None;
                        // Items that already carry dirt keep it; only clean ones gain FileChanged.
                        // Example: an item found Queued and NotDirty ends as None with
                        // FileChanged.
                        if (item.DirtyState == ProjectItemDirtyState.NotDirty)
                        {
                            item.DirtyState = ProjectItemDirtyState.FileChanged;
                            ProjectItemChangeTracker.MarkChanged(item);
                        }
                    }
                    // Reconciliation runs before the save, so one SaveChanges writes both kinds of
                    // change.
                    int reconciled = ReconcileBufferParsedFiles(db);
                    if (interrupted.Count > 0 || reconciled > 0)
                    {
                        db.SaveChanges();
                        if (interrupted.Count > 0)
                        {
                            PwServerLog.LogInfo("Solution", string.Format("Recovered {0} interrupted item(s) left mid-processing by a previous run.", interrupted.Count));
                        }
                        if (reconciled > 0)
                        {
                            PwServerLog.LogInfo("Solution", string.Format("Reconciled {0} item(s) whose results reflected unsaved buffers no longer present.", reconciled));
                        }
                    }
                    // IsDatabaseEmpty means the database has no files yet. The import uses the same test
                    // to detect a first import.
                    PwServerState.Instance.IsDatabaseEmpty = !db.Files.Any();
                    // IsRecovered is set last, after any changes above have been saved.
                    PwServerState.Instance.IsRecovered = true;
                }
            }
        }

        /// <summary>
        /// Handles files whose last parse used unsaved editor text. Each one is rechecked with
        /// CheckFileChanges and its ParsedFromBuffer flag is cleared. If ParsedContentSha is then
        /// missing or differs from Sha256Hash, the file counts as changed, and items that compile
        /// it or list it as a direct dependency gain FileChanged. Returns how many items were
        /// marked: 0 when no file was buffer-parsed or none differed. Items further along the
        /// include chain are not marked.
        /// </summary>
        private static int ReconcileBufferParsedFiles(PWCIDbContext db)
        {
            List<dbFile> bufferFiles = db.Files.Where(f => f.ParsedFromBuffer).ToList();
            if (bufferFiles.Count == 0)
            {
                return 0;
            }
            HashSet<int> changedFileIds = new HashSet<int>();
            foreach (dbFile file in bufferFiles)
            {
                file.CheckFileChanges();
                file.ParsedFromBuffer = false;
                if (file.ParsedContentSha == null || file.ParsedContentSha != file.Sha256Hash)
                {
                    changedFileIds.Add(file.Id);
                }
            }
            if (changedFileIds.Count == 0)
            {
                return 0;
            }
            // One query finds items whose own file changed, together with items that have a
            // dependency row naming a changed file.
            List<dbProjectItem> items = db.ProjectItems
                .Where(pi => (pi.FileId.HasValue && changedFileIds.Contains(pi.FileId.Value))
                    || db.ProjectItemDependencies.Any(d => d.ProjectItemId == pi.Id && changedFileIds.Contains(d.DependsOnFileId)))
                .ToList();
            foreach (dbProjectItem item in items)
            {
                // OR-ing keeps any reason the item already had.
                item.DirtyState = item.DirtyState | ProjectItemDirtyState.FileChanged;
                ProjectItemChangeTracker.MarkChanged(item);
            }
            return items.Count;
        }

        /// <summary>
        /// Opens a new update batch. Parts from any unfinished batch are discarded, and acceptAsNew
        /// is stored so CompleteSolutionUpdate can pass it on to ImportSolution.
        /// </summary>
        public static void ResetSolutionState(bool acceptAsNew = false)
        {
            PwServerState state = PwServerState.Instance;
            using (WriteLockScope writeLock = state.AcquireWriteLock())
            {
                state.PendingUpdates.Clear();
                state.IsUpdateBatchOpen = true;
                state.AcceptAsNew = acceptAsNew;
            }
        }

        /// <summary>
        /// Stores one part of a project's update. It is ignored unless a batch is open (IsUpdateBatchOpen).
        /// Parts are keyed by project name and Guid, so a malformed Guid falls back to Guid.Empty.
        /// </summary>
        public static void QueueSolutionProject(UpdateSolutionProject message)
        {
            try
            {
                PwServerState state = PwServerState.Instance;
                using (WriteLockScope writeLock = state.AcquireWriteLock())
                {
                    if (!state.IsUpdateBatchOpen)
                    {
                        return;
                    }
                    Guid guid;
                    (string, Guid) key = (message.Name, Guid.TryParse(message.Guid, out guid) ? guid : Guid.Empty);
                    SortedList<int, UpdateSolutionProject> parts;
                    if (!state.PendingUpdates.TryGetValue(key, out parts))
                    {
                        // A project's parts go into a SortedList keyed by part number, so
                        // CompleteSolutionUpdate merges them in part order whatever order they
                        // arrived in.
                        state.PendingUpdates[key] = parts = new SortedList<int, UpdateSolutionProject>();
                    }
                    // A repeated part number replaces the earlier message stored for that number.
                    parts[message.Part] = message;
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and that part is lost. The batch stays open for the
                // remaining parts.
                PwServerLog.LogError("Solution", string.Format("UpdateSolutionProject failed for '{0}' (part {1}): {2}", message?.Name, message?.Part, ex));
            }
        }

        /// <summary>
        /// Closes the open batch, merges each project's parts, and queues ImportSolution at High
        /// priority with the merged list. Batch state is cleared in a finally block, so a failed
        /// merge still leaves no batch open; in that case nothing is queued. The walk timings
        /// carried by the end message are then logged and added to SessionStats.
        /// </summary>
        public static void CompleteSolutionUpdate(UpdateSolutionEnd message)
        {
            List<UpdateSolutionProject> projects = new List<UpdateSolutionProject>();
            bool acceptAsNew = false;
            try
            {
                PwServerState state = PwServerState.Instance;
                using (WriteLockScope writeLock = state.AcquireWriteLock())
                {
                    if (!state.IsUpdateBatchOpen)
                    {
                        // An end message without an open batch clears AcceptAsNew and queues
                        // nothing.
                        state.AcceptAsNew = false;
                        return;
                    }
                    try
                    {
                        foreach (KeyValuePair<(string, Guid), SortedList<int, UpdateSolutionProject>> entry in state.PendingUpdates)
                        {
                            UpdateSolutionProject merged = null;
                            foreach (KeyValuePair<int, UpdateSolutionProject> part in entry.Value)
                            {
                                if (merged == null)
                                {
                                    // The lowest-numbered part's message becomes the merged result
                                    // itself and is extended in place.
                                    merged = part.Value;
                                }
                                else
                                {
                                    if (part.Value.ProjectItems != null)
                                    {
                                        // Later parts append their items and opened files in part
                                        // order.
                                        merged.ProjectItems.AddRange(part.Value.ProjectItems);
                                    }
                                    if (part.Value.OpenedFiles != null)
                                    {
                                        merged.OpenedFiles.AddRange(part.Value.OpenedFiles);
                                    }
                                    if (part.Value.Configurations != null)
                                    {
                                        // A configuration already in the merged list, judged by
                                        // the element type's equality, is not added again, so one
                                        // shared across parts appears once.
                                        merged.Configurations.AddRange(part.Value.Configurations.Where(configuration => !merged.Configurations.Contains(configuration)));
                                    }
                                }
                            }
                            projects.Add(merged);
                        }
                    }
                    finally
                    {
                        // AcceptAsNew is captured before it is reset, so this batch's flag reaches
                        // the import while the next batch starts from false.
                        acceptAsNew = state.AcceptAsNew;
                        state.AcceptAsNew = false;
                        state.IsUpdateBatchOpen = false;
                        state.PendingUpdates.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                PwServerLog.LogError("Solution", string.Format("UpdateSolutionEnd failed (solution update batch lost): {0}", ex));
                return;
            }
            // The task name marks an import into an empty database as the initial one.
            string taskName = PwServerState.Instance.IsDatabaseEmpty ? "UpdateSolutionProcess (initial)" : "UpdateSolutionProcess";
            // The lambda captures the merged list and both flags. It receives its token from the
            // task, so the import can stop when the task is cancelled.
            TaskQueue.GetInstance().Enqueue(new CancellableActionTask(taskName, token => ImportSolution(projects, message.IsIncrementalUpdate, acceptAsNew, token), null, null), TaskQueue.TaskPriority.High);
            PwServerLog.LogInfo("Solution", string.Format("Solution update received ({0} project(s)){1}; processing queued.", projects.Count, message.IsIncrementalUpdate ? " [incremental]" : ""));
            PwServerLog.LogInfo("Solution", string.Format("Walk took {0}ms (collectFiles {1}ms, buildConfigs {2}ms", message.SendSolution_ms, message.CollectFiles_ms, message.BuildConfigurations_ms)
                + string.Format(" - projectCfg {0}ms, fileCfg {1}ms, fileProps {2}ms,", message.ProjectCfg_ms, message.FileCfg_ms, message.FileProps_ms)
                + string.Format(" sanitize {0}ms);", message.Sanitize_ms)
                + string.Format(" {0} config lookup(s), {1} from cache;", message.CfgCalls, message.CfgCacheHits)
                + string.Format(" {0} sanitize call(s), {1} from cache", message.SanitizeCalls, message.SanitizeCacheHits)
                + string.Format(" ({0} dir stat(s), {1} cached);", message.DirStats, message.DirStatsSkipped)
                + string.Format(" {0} item(s) visited, {1} collected", message.ItemsVisited, message.ItemsCollected)
                + string.Format(" (enum {0}ms, probe {1}ms).", message.ItemEnum_ms, message.ItemProbe_ms));
            // Each counter is added atomically, so concurrent updates to SessionStats from other
            // methods are not lost.
            Interlocked.Increment(ref SessionStats.SolutionWalks);
            Interlocked.Add(ref SessionStats.SolutionWalkMs, message.SendSolution_ms);
            Interlocked.Add(ref SessionStats.CollectFilesMs, message.CollectFiles_ms);
            Interlocked.Add(ref SessionStats.BuildConfigsMs, message.BuildConfigurations_ms);
            Interlocked.Add(ref SessionStats.ConfigCalls, message.CfgCalls);
            Interlocked.Add(ref SessionStats.ConfigCacheHits, message.CfgCacheHits);
            Interlocked.Add(ref SessionStats.ProjectConfigMs, message.ProjectCfg_ms);
            Interlocked.Add(ref SessionStats.FileConfigMs, message.FileCfg_ms);
            Interlocked.Add(ref SessionStats.FilePropsMs, message.FileProps_ms);
            Interlocked.Add(ref SessionStats.SanitizeCalls, message.SanitizeCalls);
            Interlocked.Add(ref SessionStats.SanitizeCacheHits, message.SanitizeCacheHits);
            Interlocked.Add(ref SessionStats.SanitizeMs, message.Sanitize_ms);
            Interlocked.Add(ref SessionStats.DirStats, message.DirStats);
            Interlocked.Add(ref SessionStats.DirStatsSkipped, message.DirStatsSkipped);
            Interlocked.Add(ref SessionStats.MakefileLoadMs, message.MakefileLoad_ms);
            Interlocked.Add(ref SessionStats.MakefileSettingsMs, message.MakefileSettings_ms);
            Interlocked.Add(ref SessionStats.AppendIncludesMs, message.AppendIncludes_ms);
            Interlocked.Add(ref SessionStats.ItemsVisited, message.ItemsVisited);
            Interlocked.Add(ref SessionStats.ItemsCollected, message.ItemsCollected);
            Interlocked.Add(ref SessionStats.ItemEnumMs, message.ItemEnum_ms);
            Interlocked.Add(ref SessionStats.ItemProbeMs, message.ItemProbe_ms);
            SessionStats.StartSession();
        }

        /// <summary>
        /// Returns the full path (lowercased on Windows, where paths ignore case) without a trailing separator. This is the key form for
        /// the Files table and the file cache. On any failure the input path is returned unchanged,
        /// without being combined with baseDir.
        /// </summary>
        public static string GetCanonicalPath(string path, string baseDir = null)
        {
            string combined;

            try
            {
                combined = path;
                if (!string.IsNullOrWhiteSpace(baseDir))
                {
                    combined = Path.Combine(baseDir, combined);
                }
                // Only absolute inputs without '~' are cached. A relative input resolves against
                // the process's current folder, so its result can change between calls; inputs
                // containing '~' are recomputed every time.
                bool cacheable = ServerUtils.IsAbsolutePath(combined) && -1 == combined.IndexOf('~');
                string cached;
                if (cacheable && SolutionManager.CanonicalPathCache.TryGetValue(combined, out cached))
                {
                    return cached;
                }
                // Example on Windows: path ..\Inc\X.h with baseDir C:\Proj combines to
                // C:\Proj\..\Inc\X.h and becomes c:\inc\x.h.
                string canonical = Path.GetFullPath(combined).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (OperatingSystem.IsWindows())
                    canonical = canonical.ToLower();
                if (cacheable)
                {
                    SolutionManager.CanonicalPathCache[combined] = canonical;
                }
                return canonical;
            }
            catch
            {
                combined = path;
            }
            return combined;
        }

        /// <summary>
        /// Looks up an existing project row with its project file loaded. A project with a real
        /// Guid is matched on Guid alone, which lets a renamed project keep its row. A project with
        /// the empty Guid must also match by name. If several rows match, the one with the same
        /// name wins, then the lowest Id; no match returns null.
        /// </summary>
        private static dbProject FindProject(PWCIDbContext db, string name, string guid)
        {
            IQueryable<dbProject> query = db.Projects.Include(proj => proj.ProjectFile);
            if (guid != EmptyGuidText)
            {
                query = query.Where(proj => proj.Guid == guid);
            }
            else
            {
                query = query.Where(proj => proj.Name == name && proj.Guid == guid);
            }
            List<dbProject> matches = query.OrderBy(proj => proj.Id).ToList();
            if (matches.Count <= 1)
            {
                return matches.FirstOrDefault();
            }
            return matches.FirstOrDefault(proj => proj.Name == name) ?? matches[0];
        }

        /// <summary>
        /// Returns the file row for a path resolved against baseDir through GetCanonicalPath. The
        /// context's FileCache is tried first, then the Files table. A path found in neither gets a
        /// new row that is added but not saved, with CheckFileChanges run on it. Caching the new
        /// row makes a second call in the same context return it instead of adding a duplicate.
        /// isDirty applies only to new rows; existing rows keep their IsDirty.
        /// </summary>
        public static dbFile GetOrAddFile(PWCIDbContext db, string path, string baseDir, bool? isDirty = null)
        {
            long start = Stopwatch.GetTimestamp();
            Interlocked.Increment(ref SessionStats.GetOrAddFileCount);
            string canonicalPath = GetCanonicalPath(path, baseDir);
            dbFile file;
            if (db.FileCache.TryGetValue(canonicalPath, out file))
            {
                Interlocked.Increment(ref SessionStats.GetOrAddFileCached);
                Interlocked.Add(ref SessionStats.GetOrAddFileTicks, Stopwatch.GetTimestamp() - start);
                return file;
            }
            Interlocked.Increment(ref SessionStats.GetOrAddFileQueried);
            file = db.Files.FirstOrDefault(f => f.Path == canonicalPath);
            if (file == null)
            {
                // OriginalFileName comes from the input path, so it keeps the casing that the
                // canonical path loses on Windows.
                dbFile added = new dbFile { Path = canonicalPath, OriginalFileName = Path.GetFileName(path), IsDirty = isDirty };
                added.CheckFileChanges();
                db.Files.Add(added);
                file = added;
            }
            db.FileCache[canonicalPath] = file;
            Interlocked.Add(ref SessionStats.GetOrAddFileTicks, Stopwatch.GetTimestamp() - start);
            return file;
        }

        /// <summary>
        /// Stores the checkers settings as JSON in the Vars table so RestoreCheckersConfig can
        /// bring them back later. With no database or a null config nothing is written, and a write
        /// failure is only logged.
        /// </summary>
        public static void PersistCheckersConfig(CheckersConfig config)
        {
            InspectionDatabase database = TaskQueue.GetInstance()?.database;
            if (database == null || config == null)
            {
                return;
            }
            try
            {
                database.SetVariable(CheckersConfigKey, JsonConvert.SerializeObject(config));
            }
            catch (Exception ex)
            {
                PwServerLog.LogWarning("Solution", "PersistCheckersConfig failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Fills PwServerState.CheckerSettings from the stored JSON, but only when no settings are
        /// present, so this method does not overwrite settings already received. Read and parse
        /// failures are logged and leave the state unchanged.
        /// </summary>
        public static void RestoreCheckersConfig()
        {
            InspectionDatabase database = TaskQueue.GetInstance()?.database;
            if (database == null)
            {
                return;
            }
            PwServerState state = PwServerState.Instance;
            string json;
            using (ReadLockScope readLock = state.AcquireReadLock())
            {
                if (state.CheckerSettings != null)
                {
                    return;
                }
            }
            try
            {
                json = database.GetVariable(CheckersConfigKey)?.Value;
            }
            catch (Exception ex)
            {
                PwServerLog.LogWarning("Solution", "RestoreCheckersConfig read failed: " + ex.Message);
                return;
            }
            if (string.IsNullOrEmpty(json))
            {
                return;
            }
            try
            {
                CheckersConfig config = JsonConvert.DeserializeObject<CheckersConfig>(json);
                if (config == null)
                {
                    return;
                }
                // The hash is computed before the write lock is taken, which keeps the locked
                // section short.
                string hashId = config.ComputeHashId();
                using (WriteLockScope writeLock = state.AcquireWriteLock())
                {
                    // Checked again under the write lock, because settings may have been set
                    // between the first check and this point.
                    if (state.CheckerSettings != null)
                    {
                        return;
                    }
                    state.CheckerSettings = config;
                    state.CheckersConfigHashId = hashId;
                }
                PwServerLog.LogInfo("Solution", "Restored persisted checkers config (hash " + hashId + ").");
            }
            catch (Exception ex)
            {
                PwServerLog.LogWarning("Solution", "RestoreCheckersConfig parse failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies a merged solution update under InspectionDatabase.DatabaseLock. A full update
        /// clears the visited flag on every project and item, then re-marks each one the message
        /// names. It removes what stays unvisited, except projects kept as absent, and deletes
        /// orphaned files, configurations and sketches. Finally it checks dependencies for changes
        /// and queues dirty items. An incremental update limits the reset and the removal to
        /// projects in the batch and skips orphan cleanup. On cancellation the method returns
        /// early, and work done since the last SaveChanges is not written.
        /// </summary>
        public static void ImportSolution(List<UpdateSolutionProject> projects, bool isIncremental = false, bool acceptAsNew = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (TimingScope timing = TimingScope.StartTimingSolutionUpdate())
            {
                Stopwatch totalWatch = Stopwatch.StartNew();
                // FileStampCache is emptied, so this import starts without entries left from
                // earlier ones.
                FileStampCache.Clear();
                InspectionDatabase database = TaskQueue.GetInstance().database;
                PwServerState state = PwServerState.Instance;
                string solutionDir, checkersHash;
                bool isInitialImport;
                using (ReadLockScope readLock = state.AcquireReadLock())
                {
                    solutionDir = state.SolutionDir;
                    checkersHash = state.CheckersConfigHashId;
                }
                using (PWCIDbContext probe = database.CreateContext())
                {
                    // A short-lived context decides, before the lock is taken, whether this is the
                    // first import: an empty Files table means it is.
                    isInitialImport = !probe.Files.Any();
                }
                StartupScanTracker.Begin(isInitialImport);
                if (isInitialImport)
                {
                    // On the first import, the contents of every project file and item path are
                    // preloaded before the database lock is taken, and the preload honors
                    // cancellation. The cache is cleared again at each return below.
                    FileContentCache.Preload((projects ?? Enumerable.Empty<UpdateSolutionProject>())
                        .SelectMany(p => new string[] { p.Path }.Concat((p.ProjectItems ?? Enumerable.Empty<IpcProjectItem>()).Select(item => item.FilePath))), cancellationToken);
                }
                long lockStart = Stopwatch.GetTimestamp();
                using (WriteLockScope dbLock = new WriteLockScope(InspectionDatabase.DatabaseLock))
                {
                    // Time spent waiting for the lock is recorded separately from the import's own
                    // work.
                    Interlocked.Add(ref SessionStats.LockWaitTicks, Stopwatch.GetTimestamp() - lockStart);
                    using (PWCIDbContext db = database.CreateContext())
                    {
                        HashSet<string> batchGuids = null;
                        bool exclusionChanged = false;
                        List<(string, string)> renames = new List<(string, string)>();
                        long loadStart = Stopwatch.GetTimestamp();
                        // Full walk: every project and item starts unvisited, so whatever the
                        // message does not mention can be removed later. Every file's IsDirty
                        // becomes null, meaning not yet checked, and every file enters the
                        // FileCache, so GetOrAddFile resolves known paths without a query.
                        if (!isIncremental)
                        {
                            foreach (dbProject project in db.Projects)
                            {
                                project.IsVisited = false;
                            }
                            foreach (dbProjectItem item in db.ProjectItems)
                            {
                                item.IsVisited = false;
                            }
                            foreach (dbFile file in db.Files)
                            {
                                file.IsDirty = null;
                                db.FileCache[file.Path] = file;
                            }
                        }
                        else
                        {
                            // Incremental walk: only projects in the batch start unvisited,
                            // matched by Guid text normalized through Guid.ToString. Other
                            // projects' rows are left as they are, and this import cannot remove
                            // them. A malformed Guid is simply left out of the set.
                            batchGuids = (projects ?? Enumerable.Empty<UpdateSolutionProject>())
                                .Select(p => Guid.TryParse(p.Guid, out Guid parsed) ? parsed.ToString() : null)
                                .Where(s => s != null)
                                .ToHashSet();
                            foreach (dbProject project in db.Projects.Where(p => batchGuids.Contains(p.Guid)))
                            {
                                project.IsVisited = false;
                            }
                            foreach (dbProjectItem item in db.ProjectItems.Include(pi => pi.Project).Where(pi => batchGuids.Contains(pi.Project.Guid)))
                            {
                                item.IsVisited = false;
                            }
                        }
                        Interlocked.Add(ref SessionStats.LoadTicks, Stopwatch.GetTimestamp() - loadStart);

                        long importStart = Stopwatch.GetTimestamp();
                        foreach (UpdateSolutionProject project in projects ?? Enumerable.Empty<UpdateSolutionProject>())
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                break;
                            }
                            try
                            {
                                // An unloaded or excluded project is not imported. Its existing
                                // row, if any, is marked visited and excluded, and its items are
                                // marked visited so cleanup keeps their results. Guid.Parse throws
                                // for a malformed Guid; the per-project catch logs that and moves
                                // to the next project.
                                if (project.IsUnloaded || project.IsExcluded)
                                {
                                    string absentGuid = Guid.Parse(project.Guid).ToString();
                                    dbProject existing = FindProject(db, project.Name, absentGuid);
                                    if (existing != null)
                                    {
                                        existing.IsVisited = true;
                                        if (!string.Equals(existing.Name, project.Name, StringComparison.Ordinal))
                                        {
                                            renames.Add((existing.Name, project.Name));
                                            existing.Name = project.Name;
                                        }
                                        // Only the change into the excluded state is logged. It
                                        // also sets exclusionChanged, which later resets the
                                        // ChangeLog.
                                        if (!existing.IsExcluded)
                                        {
                                            existing.IsExcluded = true;
                                            exclusionChanged = true;
                                            PwServerLog.LogInfo("Solution", !project.IsUnloaded
                                                ? "Project '" + project.Name + "' excluded: results left in database, its items parked (not queued)."
                                                : project.PreserveWhenAbsent
                                                    ? "Project '" + project.Name + "' is no longer in the solution: its results are hidden and its rows kept, so bringing it back costs no reparse."
                                                    : "Project '" + project.Name + "' is no longer in the solution: its results are hidden, and its rows go with the next full walk.");
                                        }
                                        // IsAbsent matters on later walks. An unvisited project
                                        // with IsAbsent set is kept along with its items, while
                                        // one without it is removed.
                                        existing.IsAbsent = project.PreserveWhenAbsent;
                                        foreach (dbProjectItem item in db.ProjectItems.Where(pi => pi.Project.Id == existing.Id))
                                        {
                                            item.IsVisited = true;
                                        }
                                    }
                                    continue;
                                }

                                // configurationIds maps the message's own configuration ids to
                                // database HashId values. Rows are keyed by CalculateHashId, and
                                // Find checks tracked entities before the database, so a HashId
                                // already present, from this project or another, is not added
                                // twice.
                                Dictionary<int, string> configurationIds = new Dictionary<int, string>();
                                foreach (IpcConfiguration ipcConfiguration in project.Configurations ?? Enumerable.Empty<IpcConfiguration>())
                                {
                                    dbConfiguration configuration = new dbConfiguration
                                    {
                                        Name = ipcConfiguration.Name,
                                        SystemIncludeDirs = ipcConfiguration.SystemIncludeDirs,
                                        UserIncludeDirs = ipcConfiguration.UserIncludeDirs,
                                        ForcedIncludes = ipcConfiguration.ForcedIncludes,
                                        Defines = ipcConfiguration.Defines,
                                        PlatformToolset = ipcConfiguration.PlatformToolset,
                                        VSVer = ipcConfiguration.VSVer,
                                        SuppressErrors = ipcConfiguration.SuppressErrors,
                                        EnableWarnings = ipcConfiguration.EnableWarnings,
                                        EnableProfiling = ipcConfiguration.EnableProfiling,
                                        Is64Bit = ipcConfiguration.Is64Bit,
                                        IsManaged = ipcConfiguration.IsManaged,
                                        CompileAsC = ipcConfiguration.CompileAsC,
                                        CppStd = ipcConfiguration.CppStd,
                                        Target = ipcConfiguration.Target,
                                        NoStdInc = ipcConfiguration.NoStdInc,
                                        StdafxH = ipcConfiguration.StdafxH,
                                        UTF8IfNoBom = ipcConfiguration.UTF8IfNoBom,
                                        SourceDirs = ipcConfiguration.SourceDirs,
                                        ExtensionlessFileIsHeader = ipcConfiguration.ExtensionlessFileIsHeader,
                                        ExtHeader = ipcConfiguration.ExtHeader,
                                        AdditionalCompileFlags = ipcConfiguration.AdditionalCompileFlags,
                                        CheckersConfigHashId = checkersHash
                                    };
                                    configuration.HashId = configuration.CalculateHashId();
                                    if (db.Configurations.Find(configuration.HashId) == null)
                                    {
                                        db.Configurations.Add(configuration);
                                    }
                                    configurationIds[ipcConfiguration.Id] = configuration.HashId;
                                }

                                string projectGuid = Guid.Parse(project.Guid).ToString();
                                dbProject current = FindProject(db, project.Name, projectGuid);
                                // The project file is resolved against the solution folder. The
                                // isDirty value true is used only if the row is new.
                                dbFile projectFile = GetOrAddFile(db, project.Path, solutionDir, true);
                                string currentConfigurationId;
                                // A current configuration id that is missing from the map leaves
                                // CurrentConfigurationId null.
                                configurationIds.TryGetValue(project.CurrentConfigurationId, out currentConfigurationId);
                                if (current != null)
                                {
                                    if (!string.Equals(current.Name, project.Name, StringComparison.Ordinal))
                                    {
                                        renames.Add((current.Name, project.Name));
                                    }
                                    current.Name = project.Name;
                                    current.Guid = projectGuid;
                                    current.IsStartupProject = project.IsStartupProject;
                                    current.CurrentConfigurationId = currentConfigurationId;
                                    current.ProjectFile = projectFile;
                                    // A project coming back from exclusion reuses its existing
                                    // rows. exclusionChanged makes the ChangeLog reset after the
                                    // save.
                                    if (current.IsExcluded)
                                    {
                                        current.IsExcluded = false;
                                        exclusionChanged = true;
                                        PwServerLog.LogInfo("Solution", current.IsAbsent
                                            ? "Project '" + project.Name + "' is back in the solution: reusing existing database state; only changed items will be reparsed."
                                            : "Project '" + project.Name + "' re-included: reusing existing database state; only changed items will be reparsed.");
                                    }
                                    current.IsAbsent = false;
                                }
                                else
                                {
                                    current = new dbProject { Name = project.Name, Guid = projectGuid, IsStartupProject = project.IsStartupProject, CurrentConfigurationId = currentConfigurationId, ProjectFile = projectFile };
                                    db.Projects.Add(current);
                                }
                                current.IsVisited = true;
                                // Item paths are resolved against the folder of the project file's
                                // canonical path.
                                string projectDir = Path.GetDirectoryName(projectFile.Path);

                                foreach (IpcProjectItem ipcItem in project.ProjectItems ?? Enumerable.Empty<IpcProjectItem>())
                                {
                                    if (cancellationToken.IsCancellationRequested)
                                    {
                                        break;
                                    }
                                    string configurationId;
                                    // Items whose configuration is unknown or managed are skipped
                                    // and stay unvisited, so cleanup removes their existing rows
                                    // when their project is within this walk's scope.
                                    if (!configurationIds.TryGetValue(ipcItem.ConfigurationId, out configurationId))
                                    {
                                        continue;
                                    }
                                    dbConfiguration itemConfiguration = db.Configurations.Find(configurationId);
                                    if (itemConfiguration == null || itemConfiguration.IsManaged.GetValueOrDefault())
                                    {
                                        continue;
                                    }
                                    dbFile itemFile = GetOrAddFile(db, ipcItem.FilePath, projectDir, true);
                                    // An existing item is matched by name, project and source file
                                    // together. Its dependencies are loaded for the check below.
                                    dbProjectItem item = db.ProjectItems
                                        .Include(pi => pi.File)
                                        .Include(pi => pi.Project)
                                        .Include(pi => pi.Dependencies)
                                        .FirstOrDefault(pi => pi.Name == ipcItem.Name && pi.Project.Id == current.Id && pi.File.Id == itemFile.Id);
                                    if (item != null)
                                    {
                                        item.Name = ipcItem.Name;
                                        // Every item keeps a SourceFile dependency on its own
                                        // file, so dependency checks and dependent lookups also
                                        // see the item's source.
                                        if (!item.Dependencies.Any(d => d.DependsOnFileId == itemFile.Id))
                                        {
                                            item.Dependencies.Add(new dbProjectItemDependency { DependsOnFile = itemFile, DependencyType = ProjectItemDependencyType.SourceFile });
                                        }
                                        // Only a different configuration id marks the item
                                        // ConfigurationChanged and stamps it.
                                        if (item.ConfigurationId != configurationId)
                                        {
                                            item.ConfigurationId = configurationId;
                                            item.DirtyState |= ProjectItemDirtyState.ConfigurationChanged;
                                            ProjectItemChangeTracker.MarkChanged(item);
                                        }
                                    }
                                    else
                                    {
                                        // New items enter with DirtyState New and with their
                                        // SourceFile dependency already attached.
                                        item = new dbProjectItem { Name = ipcItem.Name, Project = current, File = itemFile, ConfigurationId = configurationId, DirtyState = ProjectItemDirtyState.New };
                                        item.Dependencies.Add(new dbProjectItemDependency { DependsOnFile = itemFile, DependencyType = ProjectItemDependencyType.SourceFile });
                                        db.ProjectItems.Add(item);
                                    }
                                    item.IsVisited = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure stops only this project. Edits already made to its
                                // tracked rows stay in the context and are saved with everything
                                // else.
                                PwServerLog.LogWarning("Solution", "Failed to import project '" + project?.Name + "': " + ex.Message);
                            }
                        }
                        // Cancelled during the import loop: the method returns before any
                        // SaveChanges, so nothing from this update is written.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            PwServerLog.LogInfo("Solution", "Solution update abandoned: server is shutting down.");
                            FileContentCache.Clear();
                            return;
                        }
                        Interlocked.Add(ref SessionStats.ImportTicks, Stopwatch.GetTimestamp() - importStart);

                        try
                        {
                            long saveStart = Stopwatch.GetTimestamp();
                            // The first save writes the imported rows, so they have Ids and the
                            // cleanup queries below, which read the database, can see them.
                            db.SaveChanges();
                            Interlocked.Add(ref SessionStats.SaveTicks, Stopwatch.GetTimestamp() - saveStart);
                            // Renames are logged and passed to ChangeLog and SuppressionStore only
                            // after the save succeeds. A failed save skips them and is logged
                            // instead.
                            if (exclusionChanged)
                            {
                                ChangeLog.Reset();
                            }
                            foreach ((string oldName, string newName) in renames)
                            {
                                PwServerLog.LogInfo("Solution", "Project renamed: '" + oldName + "' -> '" + newName + "'. Results and parse state kept.");
                                ChangeLog.AddStringRecord(oldName, newName);
                                SuppressionStore.RenameProject(oldName, newName);
                            }
                        }
                        catch (Exception ex)
                        {
                            PwServerLog.LogError("Solution", string.Format("UpdateSolutionProcess: failed to persist imported solution data: {0}", ex));
                        }

                        Stopwatch cleanupWatch = Stopwatch.StartNew();
                        // Removal looks only at rows tracked by this context. On a full walk that
                        // is every project and item, loaded when their flags were reset. On an
                        // incremental walk the set is narrowed further to the batch's Guids below.
                        List<dbProject> unvisitedProjects = db.Projects.Local.Where(p => !p.IsVisited).ToList();
                        HashSet<int> absentProjectIds = new HashSet<int>(unvisitedProjects.Where(p => p.IsAbsent).Select(p => p.Id));
                        List<dbProject> removedProjects = unvisitedProjects.Where(p => !p.IsAbsent).ToList();
                        if (isIncremental && batchGuids != null)
                        {
                            removedProjects = removedProjects.Where(p => batchGuids.Contains(p.Guid)).ToList();
                        }
                        db.Projects.RemoveRange(removedProjects);
                        // Unvisited items of absent projects are kept along with their projects.
                        List<dbProjectItem> removedItems = db.ProjectItems.Local.Where(pi => !pi.IsVisited && !absentProjectIds.Contains(pi.ProjectId)).ToList();
                        if (isIncremental && batchGuids != null)
                        {
                            removedItems = removedItems.Where(pi => batchGuids.Contains(pi.Project.Guid)).ToList();
                        }
                        db.ProjectItems.RemoveRange(removedItems);
                        int orphanedFileCount = 0;
                        int orphanedConfigurationCount = 0;
                        int orphanedSketchCount = 0;
                        // Orphan cleanup runs only on full walks. Its queries read the database,
                        // where the removals above are not saved yet, so a row still referenced by
                        // a removed item or project is not counted here.
                        if (!isIncremental)
                        {
                            List<dbFile> orphanedFiles = db.Files
                                .Where(f => !db.ProjectItemDependencies.Any(d => d.DependsOnFileId == f.Id)
                                    && !db.ProjectItems.Any(pi => pi.FileId == f.Id)
                                    && !db.Projects.Any(p => p.ProjectFileId == f.Id))
                                .ToList();
                            db.Files.RemoveRange(orphanedFiles);
                            foreach (dbFile file in orphanedFiles)
                            {
                                // Deleted files are removed from the FileCache, so later lookups
                                // in this context do not return a removed row.
                                db.FileCache.Remove(file.Path);
                            }
                            orphanedFileCount = orphanedFiles.Count;
                            List<dbConfiguration> orphanedConfigurations = db.Configurations
                                .Where(c => !db.ProjectItems.Any(pi => pi.ConfigurationId == c.HashId))
                                .ToList();
                            db.Configurations.RemoveRange(orphanedConfigurations);
                            orphanedConfigurationCount = orphanedConfigurations.Count;
                            List<dbParseResultsSketch> orphanedSketches = db.ParseResultsSketches
                                .Where(s => !db.ProjectItems.Any(pi => pi.Id == s.ProjectItemId))
                                .ToList();
                            db.ParseResultsSketches.RemoveRange(orphanedSketches);
                            orphanedSketchCount = orphanedSketches.Count;
                        }
                        // One summary line lists what was removed. With 7 removed projects it
                        // names five of them and adds "+2 more".
                        if (removedProjects.Count + removedItems.Count + orphanedFileCount + orphanedConfigurationCount + orphanedSketchCount > 0)
                        {
                            List<string> removed = new List<string>();
                            if (removedProjects.Count > 0)
                            {
                                List<string> names = removedProjects.Take(5).Select(p => "'" + p.Name + "'").ToList();
                                if (removedProjects.Count > 5)
                                {
                                    names.Add(string.Format("+{0} more", removedProjects.Count - 5));
                                }
                                removed.Add(string.Format("{0} project(s) [{1}]", removedProjects.Count, string.Join(", ", names)));
                            }
                            if (removedItems.Count > 0)
                            {
                                removed.Add(string.Format("{0} project item(s)", removedItems.Count));
                            }
                            if (orphanedFileCount > 0)
                            {
                                removed.Add(string.Format("{0} orphaned file(s)", orphanedFileCount));
                            }
                            if (orphanedConfigurationCount > 0)
                            {
                                removed.Add(string.Format("{0} orphaned configuration(s)", orphanedConfigurationCount));
                            }
                            if (orphanedSketchCount > 0)
                            {
                                removed.Add(string.Format("{0} orphaned parse result(s)", orphanedSketchCount));
                            }
                            PwServerLog.LogInfo("Database", "Cleanup" + (isIncremental ? " [incremental, projects in this batch only]" : "") + ": removed " + string.Join(", ", removed) + ".");
                        }
                        cleanupWatch.Stop();
                        Interlocked.Add(ref SessionStats.DbCleanupMs, cleanupWatch.ElapsedMilliseconds);
                        Interlocked.Increment(ref SessionStats.DbCleanups);
                        SessionStats.StartSession();

                        long dependencyStart = Stopwatch.GetTimestamp();
                        // Items that are clean so far are loaded with their dependencies and
                        // files. AsEnumerable moves the Deleted-state filter into memory, because
                        // EF Core entry state cannot be queried in SQL, so rows removed above are
                        // skipped.
                        List<dbProjectItem> cleanItems = db.ProjectItems
                            .Include(pi => pi.Dependencies)
                            .ThenInclude(d => d.DependsOnFile)
                            .Where(pi => pi.DirtyState == ProjectItemDirtyState.NotDirty)
                            .AsEnumerable()
                            .Where(pi => db.Entry(pi).State != EntityState.Deleted)
                            .ToList();
                        foreach (dbProjectItem item in cleanItems)
                        {
                            // On cancellation the method returns before the second save, so the
                            // removals above are not committed. With acceptAsNew the loop keeps
                            // going despite cancellation.
                            if (cancellationToken.IsCancellationRequested && !acceptAsNew)
                            {
                                PwServerLog.LogInfo("Solution", "Solution update abandoned during the dependency check: server is shutting down. The cleanup logged above was not committed.");
                                FileContentCache.Clear();
                                return;
                            }
                            // An item may already have been marked by propagation from an earlier
                            // item in this loop.
                            if (item.DirtyState != ProjectItemDirtyState.NotDirty)
                            {
                                continue;
                            }
                            // A dependency already known to be dirty, such as a file added in this
                            // import with isDirty true, marks the item without another disk check.
                            if (item.Dependencies.Any(d => d.DependsOnFile.IsDirty.GetValueOrDefault()))
                            {
                                item.DirtyState |= ProjectItemDirtyState.DependencyChanged;
                                ProjectItemChangeTracker.MarkChanged(item);
                                continue;
                            }
                            // A file not yet checked is compared with disk once, and the result is
                            // stored in IsDirty, so later items depending on the same file reuse
                            // it.
                            foreach (dbProjectItemDependency dependency in item.Dependencies)
                            {
                                if (!dependency.DependsOnFile.IsDirty.HasValue)
                                {
                                    Interlocked.Increment(ref SessionStats.DepFileChecks);
                                    ProjectItemDirtyState fileState = dependency.DependsOnFile.CheckFileChanges();
                                    dependency.DependsOnFile.IsDirty = fileState != ProjectItemDirtyState.NotDirty;
                                }
                                // A dirty dependency marks every listed item that depends on that
                                // file, this one included, and then stops checking this item.
                                // Example: A and B both include x.h. When A finds x.h dirty, both
                                // are marked, and B is skipped when its turn comes.
                                if (dependency.DependsOnFile.IsDirty.GetValueOrDefault())
                                {
                                    Interlocked.Increment(ref SessionStats.DepPropagations);
                                    foreach (dbProjectItem dependent in cleanItems.Where(other => other.Dependencies.Any(d => d.DependsOnFileId == dependency.DependsOnFileId)))
                                    {
                                        dependent.DirtyState = dependent.DirtyState | ProjectItemDirtyState.DependencyChanged;
                                        ProjectItemChangeTracker.MarkChanged(dependent);
                                    }
                                    break;
                                }
                            }
                        }
                        Interlocked.Add(ref SessionStats.DepCheckTicks, Stopwatch.GetTimestamp() - dependencyStart);

                        try
                        {
                            long saveStart = Stopwatch.GetTimestamp();
                            // The second save commits the cleanup and the dependency marks
                            // together.
                            db.SaveChanges();
                            Interlocked.Add(ref SessionStats.SaveTicks, Stopwatch.GetTimestamp() - saveStart);
                            if (isInitialImport)
                            {
                                // After an initial import, the empty flag is refreshed from the
                                // saved Files table.
                                PwServerState.Instance.IsDatabaseEmpty = !db.Files.Any();
                            }
                            // Each removed item is recorded in ChangeLog with int.MaxValue as the
                            // second value and its file path. More than 64 removals reset the log
                            // instead.
                            if (removedItems.Count > 0)
                            {
                                if (removedItems.Count > 64)
                                {
                                    ChangeLog.Reset();
                                }
                                else
                                {
                                    foreach (dbProjectItem item in removedItems)
                                    {
                                        ChangeLog.AddIntRecord(item.Id, int.MaxValue, item.File?.Path);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            PwServerLog.LogError("Solution", string.Format("UpdateSolutionProcess: failed to persist imported solution data: {0}", ex));
                        }
                        RefreshProjectCount(db);

                        // Accept-as-new clears ConfigurationChanged and CheckersConfigChanged from
                        // dirty items, so only other reasons queue them. Example: an item with
                        // ConfigurationChanged and FileChanged keeps FileChanged and is still
                        // queued.
                        if (acceptAsNew)
                        {
                            List<dbProjectItem> dirtyItems = db.ProjectItems.Where(pi => pi.DirtyState != ProjectItemDirtyState.NotDirty).ToList();
                            int accepted = 0;
                            foreach (dbProjectItem item in dirtyItems)
                            {
                                if ((item.DirtyState & (ProjectItemDirtyState.ConfigurationChanged | ProjectItemDirtyState.CheckersConfigChanged)) != 0)
                                {
                                    item.DirtyState &= ~(ProjectItemDirtyState.ConfigurationChanged | ProjectItemDirtyState.CheckersConfigChanged);
                                    accepted++;
                                }
                            }
                            // The save runs whenever dirty items were loaded, whether or not any
                            // flags were cleared.
                            if (dirtyItems.Count > 0)
                            {
                                db.SaveChanges();
                            }
                            PwServerLog.LogInfo("Solution", string.Format("Accept-as-new (no reparse): accepted config/checker change on {0} item(s); other dirt still queued.", accepted));
                        }
                        long queueStart = Stopwatch.GetTimestamp();
                        string reasons;
                        // Queueing runs last, once the database holds the final dirty states, and
                        // it returns a summary of the reasons.
                        int queuedCount = QueueDirtyItems(db, out reasons);
                        Interlocked.Add(ref SessionStats.QueueDirtyTicks, Stopwatch.GetTimestamp() - queueStart);

                        totalWatch.Stop();
                        string reasonText = string.IsNullOrEmpty(reasons) ? "" : " (" + reasons + ")";
                        PwServerLog.LogInfo("Solution", string.Format("Solution update processed{0}: {1} project(s), {2} item(s) queued{3}, in {4} ms.", isIncremental ? " [incremental]" : "", projects?.Count ?? 0, queuedCount, reasonText, totalWatch.ElapsedMilliseconds));
                        FileContentCache.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Applies the answer to a parked fan-out question. Answers 1 and 2 are remembered per file
        /// in FileStateRegistry. Answer 1 does nothing more, leaving the items dirty; answer 2
        /// clears their DependencyChanged flag. Any other answer reparses now by queuing idle,
        /// dirty items of non-excluded projects at Top priority. A question with no stored impact
        /// or no items returns at once.
        /// </summary>
        public static void AnswerFanOutQuestion(int questionId, int answer)
        {
            HeaderImpact impact = HeaderImpactCache.TakeById(questionId);
            if (impact == null || impact.ItemIds == null || impact.ItemIds.Count == 0)
            {
                return;
            }
            if (answer == 1 || answer == 2)
            {
                // The log text names answer 1 as reparse on save and answer 2 as ignore.
                FileStateRegistry.SetState(impact.FileIds, answer);
                PwServerLog.LogInfo("Dependency", string.Format("Fan-out question #{0}: remembering '{1}' for file id(s) {2}.", questionId, answer == 1 ? "reparse on save" : "ignore", string.Join(", ", impact.FileIds ?? new List<int>())));
            }
            if (answer == 1)
            {
                return;
            }
            InspectionDatabase database = TaskQueue.GetInstance()?.database;
            if (database == null)
            {
                return;
            }
            Stopwatch watch = Stopwatch.StartNew();
            long queuedCount = 0L;
            try
            {
                using (WriteLockScope dbLock = new WriteLockScope(InspectionDatabase.DatabaseLock))
                {
                    using (PWCIDbContext db = database.CreateContext())
                    {
                        // ItemIds holds the ids of the affected project items recorded when
                        // the question was parked.
                        List<int> itemIds = impact.ItemIds;
                        List<dbProjectItem> items = db.ProjectItems
                            .Include(pi => pi.File)
                            .Include(pi => pi.Project)
                            .ThenInclude(p => p.ProjectFile)
                            .Where(pi => itemIds.Contains(pi.Id))
                            .ToList();
                        if (answer == 2)
                        {
                            foreach (dbProjectItem item in items)
                            {
                                item.DirtyState &= ~ProjectItemDirtyState.DependencyChanged;
                            }
                            db.SaveChanges();
                            PwServerLog.LogInfo("Dependency", string.Format("Fan-out question #{0} ignored: cleared dependency dirt on {1} item(s).", questionId, items.Count));
                            return;
                        }
                        List<dbProjectItem> toQueue = items
                            .Where(pi => pi.ProcessingState == ProjectItemProcessingState.None && pi.DirtyState != ProjectItemDirtyState.NotDirty && !(pi.Project?.IsExcluded ?? false))
                            .ToList();
                        // Each item's dirty state is captured as its reason before being cleared,
                        // because the task needs that reason after the row reads NotDirty.
                        List<(dbProjectItem Item, ProjectItemDirtyState Reason)> queue = toQueue.Select(pi => (Item: pi, Reason: pi.DirtyState)).ToList();
                        foreach (dbProjectItem item in toQueue)
                        {
                            item.ProcessingState = ProjectItemProcessingState.Queued;
                            item.DirtyState = ProjectItemDirtyState.NotDirty;
                        }
                        // The Queued state is saved before any task is enqueued.
                        db.SaveChanges();
                        foreach ((dbProjectItem item, ProjectItemDirtyState reason) in queue)
                        {
                            TaskQueue.GetInstance().Enqueue(new ProjectItemTask(item, reason), TaskQueue.TaskPriority.Top);
                        }
                        queuedCount = queue.Count;
                        PwServerLog.LogInfo("Dependency", string.Format("Fan-out question #{0} reparse-now: queued {1} item(s) ({2}).", questionId, queue.Count, ProjectItemTask.SummarizeDirtyReasons(queue.Select(entry => entry.Reason))));
                    }
                }
            }
            finally
            {
                // Stats are recorded in the finally block, so the early return after an ignore
                // answer is counted too.
                watch.Stop();
                Interlocked.Increment(ref SessionStats.FanoutAnswers);
                Interlocked.Add(ref SessionStats.FanoutMs, watch.ElapsedMilliseconds);
                Interlocked.Add(ref SessionStats.FanoutQueuedItems, queuedCount);
                SessionStats.StartSession();
            }
        }

        /// <summary>
        /// Queues every idle, dirty item of a non-excluded project at Normal priority, returns how
        /// many were queued, and puts a summary of reasons in reasons. Items whose state is exactly
        /// ParseFailed are left alone. Startup-project items come first, then the rest by Id. Rows
        /// are set Queued and NotDirty and saved before the tasks are enqueued, and each task
        /// carries the item's earlier dirty state.
        /// </summary>
        private static int QueueDirtyItems(PWCIDbContext db, out string reasons)
        {
            reasons = "";
            List<dbProjectItem> items = db.ProjectItems
                .Where(pi => pi.DirtyState != ProjectItemDirtyState.NotDirty && pi.DirtyState != ProjectItemDirtyState.ParseFailed && pi.ProcessingState == ProjectItemProcessingState.None && !pi.Project.IsExcluded)
                .Include(pi => pi.File)
                .Include(pi => pi.Project)
                .ThenInclude(p => p.ProjectFile)
                .OrderByDescending(pi => pi.Project.IsStartupProject)
                .ThenBy(pi => pi.Id)
                .ToList();
            if (items.Count == 0)
            {
                return 0;
            }
            List<(dbProjectItem Item, ProjectItemDirtyState Reason)> queue = items.Select(pi => (Item: pi, Reason: pi.DirtyState)).ToList();
            foreach (dbProjectItem item in items)
            {
                item.ProcessingState = ProjectItemProcessingState.Queued;
                item.DirtyState = ProjectItemDirtyState.NotDirty;
            }
            db.SaveChanges();
            foreach ((dbProjectItem item, ProjectItemDirtyState reason) in queue)
            {
                PwServerLog.LogDetail("Queue", string.Format("queued item {0} ({1}) reason={2}", item.Id, item.File?.OriginalFileName ?? item.File?.Path, reason));
                TaskQueue.GetInstance().Enqueue(new ProjectItemTask(item, reason), TaskQueue.TaskPriority.Normal);
            }
            reasons = ProjectItemTask.SummarizeDirtyReasons(queue.Select(entry => entry.Reason));
            return queue.Count;
        }

        /// <summary>
        /// Reacts to files saved in the editor. A file last parsed from a buffer needs a reparse
        /// only when the saved content hash differs from the hash of the buffer that was parsed.
        /// Any other file needs one when CheckFileChanges reports a change. The changed files then
        /// go to MarkDependentsDirtyAndQueue at Top priority as a save. Empty or untracked paths
        /// are skipped.
        /// </summary>
        public static void OnFilesSaved(List<string> paths)
        {
            if (paths == null || paths.Count == 0)
            {
                return;
            }
            InspectionDatabase database = TaskQueue.GetInstance()?.database;
            if (database == null)
            {
                return;
            }
            Stopwatch watch = Stopwatch.StartNew();
            long dependentCount = 0L;
            long passCount = 0L;
            using (WriteLockScope dbLock = new WriteLockScope(InspectionDatabase.DatabaseLock))
            {
                using (PWCIDbContext db = database.CreateContext())
                {
                    HashSet<int> changedFileIds = new HashSet<int>();
                    foreach (string path in paths)
                    {
                        if (string.IsNullOrEmpty(path))
                        {
                            continue;
                        }
                        string canonicalPath = GetCanonicalPath(path, null);
                        dbFile file = db.Files.FirstOrDefault(f => f.Path == canonicalPath);
                        if (file == null)
                        {
                            continue;
                        }
                        // The buffer flag and parsed hash are read before CheckFileChanges runs,
                        // while Sha256Hash is compared after it.
                        bool parsedFromBuffer = file.ParsedFromBuffer;
                        string parsedSha = file.ParsedContentSha;
                        ProjectItemDirtyState fileState = file.CheckFileChanges();
                        if (parsedFromBuffer)
                        {
                            // Example: a buffer parsed with hash H is saved unchanged, so disk
                            // also gives H. The flag is cleared and no reparse is queued.
                            if (parsedSha != null && parsedSha == file.Sha256Hash)
                            {
                                file.ParsedFromBuffer = false;
                                PwServerLog.LogInfo("Solution", "Save matched last-parsed buffer; reparse skipped for " + (file.OriginalFileName ?? file.Path));
                            }
                            else
                            {
                                PwServerLog.LogInfo("Solution", "Save did not match last-parsed buffer (" + (parsedSha == null ? "no buffer hash" : "content differs") + "); reparsing " + (file.OriginalFileName ?? file.Path));
                                file.ParsedFromBuffer = false;
                                changedFileIds.Add(file.Id);
                            }
                        }
                        else if (fileState != ProjectItemDirtyState.NotDirty)
                        {
                            changedFileIds.Add(file.Id);
                        }
                    }
                    // File changes are saved here, because the dependency walk returns without
                    // saving when no file changed.
                    db.SaveChanges();
                    (long, long) result = MarkDependentsDirtyAndQueue(db, changedFileIds, TaskQueue.TaskPriority.Top, true, false);
                    dependentCount = result.Item1;
                    passCount = result.Item2;
                }
            }
            watch.Stop();
            Interlocked.Add(ref SessionStats.FileSaveTriggerMs, watch.ElapsedMilliseconds);
            Interlocked.Increment(ref SessionStats.FileSaveTriggers);
            Interlocked.Add(ref SessionStats.DependentFiles, dependentCount);
            Interlocked.Add(ref SessionStats.DepPasses, passCount);
            SessionStats.StartSession();
            // The startup scan is interrupted only when the save affected at least one item.
            if (dependentCount > 0L)
            {
                PwServerLog.LogInfo("Solution", string.Format("Save of {0} file(s) affected {1} dependent item(s).", paths.Count, dependentCount));
                StartupScanTracker.Interrupt("file saved");
            }
        }

        /// <summary>
        /// Reparses the files the user asked for. Each tracked path yields the items that compile
        /// it or, if none do, the items with a direct dependency on it, and the dictionary keeps
        /// one entry per item. Busy items get FileChanged so the request is not lost; idle items
        /// are queued at Top priority. Items of excluded projects are skipped.
        /// </summary>
        public static void RequestReparse(List<string> paths)
        {
            if (paths == null || paths.Count == 0)
            {
                return;
            }
            InspectionDatabase database = TaskQueue.GetInstance()?.database;
            if (database == null)
            {
                return;
            }
            int queuedCount = 0;
            Stopwatch watch = Stopwatch.StartNew();
            using (WriteLockScope dbLock = new WriteLockScope(InspectionDatabase.DatabaseLock))
            {
                using (PWCIDbContext db = database.CreateContext())
                {
                    Dictionary<int, dbProjectItem> requested = new Dictionary<int, dbProjectItem>();
                    foreach (string path in paths)
                    {
                        if (string.IsNullOrEmpty(path))
                        {
                            continue;
                        }
                        string canonicalPath = GetCanonicalPath(path, null);
                        dbFile file = db.Files.FirstOrDefault(f => f.Path == canonicalPath);
                        if (file == null)
                        {
                            PwServerLog.LogInfo("Solution", "Reparse requested for an untracked file: " + path);
                            continue;
                        }
                        List<dbProjectItem> matches = ProjectItemsWithIncludes(db).Where(pi => pi.FileId == file.Id).ToList();
                        if (matches.Count == 0)
                        {
                            matches = ProjectItemsWithIncludes(db)
                                .Where(pi => db.ProjectItemDependencies.Any(d => d.ProjectItemId == pi.Id && d.DependsOnFileId == file.Id))
                                .ToList();
                            PwServerLog.LogInfo("Solution", string.Format("{0} is not a translation unit; reparsing the {1} item(s) that include it.", file.OriginalFileName ?? file.Path, matches.Count));
                        }
                        foreach (dbProjectItem item in matches)
                        {
                            requested[item.Id] = item;
                        }
                    }
                    List<dbProjectItem> toQueue = new List<dbProjectItem>();
                    foreach (dbProjectItem item in requested.Values)
                    {
                        if (item.Project?.IsExcluded ?? false)
                        {
                            continue;
                        }
                        if (item.ProcessingState != ProjectItemProcessingState.None)
                        {
                            item.DirtyState |= ProjectItemDirtyState.FileChanged;
                            ProjectItemChangeTracker.MarkChanged(item);
                        }
                        else
                        {
                            item.ProcessingState = ProjectItemProcessingState.Queued;
                            item.DirtyState = ProjectItemDirtyState.NotDirty;
                            toQueue.Add(item);
                        }
                    }
                    // States are saved before any task is enqueued.
                    db.SaveChanges();
                    foreach (dbProjectItem item in toQueue)
                    {
                        TaskQueue.GetInstance().Enqueue(new ProjectItemTask(item, ProjectItemDirtyState.FileChanged), TaskQueue.TaskPriority.Top);
                    }
                    queuedCount = toQueue.Count;
                }
            }
            watch.Stop();
            Interlocked.Add(ref SessionStats.ManualReparseMs, watch.ElapsedMilliseconds);
            Interlocked.Increment(ref SessionStats.ManualReparses);
            // QueuedFiles counts every requested path, including untracked ones.
            Interlocked.Add(ref SessionStats.QueuedFiles, paths.Count);
            Interlocked.Add(ref SessionStats.QueuedItems, queuedCount);
            SessionStats.StartSession();
            PwServerLog.LogInfo("Solution", string.Format("Reparse requested for {0} file(s): queued {1} item(s).", paths.Count, queuedCount));
            if (queuedCount > 0)
            {
                StartupScanTracker.Interrupt("reparse requested");
            }
        }

        /// <summary>
        /// Item query with the file, project and project file loaded, shared by both lookups in
        /// RequestReparse.
        /// </summary>
        private static IQueryable<dbProjectItem> ProjectItemsWithIncludes(PWCIDbContext db)
        {
            return db.ProjectItems
                .Include(pi => pi.File)
                .Include(pi => pi.Project)
                .ThenInclude(p => p.ProjectFile);
        }

        /// <summary>
        /// Applies the editor's unsaved buffers. Without a database, the call retries once through
        /// a High-priority task and is dropped on the second try. Entries with a path and content
        /// are canonicalized. ValueCache.ApplyBatch stores them under a sequence number, rejects
        /// batches that are not newer, and returns the affected paths. For those paths the file
        /// rows decide what to reparse. MarkDependentsDirtyAndQueue then runs with isSave false, so
        /// the fan-out policy may defer or ask.
        /// </summary>
        public static void UpdateEditorBuffers(UpdateBuffers message, int attempt = 0)
        {
            InspectionDatabase database = TaskQueue.GetInstance()?.database;
            if (database == null)
            {
                if (attempt == 0)
                {
                    PwServerLog.LogInfo("Solution", "UpdateBuffers deferred: repository not ready, re-queued after bootstrap.");
                    TaskQueue.GetInstance()?.Enqueue(new CancellableActionTask("BufferUpdate (deferred)", () => UpdateEditorBuffers(message, attempt + 1), null, null), TaskQueue.TaskPriority.High);
                    return;
                }
                PwServerLog.LogInfo("Solution", "UpdateBuffers dropped: repository still not ready after deferral.");
                return;
            }
            List<(string, string, string)> buffers = new List<(string, string, string)>();
            // Expected disk hashes per canonical path. A path that appears twice keeps the last
            // entry's value.
            Dictionary<string, string> expectedShas = new Dictionary<string, string>();
            if (message?.Buffers != null)
            {
                foreach (BufferEntry entry in message.Buffers)
                {
                    if (entry != null && !string.IsNullOrEmpty(entry.FilePath) && entry.Content != null)
                    {
                        string canonicalPath = GetCanonicalPath(entry.FilePath, null);
                        buffers.Add((canonicalPath, entry.Content, entry.ExpectedDiskSha));
                        expectedShas[canonicalPath] = entry.ExpectedDiskSha;
                    }
                }
            }
            PwServerLog.LogInfo("Solution", string.Format("UpdateBuffers received: {0} buffer(s), {1} raw entries.", buffers.Count, message?.Buffers?.Count ?? 0));
            Stopwatch watch = Stopwatch.StartNew();
            long dependentCount = 0L;
            long passCount = 0L;
            // ValueCache.SyncRoot is held across the database work, so one batch finishes marking
            // before the next one is applied.
            lock (ValueCache.SyncRoot)
            {
                bool isStale;
                HashSet<string> affectedPaths = ValueCache.ApplyBatch(buffers, message?.Seq ?? 0L, out isStale);
                if (isStale)
                {
                    PwServerLog.LogInfo("Solution", string.Format("UpdateBuffers dropped: seq {0} is not newer than the applied set.", message?.Seq ?? 0L));
                    return;
                }
                if (affectedPaths.Count == 0)
                {
                    PwServerLog.LogInfo("Solution", "UpdateBuffers: no affected files (identical to previous set).");
                    return;
                }
                using (WriteLockScope dbLock = new WriteLockScope(InspectionDatabase.DatabaseLock))
                {
                    using (PWCIDbContext db = database.CreateContext())
                    {
                        HashSet<int> changedFileIds = new HashSet<int>();
                        bool filesModified = false;
                        foreach (string path in affectedPaths)
                        {
                            dbFile file = db.Files.FirstOrDefault(f => f.Path == path);
                            string expectedSha;
                            if (file == null)
                            {
                                PwServerLog.LogDetail("Solution", "UpdateBuffers: " + path + " is not tracked by any project item.");
                            }
                            else if (expectedShas.TryGetValue(path, out expectedSha))
                            {
                                // A path still in the batch is queued unless its expected hash
                                // equals ParsedContentSha, and a null expected hash always queues.
                                // Example: parsed hash H with expected hash H leaves the file
                                // alone.
                                if (expectedSha == null || file.ParsedContentSha != expectedSha)
                                {
                                    PwServerLog.LogDetail("Solution", "UpdateBuffers: " + (file.OriginalFileName ?? path) + " queued (sha " + (expectedSha == null ? "null" : expectedSha) + " != parsed " + (file.ParsedContentSha ?? "null") + ").");
                                    changedFileIds.Add(file.Id);
                                }
                                else
                                {
                                    PwServerLog.LogDetail("Solution", "UpdateBuffers: " + (file.OriginalFileName ?? path) + " unchanged (sha matches).");
                                }
                            }
                            else if (file.ParsedFromBuffer)
                            {
                                // A tracked path not in this batch whose last parse used a buffer
                                // is rechecked on disk. It is queued if the disk hash differs from
                                // the parsed one; otherwise its buffer flag is cleared.
                                file.CheckFileChanges();
                                filesModified = true;
                                if (file.ParsedContentSha != file.Sha256Hash)
                                {
                                    changedFileIds.Add(file.Id);
                                }
                                else
                                {
                                    file.ParsedFromBuffer = false;
                                }
                            }
                        }
                        // A save is needed here only for rows changed by disk checks. Marked items
                        // are saved by the dependency walk.
                        if (filesModified)
                        {
                            db.SaveChanges();
                        }
                        (long, long) result = MarkDependentsDirtyAndQueue(db, changedFileIds, TaskQueue.TaskPriority.Top, false, false);
                        dependentCount = result.Item1;
                        passCount = result.Item2;
                        PwServerLog.LogInfo("Solution", string.Format("Editor buffers updated: {0} file(s) changed/removed, {1} item(s) affected.", affectedPaths.Count, dependentCount));
                    }
                }
            }
            watch.Stop();
            Interlocked.Add(ref SessionStats.BufferUpdateMs, watch.ElapsedMilliseconds);
            Interlocked.Increment(ref SessionStats.BufferUpdates);
            Interlocked.Add(ref SessionStats.BufferDependentFiles, dependentCount);
            Interlocked.Add(ref SessionStats.BufferDepPasses, passCount);
            SessionStats.StartSession();
            if (dependentCount > 0L)
            {
                StartupScanTracker.Interrupt("editor buffer edited");
            }
        }

        /// <summary>
        /// Marks every item reached from the changed files as dirty, queues them, and returns the
        /// affected item count and the number of passes. Each pass finds items whose own file or a
        /// direct dependency is in the frontier, and each newly reached item's own file joins the
        /// next frontier. Example: x.h changes and item A, whose file is a.h, includes it, so pass
        /// 1 marks A and pass 2 looks for items that include a.h.
        /// </summary>
        private static (long, long) MarkDependentsDirtyAndQueue(PWCIDbContext db, HashSet<int> changedFileIds, TaskQueue.TaskPriority priority, bool isSave = true, bool skipFanOutCheck = false)
        {
            if (changedFileIds == null || changedFileIds.Count == 0)
            {
                return (0L, 0L);
            }
            string idList = string.Join(", ", changedFileIds);
            PwServerLog.LogDetail("Dependency", "MarkDependentsDirtyAndQueue: changed file id(s) = " + idList + ".");
            long passes = 0L;
            // seenFileIds keeps a file from being walked twice and affectedIds keeps an item from
            // being marked twice, so include cycles still end.
            HashSet<int> seenFileIds = new HashSet<int>(changedFileIds);
            List<int> frontier = new List<int>(changedFileIds);
            HashSet<int> affectedIds = new HashSet<int>();
            List<dbProjectItem> affectedItems = new List<dbProjectItem>();
            while (frontier.Count > 0)
            {
                passes++;
                List<int> nextFrontier = new List<int>();
                List<dbProjectItem> found = db.ProjectItems
                    .Include(pi => pi.File)
                    .Include(pi => pi.Project)
                    .ThenInclude(p => p.ProjectFile)
                    .Where(pi => (pi.FileId.HasValue && frontier.Contains(pi.FileId.Value))
                        || db.ProjectItemDependencies.Any(d => d.ProjectItemId == pi.Id && frontier.Contains(d.DependsOnFileId)))
                    .ToList();
                foreach (dbProjectItem item in found)
                {
                    if (!affectedIds.Add(item.Id))
                    {
                        continue;
                    }
                    affectedItems.Add(item);
                    // FileChanged is used only when the item's own file is one of the original
                    // changes. Everything reached through includes gets DependencyChanged.
                    bool fileChanged = item.FileId.HasValue && changedFileIds.Contains(item.FileId.Value);
                    item.DirtyState |= fileChanged ? ProjectItemDirtyState.FileChanged : ProjectItemDirtyState.DependencyChanged;
                    ProjectItemChangeTracker.MarkChanged(item);
                    PwServerLog.LogDetail("Dependency", string.Format("item {0} ({1}) dirty: {2}", item.Id, item.File?.OriginalFileName ?? item.File?.Path, fileChanged ? "file changed" : "dependency changed"));
                    if (item.FileId.HasValue && seenFileIds.Add(item.FileId.Value))
                    {
                        nextFrontier.Add(item.FileId.Value);
                    }
                }
                frontier = nextFrontier;
            }

            PwServerState state = PwServerState.Instance;
            int threshold, policy;
            using (ReadLockScope readLock = state.AcquireReadLock())
            {
                // A threshold of 0 or less turns the fan-out check off. Policy 1 queues, 2
                // defers, 3 asks, and any other value defers unless this is a save.
                threshold = state.FanoutThreshold;
                policy = state.FanoutPolicy;
            }
            // The fan-out check applies only above a positive threshold, and only when the caller
            // did not ask to skip it.
            if (!skipFanOutCheck && threshold > 0 && affectedIds.Count > threshold)
            {
                bool ignoreAll = false;
                bool deferQueueing;
                // For the ask policy, remembered states for the changed files are counted.
                // ignoreAll holds when every changed file is remembered as Stale.
                if (policy == 3)
                {
                    int answered = 0;
                    int ignored = 0;
                    foreach (int fileId in changedFileIds)
                    {
                        int remembered = FileStateRegistry.GetState(fileId);
                        if (remembered != FileStateRegistry.Clean)
                        {
                            answered++;
                        }
                        if (remembered == FileStateRegistry.Stale)
                        {
                            ignored++;
                        }
                    }
                    ignoreAll = ignored == changedFileIds.Count;
                    bool allAnswered = answered == changedFileIds.Count;
                    // On a save with every file answered, ClearQueued is called for the changed
                    // files.
                    if (allAnswered && isSave)
                    {
                        FileStateRegistry.ClearQueued(changedFileIds);
                    }
                    // An edit that is not a save, with some file unanswered, parks a question. The
                    // dirty marks are saved first so AnswerFanOutQuestion finds the items still
                    // dirty, and nothing is queued now.
                    if (!allAnswered && !isSave)
                    {
                        if (affectedIds.Count > 0)
                        {
                            db.SaveChanges();
                        }
                        string question = string.Format("A header change affects {0} file{1}. The answer is remembered for this header.", affectedIds.Count, affectedIds.Count == 1 ? "" : "s");
                        int questionId = HeaderImpactCache.Remember(affectedIds.Count, question, affectedIds.ToList(), changedFileIds.ToList());
                        Interlocked.Increment(ref SessionStats.FanoutRaised);
                        SessionStats.StartSession();
                        PwServerLog.LogInfo("Dependency", string.Format("Fan-out {0} > threshold {1}: policy=Ask -> parked question #{2}.", affectedIds.Count, threshold, questionId));
                        return (affectedIds.Count, passes);
                    }
                    if (allAnswered)
                    {
                        PwServerLog.LogInfo("Dependency", string.Format("Fan-out {0} > threshold {1}: policy=Ask, not re-asking - remembered answers for file id(s) {2} ({3} of {4} ignored, isSave={5}).", affectedIds.Count, threshold, string.Join(", ", changedFileIds), ignored, changedFileIds.Count, isSave));
                    }
                }
                // The ask policy also reaches the default branch. There a save is queued unless
                // every file was ignored, while a buffer edit is deferred. Example: for a buffer
                // edit where all files are answered but not all ignored, the items stay dirty and
                // nothing is queued.
                switch (policy)
                {
                    case 1:
                        deferQueueing = false;
                        break;
                    case 2:
                        deferQueueing = true;
                        break;
                    default:
                        deferQueueing = ignoreAll || !isSave;
                        break;
                }
                if (deferQueueing)
                {
                    if (ignoreAll)
                    {
                        // Ignoring clears only DependencyChanged, so items whose own file changed
                        // stay dirty.
                        foreach (dbProjectItem item in affectedItems)
                        {
                            item.DirtyState &= ~ProjectItemDirtyState.DependencyChanged;
                        }
                    }
                    PwServerLog.LogInfo("Dependency", string.Format("Fan-out {0} > threshold {1} (policy={2}, isSave={3}): {4}, not queuing now.", affectedIds.Count, threshold, policy, isSave, ignoreAll ? "ignored (dependency dirt cleared)" : "leaving items dirty"));
                    if (affectedIds.Count > 0)
                    {
                        db.SaveChanges();
                    }
                    return (affectedIds.Count, passes);
                }
            }

            // Only idle items of non-excluded projects are queued. Busy items keep their dirty
            // marks.
            List<dbProjectItem> toQueue = affectedItems
                .Where(pi => pi.ProcessingState == ProjectItemProcessingState.None && !(pi.Project?.IsExcluded ?? false))
                .ToList();
            List<(dbProjectItem Item, ProjectItemDirtyState Reason)> queue = toQueue.Select(pi => (Item: pi, Reason: pi.DirtyState)).ToList();
            foreach (dbProjectItem item in toQueue)
            {
                item.ProcessingState = ProjectItemProcessingState.Queued;
                item.DirtyState = ProjectItemDirtyState.NotDirty;
            }
            // Marks and the Queued state are saved before any task is enqueued. With no affected
            // items there is nothing to save.
            if (affectedIds.Count > 0)
            {
                db.SaveChanges();
            }
            foreach ((dbProjectItem item, ProjectItemDirtyState reason) in queue)
            {
                PwServerLog.LogDetail("Queue", string.Format("queued item {0} ({1}) pri={2} reason={3}", item.Id, item.File?.OriginalFileName ?? item.File?.Path, priority, reason));
                TaskQueue.GetInstance().Enqueue(new ProjectItemTask(item, reason), priority);
            }
            if (queue.Count > 0)
            {
                PwServerLog.LogInfo("Queue", string.Format("Queued {0} item(s) for reparse at {1} priority: {2}.", queue.Count, priority, ProjectItemTask.SummarizeDirtyReasons(queue.Select(entry => entry.Reason))));
            }
            return (affectedIds.Count, passes);
        }
    }
}
