/*
 * Keeps in-memory operation statistics per index name. Get and Measure pick a Meter for an index
 * and an operation, creating one Meter per known operation the first time an index is admitted.
 * Each Meter accumulates counts, timings, a latency histogram, stage totals and access-control
 * counters with interlocked updates, so callers never take a lock to record. Snapshot turns the
 * counters back into milliseconds and keeps only operations that have calls.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Cyriren.SearchEngine.PgBlob;

/// <summary>Per-index lightweight operation statistics.</summary>
internal sealed class PgBlobTelemetry
{
    /// <summary>
    /// Index names compare case-insensitively, so differently cased names share one set of meters.
    /// </summary>
    private readonly ConcurrentDictionary<string, Meter[]> _indexes =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serializes admission of new names so the 64-index cap check and the insert happen as one
    /// step.
    /// </summary>
    private readonly object _admission = new();

    /// <summary>
    /// Upper limits in milliseconds of the latency histogram buckets; each Meter keeps one extra
    /// bucket for durations above the last bound.
    /// </summary>
    internal static readonly double[] Bounds =
        [1, 2, 5, 10, 20, 50, 100, 200, 500, 1000, 2000, 5000, 10000, 30000, 60000];

    /// <summary>
    /// A name's position is its meter's position in each index's array.
    /// </summary>
    private static readonly string[] Operations =
    [
        "CountDocuments", "SearchDocuments", "LoadDocuments", "TokensByNames", "SearchTokens", "RankedSearchDocuments",
        "WarmupWorkingSet", "PutDocuments", "PatchDocuments", "DeleteDocuments", "Maintain", "Other"
    ];

    internal Activity Measure(string name, string operation) => new(Get(name, operation));

    internal Meter Get(string name, string operation)
    {
        if (!_indexes.TryGetValue(name, out var meters))
        {
            lock (_admission)
            {
                // Once 64 names are stored, any new name is counted under "<other-indexes>", which
                // can itself become the 65th entry; such names miss the lock-free lookup above on
                // every call.
                if (_indexes.Count >= 64 && !_indexes.ContainsKey(name)) name = "<other-indexes>";
                meters = _indexes.GetOrAdd(name, _ => [.. Operations.Select(_ => new Meter())]);
            }
        }
        var index = Array.IndexOf(Operations, operation);
        // Operations not in the list are counted under the last entry, Other.
        return meters[index < 0 ? Operations.Length - 1 : index];
    }

    internal sealed class Meter
    {
        private readonly long[] _buckets = new long[PgBlobTelemetry.Bounds.Length + 1];
        private readonly long[] _stages = new long[Enum.GetValues<QueryStage>().Length];
        /// <summary>
        /// Durations and queue time are held in whole microseconds; _workspace is a high-water mark
        /// rather than a sum, and _timed counts only records that carried stage timings.
        /// </summary>
        private long _calls, _errors, _microseconds, _maximum, _queue, _workspace, _timed;
        private long _aclClasses, _aclEvaluations, _aclHits;

        internal void Record(
            double milliseconds,
            double queue,
            long workspace,
            bool error,
            IReadOnlyDictionary<string, double>? stages = null,
            long aclClasses = 0,
            long aclEvaluations = 0,
            long aclHits = 0)
        {
            // Fractions of a microsecond are truncated.
            var micros = (long)(milliseconds * 1000);
            Interlocked.Add(ref _microseconds, micros);
            Max(ref _maximum, micros);
            Max(ref _workspace, workspace);
            Interlocked.Add(ref _queue, (long)(queue * 1000));
            if (error) Interlocked.Increment(ref _errors);
            // Bucket i holds durations above Bounds[i-1] and at most Bounds[i]: 7 ms passes 1, 2
            // and 5 and lands in bucket 3, exactly 5 ms lands in bucket 2, and 90000 ms lands in
            // the final bucket 15.
            var i = 0; while (i < Bounds.Length && milliseconds > Bounds[i]) i++;
            Interlocked.Increment(ref _buckets[i]);
            if (stages is not null)
            {
                // Names not defined in QueryStage are skipped; the unsigned comparison also
                // rejects numeric strings, including negative ones, that Enum.TryParse accepts but
                // that fall outside the array.
                foreach (var (name, value) in stages)
                    if (Enum.TryParse<QueryStage>(name, out var stage) && (uint)stage < (uint)_stages.Length)
                        Interlocked.Add(ref _stages[(int)stage], (long)(value * 1000));
                // Counted once per record that has stages, even when none of its names matched, so
                // stage totals can be averaged over timed records rather than all calls.
                Interlocked.Increment(ref _timed);
            }
            Interlocked.Add(ref _aclClasses, aclClasses);
            Interlocked.Add(ref _aclEvaluations, aclEvaluations);
            Interlocked.Add(ref _aclHits, aclHits);
            Interlocked.Increment(ref _calls);
        }

        /// <summary>
        /// Raises field to value without a lock. It returns as soon as the stored value is already
        /// at least value, and it retries when another thread changed the field between the read
        /// and the exchange. Fields start at zero, so negative values are never stored.
        /// </summary>
        internal static void Max(ref long field, long value)
        {
            long observed;
            do { observed = Interlocked.Read(ref field); if (observed >= value) return; }
            while (Interlocked.CompareExchange(ref field, value, observed) != observed);
        }

        /// <summary>
        /// Each counter is read on its own, so a concurrent Record can leave Calls one ahead of the
        /// bucket totals.
        /// </summary>
        internal PgBlobOperationStatistics Snapshot() => new(
            Interlocked.Read(ref _calls), Interlocked.Read(ref _errors),
            Interlocked.Read(ref _microseconds) / 1000.0, Interlocked.Read(ref _maximum) / 1000.0,
            Interlocked.Read(ref _queue) / 1000.0, Interlocked.Read(ref _workspace),
            [.. _buckets.Select((_, i) => Interlocked.Read(ref _buckets[i]))],
            Interlocked.Read(ref _timed),
            Enum.GetValues<QueryStage>().ToDictionary(s => s.ToString(), s => Interlocked.Read(ref _stages[(int)s]) / 1000.0),
            Interlocked.Read(ref _aclClasses), Interlocked.Read(ref _aclEvaluations), Interlocked.Read(ref _aclHits));
    }

    internal sealed class Activity : IDisposable
    {
        private readonly Meter _meter;
        private readonly long _started;
        private bool _success;
        public Activity(Meter meter) { _meter = meter; _started = Stopwatch.GetTimestamp(); }
        internal void Complete() => _success = true;
        /// <summary>
        /// The outcome is an error unless Complete ran before Dispose; queue time, workspace and
        /// stage timings are recorded as zero.
        /// </summary>
        public void Dispose() => _meter.Record(Stopwatch.GetElapsedTime(_started).TotalMilliseconds, 0, 0, !_success);
    }

    /// <summary>
    /// Every admitted index appears, even one whose inner dictionary is empty because none of its
    /// operations has calls.
    /// </summary>
    internal IReadOnlyDictionary<string, IReadOnlyDictionary<string, PgBlobOperationStatistics>> Snapshot() =>
        _indexes.ToDictionary(p => p.Key, p => p.Value
            .Select((m, i) => (Operations[i], m.Snapshot()))
            .Where(a => a.Item2.Calls > 0)
            .ToDictionary(b => b.Item1, c => c.Item2) as IReadOnlyDictionary<string, PgBlobOperationStatistics>);
}
