/*
 * Plays one channel's stream in a LibVLC video view and lets the user pause, stop, change volume,
 * go fullscreen and start or stop a background recording of that channel. The constructor creates
 * the LibVLC instance and player, wires the player events and subscribes to
 * RecordingService.Changed. The stream is opened only once the window has loaded. Closing the
 * window unsubscribes and disposes the media, the player and LibVLC. Player events arrive off the
 * UI thread, so every status update goes through Ui.
 */
using System.Windows;
using System.Windows.Input;
using LibVLCSharp.Shared;
using Vellario.Core.Models;

namespace Vellario.App;

public partial class PlayerWindow : Window
{
    private readonly LibVLC _vlc;
    private readonly MediaPlayer _player;
    private readonly Channel _channel;
    private Media? _media;
    private bool _fullscreen;
    private WindowStyle _oldStyle; private WindowState _oldState; private ResizeMode _oldResize;

    public PlayerWindow(Channel ch)
    {
        InitializeComponent();
        _channel = ch;
        // This loads the native LibVLC libraries, and it has to run before the LibVLC instance
        // below is constructed.
        LibVLCSharp.Shared.Core.Initialize();
        _vlc = new LibVLC("--network-caching=1500");    // 1.5s network buffer
        _player = new MediaPlayer(_vlc);
        // Attaching the player to the video control gives it a surface to draw on.
        Video.MediaPlayer = _player;

        TitleText.Text = ch.Name;
        Title = ch.Name + " - Lame-O";
        _player.Volume = 80;

        HookEvents();
        Loaded += PlayerWindow_Loaded;
        Closed += PlayerWindow_Closed;
        // This is a static event, so the handler is removed again in PlayerWindow_Closed to keep
        // the service from holding on to a closed window.
        RecordingService.Changed += Recording_Changed;
        // A recording for this channel may already be running when the window opens, so the button
        // label is set right away.
        UpdateRecordButton();
    }

    // ---- player events (fire on background threads) ----
    private void HookEvents()
    {
        _player.Opening      += (_, _) => SetStatus("Opening stream…");
        _player.Buffering    += (_, e) => SetStatus($"Buffering {e.Cache:0}%");
        // The button label is changed through Ui because this handler runs on a LibVLC thread.
        _player.Playing      += (_, _) => { SetStatus("Playing"); Ui(() => PlayPauseButton.Content = "Pause"); };
        _player.Paused       += (_, _) => { SetStatus("Paused");  Ui(() => PlayPauseButton.Content = "Play"); };
        _player.Stopped      += (_, _) => SetStatus("Stopped");
        _player.EncounteredError += (_, _) => SetStatus("Playback error - the stream could not be played.", error:true);
    }

    private void PlayerWindow_Loaded(object s, RoutedEventArgs e)
    {
        try
        {
            // Throwing here sends a missing URL to the same catch as every other failure, and that
            // catch also handles a malformed URL rejected by new Uri.
            if (string.IsNullOrWhiteSpace(_channel.StreamUrl))
                throw new InvalidOperationException("This channel has no stream URL.");
            _media = new Media(_vlc, new Uri(_channel.StreamUrl));
            if (!_player.Play(_media))
                SetStatus("Playback could not be started.", error:true);
        }
        catch (Exception ex) { SetStatus("Playback error: " + ex.Message, true); }
    }

    private void PlayerWindow_Closed(object? s, EventArgs e)
    {
        // The handler is removed first so that no recording change can update a window that is
        // being torn down.
        RecordingService.Changed -= Recording_Changed;
        // Stop the player but leave recordings running - they keep going in the
        // background until their scheduled end time.
        _player.Stop();
        // Media and player are disposed before the LibVLC instance that created them.
        _media?.Dispose();
        _player.Dispose();
        _vlc.Dispose();
    }

    // ---- controls ----
    private void PlayPause_Click(object s, RoutedEventArgs e)
    {
        // Play with no argument resumes the media that is already loaded.
        if (_player.IsPlaying) _player.Pause(); else _player.Play();
    }
    private void Stop_Click(object s, RoutedEventArgs e) => _player.Stop();
    private void Volume_Changed(object s, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while InitializeComponent sets the slider's initial value, before
        // _player and VolumeText exist.
        if (_player == null) return;
        // The slider value is truncated, so 55.7 becomes volume 55.
        int v = (int)e.NewValue;
        _player.Volume = v;
        if (VolumeText != null) VolumeText.Text = $"{v}%";
    }

    private void Record_Click(object s, RoutedEventArgs e)
    {
        // When this channel is already recording, the button stops the recording after a
        // confirmation. Otherwise it asks for a duration and starts one.
        var existing = RecordingService.GetActive(_channel.Id);
        if (existing != null)
        {
            if (MessageBox.Show("Stop recording " + _channel.Name + "?", "Lame-O Recording",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                RecordingService.Stop(_channel.Id);
            return;
        }

        var picker = new RecordDurationDialog(_channel) { Owner = this };
        // This is true only when the dialog's Start button accepted a duration. Cancelling or
        // closing the dialog records nothing.
        if (picker.ShowDialog() != true)
            return;

        try
        {
            var session = RecordingService.Start(_channel, picker.DurationMinutes);
            MessageBox.Show($"Recording started.\n\nFile: {session.OutputPath}\nStops at: {session.PlannedEnd:t}",
                "Lame-O Recording", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Lame-O Recording", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // The label is refreshed whether Start succeeded or threw.
        UpdateRecordButton();
    }

    /// <summary>
    /// Changed may be raised on any thread, so the update is marshalled.
    /// </summary>
    private void Recording_Changed(object? s, EventArgs e) => Ui(UpdateRecordButton);

    private void UpdateRecordButton()
    {
        if (RecordButton == null) return;
        var active = RecordingService.GetActive(_channel.Id);
        RecordButton.Content = active is null
            ? "● Record"
            : $"■ Stop Rec ({active.PlannedEnd:t})";
    }

    private void Fullscreen_Click(object s, RoutedEventArgs e) => ToggleFullscreen();
    private void Window_KeyDown(object s, KeyEventArgs e)
    {
        if (e.Key == Key.F11) { ToggleFullscreen(); e.Handled = true; }
        else if (e.Key == Key.Escape && _fullscreen) { ToggleFullscreen(); e.Handled = true; }
        else if (e.Key == Key.Space) { PlayPause_Click(s, new RoutedEventArgs()); e.Handled = true; }
    }
    private void ToggleFullscreen()
    {
        if (!_fullscreen)
        {
            // The current style, state and resize mode are saved so that leaving fullscreen
            // restores the window exactly.
            _oldStyle = WindowStyle; _oldState = WindowState; _oldResize = ResizeMode;
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; WindowState = WindowState.Maximized;
            ControlsPanel.Visibility = Visibility.Collapsed;                 // hide controls
            _fullscreen = true;
        }
        else
        {
            WindowStyle = _oldStyle; ResizeMode = _oldResize; WindowState = _oldState;
            ControlsPanel.Visibility = Visibility.Visible;
            _fullscreen = false;
        }
    }

    // ---- helpers ----
    private void SetStatus(string text, bool error = false)
    {
        Ui(() =>
        {
            StatusText.Text = text;
            // The hint tooltip appears only for errors and is cleared on normal status text.
            StatusText.ToolTip = error ? "Try another channel or verify the stream URL/network connection." : null;
        });
    }
    /// <summary>
    /// On the UI thread the action runs inline. Otherwise BeginInvoke queues it without blocking
    /// the calling LibVLC thread.
    /// </summary>
    private void Ui(Action a) { if (Dispatcher.CheckAccess()) a(); else Dispatcher.BeginInvoke(a); }
}
