/*
 * Holds one operation's timings, peak workspace bytes and error text; stage timings default to
 * null and the block ACL counters to zero.
 */
using System.Collections.Generic;

namespace Cyriren.SearchEngine.PgBlob;

public sealed record PgBlobQueryDiagnostic(
    string Operation,
    double Milliseconds,
    double QueueMilliseconds,
    long WorkspacePeakBytes,
    string? Error,
    IReadOnlyDictionary<string, double>? StageMilliseconds = null,
    long BlockAclClasses = 0,
    long BlockAclEvaluations = 0,
    long BlockAclCacheHits = 0);
