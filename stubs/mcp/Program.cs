// Stand-in for the editor's MCP tools server (the "va" server that config/value/write names in
// mcp_servers.va): an MCP server over stdio, built on the ModelContextProtocol package, with one
// tool that reads a file's lines by path. A path that cannot be read makes the tool fail.
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace VaMcpStub;

public static class Program
{
    public static async Task Main()
    {
        var options = new McpServerOptions
        {
            ServerInfo = new Implementation { Name = "va", Version = "1.0" },
            ToolCollection = [McpServerTool.Create(ReadFile, new McpServerToolCreateOptions { Name = "read_file" })],
        };
        await using var server = McpServer.Create(new StdioServerTransport(options), options);
        await server.RunAsync();
    }

    [Description("Reads a file by its full path and returns its lines, each as '<line number>: <text>'.")]
    private static string ReadFile([Description("Full path of the file to read.")] string path)
    {
        string[] lines;
        try
        {
            lines = File.ReadAllLines(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new McpException(ex.Message);
        }

        var text = new StringBuilder();
        for (int i = 0; i < lines.Length; i++)
        {
            text.Append(i + 1).Append(": ").Append(lines[i]).Append('\n');
        }

        return text.ToString();
    }
}
