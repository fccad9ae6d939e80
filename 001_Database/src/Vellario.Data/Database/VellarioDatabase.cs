/*
 * Stores and reads IPTV data in a SQLite file: providers, their categories, channels, movies,
 * series and episodes, favorites, and EPG sources with their channels and programmes. Every public
 * method opens its own connection from ConnectionString and disposes it before returning, so the
 * only state shared between calls is the file path. Sync code first upserts a provider to get its
 * id, then passes that id to SaveM3uAsync or SaveXtreamAsync. SaveEpgAsync ends by calling
 * AutoMapEpgAsync, which fills channel_epg_mapping; GetNowNextAsync and GetGuideAsync read
 * programmes only through that table. Timestamps are stored as round-trip ("O") strings and
 * compared as text in SQL.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Vellario.Core.Models;

namespace Vellario.Data.Database;

public sealed class VellarioDatabase
{
    /// <summary>
    /// Path of the SQLite file; set once in the constructor and never changed, so every connection
    /// opened by this instance targets the same file.
    /// </summary>
    public string DatabasePath { get; }
    /// <summary>
    /// The path is inserted into the string without quoting or escaping, and a new connection
    /// string is built on each access.
    /// </summary>
    public string ConnectionString => $"Data Source={DatabasePath}";

    public VellarioDatabase(string databasePath)
    {
        DatabasePath = databasePath;
    }

    /// <summary>
    /// The directory must exist before SQLite can create the file in it, so it is created first;
    /// the path must contain a directory part, because a bare file name gives an empty directory
    /// name, which Directory.CreateDirectory rejects.
    /// </summary>
    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        var initializer = new DatabaseInitializer(DatabasePath);
        await initializer.InitializeAsync();
    }

    /// <summary>
    /// Finds an M3U provider by its playlist source; if one exists, it is renamed, re-enabled and
    /// has its sync time stamped, and its id is returned, otherwise a new enabled row is inserted
    /// and its new id is returned.
    /// </summary>
    public async Task<long> UpsertM3uProviderAsync(string name, string source)
    {
        await using var c=new SqliteConnection(ConnectionString); await c.OpenAsync();
        using var find=c.CreateCommand(); find.CommandText="SELECT id FROM providers WHERE type=$t AND playlist_url=$u LIMIT 1";
        find.Parameters.AddWithValue("$t",(int)Core.Enums.ProviderType.M3u); find.Parameters.AddWithValue("$u",source);
        // ExecuteScalarAsync returns null when no row matches, and SQLite integers come back as
        // long, so the pattern match is true only when a provider was found.
        if(await find.ExecuteScalarAsync() is long existing)
        {
            using var up=c.CreateCommand(); up.CommandText="UPDATE providers SET name=$n,enabled=1,last_sync_utc=$now WHERE id=$id";
            up.Parameters.AddWithValue("$n",name); up.Parameters.AddWithValue("$now",DateTime.UtcNow.ToString("O")); up.Parameters.AddWithValue("$id",existing);
            await up.ExecuteNonQueryAsync(); return existing;
        }
        using var cmd=c.CreateCommand();
        // Both statements run in one command, so the scalar result is the rowid from the INSERT;
        // created_utc and last_sync_utc get the same timestamp.
        cmd.CommandText="INSERT INTO providers(name,type,playlist_url,enabled,created_utc,last_sync_utc) VALUES($n,$t,$u,1,$now,$now); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n",name); cmd.Parameters.AddWithValue("$t",(int)Core.Enums.ProviderType.M3u); cmd.Parameters.AddWithValue("$u",source); cmd.Parameters.AddWithValue("$now",DateTime.UtcNow.ToString("O"));
        return (long)(await cmd.ExecuteScalarAsync())!;
    }

    /// <summary>
    /// Writes an M3U playlist's categories and channels for one provider in one transaction;
    /// nothing here deletes rows, so channels missing from the new playlist stay in the table.
    /// </summary>
    public async Task SaveM3uAsync(long providerId, IReadOnlyCollection<Category> categories, IReadOnlyCollection<Channel> channels)
    {
        // If any insert throws, the transaction is disposed without a commit and is rolled back,
        // so a failed save leaves the earlier data as it was.
        await using var c=new SqliteConnection(ConnectionString); await c.OpenAsync(); await using var tx=await c.BeginTransactionAsync();
        foreach(var cat in categories)
        {
            using var cmd=c.CreateCommand(); cmd.Transaction=(SqliteTransaction)tx;
            // A category that collides with an existing row under a table constraint is skipped
            // rather than failing the save; every M3U category is stored with the Live content
            // type.
            cmd.CommandText="INSERT OR IGNORE INTO categories(provider_id,external_id,name,content_type) VALUES($p,$e,$n,$t)";
            cmd.Parameters.AddWithValue("$p",providerId); cmd.Parameters.AddWithValue("$e",cat.ExternalId); cmd.Parameters.AddWithValue("$n",cat.Name); cmd.Parameters.AddWithValue("$t",(int)Core.Enums.ContentType.Live);
            await cmd.ExecuteNonQueryAsync();
        }
        foreach(var ch in channels)
        {
            using var cmd=c.CreateCommand(); cmd.Transaction=(SqliteTransaction)tx;
            // The subquery finds the id of an existing channel with the same provider and external
            // id, so REPLACE rewrites that row under the same id and rows in channel_epg_mapping
            // keyed by that id keep pointing at it; M3U channels always get has_catchup 0.
            cmd.CommandText="INSERT OR REPLACE INTO channels(id,provider_id,external_id,category_id,name,channel_number,logo_url,stream_url,epg_channel_id,has_catchup) VALUES((SELECT id FROM channels WHERE provider_id=$p AND external_id=$e),$p,$e,$g,$n,$num,$logo,$url,$epg,0)";
            cmd.Parameters.AddWithValue("$p",providerId); cmd.Parameters.AddWithValue("$e",ch.ExternalId); cmd.Parameters.AddWithValue("$g",(object?)ch.CategoryId??DBNull.Value); cmd.Parameters.AddWithValue("$n",ch.Name); cmd.Parameters.AddWithValue("$num",(object?)ch.ChannelNumber??DBNull.Value); cmd.Parameters.AddWithValue("$logo",(object?)ch.LogoUrl??DBNull.Value); cmd.Parameters.AddWithValue("$url",(object?)ch.StreamUrl??DBNull.Value); cmd.Parameters.AddWithValue("$epg",(object?)ch.EpgChannelId??DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }
        await tx.CommitAsync();
    }

    /// <summary>
    /// Maps category external id to name for Live categories across all providers; when two
    /// providers share an external id, the row read last, in name order, overwrites the earlier
    /// entry.
    /// </summary>
    public async Task<Dictionary<string,string>> GetLiveCategoryNamesAsync()
    {
        var r=new Dictionary<string,string>(); await using var c=new SqliteConnection(ConnectionString); await c.OpenAsync(); using var cmd=c.CreateCommand();
        cmd.CommandText="SELECT external_id,name FROM categories WHERE content_type=$t ORDER BY name COLLATE NOCASE"; cmd.Parameters.AddWithValue("$t",(int)Core.Enums.ContentType.Live);
        using var rd=await cmd.ExecuteReaderAsync(); while(await rd.ReadAsync()) r[rd.GetString(0)]=rd.GetString(1);
        return r;
    }

    public async Task<List<Channel>> GetChannelsAsync()
    {
        var r=new List<Channel>(); await using var c=new SqliteConnection(ConnectionString); await c.OpenAsync(); using var cmd=c.CreateCommand();
        // Returns channels of every provider sorted by name without case, using SQLite's NOCASE
        // rule; external_id and name are read without a null check, so they must be non-null, and
        // HasCatchUp is not read.
        cmd.CommandText="SELECT id,provider_id,external_id,name,logo_url,stream_url,category_id,channel_number,epg_channel_id FROM channels ORDER BY name COLLATE NOCASE";
        using var rd=await cmd.ExecuteReaderAsync();
        while(await rd.ReadAsync()) r.Add(new Channel{Id=rd.GetInt64(0),ProviderId=rd.GetInt64(1),ExternalId=rd.GetString(2),Name=rd.GetString(3),LogoUrl=rd.IsDBNull(4)?null:rd.GetString(4),StreamUrl=rd.IsDBNull(5)?null:rd.GetString(5),CategoryId=rd.IsDBNull(6)?null:rd.GetString(6),ChannelNumber=rd.IsDBNull(7)?null:rd.GetInt32(7),EpgChannelId=rd.IsDBNull(8)?null:rd.GetString(8)});
        return r;
    }

    /// <summary>
    /// Same find-or-insert pattern as the M3U upsert, keyed on type, server and username; on update
    /// the stored password_enc is replaced with the value passed in.
    /// </summary>
    public async Task<long> UpsertXtreamProviderAsync(string name, string server, string username, string passwordEncrypted)
    {
        await using var c=new SqliteConnection(ConnectionString); await c.OpenAsync();
        using var find=c.CreateCommand(); find.CommandText="SELECT id FROM providers WHERE type=$t AND base_url=$b AND username=$u LIMIT 1";
        // The server is trimmed of spaces and trailing slashes before both lookup and insert, so
        // "abc//" and "abc" are treated as the same server.
        find.Parameters.AddWithValue("$t",(int)Core.Enums.ProviderType.Xtream); find.Parameters.AddWithValue("$b",server.Trim().TrimEnd('/')); find.Parameters.AddWithValue("$u",username);
        var existing=await find.ExecuteScalarAsync();
        if(existing!=null)
        {
            var id=(long)existing;
            using var up=c.CreateCommand(); up.CommandText="UPDATE providers SET name=$n,password_enc=$p,enabled=1,last_sync_utc=$now WHERE id=$id";
            up.Parameters.AddWithValue("$n",name); up.Parameters.AddWithValue("$p",passwordEncrypted); up.Parameters.AddWithValue("$now",DateTime.UtcNow.ToString("O")); up.Parameters.AddWithValue("$id",id);
            await up.ExecuteNonQueryAsync(); return id;
        }
        using var cmd=c.CreateCommand(); cmd.CommandText="INSERT INTO providers(name,type,base_url,username,password_enc,enabled,created_utc,last_sync_utc) VALUES($n,$t,$b,$u,$p,1,$now,$now); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n",name); cmd.Parameters.AddWithValue("$t",(int)Core.Enums.ProviderType.Xtream); cmd.Parameters.AddWithValue("$b",server.Trim().TrimEnd('/')); cmd.Parameters.AddWithValue("$u",username); cmd.Parameters.AddWithValue("$p",passwordEncrypted); cmd.Parameters.AddWithValue("$now",DateTime.UtcNow.ToString("O"));
        return (long)(await cmd.ExecuteScalarAsync())!;
    }

    /// <summary>
    /// Replaces all categories, channels, movies and series of one provider with the given lists in
    /// a single transaction; rows get new ids on every call because nothing is kept from the
    /// previous sync.
    /// </summary>
    public async Task SaveXtreamAsync(long providerId, IReadOnlyCollection<Category> categories, IReadOnlyCollection<Channel> channels,
        IReadOnlyCollection<Movie> movies, IReadOnlyCollection<Series> series)
    {
        await using var c=new SqliteConnection(ConnectionString); await c.OpenAsync(); await using var tx=await c.BeginTransactionAsync();
        // The deletes run inside the same transaction as the inserts, so a failure anywhere rolls
        // back to the previous content instead of leaving the provider empty; table names come
        // only from this fixed array.
        foreach(var table in new[]{"categories","channels","movies","series"})
        {
            using var del=c.CreateCommand(); del.Transaction=(SqliteTransaction)tx;
            del.CommandText="DELETE FROM "+table+" WHERE provider_id=$p"; del.Parameters.AddWithValue("$p",providerId); await del.ExecuteNonQueryAsync();
        }
        foreach(var cat in categories)
        {
            using var cmd=c.CreateCommand(); cmd.Transaction=(SqliteTransaction)tx;
            // Unlike the M3U path, each category keeps its own content type.
            cmd.CommandText="INSERT OR IGNORE INTO categories(provider_id,external_id,name,content_type) VALUES($p,$e,$n,$t)";
            cmd.Parameters.AddWithValue("$p",providerId); cmd.Parameters.AddWithValue("$e",cat.ExternalId); cmd.Parameters.AddWithValue("$n",cat.Name); cmd.Parameters.AddWithValue("$t",(int)cat.ContentType);
            await cmd.ExecuteNonQueryAsync();
        }
        foreach(var ch in channels)
        {
            using var cmd=c.CreateCommand(); cmd.Transaction=(SqliteTransaction)tx;
            // Plain INSERT is enough because this provider's rows were deleted above; HasCatchUp
            // is stored as 1 or 0.
            cmd.CommandText="INSERT INTO channels(provider_id,external_id,category_id,name,channel_number,logo_url,stream_url,epg_channel_id,has_catchup) VALUES($p,$e,$g,$n,$num,$logo,$url,$epg,$cu)";
            cmd.Parameters.AddWithValue("$p",providerId); cmd.Parameters.AddWithValue("$e",ch.ExternalId); cmd.Parameters.AddWithValue("$g",(object?)ch.CategoryId??DBNull.Value); cmd.Parameters.AddWithValue("$n",ch.Name); cmd.Parameters.AddWithValue("$num",(object?)ch.ChannelNumber??DBNull.Value); cmd.Parameters.AddWithValue("$logo",(object?)ch.LogoUrl??DBNull.Value); cmd.Parameters.AddWithValue("$url",(object?)ch.StreamUrl??DBNull.Value); cmd.Parameters.AddWithValue("$epg",(object?)ch.EpgChannelId??DBNull.Value); cmd.Parameters.AddWithValue("$cu",ch.HasCatchUp ? 1 : 0);
            await cmd.ExecuteNonQueryAsync();
        }
        foreach(var m in movies)
        {
            using var cmd=c.CreateCommand(); cmd.Transaction=(SqliteTransaction)tx;
            // Null optional fields are sent as DBNull so SQLite stores NULL; movies carry a stream
            // URL and extension, series do not.
            cmd.CommandText="INSERT INTO movies(provider_id,external_id,category_id,title,plot,poster_url,genre,year,rating,stream_url,extension) VALUES($p,$e,$g,$n,$plot,$poster,$genre,$year,$rating,$url,$ext)";
            cmd.Parameters.AddWithValue("$p",providerId); cmd.Parameters.AddWithValue("$e",m.ExternalId); cmd.Parameters.AddWithValue("$g",(object?)m.CategoryId??DBNull.Value); cmd.Parameters.AddWithValue("$n",m.Title); cmd.Parameters.AddWithValue("$plot",(object?)m.Plot??DBNull.Value); cmd.Parameters.AddWithValue("$poster",(object?)m.PosterUrl??DBNull.Value); cmd.Parameters.AddWithValue("$genre",(object?)m.Genre??DBNull.Value); cmd.Parameters.AddWithValue("$year",(object?)m.Year??DBNull.Value); cmd.Parameters.AddWithValue("$rating",(object?)m.Rating??DBNull.Value); cmd.Parameters.AddWithValue("$url",(object?)m.StreamUrl??DBNull.Value); cmd.Parameters.AddWithValue("$ext",(object?)m.Extension??DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }
        foreach(var s in series)
        {
            using var cmd=c.CreateCommand(); cmd.Transaction=(SqliteTransaction)tx;
            cmd.CommandText="INSERT INTO series(provider_id,external_id,category_id,title,plot,poster_url,genre,year,rating) VALUES($p,$e,$g,$n,$plot,$poster,$genre,$year,$rating)";
            cmd.Parameters.AddWithValue("$p",providerId); cmd.Parameters.AddWithValue("$e",s.ExternalId); cmd.Parameters.AddWithValue("$g",(object?)s.CategoryId??DBNull.Value); cmd.Parameters.AddWithValue("$n",s.Title); cmd.Parameters.AddWithValue("$plot",(object?)s.Plot??DBNull.Value); cmd.Parameters.AddWithValue("$poster",(object?)s.PosterUrl??DBNull.Value); cmd.Parameters.AddWithValue("$genre",(object?)s.Genre??DBNull.Value); cmd.Parameters.AddWithValue("$year",(object?)s.Year??DBNull.Value); cmd.Parameters.AddWithValue("$rating",(object?)s.Rating??DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }
        await tx.CommitAsync();
    }

    /// <summary>
    /// Returns movies of every provider sorted by title without case; nullable columns become null
    /// properties, year is read as int and rating as double.
    /// </summary>
    public async Task<List<Movie>> GetMoviesAsync()
    {
        var r=new List<Movie>(); await using var c=new SqliteConnection(ConnectionString); await c.OpenAsync(); using var cmd=c.CreateCommand();
        cmd.CommandText="SELECT id,provider_id,external_id,category_id,title,plot,poster_url,genre,year,rating,stream_url,extension FROM movies ORDER BY title COLLATE NOCASE";
        using var rd=await cmd.ExecuteReaderAsync();
        while(await rd.ReadAsync()) r.Add(new Movie{Id=rd.GetInt64(0),ProviderId=rd.GetInt64(1),ExternalId=rd.GetString(2),CategoryId=rd.IsDBNull(3)?null:rd.GetString(3),Title=rd.GetString(4),Plot=rd.IsDBNull(5)?null:rd.GetString(5),PosterUrl=rd.IsDBNull(6)?null:rd.GetString(6),Genre=rd.IsDBNull(7)?null:rd.GetString(7),Year=rd.IsDBNull(8)?null:rd.GetInt32(8),Rating=rd.IsDBNull(9)?null:rd.GetDouble(9),StreamUrl=rd.IsDBNull(10)?null:rd.GetString(10),Extension=rd.IsDBNull(11)?null:rd.GetString(11)});
        return r;
    }

    /// <summary>
    /// Same read as GetMoviesAsync without the stream URL and extension columns.
    /// </summary>
    public async Task<List<Series>> GetSeriesAsync()
    {
        var r=new List<Series>(); await using var c=new SqliteConnection(ConnectionString); await c.OpenAsync(); using var cmd=c.CreateCommand();
        cmd.CommandText="SELECT id,provider_id,external_id,category_id,title,plot,poster_url,genre,year,rating FROM series ORDER BY title COLLATE NOCASE";
        using var rd=await cmd.ExecuteReaderAsync();
        while(await rd.ReadAsync()) r.Add(new Series{Id=rd.GetInt64(0),ProviderId=rd.GetInt64(1),ExternalId=rd.GetString(2),CategoryId=rd.IsDBNull(3)?null:rd.GetString(3),Title=rd.GetString(4),Plot=rd.IsDBNull(5)?null:rd.GetString(5),PosterUrl=rd.IsDBNull(6)?null:rd.GetString(6),Genre=rd.IsDBNull(7)?null:rd.GetString(7),Year=rd.IsDBNull(8)?null:rd.GetInt32(8),Rating=rd.IsDBNull(9)?null:rd.GetDouble(9)});
        return r;
    }

    /// <summary>
    /// General form of GetLiveCategoryNamesAsync for any content type, with the same last-row-wins
    /// rule for external ids shared between providers.
    /// </summary>
    public async Task<Dictionary<string,string>> GetCategoryNamesAsync(Core.Enums.ContentType type)
    {
        var r=new Dictionary<string,string>(); await using var c=new SqliteConnection(ConnectionString); await c.OpenAsync(); using var cmd=c.CreateCommand();
        cmd.CommandText="SELECT external_id,name FROM categories WHERE content_type=$t ORDER BY name COLLATE NOCASE"; cmd.Parameters.AddWithValue("$t",(int)type);
        using var rd=await cmd.ExecuteReaderAsync(); while(await rd.ReadAsync()) r[rd.GetString(0)]=rd.GetString(1);
        return r;
    }

    /// <summary>
    /// Returns null when no provider has this id; a NULL base_url becomes an empty string while
    /// other NULLs stay null.
    /// </summary>
    public async Task<Provider?> GetProviderAsync(long id)
    {
        await using var c=new SqliteConnection(ConnectionString); await c.OpenAsync(); using var cmd=c.CreateCommand();
        cmd.CommandText="SELECT id,name,type,base_url,username,password_enc,playlist_url,enabled,last_sync_utc FROM providers WHERE id=$id";
        cmd.Parameters.AddWithValue("$id",id); using var rd=await cmd.ExecuteReaderAsync();
        if(!await rd.ReadAsync()) return null;
        // RoundtripKind parses a stored "O" string ending in Z back to a DateTime of kind Utc;
        // mac_address, serial_number and device_id are not read here, unlike GetProvidersAsync.
        return new Provider{Id=rd.GetInt64(0),Name=rd.GetString(1),Type=(Core.Enums.ProviderType)rd.GetInt32(2),BaseUrl=rd.IsDBNull(3)?"":rd.GetString(3),Username=rd.IsDBNull(4)?null:rd.GetString(4),Password=rd.IsDBNull(5)?null:rd.GetString(5),PlaylistUrl=rd.IsDBNull(6)?null:rd.GetString(6),Enabled=rd.GetInt32(7)!=0,LastSyncUtc=rd.IsDBNull(8)?null:DateTime.Parse(rd.GetString(8),null,DateTimeStyles.RoundtripKind)};
    }

    /// <summary>
    /// Replaces every episode of one series with the given list in one transaction; an empty list
    /// leaves the series with no episodes.
    /// </summary>
    public async Task SaveEpisodesAsync(long seriesId, IReadOnlyCollection<Episode> episodes)
    {
        await using var c=new SqliteConnection(ConnectionString); await c.OpenAsync(); await using var tx=await c.BeginTransactionAsync();
        // The delete runs before the inserts so episodes left out of the new list disappear, and
        // since both share the transaction a failed insert restores the old set.
        using var del=c.CreateCommand(); del.Transaction=(SqliteTransaction)tx; del.CommandText="DELETE FROM episodes WHERE series_id=$s"; del.Parameters.AddWithValue("$s",seriesId); await del.ExecuteNonQueryAsync();
        foreach(var e in episodes)
        {
            using var cmd=c.CreateCommand(); cmd.Transaction=(SqliteTransaction)tx;
            cmd.CommandText="INSERT INTO episodes(series_id,external_id,season_number,episode_number,title,plot,stream_url,extension) VALUES($s,$e,$sn,$en,$t,$p,$u,$x)";
            cmd.Parameters.AddWithValue("$s",seriesId); cmd.Parameters.AddWithValue("$e",e.ExternalId); cmd.Parameters.AddWithValue("$sn",e.SeasonNumber); cmd.Parameters.AddWithValue("$en",e.EpisodeNumber); cmd.Parameters.AddWithValue("$t",e.Title); cmd.Parameters.AddWithValue("$p",(object?)e.Plot??DBNull.Value); cmd.Parameters.AddWithValue("$u",(object?)e.StreamUrl??DBNull.Value); cmd.Parameters.AddWithValue("$x",(object?)e.Extension??DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }
        await tx.CommitAsync();
    }

    /// <summary>
    /// Builds one key per favorite as "providerId:contentType:contentId", with the content type as
    /// its stored integer; provider 3, type 1 and content "42" give "3:1:42".
    /// </summary>
    public async Task<HashSet<string>> GetFavoriteKeysAsync()
    {
        var r=new HashSet<string>(); await using var c=new SqliteConnection(ConnectionString); await c.OpenAsync(); using var cmd=c.CreateCommand();
        cmd.CommandText="SELECT provider_id,content_type,content_id FROM favorites";
        using var rd=await cmd.ExecuteReaderAsync(); while(await rd.ReadAsync()) r.Add($"{rd.GetInt64(0)}:{rd.GetInt32(1)}:{rd.GetString(2)}");
        return r;
    }

    /// <summary>
    /// Adds the favorite if it is absent and returns true, or removes it and returns false; the
    /// lookup and the write are separate statements outside a transaction.
    /// </summary>
    public async Task<bool> ToggleFavoriteAsync(long providerId, Core.Enums.ContentType type, string contentId)
    {
        await using var c=new SqliteConnection(ConnectionString); await c.OpenAsync();
        using var q=c.CreateCommand(); q.CommandText="SELECT id FROM favorites WHERE provider_id=$p AND content_type=$t AND content_id=$i"; q.Parameters.AddWithValue("$p",providerId); q.Parameters.AddWithValue("$t",(int)type); q.Parameters.AddWithValue("$i",contentId);
        var existing=await q.ExecuteScalarAsync();
        if(existing!=null)
        {
            // The id found by the lookup is passed back as-is to delete exactly that row.
            using var del=c.CreateCommand(); del.CommandText="DELETE FROM favorites WHERE id=$id"; del.Parameters.AddWithValue("$id",existing); await del.ExecuteNonQueryAsync();
            return false;
        }
        using var ins=c.CreateCommand(); ins.CommandText="INSERT INTO favorites(provider_id,content_type,content_id,created_utc) VALUES($p,$t,$i,$d)"; ins.Parameters.AddWithValue("$p",providerId); ins.Parameters.AddWithValue("$t",(int)type); ins.Parameters.AddWithValue("$i",contentId); ins.Parameters.AddWithValue("$d",DateTime.UtcNow.ToString("O"));
        await ins.ExecuteNonQueryAsync(); return true;
    }

    public async Task<List<FavoriteItem>> GetFavoritesAsync()
    {
        // The numbers 0, 1 and 2 in the SQL route a favorite to the channels, movies or series
        // table, so they must match the content type integers stored by ToggleFavoriteAsync;
        // favorites whose content no longer exists are left out by the WHERE clause but stay in
        // the table, and rows come back newest first by the text of created_utc.
        var list=new List<FavoriteItem>(); await using var c=new SqliteConnection(ConnectionString); await c.OpenAsync();
        // Join against actual content tables to get real names
        const string sql=@"SELECT f.id,f.provider_id,f.content_type,f.content_id,
          CASE f.content_type WHEN 0 THEN ch.name WHEN 1 THEN m.title WHEN 2 THEN s.title END,
          CASE f.content_type WHEN 0 THEN ch.logo_url WHEN 1 THEN m.poster_url WHEN 2 THEN s.poster_url END,
          CASE f.content_type WHEN 0 THEN ch.stream_url WHEN 1 THEN m.stream_url ELSE NULL END,
          p.name,
          CASE f.content_type WHEN 0 THEN ch.id WHEN 1 THEN m.id WHEN 2 THEN s.id END
        FROM favorites f JOIN providers p ON p.id=f.provider_id
        LEFT JOIN channels ch ON f.content_type=0 AND ch.provider_id=f.provider_id AND ch.external_id=f.content_id
        LEFT JOIN movies m ON f.content_type=1 AND m.provider_id=f.provider_id AND m.external_id=f.content_id
        LEFT JOIN series s ON f.content_type=2 AND s.provider_id=f.provider_id AND s.external_id=f.content_id
        WHERE (f.content_type=0 AND ch.id IS NOT NULL) OR (f.content_type=1 AND m.id IS NOT NULL) OR (f.content_type=2 AND s.id IS NOT NULL)
        ORDER BY f.created_utc DESC";
        using var cmd=c.CreateCommand(); cmd.CommandText=sql;
        // Title falls back to "Unknown" only when the matched row's name or title is NULL;
        // Subtitle holds the provider name and LocalId the row id in the content table, and series
        // always have a null stream URL.
        using var rd=await cmd.ExecuteReaderAsync(); while(await rd.ReadAsync())
            list.Add(new FavoriteItem {FavoriteId=rd.GetInt64(0),ProviderId=rd.GetInt64(1),ContentType=(Core.Enums.ContentType)rd.GetInt32(2),ContentId=rd.GetString(3),Title=rd.IsDBNull(4)?"Unknown":rd.GetString(4),ImageUrl=rd.IsDBNull(5)?null:rd.GetString(5),StreamUrl=rd.IsDBNull(6)?null:rd.GetString(6),Subtitle=rd.IsDBNull(7)?null:rd.GetString(7),LocalId=rd.IsDBNull(8)?null:rd.GetInt64(8)});
        return list;
    }
    /// <summary>
    /// Replaces one EPG source with new channels and programmes in a transaction, then remaps
    /// channels to EPG channels; returns the id of the newly inserted source row.
    /// </summary>
    public async Task<long> SaveEpgAsync(long? providerId,string name,string source,IReadOnlyList<EpgChannel> channels,IReadOnlyList<EpgProgramme> programmes)
    {
        await using var c=new SqliteConnection(ConnectionString);await c.OpenAsync();await using var tx=await c.BeginTransactionAsync();
        // one source per provider (or per global URL): replace existing
        using var s=c.CreateCommand();s.Transaction=(SqliteTransaction)tx;
        // With a provider id the source is found by provider alone, taking the lowest id; without
        // one it is found among global sources by URL, so a global source keeps one row per URL.
        s.CommandText=providerId!=null? "SELECT id FROM epg_sources WHERE provider_id=$p ORDER BY id LIMIT 1" : "SELECT id FROM epg_sources WHERE provider_id IS NULL AND source_url=$u LIMIT 1";
        if(providerId!=null)s.Parameters.AddWithValue("$p",providerId.Value);else s.Parameters.AddWithValue("$u",source);
        var existing=await s.ExecuteScalarAsync();
        long sid;
        // The old source row is deleted rather than updated, so the new source always gets a fresh
        // id from the insert below.
        if(existing!=null){sid=(long)existing;using var del=c.CreateCommand();del.Transaction=(SqliteTransaction)tx;del.CommandText="DELETE FROM epg_sources WHERE id=$id";del.Parameters.AddWithValue("$id",sid);await del.ExecuteNonQueryAsync();}
        using var cmd=c.CreateCommand(); cmd.Transaction=(SqliteTransaction)tx;
        cmd.CommandText="INSERT INTO epg_sources(provider_id,name,source_url,enabled,last_sync_utc) VALUES($p,$n,$u,1,$now); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$p",providerId??(object)DBNull.Value);cmd.Parameters.AddWithValue("$n",name);cmd.Parameters.AddWithValue("$u",source);cmd.Parameters.AddWithValue("$now",DateTime.UtcNow.ToString("O"));
        // Both statements run in one command, so the scalar result is the new source's rowid.
        sid=(long)(await cmd.ExecuteScalarAsync())!;
        // channels
        var map=new Dictionary<string,long>(StringComparer.OrdinalIgnoreCase);
        // Maps each EPG external id, ignoring case, to its new row id so programmes can be linked;
        // if the input holds the same external id twice, both rows are inserted and the later id
        // wins in the map.
        foreach(var ch in channels){using var q=c.CreateCommand();q.Transaction=(SqliteTransaction)tx;q.CommandText="INSERT INTO epg_channels(epg_source_id,external_id,display_name,icon_url) VALUES($s,$e,$n,$i); SELECT last_insert_rowid();";q.Parameters.AddWithValue("$s",sid);q.Parameters.AddWithValue("$e",ch.ExternalId);q.Parameters.AddWithValue("$n",ch.DisplayName);q.Parameters.AddWithValue("$i",(object?)ch.IconUrl??DBNull.Value);var id=(long)(await q.ExecuteScalarAsync())!;map[ch.ExternalId]=id;}
        // Programmes whose channel id is not in the map are skipped silently; start and end are
        // stored as "O" strings, which the guide queries compare as text.
        foreach(var p in programmes){if(!map.TryGetValue(p.ChannelExternalId,out var cid))continue;using var q=c.CreateCommand();q.Transaction=(SqliteTransaction)tx;q.CommandText="INSERT INTO epg_programmes(epg_channel_id,start_utc,end_utc,title,subtitle,description,category,icon_url) VALUES($c,$s,$e,$t,$st,$d,$g,$i)";q.Parameters.AddWithValue("$c",cid);q.Parameters.AddWithValue("$s",p.StartUtc.ToString("O"));q.Parameters.AddWithValue("$e",p.EndUtc.ToString("O"));q.Parameters.AddWithValue("$t",p.Title);q.Parameters.AddWithValue("$st",(object?)p.Subtitle??DBNull.Value);q.Parameters.AddWithValue("$d",(object?)p.Description??DBNull.Value);q.Parameters.AddWithValue("$g",(object?)p.Category??DBNull.Value);q.Parameters.AddWithValue("$i",(object?)p.IconUrl??DBNull.Value);await q.ExecuteNonQueryAsync();}
        await tx.CommitAsync();
        // Runs after the commit because it opens its own connection, which reads only committed
        // rows.
        await AutoMapEpgAsync();
        return sid;
    }

    /// <summary>
    /// Links each channel to at most one EPG channel: first by its EPG id, ignoring case (match
    /// type 1, confidence 1), then by normalized name (match type 2, confidence 0.8). Channels with
    /// no match keep any mapping they already had.
    /// </summary>
    public async Task AutoMapEpgAsync()
    {
        await using var c=new SqliteConnection(ConnectionString);await c.OpenAsync();
        // pull candidates
        var chans=new List<(long id,long pid,string? epgId,string name)>();
        // All channels of all providers are loaded into memory, so the matching below compares
        // every channel with every candidate EPG channel.
        using(var l=c.CreateCommand()){l.CommandText="SELECT id,provider_id,epg_channel_id,name FROM channels";using var r=await l.ExecuteReaderAsync();while(await r.ReadAsync())chans.Add((r.GetInt64(0),r.GetInt64(1),r.IsDBNull(2)?null:r.GetString(2),r.GetString(3)));}
        var epgs=new List<(long id,long? pid,string ext,string name)>();
        // A NULL provider_id on the source marks a global EPG channel; a missing display name
        // becomes an empty string so Norm can process it.
        using(var l=c.CreateCommand()){l.CommandText="SELECT ec.id,es.provider_id,ec.external_id,COALESCE(ec.display_name,'') FROM epg_channels ec JOIN epg_sources es ON es.id=ec.epg_source_id";using var r=await l.ExecuteReaderAsync();while(await r.ReadAsync())epgs.Add((r.GetInt64(0),r.IsDBNull(1)?null:r.GetInt64(1),r.GetString(2),r.GetString(3)));}
        foreach(var ch in chans)
        {
            // Candidates are the global EPG channels plus those whose source belongs to the
            // channel's own provider.
            var cand=epgs.Where(e=>e.pid==null||e.pid==ch.pid).ToList();
            long matched=0;int type=1;double conf=1;
            // FirstOrDefault on the tuple list yields a default tuple with id 0 when nothing
            // matches, so 0 stands for no match here and relies on row ids never being 0.
            if(!string.IsNullOrWhiteSpace(ch.epgId)){matched=cand.FirstOrDefault(e=>string.Equals(e.ext,ch.epgId,StringComparison.OrdinalIgnoreCase)).id;}
            string nameKey=Norm(ch.name);
            if(matched==0)
            {
                // The first candidate, in load order, whose normalized display name or external id
                // equals the channel's normalized name wins; "News-24" and "news 24" both give
                // "news24".
                var hit=cand.FirstOrDefault(e=>Norm(e.name)==nameKey||Norm(e.ext)==nameKey);
                if(hit.id!=0){matched=hit.id;type=2;conf=0.8;}
            }
            if(matched!=0)
            {
                // The upsert on channel_id keeps one mapping per channel and overwrites it on each
                // run; each statement commits by itself since no transaction is open.
                using var ins=c.CreateCommand();ins.CommandText="INSERT INTO channel_epg_mapping(channel_id,epg_channel_id,match_type,confidence) VALUES($c,$e,$t,$f) ON CONFLICT(channel_id) DO UPDATE SET epg_channel_id=$e,match_type=$t,confidence=$f";
                ins.Parameters.AddWithValue("$c",ch.id);ins.Parameters.AddWithValue("$e",matched);ins.Parameters.AddWithValue("$t",type);ins.Parameters.AddWithValue("$f",conf);await ins.ExecuteNonQueryAsync();
            }
        }
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased with the invariant culture, so "Channel 5 HD"
    /// becomes "channel5hd"; a name with no letters or digits gives an empty key, which equals that
    /// of any other such name.
    /// </summary>
    static string Norm(string s)=>new string(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Returns, for every channel, the programme running at utc and the one after it; channels
    /// without a mapping or programmes still get an entry with both null. Each channel costs one
    /// query.
    /// </summary>
    public async Task<Dictionary<long,NowNextInfo>> GetNowNextAsync(DateTime utc)
    {
        var d=new Dictionary<long,NowNextInfo>();
        await using var c=new SqliteConnection(ConnectionString);await c.OpenAsync();
        // load channels, then for each channel fetch its programmes around utc
        var channels=await GetChannelsAsync();
        foreach(var ch in channels)
        {
            using var cmd=c.CreateCommand();
            // Takes the two earliest mapped programmes that end after utc; the comparison is on
            // "O" text, so utc should be of kind Utc to match the stored form with its trailing Z.
            cmd.CommandText="SELECT p.id,p.epg_channel_id,p.start_utc,p.end_utc,p.title,p.subtitle,p.description,p.category,p.icon_url FROM channel_epg_mapping m JOIN epg_programmes p ON p.epg_channel_id=m.epg_channel_id WHERE m.channel_id=$c AND p.end_utc>$now ORDER BY p.start_utc LIMIT 2";
            cmd.Parameters.AddWithValue("$c",ch.Id);cmd.Parameters.AddWithValue("$now",utc.ToString("O"));
            var progs=new List<EpgProgramme>();using var rd=await cmd.ExecuteReaderAsync();while(await rd.ReadAsync())progs.Add(ReadProgramme(rd));
            // With programmes 09:30-10:30 and 10:30-11:00 and utc at 10:00, the first is now and
            // the second is next; if the first starts at 10:15 instead, now is null and next is
            // that 10:15 programme, since only two rows are read.
            var now=progs.FirstOrDefault(p=>p.StartUtc<=utc && p.EndUtc>utc);
            var next=progs.FirstOrDefault(p=>p.StartUtc>utc);
            d[ch.Id]=new NowNextInfo(ch.Id,now,next);
        }
        return d;
    }

    /// <summary>
    /// Returns each channel with the mapped programmes that overlap the window, sorted by start;
    /// channels with nothing in the window are left out of the result.
    /// </summary>
    public async Task<List<GuideChannel>> GetGuideAsync(DateTime fromUtc,DateTime toUtc)
    {
        var channels=await GetChannelsAsync();
        var result=new List<GuideChannel>();
        await using var c=new SqliteConnection(ConnectionString);await c.OpenAsync();
        foreach(var ch in channels)
        {
            using var cmd=c.CreateCommand();
            // Overlap means ending after fromUtc and starting before toUtc: with a 10:00-12:00
            // window, a 09:00-10:00 programme is excluded and 11:30-12:30 is included.
            cmd.CommandText="SELECT p.id,p.epg_channel_id,p.start_utc,p.end_utc,p.title,p.subtitle,p.description,p.category,p.icon_url FROM channel_epg_mapping m JOIN epg_programmes p ON p.epg_channel_id=m.epg_channel_id WHERE m.channel_id=$c AND p.end_utc>$from AND p.start_utc<$to ORDER BY p.start_utc";
            cmd.Parameters.AddWithValue("$c",ch.Id);cmd.Parameters.AddWithValue("$from",fromUtc.ToString("O"));cmd.Parameters.AddWithValue("$to",toUtc.ToString("O"));
            var progs=new List<EpgProgramme>();using var rd=await cmd.ExecuteReaderAsync();while(await rd.ReadAsync())progs.Add(ReadProgramme(rd));
            if(progs.Count>0)result.Add(new GuideChannel(ch,progs));
        }
        return result;
    }

    /// <summary>
    /// Reads columns by position, so the SELECT lists in GetNowNextAsync and GetGuideAsync must
    /// keep this exact column order.
    /// </summary>
    static EpgProgramme ReadProgramme(Microsoft.Data.Sqlite.SqliteDataReader r)=>new()
    {
        Id=r.GetInt64(0),EpgChannelId=r.GetInt64(1),
        StartUtc=DateTime.Parse(r.GetString(2),null,System.Globalization.DateTimeStyles.RoundtripKind),
        EndUtc=DateTime.Parse(r.GetString(3),null,System.Globalization.DateTimeStyles.RoundtripKind),
        Title=r.GetString(4),Subtitle=r.IsDBNull(5)?null:r.GetString(5),Description=r.IsDBNull(6)?null:r.GetString(6),
        Category=r.IsDBNull(7)?null:r.GetString(7),IconUrl=r.IsDBNull(8)?null:r.GetString(8)
    };
    /// <summary>
    /// Returns only enabled Xtream providers with the fields needed to connect; Enabled,
    /// PlaylistUrl and LastSyncUtc are not set from the row.
    /// </summary>
    public async Task<List<Provider>> GetXtreamProvidersAsync()
    {
        var list=new List<Provider>();await using var c=new SqliteConnection(ConnectionString);await c.OpenAsync();
        // ORDER BY name here has no NOCASE, so the sort follows SQLite's binary order, unlike
        // GetProvidersAsync.
        using var cmd=c.CreateCommand();cmd.CommandText="SELECT id,name,base_url,username,password_enc FROM providers WHERE type=$t AND enabled=1 ORDER BY name";cmd.Parameters.AddWithValue("$t",(int)Core.Enums.ProviderType.Xtream);
        using var r=await cmd.ExecuteReaderAsync();while(await r.ReadAsync())list.Add(new Provider{Id=r.GetInt64(0),Name=r.GetString(1),Type=Core.Enums.ProviderType.Xtream,BaseUrl=r.IsDBNull(2)?"":r.GetString(2),Username=r.IsDBNull(3)?null:r.GetString(3),Password=r.IsDBNull(4)?null:r.GetString(4)});
        return list;
    }

    /// <summary>
    /// Returns every provider, enabled or not, with all stored columns, sorted by name without
    /// case.
    /// </summary>
    public async Task<List<Provider>> GetProvidersAsync()
    {
        var result = new List<Provider>();
        await using var c = new SqliteConnection(ConnectionString); await c.OpenAsync();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id,name,type,base_url,username,password_enc,mac_address,serial_number,device_id,playlist_url,enabled,last_sync_utc FROM providers ORDER BY name COLLATE NOCASE";
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            result.Add(new Provider
            {
                Id = r.GetInt64(0), Name = r.GetString(1), Type = (Core.Enums.ProviderType)r.GetInt32(2),
                BaseUrl = r.IsDBNull(3) ? "" : r.GetString(3), Username = r.IsDBNull(4) ? null : r.GetString(4),
                Password = r.IsDBNull(5) ? null : r.GetString(5), MacAddress = r.IsDBNull(6) ? null : r.GetString(6),
                SerialNumber = r.IsDBNull(7) ? null : r.GetString(7), DeviceId = r.IsDBNull(8) ? null : r.GetString(8),
                PlaylistUrl = r.IsDBNull(9) ? null : r.GetString(9), Enabled = r.GetInt32(10) != 0,
                LastSyncUtc = r.IsDBNull(11) ? null : DateTime.Parse(r.GetString(11), null, System.Globalization.DateTimeStyles.RoundtripKind)
            });
        }
        return result;
    }

    /// <summary>
    /// Overwrites the editable fields of the provider with p.Id; type, device fields and timestamps
    /// stay unchanged, and an id that matches no row changes nothing without an error.
    /// </summary>
    public async Task UpdateProviderAsync(Provider p)
    {
        await using var c = new SqliteConnection(ConnectionString); await c.OpenAsync();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE providers SET name=$n,base_url=$b,username=$u,password_enc=$pw,playlist_url=$pl,enabled=$en WHERE id=$id";
        cmd.Parameters.AddWithValue("$n", p.Name);
        // A null BaseUrl is written as NULL, which the read methods turn back into an empty
        // string.
        cmd.Parameters.AddWithValue("$b", (object?)p.BaseUrl ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$u", (object?)p.Username ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$pw", (object?)p.Password ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$pl", (object?)p.PlaylistUrl ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$en", p.Enabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", p.Id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// This statement deletes only the providers row; ClearProviderContentAsync is the method here
    /// that deletes the per-provider content tables.
    /// </summary>
    public async Task DeleteProviderAsync(long providerId)
    {
        await using var c = new SqliteConnection(ConnectionString); await c.OpenAsync();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM providers WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", providerId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Deletes the provider's EPG sources, categories, channels, movies and series in one
    /// transaction, so either all five deletes apply or none do; the provider row itself stays.
    /// </summary>
    public async Task ClearProviderContentAsync(long providerId)
    {
        await using var c = new SqliteConnection(ConnectionString); await c.OpenAsync();
        await using var tx = await c.BeginTransactionAsync();
        foreach (var table in new[] { "epg_sources", "categories", "channels", "movies", "series" })
        {
            using var cmd = c.CreateCommand(); cmd.Transaction = (SqliteTransaction)tx;
            // The table name comes from the fixed array above; only the provider id is passed as a
            // parameter.
            cmd.CommandText = $"DELETE FROM {table} WHERE provider_id=$p";
            cmd.Parameters.AddWithValue("$p", providerId);
            await cmd.ExecuteNonQueryAsync();
        }
        await tx.CommitAsync();
    }

    /// <summary>
    /// Sets only last_sync_utc to the current UTC time in the same "O" format the other writes use.
    /// </summary>
    public async Task TouchProviderSyncAsync(long providerId)
    {
        await using var c = new SqliteConnection(ConnectionString); await c.OpenAsync();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE providers SET last_sync_utc=$now WHERE id=$id";
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$id", providerId);
        await cmd.ExecuteNonQueryAsync();
    }
}
