/*
 * Stores and reads the project-wide inspection data, including variables, log entries, fixes, raw
 * table pages, result facets and per-session statistics, in one database file given by path. Every
 * method opens its own short-lived PWCIDbContext through CreateContext and disposes it before
 * returning, so no context or connection outlives a call. Writes go through a WriteLockScope over
 * the static DatabaseLock, while the reading methods here take no lock. Most queries are built
 * with LINQ, but BrowseTable and GetResultFacets send SQL text straight to the connection. The
 * constructor must have run, creating or migrating the schema, before any other member is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using static TelvoVan.VaCodeInspections.IPC.Messages.PWServer.BrowseDb;
using VaCodeInspectionsPWServer.Properties;

namespace TelvoVan.VaCodeInspections.PWServer
{
    /// <summary>
    /// Holds only the database path. Contexts are created per call, so an instance keeps no open
    /// connection between calls.
    /// </summary>
    internal class InspectionDatabase : IDisposable
    {
        /// <summary>
        /// Set once in the constructor and passed to every context this class creates.
        /// </summary>
        private readonly string m_databasePath;
        /// <summary>
        /// Only Dispose sets this flag, and nothing in the class reads it.
        /// </summary>
        private bool m_disposed;

        // Single lock for all writes to the shared database.
        public static readonly ReaderWriterLockSlim DatabaseLock = new ReaderWriterLockSlim();

        /// <summary>
        /// The array order is the severity ranking, lowest first. LevelRank returns an index into
        /// it, and GetLogPage keeps every level at or after that index, so a new level must go into
        /// its place in this order.
        /// </summary>
        private static readonly string[] s_logLevelOrder = new string[] {"Info", "Success", "Warning", "Error"};

        /// <summary>
        /// Prepares the database file before any other member uses it. The schema is checked and
        /// migrated here once, not on every call.
        /// </summary>
        public InspectionDatabase(string databasePath)
        {
            m_databasePath = databasePath;

            // A temporary context that is disposed once the schema work is done. It is never
            // stored.
            using (PWCIDbContext context = new PWCIDbContext(m_databasePath))
            {
                // EnsureCreated builds the schema from the model only when no database exists and
                // returns true only in that case. An existing file is left as it is, which is why
                // the migration step below also runs.
                if (context.Database.EnsureCreated())
                {
                    PwServerLog.LogInfo("Database", "Created new project-wide inspections database.");
                }
                // Bring an existing database up to the current schema before anything else runs against it.
                context.EnsureMigrated();
                // Runs for both new and existing databases, after migration, so it acts on the
                // migrated schema.
                context.EnsureRequiredTablesExist();
            }
        }

        /// <summary>
        /// The caller owns the returned context and must dispose it. Every method in this class
        /// disposes its context in a using block.
        /// </summary>
        public PWCIDbContext CreateContext() => new PWCIDbContext(m_databasePath);

        /// <summary>
        /// Opens a context only to call CheckpointWal and then disposes it. The write lock is not
        /// taken here.
        /// </summary>
        public void Checkpoint()
        {
            using (PWCIDbContext context = CreateContext())
                context.CheckpointWal();
        }

        // For VA Variables that have to be persisted in the database
        public dbVar GetVariable(string key)
        {
            // Find returns null when no row has this key. The returned entity is detached once the
            // context is disposed, so changing it writes nothing back; use SetVariable to store a
            // change.
            using (PWCIDbContext context = CreateContext())
                return context.Vars.Find(key);
        }

        /// <summary>
        /// Loads every variable row into memory with no filter or ordering.
        /// </summary>
        public List<dbVar> GetVariables()
        {
            using (PWCIDbContext context = CreateContext())
                return context.Vars.ToList();
        }

        /// <summary>
        /// Inserts or updates a variable in a single SaveChanges.
        /// </summary>
        public void SetVariable(string key, string value)
        {
            // The lookup and the insert both run while this scope is held. Two writers using the
            // same lock cannot both miss the key and both add it.
            using (new WriteLockScope(DatabaseLock))
            using (PWCIDbContext context = CreateContext())
            {
                // Find may return an entity the context already tracks. Here the context is new,
                // so the row is read from the database.
                dbVar variable = context.Vars.Find(key);
                if (variable != null)
                {
                    // The entity is tracked, so changing the property is enough for SaveChanges to
                    // issue an UPDATE.
                    variable.Value = value;
                }
                else
                {
                    // The key was missing, so a new row is added. A null value is stored as given.
                    context.Vars.Add(new dbVar { Key = key, Value = value });
                }
                context.SaveChanges();
            }
        }

        // Returns true if a variable with the given key was removed, false if it did not exist.
        public bool RemoveVariable(string key)
        {
            // The same lock as SetVariable, so a remove cannot interleave with an upsert of the
            // same key made through this class.
            using (new WriteLockScope(DatabaseLock))
            using (PWCIDbContext context = CreateContext())
            {
                dbVar variable = context.Vars.Find(key);
                // Returns before SaveChanges, so removing a missing key writes nothing.
                if (variable == null)
                    return false;

                context.Vars.Remove(variable);
                context.SaveChanges();
                return true;
            }
        }

        /// <summary>
        /// Maps a level name to its index in s_logLevelOrder. The comparison ignores case, so
        /// "warning" and "Warning" both give 2.
        /// </summary>
        private static int LevelRank(string level)
        {
            // Treat an unknown level as the lowest one.
            for (int i = 0; i < s_logLevelOrder.Length; i++)
            {
                // Ordinal comparison avoids culture rules. A null level never equals an entry, so
                // it falls through to rank 0.
                if (string.Equals(s_logLevelOrder[i], level, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            // Rank 0 makes GetLogPage keep every known level, so an unrecognised filter hides
            // nothing.
            return 0;
        }

        /// <summary>
        /// Writes a single entry stamped with the current UTC time. A null component or message is
        /// stored as an empty string, while the level is stored exactly as passed, null included.
        /// </summary>
        public void Log(string component, string level, string message)
        {
            // Goes through the batch path so a single entry is written under the same lock and
            // save as a batch.
            WriteLogEntries(new List<dbLogEntry>
            {
                new dbLogEntry {Time = DateTimeOffset.UtcNow, Component = component ?? "", Level = level, Message = message ?? ""}
            });
        }

        /// <summary>
        /// Adds all entries in one context and saves them with one SaveChanges, so the whole batch
        /// is written in one save.
        /// </summary>
        public void WriteLogEntries(IReadOnlyList<dbLogEntry> entries)
        {
            // A null or empty batch returns before taking the lock or opening a context.
            if (entries == null || entries.Count == 0)
                return;

            // Only held for the adds and the single save. Entries built by the caller are added as
            // they are, with no defaulting of null fields.
            using (new WriteLockScope(DatabaseLock))
            using (PWCIDbContext context = CreateContext())
            {
                foreach (dbLogEntry entry in entries)
                {
                    // The caller's objects themselves are added to the context, not copies of
                    // them.
                    context.Log.Add(entry);
                }
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Returns one page of log entries, newest first by Id, and in totalRows the count of all
        /// rows that pass the filters. A null or empty level or phrase means that filter is off.
        /// </summary>
        public List<dbLogEntry> GetLogPage(string logLevel, string phraseFilter, int skip, int take, out int totalRows)
        {
            using (PWCIDbContext context = CreateContext())
            {
                // The query is composed step by step, and nothing runs against the database until
                // Count or ToList.
                IQueryable<dbLogEntry> query = context.Log;

                if (!string.IsNullOrEmpty(logLevel))
                {
                    // A minimum-severity filter. For "Warning", rank is 2 and the allowed set is
                    // {"Warning", "Error"}. For "info" or an unknown name, rank is 0 and all four
                    // names are allowed.
                    int rank = LevelRank(logLevel);
                    List<string> allowedLevels = new List<string>();
                    for (int i = 0; i < s_logLevelOrder.Length; i++)
                    {
                        if (i >= rank)
                            allowedLevels.Add(s_logLevelOrder[i]);
                    }
                    // The list is matched against the stored text exactly, so only entries whose
                    // Level is spelled as in s_logLevelOrder pass this filter. Entries with a null
                    // Level never pass.
                    query = query.Where(l => allowedLevels.Contains(l.Level));
                }

                if (!string.IsNullOrEmpty(phraseFilter))
                {
                    // Matches the phrase inside either the message or the component. The SQL the
                    // provider generates decides how case is compared.
                    query = query.Where(l => l.Message.Contains(phraseFilter) || l.Component.Contains(phraseFilter));
                }

                // Counted after filtering but before paging, so totalRows is the full filtered
                // count, not the page size.
                totalRows = query.Count();

                // A take of zero or less returns an empty page but still sets totalRows, so a
                // caller can ask for the count alone.
                if (take <= 0)
                    return new List<dbLogEntry>();

                // Ordering by Id, not Time, keeps insertion order stable across equal timestamps.
                // A negative skip is treated as 0. With skip 50 and take 25, this returns the 51st
                // to 75th newest matching rows.
                return query
                    .OrderByDescending(l => l.Id)
                    .Skip(skip < 0 ? 0 : skip)
                    .Take(take)
                    .ToList();
            }
        }

        /// <summary>
        /// Filtered log query, newest first: all filters are optional and maxRows,
        /// when given, caps the number of returned rows.
        /// </summary>
        public List<dbLogEntry> GetLogEntries(
            string component = null,
            string level = null,
            DateTimeOffset? fromDate = null,
            DateTimeOffset? toDate = null,
            int? maxRows = null)
        {
            // A separate context per call, as in the other read methods. No lock is taken.
            using (PWCIDbContext context = CreateContext())
            {
                IQueryable<dbLogEntry> query = context.Log;
                // Component and level are compared for exact equality here. Unlike GetLogPage, a
                // level filter is not a severity threshold.
                if (!string.IsNullOrEmpty(component))
                    query = query.Where(l => l.Component == component);
                if (!string.IsNullOrEmpty(level))
                    query = query.Where(l => l.Level == level);
                // Both bounds are inclusive, so an entry stamped exactly at fromDate or toDate is
                // returned.
                if (fromDate.HasValue)
                    query = query.Where(l => l.Time >= fromDate.Value);
                if (toDate.HasValue)
                    query = query.Where(l => l.Time <= toDate.Value);

                // Orders by Time, not Id, so entries with equal timestamps have no set order
                // between them.
                query = query.OrderByDescending(l => l.Time);
                // Take runs after the ordering, so the cap keeps the newest rows. Without maxRows,
                // every matching row is loaded.
                if (maxRows.HasValue)
                    query = query.Take(maxRows.Value);
                return query.ToList();
            }
        }

        /// <summary>
        /// Returns up to <paramref name="limit"/> fixes (500 when the limit is not positive) with an id
        /// above <paramref name="afterFixId"/>, skipping fixes without a file and fixes of excluded projects.
        /// The check, project name, project guid and file lists are applied in the database.
        /// </summary>
        public List<FixEntry> GetFixes(IReadOnlyCollection<string> checkWhiteList, IReadOnlyCollection<string> checkBlackList,
            IReadOnlyCollection<string> projectWhiteList, IReadOnlyCollection<string> projectBlackList,
            IReadOnlyCollection<string> projectGuidWhiteList, IReadOnlyCollection<string> projectGuidBlackList,
            IReadOnlyCollection<string> fileWhiteList, IReadOnlyCollection<string> fileBlackList,
            int afterFixId, int limit)
        {
            // AsNoTracking below means the projected rows are only read and never attached to this
            // context.
            using (PWCIDbContext context = CreateContext())
            {
                // The base filters always apply. Fixes with no file are skipped, fixes whose
                // project is excluded are skipped, and only ids above afterFixId are kept, which
                // gives keyset paging from the caller's last id.
                IQueryable<dbFix> query = context.Fixes
                    .AsNoTracking()
                    .Where(f => f.File != null)
                    .Where(f => !f.ProjectItem.Project.IsExcluded)
                    .Where(f => f.Id > afterFixId);

                // Each list is a filter only when it is non-null and non-empty; a null or empty
                // list removes no rows. A white list and a black list of the same kind both apply,
                // so a check named in both is dropped.
                if (checkWhiteList != null && checkWhiteList.Count > 0)
                    query = query.Where(f => checkWhiteList.Contains(f.CheckName));
                if (checkBlackList != null && checkBlackList.Count > 0)
                    query = query.Where(f => !checkBlackList.Contains(f.CheckName));

                // Project filters match the project name exactly. The guid lists below filter the
                // same projects by Guid independently, and a fix must pass all of them.
                if (projectWhiteList != null && projectWhiteList.Count > 0)
                    query = query.Where(f => projectWhiteList.Contains(f.ProjectItem.Project.Name));
                if (projectBlackList != null && projectBlackList.Count > 0)
                    query = query.Where(f => !projectBlackList.Contains(f.ProjectItem.Project.Name));

                if (projectGuidWhiteList != null && projectGuidWhiteList.Count > 0)
                    query = query.Where(f => projectGuidWhiteList.Contains(f.ProjectItem.Project.Guid));
                if (projectGuidBlackList != null && projectGuidBlackList.Count > 0)
                    query = query.Where(f => !projectGuidBlackList.Contains(f.ProjectItem.Project.Guid));

                // File lists match the stored full path exactly, not a file name or pattern.
                if (fileWhiteList != null && fileWhiteList.Count > 0)
                    query = query.Where(f => fileWhiteList.Contains(f.File.Path));
                if (fileBlackList != null && fileBlackList.Count > 0)
                    query = query.Where(f => !fileBlackList.Contains(f.File.Path));

                // Any limit of zero or less becomes 500.
                if (limit <= 0)
                    limit = 500;

                // Deterministic ordering (id) so callers can resume after the highest id they have seen.
                query = query.OrderBy(f => f.Id).Take(limit);

                // Projected in the query, so only these columns are read and the file and project
                // are reached through joins, not loaded as entities. The caller passes the highest
                // Id it got as afterFixId on the next call; for example, a page ending at Id 812
                // continues with afterFixId 812.
                return query.Select(f => new FixEntry
                {
                    Id = f.Id,
                    ProjectItemId = f.ProjectItemId,
                    CheckName = f.CheckName,
                    FilePath = f.File.Path,
                    TriggerLine = f.TriggerLine,
                    TriggerSpanStart = f.TriggerSpanStart,
                    TriggerSpanLength = f.TriggerSpanLength,
                    TriggerSpanMode = f.TriggerSpanMode,
                    Tooltip = f.Tooltip,
                    Valid = f.Valid,
                    HasFix = f.HasFix,
                    ProjectName = f.ProjectItem.Project.Name
                }).ToList();
            }
        }

        // Browse-DB helpers. All values are returned as plain strings
        // so the client does not need to know the column types.

        private static DbRow Row(params (string Key, string Value)[] cells)
        {
            // Keys and values are kept as two parallel lists, with the same index for both parts
            // of a cell, in column order.
            List<string> keys = new List<string>(cells.Length);
            List<string> values = new List<string>(cells.Length);
            // Cells are copied in the order given, so column order in the DbRow matches the
            // reader's field order.
            foreach ((string Key, string Value) cell in cells)
            {
                keys.Add(cell.Key);
                values.Add(cell.Value);
            }
            return new DbRow {Keys = keys, Values = values};
        }

        /// <summary>
        /// Turns a stored compressed blob into text for display. Any exception from
        /// ServerUtils.DecompressToText becomes a placeholder text that gives the byte count and
        /// the error message, so one unreadable cell does not stop the whole page from loading.
        /// </summary>
        private static string Decomp(byte[] data)
        {
            try
            {
                return ServerUtils.DecompressToText(data);
            }
            catch (Exception exc)
            {
                // Only reached with a non-null array, because BrowseTable calls this only for
                // values that match byte[].
                return "(cannot decompress " + data.Length + " bytes: " + exc.Message + ")";
            }
        }

        /// <summary>
        /// One page of a table's rows in rowid order, every cell as text (compressed cells
        /// decompressed), and the table's row count. Only the tables of the model can be named.
        /// </summary>
        public List<DbRow> BrowseTable(string table, int skip, int take, out int total)
        {
            // The table name is matched against the EF model first, and only a table the model
            // knows is queried.
            using (PWCIDbContext context = CreateContext())
            {
                // The name is matched case-insensitively, but the model's own spelling, not the
                // caller's string, is what goes into the SQL text below. Table names cannot be
                // bound as parameters, so this lookup is what restricts the SQL to known tables.
                string name = context.Model.GetEntityTypes().Select(e => e.GetTableName())
                    .FirstOrDefault(t => string.Equals(t, table, StringComparison.OrdinalIgnoreCase));
                if (name == null)
                    throw new ArgumentException("Unknown table: " + table);
                // Raw ADO.NET is used because the table is chosen at run time and the columns are
                // read without an entity type.
                System.Data.Common.DbConnection connection = context.Database.GetDbConnection();
                // ExecuteScalar and ExecuteReader need an open connection, and this connection is
                // used directly rather than through EF queries.
                PWCIDbContext.EnsureOpened(connection);
                using (System.Data.Common.DbCommand command = connection.CreateCommand())
                {
                    // Counts every row in the table with no paging. This count and the page are
                    // read by two separate statements, with no lock held between them.
                    command.CommandText = "SELECT COUNT(*) FROM \"" + name + "\"";
                    total = Convert.ToInt32(command.ExecuteScalar());
                    // rowid gives a stable order for SQLite tables without relying on a declared
                    // key. Paging values are bound as parameters rather than spliced into the
                    // text.
                    command.CommandText = "SELECT * FROM \"" + name + "\" ORDER BY rowid LIMIT $take OFFSET $skip";
                    System.Data.Common.DbParameter takeParameter = command.CreateParameter();
                    takeParameter.ParameterName = "$take";
                    // A take of zero or less becomes 100 rows.
                    takeParameter.Value = take <= 0 ? 100 : take;
                    command.Parameters.Add(takeParameter);
                    System.Data.Common.DbParameter skipParameter = command.CreateParameter();
                    skipParameter.ParameterName = "$skip";
                    // A negative skip is clamped to 0, so skip -5 with take 0 reads rows 1 to 100.
                    skipParameter.Value = skip < 0 ? 0 : skip;
                    command.Parameters.Add(skipParameter);
                    List<DbRow> rows = new List<DbRow>();
                    using (System.Data.Common.DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            (string Key, string Value)[] cells = new (string Key, string Value)[reader.FieldCount];
                            for (int i = 0; i < cells.Length; i++)
                            {
                                // A database NULL becomes a C# null rather than a DBNull object,
                                // so the cell's value stays null instead of becoming text.
                                object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                                // Column names come from the reader, so the row has the result's
                                // own columns. Blobs are shown through Decomp and every other
                                // value through its ToString.
                                cells[i] = (reader.GetName(i), value is byte[] data ? Decomp(data) : value?.ToString());
                            }
                            rows.Add(Row(cells));
                        }
                    }
                    return rows;
                }
            }
        }

        /// <summary>The stored quick fix of one fix as JSON, or null when there is no such fix.</summary>
        public string GetFixDetails(int fixId)
        {
            // Only the JSON column is selected. The result is null both when no fix has this id
            // and when the fix stores null JSON.
            using (PWCIDbContext context = CreateContext())
                return context.Fixes.AsNoTracking().Where(f => f.Id == fixId).Select(f => f.QuickFixSketchJson).FirstOrDefault();
        }

        /// <summary>
        /// Facets of the results that pass the check, project and file filters (a null list is no
        /// filter): fixes per check, the projects and files that have fixes, and the checker
        /// configurations the results were produced with.
        /// </summary>
        public ProjectScanResult GetResultFacets(List<string> checks, List<string> projects, List<string> files, out List<ConfigurationRecord> configurations)
        {
            // Runs two raw SQL queries on one command, first the grouped fix counts and then the
            // distinct checker configurations, and builds the facets in memory from the first.
            using (PWCIDbContext context = CreateContext())
            {
                System.Data.Common.DbConnection connection = context.Database.GetDbConnection();
                PWCIDbContext.EnsureOpened(connection);
                List<ItemRow> items = new List<ItemRow>();
                // Assigned before any query runs, so the out parameter has a value even if a later
                // query throws.
                configurations = new List<ConfigurationRecord>();
                using (System.Data.Common.DbCommand command = connection.CreateCommand())
                {
                    // Each filter list becomes one parameter that holds a JSON array, which
                    // json_each expands in SQL, so a list of any length uses a single parameter. A
                    // null or empty list is bound as DBNull, which makes the matching IS NULL test
                    // true and turns that filter off.
                    void AddList(string name, List<string> values)
                    {
                        System.Data.Common.DbParameter parameter = command.CreateParameter();
                        parameter.ParameterName = name;
                        parameter.Value = values == null || values.Count == 0 ? DBNull.Value : Newtonsoft.Json.JsonConvert.SerializeObject(values);
                        command.Parameters.Add(parameter);
                    }
                    AddList("$checks", checks);
                    AddList("$projects", projects);
                    AddList("$files", files);
                    // Grouped per check, file path and project id, so each result row is one check
                    // in one file of one project, with its fix count. Projects filtered out by
                    // IsExcluded never contribute, and the project filter matches names only, not
                    // guids.
                    command.CommandText = @"SELECT f.CheckName, fl.Path, p.Name, p.Guid, COUNT(*) FROM Fixes f
                        JOIN Files fl ON fl.Id = f.FileId JOIN ProjectItems pi ON pi.Id = f.ProjectItemId JOIN Projects p ON p.Id = pi.ProjectId
                        WHERE p.IsExcluded = 0
                          AND ($checks IS NULL OR f.CheckName IN (SELECT value FROM json_each($checks)))
                          AND ($projects IS NULL OR p.Name IN (SELECT value FROM json_each($projects)))
                          AND ($files IS NULL OR fl.Path IN (SELECT value FROM json_each($files)))
                        GROUP BY f.CheckName, fl.Path, p.Id ORDER BY f.CheckName, fl.Path";
                    using (System.Data.Common.DbDataReader reader = command.ExecuteReader())
                    {
                        // A null check name is read as an empty string, so those fixes group under
                        // the key "". A null project name or guid stays null.
                        while (reader.Read())
                            items.Add(new ItemRow {CheckName = reader.IsDBNull(0) ? "" : reader.GetString(0), FilePath = reader.GetString(1), ProjectName = reader.IsDBNull(2) ? null : reader.GetString(2), ProjectGuid = reader.IsDBNull(3) ? null : reader.GetString(3), Count = reader.GetInt32(4)});
                    }
                    // The configuration query below binds no parameters, so the list parameters
                    // are cleared before the command is reused.
                    command.Parameters.Clear();
                    // One row for each distinct combination of the four settings, represented by
                    // the smallest Id that has it and ordered by that Id.
                    command.CommandText = "SELECT MIN(Id), ParseFlags, CheckerFilter, WarningFilter, CheckerOptions FROM ParseResultsSketches GROUP BY ParseFlags, CheckerFilter, WarningFilter, CheckerOptions ORDER BY MIN(Id)";
                    using (System.Data.Common.DbDataReader reader = command.ExecuteReader())
                    {
                        // ParseFlags, CheckerFilter and WarningFilter are packed into one JSON
                        // object in that order, with nulls kept as nulls. CheckerOptions is
                        // returned on its own as stored text.
                        while (reader.Read())
                            configurations.Add(new ConfigurationRecord {Id = reader.GetInt32(0), Json = Newtonsoft.Json.JsonConvert.SerializeObject(new {ParseFlags = reader.IsDBNull(1) ? (int?) null : reader.GetInt32(1), CheckerFilter = reader.IsDBNull(2) ? null : reader.GetString(2), WarningFilter = reader.IsDBNull(3) ? null : reader.GetString(3)}), CheckerOptionsJson = reader.IsDBNull(4) ? null : reader.GetString(4)});
                    }
                }
                // Built from the grouped rows. For rows (A, f1, P1, 3), (A, f2, P1, 2) and (B, f1,
                // P2, 1), Summaries is A=5 and B=1, Projects is P1 and P2, Names is f1 and f2, and
                // Total is 6.
                return new ProjectScanResult
                {
                    Summaries = items.GroupBy(i => i.CheckName).Select(g => new CategoryTotal {Key = g.Key, Total = g.Sum(i => i.Count)}).ToList(),
                    Projects = items.GroupBy(i => (i.ProjectName, i.ProjectGuid)).Select(g => new ProjectRecord {Name = g.Key.ProjectName, Guid = g.Key.ProjectGuid}).ToList(),
                    Names = items.Select(i => i.FilePath).Distinct().ToList(),
                    Total = items.Sum(i => i.Count),
                };
            }
        }

        // ----- Statistics hooks ---------------------------------------------------------

        public int StartStatsSession(DateTime sessionStart)
        {
            // Inserts an empty session row that carries only its start time. Its counters are
            // filled in later by EndStatsSession.
            using (new WriteLockScope(DatabaseLock))
            using (PWCIDbContext context = CreateContext())
            {
                dbStatsSession session = new dbStatsSession {SessionStart = sessionStart};
                context.StatsSessions.Add(session);
                context.SaveChanges();
                // The Id is read after SaveChanges, when the database has assigned it. The caller
                // keeps it for GetStatsSummary and EndStatsSession.
                return session.Id;
            }
        }

        // Aggregates all other sessions into one total entry; the start time is the earliest
        // start of all sessions. The current session's counters are only written by
        // EndStatsSession, so they are not summed here.
        public dbStatsSession GetStatsSummary(int currentSessionId)
        {
            // Reads every session row into memory and sums the counters in C#, not in SQL.
            using (PWCIDbContext context = CreateContext())
            {
                // A fresh entity that is never added to any context, so the returned total is not
                // saved.
                dbStatsSession total = new dbStatsSession();
                foreach (dbStatsSession session in context.StatsSessions.AsNoTracking())
                {
                    // The default start value marks the first row seen, so the earliest start is
                    // found without a separate seed. The current session is included in this
                    // minimum before it is skipped below. With the current session starting at 3
                    // and an older one at 5, the start is 3 but only the older session's counters
                    // are summed.
                    if (total.SessionStart == default || session.SessionStart < total.SessionStart)
                        total.SessionStart = session.SessionStart;

                    // The current session's row still holds its values from StartStatsSession, so
                    // it is left out of the counter sums.
                    if (session.Id == currentSessionId)
                        continue;

                    total.AddedTasksCnt += session.AddedTasksCnt;
                    total.RunTasksCnt += session.RunTasksCnt;
                    total.RunTasks_ms += session.RunTasks_ms;
                    total.RunTasksNormalPri_ms += session.RunTasksNormalPri_ms;
                    total.RunTasksLowPri_ms += session.RunTasksLowPri_ms;
                    total.RunTasksLowToNormalPriCnt += session.RunTasksLowToNormalPriCnt;
                    total.RunTasksExceptionsCnt += session.RunTasksExceptionsCnt;
                    total.QueueSlotsBusy_ms += session.QueueSlotsBusy_ms;
                    total.QueueSlotsCap_ms += session.QueueSlotsCap_ms;
                    total.SolutionUpdateCnt += session.SolutionUpdateCnt;
                    total.SolutionUpdate_ms += session.SolutionUpdate_ms;
                    total.SolutionUpdateQueueDirty_ms += session.SolutionUpdateQueueDirty_ms;
                    total.SolutionUpdateLockWait_ms += session.SolutionUpdateLockWait_ms;
                    total.SolutionUpdateLoad_ms += session.SolutionUpdateLoad_ms;
                    total.SolutionUpdateImport_ms += session.SolutionUpdateImport_ms;
                    total.SolutionUpdateSave_ms += session.SolutionUpdateSave_ms;
                    total.SolutionUpdateDepCheck_ms += session.SolutionUpdateDepCheck_ms;
                    total.SolutionUpdateDepFileChecks += session.SolutionUpdateDepFileChecks;
                    total.SolutionUpdateDepPropagations += session.SolutionUpdateDepPropagations;
                    total.GetOrAddFileCnt += session.GetOrAddFileCnt;
                    total.GetOrAddFileCached += session.GetOrAddFileCached;
                    total.GetOrAddFileQueried += session.GetOrAddFileQueried;
                    total.GetOrAddFile_ms += session.GetOrAddFile_ms;
                    total.SolutionWalkCnt += session.SolutionWalkCnt;
                    total.SolutionWalk_ms += session.SolutionWalk_ms;
                    total.SolutionWalkCollectFiles_ms += session.SolutionWalkCollectFiles_ms;
                    total.SolutionWalkBuildConfigs_ms += session.SolutionWalkBuildConfigs_ms;
                    total.SolutionWalkCfgCalls += session.SolutionWalkCfgCalls;
                    total.SolutionWalkCfgCacheHits += session.SolutionWalkCfgCacheHits;
                    total.SolutionWalkProjectCfg_ms += session.SolutionWalkProjectCfg_ms;
                    total.SolutionWalkFileCfg_ms += session.SolutionWalkFileCfg_ms;
                    total.SolutionWalkFileProps_ms += session.SolutionWalkFileProps_ms;
                    total.SolutionWalkSanitizeCalls += session.SolutionWalkSanitizeCalls;
                    total.SolutionWalkSanitizeCacheHits += session.SolutionWalkSanitizeCacheHits;
                    total.SolutionWalkSanitize_ms += session.SolutionWalkSanitize_ms;
                    total.SolutionWalkDirStats += session.SolutionWalkDirStats;
                    total.SolutionWalkDirStatsSkipped += session.SolutionWalkDirStatsSkipped;
                    total.SolutionWalkMakefileLoad_ms += session.SolutionWalkMakefileLoad_ms;
                    total.SolutionWalkMakefileSettings_ms += session.SolutionWalkMakefileSettings_ms;
                    total.SolutionWalkAppendIncludes_ms += session.SolutionWalkAppendIncludes_ms;
                    total.SolutionWalkItemsVisited += session.SolutionWalkItemsVisited;
                    total.SolutionWalkItemsCollected += session.SolutionWalkItemsCollected;
                    total.SolutionWalkItemEnum_ms += session.SolutionWalkItemEnum_ms;
                    total.SolutionWalkItemProbe_ms += session.SolutionWalkItemProbe_ms;
                    total.ClangTidyParseCnt += session.ClangTidyParseCnt;
                    total.ClangTidyParse_ms += session.ClangTidyParse_ms;
                    total.ClangTidyChildStart_ms += session.ClangTidyChildStart_ms;
                    total.ClangTidyChildSetup_ms += session.ClangTidyChildSetup_ms;
                    total.ClangTidyChildParse_ms += session.ClangTidyChildParse_ms;
                    total.ClangTidyChildStop_ms += session.ClangTidyChildStop_ms;
                    total.ClangTidyChildSpawn_ms += session.ClangTidyChildSpawn_ms;
                    total.ClangTidyChildAcquire_ms += session.ClangTidyChildAcquire_ms;
                    total.ClangTidyParserDestroy_ms += session.ClangTidyParserDestroy_ms;
                    total.ClangTidyClaimCleanup_ms += session.ClangTidyClaimCleanup_ms;
                    total.ClangTidyStopInstance_ms += session.ClangTidyStopInstance_ms;
                    total.ClangTidyWaitExit_ms += session.ClangTidyWaitExit_ms;
                    total.ClangTidyDeleteTemp_ms += session.ClangTidyDeleteTemp_ms;
                    total.ClangTidyResultStoreCnt += session.ClangTidyResultStoreCnt;
                    total.ClangTidyResultStore_ms += session.ClangTidyResultStore_ms;
                    total.DebugCompressCnt += session.DebugCompressCnt;
                    total.DebugCompress_ms += session.DebugCompress_ms;
                    total.DebugCompressBytesIn += session.DebugCompressBytesIn;
                    total.DebugCompressBytesOut += session.DebugCompressBytesOut;
                    total.ClangTidyParseExceptionsCnt += session.ClangTidyParseExceptionsCnt;
                    total.ParseTaskOverheadCnt += session.ParseTaskOverheadCnt;
                    total.ParseTaskOverhead_ms += session.ParseTaskOverhead_ms;
                    total.IncludeDepsUpdateCnt += session.IncludeDepsUpdateCnt;
                    total.IncludeDepsUpdate_ms += session.IncludeDepsUpdate_ms;
                    total.IncludeDepsHold_ms += session.IncludeDepsHold_ms;
                    total.IncludeDepsLoad_ms += session.IncludeDepsLoad_ms;
                    total.IncludeDepsScan_ms += session.IncludeDepsScan_ms;
                    total.IncludeDepsSave_ms += session.IncludeDepsSave_ms;
                    total.IncludeDepsScanStatCnt += session.IncludeDepsScanStatCnt;
                    total.IncludeDepsScanSkipCnt += session.IncludeDepsScanSkipCnt;
                    total.DbWriteLockWaitCnt += session.DbWriteLockWaitCnt;
                    total.DbWriteLockWait_ms += session.DbWriteLockWait_ms;
                    total.DbWriteLockHeld_ms += session.DbWriteLockHeld_ms;
                    total.ClangTidyStoreHold_ms += session.ClangTidyStoreHold_ms;
                    total.ClangTidyStoreDelete_ms += session.ClangTidyStoreDelete_ms;
                    total.ClangTidyStoreSave_ms += session.ClangTidyStoreSave_ms;
                    total.BufferProvenanceHold_ms += session.BufferProvenanceHold_ms;
                    total.ParseTaskOverheadHold_ms += session.ParseTaskOverheadHold_ms;
                    total.PrewarmCnt += session.PrewarmCnt;
                    total.PrewarmFilesCnt += session.PrewarmFilesCnt;
                    total.Prewarm_ms += session.Prewarm_ms;
                    total.DatabaseUpdateCnt += session.DatabaseUpdateCnt;
                    total.DatabaseUpdate_ms += session.DatabaseUpdate_ms;
                    total.DatabaseCleanupCnt += session.DatabaseCleanupCnt;
                    total.DatabaseCleanup_ms += session.DatabaseCleanup_ms;
                    total.FileSaveTriggerCnt += session.FileSaveTriggerCnt;
                    total.FileSaveTrigger_ms += session.FileSaveTrigger_ms;
                    total.FileSaveTriggerDependentFilesCnt += session.FileSaveTriggerDependentFilesCnt;
                    total.FileSaveTriggerDependencyPassesCnt += session.FileSaveTriggerDependencyPassesCnt;
                    total.ManualReparseCnt += session.ManualReparseCnt;
                    total.ManualReparse_ms += session.ManualReparse_ms;
                    total.ManualReparseFilesCnt += session.ManualReparseFilesCnt;
                    total.ManualReparseQueuedItemsCnt += session.ManualReparseQueuedItemsCnt;
                    total.BufferUpdateCnt += session.BufferUpdateCnt;
                    total.BufferUpdate_ms += session.BufferUpdate_ms;
                    total.BufferUpdateDependentFilesCnt += session.BufferUpdateDependentFilesCnt;
                    total.BufferUpdateDependencyPassesCnt += session.BufferUpdateDependencyPassesCnt;
                    total.FanoutRaisedCnt += session.FanoutRaisedCnt;
                    total.FanoutAnswerCnt += session.FanoutAnswerCnt;
                    total.FanoutAnswer_ms += session.FanoutAnswer_ms;
                    total.FanoutQueuedItemsCnt += session.FanoutQueuedItemsCnt;
                    total.AppliedFixesCnt += session.AppliedFixesCnt;
                    total.ApplyFixesCnt += session.ApplyFixesCnt;
                    total.EditorLinkProbesCnt += session.EditorLinkProbesCnt;
                    total.EditorLinkProbesUnchangedCnt += session.EditorLinkProbesUnchangedCnt;
                    total.EditorLinkFullRefetchCnt += session.EditorLinkFullRefetchCnt;
                    total.EditorLinkFetchesCnt += session.EditorLinkFetchesCnt;
                    total.EditorLinkFetchesUnchangedCnt += session.EditorLinkFetchesUnchangedCnt;
                }
                // With no session rows, every counter is zero and the start keeps its default
                // value.
                return total;
            }
        }

        /// <summary>
        /// Copies the process-wide SessionStats counters, as they are at the moment of the call,
        /// into the row for this session. Calling it again overwrites the row with the values
        /// current at that time.
        /// </summary>
        public void EndStatsSession(int sessionId, DateTime? sessionEnd = null)
        {
            using (new WriteLockScope(DatabaseLock))
            using (PWCIDbContext context = CreateContext())
            {
                // An unknown id returns without saving, so nothing is written for a session that
                // was never started.
                dbStatsSession session = context.StatsSessions.Find(sessionId);
                if (session == null)
                    return;

                // Overwritten on every call. Passing no end time stores null even if an earlier
                // call set one.
                session.SessionEnd = sessionEnd;
                session.AddedTasksCnt = SessionStats.TasksAdded;
                session.RunTasksCnt = SessionStats.TasksRun;
                session.RunTasks_ms = SessionStats.TasksTimeMs;
                session.RunTasksNormalPri_ms = SessionStats.NormalTimeMs;
                session.RunTasksLowPri_ms = SessionStats.LowTimeMs;
                session.RunTasksLowToNormalPriCnt = SessionStats.TasksPromoted;
                session.RunTasksExceptionsCnt = SessionStats.TaskExceptions;
                session.QueueSlotsBusy_ms = SessionStats.QueueBusyMs;
                session.QueueSlotsCap_ms = SessionStats.QueueCapacityMs;
                session.SolutionUpdateCnt = SessionStats.SolutionUpdates;
                session.SolutionUpdate_ms = SessionStats.SolutionUpdateMs;
                session.SolutionUpdateQueueDirty_ms = SessionStats.QueueDirtyMs;
                session.SolutionUpdateLockWait_ms = SessionStats.LockWaitMs;
                session.SolutionUpdateLoad_ms = SessionStats.LoadMs;
                session.SolutionUpdateImport_ms = SessionStats.ImportMs;
                session.SolutionUpdateSave_ms = SessionStats.SaveMs;
                session.SolutionUpdateDepCheck_ms = SessionStats.DepCheckMs;
                session.SolutionUpdateDepFileChecks = SessionStats.DepFileChecks;
                session.SolutionUpdateDepPropagations = SessionStats.DepPropagations;
                session.GetOrAddFileCnt = SessionStats.GetOrAddFileCount;
                session.GetOrAddFileCached = SessionStats.GetOrAddFileCached;
                session.GetOrAddFileQueried = SessionStats.GetOrAddFileQueried;
                session.GetOrAddFile_ms = SessionStats.GetOrAddFileMs;
                session.ClangTidyParseCnt = SessionStats.ClangTidyParses;
                session.ClangTidyParse_ms = SessionStats.ClangTidyMs;
                session.ClangTidyChildStart_ms = SessionStats.ChildStartMs;
                session.ClangTidyChildSetup_ms = SessionStats.ChildSetupMs;
                session.ClangTidyChildParse_ms = SessionStats.ChildParseMs;
                session.ClangTidyChildStop_ms = SessionStats.ChildStopMs;
                session.ClangTidyChildSpawn_ms = SessionStats.SpawnMs;
                session.ClangTidyChildAcquire_ms = SessionStats.AcquireMs;
                session.ClangTidyParserDestroy_ms = SessionStats.DestroyParserMs;
                session.ClangTidyClaimCleanup_ms = SessionStats.ClaimCleanupMs;
                session.ClangTidyStopInstance_ms = SessionStats.StopInstanceMs;
                session.ClangTidyWaitExit_ms = SessionStats.WaitExitMs;
                session.ClangTidyDeleteTemp_ms = SessionStats.DeleteTempMs;
                session.ClangTidyResultStoreCnt = SessionStats.Stores;
                session.ClangTidyResultStore_ms = SessionStats.StoreTimeMs;
                session.DebugCompressCnt = SessionStats.DebugCompressions;
                session.DebugCompress_ms = SessionStats.DebugCompressionMs;
                session.DebugCompressBytesIn = SessionStats.BytesIn;
                session.DebugCompressBytesOut = SessionStats.BytesOut;
                session.ClangTidyParseExceptionsCnt = SessionStats.StoreExceptions;
                session.ParseTaskOverheadCnt = SessionStats.ParseTaskOverheads;
                session.ParseTaskOverhead_ms = SessionStats.ParseTaskOverheadMs;
                session.IncludeDepsUpdateCnt = SessionStats.IncludeDepsUpdates;
                // The IncludeDeps timing columns take their values from the Lock-prefixed
                // SessionStats fields, and the dependency update time itself is set further down.
                session.IncludeDepsHold_ms = SessionStats.LockHeldMs;
                session.IncludeDepsLoad_ms = SessionStats.LockLoadMs;
                session.IncludeDepsScan_ms = SessionStats.LockScanMs;
                session.IncludeDepsSave_ms = SessionStats.LockSaveMs;
                session.IncludeDepsScanStatCnt = SessionStats.ScanStatted;
                session.IncludeDepsScanSkipCnt = SessionStats.ScanSkipped;
                session.IncludeDepsUpdate_ms = SessionStats.IncludeDepsUpdateMs;
                session.DbWriteLockWaitCnt = SessionStats.DbLockWaits;
                session.DbWriteLockWait_ms = SessionStats.DbLockWaitMs;
                session.DbWriteLockHeld_ms = SessionStats.DbLockHeldMs;
                session.ClangTidyStoreHold_ms = SessionStats.StoreHoldMs;
                session.ClangTidyStoreDelete_ms = SessionStats.StoreDeleteMs;
                session.ClangTidyStoreSave_ms = SessionStats.StoreSaveMs;
                session.BufferProvenanceHold_ms = SessionStats.ProvenanceHoldMs;
                session.ParseTaskOverheadHold_ms = SessionStats.OverheadHoldMs;
                session.PrewarmCnt = SessionStats.Prewarms;
                session.PrewarmFilesCnt = SessionStats.FilesHashed;
                session.Prewarm_ms = SessionStats.PrewarmMs;
                session.DatabaseUpdateCnt = SessionStats.DbUpdates;
                session.DatabaseUpdate_ms = SessionStats.DbUpdateMs;
                session.DatabaseCleanupCnt = SessionStats.DbCleanups;
                session.DatabaseCleanup_ms = SessionStats.DbCleanupMs;
                session.SolutionWalkCnt = SessionStats.SolutionWalks;
                session.SolutionWalk_ms = SessionStats.SolutionWalkMs;
                session.SolutionWalkCollectFiles_ms = SessionStats.CollectFilesMs;
                session.SolutionWalkBuildConfigs_ms = SessionStats.BuildConfigsMs;
                session.SolutionWalkCfgCalls = SessionStats.ConfigCalls;
                session.SolutionWalkCfgCacheHits = SessionStats.ConfigCacheHits;
                session.SolutionWalkProjectCfg_ms = SessionStats.ProjectConfigMs;
                session.SolutionWalkFileCfg_ms = SessionStats.FileConfigMs;
                session.SolutionWalkFileProps_ms = SessionStats.FilePropsMs;
                session.SolutionWalkSanitizeCalls = SessionStats.SanitizeCalls;
                session.SolutionWalkSanitizeCacheHits = SessionStats.SanitizeCacheHits;
                session.SolutionWalkSanitize_ms = SessionStats.SanitizeMs;
                session.SolutionWalkDirStats = SessionStats.DirStats;
                session.SolutionWalkDirStatsSkipped = SessionStats.DirStatsSkipped;
                session.SolutionWalkMakefileLoad_ms = SessionStats.MakefileLoadMs;
                session.SolutionWalkMakefileSettings_ms = SessionStats.MakefileSettingsMs;
                session.SolutionWalkAppendIncludes_ms = SessionStats.AppendIncludesMs;
                session.SolutionWalkItemsVisited = SessionStats.ItemsVisited;
                session.SolutionWalkItemsCollected = SessionStats.ItemsCollected;
                session.SolutionWalkItemEnum_ms = SessionStats.ItemEnumMs;
                session.SolutionWalkItemProbe_ms = SessionStats.ItemProbeMs;
                session.FileSaveTriggerCnt = SessionStats.FileSaveTriggers;
                session.FileSaveTrigger_ms = SessionStats.FileSaveTriggerMs;
                session.FileSaveTriggerDependentFilesCnt = SessionStats.DependentFiles;
                session.FileSaveTriggerDependencyPassesCnt = SessionStats.DepPasses;
                session.ManualReparseCnt = SessionStats.ManualReparses;
                session.ManualReparse_ms = SessionStats.ManualReparseMs;
                session.ManualReparseFilesCnt = SessionStats.QueuedFiles;
                session.ManualReparseQueuedItemsCnt = SessionStats.QueuedItems;
                session.BufferUpdateCnt = SessionStats.BufferUpdates;
                session.BufferUpdate_ms = SessionStats.BufferUpdateMs;
                session.BufferUpdateDependentFilesCnt = SessionStats.BufferDependentFiles;
                session.BufferUpdateDependencyPassesCnt = SessionStats.BufferDepPasses;
                session.FanoutRaisedCnt = SessionStats.FanoutRaised;
                session.FanoutAnswerCnt = SessionStats.FanoutAnswers;
                session.FanoutAnswer_ms = SessionStats.FanoutMs;
                session.FanoutQueuedItemsCnt = SessionStats.FanoutQueuedItems;
                session.AppliedFixesCnt = SessionStats.FixesApplied;
                session.ApplyFixesCnt = SessionStats.FixApplies;
                session.EditorLinkProbesCnt = SessionStats.EditorLinkProbes;
                session.EditorLinkProbesUnchangedCnt = SessionStats.EditorLinkProbeUnchanged;
                session.EditorLinkFullRefetchCnt = SessionStats.FullRefetch;
                session.EditorLinkFetchesCnt = SessionStats.EditorLinkFetches;
                session.EditorLinkFetchesUnchangedCnt = SessionStats.EditorLinkFetchUnchanged;
                // A single save writes all the counters together, under the lock taken above.
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Sets the flag and suppresses finalization. The instance holds no context or connection
        /// between calls, and the static DatabaseLock is not disposed here.
        /// </summary>
        public void Dispose()
        {
            if (!m_disposed)
            {
                m_disposed = true;
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A single row of GetFixes. The span fields are nullable because they come straight from
        /// nullable columns.
        /// </summary>
        public class FixEntry
        {
            public int Id;
            public int ProjectItemId;
            public string CheckName;
            public string FilePath;
            public int TriggerLine;
            public int? TriggerSpanStart;
            public int? TriggerSpanLength;
            public int? TriggerSpanMode;
            public string Tooltip;
            public bool Valid;
            public bool HasFix;
            public string ProjectName;
        }

        /// <summary>
        /// A distinct checker configuration from GetResultFacets. Id is the smallest row id that
        /// has this combination, and Json holds ParseFlags, CheckerFilter and WarningFilter.
        /// </summary>
        public class ConfigurationRecord
        {
            public int Id;
            public string Json;
            public string CheckerOptionsJson;
        }

        /// <summary>
        /// Projects are grouped by name and guid together, so two projects with the same name but
        /// different guids give two records.
        /// </summary>
        public class ProjectRecord
        {
            public string Name;
            public string Guid;
        }

        /// <summary>
        /// Key is a check name, with "" for fixes whose check name is null, and Total is that
        /// check's fix count after the filters.
        /// </summary>
        public class CategoryTotal
        {
            public string Key;
            public int Total;
        }

        /// <summary>
        /// A single grouped row of the facet query, holding one check, file and project, plus its
        /// fix count.
        /// </summary>
        private class ItemRow
        {
            public string CheckName;
            public string FilePath;
            public string ProjectName;
            public string ProjectGuid;
            public int Count;
        }

        /// <summary>
        /// Names holds the distinct file paths that have fixes, and Total is the sum of every
        /// grouped count.
        /// </summary>
        public class ProjectScanResult
        {
            public List<CategoryTotal> Summaries;
            public List<ProjectRecord> Projects;
            public List<string> Names;
            public int Total;
        }
    }
}
