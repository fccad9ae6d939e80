/*
 * Lets the user add M3U and Xtream providers and standalone XMLTV guides, and manage the providers
 * already stored. Each import path first fetches and parses the source through a provider service.
 * It then upserts the provider row to get its id, stamps that id onto every imported category,
 * channel, movie or series, and passes the lists to App.Database. Xtream passwords are stored only
 * in protected form, and the Xtream EPG is loaded in a nested try so a guide failure leaves the
 * saved catalog in place. The management section works on the provider selected in ProviderList
 * and reloads the list by id after saves, refreshes and deletes.
 */
using Vellario.Core.Enums;
using Vellario.Core.Models;
using Vellario.Infrastructure.Security;
using Vellario.Providers.Epg;
using Vellario.Providers.M3U;
using Vellario.Providers.Xtream;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Vellario.App.Views;

public partial class ProviderSetupView : UserControl
{
    public ProviderSetupView()
    {
        InitializeComponent();
        // Loaded fires each time the control enters the visual tree, so the provider list is
        // re-read from the database whenever the view is shown again.
        Loaded += async (_, _) => await LoadProvidersAsync();
    }

    /// <summary>
    /// UseShellExecute = true hands the URL to the shell's default browser; on .NET Core,
    /// Process.Start defaults it to false and would try to run the URL as an executable. Any
    /// failure is shown in a message box instead of propagating to the click handler.
    /// </summary>
    private static void OpenWebPage(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (System.Exception ex) { MessageBox.Show("Unable to open the web browser.\n\n" + ex.Message, "Open Web Page", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Both handlers only open a page in the browser and leave the form fields untouched.
    /// </summary>
    private void FreeM3uList_Click(object s, RoutedEventArgs e) => OpenWebPage("https://www.wirelesshack.org/best-free-m3u-playlist-urls.html");
    private void FreeEpgList_Click(object s, RoutedEventArgs e) => OpenWebPage("https://ge.m3uiptv.com/beyond-the-provider-unleashing-custom-epg-sources/");

    private void Browse_Click(object s, RoutedEventArgs e)
    {
        var d = new OpenFileDialog { Filter = "M3U playlists|*.m3u;*.m3u8|All files|*.*" };
        // ShowDialog returns bool?, so comparing with true treats both Cancel (false) and null as
        // no selection.
        if (d.ShowDialog() == true) SourceBox.Text = d.FileName;
    }

    private async void Import_Click(object s, RoutedEventArgs e)
    {
        // The same trimmed text goes to the import service and is stored as the provider's source,
        // so it may be a typed URL or a path chosen in Browse_Click.
        var source = SourceBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(source)) { MessageBox.Show("Enter a URL or select an M3U file."); return; }
        ImportButton.IsEnabled = false;
        StatusText.Text = "Importing playlist...";
        try
        {
            // The playlist is parsed before any database write, so a failed download or parse goes
            // to the catch without creating a provider row.
            var result = await new M3uImportService().ImportAsync(source);
            // The upsert returns the id that every imported row must carry; an empty name falls
            // back to "M3U Provider".
            var providerId = await App.Database.UpsertM3uProviderAsync(string.IsNullOrWhiteSpace(NameBox.Text) ? "M3U Provider" : NameBox.Text.Trim(), source);
            // Parsed categories and channels have no owner until they are stamped here with the
            // provider id.
            foreach (var c in result.Categories) c.ProviderId = providerId;
            foreach (var c in result.Channels) c.ProviderId = providerId;
            await App.Database.SaveM3uAsync(providerId, result.Categories, result.Channels);
            // Runs after the channels are saved so the new channels can be linked to guide data
            // that is already imported.
            await App.Database.AutoMapEpgAsync();
            StatusText.Text = $"Imported {result.Channels.Count:N0} channels in {result.Categories.Count:N0} categories. Open Live TV to browse them.";
        }
        catch (System.Exception ex) { StatusText.Text = "Import failed: " + ex.Message; }
        finally { ImportButton.IsEnabled = true; }
    }

    /// <summary>
    /// Shared validation for Test and Import. It writes its own status message and returns false,
    /// so callers simply return. A trailing slash is stripped from the server, so "server:8080/"
    /// becomes "server:8080". The password is not trimmed, so surrounding spaces count as part of
    /// it.
    /// </summary>
    private bool XtreamFields(out string server, out string user, out string pass)
    {
        server = XtreamServerBox.Text.Trim().TrimEnd('/');
        user = XtreamUserBox.Text.Trim();
        pass = XtreamPasswordBox.Password;
        if (server.Length == 0 || user.Length == 0 || pass.Length == 0) { XtreamStatusText.Text = "Server URL, username and password are required."; return false; }
        return true;
    }

    private async void TestXtream_Click(object s, RoutedEventArgs e)
    {
        if (!XtreamFields(out var server, out var user, out var pass)) return;
        TestXtreamButton.IsEnabled = false; XtreamStatusText.Text = "Testing Xtream login...";
        try
        {
            // Each optional account field has a fallback. For example, ActiveConnections 1 with no
            // MaxConnections shows "1/?". Expiry is converted from UTC to local time and formatted
            // with the short "g" pattern.
            var a = await new XtreamClient().TestAsync(server, user, pass);
            XtreamStatusText.Text = a.Success
                ? $"Login successful. Status: {a.Status ?? "Active"}. Expires: {a.ExpiresUtc?.ToLocalTime().ToString("g") ?? "not supplied"}. Connections: {a.ActiveConnections?.ToString() ?? "?"}/{a.MaxConnections?.ToString() ?? "?"}."
                : a.Message;
        }
        catch (System.Exception ex) { XtreamStatusText.Text = "Login test failed: " + ex.Message; }
        finally { TestXtreamButton.IsEnabled = true; }
    }

    private async void ImportXtream_Click(object s, RoutedEventArgs e)
    {
        if (!XtreamFields(out var server, out var user, out var pass)) return;
        // Both Xtream buttons are disabled so a login test cannot start while an import is
        // running.
        ImportXtreamButton.IsEnabled = false; TestXtreamButton.IsEnabled = false;
        XtreamStatusText.Text = "Importing Xtream Live TV, Movies and Series. Large providers can take a while...";
        try
        {
            // The whole catalog is fetched before anything is written, so a failure here leaves
            // the database unchanged.
            var result = await new XtreamClient().ImportAsync(server, user, pass);
            // Only the protected form reaches the database; the plain pass is still needed below
            // for the EPG request.
            var protectedPassword = new DpapiCredentialProtector().Protect(pass);
            var name = string.IsNullOrWhiteSpace(XtreamNameBox.Text) ? "Xtream Provider" : XtreamNameBox.Text.Trim();
            var id = await App.Database.UpsertXtreamProviderAsync(name, server, user, protectedPassword);
            // All four lists are stamped with the new provider id before the single save call.
            foreach (var c in result.Categories) c.ProviderId = id;
            foreach (var c in result.Channels) c.ProviderId = id;
            foreach (var c in result.Movies) c.ProviderId = id;
            foreach (var c in result.Series) c.ProviderId = id;
            await App.Database.SaveXtreamAsync(id, result.Categories, result.Channels, result.Movies, result.Series);
            XtreamStatusText.Text = "Catalog imported. Loading Xtream EPG...";
            // The catalog is already saved at this point; an EPG error only changes the status
            // message and never reaches the outer catch.
            try
            {
                var epg = await new XmltvService().ImportXtreamAsync(server, user, pass);
                var epgUrl = XmltvService.BuildXtreamUrl(server, user, ""); // stored without the password, which the provider keeps protected
                await App.Database.SaveEpgAsync(id, name + " EPG", epgUrl, epg.Channels, epg.Programmes);
                XtreamStatusText.Text = $"Import complete: {result.Channels.Count:N0} live channels, {result.Movies.Count:N0} movies, {result.Series.Count:N0} series; EPG: {epg.Channels.Count:N0} guide channels / {epg.Programmes.Count:N0} programmes.";
            }
            catch (System.Exception epgEx) { XtreamStatusText.Text = $"Catalog import complete: {result.Channels.Count:N0} live channels, {result.Movies.Count:N0} movies, {result.Series.Count:N0} series. EPG refresh failed (TV still works): {epgEx.Message}"; }
        }
        catch (System.Exception ex) { XtreamStatusText.Text = "Xtream import failed: " + ex.Message; }
        finally { ImportXtreamButton.IsEnabled = true; TestXtreamButton.IsEnabled = true; }
    }

    private void BrowseEpg_Click(object s, RoutedEventArgs e)
    {
        // The filter accepts plain and gzip-named XMLTV files; the first filter pair is the
        // default shown in the dialog.
        var d = new OpenFileDialog { Filter = "XMLTV files|*.xml;*.xml.gz;*.gz|All files|*.*" };
        if (d.ShowDialog() == true) EpgSourceBox.Text = d.FileName;
    }

    private async void ImportEpg_Click(object s, RoutedEventArgs e)
    {
        var source = EpgSourceBox.Text.Trim();
        if (source.Length == 0) { EpgStatusText.Text = "Enter an XMLTV URL or select a file."; return; }
        ImportEpgButton.IsEnabled = false; EpgStatusText.Text = "Importing XMLTV and mapping channels...";
        try
        {
            var result = await new XmltvService().ImportAsync(source);
            // A null provider id saves the guide as a standalone source that is not tied to any
            // provider. The raw source text is stored as its URL.
            await App.Database.SaveEpgAsync(null, string.IsNullOrWhiteSpace(EpgNameBox.Text) ? "External XMLTV" : EpgNameBox.Text.Trim(), source, result.Channels, result.Programmes);
            EpgStatusText.Text = $"EPG ready: {result.Channels.Count:N0} guide channels and {result.Programmes.Count:N0} programmes. Mapping refreshed automatically.";
        }
        catch (System.Exception ex) { EpgStatusText.Text = "EPG import failed: " + ex.Message; }
        finally { ImportEpgButton.IsEnabled = true; }
    }

    // ===================================================================
    //  PROVIDER MANAGEMENT
    // ===================================================================

    private Provider? SelectedProvider => ProviderList.SelectedItem as Provider;

    /// <summary>
    /// After the reload, selectId reselects a provider by Id. If that id is no longer present,
    /// FirstOrDefault yields null and the selection is cleared.
    /// </summary>
    private async Task LoadProvidersAsync(long? selectId = null)
    {
        var providers = await App.Database.GetProvidersAsync();
        ProviderList.ItemsSource = providers;
        // The match is by Id rather than by reference, because GetProvidersAsync supplies new
        // Provider objects on each call.
        if (selectId != null) ProviderList.SelectedItem = providers.FirstOrDefault(p => p.Id == selectId);
    }

    private void ProviderList_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        var p = SelectedProvider;
        // On deselection only the type text is reset; the other manage fields keep their last
        // values.
        if (p == null) { ManageTypeText.Text = "Select a provider"; return; }
        ManageNameBox.Text = p.Name;
        // The empty password box means "keep the stored password" in SaveProvider_Click.
        ManagePasswordBox.Password = ""; // never show / echo stored password

        var isXtream = p.Type == ProviderType.Xtream;
        ManageTypeText.Text = $"{p.Type} provider  •  Last sync: {p.LastSyncUtc?.ToLocalTime().ToString("g") ?? "Never"}";
        ManageSourceLabel.Text = isXtream ? "Server URL" : "M3U URL or file";
        // Xtream providers show BaseUrl and M3U providers show PlaylistUrl; SaveProvider_Click
        // writes the box back to the same property by type.
        ManageSourceBox.Text = isXtream ? p.BaseUrl : (p.PlaylistUrl ?? "");
        var xtreamVis = isXtream ? Visibility.Visible : Visibility.Collapsed;
        ManageUserLabel.Visibility = ManageUserBox.Visibility = xtreamVis;
        ManagePasswordLabel.Visibility = ManagePasswordBox.Visibility = xtreamVis;
        ManageUserBox.Text = p.Username ?? "";
        ManageStatusText.Text = "";
    }

    /// <summary>
    /// Passes the current id so the selection survives the reload.
    /// </summary>
    private async void ReloadProviders_Click(object s, RoutedEventArgs e) => await LoadProvidersAsync(SelectedProvider?.Id);

    private async void SaveProvider_Click(object s, RoutedEventArgs e)
    {
        var p = SelectedProvider;
        if (p == null) { ManageStatusText.Text = "Select a provider first."; return; }
        var name = ManageNameBox.Text.Trim();
        var source = ManageSourceBox.Text.Trim();
        if (name.Length == 0 || source.Length == 0) { ManageStatusText.Text = "Name and source/server are required."; return; }
        // The selected Provider object is edited in place and then written. The later
        // LoadProvidersAsync call replaces it with fresh rows.
        p.Name = name;
        if (p.Type == ProviderType.Xtream)
        {
            p.BaseUrl = source.TrimEnd('/');
            p.Username = ManageUserBox.Text.Trim();
            // An empty box leaves p.Password as stored. Typing a new password replaces it with a
            // freshly protected value.
            if (ManagePasswordBox.Password.Length > 0) // only re-protect if a new one was typed
                p.Password = new DpapiCredentialProtector().Protect(ManagePasswordBox.Password);
        }
        else
        {
            p.PlaylistUrl = source;
        }
        try
        {
            await App.Database.UpdateProviderAsync(p);
            ManageStatusText.Text = "Provider settings saved.";
            // The reload refreshes the list text with the new name and reselects the same
            // provider.
            await LoadProvidersAsync(p.Id);
        }
        catch (System.Exception ex) { ManageStatusText.Text = "Save failed: " + ex.Message; }
    }

    private async void RefreshProvider_Click(object s, RoutedEventArgs e)
    {
        var p = SelectedProvider;
        if (p == null) { ManageStatusText.Text = "Select a provider first."; return; }
        RefreshProviderButton.IsEnabled = false;
        ManageStatusText.Text = "Refreshing " + p.Name + "...";
        try
        {
            // For M3U, the playlist is parsed first, and only then is the old content cleared and
            // the new content saved. A parse failure therefore keeps the previous channels.
            if (p.Type == ProviderType.M3u)
            {
                if (string.IsNullOrWhiteSpace(p.PlaylistUrl)) throw new InvalidOperationException("This M3U provider has no playlist source.");
                var result = await new M3uImportService().ImportAsync(p.PlaylistUrl!);
                await App.Database.ClearProviderContentAsync(p.Id);
                foreach (var c in result.Categories) c.ProviderId = p.Id;
                foreach (var c in result.Channels) c.ProviderId = p.Id;
                await App.Database.SaveM3uAsync(p.Id, result.Categories, result.Channels);
                await App.Database.AutoMapEpgAsync();
                await App.Database.TouchProviderSyncAsync(p.Id);
                ManageStatusText.Text = $"Refresh complete: {result.Channels.Count:N0} channels in {result.Categories.Count:N0} categories.";
            }
            else if (p.Type == ProviderType.Xtream)
            {
                if (string.IsNullOrWhiteSpace(p.BaseUrl) || string.IsNullOrWhiteSpace(p.Username) || string.IsNullOrWhiteSpace(p.Password))
                    throw new InvalidOperationException("Xtream provider credentials are incomplete.");
                // The stored password is unprotected only to make the requests; the plain text is
                // never written back.
                var pass = new DpapiCredentialProtector().Unprotect(p.Password!);
                var result = await new XtreamClient().ImportAsync(p.BaseUrl!, p.Username!, pass);
                foreach (var c in result.Categories) c.ProviderId = p.Id;
                foreach (var c in result.Channels) c.ProviderId = p.Id;
                foreach (var c in result.Movies) c.ProviderId = p.Id;
                foreach (var c in result.Series) c.ProviderId = p.Id;
                await App.Database.SaveXtreamAsync(p.Id, result.Categories, result.Channels, result.Movies, result.Series);
                string epgNote = "";
                try
                {
                    var epg = await new XmltvService().ImportXtreamAsync(p.BaseUrl!, p.Username!, pass);
                    await App.Database.SaveEpgAsync(p.Id, p.Name + " EPG", XmltvService.BuildXtreamUrl(p.BaseUrl!, p.Username!, ""), epg.Channels, epg.Programmes);
                    epgNote = $" EPG: {epg.Programmes.Count:N0} programmes.";
                }
                catch (System.Exception epgEx) { epgNote = " EPG refresh failed (catalog is still usable): " + epgEx.Message; }
                // The sync time is stamped whether the EPG step succeeded or failed, so "Last
                // sync" reflects the catalog refresh.
                await App.Database.TouchProviderSyncAsync(p.Id);
                ManageStatusText.Text = $"Refresh complete: {result.Channels.Count:N0} live, {result.Movies.Count:N0} movies, {result.Series.Count:N0} series.{epgNote}";
            }
            else
            {
                // Other provider types change nothing, but the list is still reloaded below.
                ManageStatusText.Text = "Refresh is not implemented for this provider type yet.";
            }
            await LoadProvidersAsync(p.Id);
        }
        catch (System.Exception ex) { ManageStatusText.Text = "Refresh failed: " + ex.Message; }
        finally { RefreshProviderButton.IsEnabled = true; }
    }

    private async void ClearProvider_Click(object s, RoutedEventArgs e)
    {
        var p = SelectedProvider;
        if (p == null) { ManageStatusText.Text = "Select a provider first."; return; }
        // Any answer other than Yes returns before the database is touched.
        if (MessageBox.Show($"Clear all imported channels, movies, series and provider EPG for '{p.Name}'?\n\nThe provider settings and favorites will be kept. You can use Refresh Provider afterward to download the catalog again.",
            "Clear Imported Content", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // The list is not reloaded here, so the selection and the shown fields stay as they
            // were.
            await App.Database.ClearProviderContentAsync(p.Id);
            ManageStatusText.Text = "Imported content cleared. Provider settings were kept.";
        }
        catch (System.Exception ex) { ManageStatusText.Text = "Clear failed: " + ex.Message; }
    }

    private async void DeleteProvider_Click(object s, RoutedEventArgs e)
    {
        var p = SelectedProvider;
        if (p == null) { ManageStatusText.Text = "Select a provider first."; return; }
        if (MessageBox.Show($"Delete provider '{p.Name}'?\n\nThis permanently removes its imported channels, movies, series, provider EPG, mappings, favorites, playback history and recording references. Other providers are not affected.\n\nThis cannot be undone.",
            "Delete Provider", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            await App.Database.DeleteProviderAsync(p.Id);
            ManageStatusText.Text = "Provider deleted.";
            // The reload passes no id, so nothing is selected afterwards. The fields are then
            // cleared by hand, because the deselection path only resets the type text.
            await LoadProvidersAsync();
            ManageNameBox.Clear(); ManageSourceBox.Clear(); ManageUserBox.Clear(); ManagePasswordBox.Clear();
            ManageTypeText.Text = "Select a provider";
        }
        catch (System.Exception ex) { ManageStatusText.Text = "Delete failed: " + ex.Message; }
    }
}
