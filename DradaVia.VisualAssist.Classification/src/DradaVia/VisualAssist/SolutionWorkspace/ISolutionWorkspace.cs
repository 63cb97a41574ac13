/*
 * Declares a disposable workspace service, set up through Init with a service provider, whose
 * async query yields a WorkspaceSource holding project sources and a failure flag.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DradaVia.VisualAssist.SolutionWorkspace
{
  public interface ISolutionWorkspace : IDisposable
  {
    void Init(IServiceProvider serviceProvider);
    Task<WorkspaceSource> GetWorkspaceProjectsAsync(int requestId, string workspaceFileOrPath, bool includeSourceFiles);
  }

  public struct WorkspaceSource
  {
    public int _requestId;
    public string _workspaceFileOrPath;
    public List<ProjectSource> _projectSource;
    public bool _failed;
  }
}
