/*
 * Tests session persistence on disk, both through the shell and through SessionManager alone.
 */
using IF.Assistant.Abstractions.Session;
using IF.Assistant.Core;
using Xunit;

namespace IF.Assistant.Tests
{
    public sealed class SessionTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own empty temporary folder,
        /// deleted in Dispose.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(_folder, true);

        [Fact]
        public async Task ANewShellRestoresTheConversation()
        {
            var (first, _, _) = Start.Build(sessions: _folder);
            await first.ProcessAsync("one");
            await first.ProcessAsync("two");

            var (second, _, _) = Start.Build(sessions: _folder);
            // EchoCompletion answers with the prompt, so two prompts leave four messages: one,
            // one, two, two.
            Assert.Equal(4, await second.InitializeSessionAsync());
            Assert.Equal(new[] { "one", "one", "two", "two" }, second.History.Select(m => m.Content));
            var restored = await Start.Build(sessions: _folder).Shell.RestoreSessionAsync();
            // Expects a single file on disk named after the restored session, so every shell kept
            // writing to the same file.
            Assert.Equal($"session-{restored!.SessionId}.jsonl", Path.GetFileName(Assert.Single(Directory.GetFiles(_folder))));
        }

        [Fact]
        public async Task SessionsAreListedNewestFirstAndRestoredByNumber()
        {
            var (shell, _, _) = Start.Build(sessions: _folder);
            await shell.ProcessAsync("old");
            await shell.NewSessionAsync();
            await shell.ProcessAsync("new");

            var sessions = await shell.ListSessionsAsync();
            // The newest session, listed first, is the one being written.
            Assert.EndsWith($"session-{sessions[0].Id}.jsonl", shell.SessionManager!.CurrentSessionPath);
            Assert.Matches($"^1. {sessions[0].Id} .*\n2. {sessions[1].Id} ", shell.TryHandleCommand("/sessions")!.Message);
            // Session 2 is the older one, holding old and its echo.
            Assert.Equal("Restored session 2 (2 messages).", shell.TryHandleCommand("/restore 2")!.Message);
            Assert.Equal(new[] { "old", "old" }, shell.History.Select(m => m.Content));
            Assert.Equal("There is no session 9.", shell.TryHandleCommand("/restore 9")!.Message);
        }

        [Fact]
        public async Task CleanupKeepsTheNewestSessions()
        {
            var manager = new SessionManager(_folder, 2);
            foreach (var text in new[] { "a", "b", "c" })
            {
                await manager.StartNewSessionAsync();
                await manager.AppendMessageAsync(SessionMessage.User(text));
            }

            await manager.CleanupOldSessionsAsync();

            Assert.Equal(2, (await manager.ListSessionsAsync()).Count);
            // With two kept, a was deleted; index 1, the second newest, holds b.
            Assert.Equal("b", (await manager.RestoreSessionAsync(1))[0].Content);
        }
    }
}
