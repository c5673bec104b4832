/*
 * Holds the tuning settings for the blob-backed search engine as an immutable record with
 * defaults. Validate checks the numeric and time settings together and throws
 * ArgumentOutOfRangeException on any out-of-range or inconsistent value. Several byte budgets are
 * ordered against each other, for example query memory must be at least the query workspace.
 */
namespace Cyriren.SearchEngine.PgBlob;

public sealed record PgBlobOptions : ISearchEngineOptions
{
    /// <summary>
    /// 134_217_728 bytes is 128 MiB; Validate allows zero here but no negative value.
    /// </summary>
    public long CacheBytes { get; init; } = 134_217_728;
    public long QueryWorkspaceBytes { get; init; } = 67_108_864;
    /// <summary>
    /// 256 MiB by default, which meets Validate's rule that it must be at least QueryWorkspaceBytes
    /// (64 MiB).
    /// </summary>
    public long QueryMemoryBytes { get; init; } = 268_435_456;
    public int ConcurrentQueries { get; init; } = 4;
    public int WriteBatchDocuments { get; init; } = 512;
    public int FlushDocuments { get; init; } = 1024;
    /// <summary>
    /// 8L &lt;&lt; 20 is 8 MiB; Validate requires at least 65,536 bytes.
    /// </summary>
    public long FlushEstimatedBytes { get; init; } = 8L << 20;
    /// <summary>
    /// 32 MiB by default; Validate rejects any value below FlushEstimatedBytes.
    /// </summary>
    public long MaxPendingEstimatedBytes { get; init; } = 32L << 20;
    public bool DeferAccessIndexBuild { get; init; }
    public bool ReadOnly { get; init; }
    public bool AutoMigrateSchema { get; init; } = true;
    public int AnalyzeAfterChanges { get; init; } = 10_000;
    public int PartitionDocuments { get; init; } = 4096;
    /// <summary>
    /// 256 KiB by default; Validate keeps it between 4096 bytes and MaximumBlobBytes.
    /// </summary>
    public int TargetBlockBytes { get; init; } = 262_144;
    public int TargetDocumentBytes { get; init; } = 262_144;
    public int CommandTimeoutSeconds { get; init; } = 60;
    /// <summary>
    /// 64 &lt;&lt; 20 is 64 MiB, the upper bound for both target sizes above.
    /// </summary>
    public int MaximumBlobBytes { get; init; } = 64 << 20;
    public long WriteWorkspaceBytes { get; init; } = 64L << 20;
    public TimeSpan MaintenanceInterval { get; init; } = TimeSpan.FromSeconds(60);
    public Action<string>? Log { get; init; }
    public Action<PgBlobQueryDiagnostic>? QueryCompleted { get; init; }
    public bool CollectQueryTimings { get; init; }
    public bool IncrementalSortWindows { get; init; } = true;
    public bool CollectStatistics { get; init; } = true;
    public bool PersistStatistics { get; init; } = true;
    public bool TrackDocumentDemand { get; init; } = true;
    public int DemandBufferDocuments { get; init; } = 200_000;
    public int DemandHistoryDocuments { get; init; } = 200_000;
    public TimeSpan DemandRetention { get; init; } = TimeSpan.FromDays(30);
    /// <summary>
    /// The 30-minute default is the lowest value Validate accepts; 60 minutes is the highest.
    /// </summary>
    public TimeSpan StatisticsFlushInterval { get; init; } = TimeSpan.FromMinutes(30);
    public int StatisticsTimingSampleEvery { get; init; } = 128;
    internal Action<string>? FaultPoint { get; init; }
    /// <summary>Width of an access partition in document ids.</summary>
    internal const int DocumentPartitionSize = AccessDocuments.PartitionSize;
    /// <summary>Largest number of ids sent in one query parameter.</summary>
    internal int MaximumQueryItems { get; init; } = 10_000;
    internal TimeProvider StatisticsTimeProvider { get; init; } = TimeProvider.System;
    /// <summary>
    /// Always returns an empty list, and the timeout below is always zero, so these two cannot be
    /// set through this record.
    /// </summary>
    public IReadOnlyList<Query>? CachedQueries => [];
    public TimeSpan QueryCacheTimeout => TimeSpan.Zero;

    internal void Validate()
    {
        // Zero is allowed only for CacheBytes and StatisticsTimingSampleEvery; the demand sizes
        // must fall between 1 and 1,000,000.
        if (
            CacheBytes < 0 ||
            QueryWorkspaceBytes < 65_536 ||
            QueryMemoryBytes < QueryWorkspaceBytes ||
            ConcurrentQueries < 1 ||
            WriteBatchDocuments < 1 ||
            FlushDocuments < 1 ||
            AnalyzeAfterChanges < 1 ||
            PartitionDocuments < 1 ||
            CommandTimeoutSeconds < 1 ||
            MaximumBlobBytes < 4096 ||
            WriteWorkspaceBytes < 65_536 ||
            FlushEstimatedBytes < 65_536 ||
            MaxPendingEstimatedBytes < FlushEstimatedBytes ||
            TargetDocumentBytes < 4096 ||
            TargetDocumentBytes > MaximumBlobBytes ||
            TargetBlockBytes < 4096 ||
            TargetBlockBytes > MaximumBlobBytes ||
            MaintenanceInterval <= TimeSpan.Zero ||
            StatisticsFlushInterval < TimeSpan.FromMinutes(30) ||
            StatisticsFlushInterval > TimeSpan.FromMinutes(60) ||
            StatisticsTimingSampleEvery < 0 ||
            DemandBufferDocuments is < 1 or > 1_000_000 ||
            DemandHistoryDocuments is < 1 or > 1_000_000 ||
            DemandRetention <= TimeSpan.Zero ||
            DemandRetention > TimeSpan.FromDays(3650))
        {
            // The exception names the whole options type, so it does not say which setting failed.
            throw new ArgumentOutOfRangeException(nameof(PgBlobOptions));
        }
    }
}
