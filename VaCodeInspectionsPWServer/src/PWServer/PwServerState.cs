/*
 * Holds server paths, solution identity, checker settings and flags in one static shared Instance,
 * which inherits LockedBase's lock. Several flags are volatile so other threads read their latest
 * written value. ReleaseInstanceMutex gives up and disposes the held Mutex.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TelvoVan.VaCodeInspections.PWServer {
  internal class PwServerState: LockedBase {
    public string SolutionName;
    public string SolutionDir;
    public string SolutionFilePath;
    public Guid SolutionId;
    public string CacheDir;
    public string SolutionCacheDir;
    public string DatabaseDir;
    public string DatabasePath;
    public string TargetName;
    public string TempDir;
    public CheckersConfig CheckerSettings = null;
    public string CheckersConfigHashId = null;
    public int FanoutPolicy;
    public volatile bool ConfirmEachParse = false;
    public volatile bool ConfirmFlagToParser = false;
    public volatile bool IsReady = false;
    public bool AcceptAsNew = false;
    public Mutex InstanceMutex;
    public volatile bool IsDatabaseLockedElsewhere = false;
    public volatile bool IsRecovered = false;
    public volatile bool IsDatabaseEmpty = false;
    public bool IsUpdateBatchOpen = false;

    public void ReleaseInstanceMutex() {
      // The field is cleared first, so a second call finds null and does nothing. Release and
      // dispose each swallow errors, such as ReleaseMutex throwing when this thread does not own
      // the mutex.
      Mutex m = InstanceMutex;
      InstanceMutex = null;
      try {
        m?.ReleaseMutex();
      } catch { }
      try {
        m?.Dispose();
      } catch { }
    }

    public bool IsActive = true;
    public string DatabaseName = PWCIDbContext.dbName;
    public string TempFolder = "temp";
    public int FanoutThreshold = 20;
    public volatile bool StoreDebugOutput = true;
    /// <summary>
    /// Keyed by solution string and project Guid; each SortedList keeps its updates ordered by
    /// integer key.
    /// </summary>
    public readonly Dictionary<(string sln, Guid proj), SortedList<int, IPC.Messages.PWServer.UpdateSolutionProject>> PendingUpdates = new Dictionary<(string sln, Guid proj), SortedList<int, IPC.Messages.PWServer.UpdateSolutionProject>>();

    internal PwServerState() {
    }

    public static PwServerState Instance = new PwServerState();
    public readonly static string DbIdentifier = "PWCIdbs";
  }
}
