/*
 * XtreamFixture writes a catalog JSON and serves it with XtreamServer on a free loopback port.
 * xUnit's IClassFixture builds one fixture for all XtreamTests and disposes it afterwards. The
 * tests run XtreamClient and XmltvService against that server and save the results as the
 * Providers screen does, through ImportXtreamAsync and SaveCatalogAndGuideAsync. They cover the
 * login test, a first and second import, loading episodes, and a refresh from the stored provider.
 * Each test other than the login test builds its own TestCatalog, so only the server is shared.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Vellario.Core.Enums;
using Vellario.Data.Database;
using Vellario.Providers.Epg;
using Vellario.Providers.Xtream;

namespace Vellario.Tests;

/// <summary>The stand-in Xtream server (stubs/XtreamServer) on 127.0.0.1, serving a catalog written here.</summary>
public sealed class XtreamFixture : IDisposable
{
    public const string User = "viewer", Password = "secret";
    public DateTime Now { get; } = DateTime.UtcNow;
    public string Server { get; }
    private readonly HttpListener _listener;

    public XtreamFixture()
    {
        // Port 0 lets the system pick a free port. The probe is stopped so HttpListener can bind
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var path = Path.Combine(Directory.CreateTempSubdirectory("xtream-").FullName, "catalog.json");
        // Formats the guide times as UTC with a +0000 offset.
        string T(DateTime t) => t.ToString("yyyyMMddHHmmss") + " +0000";
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            account = new { username = User, password = Password, status = "Active", expires = "2027-06-30T00:00:00Z", active_cons = 1, max_connections = 2 },
            live_categories = new[] { new { category_id = "1", category_name = "News" } },
            vod_categories = new[] { new { category_id = "2", category_name = "Films" } },
            series_categories = new[] { new { category_id = "3", category_name = "Drama" } },
            live_streams = new object[]
            {
                new { num = 1, name = "News One", stream_id = 101, epg_channel_id = "one.tv", category_id = "1", direct_source = "" },
                new { num = 2, name = "Direct Two", stream_id = 102, epg_channel_id = "", category_id = "1", direct_source = "http://cdn.test/two.m3u8" }
            },
            vod_streams = new[] { new { name = "The Movie", stream_id = 201, category_id = "2", rating = "7.5", year = "2021", container_extension = "mkv" } },
            series = new[] { new { name = "The Show", series_id = 301, category_id = "3", genre = "Drama", year = "2020" } },
            episodes = new Dictionary<string, object[]>
            {
                ["301"] =
                [
                    new { id = "3021", season = 2, episode_num = 1, title = "Return", container_extension = "mkv" },
                    new { id = "3012", season = 1, episode_num = 2, title = "Second", container_extension = "mkv" },
                    new { id = "3011", season = 1, episode_num = 1, title = "Pilot", container_extension = "mkv" }
                ]
            },
            xmltv = $"""<tv><channel id="one.tv"><display-name>News One</display-name></channel><programme start="{T(Now.AddMinutes(-20))}" stop="{T(Now.AddMinutes(40))}" channel="one.tv"><title>Bulletin</title></programme></tv>"""
        }));
        _listener = XtreamServer.Start(port, path);
        Server = $"http://127.0.0.1:{port}";
    }

    /// <summary>
    /// Closing the listener makes the server's wait throw while IsListening is false, which ends
    /// its loop.
    /// </summary>
    public void Dispose() => _listener.Close();
}

public class XtreamTests(XtreamFixture xtream) : IClassFixture<XtreamFixture>
{
    [Fact]
    public async Task Test_login_reports_the_account_or_why_it_failed()
    {
        var client = new XtreamClient();

        var ok = await client.TestAsync(xtream.Server, XtreamFixture.User, XtreamFixture.Password);
        Assert.Equal((true, "Active", new DateTime(2027, 6, 30), 1, 2), (ok.Success, ok.Status, ok.ExpiresUtc, ok.ActiveConnections, ok.MaxConnections));

        var wrong = await client.TestAsync(xtream.Server, XtreamFixture.User, "wrong");
        Assert.False(wrong.Success);
        // On a wrong password the server answers with auth 0, and the client reports a message
        // beginning "Login failed".
        Assert.StartsWith("Login failed", wrong.Message);

        var notUrl = await client.TestAsync("127.0.0.1:8080", XtreamFixture.User, XtreamFixture.Password);
        Assert.StartsWith("Enter a valid Xtream server URL", notUrl.Message);
    }

    [Fact]
    public async Task Import_saves_live_movies_series_and_guide_and_a_second_import_updates_it()
    {
        var catalog = await TestCatalog.CreateAsync();
        var db = catalog.Database;
        var id = await ImportXtreamAsync(db, xtream.Server);

        Assert.Equal(["News"], (await db.GetCategoryNamesAsync(ContentType.Live)).Values);
        var channels = await db.GetChannelsAsync();
        // Direct Two comes first, so channels come back in name order.
        Assert.Equal([$"http://cdn.test/two.m3u8", $"{xtream.Server}/live/viewer/secret/101.ts"], channels.Select(c => c.StreamUrl));
        Assert.All(channels, c => Assert.Equal((id, "1"), (c.ProviderId, c.CategoryId)));
        var movie = Assert.Single(await db.GetMoviesAsync());
        Assert.Equal(("The Movie", 2021, 7.5, $"{xtream.Server}/movie/viewer/secret/201.mkv"), (movie.Title, movie.Year, movie.Rating, movie.StreamUrl));
        Assert.Equal("Films", (await db.GetCategoryNamesAsync(ContentType.Movie))[movie.CategoryId!]);
        var series = Assert.Single(await db.GetSeriesAsync());
        Assert.Equal("Drama", (await db.GetCategoryNamesAsync(ContentType.Series))[series.CategoryId!]);
        var nowNext = await db.GetNowNextAsync(DateTime.UtcNow);
        Assert.Equal("Bulletin", nowNext[channels.Single(c => c.Name == "News One").Id].Now?.Title);
        // The guide source is saved with an empty password in its URL (see
        // SaveCatalogAndGuideAsync), so the password is not stored there.
        Assert.DoesNotContain(XtreamFixture.Password, (string)catalog.Scalar("SELECT source_url FROM epg_sources")!);

        await db.ToggleFavoriteAsync(id, ContentType.Movie, movie.ExternalId);
        // A second import returns the same provider id and leaves the counts at two channels, one
        // movie and one series. The favorite made between the imports is still listed.
        Assert.Equal(id, await ImportXtreamAsync(db, xtream.Server));
        Assert.Single(await db.GetProvidersAsync());
        Assert.Equal((2, 1, 1), ((await db.GetChannelsAsync()).Count, (await db.GetMoviesAsync()).Count, (await db.GetSeriesAsync()).Count));
        Assert.Equal("The Movie", Assert.Single(await db.GetFavoritesAsync()).Title);
    }

    [Fact]
    public async Task Load_episodes_saves_them_in_season_order()
    {
        var catalog = await TestCatalog.CreateAsync();
        var db = catalog.Database;
        await ImportXtreamAsync(db, xtream.Server);
        var series = Assert.Single(await db.GetSeriesAsync());

        var provider = await db.GetProviderAsync(series.ProviderId);
        // The password is passed as stored, which is plain text in these tests. The series' local
        // id and its external id "301" are both passed.
        var episodes = await new XtreamClient().GetEpisodesAsync(provider!.BaseUrl, provider.Username ?? "", provider.Password!, series.Id, series.ExternalId);
        await db.SaveEpisodesAsync(series.Id, episodes);

        Assert.Equal(["Pilot", "Second", "Return"], episodes.Select(e => e.Title));
        // Episode URLs follow /series/user/pass/{episode id}.{extension}.
        Assert.Equal($"{xtream.Server}/series/viewer/secret/3011.mkv", episodes[0].StreamUrl);
        Assert.Equal(3, catalog.Count("episodes"));
    }

    [Fact]
    public async Task Refresh_imports_the_stored_provider_again()
    {
        var catalog = await TestCatalog.CreateAsync();
        var db = catalog.Database;
        await ImportXtreamAsync(db, xtream.Server);
        // Clears the content and then re-imports using only what the stored provider row holds, as
        // Refresh Provider does.
        await db.ClearProviderContentAsync(Assert.Single(await db.GetProvidersAsync()).Id);
        var p = Assert.Single(await db.GetProvidersAsync());

        var result = await new XtreamClient().ImportAsync(p.BaseUrl, p.Username!, p.Password!);
        await SaveCatalogAndGuideAsync(db, p.Id, p.Name, result, p.BaseUrl, p.Username!, p.Password!);
        await db.TouchProviderSyncAsync(p.Id);

        Assert.Equal(2, (await db.GetChannelsAsync()).Count);
        Assert.Single(await db.GetMoviesAsync());
        // One programme after the refresh shows the guide for this source was replaced, not
        // doubled.
        Assert.Equal(1, catalog.Count("epg_programmes"));
        // p was read before the refresh, so this shows TouchProviderSyncAsync moved LastSyncUtc
        // forward.
        Assert.True((await db.GetProviderAsync(p.Id))!.LastSyncUtc > p.LastSyncUtc);
    }

    /// <summary>Import Xtream, as the Providers screen runs it. The program stores the password DPAPI-protected;
    /// DPAPI does not run on Linux, so it is stored plain here.</summary>
    private static async Task<long> ImportXtreamAsync(VellarioDatabase db, string server)
    {
        const string user = XtreamFixture.User, pass = XtreamFixture.Password;
        var result = await new XtreamClient().ImportAsync(server, user, pass);
        // The password is stored plain here, as the summary above says.
        var id = await db.UpsertXtreamProviderAsync("Xtream Provider", server, user, pass);
        await SaveCatalogAndGuideAsync(db, id, "Xtream Provider", result, server, user, pass);
        return id;
    }

    // What Import Xtream and Refresh Provider both do once the provider row exists.
    private static async Task SaveCatalogAndGuideAsync(VellarioDatabase db, long id, string name, XtreamImportResult result,
        string server, string user, string pass)
    {
        // Every item must carry the provider id before SaveXtreamAsync, as in the M3U import
        // helper.
        foreach (var c in result.Categories) c.ProviderId = id;
        foreach (var c in result.Channels) c.ProviderId = id;
        foreach (var c in result.Movies) c.ProviderId = id;
        foreach (var c in result.Series) c.ProviderId = id;
        await db.SaveXtreamAsync(id, result.Categories, result.Channels, result.Movies, result.Series);
        var epg = await new XmltvService().ImportXtreamAsync(server, user, pass);
        // The guide is saved under the provider's id and "{name} EPG". Its source URL is built
        // with an empty password.
        await db.SaveEpgAsync(id, name + " EPG", XmltvService.BuildXtreamUrl(server, user, ""), epg.Channels, epg.Programmes);
    }
}
