/*
 * Defines the contracts shared by the core and its clients. IAssistant runs conversation turns
 * over a streaming IRawCompletion and reports tool calls through events. ITool is a named action
 * the model can invoke, IPromptQueue holds waiting prompts, and IAssistantShell adds session and
 * speech control. ChatMessage, ContentPart, ToolResult and the event argument types have no
 * setters, and messages and tool results can only be made through their static factories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IF.Assistant.Abstractions.Context;
using IF.Assistant.Abstractions.Roles;
using IF.Assistant.Abstractions.Session;
using IF.Assistant.Abstractions.Speech;

namespace IF.Assistant.Abstractions
{
    public interface IAssistant
    {
        IReadOnlyList<ChatMessage> History { get; }
        IRawCompletion RawCompletion { get; }

        event EventHandler<ToolExecutingEventArgs>? ToolExecuting;
        event EventHandler<ToolExecutedEventArgs>? ToolExecuted;

        Task<AssistantResponse> ProcessAsync(string prompt, CancellationToken cancellationToken = default);
        IAsyncEnumerable<string> ProcessStreamingAsync(string prompt, CancellationToken cancellationToken = default);
        /// <summary>
        /// Lets a user turn carry images as well as text; Assistant sends all the parts as one user
        /// message.
        /// </summary>
        IAsyncEnumerable<string> ProcessStreamingAsync(IEnumerable<ContentPart> contentParts, CancellationToken cancellationToken = default);
        void ClearHistory();
        /// <summary>
        /// In Assistant, removes the last user message and everything after it, returning false
        /// when history holds no user message.
        /// </summary>
        bool UndoLast();
        /// <summary>
        /// Assistant appends these after any existing history rather than replacing it.
        /// </summary>
        void RestoreHistory(IEnumerable<ChatMessage> messages);
        IContextScope WithContext(string context);
        IContextScope WithContext(string key, string context);
        void ClearContexts();
    }

    /// <summary>
    /// Extends ISpeechControl so AssistantCommandHandler can use the shell itself for /mute,
    /// /unmute and /stop when no separate speech control is given.
    /// </summary>
    public interface IAssistantShell : ISpeechControl
    {
        IPromptQueue PromptQueue { get; }
        bool IsProcessing { get; }

        Task NewSessionAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// The index is zero-based. AssistantCommandHandler passes N-1 for /restore N and treats an
        /// empty list as no such session.
        /// </summary>
        Task<IReadOnlyList<SessionMessage>> RestoreSessionAsync(int index, CancellationToken cancellationToken = default);
    }

    public interface IRawCompletion
    {
        /// <summary>
        /// Assistant passes its tool list and contexts as leading system messages, followed by the
        /// whole history; the yielded chunks are concatenated into the reply.
        /// </summary>
        IAsyncEnumerable<string> CompleteStreamingAsync(IReadOnlyList<ChatMessage> messages, CancellationToken cancellationToken = default);
    }

    public interface IPromptQueue
    {
        event EventHandler? PromptQueued;

        void Enqueue(string prompt);
        bool TryDequeue(out string? prompt);
    }

    public interface ITool
    {
        string Name { get; }
        string Description { get; }
        /// <summary>
        /// Null means the tool takes no input and receives null; otherwise Assistant deserializes
        /// the tag's JSON body into this type.
        /// </summary>
        Type? ParameterType { get; }

        Task<ToolResult> ExecuteAsync(object? parameters, CancellationToken cancellationToken = default);
    }

    public sealed class AssistantResponse
    {
        public AssistantResponse(string content)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));
        }

        public string Content { get; }
    }

    public sealed class ChatMessage
    {
        private ChatMessage(ChatRole role, IReadOnlyList<ContentPart> parts)
        {
            Role = role;
            Parts = parts;
        }

        public ChatRole Role { get; }
        public IReadOnlyList<ContentPart> Parts { get; }
        /// <summary>
        /// Joins only the text parts, with single spaces; image parts are left out, so the text
        /// look plus an image gives look.
        /// </summary>
        public string Content => string.Join(" ", Parts.OfType<TextContent>().Select(p => p.Text));

        public static ChatMessage User(string content) => new ChatMessage(ChatRole.User, new[] { new TextContent(content) });
        /// <summary>
        /// ToList copies the parts, so later changes to the source sequence do not reach the
        /// message.
        /// </summary>
        public static ChatMessage User(IEnumerable<ContentPart> parts) => new ChatMessage(ChatRole.User, parts.ToList());
        public static ChatMessage Assistant(string content) => new ChatMessage(ChatRole.Assistant, new[] { new TextContent(content) });
        public static ChatMessage System(string content) => new ChatMessage(ChatRole.System, new[] { new TextContent(content) });
    }

    public abstract class ContentPart
    {
    }

    public sealed class TextContent : ContentPart
    {
        public TextContent(string text)
        {
            Text = text ?? throw new ArgumentNullException(nameof(text));
        }

        public string Text { get; }
    }

    public sealed class ImageContent : ContentPart
    {
        public ImageContent(byte[] data, string mediaType)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
            MediaType = mediaType ?? throw new ArgumentNullException(nameof(mediaType));
        }

        public byte[] Data { get; }
        public string MediaType { get; }
    }

    public sealed class ToolResult
    {
        private ToolResult(bool isSuccess, string message)
        {
            IsSuccess = isSuccess;
            Message = message;
        }

        public bool IsSuccess { get; }
        public string Message { get; }

        public static ToolResult Success(string message) => new ToolResult(true, message);
        public static ToolResult Failure(string message) => new ToolResult(false, message);
    }

    public sealed class ToolExecutingEventArgs : EventArgs
    {
        public ToolExecutingEventArgs(string toolName)
        {
            ToolName = toolName;
        }

        public string ToolName { get; }
    }

    public sealed class ToolExecutedEventArgs : EventArgs
    {
        public ToolExecutedEventArgs(string toolName, ToolResult result)
        {
            ToolName = toolName;
            Result = result;
        }

        public string ToolName { get; }
        public ToolResult Result { get; }
    }
}
