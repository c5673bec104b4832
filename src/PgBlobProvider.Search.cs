/*
 * Evaluates parsed queries against posting blocks and pending unmerged documents to produce sets
 * of matching document IDs, and serves the load, search and count requests through read sessions.
 * EvaluateCore recursively handles Not, And and Or composites. It orders And children by
 * PredicateCost and sends small candidate sets to per-document filtering instead of a full posting
 * scan. Documents still pending merge are skipped while blocks stream and are then checked from
 * their own rows. Every temporary allocation is charged with Reserve on the session and returned
 * with Release in a finally block.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Npgsql;
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.Internals;
using Cyriren.SearchEngine.Queries;

namespace Cyriren.SearchEngine.PgBlob;

public sealed partial class PgBlobProvider : ISearchEngine, IAsyncDisposable
{
    /// <summary>
    /// Ranks predicates so And evaluates cheap ones first: exact matches 0, ranges 1, text
    /// containment 2, HasTokens 3, anything else 4. A cost of 0 also keeps an atomic predicate off
    /// the quarter-of-index posting route in EvaluateCore.
    /// </summary>
    private static int PredicateCost(Query query) => query switch
    {
        HasTokenQuery or NumberEqualsQuery or GuidEqualsQuery or
        DateTimeEqualsQuery or DecimalEqualsQuery or StringEqualsQuery => 0,
        NumberRangeQuery or DateTimeRangeQuery or DecimalRangeQuery => 1,
        ContainsTextQuery => 2,
        HasTokensQuery => 3,
        _ => 4
    };

    /// <summary>
    /// Works per document: reads each candidate's rows for the query's field, keeps the tokens the
    /// profile may see, and adds the document when any kept token matches. An unknown field yields
    /// an empty set. For HasTokensQuery any visible token in the field qualifies.
    /// </summary>
    private async Task<DocSet> FilterCandidates(ReadSession s, Query query, HashSet<Guid> profile, DocSet candidates)
    {
        query = ScalarStorage.Normalize(query);
        int field = Array.IndexOf(s.Head.Fields, Name(QueryField(query)));
        var ok = s.Set();
        if (field < 0) return ok;
        // Chunks of 128 bound how many documents' token arrays are held and charged at once.
        foreach (var ids in candidates.Ids().Chunk(128))
        {
            var selected = new Dictionary<int, int[]>();
            long reserved = 0;
            try
            {
                await foreach (var (document, rows) in ReadMany(s, ids, [field]))
                {
                    var tokens = rows.Where(b => b.Field == field && Allowed(b.Holders, profile, s)).Select(b => b.Token).ToArray();
                    // Charges 96 bytes per document plus 12 per token; a document with 5 visible
                    // tokens charges 156. The outer finally releases the chunk's total.
                    long charge = 96 + (long)tokens.Length * 12;
                    s.Reserve(charge, nameof(FilterCandidates));
                    reserved += charge;
                    selected[document] = tokens;
                }

                // Match the union of the chunk's tokens once instead of
                // running the token query for every document.
                var union = selected.Values.SelectMany(x => x).Distinct().ToArray();
                // The continue still runs the outer finally, so an empty chunk releases its
                // reservation too.
                if (union.Length == 0) continue;
                var matching = query is HasTokensQuery ? null : await MatchingTokens(s, field, query, union);
                try
                {
                    foreach (var (document, tokens) in selected)
                        if (tokens.Any(t => matching is null || matching.Contains(t))) ok.Add(document);
                }
                finally { if (matching != null) s.Release(matching.Bytes); }
            }
            finally { s.Release(reserved); }
        }
        return ok;
    }

    /// <summary>
    /// Returns the token IDs of bindings whose field is requested and whose holders the profile
    /// allows. When captureFields is set it also collects matching bindings regardless of access,
    /// up to 32 bindings or 65536 estimated bytes.
    /// </summary>
    private int[] ProjectionTokens(ReadSession s, TokenBinding[] bindings, HashSet<int> fields,
        HashSet<Guid> profile, bool captureFields, out TokenBinding[]? rawFields)
    {
        const int Limit = 16;
        rawFields = null;
        if (fields.Count == 0)
        {
            // With no requested fields, capture yields an empty array rather than null.
            rawFields = captureFields ? [] : null;
            return [];
        }

        int initial = Math.Min(Limit, bindings.Length);
        // Covers the list's initial capacity of at most 16 ints, plus SortWindowMaxChanges when
        // capturing. All of it is released in the finally block.
        long reserved = 64 + (long)initial * sizeof(int) + (captureFields ? SortWindowMaxChanges : 0);
        s.Reserve(reserved, "Projection token selection");
        try
        {
            var visible = new List<int>(initial);
            var raw = captureFields ? new List<TokenBinding>(32) : null;
            long rawBytes = 0;
            foreach (var binding in bindings)
            {
                if (!fields.Contains(binding.Field)) continue;
                if (raw is not null)
                {
                    rawBytes += 64 + binding.Holders.Bytes;
                    // Hitting either cap drops the whole capture, so rawFields ends null rather
                    // than partial; the 33rd matching binding is enough.
                    if (raw.Count == 32 || rawBytes > 65536) raw = null;
                    else raw.Add(binding);
                }
                if (!Allowed(binding.Holders, profile, s)) continue;
                // Growth reserves the new capacity before releasing the old and adds the
                // difference to reserved. Going from 16 to 32 reserves 128 bytes, releases 64, and
                // adds 64, so the finally releases exactly what is held.
                if (visible.Count == visible.Capacity)
                {
                    int newCapacity = Math.Max(4, visible.Capacity * 2);
                    s.Reserve((long)newCapacity * sizeof(int), "Projection token selection growth");
                    int old = visible.Capacity; visible.Capacity = newCapacity; s.Release((long)old * sizeof(int));
                    reserved += (long)(newCapacity - old) * sizeof(int);
                }
                visible.Add(binding.Token);
            }
            rawFields = raw?.ToArray();
            if (visible.Count == 0) return [];
            // Charged outside reserved, so this stays on the session for the returned array.
            s.Reserve(32 + (long)visible.Count * sizeof(int), "Projection selected token IDs");
            return visible.ToArray();
        }
        finally { s.Release(reserved); }
    }

    /// <summary>
    /// Computes the set of visible documents matching the query, recursing into composites with
    /// depth capped at 64.
    /// </summary>
    private async Task<DocSet> EvaluateCore(ReadSession s, Query query, HashSet<Guid> profile, DocSet visible, int depth = 0)
    {
        s.Cancellation.ThrowIfCancellationRequested();
        if (depth > 64) throw new ArgumentException("Query nesting exceeds 64 levels.");
        // A small visible set skips the posting scan and filters per document.
        if (query is HasTokensQuery && visible.Count <= 64)
            return await FilterPostingCandidates(s, query, profile, visible);
        var result = s.Set();
        // A null or AllwaysQuery matches the whole visible set.
        if (query is null or AllwaysQuery) { result.Or(visible); return result; }
        if (query is NotQuery not)
        {
            // Not is the visible set minus the inner query's matches.
            result.Or(visible); result.Except(await EvaluateCore(s, not.Query, profile, visible, depth + 1)); return result;
        }
        // And starts from the visible set and narrows it child by child, stopping once it is
        // empty. With NextDoc 1000 and 200 survivors, a range child goes through
        // FilterPostingCandidates because 200 is at most 250. A child that no rule picks is
        // evaluated against the full visible set and then intersected.
        if (query is AndQuery and) { result.Or(visible); foreach (var q in and.Queries.OrderBy(PredicateCost))
        {
            int before = result.Count;
            DocSet candidates;
            if (q is HasTokensQuery && (before <= 64 || before <= s.Head.NextDoc / 4)) candidates = await FilterPostingCandidates(s, q, profile, result);
            else if (IsAtomic(q) && before <= 64) candidates = await FilterCandidates(s, q, profile, result);
            // An indexed predicate is treated as selective when its current
            // candidate set is at most a quarter of the index.
            else candidates = IsAtomic(q) && PredicateCost(q) > 0 && before <= s.Head.NextDoc / 4 ? await FilterPostingCandidates(s, q, profile, result) : await EvaluateCore(s, q, profile, visible, depth + 1);
            result.And(candidates); if (result.Count == 0) break; } return result; }
        // Or unions each child's matches over the visible set.
        if (query is OrQuery orQuery) { foreach (var q in orQuery.Queries) result.Or(await EvaluateCore(s, q, profile, visible, depth + 1)); return result; }
        query = ScalarStorage.Normalize(query);
        string tokenName = QueryField(query);
        int field = Array.IndexOf(s.Head.Fields, Name(tokenName));
        if (field < 0) return result;
        // For HasTokensQuery null means any token in the field counts. An empty match set is
        // released at once and gives an empty result.
        TokenSet? tokenIds = query is HasTokensQuery ? null : await MatchingTokens(s, field, query);
        if (tokenIds != null && tokenIds.Count == 0) { s.Release(tokenIds.Bytes); return result; }
        var pending = await Pending(s);
        try
        {
        // A few tokens against a large block are located by binary search;
        // otherwise the block is scanned once.
        await foreach (var block in Blocks(s, field, tokenIds?.Min ?? int.MinValue, tokenIds?.Max ?? int.MaxValue))
        {
            s.Cancellation.ThrowIfCancellationRequested();
            using var access = new BlockAccess(s, block, profile);
            // With 3 tokens and 100 rows, 60 is less than 100, so binary search is used; with 10
            // tokens, 200 is not, so the block is scanned. The search depends on rows being
            // ordered by token.
            if (tokenIds is not null && tokenIds.Count * 20L < block.Rows.Length)
            {
                foreach (var token in tokenIds.Values())
                {
                    int lo = 0, hi = block.Rows.Length;
                    // Finds the first row whose token is not below the target, then walks the run
                    // of equal tokens.
                    while (lo < hi) { int mid = lo + (hi - lo) / 2; if (block.Rows[mid].Token < token) lo = mid + 1; else hi = mid; }
                    for (int i = lo; i < block.Rows.Length && block.Rows[i].Token == token; i++)
                        AddIfAccessible(block.Rows[i]);
                }
            }
            else foreach (var p in block.Rows)
                if (tokenIds is null || tokenIds.Contains(p.Token))
                    AddIfAccessible(p);

            void AddIfAccessible(Posting posting)
            {
                // Pending documents are skipped here because their current rows are checked after
                // streaming.
                if (visible.Contains(posting.Document) && !pending.ContainsKey(posting.Document) && access.Check(posting.Access))
                    result.Add(posting.Document);
            }
        }
        // Pending (unmerged) documents were intentionally absent from block streaming.
        foreach (var (document, rows) in pending)
            if (visible.Contains(document) && rows.Any(tok => tok.Field == field && Allowed(tok.Holders, profile, s) &&
                (tokenIds?.Contains(tok.Token) ?? true)))
                result.Add(document);
        return result;
        }
        finally { if (tokenIds != null) s.Release(tokenIds.Bytes); }
    }

    /// <summary>
    /// Gives the token name of an atomic query; composites and unlisted types throw
    /// NotSupportedException.
    /// </summary>
    private static string QueryField(Query q) => q switch
    { HasTokenQuery x => x.TokenName, HasTokensQuery x => x.TokenName, IsNullQuery x => x.TokenName,
      StringEqualsQuery x => x.TokenName, NumberEqualsQuery x => x.TokenName, DecimalEqualsQuery x => x.TokenName,
      DateTimeEqualsQuery x => x.TokenName, GuidEqualsQuery x => x.TokenName, ContainsTextQuery x => x.TokenName,
      NumberRangeQuery x => x.TokenName, DecimalRangeQuery x => x.TokenName, DateTimeRangeQuery x => x.TokenName,
      _ => throw new NotSupportedException($"Query {q.GetType().Name} is not supported.") };

    /// <summary>
    /// Counts token occurrences among the given documents in one field, counting only postings the
    /// profile may access. When nominated is given, only its keys are counted. Pending documents
    /// are counted from their rows rather than from blocks.
    /// </summary>
    private async Task<TokenCountsMap> TokenCounts(ReadSession s, int field, DocSet documents, HashSet<Guid> profile, Dictionary<int, int>? nominated = null)
    {
        var counts = new TokenCountsMap(s.ReserveCounter);
        var pending = await Pending(s);
        await foreach (var block in Blocks(s, field))
        {
            using var access = new BlockAccess(s, block, profile);
            foreach (var posting in block.Rows)
                if (documents.Contains(posting.Document) && !pending.ContainsKey(posting.Document) &&
                    (nominated is null || nominated.ContainsKey(posting.Token)) && access.Check(posting.Access))
                    Count(posting.Token);
        }
        foreach (var (document, rows) in pending)
            if (documents.Contains(document)) foreach (var token in rows)
                if (token.Field == field && (nominated is null || nominated.ContainsKey(token.Token)) &&
                    Allowed(token.Holders, profile, s)) Count(token.Token);
        return counts;

        void Count(int token) => counts.Increment(token);
    }

    /// <summary>
    /// Maps a sort field to its value column; unlisted values fall back to the id column.
    /// </summary>
    private static string SortColumn(TokenSortField field) => field switch
    {
        TokenSortField.String => "string_value",
        TokenSortField.Number => "number_value",
        TokenSortField.Decimal => "decimal_value",
        TokenSortField.DateTime => "date_value",
        _ => "id"
    };

    /// <summary>
    /// TextValue and Terms are copied only when full is set; the Terms array is cloned so the copy
    /// does not share it.
    /// </summary>
    private static TokenInfo CopyToken(TokenInfo t, bool full, int statistics = 0) => new()
    { Id = t.Id, ValueId = t.ValueId, TokenName = t.TokenName,
      StringValue = t.StringValue, NumberValue = t.NumberValue,
      DecimalValue = t.DecimalValue, DateTimeValue = t.DateTimeValue,
      GuidValue = t.GuidValue, TextValue = full ? t.TextValue : null,
      Terms = full ? (string[]?)t.Terms?.Clone() : null, Statistics = statistics };

    /// <summary>
    /// Estimates memory as 256 bytes, 2 per character of name, string and text, and 32 plus 2 per
    /// character for each term. A 4-character name with a 6-character string comes to 276.
    /// </summary>
    private static long TokenBytes(TokenInfo t) =>
        256 + (t.TokenName.Length + (t.StringValue?.Length ?? 0) + (t.TextValue?.Length ?? 0)) * 2L +
        (t.Terms?.Sum(v => 32L + v.Length * 2) ?? 0);

    public Task<LoadDocumentsResponse> LoadDocuments(LoadDocumentsRequest request, CancellationToken cancellationToken = default)
        => Read<LoadDocumentsResponse>(request.IndexName, async s =>
        {
            var ids = await ResolveDocumentIds(s, request.DocumentsIds);
            return new() { Documents = await Documents(s, ids, await ResolveAccessProfile(s, request.Holders, false), request.TokensToReturn, request.WithTerms) };
        }, cancellationToken, nameof(LoadDocuments));

    public Task<SearchDocumentsResponse> SearchDocuments(SearchDocumentsRequest request, CancellationToken cancellationToken = default)
        => Read<SearchDocumentsResponse>(request.IndexName, async s =>
        {
            // Negative paging values are rejected; a zero count returns before the profile is
            // resolved.
            if (request.StartIndex < 0 || request.Count < 0) throw new ArgumentOutOfRangeException(nameof(request));
            if (request.Count == 0) return new() { Documents = [] };
            var profile = await ResolveAccessProfile(s, request.Holders);
            // Compute the page first, while the temporary changes table is alive.
            int[] selectedIds = await SelectDocumentPage(s, profile, request);
            // Charges the page's ID array to the request session.
            s.Reserve(32 + (long)selectedIds.Length * sizeof(int), "Projection page IDs");
            _options.FaultPoint?.Invoke("projection-before-load");
            var docs = await Documents(s, selectedIds, profile, request.TokensToReturn, false);
            // When demand is tracked, the source order of the loaded documents is recorded.
            if (TrackDemand && docs.Length > 0) s.DemandDocuments = docs.Select(d => d.SourceOrder!.Value);
            return new() { Documents = docs };
        }, cancellationToken, nameof(SearchDocuments));

    /// <summary>
    /// Runs page selection in a child session that is always completed, even on failure. Any change
    /// journal it built moves to the parent, charged to the parent first.
    /// </summary>
    private async Task<int[]> SelectDocumentPage(ReadSession s, AccessProfile profile, SearchDocumentsRequest request)
    {
        // Page IDs are computed in a child session; its change journal is then
        // handed over to the request's session.
        var selection = new ReadSession(this, s.Connection, s.Transaction, s.Head, s.Cancellation, s);
        int[] ids;
        DocumentChanges? changes;
        try
        {
            ids = await DocumentPageIds(selection, profile, request);
            changes = selection.Changes;
        }
        finally { selection.Complete(); }
        if (changes is not null)
        {
            s.Reserve(changes.Bytes, "Projection changes journal");
            s.Changes = changes;
        }
        return ids;
    }

    public Task<CountDocumentsResponse> CountDocuments(CountDocumentsRequest request, CancellationToken cancellationToken = default)
        => Read(request.IndexName, async s =>
        {
            var profile = await ResolveAccessProfile(s, request.Holders);
            var visible = await SearchVisibleSet(s, profile);
            var query = Query.Parse(request.QueryExpression);
            var matches = await EvaluateCore(s, query, profile, visible);
            int count = matches.Count;
            // Only real filters are tracked; match-all queries record no demand.
            if (TrackDemand && query is not null and not AllwaysQuery)
            {
                // Retain the exact set for counts while it fits the demand-prime
                // cap (10 000 documents); a wider count cannot warm the idle cache
                // faithfully, count it for monitoring.
                if (count is > 0 and <= 10000)
                { s.DemandDocuments = matches.Ids(); s.DemandIsCount = true; }
                else if (count > 10000)
                    Interlocked.Increment(ref _demandWideCounts);
            }
            return new CountDocumentsResponse { DocumentsCount = count };
        }, cancellationToken, nameof(CountDocuments));
}
