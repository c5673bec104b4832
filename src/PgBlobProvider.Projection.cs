/*
 * Turns stored documents into search results and writes buffered postings out as blocks. Read
 * paths take a ReadSession whose Head supplies the index id, field names and revision. Cache keys
 * begin with the index id, and a cached entry is used only when its revision matches the head's.
 * Documents serves what it can from the cache, loads the rest in one query, charges memory to the
 * session as rows arrive, and then resolves all token values in one batch.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Data;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using Cyriren.SearchEngine.Api;

namespace Cyriren.SearchEngine.PgBlob;

public sealed partial class PgBlobProvider : Cyriren.SearchEngine.Api.ISearchEngine, IAsyncDisposable
{
    /// <summary>
    /// With no sort token, the matches are paged in their Ids() order by StartIndex and Count, so
    /// StartIndex 10 and Count 5 return the 11th to 15th matches. Otherwise paging is left to
    /// SortedDocumentsAsync.
    /// </summary>
    private async Task<int[]> PageAsync(ReadSession s, HashSet<Guid> profile, SearchDocumentsRequest request)
    { var visible = await SearchVisibleSet(s, profile); var matches = await EvaluateCore(s, Query.Parse(request.QueryExpression), profile, visible, 0); return request.SortTokenName is null ? matches.Ids().Skip(request.StartIndex).Take(request.Count).ToArray() : await SortedDocumentsAsync(s, matches, profile, request); }

    private int[] DocumentPageIds(ReadSession session, DocumentPage page)
    {
        // Charges 4 bytes per id plus 32 bytes of overhead, so a page of 100 ids reserves 432
        // bytes. The page's own array is returned.
        session.Reserve(page.Ids.Length * 4L + 32L, "DocumentPageIds");
        Interlocked.Increment(ref _documentPageHits);
        return page.Ids;
    }

    /// <summary>
    /// Returns -1 when the head has no such field. Documents drops those results.
    /// </summary>
    private static int FieldIndex(ReadSession s, string name) => Array.IndexOf(s.Head.Fields, name);

    private static int TokenFieldIndex(ReadSession s, TokensRequest r) => Array.IndexOf(s.Head.Fields, Name(r.TokenName));

    /// <summary>
    /// A head id of 7, scope "1,3" and document 42 give "7:document:1,3:42".
    /// </summary>
    private static string ProjectionCacheKey(ReadSession s, string scope, int id) => $"{s.Head.Id}:document:{scope}:{id}";

    private void AddProjectedDocument(ReadSession s, HashSet<Guid> profile, HashSet<int> fields, Dictionary<int, ProjectedDocument> selected, string scope, StoredDocument document, bool captureFields = false)
    {
        var tokens = ProjectionTokens(s, document.Bindings, fields, profile, captureFields, out TokenBinding[] captured);
        s.Reserve(96L, "Projection document metadata");
        selected[document.Id] = new ProjectedDocument(document.Uid, document.Updated, tokens);
        if (captured is not null)
        {
            var cached = new CachedDocument(s.Head.Revision, document with { Bindings = captured });
            _cache.SetVersioned(ProjectionCacheKey(s, scope, document.Id), cached, cached.Bytes + 64L, s.Head.Revision);
        }
    }

    /// <summary>
    /// Projects the given documents in their given order with the tokens of the requested fields that
    /// the profile may see; documents the profile may not see are left out.
    /// </summary>
    private async Task<DocumentInfo[]> Documents(ReadSession s, int[] ids, HashSet<Guid> profile, string[]? tokensToReturn, bool withTerms)
    {
        var visible = await SearchVisibleSet(s, profile);
        // Unknown field names are dropped. A null list gives an empty set, so the scope becomes
        // the empty string.
        var fields = (tokensToReturn ?? []).Select(n => FieldIndex(s, Name(n))).Where(f => f >= 0).ToHashSet();
        // Ordering makes the key independent of request order: fields {3,1} always give scope
        // "1,3".
        var scope = string.Join(',', fields.Order());
        var selected = new Dictionary<int, ProjectedDocument>();
        var missing = new List<int>();
        foreach (var id in ids.Where(visible.Contains))
        {
            // A warmed document ("*" scope) holds every binding and serves any field set.
            var cached = _cache.Get<CachedDocument>(ProjectionCacheKey(s, scope, id)) ?? _cache.Get<CachedDocument>(ProjectionCacheKey(s, "*", id));
            // An entry from an older revision counts as missing and is read again from the
            // database.
            if (cached?.Revision == s.Head.Revision) AddProjectedDocument(s, profile, fields, selected, scope, cached.Document);
            else missing.Add(id);
        }
        if (missing.Count > 0)
        {
            var rows = new Dictionary<int, StoredDocument>();
            // All missing ids are fetched in one query. Ids with no row are not returned, so they
            // are absent from the result.
            await using (var command = Command(s.Connection, s.Transaction, "select id,uid,updated,holders from search_engine_blob.documents where index_id=@i and id=any(@ids)", ("i", s.Head.Id), ("ids", missing.ToArray())))
            await using (var reader = await command.ExecuteReaderAsync(s.Cancellation))
                while (await reader.ReadAsync(s.Cancellation))
                {
                    // Bindings start empty and are filled in from ReadMany, which is limited to
                    // the requested fields.
                    var document = new StoredDocument(reader.GetInt32(0), reader.GetGuid(1), reader.GetDateTime(2), reader.GetFieldValue<Guid[]>(3), []);
                    // Each row is charged to the session's budget before it is kept.
                    s.Reserve(document.Bytes, nameof(Documents));
                    rows[document.Id] = document;
                }
            await foreach (var (id, bindings) in ReadMany(s, rows.Keys.ToArray(), fields))
                AddProjectedDocument(s, profile, fields, selected, scope, rows[id] with { Bindings = bindings }, true);
            // Documents without a binding of the requested fields still come back, with no tokens.
            foreach (var document in rows.Values)
                if (!selected.ContainsKey(document.Id)) AddProjectedDocument(s, profile, fields, selected, scope, document, true);
        }
        // Token values for every selected document are resolved in a single call, rather than one
        // call per document.
        var values = await TokensAsync(s, selected.Values.SelectMany(d => d.Tokens), withTerms);
        // The output follows the caller's order of ids. An id given twice appears twice.
        return [.. ids.Where(selected.ContainsKey).Select(id => ProjectedDocumentInfo(selected, values, withTerms, id))];
    }

    /// <summary>
    /// Tokens are sorted by token name, compared ordinally, and then by token id, so the output
    /// order is stable.
    /// </summary>
    private static DocumentInfo ProjectedDocumentInfo(Dictionary<int, ProjectedDocument> selected, Dictionary<int, TokenInfo> values, bool full, int id) => new()
    {
        Id = selected[id].Uid,
        LastUpdateTime = selected[id].Updated,
        SourceOrder = id,
        Tokens = selected[id].Tokens.OrderBy(t => values[t].TokenName, StringComparer.Ordinal).ThenBy(t => t).Select(t => CopyToken(values[t], full, 0)).ToArray()
    };

    private static void AddVisiblePosting(Posting p, DocSet visible, Dictionary<int, TokenBinding[]> pending, DocSet result, Func<int, bool> accessAllowed)
    {
        // A document is added once, only when it is visible, not pending, and its access value
        // passes the check.
        if (visible.Contains(p.Document) && !pending.ContainsKey(p.Document) && !result.Contains(p.Document) && accessAllowed(p.Access))
            result.Add(p.Document);
    }

    private static bool BindingSelected(TokenBinding b, int field, TokenSet? tokenIds, HashSet<Guid> profile, ReadSession s)
        => b.Field == field && (tokenIds is null || tokenIds.Contains(b.Token)) && Allowed(b.Holders, profile, s);

    /// <summary>
    /// Both range tests are inclusive. A null candidates array means no document restriction.
    /// </summary>
    private static bool BlockInRange(BlockAddress e, int field, int min, int max, int[]? candidates)
        => e.Field == field && e.Max >= min && e.Min <= max && (candidates is null || Overlaps(candidates, e.MinDocument, e.MaxDocument));

    /// <summary>
    /// The block version is part of the key, so a rewritten block never hits an older cache entry.
    /// </summary>
    private static string BlockCacheKey(ReadSession s, BlockAddress b) => $"{s.Head.Id}:block:{b.Field}:{b.Partition}:{b.Chunk}:{b.Version}";

    private static IEnumerable<BlockAddress> DirectoryOrder(BlockAddress[] directory, bool newestFirst)
    {
        // With newestFirst set, the loop walks from the last entry; a length of 3 yields indexes
        // 2, 1, 0.
        for (int n = 0; n < directory.Length; n++)
            yield return directory[newestFirst ? directory.Length - 1 - n : n];
    }

    private static TokenInfo CopyDepthToken(Dictionary<int, TokenInfo> values, (int Token, int Depth) t) => CopyToken(values[t.Token], false, t.Depth);

    /// <summary>
    /// Throws KeyNotFoundException when the id has no weight.
    /// </summary>
    private static int WeightOf(Dictionary<int, int> weights, int id) => weights[id];

    /// <summary>Writes the buffered postings of one field as blocks and returns the flushed buffer size.</summary>
    private async Task<long> FlushBlocksAsync(NpgsqlConnection c, NpgsqlTransaction tx, IndexHead head, int partition, Dictionary<int, List<(int, int, HolderSet)>> buffers, Dictionary<int, int> chunks, Dictionary<int, long> sizes, int field, CancellationToken cancellationToken)
    {
        // Returns 0 and writes nothing when the field has no buffered rows.
        if (!buffers.TryGetValue(field, out var rows) || rows.Count == 0) return 0;
        foreach (var block in SplitBlocks(rows))
        {
            int chunk = chunks.GetValueOrDefault(field);
            // Chunk numbers for each field count up from 0. checked throws on overflow instead of
            // wrapping to a reused number.
            chunks[field] = checked(chunk + 1);
            await SaveBlock(c, tx, head, field, partition, chunk, block, cancellationToken);
        }
        // sizes must already hold an entry for any field that has a buffer.
        long flushed = sizes[field];
        sizes[field] = 0L;
        // Removing the buffer makes IsBuffered false for this field.
        buffers.Remove(field);
        return flushed;
    }

    private static bool IsBuffered(Dictionary<int, List<(int, int, HolderSet)>> buffers, KeyValuePair<int, long> p) => buffers.ContainsKey(p.Key);

    /// <summary>
    /// Uses integer division, so id 250 with a bucket size of 100 lands in bucket 2. A bucket size
    /// of 0 throws DivideByZeroException.
    /// </summary>
    private static int BucketOf(int id, int bucketSize) => id / bucketSize;
}
