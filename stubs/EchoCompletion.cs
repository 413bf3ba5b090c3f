// Stand-in for the language model: it replies with the last message it is sent, word by word.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using IF.Assistant.Abstractions;

namespace IF.Assistant.Stubs
{
    public sealed class EchoCompletion : IRawCompletion
    {
        public async IAsyncEnumerable<string> CompleteStreamingAsync(IReadOnlyList<ChatMessage> messages,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var text = string.Join(" ", messages[messages.Count - 1].Parts.Select(p => p is ImageContent image
                ? $"[image: {image.Data.Length} bytes, {image.MediaType}]"
                : ((TextContent)p).Text));

            foreach (Match word in Regex.Matches(text, @"\S+\s*"))
            {
                await Task.Yield();
                cancellationToken.ThrowIfCancellationRequested();
                yield return word.Value;
            }
        }
    }
}
