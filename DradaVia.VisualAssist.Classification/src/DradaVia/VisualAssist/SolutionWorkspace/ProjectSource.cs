namespace DradaVia.VisualAssist.SolutionWorkspace
{
    /// <summary>
    /// One project of a workspace, as listed in <see cref="WorkspaceSource._projectSource" />.
    /// Nothing in this assembly reads its contents, so it holds none yet.
    /// </summary>
    public struct ProjectSource
    {
    }
}
