/*
 * Reads one page of up to 256 token ids with their values in a chosen sort column for a field and
 * direction, and caches pages in memory. Pages come from the cache when present; otherwise a
 * per-key load gate lets one loader query PostgreSQL while others wait and then re-check the
 * cache. Every page returned, cached or fresh, is charged to the session's memory budget.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Npgsql;
using NpgsqlTypes;
using Cyriren.SearchEngine.Api;

namespace Cyriren.SearchEngine.PgBlob;

public sealed partial class PgBlobProvider : ISearchEngine, IAsyncDisposable
{
    /// <summary>
    /// A cached page is charged to the session as a fresh read is, since callers release page.Bytes.
    /// </summary>
    private SortPage CachedSortPage(SortPage page, ReadSession s)
    {
        s.Reserve(page.Bytes, "ReadSortPage");
        Interlocked.Increment(ref _sortPageHits);
        return page;
    }

    private async Task<SortPage> ReadSortPageAsync(ReadSession s, TokenSortField sortField, int field, SortDirection direction, int offset)
    {
        // The field revision in the key keeps pages from an older revision of the field from being
        // reused.
        string column = SortColumn(sortField), key = $"{s.Head.Id}:{FieldRevision(s, field)}:sort-page:{field}:{column}:{direction}:{offset}";
        if (_cache.Get<SortPage>(key) is SortPage cached) return CachedSortPage(cached, s);
        // Re-checking after the gate lets a waiter take the page another loader just stored
        // instead of querying again.
        using var gate = await EnterCacheLoadAsync(key, s.Cancellation); if (_cache.Get<SortPage>(key) is SortPage raced) return CachedSortPage(raced, s);
        var values = new List<SortValue>(); long bytes = 64; s.Reserve(bytes, "ReadSortPage"); using var span = s.Trace?.Measure(QueryStage.SortCatalogRead);
        // Sorting ties by id keeps the order stable, so consecutive offsets return pages with no
        // overlap and no gaps.
        await using (var c = Command(s.Connection, s.Transaction, $"select id,{column} from search_engine_blob.tokens where index_id=@i and field=@f and {column} is not null order by {column} {(direction == SortDirection.Ascending ? "asc" : "desc")},id offset @offset limit 256", ("i", s.Head.Id), ("f", field), ("offset", offset)))
        {
            await using var r = await c.ExecuteReaderAsync(s.Cancellation);
            // The cost estimate is 80 bytes per entry plus 2 per string character, or 16 for other
            // values, so "abc" costs 86.
            while (await r.ReadAsync(s.Cancellation)) { object value = r.GetValue(1); long entryBytes = 80L + (value is string str ? str.Length * 2L : 16L); s.Reserve(entryBytes, "ReadSortPage"); bytes += entryBytes; values.Add(new SortValue(r.GetInt32(0), value)); }
            // With 8 MiB CacheBytes a page is cached only up to 512 KiB, and pages at offset 16384
            // or more are never cached.
            var page = new SortPage([.. values], bytes); if (offset < 16384 && bytes <= Math.Min(1048576, _options.CacheBytes / 16)) _cache.Set(key, page, bytes);
            return page;
        }
    }
}
