/*
 * Stores recording preferences as indented JSON under local application data. Load falls back to
 * defaults when the file is missing, unreadable or null, and Save creates the settings and
 * recording folders before writing.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Vellario.App;

public sealed class RecordingSettings
{
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Lame-O", "settings.json");

    public static RecordingSettings Load()
    {
        // Any exception while reading or parsing is swallowed, so a corrupt file yields default
        // settings.
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<RecordingSettings>(File.ReadAllText(SettingsPath)) ?? new RecordingSettings();
        }
        catch { }
        return new RecordingSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // Also creates the recording folder, so a newly chosen path exists once saved.
        Directory.CreateDirectory(RecordingFolder);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    public string RecordingFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Lame-O Recordings");

    public int DefaultDurationMinutes { get; set; } = 60;
    public bool UseExternalPlayer { get; set; } = false;
    public string ExternalPlayerPath { get; set; } = "";
}
