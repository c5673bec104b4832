/*
 * Serves the read side of the Postgres blob search provider: sorted result pages, ranked search
 * turned into one boolean query, token lookup and search, token counts over a document set, and
 * index state across versions. Every read runs inside a ReadSession, which supplies the index
 * head, connection, transaction and cancellation, and charges memory through Reserve before large
 * results are kept. The cached paths check the cache, take a keyed load gate, check again, and
 * only then compute and store. Concurrent callers for the same key therefore wait on one load.
 * Token cache keys include the head id and revision, so a new revision never hits older entries.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Npgsql;
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.Queries;

namespace Cyriren.SearchEngine.PgBlob;

public sealed partial class PgBlobProvider : ISearchEngine, IAsyncDisposable {
  /// <summary>
  /// Returns document numbers in sort order for the requested page. When SortWindowKey yields a
  /// key, it tries a cached window, then a repaired window, then an ordered page, and finally a
  /// full candidate sort whose window is saved. Without a key, it skips the cache and repair steps
  /// and passes the request through unchanged.
  /// </summary>
  private async Task<int[]> SortedDocumentsCore(ReadSession s, DocSet docs, HashSet<Guid> profile, SearchDocumentsRequest request, int candidateCount) {
    _options.FaultPoint?.Invoke("sort-window-before-read");
    (string SortToken, string BaseName)? window = SortWindowKey(s, profile, request, candidateCount);
    // This first check runs before the gate, so a cache hit costs no wait.
    if (window is { } checkpoint && CachedSortWindow(s, checkpoint, request) is { } checkpointed) return checkpointed;
    AsyncKeyedGate.Lease? load = window is { } keyed ? await EnterCacheLoadAsync(keyed.SortToken, s.Cancellation) : null;
    try {
      // Checks again after the gate is taken, because another loader may have filled the window
      // while this call waited.
      if (window is { } loaded && CachedSortWindow(s, loaded, request) is { } cachedSort) return cachedSort;
      if (window is { } repairable && await RepairSortWindow(s, repairable, docs, profile, request, candidateCount) is { } repaired) return repaired;
      int field = Array.IndexOf(s.Head.Fields, Name(request.SortTokenName));
      // Pending bindings are loaded only for more than 2048 candidates and only when the sort
      // token name is one of the head's fields. Otherwise null is passed on.
      Dictionary<int, TokenBinding[]>? pending = candidateCount > 2048 && field >= 0 ? await Pending(s) : null;
      if (await OrderedPage(s, docs, profile, request, field, candidateCount) is { } ordered) {
        // The reservation is 32 bytes of overhead plus 4 bytes per returned int.
        s.Reserve(32 + ordered.Length * 4L, nameof(SortedDocumentsCore));
        return ordered;
      }
      // With a window key, the sort starts at 0 and asks for up to SortWindowSize entries, capped
      // at candidateCount, so later pages can be served from the saved window. For example, 500
      // candidates with a larger window size gives Count 500.
      var sortRequest = window is null ? request : new SearchDocumentsRequest {
        IndexName = request.IndexName,
        QueryExpression = request.QueryExpression,
        SortTokenName = request.SortTokenName,
        SortTokenField = request.SortTokenField,
        SortTokenDirection = request.SortTokenDirection,
        StartIndex = 0,
        Count = Math.Min(SortWindowSize, candidateCount)
      };
      var sorted = await CandidateSortAsync(s, field, candidateCount, docs, false, profile, pending, sortRequest);
      if (window is not { } sortKey) return sorted;
      // The flag is true when the window holds every candidate, as opposed to a prefix cut at
      // SortWindowSize.
      SaveSortWindow(s, sortKey, sorted, sorted.Length == candidateCount);
      s.Reserve(32 + request.Count * 4L, nameof(SortedDocumentsCore));
      // Slices the requested page out of the window. A StartIndex past the window's end gives an
      // empty array.
      return sorted.Skip(request.StartIndex).Take(request.Count).ToArray();
    } finally { load?.Dispose(); }
  }

  public async Task<RankedSearchDocumentsResponse> RankedSearchDocuments(RankedSearchDocumentsRequest request, CancellationToken cancellationToken=default) {
    // Each group becomes an OrQuery chain seeded with NotQuery(AllwaysQuery), and the groups are
    // joined by AndQuery onto an AllwaysQuery seed. An expression that fails to parse counts as
    // AllwaysQuery. The ranks only shape this filter; ordering comes from the request's sort
    // token. For example, groups [[a,b],[c]] become And(And(Always, Or(Or(Not Always, a), b)),
    // Or(Not Always, c)).
    Query query = Query.AllwaysQuery; foreach (var group in request.RankedQueryExpressionGroups)
    { Query any = new NotQuery(Query.AllwaysQuery); foreach (var rank in group.RankedQueryExpressions) any = new OrQuery(any, Query.Parse(rank.QueryExpression) ?? Query.AllwaysQuery); query = new AndQuery(query, any); }
    var response = await SearchDocuments(new() { IndexName = request.IndexName, Holders = request.Holders, QueryExpression = query.ToString(), SortTokenName = request.SortTokenName, SortTokenField = request.SortTokenField, SortTokenDirection = request.SortTokenDirection, StartIndex = request.StartIndex, Count = request.Count, TokensToReturn = request.TokensToReturn }, cancellationToken);
    return new() { Documents = response.Documents };
  }

  /// <summary>
  /// Passes a null pattern, while SearchTokens passes the pattern or an empty string.
  /// FindTokensCore receives that difference, and it also enters the cache signature.
  /// </summary>
  public Task<TokensByNamesResponse> TokensByNames(TokensByNamesRequest request, CancellationToken cancellationToken=default) => Read(request.IndexName, async s => new TokensByNamesResponse { Tokens = await FindTokens(s, request.Holders, request.DocumentsFilter, request.TokensRequests, null) }, cancellationToken, nameof(TokensByNames));
  public Task<SearchTokensResponse> SearchTokens(SearchTokensRequest request, CancellationToken cancellationToken=default) => Read(request.IndexName, async s => new SearchTokensResponse { Tokens = await FindTokens(s, request.Holders, request.DocumentsFilter, request.TokensRequests, request.Pattern ?? "") }, cancellationToken, nameof(SearchTokens));

  private async Task<TokenInfo[]> FindTokens(ReadSession s, Guid[] holders, string? filter, TokensRequest[] requests, string? pattern) {
    holders ??= [];
    // Skips the cache when caching is off or any input passes its limit. Requested counts are
    // summed as longs, with negative counts clamped to 0.
    if (_options.CacheBytes == 0 || holders.Length > 4096 || filter?.Length > 16384 || pattern?.Length > 4096 || requests.Length > 128 || requests.Sum(r => (long)Math.Max(0, r.Count)) > 4096) return await FindTokensCore(s, holders, filter, pattern, requests);
    // Adds the public holder, removes duplicates and sorts the holders, so holder order and
    // repeats do not change the signature.
    var signature = JsonSerializer.Serialize(new { Holders = holders.Append(SearchEngine.PublicHolder).Distinct().Order().ToArray(), filter, requests, pattern });
    if (signature.Length > 131_072) return await FindTokensCore(s, holders, filter, pattern, requests);
    s.Reserve(signature.Length * 2L + 128, nameof(FindTokens));
    var key = $"{s.Head.Id}:{s.Head.Revision}:token-result:{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(signature)))}";
    var cached = _cache.Get<TokenResult>(key);
    // A hit needs the stored signature to equal this one, not just the hashed key. A stored marker
    // with null Tokens is not a hit.
    if (cached?.Signature == signature && cached.Tokens != null) return Copy(cached);
    using var load = await EnterCacheLoadAsync(key, s.Cancellation);
    cached = _cache.Get<TokenResult>(key);
    if (cached?.Signature == signature && cached.Tokens != null) return Copy(cached);
    var result = await FindTokensCore(s, holders, filter, pattern, requests);
    var bytes = 128 + signature.Length * 2L + result.Sum(t => TokenBytes(t) + 8);
    // Full tokens are stored only when an earlier marker exists for this signature or other
    // callers are waiting on the gate, and only if the size is at most min(1 MiB, CacheBytes/16).
    // For example, 8 MiB of cache allows 512 KiB. Otherwise a marker charged only for the
    // signature is stored, so a repeated request can store the full result next time.
    var stored = (cached?.Signature == signature || load.HasWaiters) && bytes <= Math.Min(1_048_576, _options.CacheBytes / 16);
    if (stored) s.Reserve(bytes, nameof(FindTokens));
    _cache.Set(key, new TokenResult(signature, stored ? result.Select(t => CopyToken(t, false, t.Statistics)).ToArray() : null, bytes), stored ? bytes : 128 + signature.Length * 2L);
    return result;
  }

  /// <summary>
  /// Counts the hit and returns a new array built with CopyToken, so callers never receive the
  /// cached array itself.
  /// </summary>
  private TokenInfo[] Copy(TokenResult cached) {
    Interlocked.Increment(ref _tokenResultHits);
    return [.. cached.Tokens.Select(t => CopyToken(t, false, t.Statistics))];
  }

  /// <summary>
  /// Counts, for each requested field, how many allowed bindings each token has across the
  /// documents. When nominated is given, only tokens keyed in nominated for the binding's field are
  /// counted, so nominated must hold every field that is read.
  /// </summary>
  private async Task<Dictionary<int, TokenCountsMap>> CountsFromDocuments(ReadSession s, DocSet documents, HashSet<Guid> profile, HashSet<int> fields, Dictionary<int, Dictionary<int, int>>? nominated = null) {
    var result = new Dictionary<int, TokenCountsMap>();
    await foreach (var row in ReadMany(s, documents.Ids(), fields))
      foreach (var binding in row.Item2)
        if (fields.Contains(binding.Field) && (nominated is null || nominated[binding.Field].ContainsKey(binding.Token)) && Allowed(binding.Holders, profile, s)) {
          // Each field's map is created when its first binding arrives, with 64 bytes reserved up
          // front. Later growth is charged through the session's ReserveCounter.
          if (!result.TryGetValue(binding.Field, out var counts)) { s.Reserve(64, nameof(CountsFromDocuments)); result[binding.Field] = counts = new TokenCountsMap(s.ReserveCounter); }
          if (counts.TryGetValue(binding.Token, out var current)) counts[binding.Token] = current + 1; else counts[binding.Token] = 1;
        }
    return result;
  }

  /// <summary>
  /// A missing index returns IndexVersion -1 with empty lists and never enters Read. That existence
  /// check runs on its own connection and transaction.
  /// </summary>
  public async Task<GetIndexStateResponse> GetIndexState(GetIndexStateRequest request, CancellationToken cancellationToken=default) {
    await EnsureSchema(cancellationToken);
    await using (var connection = await _source.OpenConnectionAsync(cancellationToken))
    await using (var transaction = await connection.BeginTransactionAsync(cancellationToken))
      if (await Head(connection, transaction, request.IndexName, false, cancellationToken) is null)
        return new() { IndexName = request.IndexName, IndexVersion = -1, TokenNames = [], Versions = [] };
    return await Read<GetIndexStateResponse>(request.IndexName, async s => {
      var (baseName, version) = IndexVersion(s.Head.Name);
      var heads = new List<IndexHead>();
      // Selects the current head, the unsuffixed base name, and every name that starts with the
      // base followed by a dot.
      await using (var command = Command(s.Connection, s.Transaction, "select id,name,fields,revision,generation,next_doc,next_token,partition_size from search_engine_blob.indexes\nwhere name=@name or name=@base or left(name,length(@base)+1)=@base || '.'", ("name", s.Head.Name), ("base", baseName)))
      await using (var reader = await command.ExecuteReaderAsync(s.Cancellation))
        while (await reader.ReadAsync(s.Cancellation)) {
          var name = reader.GetString(1);
          // Rows matched by the prefix are kept only if the suffix after the dot parses as an
          // integer of at least 1; the current head and the unsuffixed base (version 1) are always kept.
          if (name == s.Head.Name || name == baseName || int.TryParse(name[(baseName.Length + 1)..], out var candidate) && candidate >= 1) {
            var fields = reader.GetFieldValue<string[]>(2);
            // The memory estimate is 192 bytes per head plus, for each field, 32 bytes and 2 bytes
            // per character.
            s.Reserve(192 + fields.Sum(field => 32 + field.Length * 2L), nameof(GetIndexState));
            heads.Add(new(reader.GetInt64(0), name, fields, reader.GetInt64(3), reader.GetInt64(4), reader.GetInt32(5), reader.GetInt32(6), reader.GetInt32(7), 0, false, 0, null, false, 0, 0));
          }
        }
      var versions = new List<IndexVersionState>();
      foreach (var indexHead in heads) {
        // Other versions are read through a new ReadSession on the same connection and
        // transaction, so all versions come from one snapshot.
        var versionSession = indexHead.Id == s.Head.Id ? s : new ReadSession(this, s.Connection, s.Transaction, indexHead, s.Cancellation, s);
        versions.Add(await StateAsync(versionSession, request.FullState));
      }
      // TokenNames come from the current head only, sorted ordinally, and versions are ordered by
      // Version.
      return new() { IndexName = baseName, IndexVersion = version, TokenNames = s.Head.Fields.Order(StringComparer.Ordinal).ToArray(), Versions = versions.OrderBy(v => v.Version).ToArray() };
    }, cancellationToken, nameof(GetIndexState));
  }

  private static IndexVersionState CloneState(IndexVersionState state) => new() { Version = state.Version, TotalDocuments = state.TotalDocuments, TasksInProcessingQueue = state.TasksInProcessingQueue, Tokens = state.Tokens.Select(t => new IndexTokenState { TokenName = t.TokenName, TotalCount = t.TotalCount, TotalLinks = t.TotalLinks }).ToArray() };
  /// <summary>
  /// Splits the name at its last dot when the suffix parses as an int: "docs.3" gives ("docs", 3).
  /// "docs" gives ("docs", 1), and so does "a.b" as ("a.b", 1), because its suffix is not a number.
  /// </summary>
  private static (string, int) IndexVersion(string name) { var dot = name.LastIndexOf('.'); return dot >= 0 && int.TryParse(name.AsSpan(dot + 1), out var version) ? (name[..dot], version) : (name, 1); }
}
