/*
 * Splits voice output into two parts. ISpeechControl serves mute, stop and state queries from
 * commands and tools, and IStreamingSpeechSynthesizer speaks text as chunks stream in;
 * ConsoleSpeech implements both.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IF.Assistant.Abstractions.Speech
{
    public interface ISpeechControl
    {
        bool IsMuted { get; }
        bool IsSpeaking { get; }
        bool IsVoiceAvailable { get; }

        void Mute();
        void Unmute();
        void StopSpeaking();
    }

    public interface IStreamingSpeechSynthesizer
    {
        bool IsSpeaking { get; }

        Task SpeakStreamingAsync(IAsyncEnumerable<string> textChunks, CancellationToken cancellationToken = default);
        Task StopAsync();
    }

    public sealed class ConversationFlowOptions
    {
    }
}
