using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ModelContextProtocol.Protocol;

namespace VaAgent_ServerKit;

// One conversation entry: plain text, a tool call or a tool result.
public sealed class ChatMessage
{
    public ChatRole Role { get; init; }
    public string Content { get; init; } = string.Empty;
    public string? ToolCallId { get; init; }
    public string? ToolName { get; init; }
    public string? ArgumentsJson { get; init; }
    public string? StructuredJson { get; init; }
}

// Provider-agnostic result of one LLM step.
public sealed class LlmTurnResult
{
    public string AssistantText { get; set; } = string.Empty;
    public List<LlmToolCall> ToolCalls { get; } = new List<LlmToolCall>();
    public string? Error { get; set; }
    public int GeneratedTokenCount { get; set; }
    public double GenerationMs { get; set; }
    public int PromptTokenCount { get; set; }
}

// A tool the MCP server offers, as the model is shown it.
public sealed class McpToolDefinition
{
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string InputSchemaJson { get; init; } = string.Empty;
}

// One tool call the model asked for in an LLM step.
public sealed class LlmToolCall
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string ArgumentsJson { get; init; } = string.Empty;
}

// Drives one user turn: assistant decision -> tool calls -> tool results -> final answer,
// repeating until the model returns no tool calls. Talks to the model exclusively through
// an IAgentLlmClient and to VA exclusively through the MCP client.
public sealed class AgentTurnRunner
{
    /// <summary>
    /// A turn makes at most 4 LLM calls with neither text nor tool calls: the first plus 3 retries.
    /// After that it ends silently.
    /// </summary>
    private const int MaxEmptyResponseRetries = 3;

    private readonly IAgentLlmClient _llm;
    private readonly VaMcpClient _mcp;

    public AgentTurnRunner(IAgentLlmClient llm, VaMcpClient mcp)
    {
        _llm = llm;
        _mcp = mcp;
    }

    /// <summary>
    /// Adds to the caller's conversation list in place, including the user prompt, even when the
    /// turn fails. Returns an error message to show, or null on normal completion.
    /// </summary>
    public async Task<string?> RunTurnAsync(List<ChatMessage> conversation, string userPrompt, IAgentStream stream, CancellationToken cancellationToken)
    {
        conversation.Add(new ChatMessage { Role = ChatRole.User, Content = userPrompt });

        IReadOnlyList<McpToolDefinition> tools;
        try
        {
            tools = await _mcp.ListToolsAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates so the caller can tell it apart from a failure; any other
            // error becomes the returned message.
            throw;
        }
        catch (Exception ex)
        {
            return "Failed to connect to the Visual Assist MCP tools: " + ex.Message;
        }

        var emptyResponseRetries = 0;
        var totalGeneratedTokens = 0;
        var totalGenerationMs = 0d;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            LlmTurnResult result;
            try
            {
                result = await _llm.RunAsync(conversation, tools, stream, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            if (!string.IsNullOrEmpty(result.Error))
            {
                return result.Error;
            }

            totalGeneratedTokens += result.GeneratedTokenCount;
            totalGenerationMs += result.GenerationMs;

            var hasText = result.AssistantText.Length > 0;
            var hasToolCalls = result.ToolCalls.Count > 0;

            if (!hasText && !hasToolCalls)
            {
                // The post-increment compares the old count. Retries are numbered 1 to 3 in the
                // status, and the fourth empty reply returns null.
                if (emptyResponseRetries++ < MaxEmptyResponseRetries)
                {
                    stream.Status(string.Format("Empty model response, retrying ({0}/{1})...", emptyResponseRetries, MaxEmptyResponseRetries));
                    continue;
                }

                return null;
            }

            if (hasText)
            {
                conversation.Add(new ChatMessage { Role = ChatRole.Assistant, Content = result.AssistantText });
                stream.AssistantMessageDone(result.AssistantText);
            }

            // With text and no tool calls the turn is done. The rate covers every model call in
            // the turn, including empty retries.
            if (!hasToolCalls)
            {
                EmitTokenRate(stream, totalGeneratedTokens, totalGenerationMs);
                return null;
            }

            foreach (var call in result.ToolCalls)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The tool-call entry is added before the call runs. Every call then gets a
                // matching result entry with the same ToolCallId, even when the call fails.
                conversation.Add(new ChatMessage { Role = ChatRole.AssistantToolCall, ToolName = call.Name, ToolCallId = call.Id, ArgumentsJson = call.ArgumentsJson });
                stream.Status("Calling " + call.Name + "...");

                ToolExecutionResult toolResult;
                try
                {
                    toolResult = await _mcp.CallToolAsync(call.Name, call.ArgumentsJson, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled call also gets its result entry, so the next turn sends no
                    // unanswered tool call to the model.
                    conversation.Add(new ChatMessage { Role = ChatRole.ToolResult, ToolName = call.Name, ToolCallId = call.Id, Content = new ToolExecutionResult { ToolName = call.Name, IsError = true, SummaryText = "Tool call cancelled." }.RenderForModel() });
                    throw;
                }
                catch (Exception ex)
                {
                    // A tool failure becomes an error result sent back to the model, so it can
                    // react instead of the turn aborting.
                    toolResult = new ToolExecutionResult
                    {
                        ToolName = call.Name,
                        IsError = true,
                        SummaryText = ex.Message,
                    };
                }

                stream.Status(DescribeToolOutcome(call.Name, toolResult));
                conversation.Add(new ChatMessage { Role = ChatRole.ToolResult, ToolName = call.Name, ToolCallId = call.Id, Content = toolResult.RenderForModel(), StructuredJson = toolResult.StructuredJson });
            }
        }
    }

    private static void EmitTokenRate(IAgentStream stream, int tokens, double generationMs)
    {
        // A zero token count or time skips the report, which also avoids dividing by zero.
        // Example: 300 tokens in 6000 ms gives "~50.0 tokens/s (300 tokens in 6.0 s)".
        if (tokens <= 0 || generationMs <= 0d)
        {
            return;
        }

        var seconds = generationMs / 1000d;
        stream.Status(string.Format("~{0:0.0} tokens/s ({1} tokens in {2:0.0} s)", tokens / seconds, tokens, seconds));
    }

    // Surface the first line of a failed tool's text so the user sees *why* a call
    // errored (e.g. "find:' is not recognized as an internal or external command")
    // rather than a bare "error", with no need to expand the tool-result detail.
    private static string DescribeToolOutcome(string toolName, ToolExecutionResult toolResult)
    {
        if (!toolResult.IsError)
        {
            return toolName + ": ok";
        }

        var summary = toolResult.SummaryText ?? string.Empty;
        var newline = summary.IndexOfAny(new[] { '\r', '\n' });
        // Blank or whitespace-only text falls through to a bare "error".
        var firstLine = (newline < 0 ? summary : summary.Substring(0, newline)).Trim();
        if (firstLine.Length > 0)
        {
            return toolName + ": error - " + firstLine;
        }

        return toolName + ": error";
    }
}
