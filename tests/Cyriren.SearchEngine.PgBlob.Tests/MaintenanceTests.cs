/*
 * Integration tests for the maintenance operations of PgBlobProvider: Maintain, token compaction,
 * repacking of document ids, and rebuilding of terms and access indexes. Each test fills an index
 * with Model documents through Indexed and takes a fingerprint of it with Answers. It then runs
 * one maintenance step and requires the same fingerprint afterwards. Some tests first rewrite or
 * delete rows in the search_engine_blob schema with SQL, so that maintenance has damaged or older
 * data to restore.
 */
using Cyriren.SearchEngine.Api;
using static Cyriren.SearchEngine.PgBlob.Tests.TestDb;

namespace Cyriren.SearchEngine.PgBlob.Tests;

public sealed class MaintenanceTests
{
    /// <summary>
    /// This is a new holder for each test run. Every fifth Model document is held only by it.
    /// </summary>
    private static readonly Guid Alice = Guid.NewGuid();

    /// <summary>
    /// Model(10), for example, is held only by Alice and has name "name2", n 10, body "price 10
    /// 500" and term w2. Its id puts 10 in the first four bytes of the Guid.
    /// </summary>
    private static Document Model(int i) => new()
    {
        Id = new Guid(i, 0, 0, new byte[8]),
        Holders = i % 5 == 0 ? [Alice] : [SearchEngine.PublicHolder],
        Tokens = [Text("name", $"name{i % 4}"), Number("n", i), new() { TokenName = "body", TextValue = $"price {i} 500", Terms = [new() { Value = $"w{i % 4}" }], Holders = [SearchEngine.PublicHolder] }]
    };

    private static async Task<(PgBlobProvider, string)> Indexed(int documents, PgBlobOptions? options = null)
    {
        // Passing options replaces this whole object. A caller that sets only
        // DeferAccessIndexBuild therefore gets the defaults for PartitionDocuments and
        // TargetBlockBytes.
        var (provider, index) = await IndexAsync(options ?? new() { PartitionDocuments = 8, TargetBlockBytes = 4096 }, "name", "n", "body");
        // Documents 1 through the given count are put but not flushed.
        // MaintainDrainsPendingWorkAndKeepsAnswers relies on this to find all 40 documents
        // pending.
        await provider.PutDocuments(new() { IndexName = index, Documents = [.. Enumerable.Range(1, documents).Select(Model)] });
        return (provider, index);
    }

    /// <summary>What the index answers, as public and as Alice, to a few searches.</summary>
    private static async Task<string> Answers(PgBlobProvider provider, string index)
    {
        var answers = new List<string>();
        // Every search runs once with Holders unset and once for Alice, so a change in what either
        // one sees alters the fingerprint.
        foreach (var holders in new Guid[]?[] { null, [Alice] })
            foreach (var query in new[] { "all", "name = \"name1\"", "n in number[5..30]", "body contains \"2\"", "not name = \"name2\"" })
            {
                // Sorting by n gives a fixed order to compare. Count 100 is above the 40 documents
                // of the largest index here.
                var found = await provider.SearchDocuments(new() { IndexName = index, Holders = holders, QueryExpression = query, SortTokenName = "n", SortTokenField = TokenSortField.Number, Count = 100 });
                answers.Add(query + ":" + string.Join(',', found.Documents.Select(d => d.Id)));
            }
        // The fingerprint also includes how many body tokens match the pattern "w".
        var tokens = await provider.SearchTokens(new() { IndexName = index, Pattern = "w", TokensRequests = [new() { TokenName = "body", Count = 100 }] });
        return string.Join('\n', answers) + "\ntokens:" + tokens.Tokens.Length;
    }

    [Fact]
    public async Task MaintainDrainsPendingWorkAndKeepsAnswers()
    {
        var (provider, index) = await Indexed(40);
        await using var _ = provider;
        var before = await Answers(provider, index);
        var progress = new List<string>();
        // Every option is on, so one call flushes, compacts tokens and repacks ids before the
        // answers are compared.
        var report = await provider.Maintain(new() { IndexName = index, Options = new() { MaxFlushPasses = 10, Progress = progress.Add, CompactUnusedTokens = true, RepackDocumentIds = true } });
        Assert.True(report.Success);
        Assert.Equal(40, report.Before.PendingDocuments);
        // Both pending queues, documents and access, must be empty afterwards.
        Assert.Equal(0, report.After.PendingDocuments + report.After.PendingAccessDocuments);
        Assert.True(report.Seconds > 0);
        Assert.NotEmpty(progress);
        Assert.Equal(before, await Answers(provider, index));
    }

    [Fact]
    public async Task CompactRemovesUnusedTokens()
    {
        var (provider, index) = await Indexed(20);
        await using var _ = provider;
        // Document 3 moves from n = 3 to n = 1000. No other document has n = 3, so the first
        // compaction removes exactly that one token and the second finds none.
        await provider.PatchDocuments(new() { IndexName = index, DocumentsPatches = [new() { Id = Model(3).Id, Tokens = [new() { Name = "n", Number = 1000, Holders = [SearchEngine.PublicHolder] }] }] });
        var before = await Answers(provider, index);
        Assert.Equal(1, await provider.CompactAsync(index));
        Assert.Equal(0, await provider.CompactAsync(index));
        Assert.Equal(before, await Answers(provider, index));
    }

    [Fact]
    public async Task RepackingDocumentIdsKeepsAnswers()
    {
        var (provider, index) = await Indexed(40);
        await using var _ = provider;
        // The deleted ones are the multiples of 3 up to 30: 3, 6 … 30, ten documents. That leaves
        // 30 of the 40.
        await provider.DeleteDocuments(new() { IndexName = index, DocumentIds = [.. Enumerable.Range(1, 30).Where(i => i % 3 == 0).Select(i => Model(i).Id)] });
        await provider.FlushAsync(index);
        var before = await Answers(provider, index);
        await provider.CompactDocumentIdsAsync(index);
        Assert.Equal(before, await Answers(provider, index));
        Assert.Equal(30, await RowsAsync("documents", index));
        // The highest id is 30 for 30 rows. This means repacking has renumbered the documents
        // without gaps.
        Assert.Equal(30, await ScalarAsync<int>(Connection, "select max(d.id) from search_engine_blob.documents d join search_engine_blob.indexes i on i.id=d.index_id where i.name=@name", ("name", index)));
    }

    [Fact]
    public async Task TermsAndAccessIndexesAreRebuiltFromTheDocuments()
    {
        // Access indexing is deferred, so RebuildAccessIndexAsync below has access blocks to
        // build.
        var (provider, index) = await Indexed(20, new() { DeferAccessIndexBuild = true });
        await using var _ = provider;
        await provider.FlushAsync(index);
        var before = await Answers(provider, index);
        // Every terms row of the index is deleted, so the fingerprint can only match again if
        // RebuildTermsAsync restores them.
        await TestDb.ExecuteAsync(Connection, "delete from search_engine_blob.terms t using search_engine_blob.indexes i where i.id=t.index_id and i.name=@name", ("name", index));
        await provider.RebuildTermsAsync(index);
        await provider.RebuildAccessIndexAsync(index);
        await provider.AnalyzeAsync();
        Assert.True(await RowsAsync("access_blocks", index) > 0);
        Assert.Equal(before, await Answers(provider, index));
    }

    [Fact]
    public async Task MaintainBackfillsNumberLexemesOfMigratedTokens()
    {
        var (provider, index) = await Indexed(3);
        await using var _ = provider;
        // The three bodies are "price 1 500", "price 2 500" and "price 3 500". Exactly one of them
        // must match once Maintain has run.
        const string query = "body contains \"2500\"";
        // Each token's text_search is replaced with a plain 'russian' tsvector of its text_value,
        // and text_search_version is set to 0.
        await TestDb.ExecuteAsync(Connection, "update search_engine_blob.tokens t set text_search=to_tsvector('russian',t.text_value),text_search_version=0 from search_engine_blob.indexes i where i.id=t.index_id and i.name=@name", ("name", index));
        // The cache is cleared so that the count reads the rewritten rows.
        provider.ClearCache();
        Assert.Equal(0, (await provider.CountDocuments(new() { IndexName = index, QueryExpression = query })).DocumentsCount);
        // One flush pass is enough for Maintain to restore the match.
        await provider.Maintain(new() { IndexName = index, Options = new() { MaxFlushPasses = 1 } });
        Assert.Equal(1, (await provider.CountDocuments(new() { IndexName = index, QueryExpression = query })).DocumentsCount);
    }

    [Fact]
    public async Task MaintainRefusesBadRequests()
    {
        var (provider, index) = await Indexed(1);
        await using var _ = provider;
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => provider.Maintain(new() { IndexName = index, Options = new() { MaxFlushPasses = 0 } }));
        // With Options left unset, the request is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => provider.Maintain(new() { IndexName = index }));
        // An index that was never created is refused too.
        await Assert.ThrowsAsync<ArgumentException>(() => provider.Maintain(new() { IndexName = NewIndexName("missing"), Options = new() { MaxFlushPasses = 1 } }));
    }
}
