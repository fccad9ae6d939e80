/*
 * Shows a browsable list of live channels. On each load it reads channels, category names,
 * now/next guide data and favorite keys from the app database into the fields below. Every filter
 * change rebuilds the visible rows from those caches without querying again. Selecting a row fills
 * the details panel and enables Play, Record and Favorite, which all act on the current selection.
 * The Record button label tracks the recording service's active session for the selected channel
 * and is refreshed through the service's Changed event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Vellario.Core.Models;

namespace Vellario.App.Views;

public partial class LiveTVView : UserControl
{
    /// <summary>
    /// _cats maps category id to display name, _epg is keyed by channel id, and _favorites holds
    /// keys in the form provider:contentType:externalId.
    /// </summary>
    private List<Channel> _all = new();
    private Dictionary<string, string> _cats = new();
    private Dictionary<long, NowNextInfo> _epg = new();
    private HashSet<string> _favorites = new();

    public LiveTVView()
    {
        InitializeComponent();
        // Data is read when the control is loaded, not in the constructor, so the database is only
        // touched once the view is shown.
        Loaded += async (_, _) => await LoadAsync();
        RecordingService.Changed += Recording_Changed;
        // Detaching on unload stops the service's event from keeping a reference to this view.
        Unloaded += (_, _) => RecordingService.Changed -= Recording_Changed;
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        _all = await App.Database.GetChannelsAsync();
        _cats = await App.Database.GetLiveCategoryNamesAsync();
        _epg = await App.Database.GetNowNextAsync(DateTime.UtcNow);
        _favorites = await App.Database.GetFavoriteKeysAsync();

        // The null-id entry means no category filter. Channels with no CategoryId get no entry of
        // their own and appear only under All Channels. Category names fall back to the raw id
        // when _cats has none, and the list is sorted by display name.
        var cats = new List<Cat> { new(null, "All Channels") };
        cats.AddRange(_all.Where(x => x.CategoryId != null).GroupBy(x => x.CategoryId!)
            .Select(g => new Cat(g.Key, _cats.TryGetValue(g.Key, out var c) ? c : g.Key))
            .OrderBy(x => x.Name));
        CategoryList.ItemsSource = cats;
        // Setting the index raises Category_Changed, which already runs Apply before the explicit
        // call below.
        CategoryList.SelectedIndex = 0;
        Apply();
    }

    private void Search_Changed(object s, TextChangedEventArgs e) => Apply();
    private void Category_Changed(object s, SelectionChangedEventArgs e) => Apply();

    private void Apply()
    {
        // Handlers wired in XAML can fire while InitializeComponent is still building elements,
        // before ChannelList exists.
        if (ChannelList is null) return;
        var cat = (CategoryList.SelectedItem as Cat)?.Id;
        var q = SearchBox?.Text?.Trim() ?? "";
        // For example, category "5" with search "news" keeps only channels in category 5 whose
        // name contains "NEWS" in any casing.
        var rows = _all.Where(x => (cat == null || x.CategoryId == cat) &&
                                   (q.Length == 0 || x.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .Select(x => MakeRow(x)).ToList();
        ChannelList.ItemsSource = rows;
        // For example, 40 matches out of 1,200 reads "Showing: 40 of 1,200", and no filter reads
        // "Channels: 1,200".
        CountText.Text = cat != null || q.Length > 0 ? $"Showing: {rows.Count:N0} of {_all.Count:N0}" : $"Channels: {_all.Count:N0}";
    }

    private ChannelRow MakeRow(Channel x)
    {
        _epg.TryGetValue(x.Id, out var nowNext);
        // A null CategoryId is looked up as "", so it shows "Uncategorized" unless _cats has that
        // key. An unknown id is shown as is.
        var label = _cats.TryGetValue(x.CategoryId ?? "", out var c) ? c : x.CategoryId ?? "Uncategorized";
        return new ChannelRow(x, label, Format("Now", nowNext?.Now), Format("Next", nowNext?.Next));
    }

    /// <summary>
    /// The UTC start is converted to local time, giving text like "Now: 7:30 PM  Evening News". A
    /// missing programme gives "Now: No guide data".
    /// </summary>
    private static string Format(string label, EpgProgramme? p) =>
        p is null ? label + ": No guide data" : $"{label}: {p.StartUtc.ToLocalTime():h:mm tt}  {p.Title}";

    private void Channel_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        if (ChannelList.SelectedItem is ChannelRow r)
        {
            SelectedName.Text = r.Name;
            SelectedCategory.Text = r.CategoryName;
            SelectedNow.Text = r.NowText;
            SelectedNext.Text = r.NextText;
            // Play and Record both need a non-blank stream URL.
            PlayButton.IsEnabled = !string.IsNullOrWhiteSpace(r.Channel.StreamUrl);
            RecordButton.IsEnabled = PlayButton.IsEnabled;
            UpdateRecordButton(r.Channel);
            FavoriteButton.IsEnabled = true;
            FavoriteButton.Content = IsFavorite(r.Channel) ? "★  Favorited" : "☆  Favorite";
            SetSelectedLogo(r.LogoUrl);
        }
        else
        {
            SelectedName.Text = "Select a channel";
            SelectedCategory.Text = "";
            SelectedNow.Text = "";
            SelectedNext.Text = "";
            SelectedLogo.Source = null;
            PlayButton.IsEnabled = false;
            RecordButton.IsEnabled = false;
            RecordButton.Content = "●  Record";
            FavoriteButton.IsEnabled = false;
            FavoriteButton.Content = "☆  Favorite";
        }
    }

    private void SetSelectedLogo(string? url)
    {
        // The old logo is cleared first so it does not linger when the new URL is empty, relative
        // or fails.
        SelectedLogo.Source = null;

        // If the BitmapImage constructor throws, the catch below handles it. Failures during a
        // later download arrive through SelectedLogo_ImageFailed instead.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            try
            {
                SelectedLogo.Source = new BitmapImage(uri);
            }
            catch
            {
                SelectedLogo.Source = null;
            }
        }
    }

    private void Channel_DoubleClick(object s, MouseButtonEventArgs e) => PlaySelected();
    private void Play_Click(object s, RoutedEventArgs e) => PlaySelected();

    private void PlaySelected()
    {
        // The stream URL is checked again because a double-click reaches here without going
        // through the button's enabled state.
        if (ChannelList.SelectedItem is ChannelRow r && !string.IsNullOrWhiteSpace(r.Channel.StreamUrl))
            PlayerLauncher.Play(r.Channel, Window.GetWindow(this));
    }

    private void Logo_ImageFailed(object sender, ExceptionRoutedEventArgs e)
    {
        if (sender is Image image)
            image.Source = null;
    }

    private void SelectedLogo_ImageFailed(object sender, ExceptionRoutedEventArgs e)
    {
        SelectedLogo.Source = null;
    }

    private async void Record_Click(object s, RoutedEventArgs e)
    {
        if (!(ChannelList.SelectedItem is ChannelRow r)) return;

        // If the channel is already recording, the button acts as Stop after a yes/no
        // confirmation.
        if (RecordingService.GetActive(r.Channel.Id) is { } existing)
        {
            if (MessageBox.Show($"Stop recording {r.Channel.Name}?", "Lame-O Recording",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                RecordingService.Stop(r.Channel.Id);
            return;
        }

        var dlg = new RecordDurationDialog(r.Channel) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;

        try
        {
            // The current programme's title is passed when guide data exists; otherwise null is
            // passed.
            string? title = _epg.TryGetValue(r.Channel.Id, out var p) ? p.Now?.Title : null;
            var session = RecordingService.Start(r.Channel, dlg.DurationMinutes, title);
            MessageBox.Show($"Recording started.\n\nFile: {session.OutputPath}\nStops at: {session.PlannedEnd:t}",
                "Lame-O Recording", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Lame-O Recording", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        UpdateRecordButton(r.Channel);
    }

    /// <summary>
    /// BeginInvoke moves the update onto the UI thread, whichever thread raises Changed.
    /// </summary>
    private void Recording_Changed(object? s, EventArgs e) => Dispatcher.BeginInvoke(() =>
    {
        if (ChannelList.SelectedItem is ChannelRow r) UpdateRecordButton(r.Channel);
    });

    private void UpdateRecordButton(Channel c)
    {
        var active = RecordingService.GetActive(c.Id);
        RecordButton.Content = active is null ? "●  Record" : $"■  Stop Recording ({active.PlannedEnd:t})";
    }

    /// <summary>
    /// The key format must match the one built in Favorite_Click and the keys returned by
    /// GetFavoriteKeysAsync, with the content type written as its integer value.
    /// </summary>
    private bool IsFavorite(Channel c) => _favorites.Contains($"{c.ProviderId}:{(int)Vellario.Core.Enums.ContentType.Live}:{c.ExternalId}");

    private async void Favorite_Click(object s, RoutedEventArgs e)
    {
        if (ChannelList.SelectedItem is not ChannelRow row) return;
        // The call returns the new favorite state. The local set is updated to match, so
        // IsFavorite stays correct without reloading.
        var on = await App.Database.ToggleFavoriteAsync(row.Channel.ProviderId, Vellario.Core.Enums.ContentType.Live, row.Channel.ExternalId);
        var key = $"{row.Channel.ProviderId}:{(int)Vellario.Core.Enums.ContentType.Live}:{row.Channel.ExternalId}";
        if (on) _favorites.Add(key); else _favorites.Remove(key);
        FavoriteButton.Content = on ? "★  Favorited" : "☆  Favorite";
    }

    private record Cat(string? Id, string Name);
    /// <summary>
    /// Name and LogoUrl pass the channel's values through to the list's bindings.
    /// </summary>
    private record ChannelRow(Channel Channel, string CategoryName, string NowText, string NextText)
    {
        public string Name => Channel.Name;
        public string? LogoUrl => Channel.LogoUrl;
    }
}
