/*
 * Keeps each session as a JSON Lines file named session-<UTC time>.jsonl in one folder, with one
 * serialized message per line. Files are ordered newest first by an ordinal descending sort of
 * their names, which works because the time format is fixed width. Index 0 is the newest for
 * restore, listing and cleanup. Nothing is cached: every call reads the folder again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using IF.Assistant.Abstractions.Session;

namespace IF.Assistant.Core
{
    public sealed class SessionManager : ISessionManager
    {
        private readonly string _folder;
        private readonly int _sessionsToKeep;

        public SessionManager(string folder, int sessionsToKeep = 20)
        {
            _folder = folder ?? throw new ArgumentNullException(nameof(folder));
            _sessionsToKeep = sessionsToKeep;
        }

        public string? CurrentSessionPath { get; private set; }

        public Task StartNewSessionAsync()
        {
            // Only picks a path; the file appears on the first append, so a session with no
            // messages is never listed.
            CurrentSessionPath = Path.Combine(_folder, $"session-{DateTime.UtcNow:yyyyMMdd-HHmmss-fffffff}.jsonl");
            return Task.CompletedTask;
        }

        public Task AppendMessageAsync(SessionMessage message)
        {
            // Appending before any start or restore begins a new session.
            if (CurrentSessionPath == null) StartNewSessionAsync();
            Directory.CreateDirectory(_folder);
            File.AppendAllText(CurrentSessionPath!, JsonSerializer.Serialize(message) + "\n");
            return Task.CompletedTask;
        }

        public async Task<IReadOnlyList<SessionMessage>> RestoreLastSessionAsync()
        {
            // If no session exists, or the newest one holds no messages, a fresh path is chosen so
            // new messages go to a new file.
            var messages = await RestoreSessionAsync(0);
            if (messages.Count == 0) await StartNewSessionAsync();
            return messages;
        }

        public Task<IReadOnlyList<SessionMessage>> RestoreSessionAsync(int index)
        {
            var files = SessionFiles();
            if (index < 0 || index >= files.Length) return Task.FromResult<IReadOnlyList<SessionMessage>>(Array.Empty<SessionMessage>());
            // Later appends continue the restored file; an index out of range leaves the path
            // unchanged.
            CurrentSessionPath = files[index];
            return Task.FromResult(ReadMessages(files[index]));
        }

        public Task<IReadOnlyList<SessionInfo>> ListSessionsAsync()
        {
            return Task.FromResult<IReadOnlyList<SessionInfo>>(SessionFiles()
                .Select(f => new SessionInfo(Path.GetFileNameWithoutExtension(f).Substring("session-".Length), File.GetLastWriteTime(f), ReadMessages(f).Count))
                .ToList());
        }

        public Task CleanupOldSessionsAsync()
        {
            // Skip keeps the newest _sessionsToKeep files: with the default 20 and 25 files, the 5
            // oldest are deleted.
            foreach (var file in SessionFiles().Skip(_sessionsToKeep)) File.Delete(file);
            return Task.CompletedTask;
        }

        private string[] SessionFiles()
        {
            return Directory.Exists(_folder)
                ? Directory.GetFiles(_folder, "session-*.jsonl").OrderByDescending(f => f, StringComparer.Ordinal).ToArray()
                : Array.Empty<string>();
        }

        private static IReadOnlyList<SessionMessage> ReadMessages(string file)
        {
            return File.ReadLines(file).Where(l => l.Length > 0).Select(l => JsonSerializer.Deserialize<SessionMessage>(l)!).ToList();
        }
    }
}
