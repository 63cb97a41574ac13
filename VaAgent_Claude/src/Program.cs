/*
 * Starts the agent by running ClaudeAppServerHost.RunStdioAsync and returns its integer result as
 * the process exit code.
 */
namespace VaAgent_Claude
{
    internal static class Program
    {
        private static System.Threading.Tasks.Task<int> Main() => ClaudeAppServerHost.RunStdioAsync();
    }
}
