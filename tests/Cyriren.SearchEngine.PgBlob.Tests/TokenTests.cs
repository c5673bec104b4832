/*
 * Token listing and prefix search over twelve documents in one index. The tests check document
 * counts per token, sort orders, a document filter, holder visibility, and that a write made
 * between two identical reads shows in the second. InitializeAsync writes and flushes the
 * documents. ByNames and Search wrap TokensByNames and SearchTokens and pick out only the values
 * each test compares.
 */
using Cyriren.SearchEngine.Api;
using static Cyriren.SearchEngine.PgBlob.Tests.TestDb;

namespace Cyriren.SearchEngine.PgBlob.Tests;

public sealed class TokenTests : IAsyncLifetime
{
    private static readonly Guid Alice = Guid.NewGuid();
    private PgBlobProvider _provider = null!;
    private string _index = "";

    /// <summary>
    /// Terms are the words that prefix search matches; the holder decides who may see the token.
    /// </summary>
    private static Token Keyword(string value, Guid holder, params string[] terms) =>
        new() { TokenName = "kw", StringValue = value, Holders = [holder], Terms = [.. terms.Select(t => new TokenTerm { Value = t })] };

    /// <summary>
    /// name cycles over three values, four documents each. Even ids get apple pie and odd ids
    /// apricot jam, six each. Only document 12 adds banana, held by Alice, and a public year 2024.
    /// </summary>
    private static Document Model(int i) => Doc(new Guid(i, 0, 0, new byte[8]), [Text("name", $"name{i % 3}"), Number("n", i),
        i % 2 == 0 ? Keyword("apple pie", SearchEngine.PublicHolder, "apple", "pie") : Keyword("apricot jam", SearchEngine.PublicHolder, "apricot", "jam"),
        .. i == 12 ? new[] { Keyword("banana", Alice, "banana"), Keyword("year 2024", SearchEngine.PublicHolder, "year", "2024") } : []]);

    public async Task InitializeAsync()
    {
        (_provider, _index) = await IndexAsync(null, "name", "n", "kw");
        await _provider.PutDocuments(new() { IndexName = _index, Documents = [.. Enumerable.Range(1, 12).Select(Model)] });
        await _provider.FlushAsync(_index);
    }

    public async Task DisposeAsync() => await _provider.DisposeAsync();

    /// <summary>
    /// Each tuple holds the string value, the number value and Statistics, the count of documents
    /// carrying the token. Empty holders mean only public tokens are seen.
    /// </summary>
    private async Task<(string?, long?, int)[]> ByNames(TokensRequest request, string? filter = null, Guid[]? holders = null) =>
        [.. (await _provider.TokensByNames(new() { IndexName = _index, Holders = holders ?? [], DocumentsFilter = filter, TokensRequests = [request] })).Tokens.Select(t => (t.StringValue, t.NumberValue, t.Statistics))];

    private async Task<string?[]> Search(string pattern, Guid[]? holders = null) =>
        [.. (await _provider.SearchTokens(new() { IndexName = _index, Holders = holders ?? [], Pattern = pattern, TokensRequests = [new() { TokenName = "kw", Count = 10, SortField = TokenSortField.String }] })).Tokens.Select(t => t.StringValue)];

    [Fact]
    public async Task TokensByNamesListsTokensWithDocumentCounts()
    {
        // Four each, because twelve ids divide evenly over i % 3.
        Assert.Equal([("name0", null, 4), ("name1", null, 4), ("name2", null, 4)],
            await ByNames(new() { TokenName = "name", Count = 10, SortField = TokenSortField.String }));
    }

    [Fact]
    public async Task SortOrdersFilterAndHolders()
    {
        // Numbers sorted descending and cut to three.
        Assert.Equal([12L, 11L, 10L], (await ByNames(new() { TokenName = "n", Count = 3, SortField = TokenSortField.Number, SortDirection = SortDirection.Descending })).Select(t => t.Item2!.Value));
        // Best orders by document count (descending: most first), ties by the older token.
        Assert.Equal(["apricot jam", "apple pie", "year 2024"], (await ByNames(new() { TokenName = "kw", Count = 10, SortField = TokenSortField.Best, SortDirection = SortDirection.Descending })).Select(t => t.Item1));
        // The filter n up to 4 leaves documents 1 to 4: name1 for 1 and 4, name2 for 2, name0 for
        // 3.
        Assert.Equal([("name0", null, 1), ("name1", null, 2), ("name2", null, 1)],
            await ByNames(new() { TokenName = "name", Count = 10, SortField = TokenSortField.String }, "n in number[..4]"));
        // Banana is held by Alice alone, so it is listed only when she is a holder.
        Assert.DoesNotContain("banana", (await ByNames(new() { TokenName = "kw", Count = 10 })).Select(t => t.Item1));
        Assert.Contains("banana", (await ByNames(new() { TokenName = "kw", Count = 10 }, holders: [Alice])).Select(t => t.Item1));
    }

    [Fact]
    public async Task SearchTokensMatchesTermsByPrefixWithinHolders()
    {
        // A pattern word matches any term starting with it; both words of apple pi must match,
        // here apple and pie.
        Assert.Equal(["apple pie", "apricot jam"], await Search("ap"));
        Assert.Equal(["apricot jam"], await Search("apri"));
        Assert.Equal(["apple pie"], await Search("apple pi"));
        // Terms made of digits also match by prefix.
        Assert.Equal(["year 2024"], await Search("202"));
        Assert.Empty(await Search("ban"));
        Assert.Equal(["banana"], await Search("ban", [Alice]));
    }

    [Fact]
    public async Task AWriteBetweenTwoIdenticalCallsIsSeen()
    {
        var request = new TokensRequest { TokenName = "name", Count = 10, SortField = TokenSortField.String };
        Assert.Equal(4, (await ByNames(request))[1].Item3);
        Assert.Equal(4, (await ByNames(request))[1].Item3);
        Assert.Equal(["apple pie", "apricot jam"], await Search("ap"));
        // No flush comes between this write and the reads that follow, and the repeated request
        // must not return its earlier answer.
        await _provider.PutDocuments(new() { IndexName = _index, Documents = [Doc(Guid.NewGuid(), Text("name", "name1"), Keyword("apex", SearchEngine.PublicHolder, "apex"))] });
        // name1 now counts five documents, and apex sorts ahead of apple pie.
        Assert.Equal(5, (await ByNames(request))[1].Item3);
        Assert.Equal(["apex", "apple pie", "apricot jam"], await Search("ap"));
    }
}
