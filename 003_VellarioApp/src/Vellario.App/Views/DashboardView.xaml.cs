/*
 * Shows library counts, up to 25 live favourites, and up to 25 channels that have a current
 * programme, fetching all of it from App.Database each time the control loads. Double-clicking an
 * entry in either list hands a channel to PlayerLauncher. Navigation buttons pass their Tag to the
 * owning MainWindow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Vellario.App;
using Vellario.Core.Enums;
using Vellario.Core.Models;

namespace Vellario.App.Views;

public partial class DashboardView : UserControl
{
    private List<FavoriteItem> _favorites = new();
    private List<NowRow> _now = new();

    public DashboardView()
    {
        InitializeComponent();
        // Loaded can fire again when the view is re-attached to the visual tree, and each time it
        // reloads every count and list.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var channels = await App.Database.GetChannelsAsync();
        var movies = await App.Database.GetMoviesAsync();
        var series = await App.Database.GetSeriesAsync();
        _favorites = await App.Database.GetFavoritesAsync();

        ChannelCount.Text = $"{channels.Count:N0}";
        MovieCount.Text = $"{movies.Count:N0}";
        SeriesCount.Text = $"{series.Count:N0}";
        FavoriteCount.Text = $"{_favorites.Count:N0}";

        // Only live favourites are shown, limited to the first 25 in the order they come back from
        // the database.
        FavoritesList.ItemsSource = _favorites.Where(x => x.ContentType == ContentType.Live).Take(25).ToList();

        var nowNext = await App.Database.GetNowNextAsync(DateTime.UtcNow);
        // Channels with no current programme are skipped before Take runs, so up to 25 rows with
        // programmes are kept, in channel order. TimeText shows local short times, such as "20:00
        // – 21:00".
        _now = channels
            .Where(c => nowNext.TryGetValue(c.Id, out var n) && n.Now is not null)
            .Select(c =>
            {
                var n = nowNext[c.Id].Now!;
                return new NowRow(c, n.Title, $"{n.StartUtc.ToLocalTime():t} – {n.EndUtc.ToLocalTime():t}");
            })
            .Take(25)
            .ToList();
        NowList.ItemsSource = _now;
    }

    private void Navigate_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the button has a string Tag and the view is hosted in a MainWindow.
        if (sender is Button { Tag: string tag } && Window.GetWindow(this) is MainWindow w) w.NavigateTo(tag);
    }

    private void Favorite_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FavoritesList.SelectedItem is not FavoriteItem fav || string.IsNullOrWhiteSpace(fav.StreamUrl)) return;
        // Builds a temporary Channel from the favourite's fields, leaving every other property at
        // its default.
        PlayerLauncher.Play(new Channel { Name = fav.Title, StreamUrl = fav.StreamUrl!, LogoUrl = fav.ImageUrl }, Window.GetWindow(this));
    }

    private void Now_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (NowList.SelectedItem is not NowRow row || string.IsNullOrWhiteSpace(row.Channel.StreamUrl)) return;
        PlayerLauncher.Play(row.Channel, Window.GetWindow(this));
    }

    /// <summary>
    /// Row type bound by NowList. It keeps the full Channel so that a double-click can play that
    /// channel directly.
    /// </summary>
    public sealed record NowRow(Channel Channel, string NowTitle, string TimeText);
}
