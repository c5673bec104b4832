/*
 * Maintains a PostgreSQL-backed search index and resolves document sets for reads. Maintain runs
 * the provider-level flushes and timing around MaintainCore. MaintainCore holds a per-index
 * advisory lock and runs its steps in a fixed order: flush, backfill, rebuild of the term and
 * access indexes where they are missing, optional token compaction and id repacking, a second
 * flush, then ANALYZE. On the read side, document uids are resolved to internal ids and result
 * pages are built through the shared versioned cache. Posting filters combine pending bindings
 * with stored blocks. Every cache key embeds the index id and head revision, so entries from an
 * older revision are never matched.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Npgsql;
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.Internals;
using Cyriren.SearchEngine.Queries;

namespace Cyriren.SearchEngine.PgBlob;

public sealed partial class PgBlobProvider : ISearchEngine, IAsyncDisposable
{
    /// <summary>
    /// Projects a document into its stored form. Each token's terms are de-duplicated and sorted
    /// ordinally, so ["b","a","b"] is stored as ["a","b"], and a null Terms list stays null.
    /// </summary>
    private static DocumentEntity StoredEntity(Document document) => new() { Id = document.Id, Holders = DocumentAcl(document.Holders), Tokens = document.Tokens.Select(t => new TokenEntity { Name = Name(t.TokenName), ValueId = t.ValueId, Holders = TokenAcl(t.Holders), String = t.StringValue, Int = t.NumberValue, Money = t.DecimalValue, DateTime = t.DateTimeValue, Guid = t.GuidValue, Text = t.TextValue, Terms = t.Terms?.Select(v => v.Value).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray() }).ToArray() };
    /// <summary>
    /// Runs ANALYZE on the blob tables for the listed columns as one multi-statement command. It
    /// needs no transaction and does not depend on any index name.
    /// </summary>
    public async Task AnalyzeAsync(CancellationToken cancellationToken = default)
    {
        RequireWritable();
        await EnsureSchema(cancellationToken);
        await using var c = await _source.OpenConnectionAsync(cancellationToken);
        using var command = Command(c, null, """
analyze search_engine_blob.tokens(index_id,id,field,string_value,number_value,decimal_value,date_value,guid_value);
analyze search_engine_blob.documents(index_id,id,uid,holders);
analyze search_engine_blob.blocks(index_id,field,partition);
analyze search_engine_blob.terms(index_id,field,term,token);
analyze search_engine_blob.holders(index_id,uid);
analyze search_engine_blob.access_blocks(index_id,holder,partition);
""");
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
    /// <summary>
    /// Replaces every term row of the index with rows derived from the tokens' own term arrays. The
    /// delete, the insert and the flag update run in one transaction, so the rebuild becomes
    /// visible all at once.
    /// </summary>
    public async Task RebuildTermsAsync(string indexName, CancellationToken cancellationToken = default)
    {
        RequireWritable();
        await EnsureSchema(cancellationToken);
        await using var c = await _source.OpenConnectionAsync(cancellationToken);
        await using var tx = await c.BeginTransactionAsync(cancellationToken);
        // Fails with ArgumentException when the index is unknown, before any row is touched.
        var head = await Head(c, tx, indexName, true, cancellationToken) ?? throw new ArgumentException("Index does not exist.");
        // The update reads the old revision on both sides, so shared_token_revision is raised to
        // at least the new revision. For example, revision 7 becomes 8, and a
        // shared_token_revision of 5 becomes 8.
        using var command = Command(c, tx, """
delete from search_engine_blob.terms where index_id=@i;
insert into search_engine_blob.terms(index_id,field,term,token)
select distinct t.index_id,t.field,x.term,t.id from search_engine_blob.tokens t cross join lateral unnest(t.terms) x(term) where t.index_id=@i;
update search_engine_blob.indexes set terms_ready=true,revision=revision+1,
  shared_token_revision=greatest(shared_token_revision,revision+1) where id=@i
""",("i", head.Id));
        await command.ExecuteNonQueryAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
    }
    /// <summary>
    /// Deletes token rows that no stored document binding references and returns how many were
    /// removed. It takes the writer semaphore, flushes the index, then takes the maintenance gate.
    /// The finally block releases the gate only if it was reached.
    /// </summary>
    public async Task<long> CompactAsync(string indexName, CancellationToken cancellationToken = default)
    {
        RequireWritable();
        await EnsureSchema(cancellationToken);
        await _writers.WaitAsync(cancellationToken);
        var maintenanceLocked = false;
        try
        {
            await FlushAsync(indexName, cancellationToken);
            await _maintenanceGate.WaitAsync(cancellationToken);
            maintenanceLocked = true;
            await using var c = await _source.OpenConnectionAsync(cancellationToken);
            await using var tx = await c.BeginTransactionAsync(cancellationToken);
            var head = await Head(c, tx, indexName, true, cancellationToken) ?? throw new ArgumentException("Index does not exist.");
            _options.FaultPoint?.Invoke("compact-head-locked");
            // Keep the monotonic live-id registry intact. Repacking document identities and token
            // references is a destructive maintenance operation available through Maintain when
            // RepackDocumentIds is requested explicitly.
            using (var command = Command(
                c,
                tx,
                """
create temp table pgblob_live_tokens(id integer primary key) on commit drop;
create temp table pgblob_live_batch(id integer) on commit drop;
"""))
                await command.ExecuteNonQueryAsync(cancellationToken);
            // Holds token ids gathered from bindings until they are appended to the temp table in
            // one binary COPY.
            var live = new HashSet<int>();
            // The batch size is a 128th of the write workspace, clamped to 64..16384. A 1 MiB
            // workspace gives 8192 ids per batch, and 64 MiB hits the cap of 16384.
            var liveBatchSize = (int)Math.Min(16384L, Math.Max(64L, _options.WriteWorkspaceBytes / 128L));
            // Streams the current batch into pgblob_live_batch. It then merges the batch into
            // pgblob_live_tokens with duplicates ignored and empties both the staging table and
            // the set. An empty set returns at once, so the final call after the scan is harmless.
            async Task AppendLive()
            {
                if (live.Count == 0) return;
                await using (var import = await c.BeginBinaryImportAsync("copy pgblob_live_batch(id) from stdin (format binary)", cancellationToken))
                {
                    foreach (var id in live)
                    {
                        await import.StartRowAsync(cancellationToken);
                        await import.WriteAsync(id, cancellationToken);
                    }
                    await import.CompleteAsync(cancellationToken);
                }
                using (var batch = Command(c, tx, """
insert into pgblob_live_tokens(id) select id from pgblob_live_batch on conflict do nothing;
truncate pgblob_live_batch;
""")) await batch.ExecuteNonQueryAsync(cancellationToken);
                live.Clear();
            }
            // Bindings are read on a second connection under a RepeatableRead snapshot, so the
            // whole scan sees one consistent set of documents. The temp tables and the delete stay
            // on the locked transaction.
            await using (var source = await _source.OpenConnectionAsync(cancellationToken))
            await using (var snapshot = await source.BeginTransactionAsync(
                IsolationLevel.RepeatableRead,
                cancellationToken))
            using (var scan = Command(
                source,
                snapshot,
                """
select bindings as payload from search_engine_blob.documents where index_id=@i and not has_parts
union all select payload from search_engine_blob.document_parts where index_id=@i
""",
                ("i", head.Id)))
            await using (var reader = await scan.ExecuteReaderAsync(cancellationToken))
            {
                while (await reader.ReadAsync(cancellationToken))
                {
                    // Documents without parts carry their bindings inline, and split documents
                    // carry them in document_parts. The union yields every payload exactly once.
                    var payload = reader.GetFieldValue<byte[]>(0);
                    // DecodeBindings materialises bounded arrays plus a temporary binary table import.
                    if (payload.Length + BlobCodec.PayloadLength(payload, _options.MaximumBlobBytes) * 6L
                        + liveBatchSize * 32L > _options.WriteWorkspaceBytes)
                        throw new PgBlobCapacityException(
                            "A compaction source blob exceeds WriteWorkspaceBytes.",
                            PgBlobCapacityReason.Workspace);
                    // Only the token id of each binding matters here. Ids reach the temp table in
                    // batches, so memory stays at one batch plus one decoded payload.
                    foreach (var binding in BlobCodec.DecodeBindings(payload, _options.MaximumBlobBytes))
                    {
                        live.Add(binding.Token);
                        if (live.Count >= liveBatchSize) await AppendLive();
                    }
                }
                await AppendLive();
            }
            // Deleted rows return their fields, and each affected field is stamped with head
            // revision + 1 in field_revisions. The count of deleted rows is the scalar result.
            using var delete = Command(
                c,
                tx,
                """
with deleted as (
  delete from search_engine_blob.tokens t where index_id=@i and not exists(select 1 from pgblob_live_tokens l where l.id=t.id) returning field
), revisions as (
  insert into search_engine_blob.field_revisions(index_id,field,revision) select @i,field,@revision from deleted group by field
  on conflict(index_id,field) do update set revision=excluded.revision returning field
) select count(*)::integer from deleted
""",
                ("i", head.Id),
                ("revision", head.Revision + 1));
            var deleted = (int)(await delete.ExecuteScalarAsync(cancellationToken))!;
            // The index revision is bumped only when something was deleted. This matches the
            // revision already written to field_revisions, so cached reads keyed on the old
            // revision stop matching.
            if (deleted != 0)
            {
                using var bump = Command(c, tx, "update search_engine_blob.indexes set revision=revision+1 where id=@i", ("i", head.Id));
                await bump.ExecuteNonQueryAsync(cancellationToken);
            }
            await tx.CommitAsync(cancellationToken);
            return deleted;
        }
        finally
        {
            if (maintenanceLocked) _maintenanceGate.Release();
            _writers.Release();
        }
    }
    /// <summary>
    /// Flushes pending document-demand counters before maintenance, and again afterwards only if
    /// new demand accumulated. Statistics are saved last. Seconds is set to the total time since
    /// entry, including these flushes.
    /// </summary>
    public async Task<MaintainResponse> Maintain(MaintainRequest request, CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        ArgumentNullException.ThrowIfNull(request);
        RequireWritable();
        if (_options.TrackDocumentDemand)
            await FlushDocumentDemandAsync(cancellationToken);
        var report = await MaintainCore(request, cancellationToken);
        if (_options.TrackDocumentDemand && _demand.Statistics.Current > 0)
            await FlushDocumentDemandAsync(cancellationToken);
        if (_options.CollectStatistics)
        {
            request.Options.Progress?.Invoke("Сохраняю накопленную статистику провайдера…");
            await FlushStatisticsAsync(cancellationToken);
        }
        return report with { Seconds = stopwatch.Elapsed.TotalSeconds };
    }
    private async Task<MaintainResponse> MaintainCore(MaintainRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The pass limit must be 1..10000. A missing Options object is an ArgumentException rather
        // than an ArgumentNullException.
        var options = request.Options ?? throw new ArgumentException("Maintenance options are required.");
        var maximumPasses = options.MaxFlushPasses;
        if (maximumPasses < 1 || maximumPasses > 10000)
            throw new ArgumentOutOfRangeException(nameof(options.MaxFlushPasses));
        var progress = options.Progress;
        RequireWritable();
        await EnsureSchema(cancellationToken);
        var name = Name(request.IndexName);
        using var measured = _options.CollectStatistics ? _telemetry.Measure(name, nameof(Maintain)) : null;
        // The job transaction does no work of its own; it only holds the advisory lock. The steps
        // below open their own connections and commit independently, so a later failure leaves
        // earlier steps committed.
        await using var job = await _source.OpenConnectionAsync(cancellationToken);
        await using var jobTx = await job.BeginTransactionAsync(cancellationToken);
        // A try-lock, so a second Maintain on the same name fails at once instead of waiting. The
        // lock is transaction-scoped and is released when jobTx commits or is disposed.
        using (var gate = Command(
            job,
            jobTx,
            "select pg_try_advisory_xact_lock(hashtextextended(@key,0))",
            ("key", "pgblob-nightly:" + name)))
            if (!(bool)(await gate.ExecuteScalarAsync(cancellationToken))!)
                throw new InvalidOperationException($"Maintenance is already running for '{name}'.");
        var watch = Stopwatch.StartNew();
        // The state before maintenance decides which auxiliary indexes are rebuilt. It is also
        // returned to the caller.
        var before = await MaintenanceState(name, cancellationToken);
        progress?.Invoke("Сбрасываю накопленные изменения токенов и прав ограниченными порциями…");
        await MaintainAsync(name, options, cancellationToken);
        // Tokens that still lack their number lexemes (text_search_version 0 after the 8 → 9
        // migration) get them here.
        await BackfillNumberSearchCore(name, 1024, cancellationToken);
        if (!before.TermsReady)
        {
            progress?.Invoke("Строю отсутствующий индекс термов…");
            await RebuildTermsAsync(name, cancellationToken);
        }
        // The access rebuild is skipped when ids are repacked. Even so, the final state check
        // still requires AccessReady, so the repack path must leave the access index ready or
        // Maintain throws.
        if (!before.AccessReady && !options.RepackDocumentIds)
        {
            progress?.Invoke("Строю отсутствующий индекс прав…");
            await RebuildAccessIndexAsync(name, cancellationToken);
        }
        long removed = 0;
        if (options.CompactUnusedTokens)
        {
            progress?.Invoke("Удаляю значения, на которые больше не ссылаются документы…");
            removed = await CompactAsync(name, cancellationToken);
        }
        if (options.RepackDocumentIds)
        {
            progress?.Invoke("Перепаковываю физические номера документов и блоки…");
            await CompactDocumentIdsAsync(name, cancellationToken);
        }
        // Runs a second flush pass after compaction and repacking, so ANALYZE sees the flushed
        // tables.
        await MaintainAsync(name, options, cancellationToken);
        progress?.Invoke("Обновляю статистику PostgreSQL…");
        await AnalyzeAsync(cancellationToken);
        var after = await MaintenanceState(name, cancellationToken);
        // Throws before the commit, so the lock transaction rolls back. The steps already
        // committed on their own connections stay in place.
        if (!after.AccessReady || !after.TermsReady)
            throw new InvalidOperationException("An auxiliary index is not ready after maintenance.");
        await jobTx.CommitAsync(cancellationToken);
        measured?.Complete();
        return new MaintainResponse(true, name, before, after, removed, options.RepackDocumentIds, watch.Elapsed.TotalSeconds);
    }
    /// <summary>
    /// Reads queue sizes under RepeatableRead, so all five counts come from one snapshot. When
    /// countDocuments is false, the document count is reported as -1.
    /// </summary>
    private async Task<MaintenanceState> MaintenanceState(
        string name,
        CancellationToken cancellationToken,
        bool countDocuments = true)
    {
        await using var c = await _source.OpenConnectionAsync(cancellationToken);
        await using var tx = await c.BeginTransactionAsync(IsolationLevel.RepeatableRead, cancellationToken);
        var head = await Head(c, tx, name, false, cancellationToken)
            ?? throw new ArgumentException($"Index '{name}' does not exist.");
        using var command = Command(
            c, tx,
            """
select case when @countDocs then (select count(*) from search_engine_blob.documents where index_id=@i) else -1 end,
  (select count(*) from search_engine_blob.pending where index_id=@i),
  (select coalesce(sum(estimated_bytes),0)::bigint from search_engine_blob.pending where index_id=@i),
  (select count(*) from search_engine_blob.access_pending where index_id=@i),
  (select coalesce(sum(estimated_bytes),0)::bigint from search_engine_blob.access_pending where index_id=@i)
""",
            ("i", head.Id),
            ("countDocs", countDocuments));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        await reader.ReadAsync(cancellationToken);
        // The second value is NextDoc - 1, the highest id handed out so far. For example, NextDoc
        // 501 reports 500.
        return new MaintenanceState(
            reader.GetInt64(0),
            head.NextDoc - 1L,
            reader.GetInt64(1),
            reader.GetInt64(2),
            reader.GetInt64(3),
            reader.GetInt64(4),
            head.TermsReady,
            head.AccessReady);
    }
    /// <summary>
    /// Maps uids to internal ids and returns them sorted ascending. Unknown uids are dropped, and
    /// duplicate uids are collapsed first. Each returned id reserves 8 bytes in the session.
    /// </summary>
    private async Task<int[]> ResolveDocumentIds(ReadSession s,Guid[] uids)
    {
        var ids=new List<int>();
        foreach (var group in uids.Distinct().Chunk(_options.MaximumQueryItems))
        {
            var missing=new List<Guid>();
            foreach (var uid in group)
            {
                // The cache key contains the head revision, and the stored revision is checked
                // again. An entry written under another revision is treated as a miss.
                var identity=_cache.Get<DocumentIdentity>(
                    $"{s.Head.Id}:document:{s.Head.Revision}:{uid:D}");
                if (identity is null || identity.Revision!=s.Head.Revision)
                    missing.Add(uid);
                else
                {
                    Interlocked.Increment(ref _documentIdentityHits);
                    // A cached identity with a null Id records a uid known to be absent at this
                    // revision. It counts as a hit but adds nothing.
                    if (identity.Id is {} existing)
                    {
                        s.Reserve(8L,nameof(ResolveDocumentIds));
                        ids.Add(existing);
                    }
                }
            }
            if (missing.Count==0)continue;
            var found=new HashSet<Guid>();
            // The temporary reservation allows 64 bytes for each uid queried in this chunk of up
            // to MaximumQueryItems distinct uids and is released once the chunk's rows are read.
            var reservation=missing.Count*64L;
            s.Reserve(reservation,nameof(ResolveDocumentIds));
            using var cmd=Command(s.Connection,s.Transaction,"select uid,id from search_engine_blob.documents where index_id=@i and uid=any(@ids)",("i",s.Head.Id),("ids",missing.ToArray()));
            await using var r=await cmd.ExecuteReaderAsync(s.Cancellation);
            while(await r.ReadAsync(s.Cancellation))
            {
                var uid=r.GetGuid(0);
                var id=r.GetInt32(1);
                found.Add(uid);
                s.Reserve(8L,nameof(ResolveDocumentIds));
                ids.Add(id);
                _cache.SetVersioned(
                    $"{s.Head.Id}:document:{s.Head.Revision}:{uid:D}",
                    new DocumentIdentity(s.Head.Revision,id),48L,s.Head.Revision);
            }
            // Uids the query did not return are cached as absent, so repeated lookups of unknown
            // uids skip the database until the revision changes.
            foreach(var uid in missing)
                if(!found.Contains(uid))
                    _cache.SetVersioned($"{s.Head.Id}:document:{s.Head.Revision}:{uid:D}",new DocumentIdentity(s.Head.Revision,null),48L,s.Head.Revision);
            s.Release(reservation);
        }
        ids.Sort();
        return ids.ToArray();
    }
    /// <summary>
    /// Returns the ids for one result page, using the cache only for small, bounded requests. For
    /// example, StartIndex 1000 with Count 30 reaches 1030, which exceeds 1024 and goes straight to
    /// PageAsync.
    /// </summary>
    private async Task<int[]> DocumentPageIds(
        ReadSession s,AccessProfile profile,SearchDocumentsRequest request)
    {
        // Caching arbitrary caller-selected intervals would turn adversarial StartIndex/Count
        // probes into an unbounded number of distinct result-page entries.
        if (_options.CacheBytes==0
            || (long)request.StartIndex+request.Count>1024
            || profile.Count>4096
            || request.QueryExpression?.Length>16384)
            return await PageAsync(s,profile,request);
        // The profile is sorted, so the same holder set in any order yields one signature.
        var signature=JsonSerializer.Serialize(new
        {
            profile=profile.Order().ToArray(),request.QueryExpression,request.SortTokenName,
            request.SortTokenField,request.SortTokenDirection,request.StartIndex,request.Count
        });
        s.Reserve(128L+signature.Length*2,nameof(DocumentPageIds));
        // The key hashes the signature with SHA-256 and scopes it by index id and revision. The
        // full signature is still compared on read, so a key match alone never returns a page.
        var key=$"{s.Head.Id}:{s.Head.Revision}:document-page:{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(signature)))}";
        var cached=_cache.Get<DocumentPage>(key);
        if(cached?.Signature==signature&&cached.Ids is not null)
            return DocumentPageIds(s,cached);
        using var load=await EnterCacheLoadAsync(key,s.Cancellation);
        // Another worker may have published the page while this request waited at the load gate.
        cached=_cache.Get<DocumentPage>(key);
        if(cached?.Signature==signature&&cached.Ids is not null)
            return DocumentPageIds(s,cached);
        var result=await PageAsync(s,profile,request);
        // A first computation stores only a marker without ids. Ids are kept once the same
        // signature was already seen or other requests wait on the load gate, so a page costs 4
        // bytes per id only after repeated demand.
        var share=cached?.Signature==signature||load.HasWaiters;
        _cache.Set(key,new DocumentPage(signature,share?result:null),128L+signature.Length*2+(share?result.Length*4:0));
        return result;
    }
    /// <summary>
    /// Tells whether the ascending array ids has any value in [minimum, maximum]. For ids {3,8,15}
    /// with range 9..14, the search lands at index 2, and 15 &gt; 14 gives false.
    /// </summary>
    private static bool Overlaps(int[] ids,int minimum,int maximum)
    {
        var at=Array.BinarySearch(ids,minimum);if(at<0)at=~at;return at<ids.Length&&ids[at]<=maximum;
    }
    /// <summary>
    /// Returns null when the block's rows are already in document order. Otherwise it returns row
    /// indexes sorted by document, cached per block. The 32 + 4 × rows reservation is made on both
    /// a hit and a miss, and the caller releases it.
    /// </summary>
    private int[]? DocumentOrder(ReadSession s,PostingBlock block)
    {
        if (block.DocumentsOrdered) return null;
        var key=block.CacheKey+":document-order";
        var cached=_cache.Get<int[]>(key);
        s.Reserve(32L+block.Rows.Length*4L,nameof(DocumentOrder));
        if(cached is not null)return cached;
        cached=Enumerable.Range(0,block.Rows.Length).ToArray();
        Array.Sort(cached,(a,b)=>block.Rows[a].Document.CompareTo(block.Rows[b].Document));
        _cache.Set(key,cached,32L+cached.Length*4L);
        return cached;
    }
    /// <summary>
    /// Keeps the candidates that have a binding on the query's field with a matching token and an
    /// allowed holder. The result is empty if the field is unknown to the head.
    /// </summary>
    private async Task<DocSet> FilterPostingCandidates(
        ReadSession s,Query query,HashSet<Guid> profile,DocSet candidates)
    {
        query=ScalarStorage.Normalize(query);
        var field=Array.IndexOf(s.Head.Fields,Name(QueryField(query)));
        var result=s.Set();
        if (field<0) return result;
        // A HasTokensQuery leaves matching null, which accepts any token on the field. A non-null
        // empty set means nothing can match.
        var matching = query is HasTokensQuery
            ? null
            : await MatchingTokens(s,field,query);
        try
        {
            if(matching!=null&&matching.Count==0)return result;
            int need=candidates.Count,found=0;
            var pending=await Pending(s);
            // Unflushed bindings are checked first. Stored rows of documents with pending bindings
            // are skipped below, so the pending version wins.
            foreach(var(id,bindings) in pending)
            {
                if(candidates.Contains(id)&&bindings.Any(b=>b.Field==field&&(matching==null||matching.Contains(b.Token))&&Allowed(b.Holders,profile,s))){result.Add(id);found++;}
            }
            if(found==need)return result;
            s.Reserve(need*8L,nameof(FilterPostingCandidates));
            var ids=candidates.Ids().ToArray();
            // Only blocks that can hold tokens between the smallest and largest matching id are
            // scanned. The scan stops once every candidate is found.
            await foreach(var block in Blocks(s,field,matching?.Min??int.MinValue,matching?.Max??int.MaxValue,ids))
            {
                var order=DocumentOrder(s,block);
                try
                {
                    using var access=new BlockAccess(s,block,profile);
                    foreach(var row in CandidateRows(block,ids,order,result))
                        if(!pending.ContainsKey(row.Document)
                            && (matching==null||matching.Contains(row.Token))
                            && access.Check(row.Access))
                            result.Add(row.Document);
                }
                finally{if(order!=null)s.Release(32L+order.Length*4L);}
                if(result.Count==need)break;
            }
            s.Release(ids.Length * 8L);
            return result;
        }
        finally
        {
            // The token set's reservation is released on every exit, including the early returns.
            if(matching!=null)s.Release(matching.Bytes);
        }
    }
    /// <summary>
    /// Treats every query except And, Or, Not and AllwaysQuery as atomic.
    /// </summary>
    private static bool IsAtomic(Query query)=>query is not (AndQuery or OrQuery or NotQuery or AllwaysQuery);
}
