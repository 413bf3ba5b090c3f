/*
 * Test setup that builds a UnityShell from a dependency-injection container, capturing speech in a
 * StringWriter, plus a fake completion that records each message list it gets.
 */
using System.Runtime.CompilerServices;
using IF.Assistant.Abstractions;
using IF.Assistant.Abstractions.Session;
using IF.Assistant.Abstractions.Speech;
using IF.Assistant.Client.Unity;
using IF.Assistant.Client.Unity.Features;
using IF.Assistant.Stubs;
using Microsoft.Extensions.DependencyInjection;

namespace IF.Assistant.Tests
{
    internal static class Start
    {
        // As examples/UnityShellExample registers it.
        public static (UnityShell Shell, ConsoleSpeech Speech, StringWriter Spoken) Build(IRawCompletion? completion = null, string? sessions = null)
        {
            var spoken = new StringWriter();
            // One ConsoleSpeech, writing into spoken, is registered below as both ISpeechControl
            // and IStreamingSpeechSynthesizer, so tests inspect a single shared instance.
            var speech = new ConsoleSpeech(spoken);
            var services = new ServiceCollection();
            // An ISessionManager is registered only when a sessions value is passed.
            if (sessions != null) services.AddSingleton<ISessionManager>(new Core.SessionManager(sessions));
            // A null completion falls back to EchoCompletion; the coalesced expression has type
            // IRawCompletion, so that is the service type registered.
            var shell = services
                .AddSingleton(completion ?? new EchoCompletion())
                .AddSingleton<IAssistant, Core.Assistant>()
                .AddSingleton<ITool, SpeechControlTool>()
                .AddSingleton<ISpeechControl>(speech)
                .AddSingleton<IStreamingSpeechSynthesizer>(speech)
                .AddUnityShell()
                .BuildServiceProvider()
                .GetRequiredService<UnityShell>();
            return (shell, speech, spoken);
        }
    }

    // Keeps what it is sent and replies "ok".
    internal sealed class RecordingCompletion : IRawCompletion
    {
        public List<IReadOnlyList<ChatMessage>> Sent { get; } = new();

        public async IAsyncEnumerable<string> CompleteStreamingAsync(IReadOnlyList<ChatMessage> messages,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // ToList stores a copy, so later changes to the caller's list leave the record
            // unchanged.
            Sent.Add(messages.ToList());
            // The reply is never produced synchronously, because the first step of the enumeration
            // completes asynchronously.
            await Task.Yield();
            yield return "ok";
        }
    }
}
