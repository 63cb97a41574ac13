// Stand-in for the claude CLI: a plain stand-in, not a model. It reads and writes only the lines
// that VaAgent_Claude sends and parses, and computes every answer from its input:
// - `-p ... --input-format stream-json --output-format stream-json`: one JSON message a line on
//   stdin/stdout. Each user message gets system/init, a thinking delta (the prompt's word count and
//   the MCP servers of --mcp-config), text deltas that echo the prompt's words under the model and
//   effort in use, an assistant message, then a result with a running total_cost_usd and usage.
//   control_request initialize / set_model / apply_flag_settings / get_usage / interrupt are
//   answered with a control_response carrying the same request_id; an interrupt ends the running
//   turn as an error result. --resume of a session id it never issued writes
//   "No conversation found with session ID: <id>" on stderr and ends the first turn with an error.
// - `auth login --claudeai`: prints a sign-in line with an https:// address, reads the code from
//   stdin and signs in the account "<code>@example.com"; `auth status --json` reports it.
// State (issued session ids, the signed-in account, the tokens counted for get_usage) is kept
// under VA_CLAUDE_STUB_DIR, by default <temp>/claude-stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ClaudeStandIn
{
    /// <summary>
    /// Main reads the options into static fields and then runs the sign-in or status command, or
    /// enters RunSession. RunSession answers control requests at once on the thread that reads
    /// stdin. Each user message becomes a turn chained after the previous one, so turns run in
    /// arrival order. An interrupt cancels the token of the most recently received turn through
    /// _turnCancel. Every line goes out through Write under OutLock, so messages from the reading
    /// thread and the turn tasks never interleave.
    /// </summary>
    internal static class Cli
    {
        private const int DeltaDelayMs = 20;
        private const int FiveHourTokenBudget = 1000;
        private const int SevenDayTokenBudget = 50000;

        // The stand-in's model catalog: the "default" card resolves to sonnet.
        private static readonly (string Value, string Resolved, string Name, string Description, string[] Efforts)[] Models =
        {
            ("default", "claude-sonnet-4-6", "Default (recommended)", "Sonnet 4.6 · Everyday tasks", new[] { "low", "medium", "high" }),
            ("opus", "claude-opus-4-7", "Opus", "Opus 4.7 · Complex work", new[] { "low", "medium", "high" }),
            ("sonnet", "claude-sonnet-4-6", "Sonnet", "Sonnet 4.6 · Everyday tasks", new[] { "low", "medium", "high" }),
            ("haiku", "claude-haiku-4-5", "Haiku", "Haiku 4.5 · Quick answers", new string[0]),
        };

        private static readonly object OutLock = new object();
        private static string _stateDir;
        private static string _model;
        private static string _effort;
        private static string _mcpServers = "none";
        private static string _sessionId;
        private static bool _resumeMissing;
        private static double _totalCostUsd;
        private static CancellationTokenSource _turnCancel;

        private static int Main(string[] args)
        {
            _stateDir = Environment.GetEnvironmentVariable("VA_CLAUDE_STUB_DIR");
            if (string.IsNullOrEmpty(_stateDir))
                _stateDir = Path.Combine(Path.GetTempPath(), "claude-stand-in");
            Directory.CreateDirectory(Path.Combine(_stateDir, "sessions"));

            if (args.Length >= 2 && args[0] == "auth" && args[1] == "login")
                return Login();
            if (args.Length >= 2 && args[0] == "auth" && args[1] == "status")
            {
                Console.WriteLine(ReadState("account.json")?.ToJsonString() ?? "{\"loggedIn\":false}");
                return 0;
            }
            if (!args.Contains("-p"))
            {
                Console.Error.WriteLine("usage: claude -p --input-format stream-json --output-format stream-json [--model M] [--effort E] [--resume ID] | claude auth login --claudeai | claude auth status --json");
                return 2;
            }
            _model = Resolve(Option(args, "--model") ?? "default");
            _effort = Option(args, "--effort");
            string mcpConfig = Option(args, "--mcp-config");
            if (mcpConfig != null && File.Exists(mcpConfig) && JsonNode.Parse(File.ReadAllText(mcpConfig))?["mcpServers"] is JsonObject servers)
                _mcpServers = string.Join(", ", servers.Select(s => s.Key + " (" + s.Value?["command"] + ")"));
            _sessionId = Option(args, "--resume");
            if (_sessionId != null && (Path.GetFileName(_sessionId) != _sessionId || !File.Exists(SessionFile(_sessionId))))
            {
                Console.Error.WriteLine("No conversation found with session ID: " + _sessionId);
                _resumeMissing = true;
            }
            return RunSession();
        }

        // Reads stdin on its own so that a control request (an interrupt) arrives while a turn runs.
        private static int RunSession()
        {
            Task turns = Task.CompletedTask;
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                JsonObject message;
                try { message = JsonNode.Parse(line) as JsonObject; }
                catch (System.Text.Json.JsonException) { continue; }
                string type = message?["type"]?.GetValue<string>();
                if (type == "control_request")
                {
                    Answer(message);
                }
                else if (type == "user")
                {
                    if (_resumeMissing)
                    {
                        Write(new JsonObject { ["type"] = "result", ["subtype"] = "error_during_execution", ["is_error"] = true, ["num_turns"] = 0 });
                        return 1;
                    }
                    string prompt = PromptOf(message["message"]?["content"]);
                    var cancel = new CancellationTokenSource();
                    _turnCancel = cancel;
                    Task previous = turns;
                    turns = Task.Run(async () => { await previous; await RunTurnAsync(prompt, cancel.Token); });
                }
            }
            turns.Wait();
            return 0;
        }

        private static async Task RunTurnAsync(string prompt, CancellationToken interrupted)
        {
            var started = DateTime.UtcNow;
            if (_sessionId == null)
                _sessionId = Guid.NewGuid().ToString();
            File.AppendAllText(SessionFile(_sessionId), prompt.Replace('\n', ' ') + "\n");
            int numTurns = File.ReadAllLines(SessionFile(_sessionId)).Length;
            Write(new JsonObject
            {
                ["type"] = "system", ["subtype"] = "init", ["session_id"] = _sessionId,
                ["model"] = _model, ["cwd"] = Directory.GetCurrentDirectory()
            });

            string[] words = prompt.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            WriteDelta("thinking_delta", "thinking", "The prompt has " + words.Length + " words; MCP servers: " + _mcpServers + ".");
            var pieces = new List<string> { "[" + _model + (_effort == null ? "" : ", effort " + _effort) + "]" };
            pieces.AddRange(words.Select(w => " " + w));
            string answer = string.Empty;
            foreach (string piece in pieces)
            {
                if (interrupted.IsCancellationRequested)
                    break;
                WriteDelta("text_delta", "text", piece);
                answer += piece;
                try { await Task.Delay(DeltaDelayMs, interrupted); }
                catch (OperationCanceledException) { }
            }

            // Usage counts whitespace-separated words, not the model tokens the real CLI reports.
            // For example, the prompt "hi there" with no effort set gives the answer
            // "[claude-sonnet-4-6] hi there", which is 2 input and 3 output tokens.
            int inputTokens = words.Length, outputTokens = answer.Split(' ').Length;
            _totalCostUsd += (inputTokens * 3 + outputTokens * 15) / 1000000.0;
            AddTokens(inputTokens + outputTokens);
            var result = new JsonObject
            {
                ["type"] = "result", ["session_id"] = _sessionId, ["num_turns"] = numTurns,
                ["duration_ms"] = (DateTime.UtcNow - started).TotalMilliseconds,
                ["total_cost_usd"] = _totalCostUsd,
                ["usage"] = new JsonObject { ["input_tokens"] = inputTokens, ["output_tokens"] = outputTokens }
            };
            if (interrupted.IsCancellationRequested)
            {
                result["subtype"] = "error_during_execution";
                result["is_error"] = true;
            }
            else
            {
                Write(new JsonObject
                {
                    ["type"] = "assistant", ["session_id"] = _sessionId,
                    ["message"] = new JsonObject
                    {
                        ["role"] = "assistant", ["model"] = _model,
                        ["content"] = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = answer } }
                    }
                });
                result["subtype"] = "success";
                result["is_error"] = false;
                result["result"] = answer;
            }
            Write(result);
        }

        private static void Answer(JsonObject message)
        {
            var request = message["request"] as JsonObject;
            string subtype = request?["subtype"]?.GetValue<string>();
            JsonObject answer = null;
            switch (subtype)
            {
                case "initialize":
                    answer = new JsonObject { ["models"] = new JsonArray(Models.Select(m => (JsonNode)new JsonObject
                    {
                        ["value"] = m.Value, ["resolvedModel"] = m.Resolved, ["displayName"] = m.Name,
                        ["description"] = m.Description,
                        ["supportedEffortLevels"] = new JsonArray(m.Efforts.Select(e => (JsonNode)e).ToArray())
                    }).ToArray()) };
                    break;
                case "set_model":
                    _model = Resolve(request["model"]?.GetValue<string>() ?? "default");
                    break;
                case "apply_flag_settings":
                    _effort = request["settings"]?["effortLevel"]?.GetValue<string>() ?? _effort;
                    break;
                case "interrupt":
                    _turnCancel?.Cancel();
                    break;
                case "get_usage":
                    answer = Usage();
                    break;
                default:
                    Write(new JsonObject
                    {
                        ["type"] = "control_response",
                        ["response"] = new JsonObject
                        {
                            ["subtype"] = "error", ["request_id"] = message["request_id"]?.DeepClone(),
                            ["error"] = "Unsupported control request: " + subtype
                        }
                    });
                    return;
            }
            var response = new JsonObject { ["subtype"] = "success", ["request_id"] = message["request_id"]?.DeepClone() };
            if (answer != null)
                response["response"] = answer;
            Write(new JsonObject { ["type"] = "control_response", ["response"] = response });
        }

        // Utilization of the token budgets, counted since the first recorded turn.
        private static JsonObject Usage()
        {
            JsonObject counted = ReadState("usage.json");
            double tokens = counted?["tokens"]?.GetValue<double>() ?? 0;
            DateTimeOffset since = counted == null ? DateTimeOffset.UtcNow : DateTimeOffset.Parse(counted["since"].GetValue<string>());
            return new JsonObject
            {
                ["five_hour"] = Window(tokens / FiveHourTokenBudget, since.AddHours(5)),
                ["seven_day"] = Window(tokens / SevenDayTokenBudget, since.AddDays(7))
            };
        }

        private static JsonObject Window(double share, DateTimeOffset resetsAt) => new JsonObject
        {
            ["utilization"] = Math.Round(Math.Min(100, share * 100), 1),
            ["resets_at"] = resetsAt.ToString("o")
        };

        private static void AddTokens(int tokens)
        {
            JsonObject counted = ReadState("usage.json") ?? new JsonObject { ["tokens"] = 0.0, ["since"] = DateTimeOffset.UtcNow.ToString("o") };
            counted["tokens"] = counted["tokens"].GetValue<double>() + tokens;
            File.WriteAllText(Path.Combine(_stateDir, "usage.json"), counted.ToJsonString());
        }

        private static int Login()
        {
            // The sign-in address leads nowhere real, and the pasted code is never verified: any
            // non-blank code signs in. The real CLI exchanges the code with its sign-in service.
            Console.WriteLine("Sign in at: https://localhost/oauth/authorize?state=" + Guid.NewGuid().ToString("N"));
            Console.Write("Paste code here if prompted > ");
            Console.Out.Flush();
            string code = Console.In.ReadLine()?.Trim();
            if (string.IsNullOrEmpty(code))
            {
                Console.Error.WriteLine("Login failed: no code was entered.");
                return 1;
            }
            var account = new JsonObject { ["loggedIn"] = true, ["email"] = code + "@example.com" };
            File.WriteAllText(Path.Combine(_stateDir, "account.json"), account.ToJsonString());
            Console.WriteLine("Login successful.");
            return 0;
        }

        private static string Resolve(string model) =>
            Models.FirstOrDefault(m => m.Value == model).Resolved ?? model;

        private static string Option(string[] args, string name)
        {
            int at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        }

        private static string PromptOf(JsonNode content)
        {
            if (content is JsonArray blocks)
                return string.Join("\n", blocks.Select(b => b?["text"]?.GetValue<string>()).Where(t => t != null));
            return content?.GetValue<string>() ?? string.Empty;
        }

        private static string SessionFile(string id) => Path.Combine(_stateDir, "sessions", id);

        private static JsonObject ReadState(string name)
        {
            string path = Path.Combine(_stateDir, name);
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
        }

        private static void WriteDelta(string type, string key, string text) => Write(new JsonObject
        {
            ["type"] = "stream_event", ["session_id"] = _sessionId,
            ["event"] = new JsonObject
            {
                ["type"] = "content_block_delta", ["index"] = 0,
                ["delta"] = new JsonObject { ["type"] = type, [key] = text }
            }
        });

        private static void Write(JsonObject message)
        {
            lock (OutLock)
            {
                Console.Out.Write(message.ToJsonString() + "\n");
                Console.Out.Flush();
            }
        }
    }
}
