/*
 * Starts the search runtime. It validates the arguments, then uses a short-lived read-only
 * provider to confirm that the prepared index version exists. It then opens a writable provider,
 * sets up the index and warms the working set under a timeout. On success the returned runtime
 * owns that provider and disposes it in DisposeAsync. On any failure the provider is disposed and
 * the original exception is rethrown.
 */
using System.Collections.Concurrent;
using System.Linq;

namespace Cyriren.SearchEngine.PgBlob;

/// <summary>Runtime приложения: индекс, асинхронный движок и синхронный прогрев рабочего набора.</summary>
public sealed class DocumentSearchRuntime : IAsyncDisposable
{
    private readonly PgBlobSearchEngineProvider _provider;
    public ISearchIndex Index { get; }
    public Cyriren.SearchEngine.Api.WarmupWorkingSetResponse Warmup { get; }
    public PgBlobProvider Engine => _provider.Engine;

    private DocumentSearchRuntime(PgBlobSearchEngineProvider provider, ISearchIndex index,
        Cyriren.SearchEngine.Api.WarmupWorkingSetResponse warmup)
    {
        _provider = provider;
        Index = index;
        Warmup = warmup;
    }

    public static async Task<DocumentSearchRuntime> StartAsync(
        string connectionString, SearchIndexDefinition definition, Action<string> log,
        Action<PgBlobQueryDiagnostic>? onQuery = null, CancellationToken ct = default,
        PgBlobOptions? options = null, int warmupDocuments = 100_000,
        TimeSpan? warmupTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(log);
        // The warmup size must be between 1 and 200,000 inclusive.
        if (warmupDocuments is < 1 or > 200_000) throw new ArgumentOutOfRangeException(nameof(warmupDocuments));
        // Caller options that are read-only or that defer access-index builds are rejected.
        if (options?.ReadOnly == true || options?.DeferAccessIndexBuild == true)
            throw new ArgumentException("The application runtime requires a writable provider with access indexing enabled.", nameof(options));
        // A zero or negative timeout is rejected. A null timeout falls back to five minutes.
        if (warmupTimeout is { } timeout && timeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(warmupTimeout));
        // For example, index name "Docs" with version 3 gives "docs.3". The same name is used for
        // the state check and for the warmup.
        var name = $"{definition.IndexName}.{definition.IndexVersionNumber}".ToLowerInvariant();
        // The probe is read-only and is disposed before the writable provider is created.
        await using (var probe = new PgBlobProvider(connectionString, new() { ReadOnly = true }))
        {
            var state = await probe.GetIndexState(new() { IndexName = name, FullState = false }, ct);
            if (!state.Versions.Any(v => v.Version == definition.IndexVersionNumber))
                throw new InvalidOperationException($"Подготовленный индекс {name} не найден.");
        }
        // Without caller options, the defaults allow an 8 GiB cache, a 2 GiB query-memory limit
        // and 16 concurrent queries. With caller options, the caller's own callbacks win and the
        // parameters fill only the missing ones.
        var provider = SearchEngine.Providers.GetPgBlobProvider(connectionString, options is null
            ? new() { ReadOnly = false, DeferAccessIndexBuild = false, CacheBytes = 8L << 30,
                QueryWorkspaceBytes = 128L << 20, QueryMemoryBytes = 2L << 30, ConcurrentQueries = 16,
                WriteWorkspaceBytes = 256L << 20, FlushEstimatedBytes = 8L << 20,
                MaxPendingEstimatedBytes = 128L << 20, WriteBatchDocuments = 512, FlushDocuments = 1024,
                MaintenanceInterval = TimeSpan.FromSeconds(30), CommandTimeoutSeconds = 60,
                CollectQueryTimings = false, Log = log, QueryCompleted = onQuery }
            : options with { Log = options.Log ?? log, QueryCompleted = options.QueryCompleted ?? onQuery });
        Exception? end = null;
        try
        {
            var index = await provider.SetupIndex(definition, ct);
            // The linked source cancels the warmup either when the caller cancels or when the
            // timeout elapses.
            using var warmupTimeoutSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
            warmupTimeoutSource.CancelAfter(warmupTimeout ?? TimeSpan.FromMinutes(5));
            var warmup = await provider.Engine.WarmupWorkingSet(new() { IndexName = name,
                Count = warmupDocuments, BatchSize = 128, CacheBudgetPercent = 70, AccessBudgetPercent = 20 },
                warmupTimeoutSource.Token);
            if (!warmup.Supported) throw new InvalidOperationException("Прогрев PgBlob не поддержан.");
            // A partial warmup is only logged. It does not fail startup.
            var partial = warmup.AccessBudgetReached || warmup.DataBudgetReached || warmup.SkippedDocuments > 0;
            log($"Прогрев завершён: {warmup.DocumentsWarmed}/{warmup.SelectedDocuments}, " +
                $"востребованных выбрано={warmup.DemandDocumentsSelected}, " +
                $"новых={warmup.RecentDocumentsSelected}, частичный={partial}, " +
                $"кэш={warmup.CacheBytes} байт.");
            // Returning inside the try hands ownership of the provider to the runtime, so the
            // disposal below is skipped.
            return new DocumentSearchRuntime(provider, index, warmup);
        }
        catch (Exception exception) { end = exception; }
        // This is reached only after an exception has been caught.
        await provider.DisposeAsync();
        // Rethrowing this way keeps the original stack trace.
        if (end is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(end).Throw();
        // Every path must end in a return or a throw. Here end is always set, so this line is not
        // reached.
        throw new System.Diagnostics.UnreachableException();
    }

    public ValueTask DisposeAsync()
    {
        return _provider.DisposeAsync();
    }
}
