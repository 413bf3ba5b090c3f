/*
 * Holds settings that choose whether natural conversation flow is used, and how it is configured.
 */
using IF.Assistant.Abstractions.Speech;

namespace IF.Assistant.Client.Unity
{
    public sealed class UnityShellOptions
    {
        public bool UseNaturalConversationFlow { get; set; }
        public ConversationFlowOptions ConversationFlowOptions { get; set; }
    }
}
