/*
 * Tests working-set warm-up and demand recording. Searches and counts record the documents they
 * matched, FlushDocumentDemandAsync stores these in document_demand, and WarmupWorkingSet fills
 * the cache first with demanded documents and then with the newest ones, within the request's
 * budgets. Each test builds its own twenty-document index through Indexed and disposes of the
 * provider itself. RuntimeTests starts DocumentSearchRuntime on a prepared index version and
 * checks the ways it refuses to start.
 */
using Cyriren.SearchEngine.Api;
using static Cyriren.SearchEngine.PgBlob.Tests.TestDb;

namespace Cyriren.SearchEngine.PgBlob.Tests;

public sealed class WarmupTests
{
    private static Guid Uid(int i) => new(i, 0, 0, new byte[8]);

    /// <summary>
    /// Twenty documents with n = i, flushed before warm-up reads them.
    /// </summary>
    private static async Task<(PgBlobProvider, string)> Indexed(PgBlobOptions? options = null)
    {
        var (provider, index) = await IndexAsync(options, "n");
        await provider.PutDocuments(new() { IndexName = index, Documents = [.. Enumerable.Range(1, 20).Select(i => Doc(Uid(i), Number("n", i)))] });
        await provider.FlushAsync(index);
        return (provider, index);
    }

    /// <summary>
    /// The percentages set the cache and access budgets and the demand share; the expected counts
    /// below depend on these values and on BatchSize 2.
    /// </summary>
    private static WarmupWorkingSetRequest Request(string index, int count = 5) =>
        new() { IndexName = index, Count = count, BatchSize = 2, CacheBudgetPercent = 50, AccessBudgetPercent = 10, DemandPercent = 40 };

    [Fact]
    public async Task WarmupSelectsDemandedThenNewestDocumentsWithinTheBudget()
    {
        var (provider, index) = await Indexed();
        await using var _ = provider;
        // Records demand for documents 3 and 4.
        await provider.SearchDocuments(new() { IndexName = index, QueryExpression = "n in number[3..4]", Count = 10 });
        // Empties the cache, so warm-up has to read everything it selects.
        provider.ClearCache();
        var warmup = await provider.WarmupWorkingSet(Request(index));
        Assert.True(warmup.Supported);
        // Five are selected: the two demanded documents plus the three newest, 20, 19 and 18, with
        // none skipped.
        Assert.Equal((5, 5, 2, 3, 0), (warmup.SelectedDocuments, warmup.DocumentsWarmed, warmup.DemandDocumentsSelected, warmup.RecentDocumentsSelected, warmup.SkippedDocuments));
        Assert.True(warmup.AccessBlocks > 0);
        // Admitted bytes must be positive and within the ceiling, and the cache must hold at least
        // what was admitted.
        Assert.InRange(warmup.AdmittedBytes, 1, warmup.CeilingBytes);
        Assert.InRange(warmup.CacheBytes, warmup.AdmittedBytes, warmup.CeilingBytes);

        var hits = provider.Statistics.CacheHits;
        // Document 3 was demanded and 20 is the newest, so both should already be cached and raise
        // the hit count.
        await provider.LoadDocuments(new() { IndexName = index, DocumentsIds = [Uid(3), Uid(20)], TokensToReturn = ["n"] });
        Assert.True(provider.Statistics.CacheHits > hits);
    }

    [Fact]
    public async Task WarmupStopsAtASmallCache()
    {
        // A 4096-byte cache cannot take all twenty documents, so warm-up stops at the data budget.
        var (provider, index) = await Indexed(new() { CacheBytes = 4096 });
        await using var _ = provider;
        var warmup = await provider.WarmupWorkingSet(Request(index, 20));
        Assert.True(warmup.DataBudgetReached);
        Assert.True(warmup.DocumentsWarmed < 20);
        // A count of zero is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => provider.WarmupWorkingSet(Request(index, 0)));
    }

    [Fact]
    public async Task DemandRecordedBySearchesIsPersistedAndReadBack()
    {
        var (provider, index) = await Indexed();
        await using (provider)
        {
            // One match here plus two from the count make three buffered documents.
            await provider.SearchDocuments(new() { IndexName = index, QueryExpression = "n = 7", Count = 10 });
            await provider.CountDocuments(new() { IndexName = index, QueryExpression = "n in number[8..9]" });
            Assert.Equal(3, provider.Statistics.DemandBufferedDocuments);
            // Flushing writes the buffer to document_demand and empties it.
            await provider.FlushDocumentDemandAsync();
            Assert.Equal(0, provider.Statistics.DemandBufferedDocuments);
            const string lastSeen = "select max(d.last_seen) from search_engine_blob.document_demand d join search_engine_blob.indexes i on i.id=d.index_id where i.name=@name";
            var seen = await ScalarAsync<DateTime>(Connection, lastSeen, ("name", index));
            // Seeing document 7 again moves the latest last_seen forward after the next flush.
            await provider.SearchDocuments(new() { IndexName = index, QueryExpression = "n = 7", Count = 10 });
            await provider.FlushDocumentDemandAsync();
            Assert.True(await ScalarAsync<DateTime>(Connection, lastSeen, ("name", index)) > seen);
        }
        // Still three rows after the provider is disposed: seeing a document again updates its row
        // rather than adding another.
        Assert.Equal(3, await RowsAsync("document_demand", index));
        // Exactly one row, expected to be document 7's, has its page time as its latest time and
        // later than its count time; documents 8 and 9 were reached only through the count.
        Assert.Equal(1, await ScalarAsync<long>(Connection, "select count(*) from search_engine_blob.document_demand d join search_engine_blob.indexes i on i.id=d.index_id where i.name=@name and d.last_seen=d.page_seen and d.page_seen>d.count_seen", ("name", index)));

        // A new provider with no buffered demand reads the three stored rows back.
        await using var restarted = new PgBlobProvider(Connection);
        var warmup = await restarted.WarmupWorkingSet(Request(index, 10));
        Assert.Equal(3, warmup.DemandDocumentsSelected);
    }
}

public sealed class RuntimeTests
{
    [Fact]
    public async Task RuntimeStartsOnAPreparedVersionAndRefusesAMissingOne()
    {
        // The prepared version is stored under the name with a .3 suffix, because StartAsync looks
        // it up by base name and version number.
        var name = NewIndexName("rt");
        await using (var prepare = new PgBlobProvider(Connection))
        {
            await prepare.CreateIndex(new() { IndexName = name + ".3", TokenNames = ["n"] });
            await prepare.PutDocuments(new() { IndexName = name + ".3", Documents = [Doc(Guid.NewGuid(), Number("n", 1))] });
        }
        var log = new List<string>();
        // StartAsync opens the prepared version, warms it and reports through the log callback;
        // its single document must be warmed and countable.
        await using (var runtime = await DocumentSearchRuntime.StartAsync(Connection, new() { IndexName = name, IndexVersionNumber = 3, TokenNames = ["n"] }, log.Add))
        {
            Assert.Equal(name + ".3", runtime.Index.Name);
            Assert.Equal(1, runtime.Warmup.DocumentsWarmed);
            // The completion line reports warmed documents over the total.
            Assert.Contains(log, l => l.StartsWith("Прогрев завершён: 1/1"));
            Assert.Equal(1, (await runtime.Engine.CountDocuments(new() { IndexName = name + ".3", QueryExpression = "n = 1" })).DocumentsCount);
        }

        // Version 4 was never prepared, so StartAsync throws with the exact message asserted
        // below.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => DocumentSearchRuntime.StartAsync(Connection, new() { IndexName = name, IndexVersionNumber = 4 }, log.Add));
        Assert.Equal($"Подготовленный индекс {name}.4 не найден.", missing.Message);
        // Zero warm-up documents are out of range, and a read-only provider option is rejected.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => DocumentSearchRuntime.StartAsync(Connection, new() { IndexName = name, IndexVersionNumber = 3 }, log.Add, warmupDocuments: 0));
        await Assert.ThrowsAsync<ArgumentException>(() => DocumentSearchRuntime.StartAsync(Connection, new() { IndexName = name, IndexVersionNumber = 3 }, log.Add, options: new() { ReadOnly = true }));
    }
}
