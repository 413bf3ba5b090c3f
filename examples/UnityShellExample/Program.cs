/*
 * Wires the assistant into a console loop. A service container builds the shell from an echoing
 * model, the speech-control tool, one console speech object and a session folder. It then prints
 * the shell's events and treats each input line as either a command or a streamed prompt.
 */
using IF.Assistant.Abstractions;
using IF.Assistant.Abstractions.Session;
using IF.Assistant.Abstractions.Speech;
using IF.Assistant.Client.Unity;
using IF.Assistant.Client.Unity.Features;
using IF.Assistant.Core;
using IF.Assistant.Stubs;
using Microsoft.Extensions.DependencyInjection;

// One instance serves both speech interfaces, so a mute or stop through ISpeechControl affects the
// synthesizer that speaks the replies.
var speech = new ConsoleSpeech(Console.Out);
var shell = new ServiceCollection()
    .AddSingleton<IRawCompletion, EchoCompletion>()
    .AddSingleton<IAssistant, Assistant>()
    .AddSingleton<ITool, SpeechControlTool>()
    .AddSingleton<ISpeechControl>(speech)
    .AddSingleton<IStreamingSpeechSynthesizer>(speech)
    .AddSingleton<ISessionManager>(new SessionManager(args.Length > 0 ? args[0] : "sessions"))
    .AddUnityShell()
    .BuildServiceProvider()
    .GetRequiredService<UnityShell>();

shell.OnCommandHandled += message => Console.WriteLine(message);
shell.OnThinkingReceived += thinking => Console.WriteLine($"[thinking] {thinking}");
shell.ToolExecuted += (_, e) => Console.WriteLine($"[tool] {e.ToolName}: {e.Result.Message}");
shell.ActionCompleted += (_, e) => Console.WriteLine($"[actions] {e.Summary}");
shell.OnError += error => Console.WriteLine($"[error] {error}");

Console.WriteLine($"Restored {await shell.InitializeSessionAsync()} messages. Type a prompt or a /command.");
string? line;
// ReadLine returns null at end of input, which ends the loop. Blank lines and lines the shell
// takes as commands are never sent as prompts.
while ((line = Console.ReadLine()) != null)
{
    if (string.IsNullOrWhiteSpace(line) || shell.TryHandleCommand(line) != null) continue;
    await foreach (var chunk in shell.ProcessStreamingWithSpeechAsync(line))
    {
        Console.Write(chunk);
    }
    Console.WriteLine();
}
