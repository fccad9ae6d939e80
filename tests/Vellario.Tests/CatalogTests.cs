/*
 * These tests drive VellarioDatabase through the same call sequences the program's screens run:
 * starting twice, toggling favorites, editing and refreshing a provider, and deleting one. Each
 * test gets its own TestCatalog, a fresh database in a folder of its own, so no rows carry over
 * between tests. ImportPlaylistAsync is shared with the EPG and M3U tests. It parses the playlist
 * first, then upserts the provider and stamps its id on every category and channel before saving.
 * AutoMapEpgAsync comes last so the new channels get linked to any guide already stored. FillAsync
 * gives one provider a row in every table it owns, for the delete test.
 */
using Vellario.Core.Enums;
using Vellario.Core.Models;
using Vellario.Data.Database;
using Vellario.Providers.M3U;

namespace Vellario.Tests;

/// <summary>The start, favorites and provider management, through the calls their screens make.</summary>
public class CatalogTests
{
    /// <summary>
    /// One channel with tvg-id "one.tv" in group "News", so it can be matched to the guide channel
    /// "one.tv" that the provider test saves.
    /// </summary>
    private const string Playlist = "#EXTM3U\n#EXTINF:-1 tvg-id=\"one.tv\" group-title=\"News\",News One\nhttp://streams.test/1.ts\n";

    [Fact]
    public async Task Start_creates_a_catalog_and_a_second_start_keeps_it()
    {
        var catalog = await TestCatalog.CreateAsync();
        var db = catalog.Database;
        var id = await db.UpsertM3uProviderAsync("M3U Provider", "list.m3u");
        await db.SaveM3uAsync(id, [new Category { ExternalId = "c1", Name = "News" }],
            [new Channel { ExternalId = "e1", Name = "News One", CategoryId = "c1", StreamUrl = "http://streams.test/1.ts" }]);

        // A second instance on the same file, initialized again, stands for a restart. Everything
        // asserted below is read through it, so the rows must have been written to disk and must
        // survive a second InitializeAsync.
        var again = new VellarioDatabase(db.DatabasePath);
        await again.InitializeAsync();

        var channel = Assert.Single(await again.GetChannelsAsync());
        Assert.Equal(("News One", id, "c1"), (channel.Name, channel.ProviderId, channel.CategoryId));
        Assert.Equal("News", (await again.GetLiveCategoryNamesAsync())["c1"]);
        // The provider type is stored and read back, not only the content.
        Assert.Equal(ProviderType.M3u, (await again.GetProviderAsync(id))!.Type);
    }

    [Fact]
    public async Task Favorites_toggle_and_list_only_what_still_exists()
    {
        var catalog = await TestCatalog.CreateAsync();
        var db = catalog.Database;
        var m3u = await ImportPlaylistAsync(db, "Playlist", catalog.WriteFile("list.m3u", Playlist));
        var channel = Assert.Single(await db.GetChannelsAsync());
        var vod = await db.UpsertXtreamProviderAsync("VOD", "http://vod.test", "user", "secret");
        await db.SaveXtreamAsync(vod, [], [], [new Movie { ExternalId = "m7", Title = "The Movie", StreamUrl = "http://vod.test/movie/7.mp4" }], []);

        // ToggleFavoriteAsync returns true when it adds a favorite and false when it removes one,
        // as the second toggle below shows.
        Assert.True(await db.ToggleFavoriteAsync(m3u, ContentType.Live, channel.ExternalId));
        Assert.True(await db.ToggleFavoriteAsync(vod, ContentType.Movie, "m7"));
        // Keys read "{providerId}:{content type number}:{externalId}", with Live as 0 and Movie as
        // 1. For example, movie "m7" of provider 2 gives "2:1:m7". Order() sorts the keys so the
        // assertion doesn't depend on the order the database returns.
        Assert.Equal([$"{m3u}:0:{channel.ExternalId}", $"{vod}:1:m7"], (await db.GetFavoriteKeysAsync()).Order());
        var favorites = await db.GetFavoritesAsync();
        var live = Assert.Single(favorites, f => f.ContentType == ContentType.Live);
        // Subtitle carries the provider's name, and LocalId carries the row id of the channel or
        // movie the favorite points at.
        Assert.Equal(("News One", "http://streams.test/1.ts", "Playlist", channel.Id), (live.Title, live.StreamUrl, live.Subtitle, live.LocalId));
        var movie = Assert.Single(favorites, f => f.ContentType == ContentType.Movie);
        Assert.Equal(("The Movie", "VOD", (await db.GetMoviesAsync()).Single().Id), (movie.Title, movie.Subtitle, movie.LocalId));

        Assert.False(await db.ToggleFavoriteAsync(m3u, ContentType.Live, channel.ExternalId));
        Assert.Equal([$"{vod}:1:m7"], await db.GetFavoriteKeysAsync());

        // Clearing the content keeps the favorite key, but GetFavoritesAsync lists only favorites
        // whose item still exists, so it comes back empty. The provider test shows a refresh
        // bringing such a favorite back.
        await db.ClearProviderContentAsync(vod);
        Assert.Single(await db.GetFavoriteKeysAsync());
        Assert.Empty(await db.GetFavoritesAsync());
    }

    [Fact]
    public async Task Providers_are_edited_refreshed_and_cleared_keeping_favorites_and_guide()
    {
        var catalog = await TestCatalog.CreateAsync();
        var db = catalog.Database;
        var now = DateTime.UtcNow;
        // A null provider id saves a guide that belongs to no provider. Its programme runs from
        // one hour before now to one hour after, so it is current at the now used in the checks.
        await db.SaveEpgAsync(null, "External XMLTV", "guide.xml", [new EpgChannel { ExternalId = "one.tv", DisplayName = "News One" }],
            [new EpgProgramme { ChannelExternalId = "one.tv", Title = "Bulletin", StartUtc = now.AddHours(-1), EndUtc = now.AddHours(1) }]);
        var id = await ImportPlaylistAsync(db, "Playlist", catalog.WriteFile("list.m3u", Playlist));
        var first = Assert.Single(await db.GetChannelsAsync());
        // The guide was saved before the playlist, and the import's AutoMapEpgAsync links the
        // channel to it through tvg-id "one.tv".
        Assert.Equal("Bulletin", (await db.GetNowNextAsync(now))[first.Id].Now?.Title);
        await db.ToggleFavoriteAsync(id, ContentType.Live, first.ExternalId);

        var p = Assert.Single(await db.GetProvidersAsync());
        p.Name = "Renamed";
        // The new source repeats the first channel and adds "Two", which has no tvg-id.
        var source = catalog.WriteFile("new.m3u", Playlist + "#EXTINF:-1,Two\nhttp://streams.test/2.ts\n");
        p.PlaylistUrl = source;
        await db.UpdateProviderAsync(p);
        p = Assert.Single(await db.GetProvidersAsync());
        Assert.Equal(("Renamed", source), (p.Name, p.PlaylistUrl));
        // Kept so the check after the refresh can show TouchProviderSyncAsync moved LastSyncUtc
        // forward.
        var synced = p.LastSyncUtc;

        // Refresh Provider (M3U), in the screen's order.
        var result = await new M3uImportService().ImportAsync(p.PlaylistUrl!);
        // In this order, an exception from ImportAsync is thrown before anything is cleared.
        // Clearing also removes the old channels with their mappings, so AutoMapEpgAsync must run
        // again after the save.
        await db.ClearProviderContentAsync(p.Id);
        foreach (var c in result.Categories) c.ProviderId = p.Id;
        foreach (var c in result.Channels) c.ProviderId = p.Id;
        await db.SaveM3uAsync(p.Id, result.Categories, result.Channels);
        await db.AutoMapEpgAsync();
        await db.TouchProviderSyncAsync(p.Id);

        var channels = await db.GetChannelsAsync();
        Assert.Equal(["News One", "Two"], channels.Select(c => c.Name));
        // The guide saved without a provider outlives the clear, and it maps to the re-created
        // channel.
        Assert.Equal("Bulletin", (await db.GetNowNextAsync(now))[channels[0].Id].Now?.Title);
        Assert.True((await db.GetProviderAsync(id))!.LastSyncUtc > synced);
        Assert.Equal("News One", Assert.Single(await db.GetFavoritesAsync()).Title);

        // Clearing leaves the provider row and the favorite key but removes channels and
        // categories.
        await db.ClearProviderContentAsync(id);
        Assert.Empty(await db.GetChannelsAsync());
        Assert.Empty(await db.GetLiveCategoryNamesAsync());
        Assert.Single(await db.GetProvidersAsync());
        Assert.Single(await db.GetFavoriteKeysAsync());
    }

    [Fact]
    public async Task Deleting_a_provider_removes_all_of_it_and_nothing_else()
    {
        var catalog = await TestCatalog.CreateAsync();
        var db = catalog.Database;
        var gone = await FillAsync(db, "Gone");
        var kept = await FillAsync(db, "Kept");
        // Each of these ten tables gets exactly one row per provider from FillAsync, so there are
        // two before the delete. Exactly one afterwards shows the delete took only the deleted
        // provider's rows.
        string[] tables = ["categories", "channels", "movies", "series", "episodes", "favorites",
            "epg_sources", "epg_channels", "epg_programmes", "channel_epg_mapping"];
        Assert.All(tables, t => Assert.Equal(2, catalog.Count(t)));

        await db.DeleteProviderAsync(gone);

        Assert.All(tables, t => Assert.Equal(1, catalog.Count(t)));
        Assert.Equal(kept, Assert.Single(await db.GetProvidersAsync()).Id);
        Assert.Equal("Kept", Assert.Single(await db.GetFavoritesAsync()).Subtitle);
        // Only the kept provider's channel is left, and its guide mapping still gives a current
        // programme.
        Assert.NotNull(Assert.Single((await db.GetNowNextAsync(DateTime.UtcNow)).Values).Now);
    }

    /// <summary>Import Playlist, as the Providers screen runs it.</summary>
    internal static async Task<long> ImportPlaylistAsync(VellarioDatabase db, string name, string source)
    {
        var result = await new M3uImportService().ImportAsync(source);
        var providerId = await db.UpsertM3uProviderAsync(name, source);
        foreach (var c in result.Categories) c.ProviderId = providerId;
        foreach (var c in result.Channels) c.ProviderId = providerId;
        await db.SaveM3uAsync(providerId, result.Categories, result.Channels);
        await db.AutoMapEpgAsync();
        return providerId;
    }

    // One provider with a row in every table that belongs to it.
    private static async Task<long> FillAsync(VellarioDatabase db, string name)
    {
        // Both providers get the same external ids ("1", "10", "20", "30", "news"). The delete
        // test therefore also shows that rows are told apart by provider, not by external id.
        var id = await db.UpsertXtreamProviderAsync(name, "http://" + name + ".test", "user", "secret");
        await db.SaveXtreamAsync(id, [new Category { ExternalId = "1", Name = "News", ContentType = ContentType.Live }],
            [new Channel { ExternalId = "10", Name = name + " News", CategoryId = "1", EpgChannelId = "news" }],
            [new Movie { ExternalId = "20", Title = "Film" }], [new Series { ExternalId = "30", Title = "Show" }]);
        // SaveEpisodesAsync needs the series row id. It is picked by provider because both
        // providers have a series "Show".
        var series = (await db.GetSeriesAsync()).Single(s => s.ProviderId == id);
        await db.SaveEpisodesAsync(series.Id, [new Episode { ExternalId = "31", SeasonNumber = 1, EpisodeNumber = 1, Title = "Pilot" }]);
        var now = DateTime.UtcNow;
        // The guide channel "news" matches the channel's EpgChannelId "news". The delete test
        // counts two channel_epg_mapping rows after two calls of FillAsync, which never calls
        // AutoMapEpgAsync, so these calls create the mapping themselves.
        await db.SaveEpgAsync(id, name + " EPG", "http://" + name + ".test/xmltv.php", [new EpgChannel { ExternalId = "news", DisplayName = "News" }],
            [new EpgProgramme { ChannelExternalId = "news", Title = "Bulletin", StartUtc = now.AddHours(-1), EndUtc = now.AddHours(1) }]);
        await db.ToggleFavoriteAsync(id, ContentType.Series, "30");
        return id;
    }
}
