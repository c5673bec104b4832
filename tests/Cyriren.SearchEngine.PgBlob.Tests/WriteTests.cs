/*
 * Integration tests for PgBlobProvider's write path, run against a database reached through the
 * TestDb helpers. Each test builds a fresh index with IndexAsync, writes with put, patch, delete
 * or import, and checks the outcome through LoadDocuments, CountDocuments and RowsAsync table row
 * counts. FlushAsync is called explicitly where a test needs pending writes applied before
 * reading, except the threshold and maintenance tests, which check that flushing happens without
 * it.
 */
using Cyriren.SearchEngine.Api;
using static Cyriren.SearchEngine.PgBlob.Tests.TestDb;

namespace Cyriren.SearchEngine.PgBlob.Tests;

public sealed class WriteTests
{
    /// <summary>
    /// Two holder ids shared by the holder tests, fresh for every test run.
    /// </summary>
    private static readonly Guid Alice = Guid.NewGuid(), Bob = Guid.NewGuid();

    /// <summary>
    /// Requests all six token names used across these tests and asserts exactly one document comes
    /// back, so a holder filter that hides the document fails here rather than later.
    /// </summary>
    private static async Task<DocumentInfo> LoadOne(PgBlobProvider provider, string index, Guid id, Guid[]? holders = null, bool withTerms = false) =>
        Assert.Single((await provider.LoadDocuments(new() { IndexName = index, DocumentsIds = [id], Holders = holders, TokensToReturn = ["title", "year", "price", "at", "ref", "body"], WithTerms = withTerms })).Documents);

    [Fact]
    public async Task PutFlushLoadReturnsEveryValueKind()
    {
        // Null options give the provider's defaults, and the trailing strings are the token names
        // the index is created with.
        var (provider, index) = await IndexAsync(null, "title", "year", "price", "at", "ref", "body");
        // The discard keeps the provider alive until the test ends, then disposes it.
        await using var _ = provider;
        var id = Guid.NewGuid();
        var at = new DateTime(2024, 5, 1, 10, 30, 0);
        var reference = Guid.NewGuid();
        // One token per value kind (string, number, decimal, date-time, guid, text with explicit
        // terms), so a single round trip covers every typed field.
        var put = await provider.PutDocuments(new() { IndexName = index, Documents = [Doc(id,
            Text("title", "Dune"), Number("year", 1965),
            new() { TokenName = "price", DecimalValue = 9.90m, Holders = [SearchEngine.PublicHolder] },
            new() { TokenName = "at", DateTimeValue = at, Holders = [SearchEngine.PublicHolder] },
            new() { TokenName = "ref", GuidValue = reference, Holders = [SearchEngine.PublicHolder] },
            new() { TokenName = "body", TextValue = "desert planet 1 500", Terms = [new() { Value = "desert" }, new() { Value = "planet" }], Holders = [SearchEngine.PublicHolder] })] });
        Assert.Equal(1, put.ProcessedDocumentsCount);
        await provider.FlushAsync(index);
        // After the flush no rows for this index remain in the pending table.
        Assert.Equal(0, await RowsAsync("pending", index));

        var document = await LoadOne(provider, index, id, withTerms: true);
        var tokens = document.Tokens.ToDictionary(t => t.TokenName);
        Assert.Equal(id, document.Id);
        Assert.Equal("Dune", tokens["title"].StringValue);
        Assert.Equal(1965, tokens["year"].NumberValue);
        Assert.Equal(9.90m, tokens["price"].DecimalValue);
        Assert.Equal(at, tokens["at"].DateTimeValue);
        Assert.Equal(reference, tokens["ref"].GuidValue);
        Assert.Equal("desert planet 1 500", tokens["body"].TextValue);
        // The terms come back exactly as supplied only because WithTerms was set on the load.
        Assert.Equal(["desert", "planet"], tokens["body"].Terms!);
        // The text "1 500" is expected to match the query "1500". The property pattern yields -1
        // when the result is null, so that case fails the equality instead of throwing.
        Assert.Equal(1, await provider.CountDocuments(new() { IndexName = index, QueryExpression = "body contains \"1500\"" }) is { DocumentsCount: var c } ? c : -1);
    }

    [Fact]
    public async Task PatchChangesTokensAndHolders()
    {
        var (provider, index) = await IndexAsync(null, "title", "year");
        await using var _ = provider;
        var id = Guid.NewGuid();
        await provider.PutDocuments(new() { IndexName = index, Documents = [new() { Id = id, Holders = [Alice], Tokens = [Text("title", "Draft"), Number("year", 2000)] }] });
        await provider.FlushAsync(index);
        // Before the patch only Alice holds the document, so Bob's load returns nothing.
        Assert.Empty((await provider.LoadDocuments(new() { IndexName = index, DocumentsIds = [id], Holders = [Bob] })).Documents);

        // The patch adds Bob as a holder and replaces only the title token, leaving year
        // untouched.
        await provider.PatchDocuments(new() { IndexName = index, DocumentsPatches = [new() { Id = id, AddedHolders = [Bob], Tokens = [new() { Name = "title", String = "Final", Holders = [SearchEngine.PublicHolder] }] }] });
        await provider.FlushAsync(index);
        var document = await LoadOne(provider, index, id, [Bob]);
        // Ordered by name: title carries "Final" and year, a number token, has a null string
        // value.
        Assert.Equal(["Final", null], document.Tokens.OrderBy(t => t.TokenName).Select(t => t.StringValue));
        Assert.Equal(2000, document.Tokens.Single(t => t.TokenName == "year").NumberValue);
        // The old title must no longer match, so the patch replaced the indexed value rather than
        // adding a second one.
        Assert.Equal(0, (await provider.CountDocuments(new() { IndexName = index, Holders = [Bob], QueryExpression = "title = \"Draft\"" })).DocumentsCount);
        Assert.Equal(1, (await provider.CountDocuments(new() { IndexName = index, Holders = [Bob], QueryExpression = "title = \"Final\"" })).DocumentsCount);

        // Removing Alice leaves Bob, so the document stays visible to Bob only.
        await provider.PatchDocuments(new() { IndexName = index, DocumentsPatches = [new() { Id = id, RemovedHolders = [Alice] }] });
        await provider.FlushAsync(index);
        Assert.Empty((await provider.LoadDocuments(new() { IndexName = index, DocumentsIds = [id], Holders = [Alice] })).Documents);
        Assert.Single((await provider.LoadDocuments(new() { IndexName = index, DocumentsIds = [id], Holders = [Bob] })).Documents);
    }

    [Fact]
    public async Task DeleteRemovesFromLoadsAndCounts()
    {
        var (provider, index) = await IndexAsync(null, "title");
        await using var _ = provider;
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        await provider.PutDocuments(new() { IndexName = index, Documents = [Doc(a, Text("title", "x")), Doc(b, Text("title", "x"))] });
        await provider.FlushAsync(index);
        await provider.DeleteDocument(new() { IndexName = index, DocumentId = a });
        // Counted before any flush: the deleted document is already excluded from counts.
        Assert.Equal(1, (await provider.CountDocuments(new() { IndexName = index, QueryExpression = "title = \"x\"" })).DocumentsCount);
        await provider.FlushAsync(index);
        Assert.Empty((await provider.LoadDocuments(new() { IndexName = index, DocumentsIds = [a] })).Documents);
        // The count stays at one after the flush as well.
        Assert.Equal(1, (await provider.CountDocuments(new() { IndexName = index, QueryExpression = "title = \"x\"" })).DocumentsCount);
    }

    [Fact]
    public async Task WritePastTheThresholdsFlushesByItself()
    {
        // A flush threshold of two documents, which the three-document put below exceeds.
        var (provider, index) = await IndexAsync(new() { FlushDocuments = 2 }, "title");
        await using var _ = provider;
        var write = provider.PutDocuments(new() { IndexName = index, Documents = [Doc(Guid.NewGuid(), Text("title", "a")), Doc(Guid.NewGuid(), Text("title", "b")), Doc(Guid.NewGuid(), Text("title", "c"))] });
        // Racing against a 30-second delay turns a hang inside the self-triggered flush into a
        // test failure instead of a stalled run.
        Assert.Same(write, await Task.WhenAny(write, Task.Delay(TimeSpan.FromSeconds(30))));
        await write;
        Assert.Equal(0, await RowsAsync("pending", index));
        Assert.Equal(0, await RowsAsync("access_pending", index));
        // The flushed data must now be in the blocks table.
        Assert.True(await RowsAsync("blocks", index) > 0);
    }

    [Fact]
    public async Task BackgroundMaintenanceFlushesActiveIndexes()
    {
        // A short maintenance interval so the background flush fires within the polling window
        // below.
        var (provider, index) = await IndexAsync(new() { MaintenanceInterval = TimeSpan.FromMilliseconds(200) }, "title");
        await using var _ = provider;
        await provider.PutDocuments(new() { IndexName = index, Documents = [Doc(Guid.NewGuid(), Text("title", "a"))] });
        Assert.Equal(1, await RowsAsync("pending", index));
        // Polls at most 100 times with 100 ms pauses, about ten seconds, stopping as soon as the
        // pending row is gone.
        for (var i = 0; i < 100 && await RowsAsync("pending", index) > 0; i++) await Task.Delay(100);
        Assert.Equal(0, await RowsAsync("pending", index));
    }

    [Fact]
    public async Task ImportKeepsStoredUpdateTimes()
    {
        var (provider, index) = await IndexAsync(null, "title");
        await using var _ = provider;
        var id = Guid.NewGuid();
        var updated = new DateTime(2020, 2, 3, 4, 5, 6, DateTimeKind.Utc);
        // Imports one document together with an explicit last-update time.
        await provider.ImportStoredDocumentsAsync(index, [new(Doc(id, Text("title", "old")), updated)]);
        var document = await LoadOne(provider, index, id);
        // The loaded update time must equal the imported one.
        Assert.Equal(updated, DateTime.SpecifyKind(document.LastUpdateTime, DateTimeKind.Utc));
        Assert.Equal("old", Assert.Single(document.Tokens).StringValue);
    }

    [Fact]
    public async Task ReadOnlyProvidersAndOversizedDocumentsAreRefused()
    {
        // Both the write workspace and the flush estimate are capped at 65,536 bytes, and the
        // 20,000-character body is expected to exceed the workspace.
        var (provider, index) = await IndexAsync(new() { WriteWorkspaceBytes = 65_536, FlushEstimatedBytes = 65_536 }, "body");
        await using var _ = provider;
        var big = Doc(Guid.NewGuid(), new Token { TokenName = "body", TextValue = new string('x', 20_000), Holders = [SearchEngine.PublicHolder] });
        var error = await Assert.ThrowsAsync<PgBlobCapacityException>(() => provider.PutDocuments(new() { IndexName = index, Documents = [big] }));
        Assert.Equal(PgBlobCapacityReason.Workspace, error.Reason);
        // The refused put leaves no row in the documents table.
        Assert.Equal(0, await RowsAsync("documents", index));

        // A second provider on the same connection with ReadOnly set, which must refuse both
        // document writes and index creation.
        await using var readOnly = new PgBlobProvider(Connection, new() { ReadOnly = true });
        await Assert.ThrowsAsync<InvalidOperationException>(() => readOnly.PutDocuments(new() { IndexName = index, Documents = [Doc(Guid.NewGuid())] }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => readOnly.CreateIndex(new() { IndexName = NewIndexName() }));
    }
}
