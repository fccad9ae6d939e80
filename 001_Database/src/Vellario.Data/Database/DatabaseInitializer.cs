/*
 * Opens a SQLite connection to the given file and runs one multi-statement script that creates the
 * provider, catalog, favorites and EPG tables and one index. Every statement uses IF NOT EXISTS,
 * so InitializeAsync can run at each start. Existing tables are left as they are, even if their
 * columns differ from the script.
 */
using Microsoft.Data.Sqlite;

namespace Vellario.Data.Database;

/// <summary>Creates the catalog schema where it is absent. Times are stored as ISO 8601 ("O") text.</summary>
public sealed class DatabaseInitializer
{
    /// <summary>
    /// File path, placed straight into the connection string.
    /// </summary>
    private readonly string _path;

    public DatabaseInitializer(string databasePath)
    {
        _path = databasePath;
    }

    /// <summary>
    /// Deleting a provider cascades to its categories, channels, movies, series, favorites and EPG
    /// sources, and on through episodes, EPG channels, programmes and mappings, wherever SQLite
    /// enforces foreign keys. Only categories carry a UNIQUE key. Because channel_id is the primary
    /// key of channel_epg_mapping, a channel maps to at most one EPG channel. The index on
    /// (epg_channel_id, end_utc) serves lookups by end time. Those lookups compare text, so every
    /// stored time must use the same ISO 8601 form.
    /// </summary>
    private const string Schema = @"
CREATE TABLE IF NOT EXISTS providers(
  id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, type INTEGER NOT NULL,
  base_url TEXT, username TEXT, password_enc TEXT, mac_address TEXT, serial_number TEXT, device_id TEXT,
  playlist_url TEXT, enabled INTEGER NOT NULL DEFAULT 1, created_utc TEXT, last_sync_utc TEXT);
CREATE TABLE IF NOT EXISTS categories(
  id INTEGER PRIMARY KEY AUTOINCREMENT, provider_id INTEGER NOT NULL REFERENCES providers(id) ON DELETE CASCADE,
  external_id TEXT NOT NULL, name TEXT NOT NULL, content_type INTEGER NOT NULL,
  UNIQUE(provider_id, external_id, content_type));
CREATE TABLE IF NOT EXISTS channels(
  id INTEGER PRIMARY KEY AUTOINCREMENT, provider_id INTEGER NOT NULL REFERENCES providers(id) ON DELETE CASCADE,
  external_id TEXT NOT NULL, category_id TEXT, name TEXT NOT NULL, channel_number INTEGER, logo_url TEXT,
  stream_url TEXT, epg_channel_id TEXT, has_catchup INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS movies(
  id INTEGER PRIMARY KEY AUTOINCREMENT, provider_id INTEGER NOT NULL REFERENCES providers(id) ON DELETE CASCADE,
  external_id TEXT NOT NULL, category_id TEXT, title TEXT NOT NULL, plot TEXT, poster_url TEXT, genre TEXT,
  year INTEGER, rating REAL, stream_url TEXT, extension TEXT);
CREATE TABLE IF NOT EXISTS series(
  id INTEGER PRIMARY KEY AUTOINCREMENT, provider_id INTEGER NOT NULL REFERENCES providers(id) ON DELETE CASCADE,
  external_id TEXT NOT NULL, category_id TEXT, title TEXT NOT NULL, plot TEXT, poster_url TEXT, genre TEXT,
  year INTEGER, rating REAL);
CREATE TABLE IF NOT EXISTS episodes(
  id INTEGER PRIMARY KEY AUTOINCREMENT, series_id INTEGER NOT NULL REFERENCES series(id) ON DELETE CASCADE,
  external_id TEXT NOT NULL, season_number INTEGER NOT NULL, episode_number INTEGER NOT NULL, title TEXT NOT NULL,
  plot TEXT, stream_url TEXT, extension TEXT);
CREATE TABLE IF NOT EXISTS favorites(
  id INTEGER PRIMARY KEY AUTOINCREMENT, provider_id INTEGER NOT NULL REFERENCES providers(id) ON DELETE CASCADE,
  content_type INTEGER NOT NULL, content_id TEXT NOT NULL, created_utc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS epg_sources(
  id INTEGER PRIMARY KEY AUTOINCREMENT, provider_id INTEGER REFERENCES providers(id) ON DELETE CASCADE,
  name TEXT NOT NULL, source_url TEXT NOT NULL, enabled INTEGER NOT NULL DEFAULT 1, last_sync_utc TEXT);
CREATE TABLE IF NOT EXISTS epg_channels(
  id INTEGER PRIMARY KEY AUTOINCREMENT, epg_source_id INTEGER NOT NULL REFERENCES epg_sources(id) ON DELETE CASCADE,
  external_id TEXT NOT NULL, display_name TEXT, icon_url TEXT);
CREATE TABLE IF NOT EXISTS epg_programmes(
  id INTEGER PRIMARY KEY AUTOINCREMENT, epg_channel_id INTEGER NOT NULL REFERENCES epg_channels(id) ON DELETE CASCADE,
  start_utc TEXT NOT NULL, end_utc TEXT NOT NULL, title TEXT NOT NULL, subtitle TEXT, description TEXT,
  category TEXT, icon_url TEXT);
CREATE INDEX IF NOT EXISTS ix_epg_programmes_channel_end ON epg_programmes(epg_channel_id, end_utc);
CREATE TABLE IF NOT EXISTS channel_epg_mapping(
  channel_id INTEGER PRIMARY KEY REFERENCES channels(id) ON DELETE CASCADE,
  epg_channel_id INTEGER NOT NULL REFERENCES epg_channels(id) ON DELETE CASCADE,
  match_type INTEGER NOT NULL, confidence REAL NOT NULL);";

    public async Task InitializeAsync()
    {
        // Microsoft.Data.Sqlite's default mode creates the file when it is missing, and the
        // connection is disposed when the method ends.
        await using var c = new SqliteConnection($"Data Source={_path}");
        await c.OpenAsync();
        using var cmd = c.CreateCommand();
        cmd.CommandText = Schema;
        // Runs the statements in order, each committed on its own. If one fails, the tables
        // created before it stay, and a rerun creates the rest.
        await cmd.ExecuteNonQueryAsync();
    }
}
