using Cyriren.SearchEngine.Api;
using Npgsql;

namespace Cyriren.SearchEngine.PgBlob.Tests;

/// <summary>The test database (PGBLOB_TEST_CONNECTION, as .ci/run creates it) and small shared helpers.</summary>
internal static class TestDb
{
    public static string Connection =>
        Environment.GetEnvironmentVariable("PGBLOB_TEST_CONNECTION") ?? "Host=localhost;Username=postgres;Password=postgres;Database=pgblob_test";

    public static string NewIndexName(string prefix = "idx") => $"{prefix}_{Guid.NewGuid():N}";

    /// <summary>An empty database of its own, for tests of the schema itself.</summary>
    public static async Task<string> FreshDatabaseAsync()
    {
        var name = "pgblob_" + Guid.NewGuid().ToString("N");
        await ExecuteAsync(Connection, $"create database {name}");
        return new NpgsqlConnectionStringBuilder(Connection) { Database = name }.ToString();
    }

    public static async Task ExecuteAsync(string connection, string sql)
    {
        await using var c = new NpgsqlConnection(connection);
        await c.OpenAsync();
        await using var command = new NpgsqlCommand(sql, c);
        await command.ExecuteNonQueryAsync();
    }

    public static async Task<T> ScalarAsync<T>(string connection, string sql)
    {
        await using var c = new NpgsqlConnection(connection);
        await c.OpenAsync();
        await using var command = new NpgsqlCommand(sql, c);
        return (T)(await command.ExecuteScalarAsync())!;
    }

    public static Token Text(string name, string value, params Guid[] holders) =>
        new() { TokenName = name, StringValue = value, Holders = holders.Length == 0 ? [SearchEngine.PublicHolder] : holders };

    public static Token Number(string name, long value) => new() { TokenName = name, NumberValue = value, Holders = [SearchEngine.PublicHolder] };

    public static Document Doc(Guid id, params Token[] tokens) => new() { Id = id, Holders = [SearchEngine.PublicHolder], Tokens = tokens };
}
