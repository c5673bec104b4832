/*
 * Reads per-document token bindings and sorted value pages from PostgreSQL for a read session,
 * charging estimated memory to the session with Reserve and releasing it in finally blocks.
 * ReadMany serves ids from a cache whose entries are tagged with a revision and are reused while
 * still visible. It fetches the remaining ids per batch from document rows and part rows, decodes
 * them, and caches each document under the head's revision. ReadSortPage reads one page from one
 * of three sort tables, chosen by sort kind.
 */
using System.Buffers;
using System.Data;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using Npgsql;
using NpgsqlTypes;
using Cyriren.SearchEngine.Api;

namespace Cyriren.SearchEngine.PgBlob;

public sealed partial class PgBlobProvider : ISearchEngine, IAsyncDisposable
{
    private async IAsyncEnumerable<(int Id, TokenBinding[] Bindings)> ReadMany(
        ReadSession s,
        IEnumerable<int> ids,
        HashSet<int>? fields)
    {
        // Field ids are sorted so the same set gives the same key in any order; for example {5,2}
        // becomes "2,5", while null becomes "*" for all fields.
        var scope = fields == null ? "*" : string.Join(',', fields.Order());
        string Key(int id) => $"{s.Head.Id}:bindings:{scope}:{id}";
        // An empty field set selects nothing, so no ids are yielded.
        if (fields != null && fields.Count == 0)
            yield break;
        // Ids are handled in chunks of 128, and one query fetches each chunk's cache misses.
        foreach (var chunk in ids.Chunk(128))
        {
            var missing = new List<int>();
            foreach (var id in chunk)
            {
                var query = Key(id);
                var cached = _cache.Get<CachedBindings>(query);
                // With no filtered entry, an all-fields entry is used if its bindings take at most
                // a quarter of QueryWorkspaceBytes. The key is switched so a revision restamp
                // writes back to the all-fields entry, and the bindings are filtered when yielded.
                if (cached == null && fields != null)
                {
                    var allQuery = $"{s.Head.Id}:bindings:*:{id}";
                    var all = _cache.Get<CachedBindings>(allQuery);
                    if (all != null && BindingsBytes(all.Bindings) <= _options.QueryWorkspaceBytes / 4)
                    {
                        cached = all;
                        query = allQuery;
                    }
                }
                // An entry is usable only if its revision lies between the visibility floor and
                // the head revision; anything outside that range is refetched.
                if (cached == null || cached.Revision > s.Head.Revision || cached.Revision < s.Head.VisibilityFloor)
                {
                    missing.Add(id);
                    continue;
                }
                // An older visible entry is checked against the changes since then. For example,
                // if the entry is cached at 7, the head is 9 and the document changed at 8, it is
                // refetched. If the document is unchanged (0) or changed at 5, it is restamped to
                // 9, so later reads skip this check.
                if (cached.Revision != s.Head.Revision)
                {
                    var changes = await Changes(s);
                    if (changes.Documents.GetValueOrDefault(id) > cached.Revision)
                    {
                        missing.Add(id);
                        continue;
                    }
                    _cache.SetVersioned(query, cached with { Revision = s.Head.Revision }, BindingsBytes(cached.Bindings) + 64, s.Head.Revision);
                }
                // The estimate is the bindings' bytes plus 32 plus 8 per binding. It stays
                // reserved while the consumer holds the yielded item and is released when
                // iteration resumes or the enumerator is disposed.
                var retained = BindingsBytes(cached.Bindings) + 32 + (long)cached.Bindings.Length * 8;
                s.Reserve(retained, "ReadBindings");
                try
                {
                    yield return (id, fields == null ? cached.Bindings : cached.Bindings.Where(x => fields.Contains(x.Field)).ToArray());
                }
                finally
                {
                    s.Release(retained);
                }
            }
            if (missing.Count == 0)
                continue;
            // A document without parts yields one row with field -1 that holds all its bindings. A
            // document with parts yields part rows, filtered by field unless @all is set. Ordering
            // by id keeps each document's rows together, which the grouping loop relies on.
            const string sql = """
select id,-1 as field,0 as part,bindings as payload from search_engine_blob.documents
where index_id=@i and id=any(@ids) and not has_parts
union all
select id,field,part,payload from search_engine_blob.document_parts where index_id=@i and id=any(@ids) and (@all or field=any(@fields))
order by id,field,part
""";
            await using var cmd = Command(s.Connection, s.Transaction, sql, ("i", s.Head.Id), ("ids", missing.ToArray()), ("all", fields == null), ("fields", fields?.ToArray() ?? []));
            await using var r = await cmd.ExecuteReaderAsync(s.Cancellation);
            var current = -1;
            var retainedBindings = new List<TokenBinding>();
            long retainedResult = 32;
            s.Reserve(retainedResult, "ReadBindings");
            try
            {
                while (await r.ReadAsync(s.Cancellation))
                {
                    var id = r.GetInt32(0);
                    // A new id means the previous document is complete, so it is cached, yielded,
                    // and its reservation reset.
                    if (current != -1 && id != current)
                    {
                        var done = retainedBindings.ToArray();
                        _cache.SetVersioned(Key(current), new CachedBindings(s.Head.Revision, done), BindingsBytes(done) + 64, s.Head.Revision);
                        yield return (current, done);
                        s.Release(retainedResult);
                        retainedResult = 32;
                        s.Reserve(retainedResult, "ReadBindings");
                        retainedBindings = [];
                    }
                    current = id;
                    var payload = r.GetFieldValue<byte[]>(3);
                    Interlocked.Add(ref _read, payload.Length);
                    // Decoding reserves the payload length plus six times the length reported by
                    // PayloadLength. This is released after decoding; only the kept bindings stay
                    // reserved.
                    var decodeBytes = payload.Length + BlobCodec.PayloadLength(payload, _options.MaximumBlobBytes) * 6;
                    s.Reserve(decodeBytes, "ReadBindings");
                    try
                    {
                        // The filter is applied again because a field -1 row carries every field.
                        foreach (var binding in BlobCodec.DecodeBindings(payload, _options.MaximumBlobBytes))
                            if (fields == null || fields.Contains(binding.Field))
                            {
                                // Each kept binding adds 80 bytes plus its holders' bytes to the
                                // document's reservation.
                                var storedBytes = 80 + binding.Holders.Bytes;
                                s.Reserve(storedBytes, "ReadBindings");
                                retainedResult += storedBytes;
                                retainedBindings.Add(binding);
                            }
                    }
                    finally { s.Release(decodeBytes); }
                }
                // The last document is flushed after the reader ends. Ids that return no rows are
                // never yielded or cached.
                if (current != -1)
                {
                    var done = retainedBindings.ToArray();
                    _cache.SetVersioned(Key(current), new CachedBindings(s.Head.Revision, done), BindingsBytes(done) + 64, s.Head.Revision);
                    yield return (current, done);
                }
            }
            finally { s.Release(retainedResult); }
        }
    }

    private async ValueTask<SortPage> ReadSortPage(
        ReadSession s,
        TokenSortField sortField,
        int field,
        SortDirection direction,
        int offset,
        int take)
    {
        // A take of zero or less returns an empty page with zero bytes, without running a query.
        if (take <= 0)
            return new([], 0);
        var page = new List<SortValue>();
        long pageBytes = 32;
        s.Reserve(pageBytes, "ReadSort");
        try
        {
            string sql;
            switch (sortField)
            {
                case TokenSortField.SerializedValue:
                    // Only "asc" or "desc" is interpolated. Ordering ties by document_id keeps
                    // offset paging stable.
                    sql = $"""
select document_id,value from search_engine_blob.token_serialized_sort
where index_id=@i and field_id=@f order by value {(direction == SortDirection.Ascending ? "asc" : "desc")},document_id limit @take offset @off
""";
                    break;
                case TokenSortField.NumericValue:
                    sql = $"""
select document_id,numeric_value from search_engine_blob.token_numeric_sort
where index_id=@i and field_id=@f order by numeric_value {(direction == SortDirection.Ascending ? "asc" : "desc")},document_id limit @take offset @off
""";
                    break;
                default:
                    sql = $"""
select document_id,length_value from search_engine_blob.token_length_sort
where index_id=@i and field_id=@f order by length_value {(direction == SortDirection.Ascending ? "asc" : "desc")},document_id limit @take offset @off
""";
                    break;
            }
            await using var cmd = Command(s.Connection, s.Transaction, sql, ("i", s.Head.Id), ("f", field), ("take", take), ("off", offset));
            await using var r = await cmd.ExecuteReaderAsync(s.Cancellation);
            while (await r.ReadAsync(s.Cancellation))
            {
                // The value type follows the sort kind: a string, a double, or an int length.
                object value = sortField switch
                {
                    TokenSortField.SerializedValue => r.GetString(1),
                    TokenSortField.NumericValue => r.GetDouble(1),
                    _ => r.GetInt32(1),
                };
                var item = new SortValue(r.GetInt32(0), value);
                // A string costs 2 bytes per char plus 96, for example "abc" costs 102; other
                // values cost 48.
                var itemBytes = (long)(sortField == TokenSortField.SerializedValue ? ((string)value).Length * 2 + 96 : 48);
                s.Reserve(itemBytes, "ReadSort");
                pageBytes += itemBytes;
                page.Add(item);
            }
            // The page carries its byte total, and the finally still releases the session
            // reservation after returning.
            return new([.. page], pageBytes);
        }
        finally { s.Release(pageBytes); }
    }
}
