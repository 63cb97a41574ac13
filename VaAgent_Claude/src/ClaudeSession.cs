/*
 * Drives one long-lived CLI child process that speaks newline-delimited JSON on stdin and stdout,
 * and runs one conversation turn at a time over it. A turn is written as a user message, and a
 * background read loop parses each stdout line and dispatches it by type until a result event
 * completes that turn's task. Control requests for model, effort, usage and interrupt go out
 * tagged with a request id and are matched to their waiters when a control_response arrives. The
 * lock object guards the current turn, the ended flag and the pending-request table, and a
 * semaphore keeps stdin writes from interleaving. A turn also ends when the process exits or the
 * session is disposed, and a turn that ignores an interrupt ends with the process being killed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using VaAgent_ServerKit;

namespace VaAgent_Claude
{
    /// <summary>
    /// One Claude Code process, kept alive across turns (persistent mode).
    /// Requests are written to stdin as SDK user messages; the reader task routes every event
    /// to the current turn's stream until its result arrives. One turn at a time.
    /// </summary>
    public sealed class ClaudeSession : IDisposable
    {
        /// <summary>
        /// How long a control request may go unanswered. For model and effort changes a timeout
        /// ends the session and kills the process; for an interrupt it is only logged.
        /// </summary>
        const int ControlAckTimeoutMs = 10000;
        /// <summary>
        /// Time allowed, counted from an interrupt request, for the turn to complete before the
        /// session is ended and the process tree is killed.
        /// </summary>
        const int InterruptGraceMs = 30000;
        /// <summary>
        /// How long Dispose waits for the process to exit on its own after stdin is closed, before
        /// killing it.
        /// </summary>
        const int ExitWaitMs = 15000;
        /// <summary>
        /// Number of recent stderr lines kept for building error messages.
        /// </summary>
        const int StderrTailLines = 15;

        readonly Process _process;
        /// <summary>
        /// The process id is cached so lifecycle log lines do not have to read it from the Process
        /// object.
        /// </summary>
        readonly int _processId;
        readonly string _launchIdentity;
        readonly string _cwd;
        /// <summary>
        /// Per-turn state. Result is filled in piece by piece as events arrive. ToolNames maps each
        /// tool_use id to its display name so that later tool results can be reported by name.
        /// Completion uses RunContinuationsAsynchronously, so the caller awaiting the turn does not
        /// continue inline on the read-loop thread that completes it.
        /// </summary>
        private sealed class ActiveTurn
        {
            public ActiveTurn(IAgentStream stream, string id)
            {
                Stream = stream;
                Id = id;
            }

            public string Id { get; }
            public IAgentStream Stream { get; }
            public ClaudeTurnResult Result { get; } = new ClaudeTurnResult();
            public Dictionary<string, string> ToolNames { get; } = new Dictionary<string, string>();
            public TaskCompletionSource<ClaudeTurnResult> Completion { get; }
                = new TaskCompletionSource<ClaudeTurnResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// Last error category seen in an api_retry event; passed to the error upgrade when the
            /// turn fails.
            /// </summary>
            public string RetryCategory { get; set; }
            /// <summary>
            /// Set once any non-subagent text block is streamed; when it stays false, a successful
            /// result's text is sent as the answer instead.
            /// </summary>
            public bool SawAssistantText { get; set; }
            /// <summary>
            /// Set when an API error message reports authentication_failed; the result event that
            /// follows decides the outcome.
            /// </summary>
            public bool AuthFailed { get; set; }
            /// <summary>
            /// Blocks a second interrupt for the same turn, and makes an error result count as an
            /// interruption rather than a failure.
            /// </summary>
            public bool Interrupting { get; set; }
        }
        /// <summary>
        /// The running turn, or null when idle. Completions, writes and the interrupt deadline
        /// compare against it by reference, so a stale turn object cannot affect a newer one.
        /// </summary>
        ActiveTurn _turn;
        string _sessionId;
        string _model;
        /// <summary>
        /// The model and effort the process is believed to be using; ApplyModelAsync sends a
        /// control request only when a requested value differs from these.
        /// </summary>
        string _appliedModel;
        string _appliedEffort;
        bool _ended;
        /// <summary>
        /// One counter feeds control, usage and interrupt request ids, so ids stay unique across
        /// all three prefixes.
        /// </summary>
        int _controlCounter;
        int _turnCounter;
        /// <summary>
        /// total_cost_usd from a result is a running total for the process; this holds the last
        /// total so each turn can report its own increment.
        /// </summary>
        double _lastReportedCostUsd;
        /// <summary>
        /// Written from the stderr event thread and read when errors are built, so it is locked on
        /// itself rather than on the main lock.
        /// </summary>
        readonly Queue<string> _stderrTail = new Queue<string>();
        readonly Dictionary<string, TaskCompletionSource<JsonObject>> _controlRequests
            = new Dictionary<string, TaskCompletionSource<JsonObject>>();
        readonly object _gate = new object();
        readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// resumeSessionId is null for a fresh conversation; SessionId is later overwritten by any
        /// session_id seen on stdout.
        /// </summary>
        private ClaudeSession(Process process, ClaudeLaunchConfig config, string resumeSessionId)
        {
            _process = process;
            _processId = process.Id;
            _launchIdentity = config.Identity;
            _cwd = config.Cwd;
            _sessionId = resumeSessionId;
            _appliedModel = config.Model;
            _appliedEffort = config.Effort;
        }

        public string LaunchIdentity => _launchIdentity;
        public string Cwd => _cwd;
        internal void LogLifecycle(string text)
        {
            Console.Error.WriteLine("[claude-session " + DateTime.Now.ToString("HH:mm:ss.fff")
                + "] pid=" + _processId + " " + text);
        }
        public string SessionId { get { lock (_gate) return _sessionId; } }
        /// <summary>
        /// The ended flag is checked first because the session can be ended, for example by a
        /// control timeout, while the process is still running. HasExited can throw
        /// InvalidOperationException, which is read as not alive.
        /// </summary>
        public bool IsAlive
        {
            get
            {
                lock (_gate) { if (_ended) return false; }
                try { return !_process.HasExited; }
                catch (InvalidOperationException) { return false; }
            }
        }

        /// <summary>
        /// Returns null with an error message when the process cannot start. On success, stderr
        /// capture is attached before asynchronous reading begins, and the stdout read loop is
        /// started as a background task that runs until the process closes its output.
        /// </summary>
        public static ClaudeSession Start(string cli, ClaudeLaunchConfig config,
                string resumeSessionId, out string error)
        {
            error = null;
            var process = new Process { StartInfo = ClaudeCliRunner.BuildStartInfo(cli, config, resumeSessionId) };
            try { process.Start(); }
            catch (Exception ex)
            {
                process.Dispose();
                error = "Failed to start Claude Code (" + cli + "): " + ex.Message;
                return null;
            }

            var session = new ClaudeSession(process, config, resumeSessionId);
            session.LogLifecycle("process_started launcher="
                + (process.StartInfo.FileName == "cmd.exe" ? "cmd.exe" : "direct")
                + " resume=" + (resumeSessionId == null ? "false" : "true"));
            process.ErrorDataReceived += session.OnStderr;
            process.BeginErrorReadLine();
            Task.Run(session.ReadLoopAsync);
            return session;
        }

        /// <summary>Run one turn. Completes when Claude Code emits the turn's result.</summary>
        public Task<ClaudeTurnResult> RunTurnAsync(string prompt, IAgentStream stream, string turnId = null)
        {
            ActiveTurn turn;
            int turnNumber;
            lock (_gate)
            {
                if (_ended)
                    return Task.FromResult(new ClaudeTurnResult { Error = "The Claude Code session has ended." });
                if (_turn != null)
                    return Task.FromResult(new ClaudeTurnResult { Error = "A Claude Code turn is already running." });
                turnNumber = ++_turnCounter;
                turn = new ActiveTurn(stream, turnId ?? "local-" + turnNumber);
                _turn = turn;
                LogLifecycle("turn_started turn=" + turn.Id + " reused=" + (turnNumber > 1 ? "true" : "false"));
            }
            // Not awaited; a failed write completes the turn with an error through CompleteTurn,
            // so the caller only ever waits on the completion task.
            WriteUserMessageAsync(turn, prompt);
            return turn.Completion.Task;
        }

        /// <summary>Switch model / effort on the live session; returns an error string or null.</summary>
        public async Task<string> ApplyModelAsync(string model, string effort)
        {
            if (!string.IsNullOrEmpty(model) && model != _appliedModel)
            {
                var request = new JsonObject { ["subtype"] = "set_model", ["model"] = model };
                var ack = await SendControlAsync(request).ConfigureAwait(false);
                if (ack != null) return "Claude Code could not switch to " + model + ": " + ack;
                _appliedModel = model;
                // New model means new defaults; drop the applied effort so it gets re-sent.
                _appliedEffort = null;
                LogLifecycle("model_applied model=" + model);
            }
            if (!string.IsNullOrEmpty(effort) && effort != _appliedEffort)
            {
                var request = new JsonObject
                {
                    ["subtype"] = "apply_flag_settings",
                    ["settings"] = new JsonObject { ["effortLevel"] = effort }
                };
                var ack = await SendControlAsync(request).ConfigureAwait(false);
                if (ack != null) return "Claude Code could not set the effort level to " + effort + ": " + ack;
                _appliedEffort = effort;
                LogLifecycle("effort_applied effort=" + effort);
            }
            return null;
        }

        /// <summary>
        /// Returns null when the process answers success, or an error string otherwise. It is
        /// refused while a turn runs. A missing answer within the ack timeout is treated as a hung
        /// process: the session is marked ended and the process tree is killed.
        /// </summary>
        async Task<string> SendControlAsync(JsonObject request)
        {
            string requestId;
            var pending = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_gate)
            {
                if (_ended) return "The Claude Code session has ended.";
                if (_turn != null) return "A Claude Code turn is already running.";
                requestId = "va_ctl_" + (++_controlCounter).ToString();
                _controlRequests[requestId] = pending;
            }
            try
            {
                var message = new JsonObject
                {
                    ["type"] = "control_request",
                    ["request_id"] = requestId,
                    ["request"] = request
                };
                // Passing a null owner ties the write to the idle state; WriteLineAsync skips it
                // if a turn has started or the session has ended in the meantime.
                await WriteLineAsync(message, null).ConfigureAwait(false);
                var completed = await Task.WhenAny(pending.Task, Task.Delay(ControlAckTimeoutMs)).ConfigureAwait(false);
                if (completed != pending.Task)
                {
                    lock (_gate) _ended = true;
                    LogLifecycle("control_timeout subtype="
                        + request["subtype"]?.GetValue<string>());
                    TryKillTree();
                    return "Claude Code did not answer within " + ControlAckTimeoutMs + "ms.";
                }
                var response = await pending.Task.ConfigureAwait(false);
                // A null response is what OnProcessEnded hands to every pending waiter when the
                // process goes away.
                if (response == null) return "The Claude Code session has ended.";
                if (response["subtype"]?.GetValue<string>() == "error")
                    return response["error"]?.GetValue<string>() ?? "unknown error";
                return null;
            }
            catch (Exception ex) { return ex.Message; }
            finally { lock (_gate) _controlRequests.Remove(requestId); }
        }

        /// <summary>Ask the live session for account rate-limit usage (claude.ai accounts).</summary>
        public async Task<JsonObject> ReadUsageAsync(int timeoutMs)
        {
            string requestId;
            var pending = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_gate)
            {
                if (_ended || _turn != null) return null;
                requestId = "va_usage_" + (++_controlCounter).ToString();
                _controlRequests[requestId] = pending;
            }
            try
            {
                var message = new JsonObject
                {
                    ["type"] = "control_request",
                    ["request_id"] = requestId,
                    ["request"] = new JsonObject { ["subtype"] = "get_usage", ["skip_behaviors"] = true }
                };
                await WriteLineAsync(message, null).ConfigureAwait(false);
                var completed = await Task.WhenAny(pending.Task, Task.Delay(timeoutMs)).ConfigureAwait(false);
                if (completed != pending.Task) { LogLifecycle("usage_timeout"); return null; }
                var response = await pending.Task.ConfigureAwait(false);
                if (response == null || response["subtype"]?.GetValue<string>() == "error") return null;
                return response["response"] as JsonObject;
            }
            catch (Exception) { return null; }
            finally { lock (_gate) _controlRequests.Remove(requestId); }
        }

        /// <summary>
        /// Only the first interrupt of a turn does anything. The kill deadline is armed before the
        /// request is written. The write is owned by the turn, so it is dropped if the turn has
        /// already finished. An acknowledgement is only logged; the turn itself ends when the
        /// result event arrives and is marked Interrupted.
        /// </summary>
        public async Task InterruptAsync()
        {
            ActiveTurn turn;
            string requestId;
            TaskCompletionSource<JsonObject> pending;
            lock (_gate)
            {
                if (_turn == null || _turn.Interrupting) return;
                turn = _turn;
                turn.Interrupting = true;
                requestId = "va_int_" + (++_controlCounter).ToString();
                pending = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
                _controlRequests[requestId] = pending;
            }
            // Started without awaiting, so the grace period runs whether or not the interrupt is
            // acknowledged.
            EnforceInterruptDeadlineAsync(turn);
            LogLifecycle("interrupt_requested turn=" + turn.Id + " request=" + requestId);
            bool acknowledged = false;
            try
            {
                var message = new JsonObject
                {
                    ["type"] = "control_request",
                    ["request_id"] = requestId,
                    ["request"] = new JsonObject { ["subtype"] = "interrupt" }
                };
                await WriteLineAsync(message, turn).ConfigureAwait(false);
                var completed = await Task.WhenAny(pending.Task, Task.Delay(ControlAckTimeoutMs)).ConfigureAwait(false);
                acknowledged = completed == pending.Task;
            }
            catch (Exception ex) { ClaudeLoginSession.Log("interrupt could not be sent: " + ex.Message); }
            finally { lock (_gate) _controlRequests.Remove(requestId); }
            if (!acknowledged)
                ClaudeLoginSession.Log("interrupt was not acknowledged within " + ControlAckTimeoutMs + "ms");
        }

        /// <summary>
        /// If the turn has not completed within the grace period and is still the current turn, the
        /// session is ended and the process tree killed. The read loop then reaches end of output
        /// and OnProcessEnded fails the turn.
        /// </summary>
        async Task EnforceInterruptDeadlineAsync(ActiveTurn turn)
        {
            var completed = await Task.WhenAny(turn.Completion.Task, Task.Delay(InterruptGraceMs))
                .ConfigureAwait(false);
            if (completed == turn.Completion.Task) return;
            lock (_gate)
            {
                // Another turn, or none, being current means this turn already completed, so there
                // is nothing to enforce.
                if (!ReferenceEquals(_turn, turn)) return;
                _ended = true;
            }
            LogLifecycle("interrupt_deadline_exceeded turn=" + turn.Id);
            TryKillTree();
        }

        /// <summary>
        /// Marks the session ended first so no further writes go out. A process that is mid-turn is
        /// killed at once. An idle one has stdin closed so it can exit on its own, and is killed
        /// only if it outlasts ExitWaitMs. Any turn still pending is then failed with a
        /// closed-session error.
        /// </summary>
        public void Dispose()
        {
            LogLifecycle("process_closing");
            bool tornMidTurn;
            lock (_gate) { _ended = true; tornMidTurn = _turn != null; }
            if (tornMidTurn) TryKillTree();
            try
            {
                if (!_process.HasExited)
                {
                    try { _process.StandardInput.Close(); } catch (Exception) { }
                    if (!_process.WaitForExit(ExitWaitMs))
                        TryKillTree();
                }
            }
            catch (InvalidOperationException) { }
            FailActiveTurn("The Claude Code session was closed.");
            _process.Dispose();
        }

        // ---------------- outbound ----------------

        async Task WriteUserMessageAsync(ActiveTurn turn, string prompt)
        {
            try
            {
                var message = new JsonObject
                {
                    ["type"] = "user",
                    ["message"] = new JsonObject { ["role"] = "user", ["content"] = prompt },
                    ["parent_tool_use_id"] = null
                };
                await WriteLineAsync(message, turn).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CompleteTurn(turn, new ClaudeTurnResult { Error = "Could not send the request to Claude Code: " + ex.Message });
            }
        }

        /// <summary>
        /// Serialises the message as one UTF-8 line. The semaphore keeps concurrent user and
        /// control writes from interleaving bytes on stdin. The ended and owner check is made
        /// inside the semaphore, so a write queued behind another is dropped silently if the
        /// session ended or the turn changed while it waited.
        /// </summary>
        async Task WriteLineAsync(JsonObject message, ActiveTurn owner)
        {
            var bytes = Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");
            await _writeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                lock (_gate)
                {
                    if (_ended || !ReferenceEquals(_turn, owner)) return;
                }
                var stdin = _process.StandardInput.BaseStream;
                await stdin.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                await stdin.FlushAsync().ConfigureAwait(false);
                LogLifecycle((message["type"]?.GetValue<string>() == "user"
                    ? "prompt_sent"
                    : "control_sent subtype="
                        + message["request"]?["subtype"]?.GetValue<string>())
                    + (owner == null ? string.Empty : " turn=" + owner.Id));
            }
            finally { _writeLock.Release(); }
        }

        /// <summary>
        /// A null Data marks the end of the stderr stream. Each line is echoed with email addresses
        /// redacted, while the raw line goes into the tail, trimmed to the newest StderrTailLines
        /// entries.
        /// </summary>
        void OnStderr(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null) return;
            Console.Error.WriteLine("[claude] " + ClaudeCliRunner.RedactEmails(e.Data));
            lock (_stderrTail)
            {
                _stderrTail.Enqueue(e.Data);
                while (_stderrTail.Count > StderrTailLines) _stderrTail.Dequeue();
            }
        }

        string StderrText()
        {
            lock (_stderrTail) return string.Join("\n", _stderrTail);
        }

        // ---------------- inbound ----------------

        async Task ReadLoopAsync()
        {
            var reader = _process.StandardOutput;
            try
            {
                string line;
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var evt = TryParseObject(line);
                    if (evt == null) continue;
                    try { Handle(evt); }
                    catch (Exception ex) { Console.Error.WriteLine("VaAgent_Claude event error: " + ClaudeCliRunner.RedactEmails(ex.ToString())); }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("VaAgent_Claude reader error: " + ClaudeCliRunner.RedactEmails(ex.ToString()));
            }
            OnProcessEnded();
        }

        /// <summary>
        /// Waits up to two seconds for an exit code and reports -1 when none is available. Pending
        /// control waiters are released with null, which their callers read as an ended session.
        /// Any running turn is then failed with the exit code and the stderr tail.
        /// </summary>
        void OnProcessEnded()
        {
            int exitCode = -1;
            try
            {
                if (_process.WaitForExit(2000)) exitCode = _process.ExitCode;
            }
            catch (InvalidOperationException) { }
            LogLifecycle("process_ended exit_code=" + exitCode);
            List<TaskCompletionSource<JsonObject>> pending;
            lock (_gate)
            {
                _ended = true;
                pending = new List<TaskCompletionSource<JsonObject>>(_controlRequests.Values);
                _controlRequests.Clear();
            }
            foreach (var waiter in pending) waiter.TrySetResult(null);
            FailActiveTurn("Claude Code exited unexpectedly (exit code " + exitCode + ")." + StderrSuffix());
        }

        /// <summary>
        /// Reuses the turn's partly filled Result, so values already gathered, such as model or
        /// usage, are kept alongside the error. SessionMissing is set when stderr reports that the
        /// resumed conversation was not found.
        /// </summary>
        void FailActiveTurn(string message)
        {
            ActiveTurn turn;
            lock (_gate) turn = _turn;
            if (turn == null) return;
            var result = turn.Result;
            result.Error = ClaudeCliRunner.UpgradeError(message, turn.AuthFailed, turn.RetryCategory,
                StderrText(), out var needsLogin);
            result.NeedsLogin = needsLogin;
            result.SessionMissing = StderrText().IndexOf("No conversation found with session ID",
                StringComparison.OrdinalIgnoreCase) >= 0;
            CompleteTurn(turn, result);
        }

        /// <summary>
        /// Only the first completion of a given turn takes effect, because the reference check
        /// fails once _turn is cleared. Missing session id and model are filled from session-wide
        /// metadata. The task is completed outside the lock.
        /// </summary>
        void CompleteTurn(ActiveTurn turn, ClaudeTurnResult result)
        {
            lock (_gate)
            {
                if (!ReferenceEquals(_turn, turn)) return;
                _turn = null;
                if (result.SessionId == null) result.SessionId = _sessionId;
                if (result.Model == null) result.Model = _model;
                LogLifecycle("turn_completed turn=" + turn.Id + " status="
                    + (result.Interrupted ? "interrupted" : result.Error == null ? "completed" : "failed"));
            }
            turn.Completion.TrySetResult(result);
        }

        /// <summary>
        /// The session id is taken from any event that carries one. The model is taken only from a
        /// system init event or from an assistant message. Empty values never overwrite earlier
        /// ones.
        /// </summary>
        void NoteSessionMetadata(JsonObject evt)
        {
            string sid = evt["session_id"]?.GetValue<string>();
            string model = evt["type"]?.GetValue<string>() == "system"
                        && evt["subtype"]?.GetValue<string>() == "init"
                ? evt["model"]?.GetValue<string>()
                : evt["type"]?.GetValue<string>() == "assistant"
                    ? evt["message"]?["model"]?.GetValue<string>()
                    : null;
            lock (_gate)
            {
                if (!string.IsNullOrEmpty(sid)) _sessionId = sid;
                if (!string.IsNullOrEmpty(model)) _model = model;
            }
        }

        /// <summary>
        /// Metadata is recorded even while idle. Control responses are matched by request id
        /// whether or not a turn is running, and unknown ids are ignored. Every other event type is
        /// dropped unless a turn is active.
        /// </summary>
        void Handle(JsonObject evt)
        {
            NoteSessionMetadata(evt);
            var type = evt["type"]?.GetValue<string>();

            if (type == "control_response")
            {
                var requestId = evt["response"]?["request_id"]?.GetValue<string>();
                if (requestId == null) return;
                TaskCompletionSource<JsonObject> pending;
                lock (_gate)
                {
                    if (!_controlRequests.TryGetValue(requestId, out pending)) return;
                }
                LogLifecycle("control_response request=" + requestId + " success="
                    + (evt["response"]?["subtype"]?.GetValue<string>() == "success" ? "true" : "false"));
                pending.TrySetResult(evt["response"] as JsonObject);
                return;
            }

            ActiveTurn turn;
            lock (_gate) turn = _turn;
            if (turn == null) return; // between turns or idle; ignore

            switch (type)
            {
                case "system": HandleSystem(turn, evt); break;
                case "stream_event": HandleStreamEvent(turn, evt); break;
                case "assistant": HandleAssistant(turn, evt); break;
                case "user": HandleToolResults(turn, evt); break;
                case "result": HandleResult(turn, evt); break;
            }
        }

        /// <summary>
        /// init records the model reported for the turn. api_retry keeps the previous category when
        /// the event has none and shows a retry status to the stream.
        /// </summary>
        void HandleSystem(ActiveTurn turn, JsonObject evt)
        {
            string subtype = evt["subtype"]?.GetValue<string>();
            if (subtype == "init")
            {
                turn.Result.Model = evt["model"]?.GetValue<string>() ?? turn.Result.Model;
            }
            else if (subtype == "api_retry")
            {
                turn.RetryCategory = evt["error"]?.GetValue<string>() ?? turn.RetryCategory;
                turn.Stream.Status("Retrying (" + (turn.RetryCategory ?? "error") + ")...");
            }
        }

        /// <summary>
        /// Forwards text and thinking deltas from the main agent as they stream; events from
        /// subagents and events without a delta are ignored.
        /// </summary>
        static void HandleStreamEvent(ActiveTurn turn, JsonObject evt)
        {
            if (IsFromSubagent(evt)) return;
            var inner = evt["event"] as JsonObject;
            var delta = inner?["delta"] as JsonObject;
            if (delta == null) return;
            var deltaType = delta["type"]?.GetValue<string>();
            if (deltaType == "text_delta")
            {
                var text = delta["text"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(text)) turn.Stream.AssistantDelta(text);
            }
            else if (deltaType == "thinking_delta")
            {
                var thinking = delta["thinking"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(thinking)) turn.Stream.ReasoningDelta(thinking);
            }
        }

        /// <summary>
        /// Complete assistant messages. Subagent text is not shown, but tool calls from any agent
        /// are recorded and announced, so their results can be reported by name later.
        /// </summary>
        static void HandleAssistant(ActiveTurn turn, JsonObject evt)
        {
            if (evt["is_api_error_message"]?.GetValue<bool>() == true)
            {
                // Errors surface as an assistant message plus a result; the result decides.
                if (evt["error"]?.GetValue<string>() == "authentication_failed") turn.AuthFailed = true;
                return;
            }
            var message = evt["message"] as JsonObject;
            var content = message?["content"] as JsonArray;
            if (content == null) return;
            bool fromSubagent = IsFromSubagent(evt);
            foreach (var node in content)
            {
                var block = node as JsonObject;
                if (block == null) continue;
                var blockType = block["type"]?.GetValue<string>();
                if (blockType == "text" && !fromSubagent)
                {
                    var text = block["text"]?.GetValue<string>() ?? string.Empty;
                    if (text.Length > 0)
                    {
                        turn.Stream.AssistantMessageDone(text);
                        turn.SawAssistantText = true;
                    }
                }
                else if (blockType == "tool_use")
                {
                    // The id-to-name mapping lets HandleToolResults report outcomes only for tool
                    // calls seen earlier in the same turn.
                    var toolName = DisplayToolName(block["name"]?.GetValue<string>());
                    var toolId = block["id"]?.GetValue<string>();
                    if (!string.IsNullOrEmpty(toolId)) turn.ToolNames[toolId] = toolName;
                    turn.Stream.Status("Calling " + toolName + "...");
                }
            }
        }

        /// <summary>
        /// Reports each tool_result whose tool_use_id was registered during this turn, as ok or as
        /// an error with the first line of its text; results for unknown ids are skipped.
        /// </summary>
        static void HandleToolResults(ActiveTurn turn, JsonObject evt)
        {
            if (!(evt["message"] is JsonObject message)) return;
            if (!(message["content"] is JsonArray content)) return;
            foreach (var node in content)
            {
                var block = node as JsonObject;
                if (block == null || block["type"]?.GetValue<string>() != "tool_result") continue;
                var toolUseId = block["tool_use_id"]?.GetValue<string>();
                if (toolUseId == null || !turn.ToolNames.TryGetValue(toolUseId, out var toolName)) continue;
                if (block["is_error"]?.GetValue<bool>() == true)
                {
                    var detail = FirstLine(ReadToolResultText(block));
                    turn.Stream.Status(detail.Length > 0 ? toolName + ": error - " + detail : toolName + ": error");
                }
                else
                {
                    turn.Stream.Status(toolName + ": ok");
                }
            }
        }

        /// <summary>
        /// Copies usage, turn count and duration, then ends the turn. The cost delta is this total
        /// minus the last one seen: totals of 0.10 and then 0.25 give a delta of 0.15, and a lower
        /// total is clamped to 0.
        /// </summary>
        void HandleResult(ActiveTurn turn, JsonObject evt)
        {
            var result = turn.Result;
            if (evt["usage"] is JsonObject usageObj)
                result.Usage = (JsonObject)usageObj.DeepClone();
            if (evt["num_turns"] is JsonValue turns && turns.TryGetValue<int>(out var numTurns))
                result.NumTurns = numTurns;
            if (evt["duration_ms"] is JsonValue dur && dur.TryGetValue<double>(out var durMs))
                result.DurationMs = durMs;
            if (evt["total_cost_usd"] is JsonValue cost && cost.TryGetValue<double>(out var totalCost))
            {
                result.TotalCostUsd = totalCost;
                lock (_gate)
                {
                    result.CostDeltaUsd = Math.Max(0, totalCost - _lastReportedCostUsd);
                    _lastReportedCostUsd = totalCost;
                }
            }

            var subtype = evt["subtype"]?.GetValue<string>();
            var resultText = evt["result"]?.GetValue<string>();
            // Any subtype other than "success" counts as an error, as does an explicit is_error
            // flag.
            bool isError = subtype != "success" || (evt["is_error"]?.GetValue<bool>() ?? false);

            if (isError && turn.Interrupting)
            {
                result.Interrupted = true;
            }
            else if (isError)
            {
                // Message choice: max-turns gets a fixed message, otherwise the result text if
                // present, otherwise a message naming the subtype.
                var error = subtype == "error_max_turns"
                    ? "Claude Code stopped after reaching its maximum number of turns for this request."
                    : !string.IsNullOrWhiteSpace(resultText) ? resultText
                    : "Claude Code reported an error (" + subtype + ").";
                result.Error = ClaudeCliRunner.UpgradeError(error, turn.AuthFailed, turn.RetryCategory,
                    StderrText(), out var needsLogin);
                result.NeedsLogin = needsLogin;
                result.SessionMissing = StderrText().IndexOf("No conversation found with session ID",
                    StringComparison.OrdinalIgnoreCase) >= 0;
            }
            else if (!turn.SawAssistantText && !string.IsNullOrWhiteSpace(resultText))
            {
                // Compacted turns can lose the streamed message text; the result still has the answer.
                turn.Stream.AssistantMessageDone(resultText);
            }
            CompleteTurn(turn, result);
        }

        /// <summary>
        /// Kills the process and its descendants, swallowing any exception, such as a race with the
        /// process exiting.
        /// </summary>
        void TryKillTree()
        {
            try
            {
                if (!_process.HasExited)
                {
                    LogLifecycle("process_kill_requested");
                    _process.Kill(true);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the stderr tail on a new line, keeping only the last 500 characters: an
        /// 800-character tail keeps characters 300 to 799. Returns empty when there is no stderr.
        /// </summary>
        string StderrSuffix()
        {
            var text = StderrText().Trim();
            if (text.Length == 0) return string.Empty;
            if (text.Length > 500) text = text.Substring(text.Length - 500);
            return "\n" + text;
        }

        // ---------------- small helpers ----------------

        static bool IsFromSubagent(JsonObject evt) => evt["parent_tool_use_id"] != null;

        /// <summary>
        /// Strips the prefix for names that carry it, so "mcp__va__search" shows as "search"; a
        /// missing name shows as "tool".
        /// </summary>
        static string DisplayToolName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "tool";
            const string prefix = "mcp__va__";
            return name.StartsWith(prefix, StringComparison.Ordinal) ? name.Substring(prefix.Length) : name;
        }

        /// <summary>
        /// Accepts content given either as a plain string or as an array of parts, returning the
        /// first non-empty text part, or empty when none exists.
        /// </summary>
        static string ReadToolResultText(JsonObject block)
        {
            var content = block["content"];
            if (content is JsonValue value && value.TryGetValue<string>(out var text))
                return text ?? string.Empty;
            if (content is JsonArray parts)
            {
                foreach (var node in parts)
                {
                    if (node is JsonObject part && part["type"]?.GetValue<string>() == "text")
                    {
                        var partText = part["text"]?.GetValue<string>();
                        if (!string.IsNullOrEmpty(partText)) return partText;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Text before the first CR or LF, trimmed and capped at 200 characters.
        /// </summary>
        static string FirstLine(string text)
        {
            int cut = text.IndexOfAny(new[] { '\r', '\n' });
            var line = (cut >= 0 ? text.Substring(0, cut) : text).Trim();
            return line.Length <= 200 ? line : line.Substring(0, 200);
        }

        /// <summary>
        /// Returns null both for malformed JSON and for valid JSON that is not an object, such as
        /// an array or a number.
        /// </summary>
        static JsonObject TryParseObject(string line)
        {
            try { return JsonNode.Parse(line) as JsonObject; }
            catch (JsonException) { return null; }
        }
    }
}
