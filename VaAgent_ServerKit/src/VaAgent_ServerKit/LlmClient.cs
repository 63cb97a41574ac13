/*
 * Declares the contract between the agent and a language model: conversation roles, a client that
 * reports its model id and status and runs one turn over messages and tools, and a sink for
 * streamed output.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace VaAgent_ServerKit
{
    public enum ChatRole
    {
        System,
        User,
        Assistant,
        AssistantToolCall,
        ToolResult
    }

    public interface IAgentLlmClient
    {
        string ResolveModelId();

        Task<JsonObject> ReadStatusAsync(CancellationToken cancellationToken);

        Task<LlmTurnResult> RunAsync(
            IReadOnlyList<ChatMessage> messages,
            IReadOnlyList<McpToolDefinition> tools,
            IAgentStream stream,
            CancellationToken cancellationToken);
    }

    /// <summary>
    /// Receives incremental assistant and reasoning text, status notes and the finished assistant
    /// text as a turn runs.
    /// </summary>
    public interface IAgentStream
    {
        void AssistantDelta(string text);
        void ReasoningDelta(string text);
        void Status(string text);
        void AssistantMessageDone(string fullText);
    }
}
