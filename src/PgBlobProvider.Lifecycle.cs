/*
 * Manages the index lifecycle and the shared read path for the PostgreSQL blob search engine.
 * CreateIndex and DropIndex add or remove rows in the indexes table. Read opens a repeatable-read
 * transaction, loads the index head through Head and records telemetry, and Pending caches decoded
 * token bindings per index. Reads also mark an index in _active and buffer document demand, which
 * MaintenanceLoop and PersistDocumentDemand later walk. DisposeAsync must stop the background
 * loops before it flushes demand and disposes the data source they use.
 */
using Npgsql;
using Cyriren.SearchEngine.Api;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Cyriren.SearchEngine.PgBlob;

public sealed partial class PgBlobProvider : ISearchEngine, IAsyncDisposable
{
    /// <summary>
    /// Idempotent creation: on conflict the existing row is kept as it is, so a second call with
    /// other fields or options changes nothing. access_ready starts false only when the access
    /// index build is deferred.
    /// </summary>
    public async Task<CreateIndexResponse> CreateIndex(CreateIndexRequest request, CancellationToken cancellationToken = default)
    {
        RequireWritable();
        await EnsureSchema(cancellationToken);
        // Field names are normalised through Name and deduplicated ordinally, keeping
        // first-occurrence order; for example a, b, a becomes a, b.
        string[] fields = request.TokenNames.Select(Name).Distinct(StringComparer.Ordinal).ToArray();
        await using var c = await _source.OpenConnectionAsync(cancellationToken);
        await using var command = Command(c, null, "insert into search_engine_blob.indexes(name,fields,partition_size,terms_ready,access_ready) values(@name,@fields,@size,true,@access) on conflict(name) do nothing",
            ("name", Name(request.IndexName)), ("fields", fields), ("size", _options.PartitionDocuments), ("access", !_options.DeferAccessIndexBuild));
        await command.ExecuteNonQueryAsync(cancellationToken);
        return new CreateIndexResponse();
    }

    public async Task<DropIndexResponse> DropIndex(DropIndexRequest request, CancellationToken cancellationToken = default)
    {
        RequireWritable();
        await EnsureSchema(cancellationToken);
        await using var c = await _source.OpenConnectionAsync(cancellationToken);
        // The returning clause yields the deleted row's id, or no value when no index had that
        // name.
        await using var command = Command(c, null, "delete from search_engine_blob.indexes where name=@name returning id", ("name", Name(request.IndexName)));
        if (request.Timeout is { } timeout)
        {
            // Rejects negative timeouts or ones too large for an int number of seconds; fractions
            // are rounded up, at least to 1 s, since 0 would mean no timeout at all.
            if (timeout < TimeSpan.Zero || timeout.TotalSeconds > int.MaxValue) throw new ArgumentOutOfRangeException(nameof(request.Timeout));
            // For example, 0 s becomes 1 and 2.1 s becomes 3.
            command.CommandTimeout = Math.Max(1, unchecked((int)Math.Ceiling(timeout.TotalSeconds)));
        }

        object? value = await command.ExecuteScalarAsync(cancellationToken);
        // Cached entries are keyed by the index id followed by a colon, so they are purged only
        // when a row was actually deleted. The name leaves _active in every case, which stops
        // maintenance and demand pruning from visiting it.
        if (value is long index)
            _cache.RemovePrefix(index + ":");
        _active.TryRemove(Name(request.IndexName), out _);
        return new DropIndexResponse();
    }

    /// <summary>
    /// When write is true the row is locked with for update until the caller's transaction ends; a
    /// missing name returns null. The subquery builds one revision per field position from 0 to
    /// cardinality minus 1, with 0 where field_revisions has no row, so entry k matches fields[k].
    /// The reader ordinals below must follow the select list order.
    /// </summary>
    private async Task<IndexHead?> Head(NpgsqlConnection c, NpgsqlTransaction? tx, string name, bool write, CancellationToken ct)
    {
        await using var command = Command(c, tx, """
select i.id,i.name,i.fields,i.revision,i.generation,i.next_doc,i.next_token,i.partition_size,i.visibility_floor,i.terms_ready,i.acl_revision,
  array(select coalesce(r.revision,0) from generate_series(0,cardinality(i.fields)-1) f(field)
    left join search_engine_blob.field_revisions r on r.index_id=i.id and r.field=f.field order by f.field),i.access_ready,
  i.document_epoch,i.shared_token_revision
from search_engine_blob.indexes i where i.name=@name
""" + (write ? " for update" : ""), ("name", Name(name)));
        await using var r = await command.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct))
            return null;
        return new IndexHead(r.GetInt64(0), r.GetString(1), r.GetFieldValue<string[]>(2), r.GetInt64(3), r.GetInt64(4), r.GetInt32(5), r.GetInt32(6), r.GetInt32(7), r.GetInt64(8), r.GetBoolean(9), r.GetInt64(10), r.GetFieldValue<long[]>(11), r.GetBoolean(12), r.GetInt64(13), r.GetInt64(14));
    }

    /// <summary>
    /// One CommandTimeoutSeconds deadline, linked to the caller and to shutdown, covers both the
    /// wait for a query slot and the query itself. Empty names or names over 128 characters share
    /// the "&lt;invalid-index&gt;" meter. With StatisticsTimingSampleEvery at 10, only every tenth
    /// read across the provider is timed, unless query timings go to QueryCompleted.
    /// </summary>
    private async Task<T> Read<T>(string name, Func<ReadSession, Task<T>> read, CancellationToken ct, [CallerMemberName] string operation = "")
    {
        await EnsureSchema(ct);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct, _shutdown.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(_options.CommandTimeoutSeconds));
        var watch = Stopwatch.StartNew();
        PgBlobTelemetry.Meter? meter = _options.CollectStatistics ? _telemetry.Get(string.IsNullOrEmpty(name) || name.Length > 128 ? "<invalid-index>" : name, operation) : null;
        bool timed = meter != null && _options.StatisticsTimingSampleEvery > 0 && Interlocked.Increment(ref _telemetrySequence) % _options.StatisticsTimingSampleEvery == 0;
        using var traceContext = new QueryTrace.Context(_trace, timed || (_options.CollectQueryTimings && _options.QueryCompleted != null));
        QueryTrace? trace = _trace.Value;
        // A failed wait, from timeout or cancellation, still counts as a query and an error, with
        // the queue time equal to the total time. The slot was never taken, so nothing is
        // released, and exceptions from the callback are swallowed.
        try { await _queries.WaitAsync(timeout.Token); }
        catch (Exception error) { Interlocked.Increment(ref _queryCount); Interlocked.Increment(ref _queryErrors); meter?.Record(watch.Elapsed.TotalMilliseconds, watch.Elapsed.TotalMilliseconds, 0, true, trace?.Snapshot(), 0, 0, 0); try { _options.QueryCompleted?.Invoke(new PgBlobQueryDiagnostic(operation, watch.Elapsed.TotalMilliseconds, watch.Elapsed.TotalMilliseconds, 0, error.GetType().Name, trace?.Snapshot(), 0, 0, 0)); } catch { } throw; }
        // Time spent queued for a slot, reported separately from the total.
        double queued = watch.Elapsed.TotalMilliseconds;
        ReadSession? session = null;
        string? failure = null;
        trace?.Switch(QueryStage.Setup);
        Interlocked.Increment(ref _queryCount);
        try
        {
            await using var c = await _source.OpenConnectionAsync(timeout.Token);
            // Repeatable read keeps every query in the session on the same snapshot as the head
            // read here.
            await using var tx = await c.BeginTransactionAsync(IsolationLevel.RepeatableRead, timeout.Token);
            IndexHead head = await Head(c, tx, name, false, timeout.Token) ?? throw new ArgumentException($"Index '{name}' does not exist.");
            // Only the keys of _active are read in this code; they tell maintenance and demand
            // pruning which indexes to visit.
            _active[head.Name] = 0;
            session = new ReadSession(this, c, tx, head, timeout.Token);
            trace?.Switch(QueryStage.Other);
            T result = await read(session);
            // Demand is recorded only after a successful commit, so failed reads leave no demand.
            await tx.CommitAsync(timeout.Token);
            RecordDemand(session);
            return result;
        }
        catch (Exception ex) { failure = ex.GetType().Name; Interlocked.Increment(ref _queryErrors); throw; }
        finally
        {
            // This also runs on failure; when the failure happened before the session existed, the
            // counters add 0 and the peak is 0. The slot is released here because the wait above
            // succeeded.
            session?.Complete();
            _queries.Release();
            Interlocked.Add(ref _blockAclClasses, session?.BlockAclClasses ?? 0);
            Interlocked.Add(ref _blockAclEvaluations, session?.BlockAclEvaluations ?? 0);
            Interlocked.Add(ref _blockAclCacheHits, session?.BlockAclCacheHits ?? 0);
            IReadOnlyDictionary<string, double>? stages = trace?.Snapshot();
            meter?.Record(watch.Elapsed.TotalMilliseconds, queued, session?.Peak ?? 0, failure != null, stages, session?.BlockAclClasses ?? 0, session?.BlockAclEvaluations ?? 0, session?.BlockAclCacheHits ?? 0);
            try { _options.QueryCompleted?.Invoke(new PgBlobQueryDiagnostic(operation, watch.Elapsed.TotalMilliseconds, queued, session?.Peak ?? 0, failure, stages, session?.BlockAclClasses ?? 0, session?.BlockAclEvaluations ?? 0, session?.BlockAclCacheHits ?? 0)); } catch { }
        }
    }

    /// <summary>
    /// Bindings are looked up in three places in turn: memoised on the session, then in the shared
    /// cache under the index prefix, then loaded inside the session transaction. Memory is reserved
    /// against the session in each case.
    /// </summary>
    private async Task<Dictionary<int, TokenBinding[]>> Pending(ReadSession s)
    {
        if (s.Pending != null)
            return s.Pending;
        string key = s.Prefix + "pending";
        Dictionary<int, TokenBinding[]>? cached = _cache.Get<Dictionary<int, TokenBinding[]>>(key);
        if (cached != null)
        {
            s.Reserve(PendingBytes(cached), "Pending");
            return s.Pending = cached;
        }
        var result = new Dictionary<int, TokenBinding[]>();
        await using var command = Command(s.Connection, s.Transaction!, "select id,bindings from search_engine_blob.pending where index_id=@i", ("i", s.Head.Id));
        await using var r = await command.ExecuteReaderAsync(s.Cancellation);
        while (await r.ReadAsync(s.Cancellation))
        {
            byte[] pending = r.GetFieldValue<byte[]>(1);
            // Reserves a transient estimate for decoding and then swaps it for the decoded size.
            // For example, a 1000-byte blob with a 4000-byte payload reserves 1000 + 24000 + 128 =
            // 25128.
            long reservation = pending.Length + BlobCodec.PayloadLength(pending, _options.MaximumBlobBytes) * 6 + 128;
            s.Reserve(reservation, "Pending");
            Interlocked.Add(ref _read, pending.Length);
            TokenBinding[] bindings = BlobCodec.DecodeBindings(pending, _options.MaximumBlobBytes);
            result.Add(r.GetInt32(0), bindings);
            s.Release(reservation);
            s.Reserve(64 + bindings.Sum(b => 64 + b.Holders.Bytes), "Pending");
        }
        _cache.Set(key, result, PendingBytes(result));
        return s.Pending = result;
    }
    /// <summary>
    /// For example, one entry holding two bindings of 10 holder bytes each gives 128 + 64 + 74 + 74
    /// = 340.
    /// </summary>
    private static long PendingBytes(Dictionary<int, TokenBinding[]> pending)
        => 128 + pending.Sum(p => 64 + p.Value.Sum(b => 64 + b.Holders.Bytes));
    /// <summary>
    /// On each tick it flushes every active index. A failure on one index is logged and the loop
    /// moves on to the next, while cancellation from shutdown ends the loop quietly.
    /// </summary>
    private async Task MaintenanceLoop()
    {
        using var timer = new PeriodicTimer(_options.MaintenanceInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(_shutdown.Token))
            foreach (string name in _active.Keys)
            {
                try { await FlushAsync(name, _shutdown.Token); }
                catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { return; }
                catch (Exception ex) { try { _options.Log?.Invoke($"PgBlob maintenance failed for {name}: {ex.Message}"); } catch { } }
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
    }

    /// <summary>
    /// The Exchange turns repeat calls into no-ops. The shutdown token is already cancelled by the
    /// time of the flush, so the flush gets its own timeout.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        await _shutdown.CancelAsync();
        await Task.WhenAll(_maintenance, _statisticsLoop);
        // Without a ready schema the demand tables may not exist; read-only providers never buffer
        // demand.
        if (_schemaReady && TrackDemand)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(_options.CommandTimeoutSeconds));
            try { await PersistDocumentDemand(timeout.Token); }
            catch (Exception ex) { try { _options.Log?.Invoke($"PgBlob demand flush on shutdown failed ({ex.GetType().Name})."); } catch { } }
        }
        await _source.DisposeAsync();
        _cache.Clear();
        _shutdown.Dispose();
    }

    public async Task FlushDocumentDemandAsync(CancellationToken cancellationToken = default)
    {
        RequireWritable();
        await EnsureSchema(cancellationToken);
        await PersistDocumentDemand(cancellationToken);
    }

    private bool TrackDemand => _options.TrackDocumentDemand && !_options.ReadOnly;

    /// <summary>
    /// The gate lets only one flush run at a time. Each chunk of the snapshot is written in its own
    /// transaction and acknowledged only after commit, so a failed chunk stays buffered for a later
    /// flush.
    /// </summary>
    private async Task PersistDocumentDemand(CancellationToken cancellationToken)
    {
        await _demandFlushGate.WaitAsync(cancellationToken);
        try
        {
            DocumentDemandBuffer.Entry[] snapshot = _demand.Snapshot();
            await using var connection = await _source.OpenConnectionAsync(cancellationToken);
            foreach (DocumentDemandBuffer.Entry[] batch in snapshot.Chunk(SortWindowMaxChanges))
            {
                await using var tx = await connection.BeginTransactionAsync(cancellationToken);
                // Index rows are locked in id order so that concurrent batches take the locks in
                // the same order.
                await using (var gate = Command(connection, tx,
                    "select id from search_engine_blob.indexes where id=any(@ids) order by id for update",
                    ("ids", batch.Select(e => e.Key.Index).Distinct().ToArray())))
                {
                    await gate.ExecuteNonQueryAsync(cancellationToken);
                }
                // Document ids are mapped to uids through the documents table. Entries are dropped
                // when their epoch no longer matches the index, when the document is gone, or when
                // the uid is the nil uuid. Duplicates merge by the maximum, and existing rows only
                // ever grow.
                await using var command = Command(connection, tx, """
insert into search_engine_blob.document_demand(index_id,uid,page_seen,count_seen)
select d.index_id,d.uid,max(v.page_seen),max(v.count_seen)
from unnest(@indexes,@epochs,@documents,@pages,@counts) v(index_id,epoch,document,page_seen,count_seen)
join search_engine_blob.indexes i on i.id=v.index_id and i.document_epoch=v.epoch
join search_engine_blob.documents d on d.index_id=i.id and d.id=v.document
where d.uid<>'00000000-0000-0000-0000-000000000000'::uuid
group by d.index_id,d.uid
on conflict(index_id,uid) do update set
  page_seen=greatest(document_demand.page_seen,excluded.page_seen),
  count_seen=greatest(document_demand.count_seen,excluded.count_seen)
""",
                    ("indexes", batch.Select(e => e.Key.Index).ToArray()),
                    ("epochs", batch.Select(e => e.Key.Epoch).ToArray()),
                    ("documents", batch.Select(e => e.Key.Document).ToArray()),
                    ("pages", batch.Select(e => e.PageSeen).ToArray()),
                    ("counts", batch.Select(e => e.CountSeen).ToArray()));
                int written = await command.ExecuteNonQueryAsync(cancellationToken);
                await tx.CommitAsync(cancellationToken);
                _options.FaultPoint?.Invoke("demand-flushed");
                _demand.Acknowledge(batch);
                Interlocked.Add(ref _demandPersisted, written);
            }
            foreach (string name in _active.Keys)
            {
                await using var tx = await connection.BeginTransactionAsync(cancellationToken);
                await using (var gate = Command(connection, tx,
                    "select id from search_engine_blob.indexes where name=@name for update",
                    ("name", name)))
                {
                    await gate.ExecuteNonQueryAsync(cancellationToken);
                }
                // Deletes demand rows older than the retention cutoff and those outside the @keep
                // newest by last_seen. With keep at 1000, the 1001st newest row goes even if it is
                // recent.
                await using var command = Command(connection, tx, """
with owner as materialized (select id from search_engine_blob.indexes where name=@name),
retained as materialized (
  select uid from search_engine_blob.document_demand where index_id=(select id from owner)
  order by last_seen desc,uid limit @keep)
delete from search_engine_blob.document_demand h
where h.index_id=(select id from owner) and (h.last_seen<@cutoff or h.uid not in (select uid from retained))
""", ("name", name), ("cutoff", _options.StatisticsTimeProvider.GetUtcNow().UtcDateTime - _options.DemandRetention),
                    ("keep", _options.DemandHistoryDocuments));
                await command.ExecuteNonQueryAsync(cancellationToken);
                await tx.CommitAsync(cancellationToken);
            }
        }
        finally { _demandFlushGate.Release(); }
    }
    /// <summary>
    /// Only sessions that set DemandDocuments are recorded, and each is counted as either a count
    /// query or a page query.
    /// </summary>
    private void RecordDemand(ReadSession s)
    {
        if (s.DemandDocuments == null)
            return;
        _demand.Record(s.Head.Id, s.Head.DocumentEpoch, s.DemandDocuments, s.DemandIsCount, _options.StatisticsTimeProvider.GetUtcNow().UtcDateTime);
        if (s.DemandIsCount)
            Interlocked.Increment(ref _demandCounts);
        else
            Interlocked.Increment(ref _demandPages);
    }

    /// <summary>
    /// Checks run in this order: an all-tokens profile passes, and an empty ACL is open to all. A
    /// legacy GUID ACL is matched against the profile set and flagged as observed. Integer-id ACLs
    /// can match only an AccessProfile, so a plain HashSet is denied.
    /// </summary>
    private static bool Allowed(HolderSet acl, HashSet<Guid> profile, ReadSession? session = null)
    {
        using QueryTrace.Scope? _ = session?.Trace?.Measure(QueryStage.TokenAcl);
        if (profile is AccessProfile all && all.AllTokens) return true;
        if (acl.Length == 0) return true;
        if (acl.Legacy != null)
        {
            if (profile is AccessProfile observed) observed.LegacyAclObserved = true;
            foreach (Guid guid in acl.Legacy) if (profile.Contains(guid)) return true;
            return false;
        }
        if (profile is AccessProfile accessProfile)
            foreach (int id in acl.Ids) if (accessProfile.Ids.Contains(id)) return true;
        return false;
    }

    /// <summary>
    /// Inserts the missing holders and then selects ids for all requested uids, returning a uid to
    /// id map. Empty input returns an empty map without a query. Deduplicating first, together with
    /// the unique (index_id, uid) key, keeps Add from seeing a uid twice.
    /// </summary>
    private async Task<Dictionary<Guid, int>> ResolveHolders(NpgsqlConnection c, NpgsqlTransaction tx, long index, IEnumerable<Guid> holders, CancellationToken ct)
    {
        Guid[] unique = holders.Distinct().ToArray();
        var result = new Dictionary<Guid, int>();
        if (unique.Length == 0) return result;
        await using var command = Command(c, tx, """
insert into search_engine_blob.holders(index_id,uid) select @i,x from unnest(@holders) x
where not exists(select 1 from search_engine_blob.holders h where h.index_id=@i and h.uid=x)
on conflict(index_id,uid) do nothing;
select uid,id from search_engine_blob.holders where index_id=@i and uid=any(@holders)
""", ("i", index), ("holders", unique));
        await using NpgsqlDataReader reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) result.Add(reader.GetGuid(0), reader.GetInt32(1));
        return result;
    }

    /// <summary>
    /// Documents are written in batches of WriteBatchDocuments. Timestamps are relabelled as
    /// Unspecified without conversion, and ToDictionary throws if a batch repeats a document id.
    /// </summary>
    public async Task ImportStoredDocumentsAsync(string indexName, IReadOnlyList<PgBlobStoredDocument> documents, CancellationToken ct = default)
    {
        RequireWritable();
        foreach (PgBlobStoredDocument[] batch in documents.Chunk(_options.WriteBatchDocuments))
            await WritePartitioned(indexName, batch.Select(d => d.Document).ToArray(), null, null, ct,
                batch.ToDictionary(d => d.Document.Id, d => DateTime.SpecifyKind(d.LastUpdateTime, DateTimeKind.Unspecified)));
    }
}
