/*
 * Lists the user's favorites, filtered by a content-type combo box and a title search. LoadAsync
 * pulls the full list from App.Database into _all, and Apply rebuilds the displayed rows from it
 * each time the search text or type changes. Removing a favorite toggles it off in the database
 * and reloads everything. Opening a live or movie item hands a temporary Channel to
 * PlayerLauncher, while series go to MainWindow.OpenSeries.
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
    public partial class FavoritesView : UserControl
    {
        private List<FavoriteItem> _all = new();

        public FavoritesView()
        {
            InitializeComponent();
            Loaded += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            _all = await App.Database.GetFavoritesAsync();

            // These strings must match what Label returns, because Apply filters by comparing the
            // selected text with Label output.
            TypeBox.ItemsSource = new[] { "All", "Live TV", "Movies", "Series" };

            // Sets a default selection only on first load, so a reload keeps the user's chosen
            // type.
            if (TypeBox.SelectedIndex < 0)
                TypeBox.SelectedIndex = 0;

            Apply();
        }

        private void Search_Changed(object s, TextChangedEventArgs e)
        {
            Apply();
        }

        private void Filter_Changed(object s, SelectionChangedEventArgs e)
        {
            Apply();
        }

        private void Apply()
        {
            // Text and selection events can fire before the named elements exist, for example
            // while InitializeComponent runs; those calls do nothing.
            if (FavoriteList == null)
                return;

            var type = TypeBox?.SelectedItem?.ToString() ?? "All";
            var q = SearchBox?.Text?.Trim() ?? "";

            var rows = _all
                .Where(x =>
                    (type == "All" || Label(x.ContentType) == type) &&
                    (q.Length == 0 || x.Title.Contains(q, StringComparison.OrdinalIgnoreCase)))
                .Select(x => new Row(x, $"{Label(x.ContentType)} • {x.Subtitle}"))
                .ToList();

            FavoriteList.ItemsSource = rows;
            CountText.Text = type == "All" && q.Length == 0
                ? $"Favorites: {_all.Count:N0}"
                : $"Showing: {rows.Count:N0} of {_all.Count:N0}";
        }

        private static string Label(ContentType t)
        {
            return t switch
            {
                ContentType.Live => "Live TV",
                ContentType.Movie => "Movies",
                ContentType.Series => "Series",
                _ => t.ToString()
            };
        }

        private async void Remove_Click(object s, RoutedEventArgs e)
        {
            if (s is Button b && b.Tag is Row r)
            {
                // The item is already a favorite, so toggling removes it. The full reload then
                // refreshes both the list and the count.
                await App.Database.ToggleFavoriteAsync(r.Item.ProviderId, r.Item.ContentType, r.Item.ContentId);
                await LoadAsync();
            }
        }

        private void Open_Click(object s, RoutedEventArgs e)
        {
            if (s is Button b && b.Tag is Row r)
                Open(r);
        }

        private void Favorite_DoubleClick(object s, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (FavoriteList.SelectedItem is Row r)
                Open(r);
        }

        private void Open(Row r)
        {
            switch (r.Item.ContentType)
            {
                case ContentType.Live:
                case ContentType.Movie:
                    if (!string.IsNullOrWhiteSpace(r.Item.StreamUrl))
                    {
                        // Builds a throwaway Channel from the favorite's stored fields, because
                        // the player takes a Channel.
                        PlayerLauncher.Play(new Channel
                        {
                            Name = r.Item.Title,
                            StreamUrl = r.Item.StreamUrl,
                            LogoUrl = r.Item.ImageUrl
                        }, Window.GetWindow(this));
                    }

                    break;

                case ContentType.Series:
                    // Opens the series only when the view is hosted inside MainWindow; otherwise
                    // nothing happens.
                    if (Window.GetWindow(this) is MainWindow mw)
                        mw.OpenSeries(r.Item.LocalId);

                    break;
            }
        }

        /// <summary>
        /// Bound to the list and placed in button Tags, this pairs the favorite with its "type •
        /// subtitle" line.
        /// </summary>
        private record Row(FavoriteItem Item, string Detail);
    }
}
