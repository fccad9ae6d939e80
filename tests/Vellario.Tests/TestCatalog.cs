using Microsoft.Data.Sqlite;
using Vellario.Data.Database;

namespace Vellario.Tests;

/// <summary>A new catalog in a folder of the test's own, made as the program's start makes it.</summary>
public sealed class TestCatalog
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("vellario-").FullName;
    public VellarioDatabase Database { get; }

    private TestCatalog()
    {
        // The Lame-O subfolder is not made here.
        Database = new VellarioDatabase(Path.Combine(Folder, "Lame-O", "vellario.db"));
    }

    /// <summary>
    /// The constructor is private so every catalog is initialized before a test sees it.
    /// </summary>
    public static async Task<TestCatalog> CreateAsync()
    {
        var catalog = new TestCatalog();
        await catalog.Database.InitializeAsync();
        return catalog;
    }

    public string WriteFile(string name, string text)
    {
        var path = Path.Combine(Folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Rows in a table, for what no program screen reads back.</summary>
    public long Count(string table) => (long)Scalar("SELECT COUNT(*) FROM " + table)!;

    /// <summary>The first value a query returns, for what no program screen reads back.</summary>
    public object? Scalar(string sql)
    {
        // A connection of its own per query, closed when it returns.
        using var c = new SqliteConnection(Database.ConnectionString);
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        // SQLite integers come back as Int64, which is why Count casts to long.
        return cmd.ExecuteScalar();
    }
}
