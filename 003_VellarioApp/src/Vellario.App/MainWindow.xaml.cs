/*
 * Shows one view at a time in MainContent, chosen from a route string carried in each navigation
 * button's Tag. The dashboard loads at construction. OpenSeries skips routing and shows a series
 * view for a given id.
 */
using System.Windows;
using System.Windows.Controls;
using Vellario.Data.Database;
using Vellario.App.Views;

namespace Vellario.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        NavigateTo("Dashboard");
    }

    private void Navigation_Click(object sender, RoutedEventArgs e)
    {
        // Buttons without a string Tag are ignored.
        if (sender is Button button && button.Tag is string view)
            NavigateTo(view);
    }

    public void OpenSeries(long? localId)
        => MainContent.Content = new SeriesView(localId);

    // Navigation is isolated so one failing view does not close the whole window.
    // If a view cannot load, the error is shown here.
    public void NavigateTo(string route)
    {
        try
        {
            // Unknown routes fall back to the live TV view. If a view's constructor throws, the
            // assignment never happens, so the previous content stays visible.
            MainContent.Content = route switch
            {
                "LiveTV"    => new LiveTVView(),
                "Providers" => new ProviderSetupView(),
                "Dashboard" => new DashboardView(),
                "Guide"     => new EpgView(),
                "Movies"    => new MoviesView(),
                "Series"    => new SeriesView(),
                "Favorites" => new FavoritesView(),
                "Search"    => new SearchView(),
                "Settings"  => new SettingsView(),
                _           => new LiveTVView()
            };
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Unable to open {route}.\n\n{ex}", "Lame-O Navigation Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
