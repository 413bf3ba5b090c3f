/*
 * Holds prompts first in, first out on a ConcurrentQueue. Enqueue rejects null and raises
 * PromptQueued only after the prompt is stored, so a handler can dequeue it at once.
 * ExecuteWhileSpeakingAttribute carries no data.
 */
using System;
using System.Collections.Concurrent;
using IF.Assistant.Abstractions;

namespace IF.Assistant.Core
{
    public sealed class PromptQueue : IPromptQueue
    {
        private readonly ConcurrentQueue<string> _prompts = new ConcurrentQueue<string>();

        public event EventHandler? PromptQueued;

        public void Enqueue(string prompt)
        {
            _prompts.Enqueue(prompt ?? throw new ArgumentNullException(nameof(prompt)));
            PromptQueued?.Invoke(this, EventArgs.Empty);
        }

        public bool TryDequeue(out string? prompt) => _prompts.TryDequeue(out prompt);
    }

    public sealed class ExecuteWhileSpeakingAttribute : Attribute
    {
    }
}
