/*
 * Immutable snapshot of one instance's telemetry: provider statistics, committed document counts,
 * per-index operation statistics, configuration, and process memory and garbage collection
 * figures.
 */
using System.Collections.Concurrent;

namespace Cyriren.SearchEngine.PgBlob;

/// <summary>
/// Indexes nests two string-keyed dictionaries, each leaf a PgBlobOperationStatistics; record
/// equality compares the arrays by reference.
/// </summary>
public sealed record PgBlobTelemetrySnapshot(
    string InstanceId,
    DateTimeOffset StartedAt,
    DateTimeOffset SavedAt,
    string Version,
    PgBlobStatistics Provider,
    long CommittedPutDocuments,
    long CommittedPatchDocuments,
    long CommittedDeleteDocuments,
    double[] LatencyUpperBoundsMilliseconds,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, PgBlobOperationStatistics>> Indexes,
    PgBlobTelemetryConfiguration Configuration,
    long ManagedHeapBytes,
    long TotalAllocatedBytes,
    long WorkingSetBytes,
    int[] GarbageCollections);
