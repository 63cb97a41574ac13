// Stand-in for the language model that VaAgent_ServerKit's caller hands to AppServerHost (IAgentLlmClient).
// It answers from its input alone, by these rules:
// - After tool results it answers with text built from them: "<tool> returned:" or "<tool> failed:",
//   then the result's summary.
// - A user prompt that names a listed tool (as a word) calls that tool once; the text after the
//   name, trimmed, is the call's argument JSON, e.g. read_file {"path":"/tmp/a.txt"}.
// - Any other prompt is answered with the listed tools and the prompt; a blank prompt gets an
//   empty reply.
// Text is streamed word by word through IAgentStream.AssistantDelta; tokens are counted as words.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VaAgent_ServerKit.Stubs;

public sealed class StubLlmClient : IAgentLlmClient
{
    private const int DelayPerWordMs = 5;
    private readonly string _modelId;
    private int _requests;
    private int _promptTokens;
    private int _generatedTokens;

    public StubLlmClient(string modelId = "stub-llm")
    {
        _modelId = modelId;
    }

    public string ResolveModelId() => _modelId;

    public Task<JsonObject> ReadStatusAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new JsonObject
        {
            ["status"] = string.Format("{0}: {1} requests, {2} prompt tokens, {3} generated tokens",
                _modelId, _requests, _promptTokens, _generatedTokens),
        });

    public async Task<LlmTurnResult> RunAsync(IReadOnlyList<ChatMessage> messages, IReadOnlyList<McpToolDefinition> tools, IAgentStream stream, CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        var result = new LlmTurnResult { PromptTokenCount = messages.Sum(m => Words(m.Content ?? string.Empty).Count) };
        Interlocked.Increment(ref _requests);
        Interlocked.Add(ref _promptTokens, result.PromptTokenCount);

        var last = messages.Count > 0 ? messages[messages.Count - 1] : null;
        string answer;
        if (last?.Role == ChatRole.ToolResult)
        {
            answer = AnswerFromToolResults(messages);
        }
        else
        {
            string prompt = last?.Content ?? string.Empty;
            var tool = tools.FirstOrDefault(t => Regex.IsMatch(prompt, @"\b" + Regex.Escape(t.Name) + @"\b"));
            if (tool != null)
            {
                string arguments = prompt.Substring(Regex.Match(prompt, @"\b" + Regex.Escape(tool.Name) + @"\b").Index + tool.Name.Length).Trim();
                result.ToolCalls.Add(new LlmToolCall { Id = "call-" + messages.Count, Name = tool.Name, ArgumentsJson = arguments });
                result.GeneratedTokenCount = 1 + Words(arguments).Count;
                answer = string.Empty;
            }
            else
            {
                answer = prompt.Trim().Length == 0 ? string.Empty
                    : "Tools: " + string.Join(", ", tools.Select(t => t.Name)) + ". You wrote: " + prompt;
            }
        }

        foreach (string word in Words(answer))
        {
            cancellationToken.ThrowIfCancellationRequested();
            stream.AssistantDelta(word);
            result.GeneratedTokenCount++;
            await Task.Delay(DelayPerWordMs, cancellationToken).ConfigureAwait(false);
        }

        result.AssistantText = answer;
        result.GenerationMs = watch.Elapsed.TotalMilliseconds;
        Interlocked.Add(ref _generatedTokens, result.GeneratedTokenCount);
        return result;
    }

    // The tool results after the last tool call request, each rendered by ToolExecutionResult as
    // "Tool: x\nStatus: success|error\nSummary:\n<text>[\n\nStructured JSON:\n...]".
    private static string AnswerFromToolResults(IReadOnlyList<ChatMessage> messages)
    {
        var text = new StringBuilder();
        for (int i = messages.Count - 1; i >= 0 && messages[i].Role == ChatRole.ToolResult; i--)
        {
            string content = messages[i].Content;
            int summaryAt = content.IndexOf("Summary:\n", StringComparison.Ordinal);
            string summary = summaryAt < 0 ? content : content.Substring(summaryAt + "Summary:\n".Length);
            int jsonAt = summary.IndexOf("\n\nStructured JSON:", StringComparison.Ordinal);
            if (jsonAt >= 0)
            {
                summary = summary.Substring(0, jsonAt);
            }

            bool failed = content.Contains("\nStatus: error\n", StringComparison.Ordinal);
            text.Insert(0, messages[i].ToolName + (failed ? " failed:\n" : " returned:\n") + summary.TrimEnd() + "\n");
        }

        return text.ToString().TrimEnd();
    }

    // Words with their trailing whitespace, so joined they give the text back.
    private static List<string> Words(string text) =>
        Regex.Matches(text, @"\S+\s*|\s+").Select(m => m.Value).ToList();
}
