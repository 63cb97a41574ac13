/*
 * Runs a JSON-RPC style app server over standard input and output that lets the editor drive the
 * claude CLI. Each line read from stdin is parsed as a JSON object and routed by Dispatch to a
 * handler, and every answer or notification goes back as one line of JSON under a single write
 * lock. Turns run on background tasks against one persistent ClaudeSession, which EnsureSession
 * reuses while its launch identity matches and otherwise replaces, carrying the CLI session id
 * forward as a resume seed when the working directory matches. Streamed output reaches the editor
 * through HostStream, and sign-in runs in a separate login session that can send its own request
 * to the editor, whose answer comes back through Dispatch matched by integer id. Per-process temp
 * files hold the system prompt, the MCP config and the usage-probe settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using VaAgent_ServerKit;

namespace VaAgent_Claude
{
	/// <summary>
	/// Holds all host state in fields read by the stdin loop and by background turn, model, usage
	/// and sign-in tasks; session replacement goes through _sessionGate and stdout writes go
	/// through _writeLock.
	/// </summary>
	public sealed class ClaudeAppServerHost
	{
		/// <summary>
		/// Written once to a temp file in the constructor, and that path goes into every launch
		/// config, so a change here reaches only sessions launched after the host starts.
		/// </summary>
		private const string SystemPromptAddendum =
			"You are working inside the user's Visual Studio solution (C, C++, or C#) as the coding agent built into Visual Assist.\n\nThe \"va\" MCP tools give you direct access to the editor. When the user says \"this\", the selection, the caret, or the current file, fetch the editor state (va_editor_selection) first, unless the request already includes it. Prefer using va_read and va_write MCP tools over your own CLI tools.\n\nRules:\n- Cite every location as a markdown link: short file name in square brackets, full absolute path with :line in parentheses. Use paths a tool returned. Never cite a location as plain text. Examples:\n  - [Circle.h:30](C:\\repo\\src\\Circle.h:30)\n  - [Ellipse.cpp:53](C:\\repo\\src\\Ellipse.cpp:53) - a usage cited inside a sentence works the same way\n  - [Parser.cpp](C:\\repo\\src\\Parser.cpp) - no line number when you mean the whole file\n  - The declaration is at [Shape.h:12](C:\\repo\\src\\Shape.h:12) and the definition at [Shape.cpp:40](C:\\repo\\src\\Shape.cpp:40).\n  - Wrong: C:\\repo\\src\\Circle.h:30 or [C:\\repo\\src\\Circle.h:30] - the path must be inside the parentheses.\n- Always use the full path for source links - every link, in every part of the response, even when the same file is cited many times.";
		/// <summary>
		/// Per-process directory under the system temp folder, named by process id; RunStdioAsync
		/// deletes it when the host ends.
		/// </summary>
		private readonly string _tempDir;
		/// <summary>
		/// Handed to launches only after HandleConfigWrite has written it, as tracked by
		/// _mcpConfigWritten.
		/// </summary>
		private readonly string _mcpConfigPath;
		private readonly string _systemPromptPath;
		private readonly string _probeSettingsPath;

		// Bounds a usage read from the live session.
		private const int UsageReadTimeoutMs = 5000;

		/// <summary>
		/// Serializes whole lines on stdout so notifications from concurrent tasks never interleave
		/// inside one JSON line.
		/// </summary>
		private readonly object _writeLock = new object();
		/// <summary>
		/// Used here only to find the CLI path before each launch.
		/// </summary>
		private readonly ClaudeCliRunner _runner = new ClaudeCliRunner();
		/// <summary>
		/// A null writer until RunAsync opens stdout, so anything sent before then is dropped.
		/// </summary>
		private TextWriter _stdout = TextWriter.Null;
		private bool _mcpConfigWritten;
		/// <summary>
		/// Holds the exact JSON last written to the MCP config file; it is carried in each launch
		/// config next to the path.
		/// </summary>
		private string _mcpConfigFingerprint = string.Empty;

		// The persistent session; _sessionGate guards replacing it.
		private readonly object _sessionGate = new object();
		/// <summary>
		/// Volatile because the turn, usage and interrupt paths read it without taking
		/// _sessionGate.
		/// </summary>
		private volatile ClaudeSession _session;
		/// <summary>
		/// Set under _sessionGate by ShutdownSession; once true, EnsureSession refuses to launch
		/// and finished turns skip their bookkeeping.
		/// </summary>
		private bool _shuttingDown;
		/// <summary>
		/// 1 when turn/interrupt arrived; StartTurn clears it at the start and checks it again
		/// right after the turn begins, so an interrupt that lands before the session is running is
		/// still delivered.
		/// </summary>
		private int _interruptPending;
		/// <summary>
		/// Counters behind the ids "thread-1", "thread-2"... and "turn-1", "turn-2"...; they only
		/// grow for the life of the process.
		/// </summary>
		private int _threadCounter;
		private int _turnCounter;
		private string _sessionId;          // Claude's session id; seeds the first --resume.
		private string _sessionCwd;         // cwd the seed belongs to.
		/// <summary>
		/// Empty until the first thread/start or thread/resume.
		/// </summary>
		private string _threadId = string.Empty;
		private string _threadCwd;

		// Per-thread stats added to account/rateLimits/read answers; null until a
		// turn reports usage.
		private JsonObject _statusSnapshot;
		/// <summary>
		/// Sum of CostDeltaUsd over the current thread's turns that were not stale; thread start
		/// and resume reset it to 0.
		/// </summary>
		private double _threadCostUsd;
		/// <summary>
		/// The last turn's task; RunAsync awaits it during shutdown before cancelling sign-in.
		/// </summary>
		private Task _activeTurnTask = Task.CompletedTask;
		/// <summary>
		/// Set by RunAsync; model, usage and sign-in tasks use it so host shutdown also cancels
		/// them.
		/// </summary>
		private CancellationToken _hostCancellation;

		// Sign-in: `claude auth login` runs in its own session; 1-based ids name
		// the login in the UI notifications.
		private ClaudeLoginSession _activeLogin;
		/// <summary>
		/// Cancels the running sign-in task; CancelSignIn cancels it and StartSignIn replaces it.
		/// </summary>
		private CancellationTokenSource _loginCts;
		private string _loginId;
		private int _loginCounter;
		/// <summary>
		/// Null until a sign-in completes with an email; account/read reports it.
		/// </summary>
		private string _accountEmail;

		// Host-initiated client request id counter (answers flow back through
		// Dispatch with no method + the same int id; _clientRequests maps them).
		private int _nextClientRequestId;
		/// <summary>
		/// SendClientRequestAsync adds each entry and always removes it in its finally block,
		/// whether the request was answered or cancelled.
		/// </summary>
		private readonly Dictionary<int, TaskCompletionSource<JsonObject>> _clientRequests =
			new Dictionary<int, TaskCompletionSource<JsonObject>>();

		/// <summary>
		/// Creates the temp directory and writes the prompt and probe-settings files up front, so
		/// later launches and probes point at files that already exist; all files are UTF-8 without
		/// a byte order mark.
		/// </summary>
		public ClaudeAppServerHost()
		{
			_tempDir = CreateTempDir();
			_mcpConfigPath = Path.Combine(_tempDir, "mcp.json");
			_systemPromptPath = Path.Combine(_tempDir, "system-prompt.md");
			File.WriteAllText(_systemPromptPath, SystemPromptAddendum, new UTF8Encoding(false));

			// Settings for the usage probe: no hooks run.
			_probeSettingsPath = Path.Combine(_tempDir, "probe-settings.json");
			File.WriteAllText(_probeSettingsPath, "{\"disableAllHooks\":true}", new UTF8Encoding(false));
		}

		/// <summary>
		/// Entry point for stdio mode: cancellation counts as a clean exit with code 0, and the
		/// temp directory is deleted whatever the outcome.
		/// </summary>
		public static async Task<int> RunStdioAsync()
		{
			var host = new ClaudeAppServerHost();
			using (var cts = new CancellationTokenSource())
			{
				// Setting e.Cancel keeps the process alive after Ctrl+C so the token cancels the
				// read loop and the finally cleanup runs; a cancel that comes after the source is
				// disposed is ignored.
				Console.CancelKeyPress += (sender, e) =>
				{
					e.Cancel = true;
					try { cts.Cancel(); } catch (ObjectDisposedException) { }
				};

				try
				{
					await host.RunAsync(cts.Token).ConfigureAwait(false); return 0;
				}

				catch (OperationCanceledException)
				{
					return 0;
				}

				finally
				{
					host.DeleteTempDir();
				}
			}
		}

		/// <summary>
		/// Reads one message per line until end of input or cancellation. Blank and unparsable
		/// lines are skipped without an answer, and a handler exception is logged to stderr with
		/// emails redacted and answered with JSON-RPC internal error -32603 when the message had an
		/// id.
		/// </summary>
		public async Task RunAsync(CancellationToken cancellationToken)
		{
			_hostCancellation = cancellationToken;
			var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
			_stdout = output;
			Stream input = Console.OpenStandardInput();
			using (var reader = new StreamReader(input, new UTF8Encoding(false)))
			{
				try
				{
					while (!cancellationToken.IsCancellationRequested)
					{
						string line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
						// A null line means the editor closed stdin, which ends the host normally.
						if (line == null) break;
						if (string.IsNullOrWhiteSpace(line)) continue;
						JsonObject message = TryParseObject(line);
						if (message == null) continue;
						try { Dispatch(message); }

						catch (Exception ex)
						{
							Console.Error.WriteLine("VaAgent_Claude app-server dispatch error: " + ClaudeCliRunner.RedactEmails(ex.ToString()));
							RespondError(message["id"], -32603, ex.Message);
						}
					}
				}

				finally
				{
					// Shutdown order: mark shutting down and dispose the session first so nothing
					// new can launch, then wait for the running turn task and ignore its failure,
					// then cancel any sign-in.
					ShutdownSession();
					try { await _activeTurnTask.ConfigureAwait(false); }

					catch { }
					CancelSignIn();
				}
			}
		}

		/// <summary>
		/// Runs on the stdin loop, so handlers must return quickly; slow work (turns, model list,
		/// usage, sign-in) starts on Task.Run and is answered later by id. Messages without an id
		/// get no reply, including unknown methods.
		/// </summary>
		private void Dispatch(JsonObject message)
		{
			string method = message["method"]?.GetValue<string>();
			JsonNode id = message["id"];
			bool hasId = id != null;

			// No method + an id we sent: the editor's answer to one of our requests
			// (the sign-in code question).
			if (method == null)
			{
				ResolveClientResponse(message);
				return;
			}

			var parameters = message["params"] as JsonObject;

			switch (method)
			{
				case "initialize":
					Respond(id, new JsonObject());
					break;

				case "config/value/write":
					HandleConfigWrite(parameters);
					Respond(id, new JsonObject());
					break;

				case "config/mcpServer/reload":

					// The written config is used at the next launch; nothing to reload here.
					Respond(id, new JsonObject());
					break;

				case "model/list":
					ListModels(id);
					break;

				case "thread/start":
					StartThread(parameters, id);
					break;

				case "thread/resume":
					ResumeThread(parameters, id);
					break;

				case "turn/start":
					StartTurn(parameters, id);
					break;

				// The flag is set before the live session is interrupted, so a turn that has not
				// reached its session yet still picks up the request in StartTurn.
				case "turn/interrupt":
					Interlocked.Exchange(ref _interruptPending, 1);
					ClaudeSession live = _session;
					if (live != null) live.InterruptAsync();
					Respond(id, new JsonObject());
					break;

				// The email is null until a sign-in completes, so the account field is written as
				// JSON null.
				case "account/read":
					Respond(id, new JsonObject
					{
						["account"] = _accountEmail == null ? null : new JsonObject { ["email"] = _accountEmail },
						["requiresOpenaiAuth"] = false
					});
					break;

				case "account/rateLimits/read":
					ReadRateLimits(parameters, id);
					break;

				case "account/login/start":
					StartSignIn(id);
					break;

				// A cancel without a loginId, or one naming the current login, cancels it; one
				// naming an older login is ignored but still answered.
				case "account/login/cancel":
					string wanted = parameters?["loginId"]?.GetValue<string>();
					if (wanted == null || wanted == _loginId)
						CancelSignIn();
					Respond(id, new JsonObject());
					break;

				case "initialized":
					break;

				default:
					// -32601 is the JSON-RPC "method not found" code.
					if (hasId) RespondError(id, -32601, "Method not found: " + method);
					break;
			}
		}

		/// <summary>
		/// Acts only on the mcp_servers.va key with an object value carrying a non-blank command;
		/// Dispatch acknowledges every other write, which is otherwise ignored. The value is
		/// reshaped into the MCP config file format, e.g. {"command":"x","args":["a"]} becomes
		/// {"mcpServers":{"va":{"command":"x","args":["a"]}}}.
		/// </summary>
		private void HandleConfigWrite(JsonObject parameters)
		{
			if (parameters?["keyPath"]?.GetValue<string>() != "mcp_servers.va")
				return;
			var value = parameters["value"] as JsonObject;
			if (value == null) return;

			string command = value["command"]?.GetValue<string>();
			if (string.IsNullOrWhiteSpace(command)) return;

			var stdioServer = new JsonObject { ["command"] = command };
			var args = value["args"] as JsonArray;
			// DeepClone is needed because a JsonNode can have only one parent and these nodes
			// still belong to the request.
			if (args != null) stdioServer["args"] = args.DeepClone();
			var env = value["env"] as JsonObject;
			if (env != null) stdioServer["env"] = env.DeepClone();

			var mcpConfig = new JsonObject { ["mcpServers"] = new JsonObject { ["va"] = stdioServer } };
			string json = mcpConfig.ToJsonString();

			// A running session keeps its old config; the new file takes effect at the next
			// launch.
			File.WriteAllText(_mcpConfigPath, json, new UTF8Encoding(false));
			_mcpConfigWritten = true;
			_mcpConfigFingerprint = json;
		}

		/// <summary>
		/// A new thread gets a fresh id, drops the live session and its resume seed, and clears
		/// per-thread stats, so its first turn launches with no seed.
		/// </summary>
		private void StartThread(JsonObject parameters, JsonNode id)
		{
			_threadId = "thread-" + Interlocked.Increment(ref _threadCounter);
			DisposeSession(forgetContinuation: true);
			_sessionId = null;
			_sessionCwd = null;
			_threadCwd = parameters?["cwd"]?.GetValue<string>();
			_statusSnapshot = null;
			_threadCostUsd = 0;
			Respond(id, new JsonObject
			{
				["thread"] = new JsonObject { ["id"] = _threadId, ["ephemeralId"] = true }
			});
		}

		/// <summary>
		/// Performs the same reset as StartThread, then seeds _sessionId with the editor's threadId
		/// tied to the given cwd; the seed must be set after DisposeSession because that call
		/// clears it.
		/// </summary>
		private void ResumeThread(JsonObject parameters, JsonNode id)
		{
			_threadId = "thread-" + Interlocked.Increment(ref _threadCounter);
			DisposeSession(forgetContinuation: true);
			_sessionId = parameters?["threadId"]?.GetValue<string>();
			_sessionCwd = parameters?["cwd"]?.GetValue<string>();
			_threadCwd = parameters?["cwd"]?.GetValue<string>();
			_statusSnapshot = null;
			_threadCostUsd = 0;
			Respond(id, new JsonObject
			{
				["thread"] = new JsonObject { ["id"] = _threadId, ["ephemeralId"] = true }
			});
		}

		/// <summary>
		/// Answers turn/start at once with the turn id and runs the turn on a background task that
		/// reports only through notifications: streamed items through HostStream, then a
		/// turn/completed with status completed, interrupted or failed. No turn/completed is sent
		/// when the host is shutting down or the thread was replaced by the time the turn returns.
		/// </summary>
		private void StartTurn(JsonObject parameters, JsonNode id)
		{
			string turnId = "turn-" + Interlocked.Increment(ref _turnCounter);
			string prompt = ExtractPrompt(parameters);
			// A cwd on the turn overrides the thread's cwd.
			string cwd = parameters?["cwd"]?.GetValue<string>() ?? _threadCwd;
			// Read-only only when sandboxPolicy.type is "readOnly"; a missing or different policy
			// allows writes.
			bool readOnly = parameters?["sandboxPolicy"]?["type"]?.GetValue<string>() == "readOnly";
			string model = parameters?["model"]?.GetValue<string>();
			string effort = parameters?["effort"]?.GetValue<string>();
			// Clears an interrupt left over from an earlier turn.
			Interlocked.Exchange(ref _interruptPending, 0);

			Respond(id, new JsonObject { ["turn"] = new JsonObject { ["id"] = turnId } });

			// Captured so the task can tell whether thread/start or thread/resume replaced the
			// thread while the turn ran.
			string threadAtStart = _threadId;
			_activeTurnTask = Task.Run(async () =>
			{
				var stream = new HostStream(this);
				string failure = null;
				try
				{
					string launchError;
					ClaudeSession session = EnsureSession(cwd, readOnly, model, effort, out launchError);
					if (session == null)
					{
						SendTurnCompleted(turnId, "failed", launchError ?? "Claude Code could not be started.");
						return;
					}

					// A model error with the process still alive fails the turn; when the switch
					// ended the process, one relaunch with the same settings is tried and the
					// error is dropped.
					string modelError = await session.ApplyModelAsync(model, effort).ConfigureAwait(false);
					if (modelError != null && !session.IsAlive)
					{
						// The model switch ended the process: launch it again.
						session.LogLifecycle("relaunch_after_model_switch");
						session = EnsureSession(cwd, readOnly, model, effort, out launchError);
						if (session == null)
						{
							SendTurnCompleted(turnId, "failed", launchError ?? "Claude Code could not be started.");
							return;
						}
						modelError = null;
					}
					if (modelError != null)
					{
						SendTurnCompleted(turnId, "failed", modelError);
						return;
					}

					// An interrupt that arrived after the reset above, before the turn was
					// running, is forwarded here.
					Task<ClaudeTurnResult> turn = session.RunTurnAsync(prompt, stream, turnId);
					if (Interlocked.Exchange(ref _interruptPending, 0) == 1)
						session.InterruptAsync();
					ClaudeTurnResult result = await turn.ConfigureAwait(false);

					bool stale;
					lock (_sessionGate)
					{
						// The thread was replaced while the turn ran: its usage must
						// not back the new thread's snapshot.
						if (_shuttingDown || threadAtStart != _threadId)
							return;
						// The session was replaced (sign-in, changed launch settings): the turn
						// is still reported, but its ids and usage must not back the new session.
						stale = !ReferenceEquals(_session, session);
						if (result.SessionId != null && !stale)
						{
							_sessionId = result.SessionId;
							_sessionCwd = cwd;
						}
						if (result.Usage != null && !stale)
						{
							_threadCostUsd += result.CostDeltaUsd;
							// Example: turns costing 0.0123 and 0.00456 give totalCostUsd 0.0169,
							// the sum 0.01686 rounded to four places.
							_statusSnapshot = new JsonObject
							{
								["model"] = result.Model,
								["lastTurnUsage"] = result.Usage,
								["totalCostUsd"] = Math.Round(_threadCostUsd, 4),
								["sessionId"] = result.SessionId ?? _sessionId
							};
						}
					}

					// Checked before the missing-session case, so an interrupted turn reports
					// interrupted even if its session could not be resumed.
					if (result.Interrupted)
					{
						SendTurnCompleted(turnId, "interrupted", null);
						return;
					}

					// Usage and the session id of a turn that is not stale are already recorded
					// above; a missing session still fails the turn, and the user has to resend. A
					// stale turn leaves the new session and its seed alone.
					if (result.SessionMissing && !stale)
					{
						// The CLI found nothing to resume: dispose so the next
						// EnsureSession starts without a seed.
						_sessionId = null;
						_sessionCwd = null;
						DisposeSession(forgetContinuation: true);
						failure = "The earlier Claude Code session could not be resumed, so its context is gone. "
							+ "Send your message again to continue in a new session.";
					}
					else
					{
						failure = result.Error;
					}
				}

				catch (OperationCanceledException)
				{
					// Cancellation while the turn runs is reported as an interrupt, not a failure.
					SendTurnCompleted(turnId, "interrupted", null);
					return;
				}

				catch (Exception ex)
				{
					failure = ex.Message;
				}

				// result.Error is null for a successful turn, which makes it completed.
				if (failure != null) SendTurnCompleted(turnId, "failed", failure);
				else SendTurnCompleted(turnId, "completed", null);
			});
		}

		/// <summary>
		/// Under _sessionGate it refuses during shutdown, reports a missing CLI with a markdown
		/// message for the editor, returns the current session when it is alive and its launch
		/// identity equals this config's, and otherwise disposes it, keeping its session id, and
		/// starts a new one.
		/// </summary>
		private ClaudeSession EnsureSession(string cwd, bool readOnly, string model, string effort, out string error)
		{
			lock (_sessionGate)
			{
				error = null;
				if (_shuttingDown || _hostCancellation.IsCancellationRequested)
				{
					error = "The Claude Code host is shutting down.";
					return null;
				}
				string cli = _runner.ResolveCliPath();
				if (cli == null)
				{
					error = "The Claude Code CLI was not found on this computer.\n"
						+ "- [Set up Claude Code for Visual Assist](https://docs.example/va-intelligence/claude-setup) - installation and sign-in steps\n"
						+ "- Already installed? [Locate claude on this computer...](va://browse-claude)\n"
						+ "\nAfter installing, send your message again. If Claude Code is still not found, "
						+ "use the locate link above or restart Visual Studio so the new PATH is picked up.\n";
					return null;
				}

				var config = new ClaudeLaunchConfig
				{
					Cwd = cwd,
					SystemPromptPath = _systemPromptPath,
					McpConfigPath = _mcpConfigWritten ? _mcpConfigPath : null,
					McpConfigFingerprint = _mcpConfigFingerprint,
					ReadOnly = readOnly,
					Model = model,
					Effort = effort
				};

				ClaudeSession current = _session;
				if (current != null && current.IsAlive && current.LaunchIdentity == config.Identity)
					return current;

				if (current != null)
					current.LogLifecycle("process_replacing reason=" + (current.IsAlive ? "configuration_changed" : "not_alive"));
				// forgetContinuation false keeps the replaced process's session id as the seed for
				// the new launch.
				DisposeSession(forgetContinuation: false);

				// The seed is used only when its cwd matches ignoring case, e.g. a seed from
				// C:\Repo resumes in c:\repo, while a different folder starts a fresh
				// conversation.
				string seed = _sessionId != null && PathsEqual(_sessionCwd, cwd) ? _sessionId : null;
				// Start may return null with error set; the field is then null too.
				_session = ClaudeSession.Start(cli, config, seed, out error);
				return _session;
			}
		}

		private void ShutdownSession()
		{
			lock (_sessionGate)
			{
				_shuttingDown = true;
				DisposeSession(forgetContinuation: true);
			}
		}

		/// <summary>
		/// The lock is re-entrant, so EnsureSession and ShutdownSession can call this while already
		/// holding _sessionGate. _session is cleared before Dispose so lock-free readers see null
		/// rather than a session being torn down.
		/// </summary>
		private void DisposeSession(bool forgetContinuation)
		{
			lock (_sessionGate)
			{
				ClaudeSession current = _session;
				_session = null;
				current?.Dispose();
				if (forgetContinuation)
				{
					_sessionId = null;
					_sessionCwd = null;
				}
				else
				{
					// Keep the last known id so the next launch resumes the same conversation.
					string id = current?.SessionId;
					if (id != null)
					{
						_sessionId = id;
						_sessionCwd = current.Cwd;
					}
				}
			}
		}

		/// <summary>
		/// Runs the model probe off the stdin loop; host cancellation sends no answer, and a probe
		/// without a model list is logged with emails redacted and answered with -32603.
		/// </summary>
		private void ListModels(JsonNode id)
		{
			Task.Run(async () =>
			{
				ClaudeModelProbe.Result result;
				try
				{
					result = await ClaudeModelProbe.ListAsync(_hostCancellation).ConfigureAwait(false);
				}

				catch (OperationCanceledException)
				{
					return;
				}

				if (result.Models == null)
				{
					Console.Error.WriteLine("VaAgent_Claude model/list: " + ClaudeCliRunner.RedactEmails(result.Error ?? ""));
					RespondError(id, -32603, result.Error ?? "Claude Code did not report its models.");
					return;
				}
				Respond(id, new JsonObject { ["data"] = result.Models });
			});
		}

		/// <summary>
		/// Prefers usage from the live session, bounded by UsageReadTimeoutMs, and falls back to a
		/// separate probe run with hooks disabled. Answers -32603 only when neither usage nor
		/// thread stats exist; otherwise the thread stats' keys (model, lastTurnUsage,
		/// totalCostUsd, sessionId) are copied onto the rate-limit object, replacing same-named
		/// keys.
		/// </summary>
		private void ReadRateLimits(JsonObject parameters, JsonNode id)
		{
			// A missing threadId counts as empty, which matches only before any thread has
			// started.
			bool forThread = (parameters?["threadId"]?.GetValue<string>() ?? string.Empty) == _threadId;

			// forThread means the caller asked for the current thread; taking the
			// snapshot now keeps the response from pairing one thread's rate limits
			// with the next thread's stats.
			JsonObject turnStats = forThread ? _statusSnapshot : null;
			Task.Run(async () =>
			{
				JsonObject usage = null;
				string error = null;
				try
				{
					ClaudeSession live = _session;
					if (live != null && live.IsAlive)
						usage = await live.ReadUsageAsync(UsageReadTimeoutMs).ConfigureAwait(false);
					if (usage == null)
					{
						var probe = await ClaudeUsageProbe.ReadAsync(_probeSettingsPath, _hostCancellation).ConfigureAwait(false);
						usage = probe.Usage;
						error = probe.Error;
					}
				}

				catch (OperationCanceledException)
				{
					return;
				}

				catch (Exception ex)
				{
					error = ex.Message;
				}

				if (usage == null && turnStats == null)
				{
					Console.Error.WriteLine("VaAgent_Claude usage: " + ClaudeCliRunner.RedactEmails(error ?? ""));
					RespondError(id, -32603, error ?? "Claude Code did not report its usage.");
					return;
				}

				var result = ClaudeUsageProbe.ToRateLimits(usage);
				// Copy the per-thread stats onto the result (DeepClone: a JSON node
				// cannot change parents while the snapshot stays in use for later polls).
				var meta = turnStats?.DeepClone() as JsonObject;
				if (meta != null)
				{
					// Keys are listed first and each node is removed from the clone before being
					// added, since a node can belong to only one parent and the object cannot
					// change while it is enumerated.
					foreach (string key in meta.Select(pair => pair.Key).ToList())
					{
						JsonNode moved = meta[key];
						meta.Remove(key);
						result[key] = moved;
					}
				}
				Respond(id, result);
			});
		}

		/// <summary>
		/// Replaces any earlier sign-in, then on a background task launches the login, answers with
		/// its browser URL and login id, and races login completion against a code question sent to
		/// the editor. A code answer is passed to the login, and an empty or missing one fails it.
		/// Each exit after launch disposes the login and clears _activeLogin only if it still
		/// points at this one, leaving a newer sign-in untouched.
		/// </summary>
		private void StartSignIn(JsonNode id)
		{
			CancelSignIn();
			// Linked to the host token so shutdown also ends the sign-in.
			var cts = CancellationTokenSource.CreateLinkedTokenSource(_hostCancellation);
			_loginCts = cts;
			string loginId = "login-" + Interlocked.Increment(ref _loginCounter);
			_loginId = loginId;

			Task.Run(async () =>
			{
				ClaudeLoginSession session;
				try
				{
					session = await ClaudeLoginSession.StartAsync(cts.Token).ConfigureAwait(false);
				}

				catch (OperationCanceledException)
				{
					return;
				}

				// A null session means the login process could not be started.
				if (session == null)
				{
					RespondError(id, -32603, "Could not start \"claude auth login\". Check that the Claude Code CLI is installed.");
					return;
				}
				_activeLogin = session;
				Respond(id, new JsonObject { ["authUrl"] = session.Url, ["loginId"] = loginId });
				ClaudeLoginSession.Log(loginId + " started - URL handed to the client");

				string email;
				try
				{
					Task<string> completion = session.WaitForCompletionAsync(cts.Token);
					Task<string> code = AskForSignInCodeAsync(cts.Token);
					// The code task wins when the editor answers before the login finishes on its
					// own; otherwise completion wins and the code question is left unanswered.
					if (ReferenceEquals(await Task.WhenAny(completion, code).ConfigureAwait(false), code))
					{
						string text = await code.ConfigureAwait(false);
						// Stops here if the sign-in was cancelled while the editor was answering.
						cts.Token.ThrowIfCancellationRequested();
						if (text == null || text.Length == 0)
						{
							// No answer (shuttered window, old editor): the login
							// can never complete without the code - fail it fast.
							ClaudeLoginSession.Log(loginId + " code question declined - failing the sign-in");
							SendLoginCompleted(loginId, false, "Sign-in needs the code from the browser page.");
							session.Dispose();
							if (ReferenceEquals(_activeLogin, session))
								_activeLogin = null;
							return;
						}
						session.SubmitCode(text);
					}
					// A null email means the browser sign-in did not complete.
					email = await completion.ConfigureAwait(false);
				}

				catch (OperationCanceledException)
				{
					ClaudeLoginSession.Log(loginId + " cancelled while waiting");
					// The cancel may have come before this login was recorded as active, so
					// CancelSignIn may not have disposed it.
					session.Dispose();
					if (ReferenceEquals(_activeLogin, session))
						_activeLogin = null;
					return;
				}

				catch (Exception ex)
				{
					ClaudeLoginSession.Log(loginId + " failed: " + ex.Message);
					SendLoginCompleted(loginId, false, ex.Message);
					session.Dispose();
					if (ReferenceEquals(_activeLogin, session))
						_activeLogin = null;
					return;
				}
				_accountEmail = email;

				// Signed in: dispose so the next turn launches under the new
				// credential; the kept session id carries the conversation over.
				if (email != null)
					DisposeSession(forgetContinuation: false);
				SendLoginCompleted(loginId, email != null, email == null ? "The browser sign-in did not complete." : null);
				session.Dispose();
				if (ReferenceEquals(_activeLogin, session))
					_activeLogin = null;
			});
		}

		// Asks the editor for the code the browser page shows after sign-in.
		// Null when no answer arrives.
		private async Task<string> AskForSignInCodeAsync(CancellationToken cancellationToken)
		{
			JsonObject response;
			JsonArray answers;
			try
			{
				ClaudeLoginSession.Log("asking the client for the code");
				// Sent as a non-blocking requestUserInput with one question whose id is "code" and
				// an empty turnId; the answer is read from result.answers.code.answers and only
				// its first entry is used.
				response = await SendClientRequestAsync(
					"item/tool/requestUserInput",
					new JsonObject
					{
						["threadId"] = _threadId,
						["turnId"] = "",
						["itemId"] = "signin-code",
						["isBlocking"] = false,
						["questions"] = new JsonArray { new JsonObject
						{
							["id"] = "code",
							["header"] = "Sign in",
							["question"] = "After you sign in, the browser shows a code. Paste it here to finish."
						} }
					},
					cancellationToken).ConfigureAwait(false);
			}

			catch (OperationCanceledException)
			{
				// Cancellation yields null; the caller's own cancellation check then ends the
				// sign-in.
				return null;
			}

			answers = response?["answers"]?["code"]?["answers"] as JsonArray;
			if (answers == null || answers.Count == 0)
			{
				ClaudeLoginSession.Log("the client declined the code question");
				return null;
			}
			ClaudeLoginSession.Log("the client answered the code question");
			return answers[0]?.GetValue<string>();
		}

		/// <summary>
		/// With nothing active it only clears the ids. Cancelling the token ends the sign-in task's
		/// waits; an ObjectDisposedException from Cancel is ignored.
		/// </summary>
		private void CancelSignIn()
		{
			if (_activeLogin != null)
				ClaudeLoginSession.Log("cancelling the active sign-in");
			try { _loginCts?.Cancel(); } catch (ObjectDisposedException) { }
			_activeLogin?.Dispose();
			_activeLogin = null;
			// With the id cleared, a later login/cancel naming the old id no longer matches.
			_loginId = null;
		}

		/// <summary>
		/// The error field is added only when non-empty, so a success carries loginId and success
		/// alone.
		/// </summary>
		private void SendLoginCompleted(string loginId, bool success, string error)
		{
			ClaudeLoginSession.Log(
				"account/login/completed sent (" + loginId + " success=" + success
					+ (string.IsNullOrEmpty(error) ? ")" : " error=" + error + ")"));
			var parameters = new JsonObject
			{
				["loginId"] = loginId,
				["success"] = success
			};
			if (!string.IsNullOrEmpty(error))
				parameters["error"] = error;
			SendNotification("account/login/completed", parameters);
		}

		/// <summary>
		/// input may be a plain string or an array whose items are objects with a text field or
		/// bare strings; pieces are joined with no separator and empty ones skipped. Example:
		/// [{"text":"Fix "},"this"] yields "Fix this". Null parameters or any other shape give an
		/// empty prompt.
		/// </summary>
		private static string ExtractPrompt(JsonObject parameters)
		{
			if (parameters == null) return string.Empty;
			JsonNode input = parameters["input"];
			var value = input as JsonValue;
			string text;
			if (value != null && value.TryGetValue(out text))
				return text ?? string.Empty;
			if (input is JsonArray array)
			{
				var builder = new StringBuilder();
				foreach (JsonNode node in array)
				{
					string piece = null;
					var item = node as JsonObject;
					if (item != null)
						piece = item["text"]?.GetValue<string>();
					else if (node is JsonValue nodeValue && nodeValue.TryGetValue(out string nodeText))
						piece = nodeText;
					if (!string.IsNullOrEmpty(piece)) builder.Append(piece);
				}
				return builder.ToString();
			}
			return string.Empty;
		}

		/// <summary>
		/// Null counts as empty and the comparison is ordinal ignoring case, with no path
		/// normalization, so "C:\repo\" and "C:\repo" are not equal.
		/// </summary>
		private static bool PathsEqual(string a, string b)
		{
			return string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Old directories are swept first, then a directory named by the current process id is
		/// created under the shared root.
		/// </summary>
		private static string CreateTempDir()
		{
			string root = Path.Combine(Path.GetTempPath(), "VisualAssist", "VaAgent_Claude");
			SweepStaleTempDirs(root);
			string dir;
			using (Process process = Process.GetCurrentProcess())
			{
				dir = Path.Combine(root, process.Id.ToString());
			}
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// Deletes subdirectories whose last write is more than seven days old; every error,
		/// including a directory in use, is ignored so a sweep never stops start-up.
		/// </summary>
		private static void SweepStaleTempDirs(string root)
		{
			try
			{
				if (!Directory.Exists(root)) return;
				DateTime cutoff = DateTime.UtcNow.AddDays(-7);
				foreach (string dir in Directory.GetDirectories(root))
				{
					try
					{
						if (Directory.GetLastWriteTimeUtc(dir) < cutoff)
							Directory.Delete(dir, recursive: true);
					}

					catch
					{
					}
				}
			}

			catch
			{
			}
		}

		/// <summary>
		/// Failures are ignored; a leftover directory is removed by a later sweep once it is seven
		/// days old.
		/// </summary>
		private void DeleteTempDir()
		{
			try { Directory.Delete(_tempDir, recursive: true); }

			catch
			{
			}
		}

		/// <summary>
		/// Each text piece is tagged with its message id so the editor can append pieces to the
		/// right message.
		/// </summary>
		private void SendAssistantDelta(string itemId, string text)
		{
			SendNotification("item/agentMessage/delta", new JsonObject
			{
				["itemId"] = itemId,
				["delta"] = text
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
					["text"] = fullText
				}
			});
		}

		private void SendReasoningDelta(string text)
		{
			SendNotification("item/reasoning/summaryTextDelta", new JsonObject
			{
				["delta"] = text
			});
		}

		/// <summary>
		/// Status lines go out as completed items of type status, with no id.
		/// </summary>
		private void SendStatus(string text)
		{
			SendNotification("item/completed", new JsonObject
			{
				["item"] = new JsonObject { ["type"] = "status", ["text"] = text }
			});
		}

		/// <summary>
		/// resumeId carries the current CLI session id, the value ResumeThread accepts as threadId.
		/// The usage push that follows runs without being awaited, after this notification is
		/// written.
		/// </summary>
		private void SendTurnCompleted(string turnId, string status, string error)
		{
			var turn = new JsonObject { ["id"] = turnId, ["status"] = status };
			if (!string.IsNullOrEmpty(_sessionId))
				turn["resumeId"] = _sessionId;
			var parameters = new JsonObject { ["turn"] = turn };
			if (!string.IsNullOrEmpty(error))
				parameters["error"] = error;
			SendNotification("turn/completed", parameters);

			// Also push fresh rate limits when the live session reports them.
			PushUsageAsync();
		}

		/// <summary>
		/// Sends an update only when a live session reports usage that converts to a non-null
		/// rateLimits field; any error is logged to stderr with emails redacted.
		/// </summary>
		private async Task PushUsageAsync()
		{
			try
			{
				ClaudeSession live = _session;
				if (live == null || !live.IsAlive) return;
				JsonObject usage = await live.ReadUsageAsync(UsageReadTimeoutMs).ConfigureAwait(false);
				if (usage == null) return;
				var result = ClaudeUsageProbe.ToRateLimits(usage);
				if (result["rateLimits"] != null)
					SendNotification("account/rateLimits/updated", result);
			}

			catch (Exception ex)
			{
				Console.Error.WriteLine("VaAgent_Claude usage push: " + ClaudeCliRunner.RedactEmails(ex.Message));
			}
		}

		/// <summary>
		/// Registers the pending entry before writing so an immediate answer finds it.
		/// RunContinuationsAsynchronously keeps the waiting sign-in code from running on the stdin
		/// loop when Dispatch resolves it. Cancellation ends the wait as cancelled, and the entry
		/// is removed either way.
		/// </summary>
		private async Task<JsonObject> SendClientRequestAsync(string method, JsonObject parameters, CancellationToken cancellationToken)
		{
			int id = Interlocked.Increment(ref _nextClientRequestId);
			var pending = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
			lock (_clientRequests)
				_clientRequests[id] = pending;
			WriteMessage(new JsonObject
			{
				["jsonrpc"] = "2.0",
				["id"] = id,
				["method"] = method,
				["params"] = parameters
			});
			using (cancellationToken.Register(() => pending.TrySetCanceled(cancellationToken)))
			{
				try
				{
					return await pending.Task.ConfigureAwait(false);
				}

				finally
				{
					lock (_clientRequests)
						_clientRequests.Remove(id);
				}
			}
		}

		private void ResolveClientResponse(JsonObject message)
		{
			JsonNode idNode = message["id"];
			// Answers with no id, a non-integer id or an id with no pending request are dropped.
			if (idNode == null || !int.TryParse(idNode.ToString(), out int id)) return;
			TaskCompletionSource<JsonObject> pending;
			lock (_clientRequests)
			{
				if (!_clientRequests.TryGetValue(id, out pending)) return;
			}
			// An error answer or one without an object result resolves to null, which
			// AskForSignInCodeAsync treats as declined.
			pending.TrySetResult(message["result"] as JsonObject);
		}

		private void SendNotification(string method, JsonObject parameters)
		{
			var message = new JsonObject
			{
				["jsonrpc"] = "2.0",
				["method"] = method,
				["params"] = parameters
			};
			WriteMessage(message);
		}

		/// <summary>
		/// Notifications carry no id and get no response; the id is cloned because the request node
		/// is still parented to the incoming message.
		/// </summary>
		private void Respond(JsonNode id, JsonNode result)
		{
			if (id == null) return;
			var message = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone(), ["result"] = result };
			WriteMessage(message);
		}

		private void RespondError(JsonNode id, int code, string errorMessage)
		{
			if (id == null) return;
			var message = new JsonObject
			{
				["jsonrpc"] = "2.0",
				["id"] = id.DeepClone(),
				["error"] = new JsonObject { ["code"] = code, ["message"] = errorMessage }
			};
			WriteMessage(message);
		}

		private void WriteMessage(JsonObject message)
		{
			// Serialized outside the lock so only the write and flush are serialized; each message
			// ends with one '\n' and is flushed at once.
			string json = message.ToJsonString();
			lock (_writeLock)
			{
				_stdout.Write(json);
				_stdout.Write('\n');
				_stdout.Flush();
			}
		}

		/// <summary>
		/// Valid JSON that is not an object, such as an array or a number, also gives null and the
		/// line is skipped.
		/// </summary>
		private static JsonObject TryParseObject(string line)
		{
			try { return JsonNode.Parse(line) as JsonObject; }

			catch (JsonException)
			{
				return null;
			}
		}

		/// <summary>
		/// One instance per turn, so message ids restart at msg-1 each turn. Deltas share one id
		/// until AssistantMessageDone closes that message, and the next delta opens msg-2.
		/// </summary>
		private sealed class HostStream : IAgentStream
		{
			private readonly ClaudeAppServerHost _host;
			private int _messageCounter;
			private string _activeMessageId;

			public HostStream(ClaudeAppServerHost host)
			{
				_host = host;
			}

			public void AssistantDelta(string text)
			{
				_activeMessageId = _activeMessageId ?? "msg-" + (++_messageCounter);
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
				// A message finished without any deltas still gets a fresh id.
				string id = _activeMessageId ?? "msg-" + (++_messageCounter);
				_activeMessageId = null;
				_host.SendAssistantMessageCompleted(id, fullText);
			}
		}
	}
}
