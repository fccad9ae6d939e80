/*
 * Records a live channel's stream to a .ts file by starting an external ffmpeg process that copies
 * every input stream for a fixed length, and tracks sessions by channel id in a dictionary guarded
 * by one lock. Start checks its inputs, finds ffmpeg, builds a unique output path in the
 * configured folder, launches the process and registers the session. Stop kills the process tree
 * and unregisters it. The process's Exited handler also removes the entry, but only while it still
 * points at that same session. Changed is raised after each registration or removal, and when it
 * comes from Exited it may run on a thread-pool thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Vellario.App;

public static class RecordingService
{
    private static readonly object Gate = new();
    private static readonly Dictionary<long, RecordingSession> Active = new();

    public static event EventHandler? Changed;

    /// <summary>
    /// Returns a copy, so callers can enumerate it without holding the lock. It can still contain
    /// sessions whose process has ended but whose entry has not yet been removed.
    /// </summary>
    public static IReadOnlyCollection<RecordingSession> ActiveRecordings
    {
        get { lock (Gate) return Active.Values.ToList(); }
    }

    /// <summary>
    /// Removes a stale entry for a finished process when it is looked up, so callers only ever get
    /// a running session or null.
    /// </summary>
    public static RecordingSession? GetActive(long channelId)
    {
        lock (Gate)
        {
            if (Active.TryGetValue(channelId, out var session))
            {
                if (session.IsRunning) return session;
                Active.Remove(channelId);
            }
            return null;
        }
    }

    /// <summary>
    /// Looks in the bundled ffmpeg subfolder first, then the app base folder, then each PATH entry
    /// in order. An exception from a malformed PATH entry is ignored and the search moves on to the
    /// next entry.
    /// </summary>
    public static string? FindFfmpeg()
    {
        var localBundled = Path.Combine(AppContext.BaseDirectory, "ffmpeg", "ffmpeg.exe");
        if (File.Exists(localBundled)) return localBundled;

        var local = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
        if (File.Exists(local)) return local;

        var pathValue = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrWhiteSpace(pathValue))
        {
            foreach (var dir in pathValue.Split(Path.PathSeparator))
            {
                if (string.IsNullOrWhiteSpace(dir)) continue;
                try
                {
                    var candidate = Path.Combine(dir.Trim(), "ffmpeg.exe");
                    if (File.Exists(candidate)) return candidate;
                }
                catch { }
            }
        }

        return null;
    }

    public static RecordingSession Start(Vellario.Core.Models.Channel channel, int durationMinutes, string? programmeTitle = null)
    {
        if (string.IsNullOrWhiteSpace(channel.StreamUrl))
            throw new InvalidOperationException("This channel has no stream URL.");

        // The duration must be a positive multiple of 30: 90 passes, while 45 and 0 are rejected.
        if (durationMinutes < 30 || durationMinutes % 30 != 0)
            throw new ArgumentOutOfRangeException(nameof(durationMinutes), "Recording duration must be in 30-minute increments.");

        // Only a running session blocks a new start. A finished entry is simply overwritten when
        // the new session is registered further down.
        lock (Gate) if (Active.TryGetValue(channel.Id, out var existing) && existing.IsRunning)
                throw new InvalidOperationException("This channel is already being recorded.");

        var ffmpeg = FindFfmpeg();
        if (ffmpeg == null)
        {
            var bundledPath = Path.Combine(AppContext.BaseDirectory, "ffmpeg", "ffmpeg.exe");
            throw new FileNotFoundException(
                "FFmpeg could not be found. Expected bundled FFmpeg at: " + bundledPath);
        }

        var settings = RecordingSettings.Load();
        Directory.CreateDirectory(settings.RecordingFolder);

        // The stamp has minute precision only, so two recordings of the same name within one
        // minute rely on UniquePath to avoid clashing.
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HHmm");
        var safeName = SafeFileName(string.IsNullOrWhiteSpace(programmeTitle) ? channel.Name : channel.Name + " - " + programmeTitle);
        var output = UniquePath(Path.Combine(settings.RecordingFolder, safeName + " - " + stamp + ".ts"));
        var seconds = durationMinutes * 60;

        var startInfo = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        // ArgumentList passes each value as its own argument, so a URL or path containing spaces
        // needs no quoting. "-t" caps the length in seconds, "-map 0" keeps all streams, and "-c
        // copy" writes them without re-encoding.
        foreach (var arg in new[]
                 {
                     "-hide_banner", "-loglevel", "warning", "-y",
                     "-i", channel.StreamUrl,
                     "-t", seconds.ToString(CultureInfo.InvariantCulture),
                     "-map", "0",
                     "-c", "copy", output
                 })
            startInfo.ArgumentList.Add(arg);

        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var session = new RecordingSession
        {
            Channel = channel,
            OutputPath = output,
            Started = DateTime.Now,
            PlannedEnd = DateTime.Now.AddMinutes(durationMinutes),
            Process = process
        };

        // Lines at warning level or above are appended to ErrorText. This handler receives nothing
        // until BeginErrorReadLine is called.
        process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
                session.ErrorText += e.Data + Environment.NewLine;
        };

        // The identity check stops a late Exited from an earlier session removing a newer session
        // for the same channel.
        process.Exited += (_, _) =>
        {
            lock (Gate) if (Active.GetValueOrDefault(channel.Id) == session) Active.Remove(channel.Id);
            Changed?.Invoke(null, EventArgs.Empty);
        };

        if (!process.Start())
            throw new InvalidOperationException("FFmpeg could not be started.");

        // Must come after Start, because asynchronous reading needs a running process with
        // redirected stderr.
        process.BeginErrorReadLine();

        // Registration happens only after a successful start, so a launch failure leaves Active
        // unchanged.
        lock (Gate) Active[channel.Id] = session;
        Changed?.Invoke(null, EventArgs.Empty);
        return session;
    }

    /// <summary>
    /// Does nothing for an unknown channel or a process that has already exited. Waiting is capped
    /// at 3 seconds, and the entry is removed even if Kill throws.
    /// </summary>
    public static void Stop(long channelId)
    {
        RecordingSession? session;
        lock (Gate) Active.TryGetValue(channelId, out session);
        if (session == null || session.Process.HasExited) return;

        try
        {
            session.Process.Kill(entireProcessTree: true);
            session.Process.WaitForExit(3000);
        }
        catch { }

        lock (Gate) Active.Remove(channelId);
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with '_' and then trims surrounding
    /// whitespace.
    /// </summary>
    private static string SafeFileName(string value)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            value = value.Replace(c, '_');
        return value.Trim();
    }

    /// <summary>
    /// If "Name.ts" exists, this tries "Name (2).ts", then "Name (3).ts", and so on until it finds
    /// a free path.
    /// </summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        var i = 2;
        while (true)
        {
            var candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
            i++;
        }
    }
}
