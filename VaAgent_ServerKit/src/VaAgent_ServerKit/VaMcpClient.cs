/*
 * Connects to a tool server over a stdio child process, lists its tools and calls them. A
 * connection is created lazily on the first list or call, from the settings most recently passed
 * to Configure. One semaphore guards both the settings and the current connection. Configure drops
 * the current connection, so the next call starts a fresh one from the new settings. Tool results
 * are flattened into a summary text plus optional structured JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.AI;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace VaAgent_ServerKit
{
    public sealed class VaMcpClient : IAsyncDisposable
    {
        /// <summary>
        /// Count of one lets a single holder read or replace _config and _client at a time.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private VaMcpServerConfig _config;
        private McpClient _client;

        public void Configure(VaMcpServerConfig config)
        {
            // Blocks the calling thread, including while another caller is still starting a
            // connection inside EnsureClientAsync.
            _gate.Wait();
            try
            {
                _config = config;
                var existing = _client;
                _client = null;
                if (existing != null)
                {
                    // The old connection is disposed without awaiting. DisposeClientAsync swallows
                    // its errors, so this never faults Configure.
                    _ = DisposeClientAsync(existing);
                }
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task<IReadOnlyList<McpToolDefinition>> ListToolsAsync(CancellationToken cancellationToken)
        {
            var client = await EnsureClientAsync(cancellationToken).ConfigureAwait(false);
            var tools = await client.ListToolsAsync(options: null, cancellationToken: cancellationToken).ConfigureAwait(false);
            var list = new List<McpToolDefinition>(tools.Count);
            foreach (var tool in tools)
            {
                // The schema is kept as raw JSON text, and a missing description becomes an empty
                // string.
                list.Add(new McpToolDefinition
                {
                    Name = tool.Name,
                    Description = tool.Description ?? string.Empty,
                    InputSchemaJson = tool.JsonSchema.GetRawText()
                });
            }

            return list;
        }

        public async Task<ToolExecutionResult> CallToolAsync(string toolName, string argumentsJson, CancellationToken cancellationToken)
        {
            var client = await EnsureClientAsync(cancellationToken).ConfigureAwait(false);
            var arguments = ParseArguments(argumentsJson);
            var result = await client.CallToolAsync(toolName, arguments, null, null, cancellationToken).ConfigureAwait(false);
            // IsError is nullable on the result, and null counts as success.
            var envelope = new ToolExecutionResult
            {
                ToolName = toolName,
                IsError = result.IsError == true
            };

            if (result.StructuredContent is JsonElement structured
                && structured.ValueKind != JsonValueKind.Null
                && structured.ValueKind != JsonValueKind.Undefined)
            {
                // An empty object is dropped, while arrays, scalars and non-empty objects are
                // kept, so {} gives no StructuredJson but [] does.
                if (structured.ValueKind != JsonValueKind.Object || structured.EnumerateObject().Any())
                {
                    envelope.StructuredJson = structured.GetRawText();
                }
            }

            if (result.Content != null)
            {
                // The first non-empty text block becomes the summary. The second becomes
                // StructuredJson only when no structured content was kept, and later blocks are
                // ignored. With blocks "ok", "{\"a\":1}" and "x" and no structured content, the
                // summary is "ok" and the JSON is {"a":1}.
                foreach (var block in result.Content)
                {
                    if (block is TextContentBlock text && !string.IsNullOrEmpty(text.Text))
                    {
                        if (envelope.SummaryText.Length == 0)
                        {
                            envelope.SummaryText = text.Text;
                        }
                        else if (envelope.StructuredJson == null)
                        {
                            envelope.StructuredJson = text.Text;
                        }
                    }
                }
            }

            // Gives a generic message matching the error flag when no text block arrived.
            if (envelope.SummaryText.Length == 0)
            {
                envelope.SummaryText = envelope.IsError ? "Tool execution failed." : "Tool execution completed.";
            }

            return envelope;
        }

        private async Task<McpClient> EnsureClientAsync(CancellationToken cancellationToken)
        {
            // The gate is held for the whole connection start, so concurrent first callers wait
            // and then share one client instead of each launching a process.
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_client != null)
                {
                    return _client;
                }

                var config = _config;
                if (config == null)
                {
                    // Thrown on every call until Configure has supplied settings.
                    throw new InvalidOperationException("VA MCP server has not been configured by the host yet.");
                }

                var options = new StdioClientTransportOptions
                {
                    Command = config.Command,
                    Arguments = config.Arguments,
                    EnvironmentVariables = new Dictionary<string, string>(config.Environment),
                    Name = "VaAgent_Mcp"
                };

                var transport = new StdioClientTransport(options);
                // If creation throws, _client stays null and the next call tries again.
                _client = await McpClient.CreateAsync(transport, null, null, cancellationToken).ConfigureAwait(false);
                return _client;
            }
            finally
            {
                _gate.Release();
            }
        }

        private static IReadOnlyDictionary<string, object> ParseArguments(string argumentsJson)
        {
            // Blank input, the JSON literal null and malformed or non-object JSON all yield an
            // empty argument map rather than an error. Values are passed on as JsonElement.
            if (string.IsNullOrWhiteSpace(argumentsJson))
            {
                return new Dictionary<string, object>();
            }

            try
            {
                var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(argumentsJson);
                if (dict == null)
                {
                    return new Dictionary<string, object>();
                }

                var map = new Dictionary<string, object>(dict.Count);
                foreach (var pair in dict)
                {
                    map[pair.Key] = pair.Value;
                }

                return map;
            }
            catch (JsonException)
            {
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// Catches everything because Configure starts this without awaiting.
        /// </summary>
        private static async Task DisposeClientAsync(McpClient client)
        {
            try
            {
                await client.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Detaches the client under the gate but disposes it outside. Disposing the gate
            // afterwards makes any later Configure or tool call throw ObjectDisposedException.
            await _gate.WaitAsync().ConfigureAwait(false);
            McpClient client;
            try
            {
                client = _client;
                _client = null;
            }
            finally
            {
                _gate.Release();
            }

            if (client != null)
            {
                await DisposeClientAsync(client).ConfigureAwait(false);
            }

            _gate.Dispose();
        }
    }
}
