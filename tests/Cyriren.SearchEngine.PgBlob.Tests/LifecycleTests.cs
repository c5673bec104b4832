/*
 * Integration tests that run PgBlobProvider against a live PostgreSQL database through
 * TestDb.Connection, each on an index name from NewIndexName. LifecycleTests creates index
 * versions, reads their state, drops one and checks that option values out of range make the
 * constructor throw. StatisticsTests runs queries and checks the counters, the per-query
 * diagnostics and the telemetry they produce, and that telemetry reaches the statistics table both
 * on demand and from the timed loop. Rows are read straight from the search_engine_blob schema
 * with ScalarAsync where the provider API does not show them.
 */
using Cyriren.SearchEngine.Api;
using static Cyriren.SearchEngine.PgBlob.Tests.TestDb;

namespace Cyriren.SearchEngine.PgBlob.Tests;

public sealed class LifecycleTests
{
    [Fact]
    public async Task IndexVersionsAreCreatedListedAndDropped()
    {
        await using var provider = new PgBlobProvider(Connection);
        var name = NewIndexName("Life");
        await provider.CreateIndex(new() { IndexName = name + ".1", TokenNames = ["a"] });
        // The text after the dot is read as the version. B and b are expected to become one token
        // name, because TokenNames lists only a and b.
        await provider.CreateIndex(new() { IndexName = name + ".2", TokenNames = ["B", "a", "b"] });
        // Creating version 2 again with other names must leave it unchanged, because "other" never
        // appears in the state.
        await provider.CreateIndex(new() { IndexName = name + ".2", TokenNames = ["other"] });
        await provider.PutDocuments(new() { IndexName = name + ".2", Documents = [Doc(Guid.NewGuid(), Text("a", "x"), Text("b", "y")), Doc(Guid.NewGuid(), Text("a", "x"))] });

        var state = await provider.GetIndexState(new() { IndexName = name + ".2", FullState = true });
        // The state reports the base name in lower case.
        Assert.Equal((name.ToLowerInvariant(), 2), (state.IndexName, state.IndexVersion));
        Assert.Equal(["a", "b"], state.TokenNames);
        Assert.Equal([1, 2], state.Versions.Select(v => v.Version));
        var current = state.Versions[1];
        Assert.Equal(2, current.TotalDocuments);
        // Both documents have a = "x" and only one has b = "y". So a has one value linked twice,
        // and b has one value linked once.
        Assert.Equal([("a", 1, 2), ("b", 1, 1)], current.Tokens.Select(t => (t.TokenName, t.TotalCount, t.TotalLinks)));

        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => provider.DropIndex(new() { IndexName = name + ".2", Timeout = TimeSpan.FromSeconds(-1) }));
        await provider.DropIndex(new() { IndexName = name + ".2", Timeout = TimeSpan.FromSeconds(5) });
        // After the drop, asking for version 2 gives -1, while version 1 is still listed below.
        Assert.Equal(-1, (await provider.GetIndexState(new() { IndexName = name + ".2" })).IndexVersion);
        // No token row may remain whose index row is gone.
        Assert.Equal(0, await ScalarAsync<long>(Connection, "select count(*) from search_engine_blob.tokens t where not exists(select 1 from search_engine_blob.indexes i where i.id=t.index_id)"));
        Assert.Equal([1], (await provider.GetIndexState(new() { IndexName = name + ".1" })).Versions.Select(v => v.Version));
    }

    [Fact]
    public void OutOfRangeOptionsAreRejected()
    {
        // Each options object sets a single value that the constructor must refuse.
        foreach (var options in new PgBlobOptions[] { new() { QueryWorkspaceBytes = 1024 }, new() { StatisticsFlushInterval = TimeSpan.FromMinutes(5) }, new() { TargetBlockBytes = 128 << 20 }, new() { DemandRetention = TimeSpan.Zero } })
            Assert.Throws<ArgumentOutOfRangeException>(() => new PgBlobProvider(Connection, options));
    }
}

public sealed class StatisticsTests
{
    /// <summary>Runs every timer of the statistics loop at 50 ms instead of its interval.</summary>
    private sealed class FastTimers : TimeProvider
    {
        /// <summary>
        /// The requested dueTime and period are ignored. The timer comes from TimeProvider.System,
        /// so it fires in real time.
        /// </summary>
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
            System.CreateTimer(callback, state, TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(50));
    }

    [Fact]
    public async Task QueriesMoveTheStatisticsAndReportOneDiagnosticEach()
    {
        var diagnostics = new List<PgBlobQueryDiagnostic>();
        // The listener records each diagnostic and then throws. The counts below must still
        // succeed. The lock guards the list against callbacks on other threads.
        var (provider, index) = await IndexAsync(new() { QueryCompleted = d => { lock (diagnostics) diagnostics.Add(d); throw new InvalidOperationException("listener"); }, CollectQueryTimings = true }, "n");
        await using var _ = provider;
        await provider.PutDocuments(new() { IndexName = index, Documents = [Doc(Guid.NewGuid(), Number("n", 1))] });
        await provider.FlushAsync(index);
        // This is taken after the put and the flush, so the differences below cover only the three
        // counts.
        var before = provider.Statistics;
        Assert.Equal(1, (await provider.CountDocuments(new() { IndexName = index, QueryExpression = "n = 1" })).DocumentsCount);
        Assert.Equal(1, (await provider.CountDocuments(new() { IndexName = index, QueryExpression = "n = 1" })).DocumentsCount);
        // "n =" has no value, so it is refused with ArgumentException. It still counts as a query
        // and as a failed one.
        await Assert.ThrowsAsync<ArgumentException>(() => provider.CountDocuments(new() { IndexName = index, QueryExpression = "n =" }));

        var after = provider.Statistics;
        Assert.Equal((3, 1), (after.Queries - before.Queries, after.FailedQueries - before.FailedQueries));
        Assert.True(after.CacheHits > before.CacheHits && after.SqlCommands > before.SqlCommands && after.Flushes > 0);
        Assert.True(after.CacheBytes > 0 && after.CachePeakBytes >= after.CacheBytes && after.DemandBufferedDocuments == 1);
        Assert.Equal(["CountDocuments", "CountDocuments", "CountDocuments"], diagnostics.Select(d => d.Operation));
        // Error holds the exception type name of the failed call and null for the others.
        // StageMilliseconds is filled because CollectQueryTimings is on.
        Assert.Equal([null, null, "ArgumentException"], diagnostics.Select(d => d.Error));
        Assert.NotNull(diagnostics[0].StageMilliseconds);

        var snapshot = provider.GetTelemetrySnapshot();
        // The per-index counter includes the failed call.
        Assert.Equal(3, snapshot.Indexes[index]["CountDocuments"].Calls);
        Assert.Equal(1, snapshot.CommittedPutDocuments);
        provider.ClearCache();
        Assert.Equal(0, provider.Statistics.CacheBytes);
    }

    [Fact]
    public async Task TelemetryIsPersistedToTheStatisticsTable()
    {
        await using var provider = new PgBlobProvider(Connection);
        // This writes the telemetry at once. The ? operator then tests whether producers has the
        // InstanceId as a key.
        await provider.FlushStatisticsAsync();
        var key = provider.GetTelemetrySnapshot().InstanceId;
        Assert.True(await ScalarAsync<bool>(Connection, "select producers ? @key from search_engine_blob.statistics", ("key", key)));

        // The test never flushes this provider, so its key can only come from the statistics loop
        // running on FastTimers.
        await using var looping = new PgBlobProvider(Connection, new() { StatisticsTimeProvider = new FastTimers() });
        await looping.InitializeAsync();
        var loopKey = looping.GetTelemetrySnapshot().InstanceId;
        // The loop polls up to 100 times at 50 ms, about five seconds, and leaves the verdict to
        // the assert after it.
        for (var i = 0; i < 100 && !await ScalarAsync<bool>(Connection, "select producers ? @key from search_engine_blob.statistics", ("key", loopKey)); i++) await Task.Delay(50);
        Assert.True(await ScalarAsync<bool>(Connection, "select producers ? @key from search_engine_blob.statistics", ("key", loopKey)));
    }
}
