/*
 * Shows the loaded series as a list that can be filtered by category and title search, with
 * favorite toggling and on-demand episode loading. LoadAsync fills three shared caches (all
 * series, favorite keys, category names) and the category picker. Apply rebuilds the visible rows
 * from those caches whenever the search text, the category or the favorites change. Choosing a
 * series enables the episode button, which fetches episodes from the series' provider, saves them
 * and lists them. Double-clicking an episode with a stream URL starts playback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Vellario.Core.Enums;
using Vellario.Core.Models;

namespace Vellario.App.Views
{
    public partial class SeriesView : UserControl
    {
        /// <summary>
        /// Id of a series to select and scroll to once loading finishes; null selects nothing.
        /// </summary>
        private readonly long? _selectId;
        private record Cat(string? Id, string Name);
        private record Row(Series Series, string Category, bool IsFavorite) { public string FavoriteText => IsFavorite ? "★" : "☆"; }
        private record EpRow(Episode Episode) { public string Label => $"S{Episode.SeasonNumber:00}E{Episode.EpisodeNumber:00}  {Episode.Title}"; }

        private List<Series> _all = new();
        /// <summary>
        /// Maps a category id to its display name; an unknown id falls back to the raw id in the
        /// picker and to "Uncategorized" in the rows.
        /// </summary>
        private Dictionary<string, string> _cats = new();
        /// <summary>
        /// Keys have the form "ProviderId:ContentTypeNumber:ExternalId", the same form that Apply
        /// builds to test each series.
        /// </summary>
        private HashSet<string> _favorites = new();

        public SeriesView() : this(null) { }
        public SeriesView(long? selectId)
        {
            _selectId = selectId;
            InitializeComponent();
            // Data is loaded each time the control raises Loaded, not in the constructor.
            Loaded += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            _all = await App.Database.GetSeriesAsync();
            _favorites = await App.Database.GetFavoriteKeysAsync();
            _cats = await App.Database.GetCategoryNamesAsync(ContentType.Series);
            // The null Id means no category filter, and index 0 selects it.
            var cats = new List<Cat> { new(null, "All Series") };
            // Only categories used by at least one series are listed, sorted by display name; id
            // "9" with no known name is listed as "9".
            cats.AddRange(_all.Where(x => x.CategoryId != null).GroupBy(x => x.CategoryId!).Select(g => new Cat(g.Key, _cats.TryGetValue(g.Key, out var n) ? n : g.Key)).OrderBy(x => x.Name));
            CategoryBox.ItemsSource = cats;
            CategoryBox.SelectedIndex = 0;
            // Rows must exist before the preselected series can be searched for among them.
            Apply();
            if (_selectId != null)
            {
                var item = (SeriesList.ItemsSource as IEnumerable<Row>)?.FirstOrDefault(x => x.Series.Id == _selectId.Value);
                if (item != null) { SeriesList.SelectedItem = item; SeriesList.ScrollIntoView(item); }
            }
        }
        private void Search_Changed(object s, TextChangedEventArgs e) => Apply();
        private void Filter_Changed(object s, SelectionChangedEventArgs e) => Apply();
        private void Apply()
        {
            // Handlers can fire while InitializeComponent is still building the controls, before
            // SeriesList is set.
            if (SeriesList is null) return;
            var cat = (CategoryBox.SelectedItem as Cat)?.Id; var q = SearchBox.Text.Trim();
            var rows = _all.Where(x => (cat is null || x.CategoryId == cat) && (q.Length == 0 || x.Title.Contains(q, StringComparison.OrdinalIgnoreCase))).Select(x => new Row(x, _cats.TryGetValue(x.CategoryId ?? "", out var n) ? n : "Uncategorized", _favorites.Contains($"{x.ProviderId}:{(int)ContentType.Series}:{x.ExternalId}"))).ToList();
            // With a filter active the text reads, for example, "Showing: 12 of 1,234"; otherwise
            // it shows only the total.
            SeriesList.ItemsSource = rows; CountText.Text = cat != null || q.Length > 0 ? $"Showing: {rows.Count:N0} of {_all.Count:N0}" : $"Series: {_all.Count:N0}";
        }
        /// <summary>
        /// The whole key set is read again after the toggle so the stars match the database.
        /// </summary>
        private async void Favorite_Click(object s, RoutedEventArgs e) { if (s is Button { Tag: Row r }) { await App.Database.ToggleFavoriteAsync(r.Series.ProviderId, ContentType.Series, r.Series.ExternalId); _favorites = await App.Database.GetFavoriteKeysAsync(); Apply(); } }
        /// <summary>
        /// Clearing the episode list stops the previous series' episodes from showing under the new
        /// title.
        /// </summary>
        private void Series_SelectionChanged(object s, SelectionChangedEventArgs e) { if (SeriesList.SelectedItem is Row r) { SelectedTitle.Text = r.Series.Title; LoadEpisodesButton.IsEnabled = true; EpisodeList.ItemsSource = null; } else { SelectedTitle.Text = "Select a series"; LoadEpisodesButton.IsEnabled = false; } }
        private async void LoadEpisodes_Click(object s, RoutedEventArgs e)
        {
            if (SeriesList.SelectedItem is not Row r) return;
            // Disabling the button blocks overlapping loads; the finally block always restores it.
            LoadEpisodesButton.IsEnabled = false; LoadEpisodesButton.Content = "Loading...";
            try
            {
                var provider = await App.Database.GetProviderAsync(r.Series.ProviderId);
                if (provider?.Type != ProviderType.Xtream) throw new InvalidOperationException("This series is not associated with an Xtream provider.");
                var pass = new Vellario.Infrastructure.Security.DpapiCredentialProtector().Unprotect(provider.Password ?? "");
                var episodes = await new Vellario.Providers.Xtream.XtreamClient().GetEpisodesAsync(provider.BaseUrl, provider.Username ?? "", pass, r.Series.Id, r.Series.ExternalId);
                // Episodes are saved before the selection check, so they are stored even if the
                // user has moved on.
                await App.Database.SaveEpisodesAsync(r.Series.Id, episodes);
                if ((SeriesList.SelectedItem as Row)?.Series.Id != r.Series.Id) return; // another series was chosen meanwhile
                EpisodeList.ItemsSource = episodes.Select(x => new EpRow(x)).ToList();
                if (episodes.Count == 0) MessageBox.Show("The provider returned no episodes for this series.", "Lame-O");
            }
            catch (Exception ex) { MessageBox.Show("Unable to load episodes:\n" + ex.Message, "Lame-O", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { LoadEpisodesButton.Content = "Load Seasons / Episodes"; LoadEpisodesButton.IsEnabled = true; }
        }
        /// <summary>
        /// The player title joins the series title and the label, for example "Show - S01E02
        /// Pilot".
        /// </summary>
        private void Episode_DoubleClick(object s, System.Windows.Input.MouseButtonEventArgs e) { if (EpisodeList.SelectedItem is EpRow r && !string.IsNullOrWhiteSpace(r.Episode.StreamUrl)) PlayerLauncher.Play(new Channel { Name = SelectedTitle.Text + " - " + r.Label, StreamUrl = r.Episode.StreamUrl! }, Window.GetWindow(this)); }
    }
}
