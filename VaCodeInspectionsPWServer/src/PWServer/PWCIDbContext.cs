using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Sqlite.Infrastructure.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using TelvoVan.VaCodeInspections.IPC.Messages;

namespace TelvoVan.VaCodeInspections.PWServer
{
    /// <summary>
    /// EF Core context bound to one SQLite file path. Besides the entity sets, it owns the
    /// schema-version table and the numbered migration steps. The file-level backup, export and
    /// checkpoint helpers are static, so they work on a path without needing a context instance.
    /// </summary>
    internal class PWCIDbContext : DbContext
    {
        /// <summary>
        /// Copied once, when the type initialises, from the shared IPC constant
        /// PWServer.DbFileName.
        /// </summary>
        public static readonly string dbName = TelvoVan.VaCodeInspections.IPC.Messages.PWServer.DbFileName;
        private readonly string _databasePath;

        // Maximum number of backup slots kept, set through SetMaxBackups().
        // Backup files sit beside the database: the newest is <name>.backup<ext>,
        // older slots get increasing numbers (<name>.backup.2<ext>, <name>.backup.3<ext>).
        private static volatile int _maxBackups = 5;
        /// <summary>
        /// Upper clamp for SetMaxBackups; each kept slot is another full copy of the database file
        /// beside it.
        /// </summary>
        private const int MAX_BACKUPS_LIMIT = 100;

        /// <summary>
        /// Computed once when the type initialises; a null or empty value makes
        /// BuildConnectionString leave the Password keyword out.
        /// </summary>
        private static readonly string _encryptionKey = ResolveEncryptionKey();

        /// <summary>
        /// Lowest stored version MigrateSchema can start from; EnsureMigrated sends anything below
        /// it to RecreateDatabase instead.
        /// </summary>
        private const int BASE_SCHEMA_VERSION = 1;
        /// <summary>
        /// Version stamped into __SchemaVersion for new databases and the target of every
        /// migration. Raising it needs a matching case in ApplyMigration, since the migration loop
        /// visits every number up to it and the default case throws. The raw StatsSessions DDL in
        /// EnsureRequiredTablesExist also lists the columns of this version.
        /// </summary>
        private const int CURRENT_SCHEMA_VERSION = 22;
        /// <summary>
        /// Uses ordinal, case-sensitive string comparison, so the keys 'A.cpp' and 'a.cpp' land in
        /// separate entries.
        /// </summary>
        public Dictionary<string, dbFile> FileCache { get; } = new Dictionary<string, dbFile>(StringComparer.Ordinal);

        // Intercepts every opened connection - the pooled ones too - so the SQLite PRAGMAs apply
        // to all of them, not just the migration one.
        private class SqliteConnectionInterceptor : DbConnectionInterceptor
        {
            public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
            {
                ConfigureSqliteConnection(connection);
                base.ConnectionOpened(connection, eventData);
            }

            public override System.Threading.Tasks.Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, System.Threading.CancellationToken cancellationToken = default)
            {
                ConfigureSqliteConnection(connection);
                return base.ConnectionOpenedAsync(connection, eventData, cancellationToken);
            }

            /// <summary>
            /// foreign_keys, busy_timeout, synchronous, temp_store, cache_size and mmap_size last
            /// only for the connection they are set on, so they must be reissued on every open.
            /// journal_mode=WAL is stored in the database file once set.
            /// </summary>
            private static void ConfigureSqliteConnection(DbConnection connection)
            {
                using (DbCommand pragma = connection.CreateCommand())
                {
                    // busy_timeout is in milliseconds, so 30000 means 30 s of retrying on a locked
                    // database. A negative cache_size is in KiB, so -64000 is about 62.5 MiB of
                    // page cache. mmap_size is in bytes, so 268435456 is 256 MiB.
                    pragma.CommandText = @"PRAGMA foreign_keys=ON;
										PRAGMA journal_mode=WAL;
										PRAGMA busy_timeout=30000;
										PRAGMA synchronous=NORMAL;
										PRAGMA temp_store=MEMORY;
										PRAGMA cache_size=-64000;
										PRAGMA mmap_size=268435456;";
                    // All seven statements run through this one command; an exception from any of
                    // them propagates to the code that triggered the open.
                    pragma.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Only the path is stored; OnConfiguring builds the actual connection string from it when
        /// EF first needs options.
        /// </summary>
        public PWCIDbContext(string databasePath) => _databasePath = databasePath;

        /// <summary>
        /// Read without locking; the field is volatile, so a value set by SetMaxBackups on another
        /// thread is seen here.
        /// </summary>
        public static int MaxBackups => _maxBackups;

        /// <summary>
        /// Clamps the requested count into 0..MAX_BACKUPS_LIMIT: -3 becomes 0, which turns backups
        /// off, and 250 becomes 100.
        /// </summary>
        public static void SetMaxBackups(int n)
        {
            if (n < 0) n = 0;
            if (n > MAX_BACKUPS_LIMIT) n = MAX_BACKUPS_LIMIT;
            _maxBackups = n;
        }

        // Backup slot i as a file name: slot 1 is <name>.backup<ext>,
        // older slots get the slot number (<name>.backup.2<ext>, <name>.backup.3<ext>)
        private static string BackupSlot(string databasePath, int i) => Path.Combine(
            Path.GetDirectoryName(databasePath),
            Path.GetFileNameWithoutExtension(databasePath)
            + ".backup" + (i > 1 ? "." + i.ToString() : "")
            + Path.GetExtension(databasePath));

        // Copies the database file (checkpointing the WAL first so the copy alone holds a
        // consistent picture) into the slot consecutive backups rotate through.  Gated by
        // _maxBackups.  Returns the path of the backup written - null when backing up is
        // disabled, the database is brand new, or the backup failed.
        public static string BackupDatabase(string databasePath)
        {
            // Local shorthand so the rotation reads as slot numbers. For a database 'pw.db',
            // BackupSlot gives 'pw.backup.db' for slot 1 and 'pw.backup.3.db' for slot 3, in the
            // same directory.
            string backupSlot(int i) => BackupSlot(databasePath, i);

            if (!File.Exists(databasePath))
                return null; // a brand-new database has nothing worth backing up
            // The volatile field is read once, so the deletion, the shift loop and the log message
            // all use the same count even if SetMaxBackups runs meanwhile.
            int maxBackups = _maxBackups;
            if (maxBackups <= 0)
                return null; // backups disabled

            try
            {
                // Without the checkpoint, recently committed pages may still sit in the -wal file,
                // and copying only the main file would miss them. A failed checkpoint is only
                // traced, so the copy still goes ahead.
                CheckpointWal(databasePath);

                // rotate: drop the oldest, shift each backup one slot older, newest becomes slot 1
                if (File.Exists(backupSlot(maxBackups)))
                    File.Delete(backupSlot(maxBackups));
                // Walks from the second-oldest slot downward, so every destination has just been
                // emptied. With 3 slots, slot 3 is deleted, 2 moves to 3, then 1 moves to 2,
                // leaving slot 1 free for the new copy. Missing slots are skipped, so gaps in the
                // sequence do no harm. Slots numbered above the current count are not touched.
                for (int i = maxBackups - 1; i >= 1; i--)
                {
                    string slot = backupSlot(i);
                    if (File.Exists(slot))
                        File.Move(slot, backupSlot(i + 1));
                }
                // Overwrite is allowed, though after the shift slot 1 is normally already gone.
                File.Copy(databasePath, backupSlot(1), true);
                PwServerLog.LogInfo("Database", $"Database backed up to '{Path.GetFileName(backupSlot(1))}' ({maxBackups} slot(s) kept).");
                // Only this path returns a file name; every early exit and the failure path return
                // null.
                return backupSlot(1);
            }
            catch (Exception ex)
            {
                // Any I/O error in the checkpoint, the rotation or the copy lands here. Rotation
                // moves already made stay made, so the older slots can end up shifted with no new
                // slot 1.
                PwServerLog.LogWarning("Database", "Database backup failed (continuing without backup): " + ex.Message);
                return null;
            }
        }

        // Writes a standalone, openable copy of the database file to targetPath, checkpointing
        // the WAL first so the copy holds a consistent, complete picture.  Independent of
        // _maxBackups - exporting is an explicit request, not automatic rotation.
        public static bool ExportDatabase(string databasePath, string targetPath)
        {
            // A missing source or a blank target returns false without touching anything; unlike
            // BackupDatabase, this ignores _maxBackups.
            if (!File.Exists(databasePath) || string.IsNullOrWhiteSpace(targetPath))
                return false;

            try
            {
                CheckpointWal(databasePath);
                // A bare file name yields an empty directory part; then no directory is created
                // and the copy goes to the process's current directory.
                string targetDir = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(targetDir))
                    Directory.CreateDirectory(targetDir);
                // An existing file at targetPath is overwritten.
                File.Copy(databasePath, targetPath, true);
                return true;
            }
            catch (Exception ex)
            {
                PwServerLog.LogWarning("Database", $"Export to '{targetPath}' failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Instance shortcut for the static checkpoint on this context's own path; it still opens a
        /// separate connection rather than using the context's one.
        /// </summary>
        public void CheckpointWal()
        {
            CheckpointWal(_databasePath);
        }

        // Folds the WAL into the main database file so a plain file copy of the database holds
        // the complete, consistent picture.  Opens a connection of its own.
        public static void CheckpointWal(string databasePath)
        {
            // Any failure is traced and swallowed, so callers never see an exception from here and
            // cannot tell whether the checkpoint happened.
            try
            {
                using (SqliteConnection conn = new SqliteConnection(BuildConnectionString(databasePath)))
                {
                    conn.Open();
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        // TRUNCATE writes every WAL frame back into the main file and then resets
                        // the -wal file to zero bytes.
                        cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("[Database] WAL checkpoint failed: " + ex.Message);
            }
        }

        // No at-rest encryption password is configured, so the database stays unencrypted.
        private static string ResolveEncryptionKey()
        {
            return null;
        }

        // One place assembling the SQLite connection string, so CheckpointWal() and
        // OnConfiguring() never drift apart on open mode, cache mode or encryption key.
        private static string BuildConnectionString(string databasePath)
        {
            // ReadWriteCreate creates the file if it is absent. A private cache gives each
            // connection its own page cache instead of sharing one between connections to the same
            // file.
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Private
            };

            // Skipped for null or empty, so the resulting string then carries no Password keyword
            // at all.
            if (!string.IsNullOrEmpty(_encryptionKey))
                builder.Password = _encryptionKey;

            return builder.ToString();
        }

        /// <summary>
        /// Runs when EF first needs options for this context.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // If options were already supplied before this runs, they are kept as they are, and
            // neither the SQLite provider nor the interceptor is added here. CommandTimeout(30) is
            // in seconds and applies to commands EF issues.
            if (!optionsBuilder.IsConfigured)
            {
                // The PRAGMAs for every pooled connection (foreign keys, WAL, busy timeout,
                // cache and mmap sizes) are applied by the SqliteConnectionInterceptor.
                optionsBuilder.UseSqlite(BuildConnectionString(_databasePath), options =>
                    options.CommandTimeout(30))
                .AddInterceptors(new SqliteConnectionInterceptor());
            }
        }

        // Opens the connection unless it is open already.
        public static void EnsureOpened(DbConnection connection)
        {
            // A null connection is ignored; any state other than Open, Closed included, leads to
            // Open().
            if (connection != null && connection.State != ConnectionState.Open)
                connection.Open();
        }

        /// <summary>
        /// Chooses between doing nothing, a step-by-step upgrade and a full recreate, based on the
        /// stored version. For example, v9 runs steps 10 through 22 in one transaction and then
        /// vacuums because 9 is below 11. v15 runs steps 16 to 22 with no vacuum, and v22 returns
        /// at once.
        /// </summary>
        public void EnsureMigrated()
        {
            // GetSchemaVersion stamps a database that has no version table as current, and also
            // reports current when it cannot read the table, so in both cases no migration runs.
            int cs = GetSchemaVersion();

            // Also returns for a stored version higher than this code knows, leaving that schema
            // untouched.
            if (cs >= CURRENT_SCHEMA_VERSION)
                return;

            // a schema older than the oldest migration step is dropped and recreated instead
            if (cs < BASE_SCHEMA_VERSION)
            {
                RecreateDatabase(cs);
                return;
            }

            // If any step fails, this throws InvalidOperationException after the rollback, so the
            // vacuum below is skipped and the stored version is unchanged. The vacuum runs only
            // when step 11, which drops the old debug text columns, was among the steps applied.
            MigrateSchema(cs, CURRENT_SCHEMA_VERSION);

            // a freshly upgraded database can carry a lot of now-unused pages - reclaim the
            // file space once
            if (cs < 11)
                Vacuum();
        }

        // An unrecoverably old database is emptied and recreated at CURRENT_SCHEMA_VERSION:
        // every table dropped, then re-created from the current model.  A full scan rebuilds
        // inspection results and statistics.
        private void RecreateDatabase(int fromVersion)
        {
            // drop with the foreign keys off, and turn them back on afterwards
            DbConnection connection = GetDbConnection();
            // SQLite ignores a foreign_keys change made while a transaction is open, so
            // enforcement is switched off before BeginTransaction. With it off, the tables can be
            // dropped in any order without referencing rows blocking a drop or cascading.
            SetForeignKeys(connection, false);
            try
            {
                // All drops share one transaction. Either every table goes, or the rollback
                // restores them and the exception continues upward after the finally block has
                // re-enabled foreign keys.
                using (DbTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        List<string> tableNames = new List<string>();
                        using (DbCommand list = connection.CreateCommand())
                        {
                            list.Transaction = transaction;
                            // Lists every user table, __SchemaVersion included; names beginning
                            // with sqlite_ are SQLite's own internal tables and are left alone.
                            list.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'";
                            using (DbDataReader r = list.ExecuteReader())
                                while (r.Read())
                                    tableNames.Add(r.GetString(0));
                        }

                        using (DbCommand drop = connection.CreateCommand())
                        {
                            drop.Transaction = transaction;
                            foreach (string name in tableNames)
                            {
                                // Each name is wrapped in double quotes with any inner quote
                                // doubled, so a name my"tab is sent as "my""tab" and reaches
                                // SQLite as one identifier.
                                drop.CommandText = $"DROP TABLE IF EXISTS \"{name.Replace("\"", "\"\"")}\";";
                                drop.ExecuteNonQuery();
                            }
                        }

                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
            finally
            {
                // Runs whether or not the drops succeeded, restoring the foreign_keys setting the
                // interceptor establishes.
                SetForeignKeys(connection, true);
            }

            // Creates every table, index and foreign key of the current EF model in the now-empty
            // file; __SchemaVersion is not part of the model, so it is not created here.
            Database.GetService<IRelationalDatabaseCreator>().CreateTables();
            GetSchemaVersion(); // recreates __SchemaVersion at CURRENT_SCHEMA_VERSION
            Vacuum(); // reclaim the emptied file's space

            // Only the existence of slot 1 is checked, not when it was written; the notice's
            // wording depends on that check alone.
            string path = BackupSlot(_databasePath, 1);
            string backupNotice = File.Exists(path)
                ? "The database as it was is in the startup backup '" + Path.GetFileName(path) + "'."
                : "No backup copy of it was found.";
            PwServerLog.LogWarning("Database",
                $"Database schema v{fromVersion} is older than the oldest migration step this version " +
                $"carries (v{BASE_SCHEMA_VERSION}), so it could not be upgraded. It was emptied and recreated at " +
                $"v{CURRENT_SCHEMA_VERSION}; inspection results and statistics history are rebuilt by a full scan. " + backupNotice);
        }

        private static void SetForeignKeys(DbConnection connection, bool on)
        {
            using (DbCommand cmd = connection.CreateCommand())
            {
                // Only takes effect outside a transaction, which is why RecreateDatabase calls it
                // before BeginTransaction and in the finally after the transaction is disposed.
                cmd.CommandText = on ? "PRAGMA foreign_keys=ON;" : "PRAGMA foreign_keys=OFF;";
                cmd.ExecuteNonQuery();
            }
        }

        // Reclaims the free pages a migration's dropped columns/tables left behind so the file
        // actually shrinks.  Best-effort: a failure (e.g. another connection holding the database
        // open) is logged and ignored - the migration itself has already committed.
        private void Vacuum()
        {
            try
            {
                // VACUUM cannot run inside a transaction, so EnsureMigrated and RecreateDatabase
                // call this only after their work has committed. It rewrites the whole file, so on
                // a large database it takes time proportional to the file size.
                using (DbCommand command = GetDbConnection().CreateCommand())
                {
                    command.CommandText = "VACUUM;";
                    command.ExecuteNonQuery();
                    PwServerLog.LogInfo("Database", "Database vacuumed after the schema migration.");
                }
            }
            catch (Exception ex)
            {
                PwServerLog.LogWarning("Database", "VACUUM after the schema migration failed (harmless, the file just stays its old size): " + ex.Message);
            }
        }

        // Hands back the EF context's own connection, opened if need be.
        public DbConnection GetDbConnection()
        {
            // Database.GetDbConnection returns the connection EF manages for this context. Once
            // opened here, EF leaves it open across later operations instead of closing it after
            // each one, so the raw commands in this class and EF queries share it.
            DbConnection connection = Database.GetDbConnection();
            EnsureOpened(connection);
            return connection;
        }

        /// <summary>
        /// Reads the single row of __SchemaVersion. A database without that table, whether brand
        /// new or not, gets the table created, stamped with CURRENT_SCHEMA_VERSION and reported as
        /// that version.
        /// </summary>
        private int GetSchemaVersion()
        {
            try
            {
                using (DbCommand command = GetDbConnection().CreateCommand())
                {
                    command.CommandText = @"
					SELECT name FROM sqlite_master 
					WHERE type='table' AND name='__SchemaVersion'";

                    // ExecuteScalar returns null when the sqlite_master lookup finds no row, which
                    // is the absent-table case.
                    if (command.ExecuteScalar() == null)
                    {
                        // Create and initialize version
                        command.CommandText = $@"
						CREATE TABLE __SchemaVersion (
							Version INTEGER NOT NULL
						);
						INSERT INTO __SchemaVersion (Version) VALUES ({CURRENT_SCHEMA_VERSION});";
                        command.ExecuteNonQuery();
                        return CURRENT_SCHEMA_VERSION;
                    }

                    // LIMIT 1 reads only the first row; Convert.ToInt32 narrows SQLite's 64-bit
                    // integer to int.
                    command.CommandText = "SELECT Version FROM __SchemaVersion LIMIT 1";
                    return Convert.ToInt32(command.ExecuteScalar());
                }
            }
            catch (Exception ex)
            {
                // Any failure, for example a locked or damaged file, is reported as the current
                // version, so EnsureMigrated then returns without migrating.
                PwServerLog.LogWarning("Database", $"Could not read schema version, assuming current (v{CURRENT_SCHEMA_VERSION}): {ex.Message}");
                return CURRENT_SCHEMA_VERSION;
            }
        }

        /// <summary>
        /// Runs every step from fromVersion+1 through toVersion, plus the version update, inside
        /// one transaction. For 20 to 22, the loop calls ApplyMigration with 21 and then with 22.
        /// </summary>
        private void MigrateSchema(int fromVersion, int toVersion)
        {
            DbConnection connection = GetDbConnection();

            // Microsoft.Data.Sqlite requires each command run while this transaction is open to
            // carry it in its Transaction property; ApplyMigration and the update below both set
            // it.
            using (DbTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    PwServerLog.LogInfo("Database", $"Migrating database schema v{fromVersion} -> v{toVersion}...");

                    // Apply the step to each intermediate version up to the target.
                    for (int v = fromVersion; v < toVersion; v++)
                    {
                        Trace.TraceInformation($"[Database] applying schema migration step v{v + 1}");
                        ApplyMigration(connection, transaction, v + 1);
                    }

                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // There is no WHERE clause, so every row is updated; the table holds the
                        // one row GetSchemaVersion inserted.
                        command.CommandText = "UPDATE __SchemaVersion SET Version = @version";
                        command.Parameters.Add(new SqliteParameter("@version", toVersion));
                        command.ExecuteNonQuery();
                    }
                    transaction.Commit();
                    PwServerLog.LogSuccess("Database", $"Database schema migrated to v{toVersion}.");
                }
                catch (Exception ex)
                {
                    // SQLite rolls back schema changes too, so a failed step leaves the tables and
                    // the stored version as they were at fromVersion. The original exception is
                    // kept as the inner exception of the one thrown below.
                    transaction.Rollback();
                    PwServerLog.LogError("Database", $"Schema migration v{fromVersion} -> v{toVersion} failed (rolled back): {ex}");
                    throw new InvalidOperationException($"Failed to migrate database from version {fromVersion} to {toVersion}", ex);
                }
            }
        }

        /// <summary>
        /// Creates Log and StatsSessions with raw SQL only when they are missing; an existing table
        /// is left as it is, even if its columns differ. The StatsSessions column list matches the
        /// shape after step 22, so a table created here already has every column the migration
        /// steps add.
        /// </summary>
        public void EnsureRequiredTablesExist()
        {
            using (DbCommand command = GetDbConnection().CreateCommand())
            {
                // Time is an INTEGER because the model stores dbLogEntry.Time as UTC ticks through
                // the DateTimeOffset converter.
                command.CommandText = @"
				CREATE TABLE IF NOT EXISTS Log (
					Id        INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
					Time      INTEGER NOT NULL,
					Component TEXT,
					Level     TEXT,
					Message   TEXT
				);
				CREATE TABLE IF NOT EXISTS StatsSessions (
					Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
					SessionStart INTEGER NOT NULL,
					SessionEnd INTEGER,
					AddedTasksCnt INTEGER NOT NULL DEFAULT 0,
					RunTasksCnt INTEGER NOT NULL DEFAULT 0,
					RunTasks_ms INTEGER NOT NULL DEFAULT 0,
					RunTasksNormalPri_ms INTEGER NOT NULL DEFAULT 0,
					RunTasksLowPri_ms INTEGER NOT NULL DEFAULT 0,
					RunTasksLowToNormalPriCnt INTEGER NOT NULL DEFAULT 0,
					RunTasksExceptionsCnt INTEGER NOT NULL DEFAULT 0,
					QueueSlotsBusy_ms INTEGER NOT NULL DEFAULT 0,
					QueueSlotsCap_ms INTEGER NOT NULL DEFAULT 0,
					SolutionUpdateCnt INTEGER NOT NULL DEFAULT 0,
					SolutionUpdate_ms INTEGER NOT NULL DEFAULT 0,
					SolutionUpdateQueueDirty_ms INTEGER NOT NULL DEFAULT 0,
					SolutionUpdateLockWait_ms INTEGER NOT NULL DEFAULT 0,
					SolutionUpdateLoad_ms INTEGER NOT NULL DEFAULT 0,
					SolutionUpdateImport_ms INTEGER NOT NULL DEFAULT 0,
					SolutionUpdateSave_ms INTEGER NOT NULL DEFAULT 0,
					SolutionUpdateDepCheck_ms INTEGER NOT NULL DEFAULT 0,
					SolutionUpdateDepFileChecks INTEGER NOT NULL DEFAULT 0,
					SolutionUpdateDepPropagations INTEGER NOT NULL DEFAULT 0,
					GetOrAddFileCnt INTEGER NOT NULL DEFAULT 0,
					GetOrAddFileCached INTEGER NOT NULL DEFAULT 0,
					GetOrAddFileQueried INTEGER NOT NULL DEFAULT 0,
					GetOrAddFile_ms INTEGER NOT NULL DEFAULT 0,
					ClangTidyParseCnt INTEGER NOT NULL DEFAULT 0,
					ClangTidyParse_ms INTEGER NOT NULL DEFAULT 0,
					ClangTidyChildStart_ms INTEGER NOT NULL DEFAULT 0,
					ClangTidyChildSetup_ms INTEGER NOT NULL DEFAULT 0,
					ClangTidyChildParse_ms INTEGER NOT NULL DEFAULT 0,
					ClangTidyChildStop_ms INTEGER NOT NULL DEFAULT 0,
					ClangTidyChildSpawn_ms INTEGER NOT NULL DEFAULT 0,
					ClangTidyChildAcquire_ms INTEGER NOT NULL DEFAULT 0,
					ClangTidyParserDestroy_ms INTEGER NOT NULL DEFAULT 0,
					ClangTidyClaimCleanup_ms INTEGER NOT NULL DEFAULT 0,
					ClangTidyStopInstance_ms INTEGER NOT NULL DEFAULT 0,
					ClangTidyWaitExit_ms INTEGER NOT NULL DEFAULT 0,
					ClangTidyDeleteTemp_ms INTEGER NOT NULL DEFAULT 0,
					ClangTidyResultStoreCnt INTEGER NOT NULL DEFAULT 0,
					ClangTidyResultStore_ms INTEGER NOT NULL DEFAULT 0,
					DebugCompressCnt INTEGER NOT NULL DEFAULT 0,
					DebugCompress_ms INTEGER NOT NULL DEFAULT 0,
					DebugCompressBytesIn INTEGER NOT NULL DEFAULT 0,
					DebugCompressBytesOut INTEGER NOT NULL DEFAULT 0,
					ClangTidyParseExceptionsCnt INTEGER NOT NULL DEFAULT 0,
					ParseTaskOverheadCnt INTEGER NOT NULL DEFAULT 0,
					ParseTaskOverhead_ms INTEGER NOT NULL DEFAULT 0,
					IncludeDepsUpdateCnt INTEGER NOT NULL DEFAULT 0,
					IncludeDepsUpdate_ms INTEGER NOT NULL DEFAULT 0,
					IncludeDepsHold_ms INTEGER NOT NULL DEFAULT 0,
					IncludeDepsLoad_ms INTEGER NOT NULL DEFAULT 0,
					IncludeDepsScan_ms INTEGER NOT NULL DEFAULT 0,
					IncludeDepsSave_ms INTEGER NOT NULL DEFAULT 0,
					IncludeDepsScanStatCnt INTEGER NOT NULL DEFAULT 0,
					IncludeDepsScanSkipCnt INTEGER NOT NULL DEFAULT 0,
					DbWriteLockWaitCnt INTEGER NOT NULL DEFAULT 0,
					DbWriteLockWait_ms INTEGER NOT NULL DEFAULT 0,
					DbWriteLockHeld_ms INTEGER NOT NULL DEFAULT 0,
					ClangTidyStoreHold_ms INTEGER NOT NULL DEFAULT 0,
					ClangTidyStoreDelete_ms INTEGER NOT NULL DEFAULT 0,
					ClangTidyStoreSave_ms INTEGER NOT NULL DEFAULT 0,
					BufferProvenanceHold_ms INTEGER NOT NULL DEFAULT 0,
					ParseTaskOverheadHold_ms INTEGER NOT NULL DEFAULT 0,
					PrewarmCnt INTEGER NOT NULL DEFAULT 0,
					PrewarmFilesCnt INTEGER NOT NULL DEFAULT 0,
					Prewarm_ms INTEGER NOT NULL DEFAULT 0,
					DatabaseUpdateCnt INTEGER NOT NULL DEFAULT 0,
					DatabaseUpdate_ms INTEGER NOT NULL DEFAULT 0,
					DatabaseCleanupCnt INTEGER NOT NULL DEFAULT 0,
					DatabaseCleanup_ms INTEGER NOT NULL DEFAULT 0,
					SolutionWalkCnt INTEGER NOT NULL DEFAULT 0,
					SolutionWalk_ms INTEGER NOT NULL DEFAULT 0,
					SolutionWalkCollectFiles_ms INTEGER NOT NULL DEFAULT 0,
					SolutionWalkBuildConfigs_ms INTEGER NOT NULL DEFAULT 0,
					SolutionWalkCfgCalls INTEGER NOT NULL DEFAULT 0,
					SolutionWalkCfgCacheHits INTEGER NOT NULL DEFAULT 0,
					SolutionWalkProjectCfg_ms INTEGER NOT NULL DEFAULT 0,
					SolutionWalkFileCfg_ms INTEGER NOT NULL DEFAULT 0,
					SolutionWalkFileProps_ms INTEGER NOT NULL DEFAULT 0,
					SolutionWalkSanitizeCalls INTEGER NOT NULL DEFAULT 0,
					SolutionWalkSanitizeCacheHits INTEGER NOT NULL DEFAULT 0,
					SolutionWalkSanitize_ms INTEGER NOT NULL DEFAULT 0,
					SolutionWalkDirStats INTEGER NOT NULL DEFAULT 0,
					SolutionWalkDirStatsSkipped INTEGER NOT NULL DEFAULT 0,
					SolutionWalkMakefileLoad_ms INTEGER NOT NULL DEFAULT 0,
					SolutionWalkMakefileSettings_ms INTEGER NOT NULL DEFAULT 0,
					SolutionWalkAppendIncludes_ms INTEGER NOT NULL DEFAULT 0,
					SolutionWalkItemsVisited INTEGER NOT NULL DEFAULT 0,
					SolutionWalkItemsCollected INTEGER NOT NULL DEFAULT 0,
					SolutionWalkItemEnum_ms INTEGER NOT NULL DEFAULT 0,
					SolutionWalkItemProbe_ms INTEGER NOT NULL DEFAULT 0,
					FileSaveTriggerCnt INTEGER NOT NULL DEFAULT 0,
					FileSaveTrigger_ms INTEGER NOT NULL DEFAULT 0,
					FileSaveTriggerDependentFilesCnt INTEGER NOT NULL DEFAULT 0,
					FileSaveTriggerDependencyPassesCnt INTEGER NOT NULL DEFAULT 0,
					ManualReparseCnt INTEGER NOT NULL DEFAULT 0,
					ManualReparse_ms INTEGER NOT NULL DEFAULT 0,
					ManualReparseFilesCnt INTEGER NOT NULL DEFAULT 0,
					ManualReparseQueuedItemsCnt INTEGER NOT NULL DEFAULT 0,
					BufferUpdateCnt INTEGER NOT NULL DEFAULT 0,
					BufferUpdate_ms INTEGER NOT NULL DEFAULT 0,
					BufferUpdateDependentFilesCnt INTEGER NOT NULL DEFAULT 0,
					BufferUpdateDependencyPassesCnt INTEGER NOT NULL DEFAULT 0,
					FanoutRaisedCnt INTEGER NOT NULL DEFAULT 0,
					FanoutAnswerCnt INTEGER NOT NULL DEFAULT 0,
					FanoutAnswer_ms INTEGER NOT NULL DEFAULT 0,
					FanoutQueuedItemsCnt INTEGER NOT NULL DEFAULT 0,
					AppliedFixesCnt INTEGER NOT NULL DEFAULT 0,
					ApplyFixesCnt INTEGER NOT NULL DEFAULT 0,
					EditorLinkProbesCnt INTEGER NOT NULL DEFAULT 0,
					EditorLinkProbesUnchangedCnt INTEGER NOT NULL DEFAULT 0,
					EditorLinkFullRefetchCnt INTEGER NOT NULL DEFAULT 0,
					EditorLinkFetchesCnt INTEGER NOT NULL DEFAULT 0,
					EditorLinkFetchesUnchangedCnt INTEGER NOT NULL DEFAULT 0
				);
				CREATE INDEX IF NOT EXISTS IX_StatsSessions_SessionStart ON StatsSessions (SessionStart);
				CREATE INDEX IF NOT EXISTS IX_StatsSessions_SessionEnd ON StatsSessions (SessionEnd);
			";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Entity sets EF maps onto tables; their keys, indexes and delete rules are set in
        /// OnModelCreating.
        /// </summary>
        public DbSet<dbVar> Vars { get; set; }
        public DbSet<dbLogEntry> Log { get; set; }
        public DbSet<dbProject> Projects { get; set; }
        public DbSet<dbFile> Files { get; set; }
        public DbSet<dbProjectItemDependency> ProjectItemDependencies { get; set; }
        public DbSet<dbConfiguration> Configurations { get; set; }
        public DbSet<dbProjectItem> ProjectItems { get; set; }
        public DbSet<dbParseResultsSketch> ParseResultsSketches { get; set; }
        public DbSet<dbFix> Fixes { get; set; }
        public DbSet<dbStatsSession> StatsSessions { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // Stores DateTimeOffset as UTC ticks in an INTEGER column. Reading back gives offset
            // zero, so 10:00 +02:00 comes back as 08:00 +00:00, the same instant, and sorting by
            // the column follows time order.
            ValueConverter<DateTimeOffset, long> dateTimeOffsetConverter = new ValueConverter<DateTimeOffset, long>(
            v => v.UtcTicks,
            v => new DateTimeOffset(v, TimeSpan.Zero));

            // Same mapping for nullable values, with null passed straight through in both
            // directions.
            ValueConverter<DateTimeOffset?, long?> nullableDateTimeOffsetConverter = new ValueConverter<DateTimeOffset?, long?>(
            v => v.HasValue ? (long?)v.Value.UtcTicks : null,
            v => v.HasValue ? (DateTimeOffset?)new DateTimeOffset(v.Value, TimeSpan.Zero) : null);

            // --- dbVar ---
            modelBuilder.Entity<dbVar>(entity =>
            {
                // The string Key is the primary key, so each key can exist only once.
                entity.HasKey(e => e.Key);
                entity.Property(e => e.Key).IsRequired();
                entity.Property(e => e.Value);
            });

            // --- dbLogEntry ---
            modelBuilder.Entity<dbLogEntry>(entity =>
            {
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Id).ValueGeneratedOnAdd().IsRequired();
                entity.Property(e => e.Time).HasConversion(dateTimeOffsetConverter);
            });

            // --- dbProject ---
            modelBuilder.Entity<dbProject>(entity =>
            {
                // Besides the Id key, ProjectFileId carries a unique index, so two project rows
                // cannot share the same value.
                entity.HasKey(e => e.Id);
                // The project file must be unique as well.
                entity.HasIndex(e => e.ProjectFileId).IsUnique();
            });

            // --- dbFile ---
            modelBuilder.Entity<dbFile>(entity =>
            {
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Id).ValueGeneratedOnAdd().IsRequired();
                // An alternate key on Path makes the path unique across rows and lets other
                // entities reference it like a key; EF does not allow changing it on a tracked
                // entity.
                entity.HasAlternateKey(e => e.Path);
                entity.Property(e => e.Path).IsRequired();
                entity.HasIndex(e => e.LastModified); 
                entity.Property(e => e.LastModified).HasConversion(nullableDateTimeOffsetConverter);
            });

            // --- dbProjectItemDependency ---
            modelBuilder.Entity<dbProjectItemDependency>(entity =>
            {
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Id).ValueGeneratedOnAdd().IsRequired();

                // Deleting a project item, or the file it depends on, also deletes the dependency
                // rows, both in EF's change tracker and through ON DELETE CASCADE in the created
                // schema.
                entity.HasOne(e => e.ProjectItem)
                      .WithMany(pi => pi.Dependencies)
                      .HasForeignKey(e => e.ProjectItemId)
                      .OnDelete(DeleteBehavior.Cascade);

                entity.HasOne(e => e.DependsOnFile)
                      .WithMany(f => f.DependentProjectItems)
                      .HasForeignKey(e => e.DependsOnFileId)
                      .OnDelete(DeleteBehavior.Cascade);

                // Stored as the enum's integer value, so renumbering the enum's members would
                // change the meaning of rows already stored.
                entity.Property(e => e.DependencyType)
                      .HasConversion<int>()
                      .IsRequired();

                entity.HasIndex(e => e.ProjectItemId);
                entity.HasIndex(e => e.DependsOnFileId);
            });

            // --- dbConfiguration ---
            modelBuilder.Entity<dbConfiguration>(entity =>
            {
                // HashId alone identifies a configuration row.
                entity.HasKey(e => e.HashId);
                entity.Property(e => e.HashId).IsRequired();
            });

            // --- dbProjectItem ---
            modelBuilder.Entity<dbProjectItem>(entity =>
            {
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Id).ValueGeneratedOnAdd().IsRequired();
                // Both state enums are stored as integers, with the same rule about renumbering as
                // DependencyType.
                entity.Property(e => e.DirtyState).HasConversion<int>();
                entity.Property(e => e.ProcessingState).HasConversion<int>();

                // Removing a project removes its items, and through the items' own cascade rules
                // their dependencies, result sketches and fixes.
                entity.HasOne(e => e.Project)
                    .WithMany(p => p.ProjectItems)
                    .HasForeignKey(e => e.ProjectId)
                    .OnDelete(DeleteBehavior.Cascade);

                // SetNull: deleting the file row keeps the project item but clears its FileId.
                entity.HasOne(e => e.File)
                    .WithMany()
                    .HasForeignKey(e => e.FileId)
                    .OnDelete(DeleteBehavior.SetNull);

                // Same for configurations: removing one clears ConfigurationId on its items
                // instead of deleting them.
                entity.HasOne(e => e.Configuration)
                    .WithMany()
                    .HasForeignKey(e => e.ConfigurationId)
                    .OnDelete(DeleteBehavior.SetNull);

                entity.HasIndex(e => e.FileId);
                entity.HasIndex(e => e.ProjectId);
                entity.HasIndex(e => e.DirtyState);
                entity.HasIndex(e => e.ProcessingState);
            });

            // --- dbParseResultsSketch ---
            modelBuilder.Entity<dbParseResultsSketch>(entity =>
            {
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Id).ValueGeneratedOnAdd().IsRequired();

                entity.HasOne(e => e.ProjectItem)
                    .WithMany()
                    .HasForeignKey(e => e.ProjectItemId)
                    .OnDelete(DeleteBehavior.Cascade);

                // The sketch-to-fixes relationship is configured here and again from dbFix below;
                // both describe the same foreign key and must keep the same cascade rule.
                entity.HasMany(e => e.Fixes)
                    .WithOne(f => f.ParseResultsSketch)
                    .HasForeignKey(f => f.ParseResultsSketchId)
                    .OnDelete(DeleteBehavior.Cascade);

                entity.HasIndex(e => e.ProjectItemId);

                entity.Property(e => e.StartTime).HasConversion(nullableDateTimeOffsetConverter);
                entity.Property(e => e.EndTime).HasConversion(nullableDateTimeOffsetConverter);
            });

            // --- dbFix ---
            modelBuilder.Entity<dbFix>(entity =>
            {
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Id).ValueGeneratedOnAdd().IsRequired();

                entity.HasOne(e => e.ParseResultsSketch)
                    .WithMany(s => s.Fixes)
                    .HasForeignKey(e => e.ParseResultsSketchId)
                    .OnDelete(DeleteBehavior.Cascade);

                // A fix also hangs directly off a project item, so deleting the item removes it
                // even apart from the cascade through the sketch.
                entity.HasOne(e => e.ProjectItem)
                    .WithMany()
                    .HasForeignKey(e => e.ProjectItemId)
                    .OnDelete(DeleteBehavior.Cascade);

                // Deleting the file keeps the fix and only clears its FileId.
                entity.HasOne(e => e.File)
                    .WithMany()
                    .HasForeignKey(e => e.FileId)
                    .OnDelete(DeleteBehavior.SetNull);

                entity.HasIndex(e => e.CheckName);
                entity.HasIndex(e => e.FileId);
                entity.HasIndex(e => e.ParseResultsSketchId);
                entity.HasIndex(e => e.ProjectItemId);
            });

            // --- dbStatsSession ---
            modelBuilder.Entity<dbStatsSession>(entity =>
            {
                // Matches the table EnsureRequiredTablesExist can create, including both indexes,
                // whose names there follow EF's IX_<table>_<column> pattern.
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Id).ValueGeneratedOnAdd().IsRequired();
                entity.HasIndex(e => e.SessionStart);
                entity.HasIndex(e => e.SessionEnd);
            });
        }

		/// <summary>
		/// Executes the DDL for exactly one schema step on the caller's connection and transaction.
		/// The cases are listed out of numeric order, but the switch picks by value, so placement
		/// does not matter. A step number without a case reaches the default and throws, which
		/// rolls back the whole migration in MigrateSchema.
		/// </summary>
		private void ApplyMigration(DbConnection connection, DbTransaction transaction, int targetVersion)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                // One command object is reused for every statement in a step, so the transaction
                // only needs to be attached once.
                command.Transaction = transaction;

                switch (targetVersion)
                {
                // Migration to v2: Add prewarm timing statistics
                case 2:
                    // SQLite accepts ADD COLUMN with NOT NULL only when a non-null default is
                    // given; DEFAULT 0 also fills every existing row with zero.
                    command.CommandText = "ALTER TABLE StatsSessions ADD COLUMN PrewarmCnt INTEGER NOT NULL DEFAULT 0;";
                    command.ExecuteNonQuery();
                    command.CommandText = "ALTER TABLE StatsSessions ADD COLUMN PrewarmFilesCnt INTEGER NOT NULL DEFAULT 0;";
                    command.ExecuteNonQuery();
                    command.CommandText = "ALTER TABLE StatsSessions ADD COLUMN Prewarm_ms INTEGER NOT NULL DEFAULT 0;";
                    command.ExecuteNonQuery();
                    break;

                // Migration to v3: Add exclude flag for projects
                case 3:
                    // Existing projects get IsExcluded = 0; unlike most steps, this one does not
                    // check first that the table exists.
                    command.CommandText = "ALTER TABLE Projects ADD COLUMN IsExcluded INTEGER NOT NULL DEFAULT 0;";
                    command.ExecuteNonQuery();
                    break;

                // Migration to v4: Add fix-outcome counters to the per-session stats
                case 4:
                    // Most StatsSessions steps look the table up first and skip their statements
                    // when it is absent. The version is still raised afterwards, so the step
                    // counts as done either way.
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='StatsSessions'";
                    if (command.ExecuteScalar() != null)
                    {
                        command.CommandText = "ALTER TABLE StatsSessions ADD COLUMN AppliedFixesCnt INTEGER NOT NULL DEFAULT 0;";
                        command.ExecuteNonQuery();
                        command.CommandText = "ALTER TABLE StatsSessions ADD COLUMN ApplyFixesCnt INTEGER NOT NULL DEFAULT 0;";
                        command.ExecuteNonQuery();
                    }
                    break;

                // Migration to v5: Add on-demand re-parse counters to the per-session stats
                case 5:
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='StatsSessions'";
                    if (command.ExecuteScalar() != null)
                    {
                        // Column names come only from the fixed arrays in each case and are
                        // concatenated straight into the statement.
                        foreach (string column in new string[] {
                            "ManualReparseCnt", "ManualReparse_ms", "ManualReparseFilesCnt", "ManualReparseQueuedItemsCnt" })
                        {
                            command.CommandText = "ALTER TABLE StatsSessions ADD COLUMN " + column + " INTEGER NOT NULL DEFAULT 0;";
                            command.ExecuteNonQuery();
                        }
                    }
                    break;

                // Migration to v6: Add the clang-tidy result-store counter and the DB write-lock
                // wait counters.
                case 6:
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='StatsSessions'";
                    if (command.ExecuteScalar() != null)
                    {
                        foreach (string column in new string[] {
                            "ClangTidyResultStoreCnt", "DbWriteLockWaitCnt", "DbWriteLockWait_ms" })
                        {
                            command.CommandText = "ALTER TABLE StatsSessions ADD COLUMN " + column + " INTEGER NOT NULL DEFAULT 0;";
                            command.ExecuteNonQuery();
                        }
                    }
                    break;

                // Migration to v7: Add the solution walk's configuration-cache counters and
                // per-stage timers.
                case 7:
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='StatsSessions'";
                    if (command.ExecuteScalar() != null)
                    {
                        foreach (string column in new string[] {
                            "SolutionWalkCfgCalls", "SolutionWalkCfgCacheHits", "SolutionWalkProjectCfg_ms",
                            "SolutionWalkFileCfg_ms", "SolutionWalkFileProps_ms" })
                        {
                            command.CommandText = "ALTER TABLE StatsSessions ADD COLUMN " + column + " INTEGER NOT NULL DEFAULT 0;";
                            command.ExecuteNonQuery();
                        }
                    }
                    break;

                // Migration to v8: Add the parse-task overhead counters and the include-dependency
                // update's stage timers.
                case 8:
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='StatsSessions'";
                    if (command.ExecuteScalar() != null)
                    {
                        foreach (string column in new string[] {
                            "ParseTaskOverheadCnt", "ParseTaskOverhead_ms", "IncludeDepsHold_ms",
                            "IncludeDepsScan_ms", "IncludeDepsSave_ms" })
                        {
                            command.CommandText = "ALTER TABLE StatsSessions ADD COLUMN " + column + " INTEGER NOT NULL DEFAULT 0;";
                            command.ExecuteNonQuery();
                        }
                    }
                    break;

                // Migration to v12: Add the clang-tidy child process lifecycle timers.
                case 12:
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='StatsSessions'";
                    if (command.ExecuteScalar() != null)
                    {
                        foreach (string column in new string[] {
                            "ClangTidyChildSpawn_ms", "ClangTidyChildAcquire_ms", "ClangTidyParserDestroy_ms",
                            "ClangTidyClaimCleanup_ms", "ClangTidyStopInstance_ms", "ClangTidyWaitExit_ms", "ClangTidyDeleteTemp_ms" })
                        {
                            command.CommandText = "ALTER TABLE StatsSessions ADD COLUMN " + column + " INTEGER NOT NULL DEFAULT 0;";
                            command.ExecuteNonQuery();
                        }
                    }
                    break;

                // Migration to v13: Add the DB write-lock hold timers.
                case 13:
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='StatsSessions'";
                    if (command.ExecuteScalar() != null)
                    {
                        foreach (string column in new string[] {
                            "DbWriteLockHeld_ms", "ClangTidyStoreHold_ms", "ClangTidyStoreDelete_ms",
                            "ClangTidyStoreSave_ms", "BufferProvenanceHold_ms", "ParseTaskOverheadHold_ms" })
                        {
                            command.CommandText = "ALTER TABLE StatsSessions ADD COLUMN " + column + " INTEGER NOT NULL DEFAULT 0;";
                            command.ExecuteNonQuery();
                        }
                    }
                    break;

                // Migration to v14: Add absent flag for projects
                case 14:
                    // Existing projects get IsAbsent = 0.
                    command.CommandText = "ALTER TABLE Projects ADD COLUMN IsAbsent INTEGER NOT NULL DEFAULT 0;";
                    command.ExecuteNonQuery();
                    break;

                // Migration to v15: Add the editor-link probe and fetch counters.
                case 15:
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='StatsSessions'";
                    if (command.ExecuteScalar() != null)
                    {
                        foreach (string column in new string[] {
                            "EditorLinkProbesCnt", "EditorLinkProbesUnchangedCnt", "EditorLinkFullRefetchCnt",
                            "EditorLinkFetchesCnt", "EditorLinkFetchesUnchangedCnt" })
                        {
                            command.CommandText = "ALTER TABLE StatsSessions ADD COLUMN " + column + " INTEGER NOT NULL DEFAULT 0;";
                            command.ExecuteNonQuery();
                        }
                    }
                    break;

                // Migration to v16: Add the solution walk's sanitize call and cache-hit counters
                // and the sanitize timer.
                case 16:
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='StatsSessions'";
                    if (command.ExecuteScalar() != null)
                    {
                        foreach (string column in new string[] {
                            "SolutionWalkSanitizeCalls", "SolutionWalkSanitizeCacheHits", "SolutionWalkSanitize_ms" })
                        {
                            command.CommandText = "ALTER TABLE StatsSessions ADD COLUMN " + column + " INTEGER NOT NULL DEFAULT 0;";
                            command.ExecuteNonQuery();
                        }
                    }
                    break;

                // Migration to v17: Add the solution walk's item visit/collect counters and timers.
                case 17:
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='StatsSessions'";
                    if (command.ExecuteScalar() != null)
                    {
                        foreach (string column in new string[] {
                            "SolutionWalkItemsVisited", "SolutionWalkItemsCollected",
                            "SolutionWalkItemEnum_ms", "SolutionWalkItemProbe_ms" })
                        {
                            command.CommandText = "ALTER TABLE StatsSessions ADD COLUMN " + column + " INTEGER NOT NULL DEFAULT 0;";
                            command.ExecuteNonQuery();
                        }
                    }
                    break;

                // Migration to v18: Add the include-dependency scan's stat and skip counters.
                case 18:
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='StatsSessions'";
                    if (command.ExecuteScalar() != null)
                    {
                        foreach (string column in new string[] {
                            "IncludeDepsScanStatCnt", "IncludeDepsScanSkipCnt" })
                        {
                            command.CommandText = "ALTER TABLE StatsSessions ADD COLUMN " + column + " INTEGER NOT NULL DEFAULT 0;";
                            command.ExecuteNonQuery();
                        }
                    }
                    break;

                // Migration to v19: Add the solution walk's directory-stat counters and the
                // makefile and include timers.
                case 19:
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='StatsSessions'";
                    if (command.ExecuteScalar() != null)
                    {
                        foreach (string column in new string[] {
                            "SolutionWalkDirStats", "SolutionWalkDirStatsSkipped",
                            "SolutionWalkMakefileLoad_ms", "SolutionWalkMakefileSettings_ms",
                            "SolutionWalkAppendIncludes_ms" })
                        {
                            command.CommandText = "ALTER TABLE StatsSessions ADD COLUMN " + column + " INTEGER NOT NULL DEFAULT 0;";
                            command.ExecuteNonQuery();
                        }
                    }
                    break;

                // Migration to v20: Add the solution update's queue-dirty timer and the
                // GetOrAddFile counters.
                case 20:
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='StatsSessions'";
                    if (command.ExecuteScalar() != null)
                    {
                        foreach (string column in new string[] {
                            "SolutionUpdateQueueDirty_ms",
                            "GetOrAddFileCnt", "GetOrAddFileCached", "GetOrAddFileQueried", "GetOrAddFile_ms" })
                        {
                            command.CommandText = "ALTER TABLE StatsSessions ADD COLUMN " + column + " INTEGER NOT NULL DEFAULT 0;";
                            command.ExecuteNonQuery();
                        }
                    }
                    break;

                // Migration to v21: Add the include-dependency load timer.
                case 21:
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='StatsSessions'";
                    if (command.ExecuteScalar() != null)
                    {
                        command.CommandText = "ALTER TABLE StatsSessions ADD COLUMN IncludeDepsLoad_ms INTEGER NOT NULL DEFAULT 0;";
                        command.ExecuteNonQuery();
                    }
                    break;

                // Migration to v22: Add the solution update's per-step timers and the
                // dependency check counters.
                case 22:
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='StatsSessions'";
                    if (command.ExecuteScalar() != null)
                    {
                        foreach (string column in new string[] {
                            "SolutionUpdateLockWait_ms", "SolutionUpdateLoad_ms", "SolutionUpdateImport_ms",
                            "SolutionUpdateSave_ms", "SolutionUpdateDepCheck_ms",
                            "SolutionUpdateDepFileChecks", "SolutionUpdateDepPropagations" })
                        {
                            command.CommandText = "ALTER TABLE StatsSessions ADD COLUMN " + column + " INTEGER NOT NULL DEFAULT 0;";
                            command.ExecuteNonQuery();
                        }
                    }
                    break;

                // Migration to v9: Drop the obsolete results, checkers and queue tables.
                case 9:
                    // DROP TABLE IF EXISTS lets this step succeed whether or not each of the four
                    // tables is still present.
                    foreach (string table in new string[] { "Results", "Checkers", "RetiredQueue", "Queue" })
                    {
                        command.CommandText = "DROP TABLE IF EXISTS " + table + ";";
                        command.ExecuteNonQuery();
                    }
                    break;

                // Migration to v10: Add the queue-slot occupancy timers and the clang-tidy child
                // stage timers.
                case 10:
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='StatsSessions'";
                    if (command.ExecuteScalar() != null)
                    {
                        foreach (string column in new string[] {
                            "QueueSlotsBusy_ms", "QueueSlotsCap_ms",
                            "ClangTidyChildStart_ms", "ClangTidyChildSetup_ms",
                            "ClangTidyChildParse_ms", "ClangTidyChildStop_ms" })
                        {
                            command.CommandText = "ALTER TABLE StatsSessions ADD COLUMN " + column + " INTEGER NOT NULL DEFAULT 0;";
                            command.ExecuteNonQuery();
                        }
                    }
                    break;

                // Migration to v11: Add the debug-output compression counters and move the
                // clang-tidy debug output into compressed blob columns, dropping the old text columns.
                case 11:
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='StatsSessions'";
                    if (command.ExecuteScalar() != null)
                    {
                        foreach (string column in new string[] {
                            "DebugCompressCnt", "DebugCompress_ms", "DebugCompressBytesIn", "DebugCompressBytesOut" })
                        {
                            command.CommandText = "ALTER TABLE StatsSessions ADD COLUMN " + column + " INTEGER NOT NULL DEFAULT 0;";
                            command.ExecuteNonQuery();
                        }
                    }
                    // The new blob columns start out NULL on every existing row; the old text is
                    // not carried over into them.
                    command.CommandText = "ALTER TABLE ParseResultsSketches ADD COLUMN DebugStdoutZ BLOB;";
                    command.ExecuteNonQuery();
                    command.CommandText = "ALTER TABLE ParseResultsSketches ADD COLUMN DebugYamlZ BLOB;";
                    command.ExecuteNonQuery();
                    // The old text values are cleared before the columns are dropped; the space
                    // they held is reclaimed by the Vacuum EnsureMigrated runs for databases
                    // starting below v11.
                    command.CommandText = "UPDATE ParseResultsSketches SET DebugStdout = NULL, DebugYaml = NULL;";
                    command.ExecuteNonQuery();
                    // If the SQLite library rejects DROP COLUMN, the exception rolls back this and
                    // every earlier step of the run.
                    command.CommandText = "ALTER TABLE ParseResultsSketches DROP COLUMN DebugStdout;";
                    command.ExecuteNonQuery();
                    command.CommandText = "ALTER TABLE ParseResultsSketches DROP COLUMN DebugYaml;";
                    command.ExecuteNonQuery();
                    break;

                default:
                        // A stored v0 never gets here, because EnsureMigrated recreates such a
                        // database, and the migration loop starts at fromVersion+1, which is at
                        // least 2.
                        throw new InvalidOperationException($"Unknown migration version: {targetVersion}");
                }
            }
        }
    }
}
