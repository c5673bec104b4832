/*
 * Shared helpers for the PgBlob tests: the connection string, unique index and database names,
 * one-shot SQL commands and scalar reads on a new connection each time, a factory for a provider
 * with a fresh index, and builders for public tokens and documents. Test classes import it with
 * using static.
 */
using Cyriren.SearchEngine.Api;
using Npgsql;

namespace Cyriren.SearchEngine.PgBlob.Tests;

/// <summary>The test database (PGBLOB_TEST_CONNECTION, as .ci/run creates it) and small shared helpers.</summary>
internal static class TestDb
{
    /// <summary>
    /// Falls back to a local default when the environment variable is unset.
    /// </summary>
    public static string Connection =>
        Environment.GetEnvironmentVariable("PGBLOB_TEST_CONNECTION") ?? "Host=localhost;Username=postgres;Password=postgres;Database=pgblob_test";

    /// <summary>
    /// A hex Guid makes each name unique, so tests never share an index.
    /// </summary>
    public static string NewIndexName(string prefix = "idx") => $"{prefix}_{Guid.NewGuid():N}";

    /// <summary>An empty database of its own, for tests of the schema itself.</summary>
    public static async Task<string> FreshDatabaseAsync()
    {
        var name = "pgblob_" + Guid.NewGuid().ToString("N");
        // The name holds only a prefix and hex digits, so it can go unquoted into create database;
        // the command runs on the main test database.
        await ExecuteAsync(Connection, $"create database {name}");
        // Same connection settings, pointed at the new database.
        return new NpgsqlConnectionStringBuilder(Connection) { Database = name }.ToString();
    }

    public static async Task ExecuteAsync(string connection, string sql, params (string Name, object Value)[] parameters)
    {
        await using var c = new NpgsqlConnection(connection);
        await c.OpenAsync();
        await using var command = new NpgsqlCommand(sql, c);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        await command.ExecuteNonQueryAsync();
    }

    public static async Task<T> ScalarAsync<T>(string connection, string sql, params (string Name, object Value)[] parameters)
    {
        await using var c = new NpgsqlConnection(connection);
        await c.OpenAsync();
        await using var command = new NpgsqlCommand(sql, c);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        // The scalar is cast directly, so T must match the column type, for example long for
        // count(*).
        return (T)(await command.ExecuteScalarAsync())!;
    }

    /// <summary>Rows of an index's table, e.g. its pending documents.</summary>
    public static Task<long> RowsAsync(string table, string index) => ScalarAsync<long>(Connection,
        $"select count(*) from search_engine_blob.{table} t join search_engine_blob.indexes i on i.id=t.index_id where i.name=@name", ("name", index));

    /// <summary>A provider on the test database with a new index of the given fields.</summary>
    public static async Task<(PgBlobProvider Provider, string Index)> IndexAsync(PgBlobOptions? options, params string[] fields)
    {
        // The caller owns the returned provider and must dispose of it.
        var provider = new PgBlobProvider(Connection, options);
        var index = NewIndexName();
        await provider.CreateIndex(new() { IndexName = index, TokenNames = fields });
        return (provider, index);
    }

    /// <summary>
    /// With no holders given, the token is public.
    /// </summary>
    public static Token Text(string name, string value, params Guid[] holders) =>
        new() { TokenName = name, StringValue = value, Holders = holders.Length == 0 ? [SearchEngine.PublicHolder] : holders };

    public static Token Number(string name, long value) => new() { TokenName = name, NumberValue = value, Holders = [SearchEngine.PublicHolder] };

    public static Document Doc(Guid id, params Token[] tokens) => new() { Id = id, Holders = [SearchEngine.PublicHolder], Tokens = tokens };
}
