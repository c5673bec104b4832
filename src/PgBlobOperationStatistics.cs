/*
 * Immutable statistics for one operation: call and error counts, total, peak and queue
 * milliseconds, latency bucket counts, per-stage totals and block ACL counters.
 */
using System.Collections.Concurrent;

namespace Cyriren.SearchEngine.PgBlob;

/// <summary>
/// Record equality compares LatencyBuckets by array reference, not by contents.
/// </summary>
public sealed record PgBlobOperationStatistics(
    long Calls,
    long Errors,
    double TotalMilliseconds,
    double MaxMilliseconds,
    double QueueMilliseconds,
    long WorkspacePeakBytes,
    long[] LatencyBuckets,
    long TimedSamples,
    IReadOnlyDictionary<string, double> StageTotalMilliseconds,
    long BlockAclClasses,
    long BlockAclEvaluations,
    long BlockAclCacheHits);
