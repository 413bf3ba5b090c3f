/*
 * Carries one turn's tool calls as newline-joined name: result lines.
 */
using System;

namespace IF.Assistant.Abstractions.Activity
{
    public sealed class ActionSummaryEventArgs : EventArgs
    {
        public ActionSummaryEventArgs(string summary)
        {
            Summary = summary;
        }

        public string Summary { get; }
    }
}
