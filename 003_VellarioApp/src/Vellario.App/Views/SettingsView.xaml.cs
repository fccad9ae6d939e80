/*
 * Loads saved recording settings into the form when the view loads, lets the user change the
 * folder, the default duration and the built-in or external player, and writes them back through
 * RecordingSettings when Save is clicked. LoadSettings fills the controls and the click handlers
 * change only the controls, so nothing is stored until Save_Click validates the form and builds a
 * new RecordingSettings. Save_Click checks the external player through
 * PlayerLauncher.ResolvePlayer, and FindVlc_Click fills the player path with the same method.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace Vellario.App.Views;

public partial class SettingsView
{
    public SettingsView()
    {
        InitializeComponent();
        // Settings are read again each time Loaded fires, which replaces any unsaved edits in the
        // form.
        Loaded += (_, _) => LoadSettings();
    }

    private void LoadSettings()
    {
        var settings = RecordingSettings.Load();
        FolderBox.Text = settings.RecordingFolder;
        BuiltInRadio.IsChecked = !settings.UseExternalPlayer;
        ExternalRadio.IsChecked = settings.UseExternalPlayer;
        PlayerPathBox.Text = settings.ExternalPlayerPath;

        // Offers 16 choices in 30-minute steps, from 30 to 480 minutes.
        var durations = Enumerable.Range(1, 16)
                                  .Select(i => new DurationChoice(i * 30, Format(i * 30)))
                                  .ToList();
        DurationBox.ItemsSource = durations;
        // A saved duration that is not one of those steps falls back to 60. For example, 45
        // selects "1 hour".
        DurationBox.SelectedValue = durations.Any(x => x.Minutes == settings.DefaultDurationMinutes)
            ? settings.DefaultDurationMinutes
            : 60;

        var ffmpeg = RecordingService.FindFfmpeg();
        FfmpegText.Text = ffmpeg is null
            ? "FFmpeg: Not found. Put ffmpeg.exe beside Lame-O.exe or add FFmpeg to PATH before recording."
            : "FFmpeg: " + ffmpeg;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose Lame-O recording folder",
            InitialDirectory = Directory.Exists(FolderBox.Text) ? FolderBox.Text : null
        };
        if (dialog.ShowDialog() == true)
            FolderBox.Text = dialog.FolderName;
    }

    private void BrowsePlayer_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose external media player",
            Filter = "Applications (*.exe)|*.exe|All files (*.*)|*.*",
            CheckFileExists = true
        };
        // The dialog starts in the current player's folder only if the text box holds the path of
        // an existing file.
        if (File.Exists(PlayerPathBox.Text))
            dialog.InitialDirectory = Path.GetDirectoryName(PlayerPathBox.Text);
        if (dialog.ShowDialog() == true)
        {
            PlayerPathBox.Text = dialog.FileName;
            // Choosing a file also switches the form to the external player.
            ExternalRadio.IsChecked = true;
        }
    }

    private void FindVlc_Click(object sender, RoutedEventArgs e)
    {
        var vlc = PlayerLauncher.ResolvePlayer(null);
        // If ResolvePlayer returns null, the path box and radio buttons are left unchanged.
        if (vlc is null)
        {
            MessageBox.Show("VLC was not found in the standard Program Files locations. Use Browse to select vlc.exe.", "Lame-O", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        PlayerPathBox.Text = vlc;
        ExternalRadio.IsChecked = true;
        StatusText.Text = "VLC found: " + vlc;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = FolderBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(folder)) throw new InvalidOperationException("Choose a recording folder.");
            // This creates the folder if it does not exist. An invalid path throws here, so
            // nothing is saved.
            Directory.CreateDirectory(folder);

            var useExternal = ExternalRadio.IsChecked == true;
            var player = PlayerPathBox.Text.Trim();
            // The player path is checked only when the external player is selected, but it is
            // saved in either case.
            if (useExternal && PlayerLauncher.ResolvePlayer(player) is null)
                throw new InvalidOperationException("Choose a valid external player executable, such as vlc.exe.");

            var settings = new RecordingSettings
            {
                RecordingFolder = folder,
                DefaultDurationMinutes = DurationBox.SelectedValue is int m ? m : 60,
                UseExternalPlayer = useExternal,
                ExternalPlayerPath = player
            };
            settings.Save();
            StatusText.Text = "Settings saved.";
        }
        catch (Exception ex)
        {
            // Every validation or I/O failure ends here, and the status text keeps its previous
            // message.
            MessageBox.Show(ex.Message, "Lame-O Settings", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// For example, 30 gives "30 minutes", 60 gives "1 hour", 90 gives "1½ hours" and 120 gives "2
    /// hours".
    /// </summary>
    private static string Format(int m) => m >= 60
        ? (m % 60 == 0 ? $"{m / 60} hour{(m == 60 ? "" : "s")}" : $"{m / 60}½ hours")
        : $"{m} minutes";

    private record DurationChoice(int Minutes, string Label);
}
