using Xunit;

namespace Program.Tests.Agent;

public class ClaudeHostTests
{
    [Fact]
    public void Requests_are_answered_and_a_turn_without_the_cli_fails_with_the_not_found_text()
    {
        // The CLI path does not exist and PATH holds only system directories, so the host cannot
        // start any claude binary.
        using var host = new JsonLineProcess("VaAgent_Claude.dll",
            new Dictionary<string, string> { ["VA_CLAUDE_CLI"] = "/nonexistent/claude", ["PATH"] = "/usr/bin:/bin" });

        Assert.Empty(host.Request(1, "initialize")["result"].AsObject());
        Assert.Equal("thread-1", host.Request(2, "thread/start")["result"]["thread"]["id"].GetValue<string>());
        // -32601 is the JSON-RPC method-not-found code.
        Assert.Equal(-32601, host.Request(3, "no/such/method")["error"]["code"].GetValue<int>());

        host.Request(4, "turn/start", "{\"threadId\":\"thread-1\",\"input\":[{\"type\":\"text\",\"text\":\"hi\"}]}");
        var completed = host.Notification("turn/completed");
        Assert.Equal("failed", completed["params"]["turn"]["status"].GetValue<string>());
        Assert.Contains("not found", completed["params"].ToJsonString());
    }
}
