/*
 * Stores and queries search postings and access lists in PostgreSQL through one Npgsql data
 * source, and keeps decoded blobs in a bounded in-process cache. The constructor validates the
 * options, sizes the query semaphore from the memory budget, and starts the background maintenance
 * and statistics tasks unless the provider is read-only. Write paths that touch access blocks take
 * `_writers` and then `_maintenanceGate`, in that order. They publish by bumping the index
 * generation inside the same transaction and drop cached access entries by key prefix after the
 * commit. Read helpers work through a ReadSession, reserving workspace bytes around each page or
 * decoded blob and releasing them when done.
 */
using System;
using Npgsql;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NpgsqlTypes;
using Cyriren.SearchEngine.Api;

namespace Cyriren.SearchEngine.PgBlob;

/// <summary>Stores inverted postings in compressed block BLOBs and queries them through Brotli-compressed range BLOBs.</summary>
public sealed partial class PgBlobProvider : ISearchEngine, IAsyncDisposable
{
    private readonly NpgsqlDataSource _source;
    private readonly PgBlobOptions _options;
    private readonly BoundedCache _cache;
    /// <summary>
    /// Keyed gate behind EnterCacheLoadAsync, which Changes uses so that concurrent loads of one
    /// cache key run once.
    /// </summary>
    private readonly AsyncKeyedGate _cacheLoads = new();
    private readonly AsyncLocal<QueryTrace?> _trace = new();
    /// <summary>
    /// Counters from here to `_sortTicks` are bumped with Interlocked and read one by one in
    /// Statistics; `_sortTicks` holds Stopwatch ticks, which Statistics converts to milliseconds.
    /// </summary>
    private long _blockAclClasses;
    private long _blockAclEvaluations;
    private long _blockAclCacheHits;
    private long _cacheLoadWaits;
    private long _postingBlocksShared;
    private long _postingBlocksRead;
    private long _tokenResultHits;
    private long _documentPageHits;
    private long _sortPageHits;
    private long _selectiveSorts;
    private long _documentIdentityHits;
    private long _documentSorts;
    private long _sortCandidates;
    private long _sortCatalogValues;
    private long _sortRows;
    private long _sortProbeFallbacks;
    private long _candidateSortPlans;
    private long _sortTicks;
    /// <summary>
    /// Serializes EnsureSchema so the schema is created by one caller at a time.
    /// </summary>
    private readonly SemaphoreSlim _schemaGate = new(1);
    /// <summary>
    /// Limits concurrent queries; its count is computed in the constructor from options.
    /// </summary>
    private readonly SemaphoreSlim _queries;
    /// <summary>
    /// Single-writer gate; every writer shown here takes it before `_maintenanceGate`, and keeping
    /// that order avoids deadlock between the two.
    /// </summary>
    private readonly SemaphoreSlim _writers = new(1);
    private readonly SemaphoreSlim _maintenanceGate = new(1);
    private readonly Task _maintenance;
    private readonly ConcurrentDictionary<string, byte> _failedFlush = new();
    private readonly CancellationTokenSource _shutdown = new();
    private readonly ConcurrentDictionary<string, byte> _active = new();
    /// <summary>
    /// Volatile so EnsureSchema's fast path can read it without taking `_schemaGate`.
    /// </summary>
    private volatile bool _schemaReady;
    /// <summary>
    /// Incremented once for every command built by Command and once for each COPY started by hand.
    /// </summary>
    private long _sql;
    /// <summary>
    /// Raw blob bytes read from and written to the database, counted before decoding or after
    /// encoding.
    /// </summary>
    private long _read;
    private long _written;
    private long _flushes;
    private long _changesSinceAnalyze;
    private long _queryCount;
    private long _queryErrors;
    private long _activeQueryBytes;
    private long _peakQueryBytes;
    private long _canonicalProfiles;
    private long _inputProfileHolders;
    private long _effectiveProfileHolders;
    private long _documentProfileHolders;
    private long _resultCacheHits;
    /// <summary>
    /// Nonzero once disposed; it is an int so that Volatile and Interlocked can work on it, and
    /// EnsureSchema checks it first.
    /// </summary>
    private int _disposed;
    private readonly DocumentDemandBuffer _demand;
    private readonly SemaphoreSlim _demandFlushGate = new(1);
    private long _demandPages;
    private long _demandCounts;
    private long _demandWideCounts;
    private long _demandPersisted;
    private const int SortWindowSize = 512;
    private const int SortWindowMaxChanges = 1024;
    private long _sortWindowHits;
    private long _sortWindowRepairs;
    private long _sortWindowRevalidations;
    private long _sortWindowRepairDocuments;
    private long _sortWindowRebuilds;
    private readonly PgBlobTelemetry _telemetry = new();
    /// <summary>
    /// A random per-instance id in the "N" format of 32 hex digits with no hyphens.
    /// </summary>
    private readonly string _telemetryInstance = Guid.NewGuid().ToString("N");
    private readonly DateTimeOffset _telemetryStarted = DateTimeOffset.UtcNow;
    private long _telemetrySequence;
    private long _committedPuts;
    private long _committedPatches;
    private long _committedDeletes;
    private readonly SemaphoreSlim _statisticsGate = new(1);
    private readonly Task _statisticsLoop;

    /// <summary>Creates a bounded PgBlob provider.</summary>
    public PgBlobProvider(string connectionString, PgBlobOptions? options = null)
    {
        // Validate runs before any option is read, so every size below comes from checked values.
        _options = options ?? new PgBlobOptions();
        _options.Validate();
        _source = NpgsqlDataSource.Create(connectionString);
        _cache = new BoundedCache(_options.CacheBytes);
        _demand = new(_options.DemandBufferDocuments);
        // Query concurrency is the smaller of ConcurrentQueries and the number of whole workspaces
        // that fit in QueryMemoryBytes; for example, 16 queries, 256 MiB of memory and a 32 MiB
        // workspace give min(16, 8) = 8. The integer division truncates.
        _queries = new((int)Math.Min(_options.ConcurrentQueries, _options.QueryMemoryBytes / _options.QueryWorkspaceBytes));
        // Read-only providers start no maintenance loop, and the field then holds an
        // already-completed task.
        _maintenance = _options.ReadOnly ? Task.CompletedTask : MaintenanceLoop();
        // The statistics loop runs only when the provider is writable and either both
        // CollectStatistics and PersistStatistics are set or TrackDocumentDemand is; && binds
        // tighter than ||.
        _statisticsLoop = !_options.ReadOnly && (_options.CollectStatistics && _options.PersistStatistics ||
            _options.TrackDocumentDemand) ? PersistStatistics() : Task.CompletedTask;
    }

    /// <summary>Gets process-local cache, query, throughput, and reader-capacity counters.</summary>
    public PgBlobStatistics Statistics
    {
        get
        {
            // Each counter is read separately, so the returned values are not one atomic snapshot.
            // The last argument is true only when incremental sort windows are enabled and the
            // schema has been ensured.
            var memory = _cache.Statistics;
            var read = Interlocked.Read(ref _read);
            return new(memory.Bytes, memory.Hits, memory.Misses, memory.Evictions,
                Interlocked.Read(ref _sql), read, Interlocked.Read(ref _written), Interlocked.Read(ref _flushes),
                memory.Peak, Interlocked.Read(ref _queryCount), Interlocked.Read(ref _queryErrors),
                Interlocked.Read(ref _peakQueryBytes), Interlocked.Read(ref _activeQueryBytes),
                Interlocked.Read(ref _canonicalProfiles), Interlocked.Read(ref _inputProfileHolders),
                Interlocked.Read(ref _effectiveProfileHolders), Interlocked.Read(ref _documentProfileHolders),
                Interlocked.Read(ref _resultCacheHits), Interlocked.Read(ref _cacheLoadWaits),
                Interlocked.Read(ref _postingBlocksShared), Interlocked.Read(ref _postingBlocksRead),
                Interlocked.Read(ref _tokenResultHits), Interlocked.Read(ref _documentPageHits),
                Interlocked.Read(ref _sortPageHits), Interlocked.Read(ref _selectiveSorts),
                Interlocked.Read(ref _documentIdentityHits), Interlocked.Read(ref _documentSorts),
                Interlocked.Read(ref _sortCandidates), Interlocked.Read(ref _sortCatalogValues),
                Interlocked.Read(ref _sortRows), Interlocked.Read(ref _sortProbeFallbacks),
                Interlocked.Read(ref _candidateSortPlans),
                Interlocked.Read(ref _sortTicks) * 1000d / Stopwatch.Frequency,
                Interlocked.Read(ref _blockAclClasses), Interlocked.Read(ref _blockAclEvaluations),
                Interlocked.Read(ref _blockAclCacheHits), Interlocked.Read(ref _demandPages),
                Interlocked.Read(ref _demandCounts), Interlocked.Read(ref _demandWideCounts),
                _demand.Statistics.Current, _demand.Statistics.Dropped, Interlocked.Read(ref _demandPersisted),
                Interlocked.Read(ref _sortWindowHits), Interlocked.Read(ref _sortWindowRepairs),
                Interlocked.Read(ref _sortWindowRevalidations), Interlocked.Read(ref _sortWindowRepairDocuments),
                Interlocked.Read(ref _sortWindowRebuilds), _options.IncrementalSortWindows && _schemaReady);
        }
    }

    /// <summary>Clears only this provider's decoded data cache.</summary>
    public void ClearCache() => _cache.Clear();

    /// <summary>
    /// Throws before any write work starts on a provider opened with ReadOnly.
    /// </summary>
    private void RequireWritable()
    {
        if (_options.ReadOnly) throw new InvalidOperationException("This PgBlob provider is read-only.");
    }

    /// <summary>
    /// Rejects blank names and names longer than 128 characters, then lowercases with the invariant
    /// culture so that, for example, "Docs" and "DOCS" map to the same "docs". The length check
    /// applies to the input before lowercasing.
    /// </summary>
    private static string Name(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 128) throw new ArgumentException("Index and token names must contain 1 to 128 characters.");
        return name.ToLowerInvariant();
    }

    /// <summary>
    /// Every command goes through here, so `_sql` counts them and CommandTimeoutSeconds applies to
    /// all of them. AddWithValue lets Npgsql infer each parameter type from its CLR value. The
    /// caller owns and disposes the command.
    /// </summary>
    private NpgsqlCommand Command(NpgsqlConnection connection, NpgsqlTransaction transaction, string sql, params (string Name, object Value)[] values)
    {
        Interlocked.Increment(ref _sql);
        var command = new NpgsqlCommand(sql, connection, transaction) { CommandTimeout = _options.CommandTimeoutSeconds };
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        return command;
    }

    /// <summary>Creates the dedicated PgBlob schema and tables if they do not exist.</summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default) => EnsureSchema(cancellationToken);

    /// <summary>
    /// Double-checked initialization: the volatile flag skips the gate once ready, and the second
    /// check inside the gate lets waiting callers return without repeating the work. The flag is
    /// set only after EnsureAsync succeeds, so a failure leaves it false and the next call retries.
    /// </summary>
    private async Task EnsureSchema(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (_schemaReady) return;
        await _schemaGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_schemaReady) return;
            await using var connection = await _source.OpenConnectionAsync(ct).ConfigureAwait(false);
            await PgBlobSchema.EnsureAsync(connection, _options, ct, () => Interlocked.Increment(ref _sql), "search_engine_blob").ConfigureAwait(false);
            _schemaReady = true;
        }
        finally { _schemaGate.Release(); }
    }

    /// <summary>Rebuilds all compressed access responsibility blocks, removes pending entries, and publishes them.</summary>
    public async Task RebuildAccessIndexAsync(string indexName, CancellationToken cancellationToken = default)
    {
        // Lock order is `_writers` and then `_maintenanceGate`; the `maintenance` flag makes the
        // finally block release the second gate only if it was acquired, for example when its wait
        // is cancelled.
        RequireWritable();
        await EnsureSchema(cancellationToken).ConfigureAwait(false);
        await _writers.WaitAsync(cancellationToken).ConfigureAwait(false);
        var maintenance = false;
        try
        {
            await _maintenanceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            maintenance = true;
            await using var connection = await _source.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var tx = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            var head = await Head(connection, tx, indexName, true, cancellationToken).ConfigureAwait(false) ?? throw new ArgumentException("Index does not exist.");
            // Passing false keeps the stored document ids, so the partitions match the existing
            // ids.
            await BuildAccess(connection, tx, head, false, cancellationToken).ConfigureAwait(false);
            // Clearing pending entries, marking access ready and bumping the generation share the
            // transaction with the new blocks, so other sessions see all of it at once after the
            // commit or none of it.
            await using var publish = Command(connection, tx, "delete from search_engine_blob.access_pending where index_id=@i; update search_engine_blob.indexes set access_ready=true,generation=generation+1 where id=@i", ("i", head.Id));
            await publish.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
            // Runs only after the commit. Cached access keys include the block version, so this
            // mainly frees memory held by entries of older versions.
            _cache.RemovePrefix(head.Id + ":access:");
        }
        finally
        {
            if (maintenance) _maintenanceGate.Release();
            _writers.Release();
        }
    }

    private async Task BuildAccess(NpgsqlConnection c, NpgsqlTransaction tx, IndexHead head, bool renumbered, CancellationToken ct)
    {
        // All access blocks of the index are deleted on the writing transaction, so a failed
        // rebuild rolls back to the old blocks.
        await using (var clear = Command(c, tx, "delete from search_engine_blob.access_blocks where index_id=@i", ("i", head.Id))) await clear.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        // Documents are streamed from a second connection under a RepeatableRead snapshot, because
        // the first connection is busy with the binary COPY and an Npgsql connection runs one
        // command at a time.
        await using var source = await _source.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var snapshot = await source.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct).ConfigureAwait(false);
        // When renumbered, documents get dense 1-based ids ordered by their stored id instead of
        // the stored ids themselves.
        var docId = renumbered ? "row_number() over(order by id)::integer" : "id";
        // Produces one row for each holder and partition, holding the in-partition offsets in id
        // order. With a partition size of 1000, for example, document 2500 lands in partition 2 at
        // offset 500.
        await using var read = Command(source, snapshot, $@"with docs as materialized (select {docId} as id,uid,holders from search_engine_blob.documents where index_id=@i)
select holder,id/@size as partition,array_agg(id%@size order by id) from docs cross join lateral unnest(holders) h(holder)
where uid <> '00000000-0000-0000-0000-000000000000'::uuid group by holder,id/@size", ("i", head.Id), ("size", PgBlobOptions.DocumentPartitionSize));
        await using var reader = await read.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // The COPY bypasses Command, so it is counted here by hand.
        Interlocked.Increment(ref _sql);
        await using var copy = await c.BeginBinaryImportAsync("COPY search_engine_blob.access_blocks(index_id,holder,partition,version,payload) FROM STDIN (FORMAT BINARY)", ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var partitionIds = reader.GetFieldValue<int[]>(2);
            // Estimates 12 bytes of workspace per offset; for example, 100,000 offsets need
            // 1,200,000 bytes. Throwing here abandons the COPY and the uncommitted transaction.
            if ((long)partitionIds.Length * 12 > _options.WriteWorkspaceBytes)
                throw new PgBlobCapacityException("Access rebuild group exceeds WriteWorkspaceBytes.", PgBlobCapacityReason.Workspace);
            // FromSorted relies on the ascending order that array_agg is given in the query.
            var blob = BlobCodec.EncodeAccess(AccessDocuments.FromSorted(partitionIds));
            Interlocked.Add(ref _written, blob.Length);
            await copy.StartRowAsync(ct).ConfigureAwait(false);
            await copy.WriteAsync(head.Id, NpgsqlDbType.Bigint, ct).ConfigureAwait(false);
            await copy.WriteAsync(reader.GetGuid(0), NpgsqlDbType.Uuid, ct).ConfigureAwait(false);
            await copy.WriteAsync(reader.GetInt32(1), NpgsqlDbType.Integer, ct).ConfigureAwait(false);
            // Blocks are stamped with the generation that the caller's publish step will set.
            await copy.WriteAsync(head.Generation + 1, NpgsqlDbType.Bigint, ct).ConfigureAwait(false);
            await copy.WriteAsync(blob, NpgsqlDbType.Bytea, ct).ConfigureAwait(false);
        }
        // CompleteAsync finishes the import; a binary importer disposed without it cancels the
        // COPY.
        await copy.CompleteAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false when the index does not exist. Otherwise it rebuilds the access blocks only
    /// for holders that have pending entries, then clears the pending entries and publishes, all in
    /// one transaction.
    /// </summary>
    private async Task<bool> FlushAccessCore(string indexName, CancellationToken ct)
    {
        await _writers.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _maintenanceGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await using var connection = await _source.OpenConnectionAsync(ct).ConfigureAwait(false);
                await using var tx = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
                var head = await Head(connection, tx, indexName, true, ct).ConfigureAwait(false);
                if (head is null) return false;
                // The generation is bumped here and again at publish, so this transaction raises
                // it by two in total.
                await using (var invalidate = Command(connection, tx, "update search_engine_blob.indexes set access_ready=false,generation=generation+1 where id=@i", ("i", head.Id)))
                    await invalidate.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                await using (var lockPending = Command(connection, tx, "select count(*) from search_engine_blob.access_pending where index_id=@i", ("i", head.Id)))
                    await lockPending.ExecuteScalarAsync(ct).ConfigureAwait(false);
                // Drops every existing block belonging to a holder with a pending entry, across
                // all of its partitions.
                await using (var deleted = Command(connection, tx, "delete from search_engine_blob.access_blocks where index_id=@i and holder in (select holder from search_engine_blob.access_pending where index_id=@i)", ("i", head.Id)))
                    await deleted.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                // Renumbers documents densely by id and inserts one row for each pending holder
                // and partition, each carrying the payload encoded from a default AccessDocuments
                // and stamped with head.Generation + 1.
                await using (var blocks = Command(connection, tx, "insert into search_engine_blob.access_blocks select @i,holder,id/@size,@v,@payload from (select row_number() over(order by id)::integer as id,h.holder from search_engine_blob.documents d cross join lateral unnest(d.holders) h(holder) where d.index_id=@i) docs join search_engine_blob.access_pending p using(holder) group by holder,id/@size",
                    ("i", head.Id), ("size", PgBlobOptions.DocumentPartitionSize), ("v", head.Generation + 1), ("payload", BlobCodec.EncodeAccess(default))))
                    await blocks.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                await using (var access = Command(connection, tx, "insert into search_engine_blob.access_blocks select index_id,holder,partition,@v,@zero from (select row_number() over(order by d.id)::integer as id,h.holder from search_engine_blob.documents d cross join lateral unnest(d.holders) h(holder) where index_id=@i) docs join search_engine_blob.access_pending p using(holder) where not exists(select 1 from search_engine_blob.access_blocks b where b.index_id=@i and b.holder=p.holder and b.partition=docs.id/@size) group by holder,id/@size,index_id",
                    ("i", head.Id), ("size", PgBlobOptions.DocumentPartitionSize), ("v", head.Generation + 1), ("zero", BlobCodec.EncodeAccess(default))))
                    await access.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                // Pending entries are removed and access is marked ready in the same transaction
                // as the new blocks.
                var clear = Command(connection, tx, "delete from search_engine_blob.access_pending where index_id=@i; update search_engine_blob.indexes set access_ready=true,generation=generation+1 where id=@i", ("i", head.Id));
                await using (clear) await clear.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                await tx.CommitAsync(ct).ConfigureAwait(false);
                // Done after the commit, so no cache entry is dropped for a change that rolled
                // back.
                _cache.RemovePrefix(head.Id + ":access:");
                return true;
            }
            finally { _maintenanceGate.Release(); }
        }
        finally { _writers.Release(); }
    }

    /// <summary>
    /// Lazily groups bindings into batches near TargetDocumentBytes. Each batch starts at 4 bytes,
    /// and each binding costs 16 bytes plus 4 bytes per holder when Holders.Ids is set, or 16 bytes
    /// per holder when it is not. A binding with 10 holders that have ids therefore costs 56. A
    /// batch closes only when it is non-empty and the next binding would overflow it. A binding
    /// that alone exceeds MaximumBlobBytes throws, and since this is an iterator the throw happens
    /// when enumeration reaches it.
    /// </summary>
    private IEnumerable<TokenBinding[]> SplitBindings(IEnumerable<TokenBinding> bindings)
    {
        var batch = new List<TokenBinding>(); long bytes = 4;
        foreach (var binding in bindings)
        {
            long cost = 16 + binding.Holders.Length * (binding.Holders.Ids is null ? 16L : 4);
            if (batch.Count > 0 && bytes + cost > _options.TargetDocumentBytes) { yield return batch.ToArray(); batch.Clear(); bytes = 4; }
            if (bytes + cost > _options.MaximumBlobBytes) throw new PgBlobCapacityException("A document binding exceeds MaximumBlobBytes.", PgBlobCapacityReason.Workspace);
            batch.Add(binding); bytes += cost;
        }
        if (batch.Count > 0) yield return batch.ToArray();
    }

    /// <summary>
    /// Fixed estimate of 32 bytes plus 64 bytes and the holder bytes for each binding; for example,
    /// two bindings with 100-byte holder sets give 32 + 2 × 164 = 360.
    /// </summary>
    private static long BindingsBytes(TokenBinding[] bindings) => 32 + bindings.Sum(b => 64L + b.Holders.Bytes);

    /// <summary>
    /// Sorts the ids and pages them by MaximumQueryItems, reserving 80 bytes per id for each page.
    /// Ids with no row yield nothing. Because this is an async iterator, each reservation stays
    /// held while the caller handles the yielded item, and it is released when iteration resumes or
    /// is disposed.
    /// </summary>
    private async IAsyncEnumerable<(int Id, TokenBinding[] Bindings)> ReadBindings(ReadSession s, IEnumerable<int> ids, HashSet<int>? fields = null)
    {
        foreach (var chunk in ids.OrderBy(i => i).Chunk(_options.MaximumQueryItems))
        {
            s.Reserve(80L * chunk.Length, "binding page");
            try
            {
                await using var command = Command(s.Connection, s.Transaction, "select id,payload from search_engine_blob.bindings where index_id=@i and id=any(@ids) order by id", ("i", s.Head.Id), ("ids", chunk));
                await using var r = await command.ExecuteReaderAsync(s.Cancellation).ConfigureAwait(false);
                while (await r.ReadAsync(s.Cancellation).ConfigureAwait(false))
                {
                    var blob = r.GetFieldValue<byte[]>(1); Interlocked.Add(ref _read, blob.Length);
                    // Charges the compressed length plus twice the decoded length, or four times
                    // it when a field filter applies; for example, a 1,000-byte blob decoding to
                    // 4,000 bytes costs 9,000 without a filter.
                    long cost = blob.Length + BlobCodec.PayloadLength(blob, _options.MaximumBlobBytes) * (fields is null ? 2L : 4L);
                    s.Reserve(cost, "binding decode");
                    try
                    {
                        var bindings = BlobCodec.DecodeBindings(blob, _options.MaximumBlobBytes);
                        // A filtered binding array can be empty and is still yielded under its id.
                        if (fields is not null) bindings = bindings.Where(b => fields.Contains(b.Field)).ToArray();
                        yield return (r.GetInt32(0), bindings);
                    }
                    finally { s.Release(cost); }
                }
            }
            finally { s.Release(80L * chunk.Length); }
        }
    }

    /// <summary>
    /// Lazily packs posting rows into blocks near TargetBlockBytes. A block starts at 96 bytes and
    /// each row adds 12, plus the holder set's bytes the first time that set appears in the block,
    /// since the HashSet counts equal sets once. When a block closes, the row's cost is recomputed
    /// because its holder set is new to the next block. SaveBlock takes the first and last rows as
    /// the token range, so rows should arrive ordered by token.
    /// </summary>
    private IEnumerable<PostingBlock> SplitBlocks(IEnumerable<(int Token, int Document, HolderSet Holders)> source)
    {
        var rows = new List<(int, int, HolderSet)>(); var access = new HashSet<HolderSet>(); long bytes = 96;
        foreach (var row in source)
        {
            long cost = 12 + (access.Contains(row.Holders) ? 0 : row.Holders.Bytes);
            if (rows.Count > 0 && bytes + cost > _options.TargetBlockBytes)
            {
                yield return BlobCodec.BuildBlock(rows);
                rows.Clear(); access.Clear(); bytes = 96; cost = 12 + row.Holders.Bytes;
            }
            if (bytes + cost > _options.MaximumBlobBytes) throw new PgBlobCapacityException("A single ACL exceeds MaximumBlobBytes.", PgBlobCapacityReason.Workspace);
            rows.Add(row); access.Add(row.Holders); bytes += cost;
        }
        if (rows.Count > 0) yield return BlobCodec.BuildBlock(rows);
    }

    /// <summary>
    /// Stamps the block with head.Generation + 1 and records its token range from the first and
    /// last rows and its document range from a scan of all rows. An empty block would fail at
    /// Rows[0]; SplitBlocks never yields one.
    /// </summary>
    private async Task SaveBlock(NpgsqlConnection connection, NpgsqlTransaction tx, IndexHead head, int field, int partition, int chunk, PostingBlock block, CancellationToken ct)
    {
        var blob = BlobCodec.EncodeBlock(block); Interlocked.Add(ref _written, blob.Length);
        await using var command = Command(connection, tx, @"insert into search_engine_blob.blocks(index_id,field,partition,version,min_token,max_token,payload,chunk,min_doc,max_doc)
values(@i,@f,@p,@v,@min,@max,@blob,@chunk,@minDoc,@maxDoc)", ("i", head.Id), ("f", field), ("p", partition), ("v", head.Generation + 1), ("min", block.Rows[0].Token), ("max", block.Rows[^1].Token), ("blob", blob), ("chunk", chunk), ("minDoc", block.Rows.Min(p => p.Document)), ("maxDoc", block.Rows.Max(p => p.Document)));
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns 0 when the head has no revisions or the field is out of range. The uint cast turns a
    /// negative field into a huge value, so a single comparison rejects both ends.
    /// </summary>
    private static long FieldRevision(ReadSession s, int field)
    {
        var revisions = s.Head.FieldRevisions;
        return revisions is not null && (uint)field < revisions.Length ? revisions[field] : 0;
    }

    /// <summary>
    /// Checks three levels in turn: the session's memo, then the shared cache entry if its revision
    /// matches the head, and finally a load under a keyed gate on the key and revision, with a
    /// recheck after entering so concurrent loaders read the table once. The reserved bytes are not
    /// released here, so they stay charged to the session. The load reserves 128 bytes plus 48 per
    /// row, and a repeated id keeps its last revision.
    /// </summary>
    private async Task<DocumentChanges> Changes(ReadSession s)
    {
        if (s.Changes is not null) return s.Changes;
        var key = $"{s.Head.Id}:document-changes";
        if (_cache.Get<DocumentChanges>(key) is DocumentChanges cached && cached.Revision == s.Head.Revision) { s.Reserve(cached.Bytes, "Changes"); return s.Changes = cached; }
        using (await EnterCacheLoadAsync(key + ":" + s.Head.Revision, s.Cancellation).ConfigureAwait(false))
        {
            if (_cache.Get<DocumentChanges>(key) is DocumentChanges changed && changed.Revision == s.Head.Revision) { s.Reserve(changed.Bytes, "Changes"); return s.Changes = changed; }
            var changes = new Dictionary<int, long>(); s.Reserve(128, "Changes");
            await using var command = Command(s.Connection, s.Transaction, "select id,revision from search_engine_blob.visibility_changes where index_id=@i", ("i", s.Head.Id));
            await using var reader = await command.ExecuteReaderAsync(s.Cancellation).ConfigureAwait(false);
            while (await reader.ReadAsync(s.Cancellation).ConfigureAwait(false))
            { s.Reserve(48, "Changes"); changes[reader.GetInt32(0)] = reader.GetInt64(1); }
            var result = new DocumentChanges(s.Head.Revision, changes); _cache.SetVersioned(key, result, result.Bytes, result.Revision); return s.Changes = result;
        }
    }

    /// <summary>
    /// Builds the set of documents visible to a profile. Cached holder-partition blocks are applied
    /// at once, and misses are queued at 80 bytes each and then fetched 64 at a time, decoded,
    /// applied and cached. Pending rows are applied last and override the blocks in both
    /// directions: each pending document is removed and then added back only if one of its holders
    /// is in the profile.
    /// </summary>
    private async Task<DocSet> AccessVisibility(ReadSession s, HashSet<Guid> profile)
    {
        var result = s.Set(); var missing = new List<AccessAddress>();
        await using (var command = Command(s.Connection, s.Transaction, "select holder,partition,version from search_engine_blob.access_blocks where index_id=@i and holder=any(@holders)", ("i", s.Head.Id), ("holders", profile.ToArray())))
        await using (var reader = await command.ExecuteReaderAsync(s.Cancellation).ConfigureAwait(false))
            while (await reader.ReadAsync(s.Cancellation).ConfigureAwait(false))
            {
                var address = new AccessAddress(reader.GetGuid(0), reader.GetInt32(1), reader.GetInt64(2));
                if (_cache.Get<AccessDocuments>(AccessKey(address)) is not AccessDocuments value) { s.Reserve(80, "AccessVisibility"); missing.Add(address); continue; }
                s.Reserve(value.Bytes, "AccessVisibility");
                try { value.Apply(result, address.Partition); } finally { s.Release(value.Bytes); }
            }
        foreach (var chunk in missing.Chunk(64))
        {
            await using var command = Command(s.Connection, s.Transaction, "select b.holder,b.partition,b.version,b.payload from search_engine_blob.access_blocks b\njoin unnest(@holders,@parts) p(holder,partition) using(holder,partition) where b.index_id=@i", ("i", s.Head.Id), ("holders", chunk.Select(static a => a.Holder).ToArray()), ("parts", chunk.Select(static a => a.Partition).ToArray()));
            await using var reader = await command.ExecuteReaderAsync(s.Cancellation).ConfigureAwait(false);
            while (await reader.ReadAsync(s.Cancellation).ConfigureAwait(false))
            {
                var blob = reader.GetFieldValue<byte[]>(3); Interlocked.Add(ref _read, blob.Length);
                long cost = blob.Length + BlobCodec.PayloadLength(blob, _options.MaximumBlobBytes) * 4L;
                s.Reserve(cost, "AccessVisibility");
                try
                {
                    var value = BlobCodec.DecodeAccess(blob, _options.MaximumBlobBytes);
                    var address = new AccessAddress(reader.GetGuid(0), reader.GetInt32(1), reader.GetInt64(2));
                    value.Apply(result, address.Partition); _cache.Set(AccessKey(address), value, value.Bytes);
                } finally { s.Release(cost); }
            }
        }
        // Releases the 80 bytes reserved for each queued miss, now that every fetched block has
        // been applied.
        s.Release(missing.Count * 80L);
        await using var pending = Command(s.Connection, s.Transaction, "select id,holders from search_engine_blob.access_pending where index_id=@i", ("i", s.Head.Id));
        await using var pendingReader = await pending.ExecuteReaderAsync(s.Cancellation).ConfigureAwait(false);
        while (await pendingReader.ReadAsync(s.Cancellation).ConfigureAwait(false))
        {
            var document = pendingReader.GetInt32(0); var holders = pendingReader.GetFieldValue<Guid[]>(1);
            result.Remove(document);
            if (HasHolder(holders, profile)) result.Add(document);
        }
        return result;

        // The version is part of the key, as the warm-up (WarmAccessBlocksAsync) writes it.
        string AccessKey(AccessAddress address) => $"{s.Head.Id}:access:{address.Holder:N}:{address.Partition}:{address.Version}";
    }

    /// <summary>
    /// Linear scan that stops at the first holder found in the profile; an empty holders array
    /// gives false.
    /// </summary>
    private static bool HasHolder(Guid[] holders, HashSet<Guid> profile)
    {
        foreach (var holder in holders) if (profile.Contains(holder)) return true;
        return false;
    }
}
