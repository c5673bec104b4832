namespace Cyriren.SearchEngine.PgBlob;

/// <summary>Process configuration reported with the telemetry.</summary>
public sealed record PgBlobTelemetryConfiguration(
    long CacheBytes,
    long QueryWorkspaceBytes,
    long QueryMemoryBytes,
    int ConcurrentQueries,
    long WriteWorkspaceBytes,
    int TimingSampleEvery,
    double FlushIntervalMinutes,
    bool ReadOnly);
