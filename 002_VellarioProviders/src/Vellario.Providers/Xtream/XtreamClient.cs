using System.Globalization;
using System.Text.Json;
using Vellario.Core.Enums;
using Vellario.Core.Models;

namespace Vellario.Providers.Xtream;

public sealed record XtreamAccountResult(bool Success, string Message, string? Status = null,
    DateTime? ExpiresUtc = null, int? ActiveConnections = null, int? MaxConnections = null);

public sealed record XtreamImportResult(IReadOnlyList<Category> Categories, IReadOnlyList<Channel> Channels,
    IReadOnlyList<Movie> Movies, IReadOnlyList<Series> Series);

public sealed class XtreamClient
{
    /// <summary>
    /// One client per XtreamClient instance, reused by every request, and each request may take up
    /// to 60 seconds.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public async Task<XtreamAccountResult> TestAsync(string server, string username, string password,
        CancellationToken ct = default)
    {
        try
        {
            // With no action, the API answers with the account block that is read below.
            using var json = await GetAsync(server, username, password, null, null, ct);
            if (!json.RootElement.TryGetProperty("user_info", out var info))
                return new XtreamAccountResult(false, "The server did not return Xtream user information.");

            string? status = S(info, "status");
            // Either signal is enough: auth "0" with status "active" still counts as logged in,
            // because the status comparison ignores case.
            bool authenticated = S(info, "auth") == "1" || status?.Equals("Active", StringComparison.OrdinalIgnoreCase) == true;
            DateTime? expires = null;
            // exp_date is taken as Unix seconds. A missing, non-numeric, zero or negative value
            // leaves the expiry null.
            if (long.TryParse(S(info, "exp_date"), out var ts) && ts > 0)
                expires = DateTimeOffset.FromUnixTimeSeconds(ts).UtcDateTime;
            int? active = I(info, "active_cons");
            int? max = I(info, "max_connections");
            return new XtreamAccountResult(authenticated, authenticated ? "Login successful." : $"Login failed. Account status: {status ?? "unknown"}",
                status, expires, active, max);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Only reached while the token is not cancelled, so a cancellation still propagates as
            // an exception. Other errors, including a bad URL or an HTTP error thrown by GetAsync,
            // become a failed result that carries the exception text.
            return new XtreamAccountResult(false, ex.Message);
        }
    }

    public async Task<XtreamImportResult> ImportAsync(string server, string username, string password,
        CancellationToken ct = default)
    {
        var test = await TestAsync(server, username, password, ct);
        // A failed login stops the import before any catalog request, using the test message as
        // the error text.
        if (!test.Success) throw new InvalidOperationException(test.Message);

        var cats = new List<Category>();
        // Live, movie and series categories share one list. The same category_id can appear under
        // several types, and only ContentType tells them apart.
        cats.AddRange(await Categories(server, username, password, "get_live_categories", ContentType.Live, ct));
        cats.AddRange(await Categories(server, username, password, "get_vod_categories", ContentType.Movie, ct));
        cats.AddRange(await Categories(server, username, password, "get_series_categories", ContentType.Series, ct));

        var live = await Live(server, username, password, ct);
        var movies = await Movies(server, username, password, ct);
        var series = await Series(server, username, password, ct);
        return new XtreamImportResult(cats, live, movies, series);
    }

    private async Task<List<Category>> Categories(string s, string u, string p, string action, ContentType type, CancellationToken ct)
    {
        using var json = await GetAsync(s, u, p, action, null, ct);
        var list = new List<Category>();
        // A non-array body, such as an error object, yields an empty list rather than an
        // exception.
        if (json.RootElement.ValueKind != JsonValueKind.Array) return list;
        foreach (var e in json.RootElement.EnumerateArray())
            list.Add(new Category
            {
                ExternalId = S(e, "category_id") ?? "0",
                Name = S(e, "category_name") ?? "Uncategorized",
                ContentType = type
            });
        return list;
    }

    private async Task<List<Channel>> Live(string s, string u, string p, CancellationToken ct)
    {
        using var json = await GetAsync(s, u, p, "get_live_streams", null, ct);
        var list = new List<Channel>();
        if (json.RootElement.ValueKind != JsonValueKind.Array) return list;
        foreach (var e in json.RootElement.EnumerateArray())
        {
            // S returns numeric JSON as text, so a stream_id of 42 becomes "42". Entries with no
            // id are skipped.
            string id = S(e, "stream_id") ?? "";
            if (id.Length == 0) continue;
            string? direct = S(e, "direct_source");
            list.Add(new Channel
            {
                ExternalId = id,
                Name = S(e, "name") ?? $"Channel {id}",
                CategoryId = S(e, "category_id"),
                LogoUrl = S(e, "stream_icon"),
                EpgChannelId = S(e, "epg_channel_id"),
                ChannelNumber = I(e, "num"),
                HasCatchUp = S(e, "tv_archive") == "1",
                StreamUrl = !string.IsNullOrWhiteSpace(direct) ? direct : Build(s, "live", u, p, id, "ts")
            });
        }
        return list;
    }

    private async Task<List<Movie>> Movies(string s, string u, string p, CancellationToken ct)
    {
        using var json = await GetAsync(s, u, p, "get_vod_streams", null, ct);
        var list = new List<Movie>();
        if (json.RootElement.ValueKind != JsonValueKind.Array) return list;
        foreach (var e in json.RootElement.EnumerateArray())
        {
            string id = S(e, "stream_id") ?? "";
            if (id.Length == 0) continue;
            // The extension defaults to mp4 and is used both in the built URL and in the stored
            // Extension.
            string ext = S(e, "container_extension") ?? "mp4";
            string? direct = S(e, "direct_source");
            list.Add(new Movie
            {
                ExternalId = id,
                Title = S(e, "name") ?? $"Movie {id}",
                PosterUrl = S(e, "stream_icon"),
                CategoryId = S(e, "category_id"),
                Rating = D(e, "rating"),
                Year = I(e, "year"),
                StreamUrl = !string.IsNullOrWhiteSpace(direct) ? direct : Build(s, "movie", u, p, id, ext),
                Extension = ext
            });
        }
        return list;
    }

    private async Task<List<Series>> Series(string s, string u, string p, CancellationToken ct)
    {
        using var json = await GetAsync(s, u, p, "get_series", null, ct);
        var list = new List<Series>();
        if (json.RootElement.ValueKind != JsonValueKind.Array) return list;
        foreach (var e in json.RootElement.EnumerateArray())
        {
            string id = S(e, "series_id") ?? "";
            if (id.Length == 0) continue;
            // Series carry no stream URL; their episodes and playable links come later from
            // GetEpisodesAsync.
            list.Add(new Series
            {
                ExternalId = id,
                Title = S(e, "name") ?? $"Series {id}",
                PosterUrl = S(e, "cover"),
                CategoryId = S(e, "category_id"),
                Plot = S(e, "plot"),
                Genre = S(e, "genre"),
                Rating = D(e, "rating"),
                Year = I(e, "year")
            });
        }
        return list;
    }

    public async Task<List<Episode>> GetEpisodesAsync(string server, string username, string password,
        long localSeriesId, string externalSeriesId, CancellationToken ct = default)
    {
        // The series id travels as an extra query parameter after the action.
        using var json = await GetAsync(server, username, password, "get_series_info",
            new Dictionary<string, string> { ["series_id"] = externalSeriesId }, ct);
        var list = new List<Episode>();
        // Episodes are expected as an object keyed by season, each key holding an array. Any other
        // shape gives an empty list.
        if (!json.RootElement.TryGetProperty("episodes", out var eps) || eps.ValueKind != JsonValueKind.Object)
            return list;
        foreach (var kv in eps.EnumerateObject())
        {
            // A season key that is not an integer puts its episodes under season 0.
            int season = int.TryParse(kv.Name, out var sn) ? sn : 0;
            if (kv.Value.ValueKind != JsonValueKind.Array) continue;
            foreach (var e in kv.Value.EnumerateArray())
            {
                string id = S(e, "id") ?? "";
                if (id.Length == 0) continue;
                string ext = S(e, "container_extension") ?? "mp4";
                list.Add(new Episode
                {
                    SeriesId = localSeriesId,
                    ExternalId = id,
                    SeasonNumber = season,
                    EpisodeNumber = I(e, "episode_num") ?? 0,
                    Title = S(e, "title") ?? $"Episode {S(e, "episode_num") ?? id}",
                    Plot = S(e, "info", "plot"),
                    StreamUrl = Build(server, "series", username, password, id, ext),
                    Extension = ext
                });
            }
        }
        // OrderBy is stable, so episodes with equal season and number keep the server's order.
        return list.OrderBy(x => x.SeasonNumber).ThenBy(x => x.EpisodeNumber).ToList();
    }

    private async Task<JsonDocument> GetAsync(string server, string username, string password, string? action,
        Dictionary<string, string>? extra, CancellationToken ct)
    {
        string baseUrl = server.Trim().TrimEnd('/');
        // Only absolute http or https addresses pass. Anything else throws before any network
        // call.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            throw new ArgumentException("Enter a valid Xtream server URL, for example http://server:port");

        // Every name and value is escaped. Extra parameters follow in the dictionary's enumeration
        // order.
        var q = $"username={Uri.EscapeDataString(username)}&password={Uri.EscapeDataString(password)}";
        if (action != null) q += $"&action={Uri.EscapeDataString(action)}";
        if (extra != null)
            foreach (var kv in extra) q += $"&{Uri.EscapeDataString(kv.Key)}={Uri.EscapeDataString(kv.Value)}";
        string url = baseUrl + "/player_api.php?" + q;
        using var resp = await _http.GetAsync(url, ct);
        // A non-2xx status throws HttpRequestException. Malformed JSON surfaces as JsonException
        // from the parse.
        resp.EnsureSuccessStatusCode();
        var stream = await resp.Content.ReadAsStreamAsync(ct);
        // The parse is awaited before the response is disposed, so the whole body is read while
        // the response is still open.
        return await JsonDocument.ParseAsync(stream, cancellationToken: ct);
    }

    /// <summary>
    /// The server is trimmed the same way GetAsync trims it. The username and password are escaped,
    /// while id and ext go in as given.
    /// </summary>
    private static string Build(string s, string kind, string u, string p, string id, string ext)
        => $"{s.Trim().TrimEnd('/')}/{kind}/{Uri.EscapeDataString(u)}/{Uri.EscapeDataString(p)}/{id}.{ext}";

    /// <summary>
    /// String values come back unchanged. Numbers and other kinds come back as their JSON text,
    /// e.g. 4.5 becomes "4.5". A missing property or JSON null gives null.
    /// </summary>
    private static string? S(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString())
            : null;

    /// <summary>
    /// Reads a field one level down, and gives null when the parent is absent or is not an object.
    /// </summary>
    private static string? S(JsonElement e, string parent, string name)
        => e.TryGetProperty(parent, out var v) && v.ValueKind == JsonValueKind.Object ? S(v, name) : null;

    private static int? I(JsonElement e, string n)
    {
        var s = S(e, n);
        // Parsing uses the invariant culture. "7.0" yields 7, while "7.5", empty or missing text
        // yields null.
        return int.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    private static double? D(JsonElement e, string n)
    {
        var s = S(e, n);
        // Same rules as I, but fractions are kept: "8.5" yields 8.5.
        return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : null;
    }
}
