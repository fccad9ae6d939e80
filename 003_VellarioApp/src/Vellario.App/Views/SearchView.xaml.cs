/*
 * Builds one searchable list from the database's providers, channels, movies and series, then
 * filters it as the search text changes. LoadAsync fills the provider-name map and favorite-key
 * set first, because row building reads both through Provider and Fav. Apply then binds up to 100
 * unfiltered or 500 matching rows. Opening a row plays its stream or passes a series to the main
 * window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Vellario.Core.Enums;
using Vellario.Core.Models;
using Vellario.Data;

namespace Vellario.App.Views;

public partial class SearchView : UserControl
{
    /// <summary>
    /// One row per channel, movie or series; series rows carry no StreamUrl and are opened by
    /// LocalId instead.
    /// </summary>
    public sealed record SearchRow(ContentType Type,long ProviderId,string? ExternalId,long LocalId,string Title,string? ImageUrl,string? StreamUrl,string Detail,bool IsFavorite)
    {
        public string TypeLabel => Type switch {ContentType.Live=>"Live TV",ContentType.Movie=>"Movie",ContentType.Series=>"Series",_=>Type.ToString()};
        public string FavoriteText => IsFavorite ? "★" : "☆";
    }
    /// <summary>
    /// Favorite keys are strings of the form provider:typeNumber:externalId, matched by Fav.
    /// </summary>
    List<SearchRow> _all = []; HashSet<string> _favorites = []; Dictionary<long,string> _providers = [];
    public SearchView(){InitializeComponent();Loaded += async (_,_) => await LoadAsync();}
    async Task LoadAsync()
    {
        var providers=await App.Database.GetProvidersAsync(); _providers=providers.ToDictionary(x=>x.Id,x=>x.Name);
        _favorites=await App.Database.GetFavoriteKeysAsync(); var rows=new List<SearchRow>();
        foreach(var c in await App.Database.GetChannelsAsync()) rows.Add(new(ContentType.Live,c.ProviderId,c.ExternalId,c.Id,c.Name,c.LogoUrl,c.StreamUrl,Provider(c.ProviderId)+" • Live channel",Fav(c.ProviderId,ContentType.Live,c.ExternalId)));
        // Detail joins provider name, year and genre, e.g. year 2010 and genre Drama give "Name •
        // 2010 • Drama"; a blank genre or missing year is dropped.
        foreach(var m in await App.Database.GetMoviesAsync()) rows.Add(new(ContentType.Movie,m.ProviderId,m.ExternalId,m.Id,m.Title,m.PosterUrl,m.StreamUrl,Provider(m.ProviderId)+(m.Year.HasValue?$" • {m.Year}":"") + (!string.IsNullOrWhiteSpace(m.Genre)?" • "+m.Genre:""),Fav(m.ProviderId,ContentType.Movie,m.ExternalId)));
        foreach(var s in await App.Database.GetSeriesAsync()) rows.Add(new(ContentType.Series,s.ProviderId,s.ExternalId,s.Id,s.Title,s.PosterUrl,null,Provider(s.ProviderId)+(s.Year.HasValue?$" • {s.Year}":"") + (!string.IsNullOrWhiteSpace(s.Genre)?" • "+s.Genre:""),Fav(s.ProviderId,ContentType.Series,s.ExternalId)));
        _all=rows; Apply(); SearchBox.Focus();
    }
    /// <summary>
    /// Unknown provider ids fall back to the label "Provider".
    /// </summary>
    string Provider(long id)=>_providers.TryGetValue(id,out var n)?n:"Provider";
    /// <summary>
    /// Provider 3 with external id 42 gives "3:N:42", where N is the enum's integer value; a null
    /// id leaves the last part empty.
    /// </summary>
    bool Fav(long p,ContentType t,string? id)=>_favorites.Contains($"{p}:{(int)t}:{id}");
    private void Search_Changed(object s,TextChangedEventArgs e)=>Apply();
    /// <summary>
    /// Matching is a case-insensitive substring test on Title or Detail, so a provider name, year
    /// or genre also finds rows.
    /// </summary>
    void Apply(){if(ResultsList==null)return;var q=SearchBox.Text.Trim();var results=q.Length==0?_all.Take(100).ToList():_all.Where(x=>x.Title.Contains(q,StringComparison.OrdinalIgnoreCase)||x.Detail.Contains(q,StringComparison.OrdinalIgnoreCase)).Take(500).ToList();ResultsList.ItemsSource=results;CountText.Text=q.Length==0?$"{_all.Count:N0} items — type to search":$"Results: {results.Count:N0}";}
    /// <summary>
    /// Rows are immutable records, so the whole list is rebuilt to refresh the star.
    /// </summary>
    async void Favorite_Click(object s,RoutedEventArgs e){if(s is Button b&&b.Tag is SearchRow r){await App.Database.ToggleFavoriteAsync(r.ProviderId,r.Type,r.ExternalId);_favorites=await App.Database.GetFavoriteKeysAsync();await LoadAsync();}}
    void Open_Click(object s,RoutedEventArgs e){if(s is Button b&&b.Tag is SearchRow r)Open(r);}    private void Result_DoubleClick(object s,MouseButtonEventArgs e){if(ResultsList.SelectedItem is SearchRow r)Open(r);}
    /// <summary>
    /// Live or movie rows with a blank URL do nothing; series open only when the host window is a
    /// MainWindow.
    /// </summary>
    void Open(SearchRow r){if(r.Type is ContentType.Live or ContentType.Movie){if(!string.IsNullOrWhiteSpace(r.StreamUrl))PlayerLauncher.Play(new Channel{Name=r.Title,StreamUrl=r.StreamUrl!,LogoUrl=r.ImageUrl},Window.GetWindow(this));}else if(r.Type==ContentType.Series && Window.GetWindow(this) is MainWindow m)m.OpenSeries(r.LocalId);}
}
