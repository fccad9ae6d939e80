/*
 * These tests check M3U import: a playlist file goes through the shared import helper into the
 * database, and the parser is also run directly on text. The first test checks the channel fields
 * and the category each channel lands in. It also checks that importing the same source again
 * updates the provider instead of adding one. The second test checks which lines between an EXTINF
 * and its URL are skipped and which entries are dropped.
 */
using Vellario.Providers.M3U;

namespace Vellario.Tests;

public class M3uTests
{
    [Fact]
    public async Task Import_playlist_saves_channels_under_their_groups_and_a_second_import_updates_them()
    {
        var catalog = await TestCatalog.CreateAsync();
        var source = catalog.WriteFile("list.m3u", """
            #EXTM3U
            #EXTINF:-1 tvg-id="one.tv" tvg-logo="http://logos.test/one.png" group-title="News",News One
            http://streams.test/1.ts
            #EXTINF:-1 group-title="Sports",Sport Two
            http://streams.test/2.ts
            #EXTINF:-1,Bare Three
            http://streams.test/3.ts
            """);

        var id = await CatalogTests.ImportPlaylistAsync(catalog.Database, "M3U Provider", source);

        var channels = await catalog.Database.GetChannelsAsync();
        var names = await catalog.Database.GetLiveCategoryNamesAsync();
        // The file order is News One, Sport Two, Bare Three, so the channels come back here sorted
        // by name, not in playlist order.
        Assert.Equal(["Bare Three", "News One", "Sport Two"], channels.Select(c => c.Name));
        Assert.All(channels, c => Assert.Equal(id, c.ProviderId));
        // "Bare Three" has no group-title and lands in a category named "Uncategorized".
        Assert.Equal(["Uncategorized", "News", "Sports"], channels.Select(c => names[c.CategoryId!]));
        var one = channels[1];
        Assert.Equal(("one.tv", "http://logos.test/one.png", "http://streams.test/1.ts"), (one.EpgChannelId, one.LogoUrl, one.StreamUrl));
        Assert.Null(channels[0].EpgChannelId);
        Assert.Equal(source, (await catalog.Database.GetProviderAsync(id))!.PlaylistUrl);

        // Same source under another name gives the same provider id and renames it. The name is
        // not what matches, and the channel count stays 3, not 6.
        Assert.Equal(id, await CatalogTests.ImportPlaylistAsync(catalog.Database, "News", source));
        Assert.Equal("News", Assert.Single(await catalog.Database.GetProvidersAsync()).Name);
        Assert.Equal(3, (await catalog.Database.GetChannelsAsync()).Count);
    }

    [Fact]
    public void Lines_between_extinf_and_url_are_passed_over()
    {
        // "Dropped" is followed by another EXTINF instead of a URL, so it is discarded along with
        // its "Films" group. The comma inside tvg-name="A, B" doesn't split the title. EXTGRP,
        // EXTVLCOPT and blank lines are skipped, the URL is trimmed, and the stray URL after it
        // has no EXTINF, so it is ignored.
        var result = new M3uImportService().Parse(
            "#EXTM3U\r\n#EXTINF:-1 group-title=\"Films\",Dropped, it has no URL\r\n#EXTINF:-1 tvg-name=\"A, B\",Kept\r\n" +
            "#EXTGRP:Other\r\n#EXTVLCOPT:http-user-agent=Lame-O\r\n\r\n  http://streams.test/kept.ts  \r\nhttp://streams.test/stray.ts\r\n");

        var channel = Assert.Single(result.Channels);
        Assert.Equal(("Kept", "http://streams.test/kept.ts"), (channel.Name, channel.StreamUrl));
        Assert.Equal("Uncategorized", Assert.Single(result.Categories).Name);
    }
}
