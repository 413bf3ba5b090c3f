/*
 * Runs conversation turns against a streaming model. A turn stores the user message and sends a
 * request made of a tool-list system message, the context system messages and the full history. It
 * passes each model chunk on as it arrives. Only after the reply ends does it scan the whole text
 * for think and tool tags, run the tools in order, stream their results and raise its events. The
 * stored assistant message keeps the spoken text and the tool results but neither tags nor
 * thinking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using IF.Assistant.Abstractions;
using IF.Assistant.Abstractions.Activity;
using IF.Assistant.Abstractions.Context;
using IF.Assistant.Abstractions.Roles;

namespace IF.Assistant.Core
{
    public sealed class Assistant : IAssistant
    {
        /// <summary>
        /// Singleline lets a block span lines, and the lazy match keeps two blocks apart.
        /// </summary>
        private static readonly Regex ThinkPattern = new Regex(@"<think>(.*?)</think>", RegexOptions.Singleline);
        /// <summary>
        /// For &lt;tool name="SpeechControl"&gt;{"action":"mute"}&lt;/tool&gt;, group 1 is
        /// SpeechControl and group 2 is the JSON body; the name must be in double quotes.
        /// </summary>
        private static readonly Regex ToolPattern = new Regex(@"<tool\s+name=""([^""]*)""\s*>(.*?)</tool>", RegexOptions.Singleline);
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        private readonly List<ChatMessage> _history = new List<ChatMessage>();
        /// <summary>
        /// Kept in insertion order. Replacing a key keeps its slot, so the order in the request
        /// does not change.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _contexts = new List<KeyValuePair<string, string>>();
        private readonly IReadOnlyList<ITool> _tools;

        public event EventHandler<ToolExecutingEventArgs>? ToolExecuting;
        public event EventHandler<ToolExecutedEventArgs>? ToolExecuted;
        public event EventHandler<ActionSummaryEventArgs>? ActionCompleted;
        public event Action<string>? ThinkingReceived;
        public event Action<string>? SpokenReceived;

        public Assistant(IRawCompletion rawCompletion, IEnumerable<ITool> tools)
        {
            RawCompletion = rawCompletion ?? throw new ArgumentNullException(nameof(rawCompletion));
            _tools = (tools ?? throw new ArgumentNullException(nameof(tools))).ToList();
        }

        public IReadOnlyList<ChatMessage> History => _history;
        public IRawCompletion RawCompletion { get; }

        public async Task<AssistantResponse> ProcessAsync(string prompt, CancellationToken cancellationToken = default)
        {
            // Drains the stream so the turn runs to its end. The turn's last step adds the
            // assistant message, which is then the last history entry and supplies the content.
            await foreach (var _ in ProcessStreamingAsync(prompt, cancellationToken))
            {
            }
            return new AssistantResponse(_history[_history.Count - 1].Content);
        }

        public IAsyncEnumerable<string> ProcessStreamingAsync(string prompt, CancellationToken cancellationToken = default)
            => RunTurnAsync(ChatMessage.User(prompt), cancellationToken);

        public IAsyncEnumerable<string> ProcessStreamingAsync(IEnumerable<ContentPart> contentParts, CancellationToken cancellationToken = default)
            => RunTurnAsync(ChatMessage.User(contentParts), cancellationToken);

        public void ClearHistory() => _history.Clear();

        public bool UndoLast()
        {
            var index = _history.FindLastIndex(m => m.Role == ChatRole.User);
            if (index < 0) return false;
            _history.RemoveRange(index, _history.Count - index);
            return true;
        }

        public void RestoreHistory(IEnumerable<ChatMessage> messages) => _history.AddRange(messages);

        /// <summary>
        /// A fresh random key means each call adds its own entry, removed only by disposing the
        /// returned scope.
        /// </summary>
        public IContextScope WithContext(string context) => WithContext(Guid.NewGuid().ToString(), context);

        public IContextScope WithContext(string key, string context)
        {
            var entry = new KeyValuePair<string, string>(key, context);
            var index = _contexts.FindIndex(c => c.Key == key);
            if (index < 0) _contexts.Add(entry);
            else _contexts[index] = entry;
            // The scope removes by key, so disposing an older scope for a key also drops a newer
            // value set for that key.
            return new ContextScope(() => _contexts.RemoveAll(c => c.Key == key));
        }

        public void ClearContexts() => _contexts.Clear();

        private async IAsyncEnumerable<string> RunTurnAsync(ChatMessage userMessage, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Added first so the request includes it; if the stream fails or is cancelled, it
            // stays in history without a reply.
            _history.Add(userMessage);

            var messages = new List<ChatMessage>();
            if (_tools.Count > 0)
            {
                messages.Add(ChatMessage.System("You can use these tools. Call one as <tool name=\"NAME\">{json parameters}</tool>.\n"
                    + string.Join("\n", _tools.Select(t => $"{t.Name}: {t.Description}"))));
            }
            messages.AddRange(_contexts.Select(c => ChatMessage.System(c.Value)));
            messages.AddRange(_history);

            var reply = new StringBuilder();
            await foreach (var chunk in RawCompletion.CompleteStreamingAsync(messages, cancellationToken))
            {
                reply.Append(chunk);
                // Chunks pass through unchanged, tags included, so the caller sees the raw think
                // and tool text.
                yield return chunk;
            }

            var text = reply.ToString();
            foreach (Match match in ThinkPattern.Matches(text))
            {
                ThinkingReceived?.Invoke(match.Groups[1].Value.Trim());
            }

            var results = new List<string>();
            var summary = new List<string>();
            foreach (Match match in ToolPattern.Matches(text))
            {
                var name = match.Groups[1].Value;
                // Tools run one at a time in reply order, and each result goes out as its own
                // line.
                var result = await ExecuteToolAsync(name, match.Groups[2].Value, cancellationToken);
                results.Add(result.Message);
                summary.Add($"{name}: {result.Message}");
                yield return "\n" + result.Message;
            }

            // Think blocks are cut first, then tool tags, and the rest is trimmed:
            // <think>hmm</think>Ok. followed by a tool tag leaves Ok.
            var spoken = ToolPattern.Replace(ThinkPattern.Replace(text, string.Empty), string.Empty).Trim();
            if (spoken.Length > 0) SpokenReceived?.Invoke(spoken);
            if (summary.Count > 0) ActionCompleted?.Invoke(this, new ActionSummaryEventArgs(string.Join("\n", summary)));

            // Empty parts are dropped before joining. Spoken Ok. and one tool result give Ok., a
            // newline and the result; a reply with neither stores an empty message.
            _history.Add(ChatMessage.Assistant(string.Join("\n", new[] { spoken }.Concat(results).Where(s => s.Length > 0))));
        }

        private async Task<ToolResult> ExecuteToolAsync(string name, string json, CancellationToken cancellationToken)
        {
            ToolExecuting?.Invoke(this, new ToolExecutingEventArgs(name));

            var tool = _tools.FirstOrDefault(t => t.Name == name);
            ToolResult result;
            try
            {
                // An unknown name yields a failure result instead of throwing. A blank body is
                // read as {}, and a null ParameterType ignores the body.
                result = tool == null
                    ? ToolResult.Failure($"Unknown tool: {name}")
                    : await tool.ExecuteAsync(tool.ParameterType == null ? null
                        : JsonSerializer.Deserialize(json.Trim().Length == 0 ? "{}" : json, tool.ParameterType, JsonOptions), cancellationToken);
            }
            catch (JsonException ex)
            {
                result = ToolResult.Failure($"Invalid parameters for {name}: {ex.Message}");
            }

            ToolExecuted?.Invoke(this, new ToolExecutedEventArgs(name, result));
            return result;
        }

        private sealed class ContextScope : IContextScope
        {
            private readonly Action _remove;

            public ContextScope(Action remove)
            {
                _remove = remove;
            }

            public void Dispose() => _remove();
        }
    }
}
