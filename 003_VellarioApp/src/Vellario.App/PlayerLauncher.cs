/*
 * Plays a channel's stream in the built-in PlayerWindow or in an external executable, depending on
 * saved settings that are reloaded on every call. ResolvePlayer supplies the external path: the
 * configured file if it exists, otherwise VLC in one of the Program Files folders. Blank stream
 * URLs are ignored, and failures to find or start the player are shown in message boxes.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Vellario.Core.Models;

namespace Vellario.App;

/// <summary>
/// Starts playback, honoring the "use an external player" setting.
/// </summary>
public static class PlayerLauncher
{
    public static void Play(Channel channel, Window? owner = null)
    {
        if (string.IsNullOrWhiteSpace(channel.StreamUrl))
            return;

        var settings = RecordingSettings.Load();

        if (!settings.UseExternalPlayer)
        {
            var player = new PlayerWindow(channel);
            if (owner is not null)
                player.Owner = owner;
            player.Show();
            return;
        }

        var external = ResolvePlayer(settings.ExternalPlayerPath);
        if (external is null)
        {
            MessageBox.Show(
                "The external player could not be found. Open Settings and choose VLC (vlc.exe), "
                + "or switch back to the built-in player.",
                "Lame-O External Player", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // With shell execution off, the URL goes in as a single argument-list entry, so it is
            // passed as one argument rather than spliced into a command line.
            Process.Start(new ProcessStartInfo
            {
                FileName  = external,
                UseShellExecute = false,
                ArgumentList = { channel.StreamUrl },
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Unable to start the external player:\n\n" + ex.Message,
                "Lame-O External Player", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Returns the configured player if it exists, else a common VLC location, else null.</summary>
    public static string? ResolvePlayer(string? configuredPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath) && File.Exists(configuredPath))
            return configuredPath;

        string[] candidates =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "VideoLAN", "VLC", "vlc.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "VideoLAN", "VLC", "vlc.exe"),
        };

        // Checks the ProgramFiles location before the ProgramFilesX86 one and returns null when
        // neither file exists.
        return candidates.FirstOrDefault(File.Exists);
    }
}
