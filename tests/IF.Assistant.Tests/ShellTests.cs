/*
 * Tests the shell end to end with EchoCompletion, whose reply is the last message sent, so each
 * prompt also scripts the model's answer, including think and tool tags. The cases cover prompt
 * and command routing with their events, streaming with images, speech with the prompt queue, tool
 * events and failures, the SpeechControl tool, the order of context messages and each slash
 * command.
 */
using IF.Assistant.Abstractions;
using IF.Assistant.Abstractions.Roles;
using IF.Assistant.Client.Unity;
using IF.Assistant.Stubs;
using Xunit;

namespace IF.Assistant.Tests
{
    public class ShellTests
    {
        /// <summary>
        /// The message the SpeechControl tool returns for the mute action.
        /// </summary>
        private const string Muted = "I've muted myself. I won't listen until you unmute me.";

        [Fact]
        public async Task PromptIsAnsweredAndCommandIsHandled()
        {
            var (shell, _, _) = Start.Build();
            var events = new List<string>();
            shell.OnProcessing += () => events.Add("processing");
            shell.OnProcessed += reply => events.Add("processed " + reply);
            shell.OnCommandHandled += message => events.Add("command " + message);

            Assert.Equal("hi there", await shell.ProcessInputAsync("hi there"));
            Assert.Equal(new[] { "User:hi there", "Assistant:hi there" }, shell.History.Select(m => $"{m.Role}:{m.Content}"));
            // Expects a command to return null and raise only OnCommandHandled, with no processing
            // events.
            Assert.Null(await shell.ProcessInputAsync("/clear"));
            Assert.Equal(new[] { "processing", "processed hi there", "command Conversation cleared." }, events);
        }

        [Fact]
        public async Task StreamedChunksJoinToTheReplyAndImagesReachTheModel()
        {
            var (shell, _, _) = Start.Build();

            // Echo yields each word with its trailing whitespace, so one two streams as one plus a
            // space, then two.
            Assert.Equal(new[] { "one ", "two" }, await shell.ProcessStreamingAsync("one two").ToListAsync());
            var parts = new ContentPart[] { new TextContent("look"), new ImageContent(new byte[3], "image/png") };
            // The image part reaches the model, which echoes its size and type after look.
            Assert.Equal("look [image: 3 bytes, image/png]", string.Concat(await shell.ProcessStreamingAsync(parts).ToListAsync()));
        }

        [Fact]
        public async Task SpeechSpeaksUntilAPromptIsQueuedAndTheQueueKeepsOrder()
        {
            var (shell, _, spoken) = Start.Build();
            shell.ToolExecuting += (_, _) => shell.PromptQueue.Enqueue("a");

            // An empty tool body is read as {}, and the reply is expected to end with the status
            // answer.
            var reply = string.Concat(await shell.ProcessStreamingWithSpeechAsync("Hi. Bye. <tool name=\"SpeechControl\"></tool>").ToListAsync());

            Assert.EndsWith("I am currently listening and silent.", reply);
            // The tool runs only after the last model chunk. The test expects speech to end once
            // the prompt is queued, so the tag text and tool result after Bye. are never spoken.
            Assert.Equal("[spoken] Hi.\n[spoken] Bye.\n", spoken.ToString());
            shell.PromptQueue.Enqueue("b");
            Assert.Equal("a", await shell.ProcessNextFromQueueAsync());
            Assert.Equal("b", await shell.ProcessNextFromQueueAsync());
            Assert.Equal(string.Empty, await shell.ProcessNextFromQueueAsync());
        }

        [Fact]
        public async Task ThinkingAndToolCallsReachTheShell()
        {
            var (shell, speech, _) = Start.Build();
            var events = new List<string>();
            shell.OnThinkingReceived += thinking => events.Add("thinking " + thinking);
            shell.OnSpokenReceived += text => events.Add("spoken " + text);
            shell.ToolExecuting += (_, e) => events.Add("executing " + e.ToolName);
            shell.ToolExecuted += (_, e) => events.Add("executed " + e.Result.IsSuccess);
            shell.ActionCompleted += (_, e) => events.Add("summary " + e.Summary);

            var reply = await shell.ProcessInputAsync("<think>hmm</think>Ok. <tool name=\"SpeechControl\">{\"action\":\"mute\"}</tool>");

            Assert.True(speech.IsMuted);
            // The returned reply is the stored message: spoken text, a newline, then the tool
            // result.
            Assert.Equal("Ok.\n" + Muted, reply);
            // Thinking is raised after streaming and before the tools, and the spoken text and
            // summary come after all tools, matching the order in RunTurnAsync.
            Assert.Equal(new[] { "thinking hmm", "executing SpeechControl", "executed True", "spoken Ok.", "summary SpeechControl: " + Muted }, events);
            Assert.Equal("Unknown tool: No", await shell.ProcessInputAsync("<tool name=\"No\">{}</tool>"));
            // {bad is not valid JSON, so the body fails to deserialize.
            Assert.StartsWith("Invalid parameters for SpeechControl", await shell.ProcessInputAsync("<tool name=\"SpeechControl\">{bad</tool>"));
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
            Assert.Equal("Unknown action: x. Valid actions: mute, unmute, stop, status.", await Run("x"));
            // A parameter object of the wrong type gives Invalid parameters.
            Assert.Equal("Invalid parameters", (await tool.ExecuteAsync("mute")).Message);
        }

        [Fact]
        public async Task ContextsAreSentBeforeHistoryInOrder()
        {
            var completion = new RecordingCompletion();
            var (shell, _, _) = Start.Build(completion);
            var first = shell.WithContext("first");
            shell.WithContext("place", "garden");
            // The same key replaces garden with kitchen in place, after first.
            shell.WithContext("place", "kitchen");

            await shell.ProcessAsync("hi");
            first.Dispose();
            await shell.ProcessAsync("again");
            shell.ClearContexts();
            await shell.ProcessAsync("bye");

            // Skip(1) drops the tool-list system message that leads every request; each reply is
            // expected to be ok.
            string Sent(int turn) => string.Join("|", completion.Sent[turn].Skip(1).Select(m => $"{m.Role}:{m.Content}"));
            Assert.Contains("SpeechControl: Controls speech", completion.Sent[0][0].Content);
            Assert.Equal("System:first|System:kitchen|User:hi", Sent(0));
            // After first is disposed, kitchen stays, and contexts still come before the whole
            // history.
            Assert.Equal("System:kitchen|User:hi|Assistant:ok|User:again", Sent(1));
            Assert.StartsWith("User:hi|", Sent(2));
        }

        [Fact]
        public async Task CommandsAnswerAndAct()
        {
            var (shell, speech, _) = Start.Build();
            string? Run(string input) => shell.TryHandleCommand(input)?.Message;
            await shell.ProcessAsync("one");
            await shell.ProcessAsync("two");

            Assert.Equal("Last exchange undone.", Run("/undo"));
            // Undo removed two and its reply, leaving one user message.
            Assert.Equal("one", Assert.Single(shell.History, m => m.Role == ChatRole.User).Content);
            Assert.Equal("Conversation cleared.", Run("/CLEAR"));
            Assert.Equal("Nothing to undo.", Run("/undo"));
            await shell.ProcessAsync("three");
            Assert.Equal("Started a new session.", Run("/new"));
            Assert.Empty(shell.History);
            Run("/mute");
            Assert.True(speech.IsMuted);
            Run("/unmute");
            Assert.False(speech.IsMuted);
            // This shell is built without a session manager.
            Assert.Equal("Sessions are not saved here.", Run("/sessions"));
            Assert.Equal("Usage: /restore N, with N from /sessions.", Run("/restore"));
            Assert.StartsWith("Unknown command: /bogus. Commands: /clear", Run("/bogus"));
            // Plain text is not a command, so its message is null.
            Assert.Null(Run("not a command"));
        }
    }
}
