/*
 * These tests run RecordingService and RecordingSettings against a real FFmpeg. The constructor
 * runs before each test. It points XDG_DATA_HOME at the test's own folder and makes sure an ffmpeg
 * sits at the bundled path, linking the one found on PATH if needed. It then saves settings whose
 * recording folder is inside that folder. The tests record a short generated stream, stop a
 * recording that would otherwise block forever, check what Start refuses, and save and reload the
 * settings.
 */
using System.Diagnostics;
using Vellario.App;
using Vellario.Core.Models;

namespace Vellario.Tests;

/// <summary>RecordingService and RecordingSettings, run for real with Debian's FFmpeg, linked where FindFfmpeg looks first.
/// Settings go to a folder of the test's own (LocalApplicationData follows XDG_DATA_HOME on Linux).</summary>
public class RecordingTests
{
    private static readonly string Bundled = Path.Combine(AppContext.BaseDirectory, "ffmpeg", "ffmpeg.exe");
    private readonly string _folder = Directory.CreateTempSubdirectory("recording-").FullName;

    public RecordingTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
        if (!File.Exists(Bundled))
        {
            // Takes the first PATH folder holding an ffmpeg. First throws when there is none.
            var ffmpeg = Environment.GetEnvironmentVariable("PATH")!.Split(':').Select(d => Path.Combine(d, "ffmpeg")).First(File.Exists);
            Directory.CreateDirectory(Path.GetDirectoryName(Bundled)!);
            // The link is only made when missing. The refusal test deletes it, and the next
            // constructor makes it again.
            File.CreateSymbolicLink(Bundled, ffmpeg);
        }
        new RecordingSettings { RecordingFolder = Path.Combine(_folder, "Recordings") }.Save();
    }

    [Fact]
    public void Record_copies_the_stream_into_the_recording_folder()
    {
        var stream = Path.Combine(_folder, "stream.ts");
        // Generates a 2-second 160×120 MPEG-2 test pattern in an MPEG-TS file, which then serves
        // as the channel's stream.
        Run(Bundled, $"-loglevel error -f lavfi -i testsrc=duration=2:size=160x120:rate=10 -c:v mpeg2video -f mpegts {stream}");
        var changed = 0;
        // Interlocked makes the count safe if the event is raised from another thread.
        RecordingService.Changed += (_, _) => Interlocked.Increment(ref changed);
        var channel = new Channel { Id = 1, Name = "News One", StreamUrl = stream };

        // The input ends after 2 seconds, so FFmpeg exits long before the 30 minutes and
        // WaitForExit returns.
        var session = RecordingService.Start(channel, 30, "Morning News");
        session.Process.WaitForExit();

        var recordings = Path.Combine(_folder, "Recordings");
        Assert.Equal(recordings, Path.GetDirectoryName(session.OutputPath));
        Assert.Matches(@"^News One - Morning News - \d{4}-\d\d-\d\d \d{4}\.ts$", Path.GetFileName(session.OutputPath));
        Assert.True(new FileInfo(session.OutputPath).Length > 10_000, session.ErrorText);
        Assert.True(changed >= 1);
        // Once the process has ended, the channel has no active session.
        Assert.Null(RecordingService.GetActive(1));

        // The same name in the same minute: make sure both minutes the next start may fall in are taken.
        foreach (var at in new[] { DateTime.Now, DateTime.Now.AddMinutes(1) })
        {
            var taken = Path.Combine(recordings, $"News One - Morning News - {at:yyyy-MM-dd HHmm}.ts");
            if (!File.Exists(taken)) File.WriteAllText(taken, "");
        }
        var second = RecordingService.Start(channel, 30, "Morning News");
        second.Process.WaitForExit();
        Assert.EndsWith(" (2).ts", second.OutputPath);
    }

    [Fact]
    public void Stop_ends_a_recording_that_is_still_running()
    {
        var fifo = Path.Combine(_folder, "live.ts");
        // A named pipe that no one writes to, so FFmpeg blocks reading it and keeps running until
        // Stop.
        Run("mkfifo", fifo);
        var channel = new Channel { Id = 2, Name = "Live", StreamUrl = fifo };

        var session = RecordingService.Start(channel, 480);
        Assert.Same(session, RecordingService.GetActive(2));
        // A second Start for a channel that is already recording throws.
        Assert.Throws<InvalidOperationException>(() => RecordingService.Start(channel, 30));

        RecordingService.Stop(2);
        // Checked right after Stop, so Stop doesn't return before the process has exited.
        Assert.True(session.Process.HasExited);
        Assert.Null(RecordingService.GetActive(2));
    }

    [Fact]
    public void Start_refuses_what_it_cannot_record()
    {
        var channel = new Channel { Id = 3, Name = "Three", StreamUrl = "http://streams.test/3.ts" };
        // A channel without a StreamUrl is refused even with a valid duration. Here 45 and 0
        // minutes are out of range, while 30 and 480 are accepted in the other tests.
        Assert.Throws<InvalidOperationException>(() => RecordingService.Start(new Channel { Id = 3, Name = "Three" }, 30));
        Assert.Throws<ArgumentOutOfRangeException>(() => RecordingService.Start(channel, 45));
        Assert.Throws<ArgumentOutOfRangeException>(() => RecordingService.Start(channel, 0));

        File.Delete(Bundled);
        // With the bundled ffmpeg gone, Start throws, and the message names that bundled path.
        var missing = Assert.Throws<FileNotFoundException>(() => RecordingService.Start(channel, 30));
        Assert.Contains(Bundled, missing.Message);
        Assert.Null(RecordingService.GetActive(3));
    }

    [Fact]
    public void Settings_are_saved_and_read_back_or_default()
    {
        var folder = Path.Combine(_folder, "Elsewhere");
        new RecordingSettings { RecordingFolder = folder, DefaultDurationMinutes = 90, UseExternalPlayer = true, ExternalPlayerPath = "/opt/vlc" }.Save();

        // Either Save or Load creates the recording folder, as the Directory.Exists check
        // requires.
        var loaded = RecordingSettings.Load();
        Assert.Equal((folder, 90, true, "/opt/vlc"), (loaded.RecordingFolder, loaded.DefaultDurationMinutes, loaded.UseExternalPlayer, loaded.ExternalPlayerPath));
        Assert.True(Directory.Exists(folder));

        // The settings file sits in Lame-O under the data folder. A file that isn't JSON makes
        // Load return defaults: 60 minutes, no external player, an empty player path and a folder
        // ending in "Lame-O Recordings".
        File.WriteAllText(Path.Combine(_folder, "Lame-O", "settings.json"), "{ not json");
        var defaults = RecordingSettings.Load();
        Assert.Equal((60, false, ""), (defaults.DefaultDurationMinutes, defaults.UseExternalPlayer, defaults.ExternalPlayerPath));
        Assert.EndsWith("Lame-O Recordings", defaults.RecordingFolder);
    }

    private static void Run(string file, string arguments)
    {
        using var process = Process.Start(file, arguments);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}
