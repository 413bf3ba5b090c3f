/*
 * Exposes speech control to the assistant as a tool. The Action string of a parameters object
 * selects mute, unmute, stop or status; each calls the injected ISpeechControl and returns a
 * conversational reply. An unknown action still yields a success result that lists the valid
 * actions. A wrong parameter type or a thrown exception becomes a failure result. Action defaults
 * to status, so a freshly constructed parameters object just reports state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using IF.Assistant.Abstractions;
using IF.Assistant.Abstractions.Speech;
using IF.Assistant.Core;

namespace IF.Assistant.Client.Unity;

/// <summary>
/// Tool that allows the assistant to control speech (mute, unmute, stop speaking).
/// </summary>
[ExecuteWhileSpeaking]
public sealed class SpeechControlTool : ITool
{
    private readonly ISpeechControl _speechControl;

    /// <summary>
    /// Initializes a new instance of the <see cref="SpeechControlTool"/> class.
    /// </summary>
    /// <param name="speechControl">The speech control interface.</param>
    public SpeechControlTool(ISpeechControl speechControl)
    {
        // Rejecting null here lets every action method use the field without checks.
        _speechControl = speechControl ?? throw new ArgumentNullException(nameof(speechControl));
    }

    /// <inheritdoc/>
    public string Name => "SpeechControl";

    /// <inheritdoc/>
    public string Description =>
        "Controls speech functionality. Actions: mute (stop listening), unmute (start listening), stop (stop speaking), status (get current state).";

    /// <inheritdoc/>
    public Type? ParameterType => typeof(SpeechControlParameters);

    /// <inheritdoc/>
    public Task<ToolResult> ExecuteAsync(object? parameters, CancellationToken cancellationToken = default)
    {
        // A null argument also fails this pattern match, so it gets the same failure.
        if (parameters is not SpeechControlParameters speechParams)
        {
            return Task.FromResult(ToolResult.Failure("Invalid parameters"));
        }

        try
        {
            // Lowercasing makes "MUTE" or "Mute" match; a null Action throws here and becomes a
            // failure through the catch below.
            var result = speechParams.Action.ToLowerInvariant() switch
            {
                "mute" => ExecuteMute(),
                "unmute" => ExecuteUnmute(),
                "stop" => ExecuteStop(),
                "status" => GetStatus(),
                _ => $"Unknown action: {speechParams.Action}. Valid actions: mute, unmute, stop, status.",
            };

            // The unknown-action message is also returned as a success, not a failure.
            return Task.FromResult(ToolResult.Success(result));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ToolResult.Failure(ex.Message));
        }
    }

    private string ExecuteMute()
    {
        _speechControl.Mute();
        return "I've muted myself. I won't listen until you unmute me.";
    }

    private string ExecuteUnmute()
    {
        _speechControl.Unmute();
        return "I'm listening again.";
    }

    private string ExecuteStop()
    {
        _speechControl.StopSpeaking();
        return "Stopped speaking.";
    }

    private string GetStatus()
    {
        var muted = _speechControl.IsMuted ? "muted" : "listening";
        var speaking = _speechControl.IsSpeaking ? "speaking" : "silent";
        return $"I am currently {muted} and {speaking}.";
    }
}

/// <summary>
/// Parameters for speech control operations.
/// </summary>
public sealed class SpeechControlParameters
{
    /// <summary>
    /// Gets or sets the action to perform.
    /// </summary>
    public string Action { get; set; } = "status";
}
