/*
 * Integration tests that build one index of 100 generated documents on a PostgreSQL-backed
 * provider and check loading, every query form, sorting with paging, ranked search, holder
 * visibility and error cases. Expected results are computed in C# from the same generator.
 * InitializeAsync puts and flushes all documents before any test runs. The Search and Count
 * helpers turn the returned Guids back into the integer that built them. Two further classes cover
 * a sort over a large candidate set on its own index, and the capacity rule of DocSet.Or.
 */
using Cyriren.SearchEngine.Api;
using static Cyriren.SearchEngine.PgBlob.Tests.TestDb;

namespace Cyriren.SearchEngine.PgBlob.Tests;

/// <summary>100 documents over small partitions and blocks; every tenth is held by Alice alone.</summary>
public sealed class ReadTests : IAsyncLifetime
{
    /// <summary>
    /// Alice holds the ten private documents; Bob holds nothing of his own, so he sees only the
    /// public ones.
    /// </summary>
    private static readonly Guid Alice = Guid.NewGuid(), Bob = Guid.NewGuid();
    private static readonly DateTime Start = new(2024, 1, 1);
    private PgBlobProvider _provider = null!;
    private string _index = "";

    /// <summary>
    /// The integer fills the Guid's first four bytes, so BitConverter.ToInt32 over ToByteArray
    /// reads it back; for example, Uid(42) maps back to 42.
    /// </summary>
    private static Guid Uid(int i) => new(i, 0, 0, new byte[8]);
    /// <summary>
    /// Only the third component varies, as i % 5, giving five distinct values shared by twenty
    /// documents each; Ref(2) marks 2, 7, 12 and so on.
    /// </summary>
    private static Guid Ref(int i) => new(0, 0, (short)(i % 5), new byte[8]);
    /// <summary>
    /// False for 10, 20, ..., 100, so 90 of the 100 documents are public.
    /// </summary>
    private static bool Public(int i) => i % 10 != 0;

    /// <summary>
    /// Every token value follows from i so that expected matches can be computed: name cycles over
    /// seven values, price is i * 1.5, at is i days after Start, body cycles word0 to word2, and
    /// only multiples of 6 carry the valueless nil token.
    /// </summary>
    private static Document Model(int i) => new()
    {
        Id = Uid(i),
        Holders = Public(i) ? [SearchEngine.PublicHolder] : [Alice],
        Tokens =
        [
            Text("name", $"name{i % 7}"), Number("n", i),
            new() { TokenName = "price", DecimalValue = i * 1.5m, Holders = [SearchEngine.PublicHolder] },
            new() { TokenName = "at", DateTimeValue = Start.AddDays(i), Holders = [SearchEngine.PublicHolder] },
            new() { TokenName = "g", GuidValue = Ref(i), Holders = [SearchEngine.PublicHolder] },
            new() { TokenName = "body", TextValue = $"word{i % 3} story", Holders = [SearchEngine.PublicHolder] },
            .. i % 6 == 0 ? new Token[] { new() { TokenName = "nil", Holders = [SearchEngine.PublicHolder] } } : []
        ]
    };

    /// <summary>
    /// Partitions of 16 documents and 4096-byte blocks spread the 100 documents over many
    /// partitions and blocks; the flush is awaited before any test reads.
    /// </summary>
    public async Task InitializeAsync()
    {
        (_provider, _index) = await IndexAsync(new() { PartitionDocuments = 16, TargetBlockBytes = 4096 }, "name", "n", "price", "at", "g", "body", "nil");
        await _provider.PutDocuments(new() { IndexName = _index, Documents = [.. Enumerable.Range(1, 100).Select(Model)] });
        await _provider.FlushAsync(_index);
    }

    public async Task DisposeAsync() => await _provider.DisposeAsync();

    /// <summary>
    /// Sorting is always by the number field of the named token; with no sort name the order is not
    /// asserted, so callers order the ids themselves. The default count of 200 exceeds the 100
    /// documents, so one call returns every match.
    /// </summary>
    private async Task<int[]> Search(string? query, Guid[]? holders = null, string? sort = null, SortDirection direction = SortDirection.Ascending, int start = 0, int count = 200) =>
        [.. (await _provider.SearchDocuments(new() { IndexName = _index, QueryExpression = query, Holders = holders, SortTokenName = sort, SortTokenField = TokenSortField.Number, SortTokenDirection = direction, StartIndex = start, Count = count })).Documents.Select(d => d.Id.GetHashCode() == 0 ? 0 : BitConverter.ToInt32(d.Id.ToByteArray()))];

    private async Task<int> Count(string? query, Guid[]? holders = null) =>
        (await _provider.CountDocuments(new() { IndexName = _index, QueryExpression = query, Holders = holders })).DocumentsCount;

    [Fact]
    public async Task LoadReturnsRequestedTokensOfVisibleDocuments()
    {
        // Document 10 is held by Alice alone, so without holders it is dropped and only 3 and 4
        // come back, with tokens in the order TokensToReturn lists them.
        var loaded = (await _provider.LoadDocuments(new() { IndexName = _index, DocumentsIds = [Uid(3), Uid(10), Uid(4)], TokensToReturn = ["n", "name"] })).Documents;
        Assert.Equal([Uid(3), Uid(4)], loaded.Select(d => d.Id));
        Assert.Equal(["n", "name"], loaded[0].Tokens.Select(t => t.TokenName));
        // With Alice as holder all three are returned, in the order 3, 4, 10.
        Assert.Equal([Uid(3), Uid(4), Uid(10)], (await _provider.LoadDocuments(new() { IndexName = _index, DocumentsIds = [Uid(3), Uid(10), Uid(4)], Holders = [Alice] })).Documents.Select(d => d.Id));
    }

    [Fact]
    public async Task SearchAndCountAgreeForEveryQueryType()
    {
        // ValueId of document 42's n token, used below in the has form to match by value id rather
        // than by value.
        var valueId = (await _provider.LoadDocuments(new() { IndexName = _index, DocumentsIds = [Uid(42)], TokensToReturn = ["n"] })).Documents[0].Tokens[0].ValueId;
        // Each predicate is over the generator index i: price = 16.5m means 11 because 11 * 1.5 =
        // 16.5; price up to 4.5 means i <= 3; the date case means i > 60, because 2024-03-01 is 60
        // days after Start in a leap year.
        var cases = new (string Query, Func<int, bool> Expected)[]
        {
            ("all", _ => true),
            ("n has any", _ => true),
            ($"n has {valueId}", i => i == 42),
            ("nil is null", i => i % 6 == 0),
            ("name = \"name3\"", i => i % 7 == 3),
            ("n = 42", i => i == 42),
            ("price = 16.5m", i => i == 11),
            ("at = date\"2024-01-05T00:00:00\"", i => i == 4),
            ($"g = guid\"{Ref(2)}\"", i => i % 5 == 2),
            ("n in number[20..30)", i => i is >= 20 and < 30),
            ("n in number(20..30]", i => i is > 20 and <= 30),
            ("price in decimal[..4.5]", i => i <= 3),
            ("at in date(2024-03-01T00:00:00..]", i => Start.AddDays(i) > new DateTime(2024, 3, 1)),
            ("body contains \"word1\"", i => i % 3 == 1),
            ("not name = \"name3\"", i => i % 7 != 3),
            ("name = \"name1\" and n in number[..50]", i => i % 7 == 1 && i <= 50),
            ("name = \"name1\" or name = \"name2\"", i => i % 7 is 1 or 2),
            ("name = \"name1\" and nil has any", i => i % 7 == 1 && i % 6 == 0),
        };
        foreach (var (query, expected) in cases)
        {
            // Default holders see only public documents, so the expectation drops every tenth i;
            // both Search and Count must agree with it.
            var ids = Enumerable.Range(1, 100).Where(i => Public(i) && expected(i)).ToArray();
            Assert.True(ids.SequenceEqual((await Search(query)).Order()), query);
            Assert.Equal(ids.Length, await Count(query));
        }
    }

    [Fact]
    public async Task SortsBothWaysAndPagesThroughAReusedAndRepairedWindow()
    {
        var query = "n in number[..12]";
        // Document 10 is private, so n up to 12 yields eleven documents.
        Assert.Equal(new[] { 12, 11, 9, 8, 7, 6, 5, 4, 3, 2, 1 }, await Search(query, sort: "n", direction: SortDirection.Descending));
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, await Search(query, sort: "n", count: 5));
        // The second page skips 10 and ends at 11; the page after it holds only 12.
        Assert.Equal(new[] { 6, 7, 8, 9, 11 }, await Search(query, sort: "n", start: 5, count: 5));
        Assert.Equal(new[] { 12 }, await Search(query, sort: "n", start: 10, count: 5));
        // Repeating the same query and sort at other offsets must reuse a cached sort window.
        Assert.True(_provider.Statistics.SortWindowCacheHits > 0);

        // Giving document 2 the value 7 changes the order under the cached window, which must then
        // be repaired.
        await _provider.PatchDocuments(new() { IndexName = _index, DocumentsPatches = [new() { Id = Uid(2), Tokens = [new() { Name = "n", Number = 7, Holders = [SearchEngine.PublicHolder] }] }] });
        // Document 2 leaves the first page, which now reads 1, 3, 4, 5, 6.
        Assert.Equal(new[] { 1, 3, 4, 5, 6 }, await Search(query, sort: "n", count: 5));
        // Documents with equal sort values come highest id first.
        Assert.Equal(new[] { 7, 2, 8, 9, 11 }, await Search(query, sort: "n", start: 5, count: 5));
        Assert.True(_provider.Statistics.SortWindowRepairs > 0);
        // A zero count returns nothing, and a negative start is rejected.
        Assert.Empty(await Search(query, count: 0));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Search(query, start: -1));
    }

    [Fact]
    public async Task RankedSearchAndsItsGroupsOfAlternatives()
    {
        // Groups are combined with and, and the expressions inside a group with or, so this finds
        // public documents with name1 or name2 and n at most 50.
        var found = await _provider.RankedSearchDocuments(new()
        {
            IndexName = _index, Count = 100,
            RankedQueryExpressionGroups =
            [
                new() { RankedQueryExpressions = [new() { QueryExpression = "name = \"name1\"" }, new() { QueryExpression = "name = \"name2\"" }] },
                new() { RankedQueryExpressions = [new() { QueryExpression = "n in number[..50]" }] }
            ]
        });
        Assert.Equal(Enumerable.Range(1, 50).Where(i => Public(i) && i % 7 is 1 or 2), found.Documents.Select(d => BitConverter.ToInt32(d.Id.ToByteArray())).Order());
    }

    [Fact]
    public async Task HoldersLimitWhatIsSeen()
    {
        // Alice sees the 90 public documents plus her own ten; Bob sees only the 90.
        Assert.Equal(100, await Count("all", [Alice]));
        Assert.Equal(90, await Count("all", [Bob]));
        Assert.Contains(10, await Search("n = 10", [Alice]));
        Assert.Empty(await Search("n = 10", [Bob]));
    }

    [Fact]
    public async Task UnknownIndexAndMalformedExpressionFail()
    {
        // A fresh unique name that was never created.
        await Assert.ThrowsAsync<ArgumentException>(() => _provider.CountDocuments(new() { IndexName = NewIndexName("missing") }));
        // An unclosed range and a comparison without a value both fail with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Count("n in number[1..2"));
        await Assert.ThrowsAsync<ArgumentException>(() => Count("n = "));
    }
}

/// <summary>More than 2048 candidates: the sort reads the token catalogue page by page (OrderedPageCore).</summary>
public sealed class LargeSortTests
{
    [Fact]
    public async Task LargeCandidateSetsSortThroughTheCatalogueWithTiesHighestIdFirst()
    {
        // 2200 documents with n = i % 300 give seven or eight documents per value, so the
        // unfiltered sort has far more candidates than the summary's threshold.
        var (provider, index) = await IndexAsync(new() { PartitionDocuments = 512 }, "n");
        await using var _ = provider;
        await provider.PutDocuments(new() { IndexName = index, Documents = [.. Enumerable.Range(1, 2200).Select(i => Doc(new Guid(i, 0, 0, new byte[8]), Number("n", i % 300)))] });
        await provider.FlushAsync(index);
        foreach (var direction in new[] { SortDirection.Ascending, SortDirection.Descending })
        {
            // Ascending, n = 0 holds 2100, 1800, ..., 300, highest id first; skipping 5 leaves 600
            // and 300, then n = 1 supplies 2101, 1801, ..., 301, 1 to fill the ten.
            var found = await provider.SearchDocuments(new() { IndexName = index, SortTokenName = "n", SortTokenField = TokenSortField.Number, SortTokenDirection = direction, StartIndex = 5, Count = 10 });
            var ordered = direction == SortDirection.Ascending ? Enumerable.Range(1, 2200).OrderBy(i => i % 300) : Enumerable.Range(1, 2200).OrderByDescending(i => i % 300);
            Assert.Equal(ordered.ThenByDescending(i => i).Skip(5).Take(10), found.Documents.Select(d => BitConverter.ToInt32(d.Id.ToByteArray())));
        }
        // The sort must have read catalogue values and never fallen back to probing.
        Assert.True(provider.Statistics.SortCatalogValues > 0);
        Assert.Equal(0, provider.Statistics.SortProbeFallbacks);
    }
}

public sealed class DocSetTests
{
    [Fact]
    public void OrWithALargerSetKeepsToTheCapacity()
    {
        // small has capacity 70, so of large's ids 60 to 71 only 60 to 69 can be taken.
        DocSet small = new(70), large = new(128);
        foreach (var id in Enumerable.Range(0, 10)) small.Add(id);
        foreach (var id in Enumerable.Range(60, 12)) large.Add(id);
        small.Or(large);
        // Ids come out ascending: 0 to 9, then 60 to 69, twenty in all.
        Assert.Equal([.. Enumerable.Range(0, 10), .. Enumerable.Range(60, 10)], small.Ids());
        Assert.Equal(20, small.Count);
    }
}
