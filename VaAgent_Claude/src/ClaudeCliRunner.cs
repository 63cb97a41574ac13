using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace VaAgent_Claude
{
    /// <summary>
    /// Outcome of one Claude Code turn.
    /// </summary>
    public sealed class ClaudeTurnResult
    {
        public string Error { get; set; }
        public string SessionId { get; set; }
        public bool NeedsLogin { get; set; }
        /// <summary>User pressed Stop.</summary>
        public bool Interrupted { get; set; }
        /// <summary><c>--resume</c> failed because the transcript is missing on this machine.</summary>
        public bool SessionMissing { get; set; }

        public string Model { get; set; }

        public JsonObject Usage { get; set; }
        public double TotalCostUsd { get; set; }
        public double CostDeltaUsd { get; set; }
        public int NumTurns { get; set; }
        public double DurationMs { get; set; }
    }

    /// <summary>
    /// Locates the Claude Code CLI and builds the headless <c>claude -p</c> launch.
    /// </summary>
    public sealed class ClaudeCliRunner
    {
        public const string NotInstalledError =
            "The Claude Code CLI was not found on this computer.\n" +
            "- [Set up Claude Code for Visual Assist](https://www.telvovan.com/va-intelligence/claude-setup)" +
            " - installation and sign-in steps\n" +
            "- Already installed? [Locate claude on this computer...](va://browse-claude)\n" +
            "\n" +
            "After installing, send your message again. If Claude Code is still not found, use the locate link" +
            " above or restart Visual Studio so the new PATH is picked up.\n";

        private const string NotLoggedInError =
            "Claude Code is not signed in.\n" +
            "- [Sign in with your Claude account](va://agent-signin) - this opens your browser and shows a" +
                " code to paste back\n" +
            "- Or run `claude auth login` in a terminal, then send your message again.\n";

        private string _cliPath;

        public string ResolveCliPath()
        {
            // Only a found path is cached. A null result is searched again on the next call, so an
            // install made later can still be picked up.
            return _cliPath ?? (_cliPath = FindCli());
        }

        /// <summary>
        /// Looks for the Claude Code CLI: the path the user picked in an Options browse (persisted by
        /// VA X), then <c>VA_CLAUDE_CLI</c>, then the usual install spots, then the machine's
        /// <c>PATH</c> - Visual Studio may have been launched before the CLI's installer added it.
        /// </summary>
        private static string FindCli()
        {
            // The one the user explicitly picked in a failed-launch Options browse wins.
            string browsed = ReadBrowsedCliPath();
            // A stored path whose file no longer exists is ignored, and the search falls through
            // to the environment variable.
            if (!string.IsNullOrWhiteSpace(browsed) && File.Exists(browsed))
                return browsed;

            string fromEnv = Environment.GetEnvironmentVariable("VA_CLAUDE_CLI");
            if (!string.IsNullOrWhiteSpace(fromEnv) && File.Exists(fromEnv))
                return fromEnv;

            string home = Environment.GetEnvironmentVariable("USERPROFILE");
            if (!string.IsNullOrEmpty(home))
            {
                string legacy = Path.Combine(home, ".local", "bin", "claude.exe");
                if (File.Exists(legacy))
                    return legacy;
            }

            string pathSearch = Environment.GetEnvironmentVariable("PATH");
            if (pathSearch != null)
            {
                // PATH order is kept. In each directory claude.exe is preferred over claude.cmd,
                // and the first directory with either one wins.
                foreach (string dir in pathSearch.Split(';'))
                {
                    string folder = dir.Trim();
                    if (folder.Length == 0)
                        continue;
                    try
                    {
                        string exe = Path.Combine(folder, "claude.exe");
                        if (File.Exists(exe)) return exe;

                        // An npm global install puts a .cmd shim instead.
                        string cmd = Path.Combine(folder, "claude.cmd");
                        if (File.Exists(cmd)) return cmd;
                    }
                    catch (ArgumentException) { /* malformed PATH entry */ }
                }
            }

            // The npm folder under APPDATA is tried only after PATH, for installs whose folder was
            // never added to PATH.
            string appData = Environment.GetEnvironmentVariable("APPDATA");
            if (!string.IsNullOrEmpty(appData))
            {
                string npmGlobal = Path.Combine(appData, "npm", "claude.cmd");
                if (File.Exists(npmGlobal))
                    return npmGlobal;
            }

            return null;
        }

        /// <summary>
        /// VA X's persisted Options-browse result for the Claude Code CLI.
        /// </summary>
        private static string ReadBrowsedCliPath()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key =
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\TelvoVan\Visual Assist X"))
                {
                    return key?.GetValue("ClaudeCliPath") as string;
                }
            }
            catch (Exception) { return null; }
        }

        // The VA bridge's tools and web search/fetch are pre-approved for every turn. A read-only
        // session restricts the built-in toolset to Read/Glob/Grep plus web access, keeps MCP to the
        // VA bridge via <c>--strict-mcp-config</c>, and denies the code-writing tools outright.
        internal static ProcessStartInfo BuildStartInfo(string cli, ClaudeLaunchConfig config,
            string resumeSessionId)
        {
            var args = new StringBuilder();
            args.Append("-p --output-format stream-json --verbose --include-partial-messages");
            args.Append(" --input-format stream-json");
            args.Append(" --permission-mode auto");
            // This pre-approval is added in both modes. The read-only branch below narrows the
            // available tools on top of it.
            args.Append(" --allowedTools \"mcp__va,WebSearch,WebFetch\"");
            if (!string.IsNullOrEmpty(config.Model))
                args.Append(" --model ").Append(Quote(config.Model));
            if (!string.IsNullOrEmpty(config.Effort))
                args.Append(" --effort ").Append(Quote(config.Effort));
            if (config.ReadOnly)
            {
                args.Append(" --tools \"Read,Glob,Grep,WebSearch,WebFetch\"");
                args.Append(" --strict-mcp-config");
                // The write tools are denied explicitly as well as being left out of the --tools
                // list.
                args.Append(" --disallowedTools \"Bash,Write,Edit,MultiEdit,NotebookEdit\"");
            }
            args.Append(" --append-system-prompt-file ").Append(Quote(config.SystemPromptPath));

            if (config.McpConfigPath != null)
            {
                args.Append(" --mcp-config ").Append(Quote(config.McpConfigPath));
            }
            // With no session id a fresh session starts; an empty string counts as none.
            if (!string.IsNullOrEmpty(resumeSessionId))
            {
                args.Append(" --resume ").Append(Quote(resumeSessionId));
            }

            var psi = MakeStartInfo(cli, args.ToString());
            // --resume only finds the session under ~/.claude/projects/<encoded cwd>, so the turn
            // runs in the viewed folder when it exists.
            if (!string.IsNullOrEmpty(config.Cwd) && Directory.Exists(config.Cwd))
            {
                psi.WorkingDirectory = config.Cwd;
            }
            return psi;
        }

        /// <summary>
        /// Builds the process for the resolved CLI executable - capturing all three streams.
        /// A <c>.cmd</c>/<c>.bat</c> shim can't be exec'd directly, so it's routed through
        /// <c>cmd.exe /c</c> with the path quoted inside the command string.
        /// </summary>
        internal static ProcessStartInfo MakeStartInfo(string cli, string arguments)
        {
            // The match ignores case, so CLAUDE.CMD is routed through cmd.exe too.
            bool isShim = cli.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
                       || cli.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);

            return new ProcessStartInfo
            {
                FileName = isShim ? "cmd.exe" : cli,
                Arguments = isShim ? "/d /s /c \"" + Quote(cli) + " " + arguments + "\"" : arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false)
            };
        }

        /// <summary>
        /// Unlike ResolveCliPath, this searches again on every call and caches nothing.
        /// </summary>
        internal static string ResolveCli()
        {
            return FindCli();
        }

        internal static string RedactEmails(string text)
        {
            return EmailRegex.Replace(text, "<email_redacted>");
        }

        private static readonly Regex EmailRegex = new Regex(@"[^\s@]+@[^\s@]+\.[^\s@]+",
            RegexOptions.Compiled);

        private static string Quote(string value)
        {
            // A quote inside the value would end the argument early and let the rest run as arguments.
            return "\"" + (value ?? string.Empty).Replace("\"", string.Empty) + "\"";
        }

        /// <summary>
        /// Decides whether a failed turn gets the sign-in hint instead of the raw assistant text.
        /// </summary>
        internal static string UpgradeError(string fallback, bool authFailed, string retryCategory,
            string stderr, out bool needsLogin)
        {
            needsLogin = false;
            // Sign-in detection is checked before billing, so a turn matching both shows the
            // sign-in hint. Both stderr and fallback must be non-null because IndexOf is called on
            // them.
            if (authFailed || retryCategory == "authentication_failed" ||
                retryCategory == "oauth_org_not_allowed" ||
                stderr.IndexOf("/login", StringComparison.OrdinalIgnoreCase) >= 0 ||
                fallback.IndexOf("/login", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                needsLogin = true;
                return NotLoggedInError;
            }
            // Any other retryCategory, including null, keeps the original text.
            if (retryCategory == "billing_error")
                return "Claude Code reports a billing problem. Check your Claude subscription.";
            return fallback;
        }
    }

    /// <summary>
    /// An in-flight <c>claude auth login</c>: the CLI runs its headless flow with <c>BROWSER=echo</c>,
    /// so its stdout is the sign-in URL and its stdin is the authorization code the page displays.
    /// </summary>
    public sealed class ClaudeLoginSession : IDisposable
    {
        private const int UrlWaitMs = 20000;
        private const int ExitWaitMs = 30000;
        private const int PollIntervalMs = 3000;

        private readonly Process _process;

        /// <summary>The sign-in URL - open it in the user's browser.</summary>
        public string Url { get; }

        /// <summary>
        /// Sign-in tracing onto stderr. Emails are redacted.
        /// </summary>
        internal static void Log(string text)
        {
            // Output is redacted before it is written, so an account email never reaches the log.
            Console.Error.WriteLine("[signin " + DateTime.Now.ToString("HH:mm:ss.fff") + "] " +
                ClaudeCliRunner.RedactEmails(text));
        }

        private ClaudeLoginSession(Process process, string url)
        {
            _process = process;
            Url = url;
        }

        /// <summary>
        /// Starts the login and reads its output until the URL appears, the child exits, or 20s pass.
        /// Returns null when the CLI could not be started or produced no URL.
        /// </summary>
        public static async Task<ClaudeLoginSession> StartAsync(System.Threading.CancellationToken cancellationToken)
        {
            string cli = ClaudeCliRunner.ResolveCli();
            if (cli == null)
            {
                Log("cannot start the login - no claude CLI found");
                return null;
            }
            var psi = ClaudeCliRunner.MakeStartInfo(cli, "auth login --claudeai");
            // With BROWSER set to echo the CLI prints the URL instead of opening a browser;
            // ReadUrlAsync depends on that.
            psi.EnvironmentVariables["BROWSER"] = "echo";

            var process = new Process { StartInfo = psi };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null)
                    Console.Error.WriteLine("[claude-login] " + ClaudeCliRunner.RedactEmails(e.Data));
            };
            try
            {
                process.Start();
            }
            catch (Exception ex)
            {
                Log("failed to start claude auth login: " + ex.Message);
                process.Dispose();
                return null;
            }
            // Stderr is drained asynchronously so a full stderr pipe cannot stall the child while
            // stdout is being read.
            process.BeginErrorReadLine();
            Log("claude auth login started (pid " + process.Id + ")");

            string url = await ReadUrlAsync(process, cancellationToken).ConfigureAwait(false);
            if (url == null)
            {
                Log("the login child produced no sign-in URL - killing it");
                // The child is killed when no URL arrives, so a timed-out login does not keep
                // waiting on stdin.
                TryKill(process);
                process.Dispose();
                return null;
            }
            Log("sign-in URL captured");
            return new ClaudeLoginSession(process, url);
        }

        /// <summary>
        /// Writes the pasted authorization code to the login child. A child that already ended is
        /// logged, not thrown.
        /// </summary>
        public void SubmitCode(string code)
        {
            try
            {
                // WriteLine ends the code with a newline, which the CLI reads as the end of input.
                // Flush pushes it through the redirected pipe.
                _process.StandardInput.WriteLine(code);
                _process.StandardInput.Flush();
                Log("pasted code written to the login child");
            }
            catch (System.IO.IOException)
            {
                Log("the login child ended before the code could be written");
            }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Waits until credentials appear in the local auth store. The CLI's child does not always
        /// exit after a successful exchange, so the store is polled: the first <c>auth status --json</c>
        /// that reports signed-in ends the wait, returning the account email (or a generic label when
        /// the status carries none).
        /// </summary>
        public async Task<string> WaitForCompletionAsync(System.Threading.CancellationToken cancellationToken)
        {
            bool exited;
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The status is checked after every wait, including the one where the child has
                // just exited. This way credentials written at exit are still seen before the loop
                // ends.
                exited = _process.WaitForExit(PollIntervalMs);

                string signedInEmail = await ReadSignedInEmailAsync(cancellationToken).ConfigureAwait(false);
                if (signedInEmail != null)
                {
                    Log("auth status reports signed in as " + signedInEmail);
                    return signedInEmail;
                }
            }
            while (!exited);

            // ExitCode is only read here, after WaitForExit has returned true.
            Log("the login child exited without credentials (exit code " + _process.ExitCode + ")");
            return null;
        }

        /// <summary>
        /// Asks the CLI whether it holds credentials: <c>claude auth status --json</c> reports
        /// <c>loggedIn</c> (plus the account <c>email</c>) whenever a login has completed.
        /// </summary>
        public static async Task<string> ReadSignedInEmailAsync(System.Threading.CancellationToken cancellationToken)
        {
            string cli = ClaudeCliRunner.ResolveCli();
            if (cli == null)
                return null;

            using (var process = new Process { StartInfo = ClaudeCliRunner.MakeStartInfo(cli, "auth status --json") })
            {
                try
                {
                    process.Start();
                }
                catch (Exception)
                {
                    return null;
                }
                string json;
                try
                {
                    // Read before WaitForExit - the full output buffer would otherwise deadlock the
                    // child's write.
                    var read = process.StandardOutput.ReadToEndAsync();
                    // When the caller cancels, the Delay task completes first. The child is
                    // killed, and then the ThrowIfCancellationRequested below rethrows.
                    var finished = await Task.WhenAny(read, Task.Delay(ExitWaitMs, cancellationToken)).ConfigureAwait(false);
                    if (finished != read)
                    {
                        TryKill(process);
                        // Reap so abandoning the read doesn't leave an unobserved faulted task.
                        read.ContinueWith((System.Threading.Tasks.Task<string> t) => t.Exception,
                            System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
                        cancellationToken.ThrowIfCancellationRequested();
                        return null;
                    }
                    // The read has already finished here, so this await only unwraps its text or
                    // rethrows its fault.
                    json = await read.ConfigureAwait(false);
                }
                catch (System.IO.IOException)
                {
                    // Stdio torn down under us - treat as no answer.
                    return null;
                }
                // Stdout reaching EOF does not mean the process has ended, so it gets its own
                // wait.
                if (!process.WaitForExit(ExitWaitMs))
                    TryKill(process);

                cancellationToken.ThrowIfCancellationRequested();
                JsonObject status;
                try { status = System.Text.Json.Nodes.JsonNode.Parse(json) as JsonObject; }
                catch (System.Text.Json.JsonException) { return null; }
                // A missing loggedIn counts as signed out.
                if (status == null || !(status["loggedIn"]?.GetValue<bool>() ?? false))
                    return null;

                string email = status["email"]?.GetValue<string>();
                // A signed-in status never returns null, so callers can treat null as "not signed
                // in".
                return string.IsNullOrWhiteSpace(email) ? "your Claude account" : email;
            }
        }

        /// <summary>Reads the child's stdout until the sign-in URL line appears.</summary>
        private static async Task<string> ReadUrlAsync(Process process,
            System.Threading.CancellationToken cancellationToken)
        {
            using (var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The linked source fires on either the caller's token or the 20s limit; both are
                // reported as null here.
                timeout.CancelAfter(UrlWaitMs);
                try
                {
                    while (true)
                    {
                        string line = await process.StandardOutput.ReadLineAsync(timeout.Token).ConfigureAwait(false);
                        if (line == null)
                            return null; // the child closed stdout without a URL

                        int at = line.IndexOf("https://", StringComparison.Ordinal);
                        if (at >= 0)
                            return line.Substring(at).Trim();
                    }
                }
                catch (OperationCanceledException)
                {
                    return null;
                }
            }
        }

        private static void TryKill(Process process)
        {
            try
            {
                if (!process.HasExited)
                    process.Kill(true);
            }
            catch (Exception) { /* already gone */ }
        }

        public void Dispose()
        {
            // Dispose always kills the child, so disposing before the wait completes abandons the
            // login.
            TryKill(_process);
            _process.Dispose();
        }
    }

    /// <summary>
    /// The Options pane's "List models" probe: starts the CLI in headless stream-json mode, sends the
    /// one <c>initialize</c> control request, and reads <c>response.models[]</c> - no turn, no tokens.
    /// </summary>
    public static class ClaudeModelProbe
    {
        private const int ProbeTimeoutMs = 15000;
        private const int ExitWaitMs = 3000;
        private const string RequestId = "va_model_list";

        public sealed class Result
        {
            public JsonArray Models { get; set; }

            /// <summary>Failure reason, shown verbatim in the pane's status line; null on success.</summary>
            public string Error { get; set; }
        }

        public static async System.Threading.Tasks.Task<Result> ListAsync(System.Threading.CancellationToken cancellationToken)
        {
            string cli = ClaudeCliRunner.ResolveCli();
            if (cli == null)
                return new Result { Error = "The Claude Code CLI was not found." };

            var psi = ClaudeCliRunner.MakeStartInfo(cli,
                "-p --input-format stream-json --output-format stream-json --verbose --strict-mcp-config");
            // No turn runs, but give the child a workspace that isn't Visual Studio's own directory.
            psi.WorkingDirectory = Path.GetTempPath();

            using (var process = new Process { StartInfo = psi })
            {
                process.ErrorDataReceived += (_, e) =>
                {
                    if (e.Data != null)
                        Console.Error.WriteLine("[claude-models] " + ClaudeCliRunner.RedactEmails(e.Data));
                };

                try
                {
                    process.Start();
                    process.BeginErrorReadLine();
                }
                catch (Exception ex)
                {
                    return new Result { Error = "Could not start Claude Code: " + ex.Message };
                }

                try
                {
                    const string initLine = "{\"type\":\"control_request\",\"request_id\":\"" + RequestId +
                        "\",\"request\":{\"subtype\":\"initialize\"}}\n";
                    var payload = new UTF8Encoding(false).GetBytes(initLine);
                    Stream stdin = process.StandardInput.BaseStream;
                    // The bytes are written to the base stream to avoid the writer's encoding and
                    // to ensure no BOM precedes the JSON line.
                    await stdin.WriteAsync(payload, 0, payload.Length, cancellationToken).ConfigureAwait(false);
                    await stdin.FlushAsync(cancellationToken).ConfigureAwait(false);

                    JsonObject response = await ReadControlResponseAsync(process, cancellationToken).ConfigureAwait(false);
                    if (response == null)
                        return new Result { Error = "Claude Code did not report its models." };

                    string subtype = response["subtype"]?.GetValue<string>();
                    string error = response["error"]?.GetValue<string>();
                    // Either an "error" subtype or any error field counts as a refusal.
                    if ((subtype == "error") || error != null)
                        return new Result { Error = "Claude Code refused the model list request: " + (error ?? "unknown error") };

                    var inner = response["response"] as JsonObject;
                    // A signed-out account is reported as unavailable, not as an empty list.
                    if (IsSignedOut(inner?["account"] as JsonObject))
                        return new Result { Error = "Claude Code is not signed in." };

                    JsonArray models = MapModels(inner?["models"] as JsonArray);
                    // An empty list, including when models is absent, is reported as an error so
                    // the pane never shows a blank dropdown as success.
                    return models.Count <= 0
                        ? new Result { Error = "Claude Code reported no models." }
                        : new Result { Models = models };
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    return new Result { Error = "Could not read the Claude Code model list: " + ex.Message };
                }
                finally
                {
                    // EOF on stdin ends the stream-json session; don't leave a stray child behind.
                    try { process.StandardInput.Close(); } catch (Exception) { }
                    // Closing stdin gives the child the chance to exit on its own. It is killed
                    // only if it is still running after 3s.
                    if (!process.WaitForExit(ExitWaitMs))
                        TryKill(process);
                }
            }
        }

        /// <summary>
        /// Waits for the control_response that echoes <paramref name="requestId"/> (this probe's
        /// <see cref="RequestId"/> by default), skipping every other line the CLI writes down the
        /// same stream. Null when the 15s budget runs out or stdout closes without an answer.
        /// </summary>
        internal static async System.Threading.Tasks.Task<JsonObject> ReadControlResponseAsync(Process process,
            System.Threading.CancellationToken cancellationToken, string requestId = RequestId)
        {
            using (var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(ProbeTimeoutMs);
                try
                {
                    while (true)
                    {
                        string line = await process.StandardOutput.ReadLineAsync(timeout.Token).ConfigureAwait(false);
                        if (line == null)
                            return null;

                        JsonObject message;
                        try { message = System.Text.Json.Nodes.JsonNode.Parse(line) as JsonObject; }
                        catch (System.Text.Json.JsonException) { continue; }

                        if (message?["type"]?.GetValue<string>() != "control_response")
                            continue;

                        var envelope = message["response"] as JsonObject;
                        // Control responses for other request ids are skipped; only the reply to
                        // this probe's initialize counts.
                        if (envelope == null || envelope["request_id"]?.GetValue<string>() != requestId)
                            continue;

                        return envelope;
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // The 15s budget, not the caller's token, ran out.
                    return null;
                }
            }
        }

        /// <summary>
        /// True when the CLI reports no account at all: no first-party token, no API key.
        /// </summary>
        private static bool IsSignedOut(JsonObject account)
        {
            // Without an account object the account state is unknown and is not reported as signed
            // out.
            if (account == null)
                return false;

            string provider = account["apiProvider"]?.GetValue<string>();
            string tokenSource = account["tokenSource"]?.GetValue<string>();
            string apiKeySource = account["apiKeySource"]?.GetValue<string>();
            // Signed out means first-party or unknown provider, with no token and no API key. Any
            // API key source, or a third-party provider, counts as having an account.
            return (provider == null || provider == "firstParty") &&
                   tokenSource == "none" &&
                   (string.IsNullOrEmpty(apiKeySource) || apiKeySource == "none");
        }

        /// <summary>
        /// Turns the CLI's <c>response.models[]</c> into
        /// <c>{ id, displayName, isDefault, supportedReasoningEfforts[] }</c> rows, one per model family.
        /// The card whose id matches the <c>default</c> card's is flagged as the default; the
        /// <c>default</c> card itself is put first only when no other card of its family is listed.
        /// </summary>
        internal static JsonArray MapModels(JsonArray cliModels)
        {
            var result = new JsonArray();
            if (cliModels == null)
                return result;

            // Pass 1 - the id the account's "default" card resolves to (the last such card wins).
            string fallbackId = null;
            JsonObject fallbackModel = null;
            foreach (JsonNode node in cliModels)
            {
                // Every card whose value is "default" overwrites these, so with several such cards
                // the last one is used.
                if (!(node is JsonObject model) || model["value"]?.GetValue<string>() != "default")
                    continue;
                fallbackModel = model;
                fallbackId = ModelId(model);
            }

            // Pass 2 - one row per model family; the first card of a family wins.
            var seenFamilies = new HashSet<string>();
            foreach (JsonNode node in cliModels)
            {
                // The default card is matched by reference, not by id, so another card with the
                // same resolved id still gets its own row and is flagged default through id ==
                // fallbackId.
                if (!(node is JsonObject model) || model == fallbackModel)
                    continue;

                string id = ModelId(model);
                if (id == null)
                    continue;

                // HashSet.Add returns false for a family already seen, so only the first card of
                // each family is kept and order follows cliModels. Example: claude-sonnet-4-6 then
                // claude-sonnet-4-6[1m] gives one sonnet row.
                if (!seenFamilies.Add(Family(id)))
                    continue;
                result.Add(MapModel(model, id, id == fallbackId));
            }

            // The default card is added only if no earlier row already covers its family. Add also
            // records the family, and Insert(0) puts it at the top. Example: cards "default"
            // (resolving to claude-opus-4-7), "sonnet" and "haiku" give rows Opus, Sonnet, Haiku.
            // If an opus card is also listed, no extra row is added; that opus row is flagged as
            // default instead.
            if (fallbackModel != null && fallbackId != null && seenFamilies.Add(Family(fallbackId)))
            {
                result.Insert(0, MapModel(fallbackModel, fallbackId, true));
            }
            return result;
        }

        /// <summary>
        /// The id's model family: <c>claude-sonnet-4-6</c> and <c>claude-sonnet-4-6[1m]</c> both give
        /// <c>sonnet</c> (the first dash segment after the <c>claude-</c> prefix).
        /// </summary>
        internal static string Family(string id)
        {
            // Only the exact lowercase prefix is stripped, because the comparison is ordinal.
            string withoutPrefix = id.StartsWith("claude-", StringComparison.Ordinal)
                ? id.Substring("claude-".Length) : id;
            int firstDash = withoutPrefix.IndexOf('-');
            // With no dash (-1) or a leading dash (0), the whole remainder is the family.
            // Examples: "default" gives "default", and "claude-opus" gives "opus".
            if (firstDash <= 0)
                return withoutPrefix;
            return withoutPrefix.Substring(0, firstDash);
        }

        /// <summary>
        /// <c>resolvedModel</c> is the CLI's own alias→id mapping; when it is blank, <c>value</c> is used.
        /// </summary>
        private static string ModelId(JsonObject model)
        {
            string resolved = model["resolvedModel"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(resolved))
                return resolved;
            string value = model["value"]?.GetValue<string>();
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private static JsonObject MapModel(JsonObject model, string id, bool isDefault)
        {
            var efforts = new JsonArray();
            if (model["supportedEffortLevels"] is JsonArray levels)
            {
                foreach (JsonNode level in levels)
                {
                    string name = level?.GetValue<string>();
                    // Empty or null effort names are dropped, so the array holds only usable
                    // levels.
                    if (!string.IsNullOrEmpty(name))
                        efforts.Add(new JsonObject { ["reasoningEffort"] = name });
                }
            }

            return new JsonObject
            {
                ["id"] = id,
                ["displayName"] = Label(model, id),
                ["isDefault"] = isDefault,
                ["supportedReasoningEfforts"] = efforts
            };
        }

        /// <summary>
        /// A card's <c>displayName</c> is sometimes the bare family ("Sonnet"/"Opus"). When it lacks a
        /// digit, the versioned label at the head of the description is used, then one derived from
        /// the id.
        /// </summary>
        internal static string Label(JsonObject model, string id)
        {
            string displayName = model["displayName"]?.GetValue<string>();
            // A displayName with any digit, such as "Opus 4.7", is trusted as already versioned.
            if (HasDigit(displayName))
                return displayName;

            // The description's text before " · " often carries the label with its version number.
            string description = model["description"]?.GetValue<string>();
            int split = description?.IndexOf(" · ", StringComparison.Ordinal) ?? -1;
            // split > 0 rejects a description that starts with the separator, which would leave an
            // empty label.
            if (split > 0 && HasDigit(description.Substring(0, split)))
                return description.Substring(0, split).Trim();

            string derived = LabelFromId(id);
            // The order is derived label, then raw displayName, then the id itself, so the result
            // is never empty while id is non-empty.
            return derived.Length > 0 ? derived : (string.IsNullOrEmpty(displayName) ? id : displayName);
        }

        /// <summary>
        /// Derives "Sonnet 4.6" from "claude-sonnet-4-6" / "claude-sonnet-4-6[1m]". Returns empty for
        /// anything that doesn't look like a claude-family id, so the caller falls back to the raw
        /// displayName instead of inventing one.
        /// </summary>
        internal static string LabelFromId(string id)
        {
            string bare = id;
            int bracket = bare.IndexOf('[');
            if (bracket >= 0)
                bare = bare.Substring(0, bracket);
            if (bare.StartsWith("claude-", StringComparison.Ordinal))
                bare = bare.Substring("claude-".Length);

            string[] parts = bare.Split('-');
            // need at least a family + a 1st version segment; only letter-led families (claude-opus-4-7)
            if (parts.Length < 2 || parts[0].Length == 0 || !char.IsLetter(parts[0][0]))
                return string.Empty;

            // Collect consecutive short all-digit version segments ("4-6", "4-5-2"); a segment longer
            // than two chars (a date such as "20250514") ends the version.
            var versionSegments = new System.Collections.Generic.List<string>();
            int i = 1;
            // Segments of one or two digits count as version parts. Example:
            // claude-sonnet-4-5-20250514 gives "Sonnet 4.5", because the eight-digit date stops
            // the loop at index 3.
            while (i < parts.Length && parts[i].Length > 0 && parts[i].Length <= 2 &&
                   System.Linq.Enumerable.All(parts[i], char.IsDigit))
            {
                versionSegments.Add(parts[i]);
                i++;
            }
            if (versionSegments.Count == 0)
                return string.Empty;

            // Only the first letter is uppercased; the rest of the family is kept as written.
            string family = char.ToUpperInvariant(parts[0][0]) + parts[0].Substring(1);
            return family + " " + string.Join(".", versionSegments);
        }

        private static bool HasDigit(string text)
        {
            return text != null && System.Linq.Enumerable.Any(text, char.IsDigit);
        }

        internal static void TryKill(Process process)
        {
            try
            {
                if (!process.HasExited)
                    process.Kill(true);
            }
            catch (Exception) { /* already gone */ }
        }
    }

    /// <summary>
    /// The account/rateLimits/read fallback when no live session can answer: starts the CLI in
    /// headless stream-json mode with the probe settings, sends one <c>get_usage</c> control request
    /// (the same one ClaudeSession.ReadUsageAsync sends) and returns its <c>response</c>.
    /// The usage object holds one window per limit, keyed by name:
    /// <c>{ "five_hour": { "utilization": 12.5, "resets_at": "2026-01-01T10:00:00Z" }, "seven_day": {...} }</c>.
    /// </summary>
    public static class ClaudeUsageProbe
    {
        private const int ExitWaitMs = 3000;
        private const string RequestId = "va_usage_probe";

        public sealed class Result
        {
            public JsonObject Usage { get; set; }

            /// <summary>Failure reason; null on success.</summary>
            public string Error { get; set; }
        }

        public static async System.Threading.Tasks.Task<Result> ReadAsync(string settingsPath, System.Threading.CancellationToken cancellationToken)
        {
            string cli = ClaudeCliRunner.ResolveCli();
            if (cli == null)
                return new Result { Error = "The Claude Code CLI was not found." };

            var psi = ClaudeCliRunner.MakeStartInfo(cli,
                "-p --input-format stream-json --output-format stream-json --verbose --strict-mcp-config --settings \"" + settingsPath + "\"");
            psi.WorkingDirectory = Path.GetTempPath();

            using (var process = new Process { StartInfo = psi })
            {
                process.ErrorDataReceived += (_, e) =>
                {
                    if (e.Data != null)
                        Console.Error.WriteLine("[claude-usage] " + ClaudeCliRunner.RedactEmails(e.Data));
                };

                try
                {
                    process.Start();
                    process.BeginErrorReadLine();
                }
                catch (Exception ex)
                {
                    return new Result { Error = "Could not start Claude Code: " + ex.Message };
                }

                try
                {
                    const string usageLine = "{\"type\":\"control_request\",\"request_id\":\"" + RequestId +
                        "\",\"request\":{\"subtype\":\"get_usage\",\"skip_behaviors\":true}}\n";
                    var payload = new UTF8Encoding(false).GetBytes(usageLine);
                    Stream stdin = process.StandardInput.BaseStream;
                    await stdin.WriteAsync(payload, 0, payload.Length, cancellationToken).ConfigureAwait(false);
                    await stdin.FlushAsync(cancellationToken).ConfigureAwait(false);

                    JsonObject response = await ClaudeModelProbe.ReadControlResponseAsync(process, cancellationToken, RequestId).ConfigureAwait(false);
                    if (response == null)
                        return new Result { Error = "Claude Code did not report its usage." };
                    if (response["subtype"]?.GetValue<string>() == "error")
                        return new Result { Error = "Claude Code refused the usage request: " + (response["error"]?.GetValue<string>() ?? "unknown error") };
                    return new Result { Usage = response["response"] as JsonObject };
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    return new Result { Error = "Could not read the Claude Code usage: " + ex.Message };
                }
                finally
                {
                    try { process.StandardInput.Close(); } catch (Exception) { }
                    if (!process.WaitForExit(ExitWaitMs))
                        ClaudeModelProbe.TryKill(process);
                }
            }
        }

        /// <summary>
        /// Maps a usage object to the account/rateLimits/read result: <c>{ rateLimits: { primary,
        /// secondary } }</c>, each window <c>{ usedPercent, windowDurationMins, resetsAt }</c>. The
        /// result has no rateLimits key when usage is null or holds no window.
        /// </summary>
        public static JsonObject ToRateLimits(JsonObject usage)
        {
            var result = new JsonObject();
            var limits = new JsonObject();
            AddWindow(limits, "primary", usage?["five_hour"] as JsonObject, 300);
            AddWindow(limits, "secondary", usage?["seven_day"] as JsonObject, 10080);
            if (limits.Count > 0)
                result["rateLimits"] = limits;
            return result;
        }

        private static void AddWindow(JsonObject limits, string name, JsonObject window, int minutes)
        {
            if (window?["utilization"] is not JsonValue utilization)
                return;
            var mapped = new JsonObject
            {
                ["usedPercent"] = utilization.GetValue<double>(),
                ["windowDurationMins"] = minutes
            };
            if (window["resets_at"] is JsonValue resetsAt
                && DateTimeOffset.TryParse(resetsAt.ToString(), out DateTimeOffset resets))
                mapped["resetsAt"] = resets.ToUnixTimeSeconds();
            limits[name] = mapped;
        }
    }

    /// <summary>
    /// The launch settings for a Claude Code session: workspace, system prompt, and the VA bridge
    /// config path Claude Code loads as an MCP server.
    /// </summary>
    public sealed class ClaudeLaunchConfig
    {
        public string Cwd { get; set; }
        /// <summary>
        /// These default to empty so the Identity string never contains a null field.
        /// </summary>
        public string SystemPromptPath { get; set; } = string.Empty;
        public string McpConfigPath { get; set; }
        public string McpConfigFingerprint { get; set; } = string.Empty;

        /// <summary>
        /// True for the read-only conversational tool profile.
        /// </summary>
        public bool ReadOnly { get; set; }

        /// <summary>
        /// The session's model alias/id and its reasoning-effort pick.
        /// </summary>
        public string Model { get; set; }
        public string Effort { get; set; }

        /// <summary>
        /// Instance identity: workspace path + system prompt path + MCP config path and fingerprint +
        /// tool profile.
        /// </summary>
        public string Identity => string.Join("\n",
            (Cwd ?? string.Empty).ToLowerInvariant(),
            SystemPromptPath,
            McpConfigPath ?? string.Empty,
            McpConfigFingerprint,
            ReadOnly ? "ro" : "rw");
    }
}
