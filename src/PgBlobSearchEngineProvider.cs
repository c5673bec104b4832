/*
 * Wraps one PgBlobProvider as a SearchEngineProvider, built by an extension method from a
 * connection string and options, with default options substituted when none are passed.
 */
using System;
using System.Threading.Tasks;
using Cyriren.SearchEngine.Api;

namespace Cyriren.SearchEngine.PgBlob;

public static class PgBlobProviderExtensions
{
    /// <summary>Creates a runtime-only PostgreSQL Blob SearchEngine from app-owned services/configuration.</summary>
    public static PgBlobSearchEngineProvider GetPgBlobProvider(this SearchEngineProviders providers, string connectionString, PgBlobOptions? options = null)
        => new(connectionString, options ?? new PgBlobOptions());
}

public sealed class PgBlobSearchEngineProvider : SearchEngineProvider, IAsyncDisposable
{
    public PgBlobProvider Engine { get; }

    internal PgBlobSearchEngineProvider(string connectionString, PgBlobOptions options)
        : this(new PgBlobProvider(connectionString, options), options)
    {
    }

    /// <summary>
    /// The factory lambda captures this engine, so it returns the same instance that Engine exposes
    /// and DisposeAsync disposes.
    /// </summary>
    private PgBlobSearchEngineProvider(PgBlobProvider engine, PgBlobOptions options)
        : base(() => engine, options)
        => Engine = engine;

    public ValueTask DisposeAsync() => Engine.DisposeAsync();
}
