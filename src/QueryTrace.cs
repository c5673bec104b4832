/*
 * Attributes the elapsed time of one operation to QueryStage values, so each interval is charged
 * to exactly one stage. Switch closes the interval running since the last switch, and Measure
 * enters a nested stage that is left again on dispose. Snapshot reports milliseconds keyed by
 * stage name, the form Meter.Record parses. Context installs a fresh trace, or none, in an
 * AsyncLocal slot and later puts the earlier value back.
 */
using System.Diagnostics;

namespace Cyriren.SearchEngine.PgBlob;

/// <summary>Single-task exclusive attribution for a read-only operation.</summary>
internal sealed class QueryTrace
{
    private static readonly string[] Names = Enum.GetNames<QueryStage>();
    private readonly long[] _ticks = new long[Names.Length];
    private readonly Func<long> _clock;
    private readonly double _millisecondsPerTick;
    private long _last;
    /// <summary>
    /// Starts at the default QueryStage, which collects the time before the first switch.
    /// </summary>
    private QueryStage _stage;

    internal QueryTrace(Func<long>? clock = null, long frequency = 0)
    {
        _clock = clock ?? Stopwatch.GetTimestamp;
        // A frequency of zero means the Stopwatch tick rate; an injected clock with frequency 1000
        // counts one millisecond per tick.
        _millisecondsPerTick = 1000.0 / (frequency == 0 ? Stopwatch.Frequency : frequency);
        _last = _clock();
    }

    /// <summary>Charges the elapsed interval to the current stage and switches to another stage.</summary>
    public void Switch(QueryStage stage)
    {
        var now = _clock();
        _ticks[(int)_stage] += now - _last;
        _last = now;
        _stage = stage;
    }

    /// <summary>Exclusively measures a bounded scope and restores the enclosing stage.</summary>
    public Scope Measure(QueryStage stage)
    {
        var previous = _stage;
        Switch(stage);
        // Scopes must be disposed innermost first, because disposing out of order restores the
        // wrong enclosing stage.
        return new Scope(this, previous);
    }

    internal readonly struct Scope : IDisposable
    {
        private readonly QueryTrace _trace;
        private readonly QueryStage _previous;
        public Scope(QueryTrace trace, QueryStage previous) { _trace = trace; _previous = previous; }
        public void Dispose() => _trace.Switch(_previous);
    }

    internal readonly struct Context : IDisposable
    {
        private readonly AsyncLocal<QueryTrace?> _slot;
        private readonly QueryTrace? _previous;

        public Context(AsyncLocal<QueryTrace?> slot, bool enabled)
        {
            _slot = slot;
            _previous = slot.Value;
            slot.Value = enabled ? new QueryTrace() : null;
        }

        public void Dispose() => _slot.Value = _previous;
    }

    /// <summary>Converts the accumulated ticks of each stage to milliseconds.</summary>
    public IReadOnlyDictionary<string, double> Snapshot()
    {
        // Switching to the current stage charges the time up to now without changing stage, so
        // repeated snapshots keep growing.
        Switch(_stage);
        var values = new Dictionary<string, double>(Names.Length);
        for (var i = 0; i < Names.Length; i++) values.Add(Names[i], _ticks[i] * _millisecondsPerTick);
        return values;
    }
}
