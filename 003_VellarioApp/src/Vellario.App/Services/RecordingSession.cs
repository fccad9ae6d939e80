using System.Diagnostics;
using Vellario.Core.Models;

namespace Vellario.App;

/// <summary>One recording running (or finished) in the background.</summary>
public sealed class RecordingSession
{
    /// <summary>Channel being recorded.</summary>
    public Channel Channel { get; init; } = null!;

    /// <summary>Path the recording is written to.</summary>
    public string OutputPath { get; init; } = "";

    public DateTime Started { get; init; }

    /// <summary>When the recording is scheduled to stop on its own.</summary>
    public DateTime PlannedEnd { get; init; }

    /// <summary>
    /// Must be set. IsRunning reads HasExited on it.
    /// </summary>
    public Process Process { get; init; } = null!;

    /// <summary>
    /// This stays true until the recording process exits.
    /// </summary>
    public bool IsRunning => !Process.HasExited;

    /// <summary>Error output from the recording process.</summary>
    public string ErrorText { get; set; } = "";
}
