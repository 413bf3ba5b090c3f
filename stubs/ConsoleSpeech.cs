// Stand-in for the microphone and speaker: it writes each spoken sentence as a line "[spoken] ...".
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IF.Assistant.Abstractions.Speech;

namespace IF.Assistant.Stubs
{
    public sealed class ConsoleSpeech : ISpeechControl, IStreamingSpeechSynthesizer
    {
        private readonly TextWriter _output;
        private volatile bool _isSpeaking;

        public ConsoleSpeech(TextWriter output)
        {
            _output = output ?? throw new ArgumentNullException(nameof(output));
        }

        public bool IsMuted { get; private set; }
        public bool IsSpeaking => _isSpeaking;
        public bool IsVoiceAvailable => true;

        public void Mute() => IsMuted = true;
        public void Unmute() => IsMuted = false;
        public void StopSpeaking() => _isSpeaking = false;

        public Task StopAsync()
        {
            StopSpeaking();
            return Task.CompletedTask;
        }

        public async Task SpeakStreamingAsync(IAsyncEnumerable<string> textChunks, CancellationToken cancellationToken = default)
        {
            _isSpeaking = true;
            var sentence = new StringBuilder();
            await foreach (var chunk in textChunks.WithCancellation(cancellationToken))
            {
                foreach (var c in chunk)
                {
                    sentence.Append(c);
                    if (c == '.' || c == '!' || c == '?') Speak(sentence);
                }
            }
            Speak(sentence);
            _isSpeaking = false;
        }

        private void Speak(StringBuilder sentence)
        {
            var text = sentence.ToString().Trim();
            sentence.Clear();
            if (_isSpeaking && text.Length > 0) _output.WriteLine("[spoken] " + text);
        }
    }
}
