// Stand-in for an Xtream Codes server, which can't be had here. It listens on 127.0.0.1 and answers the calls that
// XtreamClient and XmltvService make (player_api.php with its actions, and xmltv.php), computed from one catalog file.
// Usage: dotnet run --project stubs/XtreamServer -- <port> <catalog.json>
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

if (args.Length != 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Usage: XtreamServer <port> <catalog.json>");
    return 2;
}
using var listener = XtreamServer.Start(port, args[1]);
Console.WriteLine($"Xtream stand-in serving {args[1]} at http://127.0.0.1:{port}/ (Ctrl+C stops it)");
await Task.Delay(Timeout.Infinite);
return 0;

/// <summary>
/// Catalog: { "account": { username, password, status, expires (ISO date), active_cons, max_connections },
/// "live_categories", "vod_categories", "series_categories", "live_streams", "vod_streams", "series" (arrays as an
/// Xtream server lists them), "episodes": { "series_id": [ { id, season, episode_num, title, ... } ] },
/// "xmltv": "the guide as XMLTV text" }.
/// </summary>
public static class XtreamServer
{
    public static HttpListener Start(int port, string catalogPath)
    {
        var catalog = JsonNode.Parse(File.ReadAllText(catalogPath))!;
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { break; }
                Answer(context, catalog);
            }
        });
        return listener;
    }

    private static void Answer(HttpListenerContext context, JsonNode catalog)
    {
        var query = context.Request.QueryString;
        var account = catalog["account"]!;
        var signedIn = query["username"] == (string?)account["username"] && query["password"] == (string?)account["password"];
        // Only player_api.php and xmltv.php are answered here. Stream paths such as
        // /live/user/pass/id.ts, which a real Xtream server serves, get 404, so the stream URLs
        // built from this catalog can't be played.
        var (status, type, body) = context.Request.Url!.AbsolutePath switch
        {
            "/player_api.php" when !signedIn => (200, "application/json", "{\"user_info\":{\"auth\":0}}"),
            "/player_api.php" => PlayerApi(query["action"], query["series_id"], catalog) is { } json
                ? (200, "application/json", json)
                : (400, "text/plain", "Unknown action"),
            "/xmltv.php" when !signedIn => (401, "text/plain", "Unauthorized"),
            "/xmltv.php" => (200, "application/xml", (string)catalog["xmltv"]!),
            _ => (404, "text/plain", "Not found")
        };
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = type + "; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private static string? PlayerApi(string? action, string? seriesId, JsonNode catalog) => action switch
    {
        null => UserInfo(catalog["account"]!),
        "get_live_categories" => catalog["live_categories"]?.ToJsonString(),
        "get_vod_categories" => catalog["vod_categories"]?.ToJsonString(),
        "get_series_categories" => catalog["series_categories"]?.ToJsonString(),
        "get_live_streams" => catalog["live_streams"]?.ToJsonString(),
        "get_vod_streams" => catalog["vod_streams"]?.ToJsonString(),
        "get_series" => catalog["series"]?.ToJsonString(),
        "get_series_info" => SeriesInfo(catalog, seriesId ?? ""),
        _ => null
    };

    private static string UserInfo(JsonNode account)
    {
        var expires = DateTimeOffset.Parse((string)account["expires"]!);
        // Sends only these user_info fields and no server_info object, which a real Xtream server
        // returns beside user_info.
        return new JsonObject
        {
            ["user_info"] = new JsonObject
            {
                ["username"] = (string?)account["username"],
                ["auth"] = 1,
                ["status"] = (string?)account["status"],
                ["exp_date"] = expires.ToUnixTimeSeconds().ToString(),
                ["active_cons"] = account["active_cons"]?.ToString(),
                ["max_connections"] = account["max_connections"]?.ToString()
            }
        }.ToJsonString();
    }

    // get_series_info: the series and its episodes grouped by season number.
    private static string SeriesInfo(JsonNode catalog, string seriesId)
    {
        var info = catalog["series"]?.AsArray().FirstOrDefault(s => s?["series_id"]?.ToString() == seriesId);
        var seasons = new JsonObject();
        foreach (var episode in catalog["episodes"]?[seriesId]?.AsArray() ?? [])
        {
            var season = episode!["season"]!.ToString();
            if (seasons[season] is not JsonArray list) seasons[season] = list = new JsonArray();
            list.Add(episode.DeepClone());
        }
        return new JsonObject { ["info"] = info?.DeepClone(), ["episodes"] = seasons }.ToJsonString();
    }
}
