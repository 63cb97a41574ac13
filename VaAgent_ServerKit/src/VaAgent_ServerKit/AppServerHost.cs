/*
 * Runs an agent as a newline-delimited JSON-RPC 2.0 server on standard input and output: each
 * input line is parsed as a JSON object and dispatched by its method name, and requests that carry
 * an id get exactly one response while messages without one get none. Thread requests replace a
 * shared conversation list seeded with the system prompt. Turn requests hand that list and the
 * prompt text to an AgentTurnRunner on a background task, and its output returns as notifications
 * through a per-turn IAgentStream adapter. Configuration writes reconfigure the VaMcpClient that
 * the runner shares, and every protocol line passes through one locked writer so concurrent tasks
 * never interleave output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace VaAgent_ServerKit;

/// <summary>
/// Standalone JSON-RPC 2.0 over stdin/stdout host.
/// </summary>
public sealed class AppServerHost
{
    /// <summary>
    /// StartThread places this text as the first, system-role message of every new conversation.
    /// </summary>
    private const string SystemPrompt =
        "You are the coding agent built into Visual Assist, working inside the user's Visual Studio solution " +
        "(C, C++, or C#).\n\n" +
        "Visual Assist supplies your tools. Each tool's description says what it does.\n\n" +
        "Rules:\n" +
        "- Read the relevant code with your tools before answering - never answer from assumption.\n" +
        "- When the user says \"this\", the selection, the caret, or the current file, fetch the editor state first, " +
        "unless the request already includes it.\n" +
        "- To find where a symbol is used, call the find-references tool with no symbol argument - it resolves " +
        "the symbol under the caret itself. When you already know where the symbol is from an earlier tool " +
        "result, pass that file and line instead - keep those coordinates around, they are how you ask about " +
        "the same symbol again. It cannot search by name: if you have no location for a symbol, find one first " +
        "and pass it.\n" +
        "- Keep changes small and targeted, and summarize the change when done.\n" +
        "- Cite every location as a markdown link: short file name in square brackets, full absolute path with " +
        ":line in parentheses. Use paths a tool returned. Never cite a location as plain text. Examples:\n" +
        "  - [Circle.h:30](C:\\repo\\src\\Circle.h:30)\n" +
        "  - [Ellipse.cpp:53](C:\\repo\\src\\Ellipse.cpp:53) - a usage cited inside a sentence works the same way\n" +
        "  - [Parser.cpp](C:\\repo\\src\\Parser.cpp) - no line number when you mean the whole file\n" +
        "  - The declaration is at [Shape.h:12](C:\\repo\\src\\Shape.h:12) and the definition at " +
        "[Shape.cpp:40](C:\\repo\\src\\Shape.cpp:40).\n" +
        "  - Wrong: C:\\repo\\src\\Circle.h:30 or [C:\\repo\\src\\Circle.h:30] - the path must be inside the " +
        "parentheses.\n" +
        "- Always use the full path for source links - every link, in every part of the response, even when the " +
        "same file is cited many times.\n" +
        "- Keep responses brief, no preamble.";

    private readonly IAgentLlmClient _llm;
    private readonly AgentTurnRunner _runner;
    /// <summary>
    /// Shared with the runner built in the constructor; HandleConfigWrite reconfigures it and
    /// RunAsync disposes it at shutdown.
    /// </summary>
    private readonly VaMcpClient _mcp = new();
    /// <summary>
    /// Guards _stdout, which the read loop, background turns and rate-limit reads all write to.
    /// </summary>
    private readonly object _writeLock = new();
    /// <summary>
    /// StartThread replaces this list rather than clearing it, so a running turn keeps the list it
    /// captured.
    /// </summary>
    private List<ChatMessage> _conversation = new();
    /// <summary>
    /// Output is discarded until RunAsync installs the real standard-output writer.
    /// </summary>
    private TextWriter _stdout = TextWriter.Null;
    /// <summary>
    /// Stays empty until the first thread/start or thread/resume; ReadRateLimits compares request
    /// thread ids against it.
    /// </summary>
    private string _threadId = string.Empty;
    private int _threadCounter;
    private int _turnCounter;
    /// <summary>
    /// Starts completed so that the first turn's wait on its predecessor, and the shutdown await,
    /// both return at once.
    /// </summary>
    private Task _activeTurnTask = Task.CompletedTask;
    private CancellationTokenSource? _activeTurnCts;
    /// <summary>
    /// Linked into each turn's token source and passed to rate-limit reads, so host cancellation
    /// reaches both.
    /// </summary>
    private CancellationToken _hostCancellation;

    public AppServerHost(IAgentLlmClient llm)
    {
        _llm = llm;
        _runner = new AgentTurnRunner(_llm, _mcp);
    }

    public static async Task<int> RunStdioAsync(IAgentLlmClient llm)
    {
        var server = new AppServerHost(llm);
        using var cts = new CancellationTokenSource();
        // e.Cancel = true keeps the process alive on Ctrl+C; the loop is cancelled instead and
        // shuts down in order.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            // The handler is never unsubscribed, so a Ctrl+C after this method returns finds the
            // source disposed; the exception is ignored.
            try
            {
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        };

        try
        {
            await server.RunAsync(cts.Token).ConfigureAwait(false);
            return 0;
        }
        catch (OperationCanceledException)
        {
            return 0;
        }
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        _hostCancellation = cancellationToken;
        // No byte order mark is emitted, so the first output line begins directly with the JSON
        // object.
        var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        _stdout = new StreamWriter(Console.OpenStandardOutput(), encoding) { AutoFlush = true, NewLine = "\n" };
        var input = Console.OpenStandardInput();
        using var reader = new StreamReader(input, encoding);

        Exception? fatalError = null;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Cancellation throws from here; the catch below holds it as fatalError, and it is
                // rethrown only after cleanup.
                string? line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                // Null means standard input closed, which ends the loop as a normal shutdown.
                if (line is null)
                {
                    break;
                }

                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // Lines that are invalid JSON, or valid JSON that is not an object, are skipped
                // without any error response.
                JsonObject? message = TryParseObject(line);
                if (message is null)
                {
                    continue;
                }

                try
                {
                    Dispatch(message);
                }
                catch (Exception ex)
                {
                    // A failing handler does not end the loop; the error goes to stderr and, for a
                    // request with an id, back as an internal error (-32603).
                    Console.Error.WriteLine("VA agent app-server dispatch error: " + ex);
                    RespondError(message["id"], -32603, ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            fatalError = ex;
        }

        CancellationTokenSource? activeTurnCts = _activeTurnCts;
        try
        {
            // Cancelling before the await below keeps shutdown from waiting for an entire turn to
            // finish.
            activeTurnCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        try
        {
            // Each turn awaits the one before it, so awaiting the latest task waits for the whole
            // chain; their failures are ignored here.
            await _activeTurnTask.ConfigureAwait(false);
        }
        catch
        {
        }

        activeTurnCts?.Dispose();
        await _mcp.DisposeAsync().ConfigureAwait(false);

        if (fatalError is not null)
        {
            // Rethrows with the original stack trace, after the MCP client has been disposed.
            ExceptionDispatchInfo.Capture(fatalError).Throw();
        }
    }

    private void Dispatch(JsonObject message)
    {
        // Messages without a method, such as responses, are ignored; a non-string method makes
        // GetValue throw, and RunAsync answers that as an internal error.
        string? method = message["method"]?.GetValue<string>();
        JsonNode? id = message["id"];
        bool hasId = id is not null;

        if (method is null)
        {
            return;
        }

        // Params that are absent or not an object reach the handlers as null.
        JsonObject? parameters = message["params"] as JsonObject;

        switch (method)
        {
            case "initialize":
                Respond(id, new JsonObject());
                break;
            // The write is acknowledged even when HandleConfigWrite ignores it.
            case "config/value/write":
                HandleConfigWrite(parameters);
                Respond(id, new JsonObject());
                break;
            case "config/mcpServer/reload":
                Respond(id, new JsonObject());
                break;
            case "model/list":
                Respond(id, BuildModelListResult());
                break;
            case "thread/start":
                StartThread(id);
                break;
            // Resume behaves exactly like start: a new thread id and a fresh conversation.
            case "thread/resume":
                StartThread(id);
                break;
            // StartTurn responds at once; the result arrives later as a turn/completed
            // notification.
            case "turn/start":
                StartTurn(parameters, id);
                break;
            case "turn/interrupt":
                // The response does not wait for the turn to stop; the turn reports "interrupted"
                // on its own.
                _activeTurnCts?.Cancel();
                Respond(id, new JsonObject());
                break;
            case "account/rateLimits/read":
                ReadRateLimits(parameters, id);
                break;
            case "initialized":
                break;
            default:
                // Unknown notifications are dropped silently; unknown requests get
                // method-not-found (-32601).
                if (hasId)
                {
                    RespondError(id, -32601, "Method not found: " + method);
                }

                break;
        }
    }

    /// <summary>
    /// Acts only on the "mcp_servers.va" key with an object value and a non-blank command. For
    /// value {"command":"va.exe","args":["-x",null]}, the client gets Command "va.exe" and
    /// Arguments ["-x"], because null entries are dropped.
    /// </summary>
    private void HandleConfigWrite(JsonObject? parameters)
    {
        if (parameters is null)
        {
            return;
        }

        string? keyPath = parameters["keyPath"]?.GetValue<string>();
        if (keyPath != "mcp_servers.va")
        {
            return;
        }

        if (parameters["value"] is not JsonObject value)
        {
            return;
        }

        string? command = value["command"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(command))
        {
            return;
        }

        var arguments = new List<string>();
        if (value["args"] is JsonArray argsArray)
        {
            foreach (JsonNode? argNode in argsArray)
            {
                string? arg = argNode?.GetValue<string>();
                if (arg != null)
                {
                    arguments.Add(arg);
                }
            }
        }

        var environment = new Dictionary<string, string?>();
        if (value["env"] is JsonObject envObject)
        {
            foreach (KeyValuePair<string, JsonNode?> env in envObject)
            {
                // Null environment values are kept as null entries rather than skipped.
                environment[env.Key] = env.Value?.GetValue<string>();
            }
        }

        _mcp.Configure(new VaMcpServerConfig
        {
            Command = command!,
            Arguments = arguments,
            Environment = environment,
        });
    }

    private void ReadRateLimits(JsonObject? parameters, JsonNode? id)
    {
        // Before any thread exists both sides are empty, so a request with no threadId matches as
        // well.
        string threadId = parameters?["threadId"]?.GetValue<string>() ?? string.Empty;
        if (threadId != _threadId)
        {
            Respond(id, new JsonObject { ["status"] = "send a message first" });
            return;
        }

        // The read runs in the background so the input loop keeps dispatching. Its response can
        // therefore arrive after responses to later requests. A null status is sent as an empty
        // object.
        _ = Task.Run(async () =>
        {
            try
            {
                JsonObject? status = await _llm.ReadStatusAsync(_hostCancellation).ConfigureAwait(false);
                Respond(id, status ?? new JsonObject());
            }
            catch (Exception ex)
            {
                RespondError(id, -32603, ex.Message);
            }
        });
    }

    /// <summary>
    /// Reports a single model, the one the LLM client resolves, marked as the default.
    /// </summary>
    private JsonObject BuildModelListResult() =>
        new JsonObject
        {
            ["data"] = new JsonArray(
                new JsonObject
                {
                    ["id"] = _llm.ResolveModelId(),
                    ["isDefault"] = true,
                }),
        };

    /// <summary>
    /// Each new thread starts with only the system prompt, so the earlier conversation is
    /// discarded. For example, the second call yields "thread-2". The thread gets a new list, so a
    /// turn still running keeps the list it holds.
    /// </summary>
    private void StartThread(JsonNode? id)
    {
        _threadId = "thread-" + Interlocked.Increment(ref _threadCounter);
        _conversation = new List<ChatMessage>();
        _conversation.Add(new ChatMessage { Role = ChatRole.System, Content = SystemPrompt });
        Respond(id, new JsonObject
        {
            ["thread"] = new JsonObject
            {
                ["id"] = _threadId,
                ["ephemeralId"] = true,
            },
        });
    }

    private void StartTurn(JsonObject? parameters, JsonNode? id)
    {
        // The response carrying this id is written before the turn task starts, so it precedes
        // every notification from this turn.
        string turnId = "turn-" + Interlocked.Increment(ref _turnCounter);
        // Missing or empty input still starts a turn, with an empty prompt.
        string prompt = ExtractPrompt(parameters);

        Respond(id, new JsonObject
        {
            ["turn"] = new JsonObject
            {
                ["id"] = turnId,
            },
        });

        // The previous turn is cancelled, as turn/interrupt does, and the new turn runs only after
        // it has ended; its token source is disposed then, so it stays linked to the host token
        // until its turn is over, and shutdown, awaiting the new turn, awaits both.
        CancellationTokenSource? previousCts = _activeTurnCts;
        Task previousTurn = _activeTurnTask;
        previousCts?.Cancel();
        // The turn keeps the conversation of the thread it started on.
        List<ChatMessage> conversation = _conversation;
        // Linking makes host shutdown cancel the turn in the same way an interrupt does.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_hostCancellation);
        _activeTurnCts = cts;
        _activeTurnTask = Task.Run(async () =>
        {
            // SuppressThrowing makes this wait only for the earlier turn to end; its failure or
            // cancellation does not carry over into this turn.
            await previousTurn.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            previousCts?.Dispose();
            // A new stream for each turn restarts message ids at "msg-1".
            var stream = new HostStream(this);
            string? terminalError = null;
            try
            {
                terminalError = await _runner.RunTurnAsync(conversation, prompt, stream, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Any cancellation, whether from an interrupt, a newer turn or shutdown, is
                // reported as "interrupted" and sends no error text.
                SendTurnCompleted(turnId, status: "interrupted", error: null);
                return;
            }
            catch (Exception ex)
            {
                terminalError = ex.Message;
            }

            // The runner returns null on success and an error string otherwise; an empty string
            // still means "failed", but SendTurnCompleted then leaves out the error field.
            if (terminalError is not null)
            {
                SendTurnCompleted(turnId, status: "failed", error: terminalError);
            }
            else
            {
                SendTurnCompleted(turnId, status: "completed", error: null);
            }
        });
    }

    /// <summary>
    /// Joins the text of every object entry in input with no separator: [{"text":"Fix
    /// "},{"type":"image"},{"text":"this"}] yields "Fix this". Entries that are not objects, or
    /// that lack text, are skipped.
    /// </summary>
    private static string ExtractPrompt(JsonObject? parameters)
    {
        if (parameters is null)
        {
            return string.Empty;
        }

        if (parameters["input"] is not JsonArray input)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        foreach (JsonNode? node in input)
        {
            if (node is JsonObject part)
            {
                string? text = part["text"]?.GetValue<string>();
                if (text != null)
                {
                    builder.Append(text);
                }
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// The item id lets the client group deltas into one message; reasoning deltas carry no id.
    /// </summary>
    private void SendAssistantDelta(string itemId, string text)
    {
        SendNotification("item/agentMessage/delta", new JsonObject
        {
            ["itemId"] = itemId,
            ["delta"] = text,
        });
    }

    private void SendAssistantMessageCompleted(string itemId, string fullText)
    {
        SendNotification("item/completed", new JsonObject
        {
            ["item"] = new JsonObject
            {
                ["type"] = "agentMessage",
                ["id"] = itemId,
                ["text"] = fullText,
            },
        });
    }

    private void SendReasoningDelta(string text)
    {
        SendNotification("item/reasoning/summaryTextDelta", new JsonObject
        {
            ["delta"] = text,
        });
    }

    /// <summary>
    /// Status reuses the item/completed notification with type "status" and no item id.
    /// </summary>
    private void SendStatus(string text)
    {
        SendNotification("item/completed", new JsonObject
        {
            ["item"] = new JsonObject
            {
                ["type"] = "status",
                ["text"] = text,
            },
        });
    }

    private void SendTurnCompleted(string turnId, string status, string? error)
    {
        var parameters = new JsonObject
        {
            ["turn"] = new JsonObject
            {
                ["id"] = turnId,
                ["status"] = status,
            },
        };

        if (!string.IsNullOrEmpty(error))
        {
            parameters["error"] = error;
        }

        SendNotification("turn/completed", parameters);
    }

    private void SendNotification(string method, JsonObject parameters)
    {
        var message = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["method"] = method,
            ["params"] = parameters,
        };

        WriteMessage(message);
    }

    /// <summary>
    /// Without an id the message was a notification, so nothing is written. A JsonNode can have
    /// only one parent, so the id is cloned before it is attached.
    /// </summary>
    private void Respond(JsonNode? id, JsonNode result)
    {
        if (id is null)
        {
            return;
        }

        var message = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id.DeepClone(),
            ["result"] = result,
        };

        WriteMessage(message);
    }

    private void RespondError(JsonNode? id, int code, string errorMessage)
    {
        if (id is null)
        {
            return;
        }

        var message = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id.DeepClone(),
            ["error"] = new JsonObject
            {
                ["code"] = code,
                ["message"] = errorMessage,
            },
        };

        WriteMessage(message);
    }

    private void WriteMessage(JsonObject message)
    {
        // Serializing outside the lock keeps the locked section short. Writing the text, the
        // newline and the flush under the lock keeps each message on one whole line.
        string serialized = message.ToJsonString();
        lock (_writeLock)
        {
            _stdout.Write(serialized);
            _stdout.Write('\n');
            _stdout.Flush();
        }
    }

    private static JsonObject? TryParseObject(string line)
    {
        try
        {
            // Returns null for parse failures and for JSON whose root is not an object.
            return JsonNode.Parse(line) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Turns runner callbacks into notifications for one turn. Deltas share one message id until
    /// AssistantMessageDone, so delta, delta, done, delta, done gives msg-1, msg-1, msg-1, msg-2,
    /// msg-2.
    /// </summary>
    private sealed class HostStream : IAgentStream
    {
        private readonly AppServerHost _host;
        private int _messageCounter;
        private string? _activeMessageId;

        public HostStream(AppServerHost host)
        {
            _host = host;
        }

        public void AssistantDelta(string text)
        {
            _activeMessageId ??= "msg-" + ++_messageCounter;
            _host.SendAssistantDelta(_activeMessageId, text);
        }

        public void ReasoningDelta(string text)
        {
            _host.SendReasoningDelta(text);
        }

        public void Status(string text)
        {
            _host.SendStatus(text);
        }

        public void AssistantMessageDone(string fullText)
        {
            // A completion with no earlier delta still gets a fresh id of its own.
            string messageId = _activeMessageId ?? ("msg-" + ++_messageCounter);
            _activeMessageId = null;
            _host.SendAssistantMessageCompleted(messageId, fullText);
        }
    }
}

/// <summary>
/// HandleConfigWrite builds this from the "mcp_servers.va" value, and the VaMcpClient receives it.
/// </summary>
public sealed class VaMcpServerConfig
{
    public required string Command { get; init; }

    public IList<string> Arguments { get; init; } = new List<string>();

    public IDictionary<string, string?> Environment { get; init; } = new Dictionary<string, string?>();
}

public sealed class ToolExecutionResult
{
    public string ToolName { get; init; } = string.Empty;
    public string SummaryText { get; set; } = string.Empty;
    public string? StructuredJson { get; set; }
    public bool IsError { get; set; }

    /// <summary>
    /// With ToolName "find", IsError false and SummaryText "2 hits", this yields "Tool:
    /// find\nStatus: success\nSummary:\n2 hits". The JSON section follows a blank line only when
    /// StructuredJson is non-empty.
    /// </summary>
    public string RenderForModel()
    {
        var builder = new StringBuilder();
        builder.Append("Tool: ").Append(ToolName).Append('\n');
        builder.Append("Status: ").Append(IsError ? "error" : "success").Append('\n');
        builder.Append("Summary:\n").Append(SummaryText);
        if (!string.IsNullOrEmpty(StructuredJson))
        {
            builder.Append("\n\nStructured JSON:\n").Append(StructuredJson);
        }

        return builder.ToString();
    }
}
