/*
 * Code-behind for a movie browser: on load it fetches movies, favorite keys and category names
 * from App.Database, fills the category picker, then filters the list by category and title text.
 * Toggling a favorite reloads the keys and refilters. Playing a movie passes its stream to
 * PlayerLauncher.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Vellario.Core.Enums;
using Vellario.Core.Models;

namespace Vellario.App.Views;

public partial class MoviesView : UserControl
{
    public MoviesView()
    {
        InitializeComponent();
        // Data is fetched on Loaded rather than in the constructor, so it is fetched again each
        // time the event fires.
        Loaded += async (_, _) => await LoadAsync();
    }

    List<Movie> _all = new();
    Dictionary<string, string> _cats = new();
    HashSet<string> _favorites = new();

    async Task LoadAsync()
    {
        _all = await App.Database.GetMoviesAsync();
        _favorites = await App.Database.GetFavoriteKeysAsync();
        _cats = await App.Database.GetCategoryNamesAsync(ContentType.Movie);
        // The first entry's null Id tells Apply to skip category filtering; other entries come
        // only from movies with a category, named by lookup or by the raw id.
        var cats = new List<Cat> { new(null, "All Movies") };
        cats.AddRange(_all.Where(x => x.CategoryId != null).GroupBy(x => x.CategoryId!).Select(g => new Cat(g.Key, _cats.TryGetValue(g.Key, out var c) ? c : g.Key)).OrderBy(x => x.Name));
        CategoryBox.ItemsSource = cats;
        CategoryBox.SelectedIndex = 0;
        Apply();
    }

    void Search_Changed(object s, TextChangedEventArgs e) => Apply();
    void Filter_Changed(object s, SelectionChangedEventArgs e) => Apply();

    void Apply()
    {
        // Change handlers can run before MovieList is set.
        if (MovieList == null) return;
        var cat = (CategoryBox.SelectedItem as Cat)?.Id;
        var q = SearchBox.Text.Trim();
        // Favorite keys join ProviderId, the numeric ContentType.Movie and ExternalId with colons,
        // and must match the strings from GetFavoriteKeysAsync.
        var rows = _all.Where(x => (cat == null || x.CategoryId == cat) && (q.Length == 0 || x.Title.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .Select(x => new Row(x, _cats.TryGetValue(x.CategoryId ?? "", out var c) ? c : "Uncategorized", _favorites.Contains(x.ProviderId + ":" + (int)ContentType.Movie + ":" + x.ExternalId))).ToList();
        // With a filter, 12 matches out of 1500 reads "Showing: 12 of 1,500".
        MovieList.ItemsSource = rows; CountText.Text = cat != null || q.Length > 0 ? $"Showing: {rows.Count:N0} of {_all.Count:N0}" : $"Movies: {_all.Count:N0}";
    }

    async void Favorite_Click(object s, RoutedEventArgs e)
    {
        if (s is Button b && b.Tag is Row r)
        {
            await App.Database.ToggleFavoriteAsync(r.Movie.ProviderId, ContentType.Movie, r.Movie.ExternalId);
            // The full key set is reread, so stars reflect the database.
            _favorites = await App.Database.GetFavoriteKeysAsync();
            Apply();
        }
    }
    void Movie_DoubleClick(object s, MouseButtonEventArgs e)
    {
        if (MovieList.SelectedItem is Row row) Play(row);
    }

    void Play_Click(object s, RoutedEventArgs e)
    {
        if (s is Button b && b.Tag is Row r) Play(r);
    }
    void Play(Row r)
    {
        // Movies without a stream URL are silently ignored.
        if (string.IsNullOrWhiteSpace(r.Movie.StreamUrl)) return;
        PlayerLauncher.Play(new Channel { Name = r.Movie.Title, StreamUrl = r.Movie.StreamUrl, LogoUrl = r.Movie.PosterUrl }, Window.GetWindow(this));
    }
    
    record Cat(string? Id, string Name);
    /// <summary>
    /// Year 2019 and rating 7 give "2019   Rating 7.0".
    /// </summary>
    record Row(Movie Movie, string Category, bool IsFavorite) { public string FavoriteText => IsFavorite ? "★" : "☆"; public string Details => (Movie.Year?.ToString() ?? "") + (Movie.Rating.HasValue ? $"   Rating {Movie.Rating:0.0}" : ""); }
}
