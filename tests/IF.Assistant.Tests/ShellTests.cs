using IF.Assistant.Abstractions;
using IF.Assistant.Abstractions.Roles;
using IF.Assistant.Client.Unity;
using IF.Assistant.Stubs;
using Xunit;

namespace IF.Assistant.Tests
{
    public class ShellTests
    {
        private const string Muted = "I've muted myself. I won't listen until you unmute me.";

        [Fact]
        public async Task PromptIsAnsweredAndCommandIsHandled()
        {
            var (shell, _, _) = Start.Build();
            var events = new List<string>();
            shell.OnProcessing += () => events.Add("processing");
            shell.OnProcessed += reply => events.Add("processed " + reply);
            shell.OnCommandHandled += message => events.Add("command " + message);

            Assert.Equal("hello there", await shell.ProcessInputAsync("hello there"));
            Assert.Equal(new[] { "User:hello there", "Assistant:hello there" }, shell.History.Select(m => $"{m.Role}:{m.Content}"));
            Assert.Null(await shell.ProcessInputAsync("/clear"));
            Assert.Equal(new[] { "processing", "processed hello there", "command Conversation cleared." }, events);
        }

        [Fact]
        public async Task StreamedChunksJoinToTheReplyAndImagesReachTheModel()
        {
            var (shell, _, _) = Start.Build();

            Assert.Equal(new[] { "one ", "two ", "three" }, await shell.ProcessStreamingAsync("one two three").ToListAsync());
            var parts = new ContentPart[] { new TextContent("look"), new ImageContent(new byte[3], "image/png") };
            Assert.Equal("look [image: 3 bytes, image/png]", string.Concat(await shell.ProcessStreamingAsync(parts).ToListAsync()));
        }

        [Fact]
        public async Task SpeechSpeaksSentencesWhileTheCallerGetsChunks()
        {
            var (shell, _, spoken) = Start.Build();

            var reply = string.Concat(await shell.ProcessStreamingWithSpeechAsync("Hello there. How are you?").ToListAsync());

            Assert.Equal("Hello there. How are you?", reply);
            Assert.Equal("[spoken] Hello there.\n[spoken] How are you?\n", spoken.ToString());
        }

        [Fact]
        public async Task QueueTakesPromptsInOrder()
        {
            var (shell, _, _) = Start.Build();
            shell.PromptQueue.Enqueue("first");
            shell.PromptQueue.Enqueue("second");

            Assert.Equal("first", await shell.ProcessNextFromQueueAsync());
            Assert.Equal("second", await shell.ProcessNextFromQueueAsync());
            Assert.Equal(string.Empty, await shell.ProcessNextFromQueueAsync());
        }

        [Fact]
        public async Task PromptQueuedWhileSpeakingStopsTheSpeech()
        {
            var completion = new ScriptedCompletion("First. ", "Second.") { Hold = new TaskCompletionSource() };
            var (shell, speech, spoken) = Start.Build(completion);
            var chunks = shell.ProcessStreamingWithSpeechAsync("go").GetAsyncEnumerator();
            Assert.True(await chunks.MoveNextAsync());
            Assert.True(speech.IsSpeaking);

            shell.PromptQueue.Enqueue("next");
            completion.Hold.SetResult();
            while (await chunks.MoveNextAsync())
            {
            }

            Assert.False(speech.IsSpeaking);
            Assert.DoesNotContain("Second", spoken.ToString());
        }

        [Fact]
        public async Task ThinkingAndToolCallsReachTheShell()
        {
            var (shell, speech, _) = Start.Build();
            var events = new List<string>();
            shell.OnThinkingReceived += thinking => events.Add("thinking " + thinking);
            shell.OnSpokenReceived += text => events.Add("spoken " + text);
            shell.ToolExecuting += (_, e) => events.Add("executing " + e.ToolName);
            shell.ToolExecuted += (_, e) => events.Add($"executed {e.ToolName} {e.Result.IsSuccess}");
            shell.ActionCompleted += (_, e) => events.Add("summary " + e.Summary);

            var reply = await shell.ProcessInputAsync("<think>hmm</think>Okay. <tool name=\"SpeechControl\">{\"action\":\"mute\"}</tool>");

            Assert.True(speech.IsMuted);
            Assert.Equal("Okay.\n" + Muted, reply);
            Assert.Equal(new[] { "thinking hmm", "executing SpeechControl", "executed SpeechControl True", "spoken Okay.", "summary SpeechControl: " + Muted }, events);
        }

        [Fact]
        public async Task UnknownToolsAndBadJsonGiveFailures()
        {
            var (shell, _, _) = Start.Build();

            Assert.Equal("Unknown tool: Nope", await shell.ProcessInputAsync("<tool name=\"Nope\">{}</tool>"));
            Assert.StartsWith("Invalid parameters for SpeechControl", await shell.ProcessInputAsync("<tool name=\"SpeechControl\">{bad</tool>"));
            Assert.StartsWith("Invalid parameters for SpeechControl", await shell.ProcessInputAsync("<tool name=\"SpeechControl\">{\"action\":5}</tool>"));
        }

        [Fact]
        public async Task SpeechControlToolActions()
        {
            var speech = new ConsoleSpeech(TextWriter.Null);
            var tool = new SpeechControlTool(speech);
            async Task<string> Run(string action) => (await tool.ExecuteAsync(new SpeechControlParameters { Action = action })).Message;

            Assert.Equal(Muted, await Run("MUTE"));
            Assert.Equal("I am currently muted and silent.", await Run("status"));
            Assert.Equal("I'm listening again.", await Run("unmute"));
            Assert.False(speech.IsMuted);
            Assert.Equal("Stopped speaking.", await Run("stop"));
            Assert.Equal("Unknown action: dance. Valid actions: mute, unmute, stop, status.", await Run("dance"));
            var wrong = await tool.ExecuteAsync("mute");
            Assert.False(wrong.IsSuccess);
            Assert.Equal("Invalid parameters", wrong.Message);
        }

        [Fact]
        public async Task ContextsAreSentBeforeHistoryInOrder()
        {
            var completion = new ScriptedCompletion("ok");
            var (shell, _, _) = Start.Build(completion);
            var first = shell.WithContext("first");
            shell.WithContext("place", "garden");
            shell.WithContext("place", "kitchen");

            await shell.ProcessAsync("hi");
            first.Dispose();
            await shell.ProcessAsync("again");
            shell.ClearContexts();
            await shell.ProcessAsync("bye");

            string Sent(int turn) => string.Join("|", completion.Sent[turn].Skip(1).Select(m => $"{m.Role}:{m.Content}"));
            Assert.Contains("SpeechControl: Controls speech", completion.Sent[0][0].Content);
            Assert.Equal("System:first|System:kitchen|User:hi", Sent(0));
            Assert.Equal("System:kitchen|User:hi|Assistant:ok|User:again", Sent(1));
            Assert.Equal("User:hi|Assistant:ok|User:again|Assistant:ok|User:bye", Sent(2));
        }

        [Fact]
        public async Task CommandsAnswerAndAct()
        {
            var (shell, speech, _) = Start.Build();
            string? Run(string input) => shell.TryHandleCommand(input)?.Message;
            await shell.ProcessAsync("one");
            await shell.ProcessAsync("two");

            Assert.Equal("Last exchange undone.", Run("/undo"));
            Assert.Equal("one", Assert.Single(shell.History, m => m.Role == ChatRole.User).Content);
            Assert.Equal("Conversation cleared.", Run("/CLEAR"));
            Assert.Empty(shell.History);
            Assert.Equal("Nothing to undo.", Run("/undo"));
            await shell.ProcessAsync("three");
            Assert.Equal("Started a new session.", Run("/new"));
            Assert.Empty(shell.History);
            Run("/mute");
            Assert.True(speech.IsMuted);
            Run("/unmute");
            Assert.False(speech.IsMuted);
            Assert.Equal("Sessions are not saved here.", Run("/sessions"));
            Assert.Equal("Usage: /restore N, with N from /sessions.", Run("/restore"));
            Assert.StartsWith("Unknown command: /bogus. Commands: /clear", Run("/bogus"));
            Assert.Null(shell.TryHandleCommand("not a command"));
        }
    }
}
