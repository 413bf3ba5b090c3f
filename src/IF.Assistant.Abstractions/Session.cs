/*
 * Describes session persistence: messages are appended one at a time to the current session, and
 * earlier sessions can be listed, restored by index or pruned. SessionMessage stores the role as a
 * lowercase string and has public setters and defaults, so the JSON deserializer can rebuild it
 * from a line.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IF.Assistant.Abstractions.Session
{
    public interface ISessionManager
    {
        /// <summary>
        /// In SessionManager this is null until a session is started, restored or first written to.
        /// </summary>
        string? CurrentSessionPath { get; }

        Task StartNewSessionAsync();
        Task AppendMessageAsync(SessionMessage message);
        Task<IReadOnlyList<SessionMessage>> RestoreLastSessionAsync();
        /// <summary>
        /// SessionManager counts from 0 for the newest session and returns an empty list for an
        /// index out of range.
        /// </summary>
        Task<IReadOnlyList<SessionMessage>> RestoreSessionAsync(int index);
        Task<IReadOnlyList<SessionInfo>> ListSessionsAsync();
        Task CleanupOldSessionsAsync();
    }

    public sealed class SessionMessage
    {
        public string Role { get; set; } = "user";
        public string Content { get; set; } = string.Empty;

        public static SessionMessage User(string content) => new SessionMessage { Role = "user", Content = content };
        public static SessionMessage Assistant(string content) => new SessionMessage { Role = "assistant", Content = content };
    }

    public sealed class SessionInfo
    {
        public SessionInfo(string id, DateTime lastModified, int messageCount)
        {
            Id = id;
            LastModified = lastModified;
            MessageCount = messageCount;
        }

        public string Id { get; }
        public DateTime LastModified { get; }
        public int MessageCount { get; }
    }

    public sealed class SessionRestoreResult
    {
        public SessionRestoreResult(string? sessionId, int messageCount, bool restored)
        {
            SessionId = sessionId;
            MessageCount = messageCount;
            Restored = restored;
        }

        public string? SessionId { get; }
        public int MessageCount { get; }
        public bool Restored { get; }
    }
}
