/*
 * Interprets slash commands typed in place of prompts. TryHandleCommand reports input without a
 * leading slash as not a command. Any other input, even an unknown command, is a command whose
 * message describes the outcome. Commands act on the assistant history, the shell, the speech
 * control or the session manager, and their asynchronous calls are waited on synchronously because
 * the method itself is synchronous.
 */
using System;
using System.Linq;
using IF.Assistant.Abstractions;
using IF.Assistant.Abstractions.Session;
using IF.Assistant.Abstractions.Speech;

namespace IF.Assistant.Core.Commands
{
    public sealed class CommandResult
    {
        public CommandResult(bool isCommand, string? message)
        {
            IsCommand = isCommand;
            Message = message;
        }

        public bool IsCommand { get; }
        public string? Message { get; }
    }

    public sealed class AssistantCommandHandler
    {
        private const string Commands = "Commands: /clear, /undo, /new, /mute, /unmute, /stop, /sessions, /restore N.";

        private readonly IAssistant _assistant;
        private readonly IAssistantShell _shell;
        private readonly ISpeechControl _speechControl;
        private readonly ISessionManager? _sessionManager;

        public AssistantCommandHandler(IAssistant assistant, IAssistantShell shell, ISpeechControl? speechControl = null, ISessionManager? sessionManager = null)
        {
            _assistant = assistant ?? throw new ArgumentNullException(nameof(assistant));
            _shell = shell ?? throw new ArgumentNullException(nameof(shell));
            // Without a separate speech control, the shell itself, which is an ISpeechControl,
            // handles mute, unmute and stop.
            _speechControl = speechControl ?? shell;
            _sessionManager = sessionManager;
        }

        public CommandResult TryHandleCommand(string input)
        {
            // The slash must be the first character. This is checked before trimming, so " /clear"
            // is not a command.
            if (input == null || !input.StartsWith("/", StringComparison.Ordinal))
            {
                return new CommandResult(false, null);
            }

            // Splits once at the first space: /restore 2 gives the command /restore and the
            // argument 2.
            var parts = input.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            var argument = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            // Command names are case-insensitive, so /CLEAR clears too.
            switch (parts[0].ToLowerInvariant())
            {
                case "/clear":
                    _assistant.ClearHistory();
                    return new CommandResult(true, "Conversation cleared.");
                case "/undo":
                    return new CommandResult(true, _assistant.UndoLast() ? "Last exchange undone." : "Nothing to undo.");
                case "/new":
                    _shell.NewSessionAsync().GetAwaiter().GetResult();
                    return new CommandResult(true, "Started a new session.");
                case "/mute":
                    _speechControl.Mute();
                    return new CommandResult(true, "Muted.");
                case "/unmute":
                    _speechControl.Unmute();
                    return new CommandResult(true, "Unmuted.");
                case "/stop":
                    _speechControl.StopSpeaking();
                    return new CommandResult(true, "Stopped speaking.");
                case "/sessions":
                    return new CommandResult(true, ListSessions());
                case "/restore":
                    return new CommandResult(true, Restore(argument));
                default:
                    return new CommandResult(true, $"Unknown command: {parts[0]}. {Commands}");
            }
        }

        private string ListSessions()
        {
            if (_sessionManager == null) return "Sessions are not saved here.";

            var sessions = _sessionManager.ListSessionsAsync().GetAwaiter().GetResult();
            if (sessions.Count == 0) return "No sessions yet.";
            // Numbers start at 1 and follow SessionManager order, newest first; the date uses the
            // current culture's short g format.
            return string.Join("\n", sessions.Select((s, i) => $"{i + 1}. {s.Id} ({s.MessageCount} messages, {s.LastModified:g})"));
        }

        private string Restore(string argument)
        {
            // Empty, non-numeric, zero or negative arguments get the usage text.
            if (!int.TryParse(argument, out var number) || number < 1) return "Usage: /restore N, with N from /sessions.";

            // N becomes the zero-based index N-1. An empty result, including one from a session
            // that holds no messages, is reported as no such session.
            var messages = _shell.RestoreSessionAsync(number - 1).GetAwaiter().GetResult();
            return messages.Count > 0 ? $"Restored session {number} ({messages.Count} messages)." : $"There is no session {number}.";
        }
    }
}
