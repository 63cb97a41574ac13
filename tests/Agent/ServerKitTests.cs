using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using VaAgent_ServerKit;
using Xunit;

namespace Program.Tests.Agent;

// VaAgent_ServerKit's jobs through its example (AppServerHost with the language-model stand-in) and the MCP
// tools stand-in, then the turn loop's rules through AgentTurnRunner with a test-local model.
public class ServerKitTests
{
    private static readonly string McpStub = Path.Combine(AppContext.BaseDirectory, "VaMcpStub.dll");

    private static JsonLineProcess StartExample(bool configure)
    {
        var host = new JsonLineProcess("VaAgent_ServerKit.Example.dll");
        if (configure)
            host.Request(1, "config/value/write", new JsonObject
            {
                ["keyPath"] = "mcp_servers.va",
                ["value"] = new JsonObject { ["command"] = "dotnet", ["args"] = new JsonArray(McpStub) },
            }.ToJsonString());
        host.Request(2, "thread/start");
        return host;
    }

    private static void StartTurn(JsonLineProcess host, int id, string prompt) =>
        host.Request(id, "turn/start", new JsonObject
        {
            ["threadId"] = "thread-1",
            ["input"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = prompt }),
        }.ToJsonString());

    private static string ReadFilePrompt(string path) => "read_file " + new JsonObject { ["path"] = path }.ToJsonString();

    // The next status item, in arrival order.
    private static string Status(JsonLineProcess host) =>
        host.Notification("item/completed", m => m["params"]["item"]["type"].GetValue<string>() == "status")["params"]["item"]["text"].GetValue<string>();

    [Fact]
    public void Requests_are_answered_and_an_unknown_one_gets_method_not_found()
    {
        using var host = new JsonLineProcess("VaAgent_ServerKit.Example.dll");

        Assert.Empty(host.Request(1, "initialize")["result"].AsObject());
        Assert.Equal("stub-llm", host.Request(2, "model/list")["result"]["data"][0]["id"].GetValue<string>());
        Assert.Equal("thread-1", host.Request(3, "thread/start")["result"]["thread"]["id"].GetValue<string>());
        Assert.Equal("thread-2", host.Request(4, "thread/resume")["result"]["thread"]["id"].GetValue<string>());
        Assert.Equal(-32601, host.Request(5, "no/such/method")["error"]["code"].GetValue<int>());
    }

    [Fact]
    public void A_turn_calls_the_read_tool_and_answers_with_the_file()
    {
        var file = Path.GetTempFileName();
        File.WriteAllLines(file, new[] { "alpha line", "beta line" });
        using var host = StartExample(configure: true);

        StartTurn(host, 3, ReadFilePrompt(file));

        Assert.Equal("completed", host.Notification("turn/completed")["params"]["turn"]["status"].GetValue<string>());
        Assert.Equal("Calling read_file...", Status(host));
        Assert.Equal("read_file: ok", Status(host));
        host.Notification("item/agentMessage/delta");
        var answer = host.Notification("item/completed", m => m["params"]["item"]["type"].GetValue<string>() == "agentMessage");
        Assert.Contains("2: beta line", answer["params"]["item"]["text"].GetValue<string>());
        Assert.Matches(@"^~[\d.]+ tokens/s \(\d+ tokens in [\d.]+ s\)$", Status(host));
        File.Delete(file);
    }

    [Fact]
    public void A_failing_tool_call_shows_the_first_line_of_its_error()
    {
        using var host = StartExample(configure: true);

        StartTurn(host, 3, ReadFilePrompt("/nonexistent/p004.txt"));

        host.Notification("turn/completed");
        Assert.Equal("Calling read_file...", Status(host));
        Assert.StartsWith("read_file: error - ", Status(host));
        var answer = host.Notification("item/completed", m => m["params"]["item"]["type"].GetValue<string>() == "agentMessage");
        Assert.Contains("'/nonexistent/p004.txt'", answer["params"]["item"]["text"].GetValue<string>());
    }

    [Fact]
    public void Turn_interrupt_ends_the_running_turn_as_interrupted()
    {
        using var host = StartExample(configure: true);

        StartTurn(host, 3, string.Join(" ", Enumerable.Repeat("word", 2000)));
        host.Notification("item/agentMessage/delta");
        Assert.Empty(host.Request(4, "turn/interrupt")["result"].AsObject());

        Assert.Equal("interrupted", host.Notification("turn/completed", timeoutMs: 5000)["params"]["turn"]["status"].GetValue<string>());
    }

    [Fact]
    public void A_new_turn_interrupts_the_running_one_and_starts_after_it_ends()
    {
        using var host = StartExample(configure: true);

        StartTurn(host, 3, string.Join(" ", Enumerable.Repeat("word", 2000)));
        host.Notification("item/agentMessage/delta");
        StartTurn(host, 4, "hello");

        var first = host.Notification("turn/completed", timeoutMs: 5000)["params"]["turn"];
        Assert.Equal(("turn-1", "interrupted"), (first["id"].GetValue<string>(), first["status"].GetValue<string>()));
        var second = host.Notification("turn/completed")["params"]["turn"];
        Assert.Equal(("turn-2", "completed"), (second["id"].GetValue<string>(), second["status"].GetValue<string>()));
    }

    // The model stand-in's status counts the words of every request's messages.
    private static int PromptTokens(JsonLineProcess host, int id, string threadId) =>
        int.Parse(Regex.Match(host.Request(id, "account/rateLimits/read", "{\"threadId\":\"" + threadId + "\"}")["result"]["status"].GetValue<string>(), @"(\d+) prompt tokens").Groups[1].Value);

    [Fact]
    public void A_thread_started_while_a_turn_runs_begins_with_only_the_system_prompt()
    {
        using var host = StartExample(configure: true);
        StartTurn(host, 3, string.Join(" ", Enumerable.Repeat("word", 200)));
        host.Notification("item/agentMessage/delta");
        host.Request(4, "thread/start");
        host.Notification("turn/completed");
        int before = PromptTokens(host, 5, "thread-2");
        StartTurn(host, 6, "hello");
        host.Notification("turn/completed");
        int startedDuringTurn = PromptTokens(host, 7, "thread-2") - before;
        host.Request(8, "thread/start");
        StartTurn(host, 9, "hello");
        host.Notification("turn/completed");

        int startedIdle = PromptTokens(host, 10, "thread-3") - before - startedDuringTurn;

        Assert.Equal(startedIdle, startedDuringTurn);
    }

    [Fact]
    public void Rate_limits_are_read_from_the_model_for_the_current_thread_only()
    {
        using var host = StartExample(configure: false);

        Assert.StartsWith("stub-llm: ", host.Request(3, "account/rateLimits/read", "{\"threadId\":\"thread-1\"}")["result"]["status"].GetValue<string>());
        Assert.Equal("send a message first", host.Request(4, "account/rateLimits/read", "{\"threadId\":\"thread-9\"}")["result"]["status"].GetValue<string>());
    }

    [Fact]
    public void A_turn_before_the_tools_server_is_configured_fails()
    {
        using var host = StartExample(configure: false);

        StartTurn(host, 3, "hello");

        var completed = host.Notification("turn/completed")["params"];
        Assert.Equal("failed", completed["turn"]["status"].GetValue<string>());
        Assert.Contains("not been configured", completed["error"].GetValue<string>());
    }

    private sealed class ScriptedModel(Func<IReadOnlyList<ChatMessage>, LlmTurnResult> answer) : IAgentLlmClient
    {
        public int Calls;
        public string ResolveModelId() => "scripted";
        public Task<JsonObject> ReadStatusAsync(CancellationToken cancellationToken) => Task.FromResult(new JsonObject());
        public Task<LlmTurnResult> RunAsync(IReadOnlyList<ChatMessage> messages, IReadOnlyList<McpToolDefinition> tools, IAgentStream stream, CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult(answer(messages));
        }
    }

    private sealed class StatusStream : IAgentStream
    {
        public readonly List<string> Statuses = new();
        public void AssistantDelta(string text) { }
        public void ReasoningDelta(string text) { }
        public void Status(string text) => Statuses.Add(text);
        public void AssistantMessageDone(string fullText) { }
    }

    // Cancels the turn once a tool call is under way, as a user pressing stop at "Calling ..." does.
    private sealed class CancellingStream(CancellationTokenSource cancel) : IAgentStream
    {
        public void AssistantDelta(string text) { }
        public void ReasoningDelta(string text) { }
        public void Status(string text) { if (text.StartsWith("Calling ")) cancel.Cancel(); }
        public void AssistantMessageDone(string fullText) { }
    }

    private static VaMcpClient McpStubClient()
    {
        var mcp = new VaMcpClient();
        mcp.Configure(new VaMcpServerConfig { Command = "dotnet", Arguments = { McpStub } });
        return mcp;
    }

    [Fact]
    public async Task Empty_model_responses_are_retried_three_times_then_the_turn_ends()
    {
        await using var mcp = McpStubClient();
        var model = new ScriptedModel(_ => new LlmTurnResult { GeneratedTokenCount = 1, GenerationMs = 1 });
        var stream = new StatusStream();

        var error = await new AgentTurnRunner(model, mcp).RunTurnAsync(new List<ChatMessage>(), "hi", stream, new CancellationTokenSource(30000).Token);

        Assert.Null(error);
        Assert.Equal(4, model.Calls);
        Assert.Equal(new[] { 1, 2, 3 }.Select(n => $"Empty model response, retrying ({n}/3)..."), stream.Statuses);
    }

    [Fact]
    public async Task A_tool_call_that_throws_is_sent_back_to_the_model_as_an_error_result()
    {
        await using var mcp = McpStubClient();
        var model = new ScriptedModel(messages =>
        {
            var result = new LlmTurnResult();
            if (messages[^1].Role == ChatRole.User)
                result.ToolCalls.Add(new LlmToolCall { Id = "c1", Name = "no_such_tool", ArgumentsJson = "{}" });
            else
                result.AssistantText = messages[^1].Content;
            return result;
        });
        var conversation = new List<ChatMessage>();
        var stream = new StatusStream();

        Assert.Null(await new AgentTurnRunner(model, mcp).RunTurnAsync(conversation, "hi", stream, new CancellationTokenSource(30000).Token));

        Assert.StartsWith("no_such_tool: error - ", stream.Statuses[1]);
        var toolResult = conversation.Single(m => m.Role == ChatRole.ToolResult);
        Assert.Equal("c1", toolResult.ToolCallId);
        Assert.Contains("Status: error", toolResult.Content);
        Assert.Equal(toolResult.Content, conversation[^1].Content);
    }

    [Fact]
    public async Task A_tool_call_cancelled_while_it_runs_still_gets_its_result_entry()
    {
        await using var mcp = McpStubClient();
        var model = new ScriptedModel(_ =>
        {
            var result = new LlmTurnResult();
            result.ToolCalls.Add(new LlmToolCall { Id = "c1", Name = "read_file", ArgumentsJson = new JsonObject { ["path"] = McpStub }.ToJsonString() });
            return result;
        });
        var conversation = new List<ChatMessage>();
        using var cancel = new CancellationTokenSource();
        var stream = new CancellingStream(cancel);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new AgentTurnRunner(model, mcp).RunTurnAsync(conversation, "hi", stream, cancel.Token));

        Assert.Equal(new[] { ChatRole.User, ChatRole.AssistantToolCall, ChatRole.ToolResult }, conversation.Select(m => m.Role));
        Assert.Equal("c1", conversation[^1].ToolCallId);
    }

    [Theory]
    [InlineData("  ")]
    [InlineData("{\"path\": ")]
    public async Task Blank_or_malformed_argument_json_calls_the_tool_with_no_arguments(string argumentsJson)
    {
        await using var mcp = McpStubClient();

        var result = await mcp.CallToolAsync("read_file", argumentsJson, new CancellationTokenSource(30000).Token);

        Assert.True(result.IsError);
        Assert.Equal("read_file", result.ToolName);
    }
}
