/*
 * Schema tests each create their own empty database, so they can build, damage or downgrade the
 * search_engine_blob schema without affecting other tests. They check that a first provider
 * creates format version 9 and a second provider accepts it, and that a version 8 schema is
 * migrated with a logged step. They also check that a newer, unmigrated or damaged schema makes
 * InitializeAsync throw PgBlobSchemaMismatchException with a message naming the problem.
 */
namespace Cyriren.SearchEngine.PgBlob.Tests;

public sealed class SchemaTests
{
    [Fact]
    public async Task FreshDatabaseReachesVersion9AndASecondProviderAcceptsIt()
    {
        var connection = await TestDb.FreshDatabaseAsync();
        await using (var first = new PgBlobProvider(connection))
        {
            // Token names are lower-cased, deduplicated and sorted, so Title, title and Price
            // become price and title. The part after the dot is the version, so Docs.1 is version
            // 1 of docs. The lookup by docs.1 shows that names match regardless of case.
            await first.CreateIndex(new() { IndexName = "Docs.1", TokenNames = ["Title", "title", "Price"] });
            var state = await first.GetIndexState(new() { IndexName = "docs.1" });
            Assert.Equal(["price", "title"], state.TokenNames);
            Assert.Equal(1, Assert.Single(state.Versions).Version);
        }
        // The schema version is stored in the format table.
        Assert.Equal(9, await TestDb.ScalarAsync<int>(connection, "select version from search_engine_blob.format"));
        await using var second = new PgBlobProvider(connection);
        // A second provider on the same database starts without error against the schema the first
        // one left.
        await second.InitializeAsync();
        Assert.Equal("docs", (await second.GetIndexState(new() { IndexName = "docs.1" })).IndexName);
    }

    [Fact]
    public async Task Version8SchemaIsMigratedTo9()
    {
        var connection = await TestDb.FreshDatabaseAsync();
        await using (var provider = new PgBlobProvider(connection)) await provider.InitializeAsync();
        // Removes the objects version 9 adds and marks the schema as version 8, so the next
        // provider has to migrate it.
        await TestDb.ExecuteAsync(connection, """
drop trigger pgblob_shared_token_revision on search_engine_blob.tokens;
drop function search_engine_blob.invalidate_shared_sort_windows();
drop index search_engine_blob.search_engine_blob_tokens_text_pending;
alter table search_engine_blob.tokens drop column text_search_version;
delete from search_engine_blob.schema_migrations;
update search_engine_blob.format set version=8;
""");
        var log = new List<string>();
        // The Log option receives the provider's messages; the migration step is expected there
        // with the two versions it moved between.
        await using (var provider = new PgBlobProvider(connection, new() { Log = log.Add })) await provider.InitializeAsync();
        Assert.Equal(9, await TestDb.ScalarAsync<int>(connection, "select version from search_engine_blob.format"));
        Assert.Equal(9, await TestDb.ScalarAsync<int>(connection, "select version from search_engine_blob.schema_migrations"));
        Assert.Contains(log, l => l.Contains("8 → 9"));
    }

    [Fact]
    public async Task NewerBrokenOrUnmigratedSchemasAreRefused()
    {
        var connection = await TestDb.FreshDatabaseAsync();
        await using (var provider = new PgBlobProvider(connection)) await provider.InitializeAsync();

        // Runs the SQL in one transaction, then expects a new provider's InitializeAsync to refuse
        // the result.
        async Task<PgBlobSchemaMismatchException> Refused(string sql, PgBlobOptions? options = null)
        {
            await TestDb.ExecuteAsync(connection, $"begin; {sql}; commit;");
            await using var provider = new PgBlobProvider(connection, options);
            return await Assert.ThrowsAsync<PgBlobSchemaMismatchException>(() => provider.InitializeAsync());
        }

        // Each call builds on the state the previous one left, first undoing the earlier damage
        // and then adding its own, so these lines must stay in order. A version above 9 is
        // reported as ActualVersion.
        Assert.Equal(10, (await Refused("update search_engine_blob.format set version=10")).ActualVersion);
        Assert.Contains("AutoMigrateSchema", (await Refused("update search_engine_blob.format set version=8", new() { AutoMigrateSchema = false })).Message);
        // A second format row is refused even with the right version; the next line removes it by
        // keeping the row with the smallest ctid.
        Assert.Contains("format", (await Refused("update search_engine_blob.format set version=9; insert into search_engine_blob.format values(9)")).Message);
        Assert.Contains("documents.has_parts", (await Refused("delete from search_engine_blob.format where ctid<>(select min(ctid) from search_engine_blob.format); alter table search_engine_blob.documents drop column has_parts")).Message);
        Assert.Contains("pgblob_shared_token_revision", (await Refused("alter table search_engine_blob.documents add column has_parts boolean not null default false; alter table search_engine_blob.tokens disable trigger pgblob_shared_token_revision")).Message);
        Assert.Contains("search_engine_blob_tokens_text_pending", (await Refused("alter table search_engine_blob.tokens enable trigger pgblob_shared_token_revision; drop index search_engine_blob.search_engine_blob_tokens_text_pending")).Message);
        // A text_search column rebuilt as a generated column is also refused.
        Assert.Contains("generated", (await Refused("alter table search_engine_blob.tokens drop column text_search; alter table search_engine_blob.tokens add column text_search tsvector generated always as (to_tsvector('simple',coalesce(text_value,''))) stored")).Message);
    }
}
