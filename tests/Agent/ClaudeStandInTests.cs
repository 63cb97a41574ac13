using System.Text.Json.Nodes;
using Xunit;

namespace Program.Tests.Agent;

// VaAgent_Claude's jobs as the editor runs them, through the real program with the claude stand-in
// (stubs/claude, copied next to the tests) as its CLI; each test has the stand-in's state to itself.
public sealed class ClaudeStandInTests : IDisposable
{
    /// <summary>
    /// Each test has its own state directory, so session ids, the account and counted usage never
    /// carry over between tests.
    /// </summary>
    private readonly string _stateDir = Directory.CreateTempSubdirectory("claude-stand-in-").FullName;
    private readonly JsonLineProcess _host;

    public ClaudeStandInTests()
    {
        _host = new JsonLineProcess("VaAgent_Claude.dll", new Dictionary<string, string>
        {
            ["VA_CLAUDE_CLI"] = Path.Combine(AppContext.BaseDirectory, "claude"),
            ["VA_CLAUDE_STUB_DIR"] = _stateDir,
        });
    }

    public void Dispose()
    {
        _host.Dispose();
        Directory.Delete(_stateDir, true);
    }

    [Fact]
    public void Model_list_maps_the_models_the_cli_reports()
    {
        var models = _host.Request(1, "model/list")["result"]["data"].AsArray();

        Assert.Equal(new[] { "claude-opus-4-7", "claude-sonnet-4-6", "claude-haiku-4-5" }, models.Select(m => Text(m["id"])));
        Assert.Equal("Opus 4.7", Text(models[0]["displayName"]));
        Assert.True(models[1]["isDefault"].GetValue<bool>());
    }

    [Fact]
    public void A_turn_streams_its_answer_with_the_written_mcp_config_and_the_next_turn_switches_the_model()
    {
        Assert.Empty(_host.Request(1, "initialize")["result"].AsObject());
        _host.Request(2, "config/value/write", "{\"keyPath\":\"mcp_servers.va\",\"value\":{\"command\":\"va-bridge\"}}");
        _host.Request(3, "thread/start");

        var first = Turn(4, "hello stand in");
        Assert.Equal("completed", Text(first["turn"]["status"]));
        Assert.Equal("[claude-sonnet-4-6]", Text(_host.Notification("item/agentMessage/delta")["params"]["delta"]));
        // The server name and command come from the config written in request 2, in the form "name
        // (command)".
        Assert.Contains("MCP servers: va (va-bridge)", Text(_host.Notification("item/reasoning/summaryTextDelta")["params"]["delta"]));
        Assert.Equal("[claude-sonnet-4-6] hello stand in", AnswerText());
        Assert.True(_host.Notification("account/rateLimits/updated")["params"]["rateLimits"]["primary"]["usedPercent"].GetValue<double>() > 0);

        var second = Turn(5, "again", ",\"model\":\"opus\",\"effort\":\"high\"");
        Assert.Equal("completed", Text(second["turn"]["status"]));
        // An equal resumeId shows that the second turn continued the first turn's CLI session.
        Assert.Equal(Text(first["turn"]["resumeId"]), Text(second["turn"]["resumeId"]));
        Assert.Equal("[claude-opus-4-7, effort high] again", AnswerText());
    }

    [Fact]
    public void Interrupts_before_the_session_exists_and_mid_turn_end_the_turn_as_interrupted()
    {
        _host.Request(1, "thread/start");
        // Sent together: the interrupt arrives before the turn has started its CLI session.
        _host.Send(TurnStart(2, LongPrompt("early")));
        _host.Send("{\"id\":3,\"method\":\"turn/interrupt\",\"params\":{}}");
        Assert.Equal("interrupted", Text(_host.Notification("turn/completed")["params"]["turn"]["status"]));

        _host.Send(TurnStart(4, LongPrompt("late")));
        // 500 words at 20 ms a delta keep the turn streaming for about 10 seconds, so the
        // interrupt lands mid-turn once the first word has arrived.
        _host.Notification("item/agentMessage/delta", m => Text(m["params"]["delta"]) == " late");
        Assert.Empty(_host.Request(5, "turn/interrupt")["result"].AsObject());
        Assert.Equal("interrupted", Text(_host.Notification("turn/completed")["params"]["turn"]["status"]));
    }

    [Fact]
    public void Resume_of_an_unknown_session_fails_as_missing_and_a_kept_session_resumes()
    {
        _host.Request(1, "thread/resume", "{\"threadId\":\"no-such-session\"}");
        var missing = Turn(2, "hello");
        Assert.Equal("failed", Text(missing["turn"]["status"]));
        Assert.Contains("could not be resumed", Text(missing["error"]));

        string kept = Text(Turn(3, "hello again")["turn"]["resumeId"]);
        _host.Request(4, "thread/resume", "{\"threadId\":\"" + kept + "\"}");
        var resumed = Turn(5, "and again");
        Assert.Equal("completed", Text(resumed["turn"]["status"]));
        Assert.Equal(kept, Text(resumed["turn"]["resumeId"]));
    }

    [Fact]
    public void Rate_limits_are_read_through_the_usage_probe_then_from_the_live_session_with_the_thread_stats()
    {
        var probed = _host.Request(1, "account/rateLimits/read")["result"];
        Assert.Equal(300, probed["rateLimits"]["primary"]["windowDurationMins"].GetValue<int>());
        // The state directory is fresh and no usage has been counted yet, so utilization is 0.
        Assert.Equal(0, probed["rateLimits"]["primary"]["usedPercent"].GetValue<double>());
        Assert.True(probed["rateLimits"]["secondary"]["resetsAt"].GetValue<long>() > DateTimeOffset.UtcNow.ToUnixTimeSeconds());

        _host.Request(2, "thread/start");
        Turn(3, "count these words");
        var live = _host.Request(4, "account/rateLimits/read", "{\"threadId\":\"thread-1\"}")["result"];
        Assert.True(live["rateLimits"]["primary"]["usedPercent"].GetValue<double>() > 0);
        Assert.True(live["totalCostUsd"].GetValue<double>() > 0);
        Assert.Equal(3, live["lastTurnUsage"]["input_tokens"].GetValue<int>());
    }

    [Fact]
    public void Sign_in_passes_the_answered_code_to_the_cli_and_account_read_shows_the_account()
    {
        Assert.Null(_host.Request(1, "account/read")["result"]["account"]);
        var start = _host.Request(2, "account/login/start")["result"];
        Assert.StartsWith("https://", Text(start["authUrl"]));

        AnswerCodeQuestion("[\"alice\"]");
        var completed = _host.Notification("account/login/completed")["params"];
        Assert.Equal(Text(start["loginId"]), Text(completed["loginId"]));
        Assert.True(completed["success"].GetValue<bool>());
        Assert.Equal("alice@example.com", Text(_host.Request(3, "account/read")["result"]["account"]["email"]));
    }

    [Fact]
    public void A_sign_in_that_completes_mid_turn_still_ends_the_running_turn()
    {
        _host.Request(1, "thread/start");
        _host.Send(TurnStart(2, LongPrompt("busy")));
        _host.Notification("item/agentMessage/delta", m => Text(m["params"]["delta"]) == " busy");
        _host.Request(3, "account/login/start");
        AnswerCodeQuestion("[\"alice\"]");
        Assert.True(_host.Notification("account/login/completed")["params"]["success"].GetValue<bool>());

        Assert.Equal("turn-1", Text(_host.Notification("turn/completed")["params"]["turn"]["id"]));
    }

    [Fact]
    public void A_declined_sign_in_code_fails_the_sign_in()
    {
        _host.Request(1, "account/login/start");
        AnswerCodeQuestion("[]");
        var completed = _host.Notification("account/login/completed")["params"];
        Assert.False(completed["success"].GetValue<bool>());
        Assert.Contains("needs the code", Text(completed["error"]));
    }

    [Fact]
    public void Login_cancel_stops_the_sign_in_so_a_late_code_signs_nobody_in()
    {
        string loginId = Text(_host.Request(1, "account/login/start")["result"]["loginId"]);
        var question = _host.WaitFor(m => Text(m["method"]) == "item/tool/requestUserInput");
        Assert.Empty(_host.Request(2, "account/login/cancel", "{\"loginId\":\"" + loginId + "\"}")["result"].AsObject());

        _host.Send(CodeAnswer(question, "[\"mallory\"]"));
        // No completion may follow the cancel, so the 3-second timeout is the passing outcome.
        Assert.Throws<TimeoutException>(() => _host.Notification("account/login/completed", timeoutMs: 3000));
        Assert.Null(_host.Request(3, "account/read")["result"]["account"]);
    }

    private JsonObject Turn(int id, string text, string extraParams = "")
    {
        _host.Send(TurnStart(id, text, extraParams));
        return _host.Notification("turn/completed")["params"].AsObject();
    }

    private string AnswerText() =>
        Text(_host.Notification("item/completed", m => Text(m["params"]["item"]["type"]) == "agentMessage")["params"]["item"]["text"]);

    private void AnswerCodeQuestion(string answers) =>
        _host.Send(CodeAnswer(_host.WaitFor(m => Text(m["method"]) == "item/tool/requestUserInput"), answers));

    private static string CodeAnswer(JsonObject question, string answers) =>
        "{\"id\":" + question["id"].ToJsonString() + ",\"result\":{\"answers\":{\"code\":{\"answers\":" + answers + "}}}}";

    private static string TurnStart(int id, string text, string extraParams = "") =>
        "{\"id\":" + id + ",\"method\":\"turn/start\",\"params\":{\"input\":[{\"type\":\"text\",\"text\":\"" + text + "\"}]" + extraParams + "}}";

    private static string LongPrompt(string word) => string.Join(" ", Enumerable.Repeat(word, 500));

    private static string Text(JsonNode node) => node?.GetValue<string>();
}
