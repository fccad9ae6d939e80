/*
 * These tests run XmltvService and the guide storage against XMLTV files written by the tests. The
 * first test imports a three-channel playlist and then a guide, both plain and gzip-packed. It
 * saves the guide twice and checks how guide channels map to playlist channels, then checks
 * now/next and the guide grid. The second test checks which time stamp forms are read and how
 * their offsets turn into UTC.
 */
using System.IO.Compression;
using Vellario.Core.Models;
using Vellario.Providers.Epg;

namespace Vellario.Tests;

public class EpgTests
{
    [Fact]
    public async Task External_guide_is_mapped_to_channels_and_replaced_on_import()
    {
        var catalog = await TestCatalog.CreateAsync();
        var db = catalog.Database;
        await CatalogTests.ImportPlaylistAsync(db, "M3U Provider", catalog.WriteFile("list.m3u",
            "#EXTINF:-1 tvg-id=\"one.tv\",News One\nhttp://streams.test/1.ts\n#EXTINF:-1,Sport Two\nhttp://streams.test/2.ts\n#EXTINF:-1,Bare Three\nhttp://streams.test/3.ts\n"));
        var now = DateTime.UtcNow;
        // Drops the seconds and ticks of now. That way the programme times written as
        // yyyyMMddHHmmss parse back exactly to at plus or minus whole minutes, and the
        // StartUtc/EndUtc equality at the end holds.
        var at = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc);
        // Writes a UTC time as the same instant at +0100. For example, 12:00 UTC becomes
        // "...130000 +0100", which must be read back as 12:00 UTC.
        string Local(DateTime utc) => utc.AddHours(1).ToString("yyyyMMddHHmmss") + " +0100";
        // "sp2" has a programme without an offset, which is read as UTC. "ghost" has a programme
        // but no channel element; the stored count of three programmes out of four shows it is
        // dropped.
        var xml = catalog.WriteFile("guide.xml", $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <tv>
              <channel id="one.tv"><display-name>News One HD</display-name><icon src="http://logos.test/one.png"/></channel>
              <channel id="sp2"><display-name>Sport Two</display-name><icon src="http://logos.test/sp2.png"/></channel>
              <programme start="{Local(at.AddMinutes(-30))}" stop="{Local(at.AddMinutes(30))}" channel="one.tv">
                <title>Morning News</title><sub-title>Headlines</sub-title><desc>The day's news.</desc><category>News</category><category>Talk</category>
              </programme>
              <programme start="{Local(at.AddMinutes(30))}" stop="{Local(at.AddMinutes(60))}" channel="one.tv"><title>Weather</title></programme>
              <programme start="{at.AddMinutes(-10):yyyyMMddHHmmss}" stop="{at.AddMinutes(50):yyyyMMddHHmmss}" channel="sp2"><title>Match</title></programme>
              <programme start="{Local(at)}" stop="{Local(at.AddHours(1))}" channel="ghost"><title>Nobody</title></programme>
            </tv>
            """);
        // Writes a gzip copy of the same guide. The assertion below needs ImportAsync to unpack a
        // .gz source into the same programmes.
        using (var gz = new GZipStream(File.Create(xml + ".gz"), CompressionLevel.Fastest))
            gz.Write(File.ReadAllBytes(xml));

        var result = await new XmltvService().ImportAsync(xml);
        var packed = await new XmltvService().ImportAsync(xml + ".gz");
        Assert.Equal(result.Programmes.Select(p => (p.Title, p.StartUtc)), packed.Programmes.Select(p => (p.Title, p.StartUtc)));
        Assert.Equal(["http://logos.test/one.png", "http://logos.test/sp2.png"], result.Channels.Select(c => c.IconUrl));
        await db.SaveEpgAsync(null, "External XMLTV", xml, result.Channels, result.Programmes);
        // Saving the same source a second time replaces the first save. The counts stay one
        // source, two channels and three programmes instead of doubling.
        await db.SaveEpgAsync(null, "External XMLTV", xml, result.Channels, result.Programmes);
        Assert.Equal((1, 2, 3), (catalog.Count("epg_sources"), catalog.Count("epg_channels"), catalog.Count("epg_programmes")));

        var channels = (await db.GetChannelsAsync()).ToDictionary(c => c.Name, c => c.Id);
        // Uses now, not at. Since at ≤ now < at + 1 minute, now falls inside "Morning News" (at −
        // 30 to at + 30), and "Weather" is next.
        var nowNext = await db.GetNowNextAsync(now);
        Assert.Equal(("Morning News", "Weather"), (nowNext[channels["News One"]].Now?.Title, nowNext[channels["News One"]].Next?.Title));
        // "Sport Two" has no tvg-id in the playlist. It gets "Match" through the guide channel sp2
        // whose display-name is also "Sport Two". "News One" matches by tvg-id even though its
        // guide name is "News One HD".
        Assert.Equal("Match", nowNext[channels["Sport Two"]].Now?.Title);
        Assert.Equal(new NowNextInfo(channels["Bare Three"], null, null), nowNext[channels["Bare Three"]]);

        // Rounds at down to the half hour. For example, at 14:47 gives 47 % 30 = 17, so from is
        // 14:30 and the grid runs to 20:30.
        var from = at.AddMinutes(-at.Minute % 30);
        var guide = await db.GetGuideAsync(from, from.AddHours(6));
        // "Bare Three" has no programmes and isn't in the grid.
        Assert.Equal(["News One", "Sport Two"], guide.Select(g => g.Channel.Name));
        var news = guide[0].Programmes[0];
        // Of the two category elements, only the first, "News", is kept.
        Assert.Equal(("Morning News", "Headlines", "The day's news.", "News"), (news.Title, news.Subtitle, news.Description, news.Category));
        Assert.Equal((at.AddMinutes(-30), at.AddMinutes(30)), (news.StartUtc, news.EndUtc));
    }

    [Fact]
    public async Task Guide_times_are_read_with_and_without_an_offset()
    {
        var catalog = await TestCatalog.CreateAsync();
        var xml = catalog.WriteFile("dates.xml", """
            <tv>
              <programme start="20260101120000" stop="20260101130000" channel="a"><title>Plain</title></programme>
              <programme start="20260101120000 +0100" stop="20260101130000 +0100" channel="a"><title>Ahead</title></programme>
              <programme start="20260101120000 -0230" stop="20260101130000 -0230" channel="a"><title>Behind</title></programme>
              <programme start="202601011200" stop="202601011300" channel="a"><title>Minutes</title></programme>
              <programme start="2026-01-01 12:00" stop="20260101130000" channel="a"><title>Unreadable</title></programme>
            </tv>
            """);

        var programmes = (await new XmltvService().ImportAsync(xml)).Programmes;

        Assert.Equal(["Plain", "Ahead", "Behind", "Minutes"], programmes.Select(p => p.Title));
        // The plain stamp is taken as UTC (12). +0100 gives 11, −0230 gives 14.5, and the 12-digit
        // form without seconds still gives 12. The "2026-01-01 12:00" entry is dropped entirely.
        Assert.Equal([12, 11, 14.5, 12], programmes.Select(p => p.StartUtc.TimeOfDay.TotalHours));
        Assert.All(programmes, p => Assert.Equal(DateTimeKind.Utc, p.StartUtc.Kind));
    }
}
