using System.Runtime.CompilerServices;
using IF.Assistant.Abstractions;
using IF.Assistant.Abstractions.Speech;
using IF.Assistant.Client.Unity;
using IF.Assistant.Client.Unity.Features;
using IF.Assistant.Stubs;
using Microsoft.Extensions.DependencyInjection;

namespace IF.Assistant.Tests
{
    internal static class Start
    {
        // Builds the shell as examples/UnityShellExample registers it.
        public static (UnityShell Shell, ConsoleSpeech Speech, StringWriter Spoken) Build(IRawCompletion? completion = null)
        {
            var spoken = new StringWriter();
            var speech = new ConsoleSpeech(spoken);
            var shell = new ServiceCollection()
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

    // A model that keeps what it is sent and replies with its chunks, waiting for Hold before the last one.
    internal sealed class ScriptedCompletion : IRawCompletion
    {
        private readonly string[] _chunks;

        public ScriptedCompletion(params string[] chunks)
        {
            _chunks = chunks;
        }

        public List<IReadOnlyList<ChatMessage>> Sent { get; } = new();
        public TaskCompletionSource? Hold { get; init; }

        public async IAsyncEnumerable<string> CompleteStreamingAsync(IReadOnlyList<ChatMessage> messages,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            Sent.Add(messages.ToList());
            for (var i = 0; i < _chunks.Length; i++)
            {
                if (Hold != null && i == _chunks.Length - 1) await Hold.Task;
                yield return _chunks[i];
            }
        }
    }
}
