/*
 * Wraps an assistant for a Unity front end. It forwards prompts to the assistant, re-raises the
 * assistant's tool, action, thinking and spoken events with the shell as sender, and raises its
 * own processing, processed and error events around each run. Each path that sends a prompt to the
 * assistant first logs the user text to the optional session manager and logs the full reply
 * afterwards, ignoring logging failures. The queue methods guard with the _isProcessing flag, so a
 * second queued call returns nothing while one is running. The speech variant lets the streaming
 * synthesizer pull model chunks while a channel copies each chunk back to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using IF.Assistant.Abstractions;
using IF.Assistant.Abstractions.Activity;
using IF.Assistant.Abstractions.Context;
using IF.Assistant.Abstractions.Roles;
using IF.Assistant.Abstractions.Session;
using IF.Assistant.Abstractions.Speech;
using IF.Assistant.Core;
using IF.Assistant.Core.Commands;

namespace IF.Assistant.Client.Unity
{
    /// <summary>
    /// Unity implementation of IAssistantShell that can route streaming
    /// tokens to a streaming speech synthesizer via _streamingSpeech.SpeakStreamingAsync.
    /// </summary>
    public sealed class UnityShell : IAssistantShell, ISpeechControl, IDisposable
    {
        /// <summary>
        /// Required; the constructor throws ArgumentNullException for null, so every other member
        /// can use it without checks.
        /// </summary>
        private readonly IAssistant _assistant;
        /// <summary>
        /// Optional; when null, IsMuted reports true and IsSpeaking and IsVoiceAvailable report
        /// false, and the mute and stop methods do nothing.
        /// </summary>
        private readonly ISpeechControl? _speechControl;
        /// <summary>
        /// Optional; when null, ProcessStreamingWithSpeechAsync falls back to plain
        /// ProcessStreamingAsync.
        /// </summary>
        private readonly IStreamingSpeechSynthesizer? _streamingSpeech;
        /// <summary>
        /// Optional; when null, the logging methods return at once and the session methods return
        /// null, empty lists or do nothing.
        /// </summary>
        private readonly ISessionManager? _sessionManager;
        private readonly AssistantCommandHandler _commandHandler;
        private readonly IPromptQueue _promptQueue;
        private bool _disposed;
        /// <summary>
        /// Only the two queue methods read and set this flag; ProcessAsync and the streaming
        /// methods neither check nor set it.
        /// </summary>
        private bool _isProcessing;
        /// <summary>
        /// Set at the start of each processing call, before the assistant runs, so it still holds
        /// the prompt when the run fails; NewSessionAsync resets it to empty.
        /// </summary>
        private string _lastPrompt = string.Empty;

        // Events for Unity UI updates
        public event Action? OnProcessing;
        public event Action<string>? OnProcessed;
        public event Action<string>? OnError;
        public event Action<string>? OnCommandHandled;
        public event EventHandler<ActionSummaryEventArgs>? ActionCompleted;
        public event EventHandler<ToolExecutingEventArgs>? ToolExecuting;
        public event EventHandler<ToolExecutedEventArgs>? ToolExecuted;
        public event Action<string>? OnThinkingReceived;
        public event Action<string>? OnSpokenReceived;

        public string LastPrompt => _lastPrompt;
        public IReadOnlyList<ChatMessage> History => _assistant.History;
        public IRawCompletion RawCompletion => _assistant.RawCompletion;

        public UnityShell(IAssistant assistant, 
                         ISpeechControl? speechControl = null,
                         IStreamingSpeechSynthesizer? streamingSpeech = null,
                         ISessionManager? sessionManager = null)
        {
            _assistant = assistant ?? throw new ArgumentNullException(nameof(assistant));
            _speechControl = speechControl;
            _streamingSpeech = streamingSpeech;
            _sessionManager = sessionManager;
            // The shell passes itself as the second argument, and the session manager goes last.
            _commandHandler = new AssistantCommandHandler(assistant, this, null, sessionManager);
            _promptQueue = new PromptQueue();
            
            // Wire prompt queue's PromptQueued event to auto-interrupt streaming speech
            _promptQueue.PromptQueued += (s, e) => 
            {
                if (_streamingSpeech?.IsSpeaking == true)
                {
                    // Fire and forget - don't block the event handler
                    _ = _streamingSpeech.StopAsync();
                }
            };

            // Re-raised with this shell as sender, so UI subscribers never need a reference to the
            // assistant itself.
            _assistant.ToolExecuting += (s, e) => ToolExecuting?.Invoke(this, e);
            _assistant.ToolExecuted += (s, e) => ToolExecuted?.Invoke(this, e);

            // Only the concrete Core.Assistant exposes these three events; with any other
            // implementation the shell never raises ActionCompleted, OnThinkingReceived or
            // OnSpokenReceived.
            if (_assistant is Core.Assistant concreteAssistant)
            {
                concreteAssistant.ActionCompleted += (s, e) => ActionCompleted?.Invoke(this, e);
                concreteAssistant.ThinkingReceived += (thinking) => OnThinkingReceived?.Invoke(thinking);
                concreteAssistant.SpokenReceived += (spoken) => OnSpokenReceived?.Invoke(spoken);
            }
        }

        public IStreamingSpeechSynthesizer? StreamingSpeech => _streamingSpeech;

        // IAssistantShell properties
        public IPromptQueue PromptQueue => _promptQueue;
        public bool IsProcessing => _isProcessing;
        public bool IsMuted => _speechControl?.IsMuted ?? true;
        public bool IsSpeaking => _speechControl?.IsSpeaking ?? false;
        public bool IsVoiceAvailable => _speechControl?.IsVoiceAvailable ?? false;

        public void Mute() => _speechControl?.Mute();
        public void Unmute() => _speechControl?.Unmute();
        public void StopSpeaking() => _speechControl?.StopSpeaking();

        /// <summary>
        /// Returns the result only when the input was a command, and null otherwise.
        /// OnCommandHandled fires only when the command also produced a message; a command whose
        /// Message is null is returned without the event.
        /// </summary>
        public CommandResult? TryHandleCommand(string input)
        {
            var result = _commandHandler.TryHandleCommand(input);
            if (result.IsCommand && result.Message != null)
            {
                OnCommandHandled?.Invoke(result.Message);
                return result;
            }
            return result.IsCommand ? result : null;
        }

        /// <summary>
        /// Any exception from the assistant raises OnError with its message and is then rethrown,
        /// so the caller still sees it; OnProcessed fires only on success.
        /// </summary>
        public async Task<string> ProcessAsync(string prompt, CancellationToken cancellationToken = default)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(UnityShell));

            try
            {
                _lastPrompt = prompt;
                OnProcessing?.Invoke();

                // The user text is logged before the assistant call, so the stored session keeps
                // the prompt even when the call throws.
                await LogUserMessageAsync(prompt, cancellationToken);

                var response = await _assistant.ProcessAsync(prompt, cancellationToken);

                await LogAssistantMessageAsync(response.Content, cancellationToken);

                OnProcessed?.Invoke(response.Content);
                return response.Content;
            }
            catch (Exception ex)
            {
                OnError?.Invoke(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// A null return means the input was handled as a command and never reached the assistant;
        /// a normal reply is always a string, possibly empty.
        /// </summary>
        public async Task<string?> ProcessInputAsync(string input, CancellationToken cancellationToken = default)
        {
            var cmd = TryHandleCommand(input);
            if (cmd != null)
            {
                return null;
            }

            return await ProcessAsync(input, cancellationToken);
        }

        /// <summary>
        /// Returns an empty string both when another queued prompt is running and when the queue is
        /// empty, the same value as an empty reply.
        /// </summary>
        public async Task<string> ProcessNextFromQueueAsync(CancellationToken cancellationToken = default)
        {
            if (_isProcessing) 
            {
                return string.Empty;
            }

            // A null item taken from the queue is treated like an empty queue and dropped.
            if (!_promptQueue.TryDequeue(out var nextPrompt) || nextPrompt == null)
            {
                return string.Empty;
            }

            // The finally block clears the flag on success, exception or cancellation alike.
            _isProcessing = true;
            try
            {
                return await ProcessAsync(nextPrompt, cancellationToken);
            }
            finally
            {
                _isProcessing = false;
            }
        }

        /// <summary>
        /// As an async iterator, the busy and empty checks run on the first MoveNextAsync, not at
        /// the call. The flag stays set until enumeration ends or the enumerator is disposed.
        /// </summary>
        public async IAsyncEnumerable<string> ProcessNextFromQueueStreamingAsync(
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (_isProcessing)
            {
                yield break;
            }

            if (!_promptQueue.TryDequeue(out var nextPrompt) || nextPrompt == null)
            {
                yield break;
            }

            _isProcessing = true;
            try
            {
                await foreach (var chunk in ProcessStreamingAsync(nextPrompt, cancellationToken))
                {
                    yield return chunk;
                }
            }
            finally
            {
                _isProcessing = false;
            }
        }

        /// <summary>
        /// Unlike ProcessAsync there is no catch, so OnError is not raised here. The reply is
        /// logged and OnProcessed fires only after the caller reads the stream to its end; if the
        /// caller stops early, neither happens.
        /// </summary>
        public async IAsyncEnumerable<string> ProcessStreamingAsync(string prompt, 
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(UnityShell));

            _lastPrompt = prompt;
            OnProcessing?.Invoke();

            await LogUserMessageAsync(prompt, cancellationToken);
            
            var fullResponse = new StringBuilder();

            await foreach (var chunk in _assistant.ProcessStreamingAsync(prompt, cancellationToken))
            {
                fullResponse.Append(chunk);
                yield return chunk;
            }

            await LogAssistantMessageAsync(fullResponse.ToString(), cancellationToken);
            OnProcessed?.Invoke(fullResponse.ToString());
        }
        /// <summary>
        /// Only a text summary is logged and kept as LastPrompt, while the full parts go to the
        /// assistant. Text parts are joined with spaces and an image adds a marker: text "Hi" plus
        /// an image gives "Hi [image]", and an image alone gives "[image]".
        /// </summary>
        public async IAsyncEnumerable<string> ProcessStreamingAsync(IEnumerable<ContentPart> contentParts,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(UnityShell));

            var prompt = string.Join(" ", contentParts.OfType<TextContent>().Select(t => t.Text));
            if (contentParts.Any(p => p is ImageContent)) prompt = string.IsNullOrWhiteSpace(prompt) ? "[image]" : prompt + " [image]";

            _lastPrompt = prompt;
            OnProcessing?.Invoke();

            await LogUserMessageAsync(prompt, cancellationToken);
            
            var fullResponse = new StringBuilder();

            await foreach (var chunk in _assistant.ProcessStreamingAsync(contentParts, cancellationToken))
            {
                fullResponse.Append(chunk);
                yield return chunk;
            }

            await LogAssistantMessageAsync(fullResponse.ToString(), cancellationToken);
            OnProcessed?.Invoke(fullResponse.ToString());
        }

        public async IAsyncEnumerable<string> ProcessStreamingWithSpeechAsync(string prompt, 
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(UnityShell));

            // If no streaming speech, just stream tokens normally
            if (_streamingSpeech == null)
            {
                await foreach (var chunk in ProcessStreamingAsync(prompt, cancellationToken))
                {
                    yield return chunk;
                }
                yield break;
            }

            _lastPrompt = prompt;
            OnProcessing?.Invoke();

            await LogUserMessageAsync(prompt, cancellationToken);

            var fullResponse = new StringBuilder();

            // Channel that mirrors the LLM stream to the caller
            var chunkChannel = Channel.CreateUnbounded<string>();

            // LLM stream consumed by speech; each chunk is also written to the channel
            async IAsyncEnumerable<string> ProduceSpeechChunksAsync(
                [EnumeratorCancellation] CancellationToken ct)
            {
                try
                {
                    await foreach (var chunk in _assistant.ProcessStreamingAsync(prompt, ct))
                    {
                        fullResponse.Append(chunk);
                        await chunkChannel.Writer.WriteAsync(chunk, ct);
                        yield return chunk;
                    }
                }
                finally
                {
                    // Completing in finally ends the reader loop below whether the model stream
                    // finishes, throws, or the synthesizer stops enumerating early. Without it,
                    // WaitToReadAsync would wait forever. Because the channel completes without an
                    // error, the reader loop ends normally and a failure can only reach this
                    // caller through speechTask.
                    chunkChannel.Writer.Complete();
                }
            }

            // Start speech, which drives the LLM stream
            var speechTask = _streamingSpeech.SpeakStreamingAsync(
                ProduceSpeechChunksAsync(cancellationToken), 
                cancellationToken);

            // Yield chunks to caller as they arrive from the LLM
            while (await chunkChannel.Reader.WaitToReadAsync(cancellationToken))
            {
                while (chunkChannel.Reader.TryRead(out var chunk))
                {
                    yield return chunk;
                }
            }

            // Ensure all speech is complete (may continue after LLM finishes)
            await speechTask;

            await LogAssistantMessageAsync(fullResponse.ToString(), cancellationToken);
            OnProcessed?.Invoke(fullResponse.ToString());
        }

        public void ClearHistory()
        {
            _assistant.ClearHistory();
        }

        /// <summary>
        /// History and LastPrompt are cleared even when no session manager exists; a new stored
        /// session is started only when one does.
        /// </summary>
        public async Task NewSessionAsync(CancellationToken ct = default)
        {
            ClearHistory();
            _lastPrompt = string.Empty;
            if (_sessionManager != null)
            {
                await _sessionManager.StartNewSessionAsync().ConfigureAwait(false);
            }
        }

        public bool UndoLast()
        {
            return _assistant.UndoLast();
        }

        public IContextScope WithContext(string context)
        {
            return _assistant.WithContext(context);
        }

        public IContextScope WithContext(string key, string context)
        {
            return _assistant.WithContext(key, context);
        }

        public void ClearContexts()
        {
            _assistant.ClearContexts();
        }

        public ISessionManager? SessionManager => _sessionManager;
        public bool IsSessionPersistenceAvailable => _sessionManager != null;

        /// <summary>
        /// Restores the most recent stored session into the assistant history. Cleanup of old
        /// sessions is started without being awaited. Any exception while restoring starts a fresh
        /// session and reports nothing restored, but an exception from that fresh start propagates.
        /// </summary>
        public async Task<SessionRestoreResult?> RestoreSessionAsync(CancellationToken cancellationToken = default)
        {
            if (_sessionManager == null) return null;

            try
            {
                var messages = await _sessionManager.RestoreLastSessionAsync();
                _ = _sessionManager.CleanupOldSessionsAsync();

                if (messages.Count > 0)
                {
                    // Restore conversation history
                    var chatMessages = messages.Select(sm => sm.Role switch
                    {
                        "user" => ChatMessage.User(sm.Content),
                        "assistant" => ChatMessage.Assistant(sm.Content),
                        "system" => ChatMessage.System(sm.Content),
                        _ => ChatMessage.User(sm.Content)
                    }).ToList();

                    _assistant.RestoreHistory(chatMessages);

                    // Extract session ID from current session file
                    var sessionId = Path.GetFileNameWithoutExtension(_sessionManager.CurrentSessionPath ?? "");
                    if (sessionId.StartsWith("session-")) sessionId = sessionId.Substring("session-".Length);

                    return new SessionRestoreResult(sessionId, messages.Count, true);
                }
                else
                {
                    return new SessionRestoreResult(null, 0, false);
                }
            }
            catch
            {
                await _sessionManager.StartNewSessionAsync();
                return new SessionRestoreResult(null, 0, false);
            }
        }

        /// <summary>
        /// Returns 0 when there is no session manager, the last session was empty, or the restore
        /// failed.
        /// </summary>
        public async Task<int> InitializeSessionAsync(CancellationToken cancellationToken = default)
        {
            var result = await RestoreSessionAsync(cancellationToken);
            return result?.MessageCount ?? 0;
        }

        /// <summary>
        /// Storage errors are swallowed, so a failing session store never interrupts a prompt run;
        /// the same holds for LogAssistantMessageAsync.
        /// </summary>
        public async Task LogUserMessageAsync(string userMessage, CancellationToken cancellationToken = default)
        {
            if (_sessionManager == null) return;

            try
            {
                await _sessionManager.AppendMessageAsync(SessionMessage.User(userMessage));
            }
            catch { /* Non-critical */ }
        }

        public async Task LogAssistantMessageAsync(string assistantResponse, CancellationToken cancellationToken = default)
        {
            if (_sessionManager == null) return;

            try
            {
                await _sessionManager.AppendMessageAsync(SessionMessage.Assistant(assistantResponse));
            }
            catch { /* Non-critical */ }
        }

        public async Task<IReadOnlyList<SessionInfo>> ListSessionsAsync(CancellationToken cancellationToken = default)
        {
            if (_sessionManager == null) return Array.Empty<SessionInfo>();
            return await _sessionManager.ListSessionsAsync();
        }

        /// <summary>
        /// Unlike the parameterless overload, exceptions here propagate, and history is replaced
        /// only when the chosen session has messages; an empty session leaves the current history
        /// untouched.
        /// </summary>
        public async Task<IReadOnlyList<SessionMessage>> RestoreSessionAsync(int index, CancellationToken cancellationToken = default)
        {
            if (_sessionManager == null) return Array.Empty<SessionMessage>();

            var messages = await _sessionManager.RestoreSessionAsync(index);
            if (messages.Count > 0)
            {
                // History is cleared before the restore here, while the parameterless overload
                // calls RestoreHistory without clearing first.
                _assistant.ClearHistory();

                var chatMessages = messages.Select(sm => sm.Role switch
                {
                    "user" => ChatMessage.User(sm.Content),
                    "assistant" => ChatMessage.Assistant(sm.Content),
                    "system" => ChatMessage.System(sm.Content),
                    _ => ChatMessage.User(sm.Content)
                }).ToList();

                _assistant.RestoreHistory(chatMessages);
            }

            return messages;
        }

        public async Task StartNewSessionAsync(CancellationToken cancellationToken = default)
        {
            if (_sessionManager == null) return;
            await _sessionManager.StartNewSessionAsync();
        }

        /// <summary>
        /// Only sets the flag checked by the four processing entry points, which then throw
        /// ObjectDisposedException; nothing else is released.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }
    }
}
