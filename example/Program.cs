// Does the framework's part: opens the provider as the framework would, sets up an index, writes a
// few documents, flushes them into blocks, then searches and counts with a query expression.
using Cyriren.SearchEngine;
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.PgBlob;

// The connection string comes from the first argument, then from the PGBLOB_CONNECTION variable,
// then from a local default.
var connection = args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("PGBLOB_CONNECTION")
    ?? "Host=localhost;Username=postgres;Password=postgres;Database=pgblob_test";
await using var provider = SearchEngine.Providers.GetPgBlobProvider(connection);
// All later calls use index.Name as SetupIndex returned it.
var index = await provider.SetupIndex(new SearchIndexDefinition { IndexName = "Books", IndexVersionNumber = 1, TokenNames = ["title", "year"] });

// n fills the Guid's first four bytes, so Book(1) gets the id
// 00000001-0000-0000-0000-000000000000. The document and both tokens carry PublicHolder.
Document Book(int n, string title, long year) => new()
{
    Id = new Guid(n, 0, 0, new byte[8]),
    Holders = [SearchEngine.PublicHolder],
    Tokens =
    [
        new() { TokenName = "title", StringValue = title, Holders = [SearchEngine.PublicHolder] },
        new() { TokenName = "year", NumberValue = year, Holders = [SearchEngine.PublicHolder] }
    ]
};
await provider.Engine.PutDocuments(new() { IndexName = index.Name, Documents = [Book(1, "Dune", 1965), Book(2, "Neuromancer", 1984), Book(3, "Anathem", 2008), Book(4, "Solaris", 1961)] });
await provider.Engine.FlushAsync(index.Name);

// Only Solaris (1961) lies below this range, so three of the four books match.
const string query = "year in number[1962..2010]";
// Descending by the number in year, the order is Anathem 2008, Neuromancer 1984, Dune 1965.
var found = await provider.Engine.SearchDocuments(new()
{
    IndexName = index.Name, QueryExpression = query, SortTokenName = "year", SortTokenField = TokenSortField.Number,
    SortTokenDirection = SortDirection.Descending, Count = 10, TokensToReturn = ["title", "year"]
});
// The count is a separate request over the same expression and is not taken from found.
var count = await provider.Engine.CountDocuments(new() { IndexName = index.Name, QueryExpression = query });
Console.WriteLine($"{index.Name}: {count.DocumentsCount} documents match \"{query}\"");
foreach (var document in found.Documents)
    Console.WriteLine($"  {document.Id}: " + string.Join(", ", document.Tokens.Select(t => $"{t.TokenName}={t.StringValue ?? t.NumberValue?.ToString()}")));
