/*
 * Builds a support zip for one source file or for one project of the open solution. The zip
 * describes what the inspection database holds for that subject. CollectFileDump and
 * CollectProjectDump check the inputs through TryGetSolutionDirs, open a database context and hand
 * a content callback to WriteDump. WriteDump creates the zip under the database directory, runs
 * the callback while that context is still open, then adds the solution's settings files.
 * Everything written goes through SupportArchiveWriter as text entries or as expanded deflated
 * blobs. The shared volatile status string tracks progress while a dump runs, and WriteDump clears
 * it when the dump ends.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using TelvoVan.VaCodeInspections.IPC;
namespace TelvoVan.VaCodeInspections.PWServer
{
  internal static class SupportDump
  {
    public const string DumpFolderName = "dumps";
    /// <summary>
    /// Settings files larger than this many bytes (1 MiB) are replaced in the zip by a one-line
    /// note instead of their contents.
    /// </summary>
    private const long MaxSettingsFileSize = 1048576L;
    /// <summary>
    /// A stored parse whose Success value is null or at least this number counts as having no
    /// successful parse in the project summary and README counts.
    /// </summary>
    private const int FailedParseThreshold = 100;
    /// <summary>
    /// Progress text shown while a dump runs, or null when none is running; volatile so that a
    /// reader on another thread sees the latest write.
    /// </summary>
    private static volatile string status;

    /// <summary>
    /// Returns the progress text as last written by WriteDump or WriteProjectDump, or null between
    /// dumps.
    /// </summary>
    internal static string GetCurrentStatus()
    {
      return status;
    }

    /// <summary>
    /// Returns the path of the written zip, or null with error set when the file is unknown, the
    /// server isn't ready or writing fails.
    /// </summary>
    public static string CollectFileDump(InspectionDatabase database, string filePath, out string error)
    {
      try
      {
        string dumpRoot;
        string settingsDir;
        // Fails early with error set when the database is null, the path is blank or the database
        // directory isn't known yet.
        if (!TryGetSolutionDirs(database, filePath, out dumpRoot, out settingsDir, out error))
          return null;
        // The context must stay open for the whole of WriteDump, because the callback below runs
        // its queries against it while the zip is written.
        using (PWCIDbContext context = database.CreateContext())
        {
          // Looks the file up by its canonical form, since that is what the Files table stores;
          // the requested path is kept for the summary so both spellings show.
          string storedName = SolutionManager.GetCanonicalPath(filePath, null);
          dbFile file = context.Files.AsNoTracking().FirstOrDefault(f => f.Path == storedName);
          // The match is exact on the stored path, so a path that canonicalizes differently from
          // the stored row lands here.
          if (file == null)
          {
            error = "the server has nothing on this file - it is not in this solution's database";
            return null;
          }
          // Only the file name (without directories) names the zip, while the full requested path
          // goes into summary.txt.
          return WriteDump(dumpRoot, settingsDir, Path.GetFileName(filePath), writer => WriteFileDump(context, writer, filePath, storedName, file), out error);
        }
      }
      catch (Exception ex)
      {
        return ReportFailure(ex, "file '" + filePath + "'", out error);
      }
    }

    public static string CollectProjectDump(InspectionDatabase database, string projectName, out string error)
    {
      try
      {
        string dumpRoot;
        string settingsDir;
        if (!TryGetSolutionDirs(database, projectName, out dumpRoot, out settingsDir, out error))
          return null;
        using (PWCIDbContext context = database.CreateContext())
        {
          // Several project rows may share one name; all of them are collected, ordered by Id, and
          // dumped together.
          List<dbProject> projects = context.Projects.AsNoTracking().Where(p => p.Name == projectName).OrderBy(p => p.Id).ToList();
          if (projects.Count == 0)
          {
            error = "the server has nothing on project '" + projectName + "'";
            return null;
          }
          return WriteDump(dumpRoot, settingsDir, projectName, writer => WriteProjectDump(context, writer, projectName, projects), out error);
        }
      }
      catch (Exception ex)
      {
        return ReportFailure(ex, "project '" + projectName + "'", out error);
      }
    }

    /// <summary>
    /// Validates the request and reads the two solution directories. Only the dump root is
    /// required: a missing settings directory just leaves settings out of the zip.
    /// </summary>
    private static bool TryGetSolutionDirs(
      InspectionDatabase database,
      string subject,
      out string dumpRoot,
      out string settingsDir,
      out string error)
    {
      dumpRoot = settingsDir = null;
      error = null;
      if (database == null)
      {
        error = "database not open yet";
        return false;
      }
      if (string.IsNullOrWhiteSpace(subject))
      {
        error = "nothing to collect";
        return false;
      }
      PwServerState state = PwServerState.Instance;
      // Both directories are read under one read lock so they come from the same solution state.
      using (ReadLockScope scope = state.AcquireReadLock())
      {
        dumpRoot = state.DatabaseDir;
        settingsDir = state.SolutionCacheDir;
      }
      if (string.IsNullOrEmpty(dumpRoot))
      {
        error = "solution directories not established yet";
        return false;
      }
      return true;
    }

    /// <summary>
    /// Creates dumps/VA-CI-&lt;subject&gt;-&lt;local time&gt;.zip under dumpRoot and runs
    /// writeContent, then WriteSettings, inside one ZipArchive. Returns the zip path; on failure it
    /// deletes the partial file and rethrows. The error out parameter is always null here.
    /// </summary>
    private static string WriteDump(
      string dumpRoot,
      string settingsDir,
      string subject,
      Action<SupportArchiveWriter> writeContent,
      out string error)
    {
      error = null;
      status = "support dump: " + subject;
      string path = null;
      try
      {
        string folder = Path.Combine(dumpRoot, DumpFolderName);
        Directory.CreateDirectory(folder);
        // The subject is made file-name-safe with '_' and the timestamp resolves to seconds. A
        // second dump of the same subject in the same second gets the same path, and File.Create
        // truncates an existing file.
        path = Path.Combine(folder, string.Format("VA-CI-{0}-{1:yyyyMMdd-HHmmss}.zip", ServerUtils.SanitizeFileName(subject, '_'), DateTime.Now));
        using (FileStream fileStream = File.Create(path))
        {
          // The archive is created inside the file stream's using, so disposing it writes the
          // zip's central directory before the stream closes.
          using (ZipArchive archive = new ZipArchive(fileStream, ZipArchiveMode.Create))
          {
            SupportArchiveWriter writer = new SupportArchiveWriter(archive);
            // Content comes first and settings last, so the status text can report the settings
            // step separately.
            writeContent(writer);
            status = "support dump: " + subject + ", writing settings";
            WriteSettings(settingsDir, writer);
          }
        }
      }
      catch
      {
        // By the time this catch runs, both usings have disposed the archive and stream, so the
        // file is closed and can be deleted. A failed delete is ignored so the original exception
        // is the one rethrown.
        if (path != null)
        {
          try
          {
            File.Delete(path);
          }
          catch
          {
          }
        }
        throw;
      }
      finally
      {
        // Cleared on success and on failure alike, so GetCurrentStatus never reports a finished
        // dump as still running.
        status = null;
      }
      PwServerLog.LogInfo("Support", "Support information for '" + subject + "' written to " + path + ".");
      return path;
    }

    /// <summary>
    /// Turns an exception into the caller's error message (its Message only) and logs the full
    /// exception text with the subject; always returns null, so callers can return its result
    /// directly.
    /// </summary>
    private static string ReportFailure(Exception exception, string subject, out string error)
    {
      error = exception.Message;
      PwServerLog.LogError("Support", string.Format("Collecting support information for {0} failed: {1}", subject, exception));
      return null;
    }

    /// <summary>
    /// Writes summary.txt and dependents.txt for the file, then one item-&lt;id&gt;/ folder per
    /// project item that compiles it. Each folder holds its configuration, includes, last parse,
    /// stored results and any raw debug output.
    /// </summary>
    private static void WriteFileDump(
      PWCIDbContext context,
      SupportArchiveWriter writer,
      string requestedPath,
      string storedPath,
      dbFile file)
    {
      // Project and Configuration are loaded with each item because the summary and the per-item
      // configuration text read them; ordering by Id keeps the summary and the folders in the same
      // order.
      List<dbProjectItem> items = context.ProjectItems.AsNoTracking().Include(i => i.Project).Include(i => i.Configuration).Where(i => i.FileId == file.Id).OrderBy(i => i.Id).ToList();
      StringBuilder summary = new StringBuilder();
      AppendHeader(summary, "file");
      AppendFileInfo(summary, requestedPath, storedPath, file);
      summary.AppendLine(string.Format("Project items ({0})", items.Count));
      if (items.Count == 0)
        summary.AppendLine("  (none - this file is only a dependency of other items, never compiled on its own)");
      foreach (dbProjectItem item in items)
      {
        AppendItemInfo(summary, item);
        summary.AppendLine(string.Format("    details in:       item-{0}/", item.Id));
      }
      writer.WriteTextEntry("summary.txt", summary.ToString());
      writer.WriteTextEntry("dependents.txt", BuildDependents(context, file));
      foreach (dbProjectItem item in items)
      {
        string folder = string.Format("item-{0}/", item.Id);
        // The owner text names the item and its project; when the configuration row is missing,
        // BuildConfiguration reports the item's ConfigurationId instead.
        writer.WriteTextEntry(folder + "configuration.txt", BuildConfiguration(item.Configuration, string.Format("item {0} ('{1}') of project '{2}'", item.Id, item.Name, item.Project?.Name ?? "(unknown)"), item.ConfigurationId));
        writer.WriteTextEntry(folder + "includes.txt", BuildIncludes(context, item));
        // One parse sketch per item is read here and shared by parse.txt and the raw output files,
        // so both describe the same row.
        dbParseResultsSketch sketch = context.ParseResultsSketches.AsNoTracking().FirstOrDefault(s => s.ProjectItemId == item.Id);
        writer.WriteTextEntry(folder + "parse.txt", BuildParseInfo(item, sketch));
        writer.WriteTextEntry(folder + "fixes.txt", BuildFixes(context, item));
        WriteRawOutput(writer, folder, sketch);
      }
    }

    /// <summary>
    /// Writes the project-level summary, item list and configurations, then one folder per item
    /// under items/, and finally items/README.txt. The README goes last because it reports the
    /// raw-output count that only the item loop can know.
    /// </summary>
    private static void WriteProjectDump(
      PWCIDbContext context,
      SupportArchiveWriter writer,
      string projectName,
      List<dbProject> projects)
    {
      List<int> projectIds = projects.Select(p => p.Id).ToList();
      // File is included so the item list can show each item's file path; ordering by Name also
      // sets the order of the items/ folders.
      List<dbProjectItem> items = context.ProjectItems.AsNoTracking().Include(i => i.File).Where(i => projectIds.Contains(i.ProjectId)).OrderBy(i => i.Name).ToList();
      List<int> itemIds = items.Select(i => i.Id).ToList();
      // Items share configurations by hash, so only distinct non-null hashes are queried; an item
      // whose hash has no row is simply absent from configurations.txt.
      List<string> configurationHashes = items.Select(i => i.ConfigurationId).Where(c => c != null).Distinct().ToList();
      List<dbConfiguration> configurations = context.Configurations.AsNoTracking().Where(c => configurationHashes.Contains(c.HashId)).ToList();
      // The projection reads only the four columns the summary needs, not the sketch's debug text
      // and deflated blobs. Grouping happens in memory after ToList and keeps the first row
      // returned for an item that has more than one.
      Dictionary<int, ParseStats> parseStatsById = context.ParseResultsSketches.AsNoTracking().Where(s => itemIds.Contains(s.ProjectItemId)).Select(s => new ParseStats()
      {
        ProjectItemId = s.ProjectItemId,
        Success = s.Success,
        StartTime = s.StartTime,
        EndTime = s.EndTime
      }).ToList().GroupBy(s => s.ProjectItemId).ToDictionary(g => g.Key, g => g.First());
      List<dbProjectItem> unparsedItems = items.Where(item =>
      {
        ParseStats stats;
        // Example: no sketch, or Success null, or Success 150 each count as unparsed; Success 0
        // counts as parsed.
        return !parseStatsById.TryGetValue(item.Id, out stats) || !stats.Success.HasValue || stats.Success.Value >= FailedParseThreshold;
      }).ToList();
      // A count only; the per-item fixes themselves are read later by BuildFixes.
      int fixCount = context.Fixes.AsNoTracking().Count(f => itemIds.Contains(f.ProjectItemId));
      writer.WriteTextEntry("summary.txt", BuildProjectSummary(projectName, projects, items, configurations, parseStatsById, unparsedItems.Count, fixCount));
      writer.WriteTextEntry("items.txt", BuildItemList(projectName, items, parseStatsById));
      StringBuilder configurationText = new StringBuilder();
      // Configurations are listed by name, case-insensitively, each followed by a 100-dash
      // separator line.
      foreach (dbConfiguration configuration in configurations.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
      {
        configurationText.AppendLine(BuildConfiguration(configuration, "configuration " + configuration.HashId, configuration.HashId));
        configurationText.AppendLine(new string('-', 100));
      }
      writer.WriteTextEntry("configurations.txt", configurationText.ToString());
      int rawOutputCount = 0;
      int itemNumber = 0;
      foreach (dbProjectItem item in items)
      {
        // Progress reads like "support dump: Foo, item 3 of 40"; the counter is incremented before
        // formatting, so it starts at 1.
        status = string.Format("support dump: {0}, item {1} of {2}", projectName, ++itemNumber, items.Count);
        dbParseResultsSketch sketch = context.ParseResultsSketches.AsNoTracking().FirstOrDefault(s => s.ProjectItemId == item.Id);
        // The folder is <item id>-<sanitized name>. The id keeps folders distinct even when two
        // items sanitize to the same name, and a null name falls back to "item".
        string folder = string.Format("items/{0}-{1}/", item.Id, ServerUtils.SanitizeFileName(item.Name ?? "item", '_'));
        writer.WriteTextEntry(folder + "parse.txt", BuildParseInfo(item, sketch));
        writer.WriteTextEntry(folder + "fixes.txt", BuildFixes(context, item));
        // Only items whose sketch produced at least one raw file add to the count given in the
        // README.
        if (sketch != null && WriteRawOutput(writer, folder, sketch))
          ++rawOutputCount;
      }
      writer.WriteTextEntry("items/README.txt", string.Format("One folder per project item of '{0}' ({1}), named id-item.", projectName, items.Count) + Environment.NewLine + "  parse.txt   how that item last parsed, and what was stored for it" + Environment.NewLine + "  fixes.txt   its stored results" + Environment.NewLine + "  params.txt / stderr.txt / stdout.txt / debug.yaml   clang-tidy's raw output" + Environment.NewLine + Environment.NewLine + string.Format("{0} item(s) carry raw output here, {1} item(s) have no successful stored parse.", rawOutputCount, unparsedItems.Count) + " An item without raw output stored none - see the parse.txt beside each, which reports what the database holds for it." + Environment.NewLine);
    }

    /// <summary>
    /// Builds summary.txt for a project dump. It lists every project row sharing the name with its
    /// flags and current configuration, then item totals broken down by processing state and by
    /// dirty state, then a guide to the zip's layout.
    /// </summary>
    private static string BuildProjectSummary(
      string projectName,
      List<dbProject> projects,
      List<dbProjectItem> items,
      List<dbConfiguration> configurations,
      Dictionary<int, ParseStats> parseStatsById,
      int unparsedCount,
      int fixCount)
    {
      StringBuilder builder = new StringBuilder();
      AppendHeader(builder, "project");
      builder.AppendLine("Project: '" + projectName + "'" + (projects.Count > 1 ? string.Format(" - {0} projects share this name, all of them below", projects.Count) : ""));
      foreach (dbProject project in projects)
      {
        builder.AppendLine(string.Format("  id {0}  guid {1}", project.Id, project.Guid ?? "(none)"));
        builder.AppendLine("    startup project:  " + (project.IsStartupProject ? "yes" : "no"));
        // Excluded rows are told apart by IsAbsent: absent ones are described as not in the
        // solution right now, the rest as excluded or removed by the user.
        builder.AppendLine("    parked:           " + (project.IsExcluded ? (project.IsAbsent ? "yes - not in the solution right now; rows kept across walks, never queued" : "yes - excluded by the user, or removed under 'delete the results'; never queued") : "no"));
        builder.AppendLine("    current config:   " + (project.CurrentConfigurationId ?? "(none)"));
      }
      builder.AppendLine();
      // "stored parse(s)" counts items that have at least one sketch row, since parseStatsById
      // holds one entry per item.
      builder.AppendLine(string.Format("{0} project item(s), {1} distinct configuration(s),", items.Count, configurations.Count) + string.Format(" {0} stored result(s), {1} stored parse(s)", fixCount, parseStatsById.Count));
      // Groups are ordered by the enum's name text, not its numeric value, so the lines come out
      // alphabetically.
      foreach (IGrouping<ProjectItemProcessingState, dbProjectItem> group in items.GroupBy(i => i.ProcessingState).OrderBy(g => g.Key.ToString()))
        builder.AppendLine(string.Format("    processing {0}: {1}", group.Key, group.Count()));
      foreach (IGrouping<ProjectItemDirtyState, dbProjectItem> group in items.GroupBy(i => i.DirtyState).OrderBy(g => g.Key.ToString()))
        builder.AppendLine(string.Format("    dirt {0}: {1}", group.Key, group.Count()));
      builder.AppendLine(string.Format("    no successful parse stored: {0}", unparsedCount));
      builder.AppendLine();
      builder.AppendLine("Raw clang-tidy output (stdout / yaml) is included for every item, in full. Expanded, a whole");
      builder.AppendLine("project's worth runs to hundreds of MB, so a big project makes a big zip.");
      builder.AppendLine();
      builder.AppendLine("  items.txt           one line per project item");
      builder.AppendLine("  configurations.txt  each distinct compilation configuration, in full");
      builder.AppendLine("  items/              one folder per project item: its parse, results and raw output");
      builder.AppendLine("  settings/           this solution's PW settings and suppression rules");
      return builder.ToString();
    }

    /// <summary>
    /// Builds items.txt as a fixed-width table: item id, parse outcome, duration, dirty/processing
    /// state, an 8-character configuration hash prefix, and the file path (or the item name when no
    /// file row is loaded).
    /// </summary>
    private static string BuildItemList(
      string projectName,
      List<dbProjectItem> items,
      Dictionary<int, ParseStats> parseStatsById)
    {
      StringBuilder builder = new StringBuilder();
      builder.AppendLine(string.Format("Items of project '{0}' ({1})", projectName, items.Count));
      builder.AppendLine();
      builder.AppendLine(string.Format("  {0,6}  {1,-26} {2,12}  {3,-30} {4,-9} file", "item", "parse", "duration", "dirt/processing", "config"));
      foreach (dbProjectItem item in items)
      {
        ParseStats stats;
        // A miss leaves stats null, which the line below prints as "(never parsed)" with a blank
        // duration column.
        parseStatsById.TryGetValue(item.Id, out stats);
        builder.AppendLine(string.Format("  {0,6}  {1,-26}", item.Id, stats == null ? "(never parsed)" : FormatSuccess(stats.Success)) + string.Format(" {0,12}", stats == null ? "" : FormatDuration(stats.StartTime, stats.EndTime)) + string.Format("  {0,-30}", item.DirtyState.ToString() + "/" + item.ProcessingState.ToString()) + string.Format(" {0,-9} {1}", ShortHash(item.ConfigurationId), item.File?.Path ?? item.Name));
      }
      return builder.ToString();
    }

    /// <summary>
    /// Writes params.txt and stderr.txt when their text is non-empty, and stdout.txt and debug.yaml
    /// expanded from their deflated blobs. Returns true when at least one deflated entry was
    /// written.
    /// </summary>
    private static bool WriteRawOutput(
      SupportArchiveWriter writer,
      string folder,
      dbParseResultsSketch sketch)
    {
      if (sketch == null)
        return false;
      writer.WriteTextIfAny(folder + "params.txt", sketch.DebugParams);
      writer.WriteTextIfAny(folder + "stderr.txt", sketch.DebugStderr);
      bool wroteStdout = writer.WriteDeflatedEntry(folder + "stdout.txt", sketch.DebugStdoutZ);
      bool wroteYaml = writer.WriteDeflatedEntry(folder + "debug.yaml", sketch.DebugYamlZ);
      // The non-short-circuit | ensures both deflated entries were already attempted above; the
      // result only feeds the README count.
      return wroteStdout | wroteYaml;
    }

    /// <summary>
    /// Opens a summary with the solution, build target, database path, server assembly version and
    /// whether debug output is being stored; the three paths are read together under the state's
    /// read lock.
    /// </summary>
    private static void AppendHeader(StringBuilder builder, string kind)
    {
      PwServerState state = PwServerState.Instance;
      string solution;
      string buildTarget;
      string databaseName;
      using (ReadLockScope scope = state.AcquireReadLock())
      {
        solution = state.SolutionFilePath;
        buildTarget = state.TargetName;
        databaseName = state.DatabasePath;
      }
      builder.AppendLine("Visual Assist - project-wide code inspections: support information (" + kind + ")");
      builder.AppendLine("Collected:    " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
      // A null version concatenates as an empty string, leaving the line blank after the label.
      builder.AppendLine("Server:       " + typeof(SupportDump).Assembly.GetName().Version?.ToString());
      builder.AppendLine("Solution:     " + (solution ?? "(none)"));
      builder.AppendLine("Build target: " + (buildTarget ?? "(none)"));
      builder.AppendLine("Database:     " + (databaseName ?? "(none)"));
      // When debug output storage is off, this line tells the reader why raw output may be
      // missing.
      builder.AppendLine("Debug output stored: " + (state.StoreDebugOutput ? "yes" : "NO - see the Debug tools options"));
      builder.AppendLine();
    }

    /// <summary>
    /// Appends the file row's identity, timestamps, size and hashes to summary.txt, ending with the
    /// up-to-date verdict from DescribeUpToDate.
    /// </summary>
    private static void AppendFileInfo(StringBuilder builder, string requestedPath, string storedPath, dbFile file)
    {
      builder.AppendLine("File");
      builder.AppendLine("  requested:        " + requestedPath);
      builder.AppendLine("  as stored:        " + storedPath);
      builder.AppendLine("  id:               " + file.Id.ToString());
      builder.AppendLine("  original name:    " + (file.OriginalFileName ?? "(none)"));
      builder.AppendLine("  last modified:    " + FormatTime(file.LastModified));
      builder.AppendLine("  size:             " + (file.Size?.ToString() ?? "(unknown)"));
      builder.AppendLine("  sha256:           " + (file.Sha256Hash ?? "(none)"));
      builder.AppendLine("  parsed from:      " + (file.ParsedFromBuffer ? "unsaved editor buffer" : "disk"));
      builder.AppendLine("  parsed content:   " + (file.ParsedContentSha ?? "(none)"));
      builder.AppendLine("  up to date:       " + DescribeUpToDate(file));
      builder.AppendLine();
    }

    /// <summary>
    /// Appends one indented block per project item; WriteFileDump adds the item's folder name after
    /// it.
    /// </summary>
    private static void AppendItemInfo(StringBuilder builder, dbProjectItem item)
    {
      builder.AppendLine(string.Format("  item {0}: '{1}' in project '{2}'", item.Id, item.Name, item.Project?.Name ?? "(unknown)"));
      builder.AppendLine(string.Format("    dirty state:      {0}", item.DirtyState));
      builder.AppendLine(string.Format("    processing state: {0}", item.ProcessingState));
      // A null DependenciesGenerated is shown as "not generated yet"; otherwise the stored value
      // is printed as is.
      builder.AppendLine("    dependencies:     " + (!item.DependenciesGenerated.HasValue ? "not generated yet" : item.DependenciesGenerated.Value.ToString()));
      builder.AppendLine("    configuration:    " + (item.ConfigurationId ?? "(none)"));
    }

    /// <summary>
    /// Lists the items that depend on this file, which is the reverse of BuildIncludes (the files
    /// one item depends on). Each line shows the item id, dependency type, the item's file path or
    /// name, and its project.
    /// </summary>
    private static string BuildDependents(PWCIDbContext context, dbFile file)
    {
      // ProjectItem is included twice so that both its Project and its File are loaded through
      // ThenInclude.
      List<dbProjectItemDependency> dependencies = context.ProjectItemDependencies.AsNoTracking().Include(d => d.ProjectItem).ThenInclude(i => i.Project).Include(d => d.ProjectItem).ThenInclude(i => i.File).Where(d => d.DependsOnFileId == file.Id).OrderBy(d => d.ProjectItemId).ToList();
      StringBuilder builder = new StringBuilder();
      builder.AppendLine(string.Format("Project items that depend on '{0}' ({1})", file.Path, dependencies.Count));
      builder.AppendLine("- i.e. what a change to this file reparses.");
      builder.AppendLine();
      foreach (dbProjectItemDependency dependency in dependencies)
        builder.AppendLine(string.Format("  item {0}  {1,-12}  ", dependency.ProjectItemId, dependency.DependencyType) + (dependency.ProjectItem?.File?.Path ?? dependency.ProjectItem?.Name ?? "(unknown)") + "  [" + (dependency.ProjectItem?.Project?.Name ?? "(unknown project)") + "]");
      return builder.ToString();
    }

    /// <summary>
    /// Formats one configuration row in full, including each semicolon list via AppendList. A null
    /// row yields only a note naming the id that had no row.
    /// </summary>
    private static string BuildConfiguration(dbConfiguration configuration, string owner, string configurationId)
    {
      StringBuilder builder = new StringBuilder();
      builder.AppendLine("Compilation configuration for " + owner);
      builder.AppendLine();
      if (configuration == null)
      {
        builder.AppendLine("(no configuration row for id '" + (configurationId ?? "(none)") + "')");
        return builder.ToString();
      }
      builder.AppendLine("Id (hash):            " + configuration.HashId);
      builder.AppendLine("Name:                 " + (configuration.Name ?? "(none)"));
      builder.AppendLine("Target:               " + (configuration.Target ?? "(none)"));
      builder.AppendLine("Platform toolset:     " + (configuration.PlatformToolset ?? "(none)"));
      builder.AppendLine("VS version:           " + (configuration.VSVer ?? "(none)"));
      builder.AppendLine("C++ standard:         " + (configuration.CppStd?.ToString() ?? "(default)"));
      builder.AppendLine("64-bit:               " + FormatBool(configuration.Is64Bit));
      builder.AppendLine("Managed:              " + FormatBool(configuration.IsManaged));
      builder.AppendLine("Compile as C:         " + FormatBool(configuration.CompileAsC));
      builder.AppendLine("No standard includes: " + FormatBool(configuration.NoStdInc));
      builder.AppendLine("Precompiled header:   " + (configuration.StdafxH ?? "(none)"));
      builder.AppendLine("UTF-8 if no BOM:      " + FormatBool(configuration.UTF8IfNoBom));
      builder.AppendLine("Auto-detect UTF-8:    " + FormatBool(configuration.AutoDetectUtf8));
      builder.AppendLine("Suppress errors:      " + FormatBool(configuration.SuppressErrors));
      builder.AppendLine("Enable warnings:      " + FormatBool(configuration.EnableWarnings));
      builder.AppendLine("Extensionless=header: " + FormatBool(configuration.ExtensionlessFileIsHeader));
      builder.AppendLine("Header extensions:    " + (configuration.ExtHeader ?? "(none)"));
      builder.AppendLine("Checkers config hash: " + (configuration.CheckersConfigHashId ?? "(none)"));
      AppendList(builder, "Defines", configuration.Defines);
      AppendList(builder, "Forced includes", configuration.ForcedIncludes);
      AppendList(builder, "User include dirs", configuration.UserIncludeDirs);
      AppendList(builder, "System include dirs", configuration.SystemIncludeDirs);
      AppendList(builder, "Source dirs", configuration.SourceDirs);
      AppendList(builder, "Additional compile flags", configuration.AdditionalCompileFlags);
      AppendList(builder, "Checkers", configuration.Checkers);
      return builder.ToString();
    }

    /// <summary>
    /// Lists the files one item depends on, with dependency types, sorted by path
    /// case-insensitively.
    /// </summary>
    private static string BuildIncludes(PWCIDbContext context, dbProjectItem item)
    {
      // Sorting with a .NET StringComparer has to run in memory, hence the first ToList; rows
      // without a loaded file sort by a null key and print as "(missing file row)".
      List<dbProjectItemDependency> dependencies = context.ProjectItemDependencies.AsNoTracking().Include(d => d.DependsOnFile).Where(d => d.ProjectItemId == item.Id).ToList().OrderBy(d => d.DependsOnFile?.Path, StringComparer.OrdinalIgnoreCase).ToList();
      StringBuilder builder = new StringBuilder();
      builder.AppendLine(string.Format("Files item {0} depends on ({1})", item.Id, dependencies.Count));
      builder.AppendLine();
      foreach (dbProjectItemDependency dependency in dependencies)
        builder.AppendLine(string.Format("  {0,-12}  {1}", dependency.DependencyType, dependency.DependsOnFile?.Path ?? "(missing file row)"));
      return builder.ToString();
    }

    /// <summary>
    /// Describes the item's stored parse sketch: outcome, UTC times, duration, flags, filters and
    /// how much debug output it holds. A null sketch yields a short explanation instead.
    /// </summary>
    private static string BuildParseInfo(dbProjectItem item, dbParseResultsSketch sketch)
    {
      StringBuilder builder = new StringBuilder();
      builder.AppendLine(string.Format("Last stored parse of item {0} ('{1}')", item.Id, item.Name));
      builder.AppendLine();
      if (sketch == null)
      {
        builder.AppendLine("(no parse stored - this item has not been parsed since the database was created,");
        builder.AppendLine(" or its results were swept)");
        return builder.ToString();
      }
      builder.AppendLine("Sketch id:       " + sketch.Id.ToString());
      builder.AppendLine("Parse guid:      " + (sketch.ParseGuid ?? "(none)"));
      builder.AppendLine("Success:         " + FormatSuccess(sketch.Success));
      builder.AppendLine("Started (UTC):   " + FormatTime(sketch.StartTime));
      builder.AppendLine("Ended (UTC):     " + FormatTime(sketch.EndTime));
      builder.AppendLine("Duration:        " + FormatDuration(sketch.StartTime, sketch.EndTime));
      builder.AppendLine("Parse flags:     " + (sketch.ParseFlags?.ToString() ?? "(none)"));
      builder.AppendLine("Project dir:     " + (sketch.ProjectDir ?? "(none)"));
      builder.AppendLine("Checker filter:  " + (sketch.CheckerFilter ?? "(none)"));
      builder.AppendLine("Warning filter:  " + (sketch.WarningFilter ?? "(none)"));
      builder.AppendLine("Checker options: " + (sketch.CheckerOptions ?? "(none)"));
      builder.AppendLine();
      builder.AppendLine("Debug output (stored deflated, expanded into this dump):");
      // Text fields are measured in characters and deflated blobs in compressed bytes, so the two
      // kinds of size aren't comparable.
      builder.AppendLine("  params.txt:  " + FormatCharCount(sketch.DebugParams?.Length));
      builder.AppendLine("  stderr.txt:  " + FormatCharCount(sketch.DebugStderr?.Length));
      builder.AppendLine("  stdout.txt:  " + FormatDeflated(sketch.DebugStdoutZ));
      builder.AppendLine("  debug.yaml:  " + FormatDeflated(sketch.DebugYamlZ));
      return builder.ToString();
    }

    /// <summary>
    /// Lists the item's stored results ordered by trigger line, then Id, with tooltip and quick-fix
    /// JSON each forced onto one line.
    /// </summary>
    private static string BuildFixes(PWCIDbContext context, dbProjectItem item)
    {
      List<dbFix> fixes = context.Fixes.AsNoTracking().Include(f => f.File).Where(f => f.ProjectItemId == item.Id).OrderBy(f => f.TriggerLine).ThenBy(f => f.Id).ToList();
      StringBuilder builder = new StringBuilder();
      builder.AppendLine(string.Format("Results stored for item {0} ('{1}') ({2})", item.Id, item.Name, fixes.Count));
      builder.AppendLine();
      foreach (dbFix fix in fixes)
      {
        // Example: TriggerSpanStart 12, length 5 and a null mode print as "span=12+5 (mode -)".
        builder.AppendLine(string.Format("  [{0}] {1}  {2}:{3}", fix.Id, fix.CheckName, fix.File?.Path ?? "(no file)", fix.TriggerLine) + string.Format("  valid={0}  hasFix={1}", fix.Valid, fix.HasFix) + "  span=" + (fix.TriggerSpanStart?.ToString() ?? "-") + "+" + (fix.TriggerSpanLength?.ToString() ?? "-") + " (mode " + (fix.TriggerSpanMode?.ToString() ?? "-") + ")");
        builder.AppendLine("      " + SingleLine(fix.Tooltip));
        builder.AppendLine("      " + SingleLine(fix.QuickFixSketchJson));
      }
      return builder.ToString();
    }

    /// <summary>
    /// Copies the top-level *.json files of the settings directory into settings/, ordered by name
    /// case-insensitively. A file that can't be read becomes &lt;name&gt;.error.txt; failing to
    /// list the directory becomes settings/error.txt.
    /// </summary>
    private static void WriteSettings(string settingsDir, SupportArchiveWriter writer)
    {
      // No settings directory means the zip simply has no settings/ folder.
      if (string.IsNullOrEmpty(settingsDir))
        return;
      try
      {
        foreach (string file in Directory.GetFiles(settingsDir, "*.json").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
          try
          {
            FileInfo fileInfo = new FileInfo(file);
            // Oversized files are noted with their byte count rather than read into memory.
            writer.WriteTextEntry("settings/" + fileInfo.Name, fileInfo.Length > MaxSettingsFileSize ? string.Format("({0} is {1} bytes - too large to include)", fileInfo.Name, fileInfo.Length) : File.ReadAllText(file));
          }
          catch (Exception ex)
          {
            writer.WriteTextEntry("settings/" + Path.GetFileName(file) + ".error.txt", ex.Message);
          }
        }
      }
      catch (Exception ex)
      {
        writer.WriteTextEntry("settings/error.txt", ex.Message);
      }
    }

    /// <summary>
    /// Splits a semicolon-separated value into trimmed, non-empty entries under a "Title (count)"
    /// heading. Example: "A; ;B" gives a count of 2; a null value prints a count of 0.
    /// </summary>
    private static void AppendList(StringBuilder builder, string title, string values)
    {
      builder.AppendLine();
      List<string> list = (values ?? "").Split(new char[1]
      {
        ';'
      }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
      builder.AppendLine(string.Format("{0} ({1})", title, list.Count));
      foreach (string value in list)
        builder.AppendLine("  " + value);
    }

    /// <summary>
    /// Compares the hash of the content that was parsed with the file's recorded hash, ignoring
    /// letter case; either hash missing gives "unknown".
    /// </summary>
    private static string DescribeUpToDate(dbFile file)
    {
      if (string.IsNullOrEmpty(file.ParsedContentSha) || string.IsNullOrEmpty(file.Sha256Hash))
        return "unknown (no hash on one side)";
      if (!string.Equals(file.ParsedContentSha, file.Sha256Hash, StringComparison.OrdinalIgnoreCase))
        return "NO - the file changed since the stored results were produced";
      return "yes - the stored results reflect the file on disk";
    }

    /// <summary>
    /// Null means the configuration left the option unset, shown as "(default)".
    /// </summary>
    private static string FormatBool(bool? value)
    {
      if (value.HasValue)
        return value.Value ? "yes" : "no";
      return "(default)";
    }

    /// <summary>
    /// Converts to UTC before formatting, so stored offsets don't change the printed time; null
    /// prints "(none)".
    /// </summary>
    private static string FormatTime(DateTimeOffset? time)
    {
      return time?.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss") ?? "(none)";
    }

    /// <summary>
    /// Both null and zero length print "(empty)".
    /// </summary>
    private static string FormatCharCount(int? length)
    {
      if (length.HasValue && length.Value != 0)
        return string.Format("{0} chars", length);
      return "(empty)";
    }

    /// <summary>
    /// Both null and zero length print "(not stored)", matching the cases WriteDeflatedEntry skips.
    /// </summary>
    private static string FormatDeflated(byte[] data)
    {
      if (data != null && data.Length != 0)
        return string.Format("{0} bytes deflated", data.Length);
      return "(not stored)";
    }

    /// <summary>
    /// Keeps at most the first 8 characters; a shorter hash is shown whole.
    /// </summary>
    private static string ShortHash(string hash)
    {
      if (!string.IsNullOrEmpty(hash))
        return hash.Substring(0, Math.Min(8, hash.Length));
      return "(none)";
    }

    private static string FormatSuccess(int? success)
    {
      // Prints the enum's formatting of the number followed by the raw value, so the number stays
      // visible even when no member matches.
      if (success.HasValue)
        return string.Format("{0} ({1})", (SuccessType) success.Value, success.Value);
      return "(none)";
    }

    /// <summary>
    /// Example: a start at 10:00:00.000 and an end at 10:00:01.500 give "1,500 ms"; N0 rounds to
    /// whole milliseconds with invariant grouping.
    /// </summary>
    private static string FormatDuration(DateTimeOffset? start, DateTimeOffset? end)
    {
      if (start.HasValue && end.HasValue)
        return (end.Value - start.Value).TotalMilliseconds.ToString("N0", CultureInfo.InvariantCulture) + " ms";
      return "(unknown)";
    }

    /// <summary>
    /// Drops carriage returns and turns line feeds into spaces, so "a\r\nb" becomes "a b"; null or
    /// empty prints "(none)".
    /// </summary>
    private static string SingleLine(string s)
    {
      if (!string.IsNullOrEmpty(s))
        return s.Replace("\r", "").Replace("\n", " ");
      return "(none)";
    }

    /// <summary>
    /// Wraps the open archive so every entry is written the same way: UTF-8 without a byte order
    /// mark, optimal compression, and each entry stream closed before the next is created.
    /// </summary>
    private sealed class SupportArchiveWriter
    {
      private readonly ZipArchive archive;

      public SupportArchiveWriter(ZipArchive archive) => this.archive = archive;

      public void WriteTextEntry(string entryName, string text)
      {
        // Disposing the StreamWriter also closes the entry stream. ZipArchive in Create mode
        // expects that before another entry is opened.
        using (StreamWriter streamWriter = new StreamWriter(this.archive.CreateEntry(entryName, CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
          streamWriter.Write(text ?? "");
      }

      /// <summary>
      /// Expands a deflated blob into a new entry. Returns false and creates nothing for null or
      /// empty input; otherwise returns true, even when decompression fails.
      /// </summary>
      public bool WriteDeflatedEntry(string entryName, byte[] deflated)
      {
        if (deflated == null || deflated.Length == 0)
          return false;
        using (Stream stream = this.archive.CreateEntry(entryName, CompressionLevel.Optimal).Open())
        {
          try
          {
            ServerUtils.DecompressToStream(deflated, stream);
          }
          catch (Exception ex)
          {
            // On failure some expanded output may already be in the entry, so the note starts on a
            // new line after it.
            byte[] bytes = new UTF8Encoding(false).GetBytes(string.Format("{0}(cannot decompress {1} bytes: {2}){3}", Environment.NewLine, deflated.Length, ex.Message, Environment.NewLine));
            stream.Write(bytes, 0, bytes.Length);
          }
          return true;
        }
      }

      /// <summary>
      /// Unlike WriteTextEntry, creates no entry at all for null or empty text.
      /// </summary>
      public void WriteTextIfAny(string entryName, string text)
      {
        if (string.IsNullOrEmpty(text))
          return;
        this.WriteTextEntry(entryName, text);
      }
    }

    /// <summary>
    /// Holds the four sketch columns that the project summary and item list need, one per project
    /// item.
    /// </summary>
    private sealed class ParseStats
    {
      public int ProjectItemId;
      public int? Success;
      public DateTimeOffset? StartTime;
      public DateTimeOffset? EndTime;
    }
  }
}
