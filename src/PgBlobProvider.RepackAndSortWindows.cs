/*
 * Renumbers an index's documents into a dense id range and rebuilds its blocks, computes
 * top-ranked tokens, caches and repairs sorted result windows, and publishes telemetry.
 * CompactDocumentIdsAsync does all renumbering in one transaction, then rebuilds blocks from a
 * separate snapshot scan that recomputes the same id mapping. Sort windows are keyed by
 * SortWindowKey, read by CachedSortWindow, patched by RepairSortWindow and stored by
 * SaveSortWindow. Each of these charges memory to the ReadSession. PersistStatistics runs on a
 * timer and calls FlushStatisticsAsync, which merges this instance's snapshot into one shared row.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Data.Common;
using System.Data;
using System.Text;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;
using System.Security.Cryptography;
using Cyriren.SearchEngine.Api;

namespace Cyriren.SearchEngine.PgBlob;

public sealed partial class PgBlobProvider : ISearchEngine, IAsyncDisposable
{
	/// <summary>
	/// Holds the writer gate, then the maintenance gate, for the whole rebuild, so no other writer
	/// changes documents between the renumbering and the snapshot scan.
	/// </summary>
	public async Task CompactDocumentIdsAsync(string indexName, CancellationToken cancellationToken = default)
	{
		RequireWritable();
		await EnsureSchema(cancellationToken);
		await _writers.WaitAsync(cancellationToken);
		// Set only after the maintenance gate is acquired, so the finally block releases only
		// gates this call actually holds.
		var maintenance = false;
		try
		{
			await _maintenanceGate.WaitAsync(cancellationToken);
			maintenance = true;
			await using var c = await _source.OpenConnectionAsync(cancellationToken);
			await using var tx = await c.BeginTransactionAsync(cancellationToken);
			var head = await Head(c, tx, indexName, true, cancellationToken) ?? throw new ArgumentException("Index does not exist.");
			// Maps ids by order, so ids 3, 7, 12 become 1, 2, 3. Ids are first negated so that,
			// while the update runs, no new id can meet an old id still in place. Parts are copied
			// out and reinserted under the new ids, and all blocks are dropped for the rebuild
			// below.
			await using (var prepare = Command(c, tx, "create temp table pgblob_repack_map on commit drop as\n  select id as old_id,row_number() over(order by id)::integer as new_id from search_engine_blob.documents where index_id=@i;\ncreate unique index on pgblob_repack_map(old_id);\ncreate temp table pgblob_repack_parts on commit drop as\n  select p.index_id,m.new_id as id,p.field,p.part,p.payload from search_engine_blob.document_parts p join pgblob_repack_map m on p.id=m.old_id where p.index_id=@i;\ndelete from search_engine_blob.document_parts where index_id=@i;\nupdate search_engine_blob.documents set id=-id where index_id=@i;\nupdate search_engine_blob.documents d set id=m.new_id from pgblob_repack_map m where d.index_id=@i and d.id=-m.old_id;\ninsert into search_engine_blob.document_parts(index_id,id,field,part,payload) select index_id,id,field,part,payload from pgblob_repack_parts;\ndelete from search_engine_blob.blocks where index_id=@i;",("i", head.Id)))
				await prepare.ExecuteNonQueryAsync(cancellationToken);
			// Bindings are buffered per field. sizes holds each field's buffered cost, total holds
			// their sum, and chunks holds the next chunk numbers within the current partition.
			var buffers = new Dictionary<int, List<(int Token, int Document, HolderSet Holders)>>();
			var sizes = new Dictionary<int, long>();
			var chunks = new Dictionary<int, int>();
			long total = 0;
			var partition = -1;
			async Task WriteField(int field)
			{
				if (!buffers.TryGetValue(field, out var rows) || rows.Count == 0)
					return;
				// Rows are sorted by token, then by document, so each block written covers one token range.
				rows.Sort((a, b) => a.Token == b.Token ? a.Document.CompareTo(b.Document) : a.Token.CompareTo(b.Token));
				// Chunk numbers go on from the field's last block in this partition.
				total -= await FlushBlocksAsync(c, tx, head, partition, buffers, chunks, sizes, field, cancellationToken);
			}
			// The second connection does not see the uncommitted renumbering, so the query
			// rebuilds the same row_number mapping over the committed ids. The repeatable-read
			// snapshot keeps that mapping consistent across the whole scan.
			await using (var source = await _source.OpenConnectionAsync(cancellationToken))
			await using (var snapshot = await source.BeginTransactionAsync(IsolationLevel.RepeatableRead, cancellationToken))
			await using (var scan = Command(source, snapshot,
				"with docs as materialized (\n  select id,row_number() over(order by id)::integer as new_id,bindings,has_parts from search_engine_blob.documents where index_id=@i\n)\nselect new_id,-1 as field,0 as part,bindings as payload from docs where not has_parts\nunion all\nselect d.new_id,p.field,p.part,p.payload from docs d join search_engine_blob.document_parts p on p.index_id=@i and p.id=d.id\norder by new_id,field,part", ("i", head.Id)))
			await using (var reader = await scan.ExecuteReaderAsync(cancellationToken))
			{
				while (await reader.ReadAsync(cancellationToken))
				{
					int document = reader.GetInt32(0);
					// With a PartitionSize of 1000, new ids 999 and 1000 fall in partitions 0 and
					// 1. All buffers must be flushed before the partition changes, because blocks
					// belong to one partition.
					var nextPartition = document / head.PartitionSize;
					if (partition != nextPartition)
					{
						foreach (var field in buffers.Keys.ToArray())
							await WriteField(field);
						partition = nextPartition;
						chunks.Clear();
					}
					var payload = reader.GetFieldValue<byte[]>(3);
					// Rejects a blob whose raw size, six times its decoded length, a quarter of
					// the workspace and four target blocks together exceed the maintenance
					// workspace.
					if (payload.Length + BlobCodec.PayloadLength(payload, _options.MaximumBlobBytes) * 6L + _options.WriteWorkspaceBytes / 4L + _options.TargetBlockBytes * 4L > _options.WriteWorkspaceBytes)
						throw new PgBlobCapacityException("A repack source blob exceeds the maintenance workspace.", PgBlobCapacityReason.Workspace);
					foreach (var binding in BlobCodec.DecodeBindings(payload, _options.MaximumBlobBytes))
					{
						var cost = 64L + binding.Holders.Bytes;
						// A single binding larger than the buffer budget could never fit, even
						// after every buffer is flushed.
						if (cost > _options.WriteWorkspaceBytes / 4)
							throw new PgBlobCapacityException("An ACL exceeds the repack buffer budget.", PgBlobCapacityReason.Workspace);
						// Flushes the largest field first until the new binding fits in a quarter
						// of the workspace. Fields with zero size are excluded from the choice.
						while (total + cost > _options.WriteWorkspaceBytes / 4 && buffers.Count > 0)
							await WriteField(sizes.Where(p => p.Value > 0).MaxBy(p => p.Value).Key);
						if (!buffers.TryGetValue(binding.Field, out var list))
							buffers[binding.Field] = list = [];
						list.Add((binding.Token, document, binding.Holders));
						total += cost;
						sizes[binding.Field] = sizes.GetValueOrDefault(binding.Field) + cost;
						// A field is also flushed on its own once it buffers eight target blocks'
						// worth of bindings.
						if (sizes[binding.Field] >= _options.TargetBlockBytes * 8)
							await WriteField(binding.Field);
					}
				}
				// Writes whatever remains after the last row.
				foreach (var field in buffers.Keys.ToArray())
					await WriteField(field);
			}
			await BuildAccess(c, tx, head, true, cancellationToken);
			// Discards the pending queues and visibility changes, which refer to old ids. next_doc
			// becomes the document count plus one. In the update, revision still reads the old
			// value, so visibility_floor and acl_revision equal the new revision, and no earlier
			// cached state can be repaired across the compaction.
			await using (var update = Command(c, tx, "delete from search_engine_blob.pending where index_id=@i;\ndelete from search_engine_blob.access_pending where index_id=@i;\ndelete from search_engine_blob.visibility_changes where index_id=@i;\nupdate search_engine_blob.indexes set next_doc=(select count(*)::integer+1 from pgblob_repack_map),\n  revision=revision+1,generation=generation+1,document_epoch=document_epoch+1,visibility_floor=revision+1,acl_revision=revision+1,access_ready=true where id=@i",("i", head.Id)))
				await update.ExecuteNonQueryAsync(cancellationToken);
			_options.FaultPoint?.Invoke("repack-before-commit");
			await tx.CommitAsync(cancellationToken);
			// Cache keys begin with the index id and a colon, so this drops every cached entry for
			// the index, sort windows included.
			_cache.RemovePrefix(head.Id + ":");
		}
		finally
		{
			if (maintenance)
				_maintenanceGate.Release();
			_writers.Release();
		}
	}
	/// <summary>
	/// Selects the top count tokens using a min-heap of size count. The weakest entry sits at the
	/// head and is replaced when a stronger key arrives. The key compares weight first, then the
	/// count (negated for ascending order), then the negated token, so smaller tokens win ties. For
	/// example, with ascending order and counts {5:10, 9:3}, the keys are (0,-10,-5) and (0,-3,-9),
	/// so token 9 ranks first.
	/// </summary>
	static int[] BestStatistics(ReadSession s, TokenCountsMap counts, Dictionary<int,int>? weights, TokensRequest request)
	{
		var count = Math.Min(request.Count, counts.Count); if (count <= 0) return [];
		// The reservation is returned in the finally block whatever the outcome. A count of zero
		// or less returns before anything is reserved.
		s.Reserve((long)count*64, "BestStatistics");
		try {
		var queue = new PriorityQueue<int,(int Weight,long Sort,long DocumentOrder)>();
		foreach (var pair in counts) {
			var key = (weights?.GetValueOrDefault(pair.Key) ?? 0, request.SortDirection == SortDirection.Ascending ? -(long)pair.Value : (long)pair.Value, -(long)pair.Key);
			if (queue.Count < count) queue.Enqueue(pair.Key, key);
			else { queue.TryPeek(out _, out var weakest); if (Comparer<(int,long,long)>.Default.Compare(key, weakest) > 0) queue.EnqueueDequeue(pair.Key, key); }
		}
		return queue.UnorderedItems.OrderByDescending(x => x.Priority).Select(x => x.Element).ToArray();
		} finally { s.Release((long)count*64); }
	}
	async Task<int[]> OrderedTokenValues(ReadSession s, int field, TokenCountsMap counts, TokensRequest request) => await OrderedTokens(request, s, field, counts);
	/// <summary>
	/// Returns null so that the caller uses its general sort when the page is too deep or the
	/// candidate set is small (2048 or fewer). The checked addition throws on overflow rather than
	/// wrapping.
	/// </summary>
	async Task<int[]?> OrderedPage(ReadSession s, DocSet docs, HashSet<Guid> profile, SearchDocumentsRequest request, int field, int candidateCount)
	{
		var needed = checked(request.StartIndex + request.Count);
		if (needed > SortWindowMaxChanges || candidateCount <= 2048 || field < 0)
			return null;
		var reserved = s.ReservedBytes;
		try
		{
			var result = await OrderedPageCore(s, field, needed, candidateCount, request, docs, profile);
			if (result is null)
				Interlocked.Increment(ref _sortProbeFallbacks);
			return result;
		}
		catch (PgBlobCapacityException)
		{
			Interlocked.Increment(ref _sortProbeFallbacks);
			return null;
		}
		finally
		{
			// Releases only what the probe reserved, so the session returns to its reservation
			// level at entry.
			s.Release(s.ReservedBytes - reserved);
		}
	}
	Task<int[]?> OrderedPageCore(ReadSession s, DocSet docs, HashSet<Guid> profile, SearchDocumentsRequest request, int field, int candidateCount, int needed) =>
		OrderedPageCore(s, field, needed, candidateCount, request, docs, profile);
	/// <summary>
	/// Allows a sparse sort only when count is below one eighth of the id space and 192 bytes per
	/// document fit in a quarter of the query workspace. For example, NextDoc 100000 allows at most
	/// 12499 documents.
	/// </summary>
	bool BoundedSparseSort(ReadSession s, int count) =>
		count > 0 && count * 8L < s.Head.NextDoc && count * 192L <= _options.QueryWorkspaceBytes / 4;

	(string Key, string Signature)? SortWindowKey(ReadSession s, HashSet<Guid> profile, SearchDocumentsRequest request, int count)
	{
		if (_options.CacheBytes == 0 || (long)request.StartIndex + request.Count > SortWindowSize || !BoundedSparseSort(s, count) || profile.Count > 4096 || request.QueryExpression?.Length > 16384)
			return null;
		// The profile is sorted so the same set always yields the same signature.
		var signature = JsonSerializer.Serialize(new { Profile = profile.Order().ToArray(), request.QueryExpression, request.SortTokenName, request.SortTokenField, request.SortTokenDirection });
		// Estimates the key's cost as UTF-16 characters plus overhead, and gives up if it exceeds
		// 128 KiB or one thirty-second of the cache.
		if (128L + signature.Length * 2L + 2048L > Math.Min(131072L, _options.CacheBytes / 32))
			return null;
		s.Reserve(128L + signature.Length * 2L, "SortWindowKey");
		// Epoch keys survive revisions, which lets RepairSortWindow find an older window to
		// repair. Revision keys miss as soon as the index changes.
		var version = _options.IncrementalSortWindows ? $"epoch:{s.Head.DocumentEpoch}" : $"revision:{s.Head.Revision}";
		// The full signature is returned with the hashed key so that readers compare it, not only
		// the hash.
		return ($"{s.Head.Id}:{version}:sort-window:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(signature))), signature);
	}

	int[]? CachedSortWindow(ReadSession s, (string Key, string Signature) key, SearchDocumentsRequest request)
	{
		var window = _cache.Get<SortWindow>(key.Key);
		// When no window is cached, the null-conditional comparison is already true, so the later
		// members are never read. An incomplete window serves only pages that lie wholly inside
		// it.
		if (window?.Signature != key.Signature || window.Revision != s.Head.Revision || !window.Complete && (long)request.StartIndex + request.Count > window.Ids.Length)
			return null;
		s.Reserve(64L + (window.Ids.Length + Math.Min(request.Count, window.Ids.Length)) * 4L, "CachedSortWindow");
		Interlocked.Increment(ref _sortWindowHits);
		// For a complete window, a page past the end yields a short or empty array.
		return window.Ids.Skip(request.StartIndex).Take(request.Count).ToArray();
	}

	void SaveSortWindow(ReadSession s, (string Key, string Signature) key, int[] ids, bool complete) =>
		_cache.SetVersioned(key.Key, new SortWindow(key.Signature, s.Head.Revision, ids, complete), 160L + key.Signature.Length * 2L + ids.Length * 4L, s.Head.Revision);

	/// <summary>
	/// Brings an older cached window up to the current revision by re-sorting only its
	/// still-matching ids plus changed documents. Every case it cannot prove sound returns null and
	/// counts a rebuild.
	/// </summary>
	async Task<int[]?> RepairSortWindow(ReadSession s, (string Key, string Signature) key, DocSet docs, HashSet<Guid> profile, SearchDocumentsRequest request, int candidateCount)
	{
		if (!_options.IncrementalSortWindows)
			return null;
		var cached = _cache.Get<SortWindow>(key.Key);
		// A window at the current revision is served by CachedSortWindow, so only strictly older
		// ones are repaired.
		if (cached?.Signature != key.Signature || cached.Revision >= s.Head.Revision)
			return null;
		if (cached.Revision < s.Head.VisibilityFloor || cached.Revision < s.Head.SharedTokenRevision)
		{
			Interlocked.Increment(ref _sortWindowRebuilds);
			return null;
		}
		var changes = await Changes(s);
		var reserved = s.ReservedBytes;
		int[]? window = null;
		var complete = false;
		try
		{
			var changed = new HashSet<int>();
			// Collects documents changed since the window was cached. Repair stops at
			// SortWindowMaxChanges.
			foreach (var (document, revision) in changes.Documents)
			{
				if (revision <= cached.Revision)
					continue;
				if (changed.Count == SortWindowMaxChanges)
				{
					Interlocked.Increment(ref _sortWindowRebuilds);
					return null;
				}
				s.Reserve(48, "RepairSortWindow");
				changed.Add(document);
			}
			s.Reserve(128L + (cached.Ids.Length + changed.Count) * 16L, "RepairSortWindow");
			var candidates = s.Set();
			var lastAnchor = -1;
			var dirty = false;
			// lastAnchor ends as the last cached id that still matches and is unchanged. Dropped
			// or changed ids mark the window dirty.
			foreach (var document in cached.Ids)
			{
				if (!docs.Contains(document))
					dirty = true;
				else
				{
					candidates.Add(document);
					if (changed.Contains(document))
						dirty = true;
					else
						lastAnchor = document;
				}
			}
			foreach (var document in changed)
			{
				if (docs.Contains(document))
				{
					candidates.Add(document);
					dirty = true;
				}
			}
			// Nothing relevant changed, so the cached order is reused as is.
			if (!dirty)
			{
				window = cached.Ids;
				complete = cached.Complete;
				Interlocked.Increment(ref _sortWindowRevalidations);
			}
			else
			{
				var count = candidates.Count;
				// A complete window must account for every current candidate. An incomplete one
				// needs an unchanged anchor to cut at.
				if (cached.Complete && count != candidateCount || !cached.Complete && lastAnchor < 0)
				{
					Interlocked.Increment(ref _sortWindowRebuilds);
					return null;
				}
				var repair = new SearchDocumentsRequest { IndexName = request.IndexName, SortTokenName = request.SortTokenName, SortTokenField = request.SortTokenField, SortTokenDirection = request.SortTokenDirection, Count = count };
				var sorted = await CandidateSortAsync(s, Array.IndexOf(s.Head.Fields, Name(request.SortTokenName)), count, candidates, true, profile, null, repair);
				// An incomplete window is cut after the anchor. For example, cached [4,8,2] with 8
				// changed and 11 newly matching sorts to [4,11,2,8] and keeps [4,11,2], because
				// documents never seen could rank after the anchor.
				var length = cached.Complete || count == candidateCount ? sorted.Length : Array.IndexOf(sorted, lastAnchor) + 1;
				complete = count == candidateCount && length <= SortWindowSize;
				if (!complete && Math.Min(length, SortWindowSize) < (long)request.StartIndex + request.Count)
				{
					Interlocked.Increment(ref _sortWindowRebuilds);
					return null;
				}
				window = sorted.Take(Math.Min(length, SortWindowSize)).ToArray();
				Interlocked.Increment(ref _sortWindowRepairs);
				Interlocked.Add(ref _sortWindowRepairDocuments, count);
			}
		}
		finally
		{
			s.Release(s.ReservedBytes - reserved);
		}
		if (window is null)
			return null;
		// Rechecks the final window: a complete one must hold every candidate, and an incomplete
		// one must cover the requested page.
		if (!complete && window.Length < (long)request.StartIndex + request.Count || complete && window.Length != candidateCount)
		{
			Interlocked.Increment(ref _sortWindowRebuilds);
			return null;
		}
		SaveSortWindow(s, key, window, complete);
		s.Reserve(64L + window.Length * 4L + Math.Min(request.Count, window.Length) * 4L, "RepairSortWindow");
		return window.Skip(request.StartIndex).Take(request.Count).ToArray();
	}

	/// <summary>
	/// The bucket bounds are cloned so callers cannot alter the shared array. GC collection counts
	/// are listed per generation.
	/// </summary>
	public PgBlobTelemetrySnapshot GetTelemetrySnapshot() =>
		new(_telemetryInstance, _telemetryStarted, DateTimeOffset.UtcNow,
			typeof(PgBlobProvider).Assembly.GetName().Version?.ToString() ?? "unknown", Statistics,
			Interlocked.Read(ref _committedPuts), Interlocked.Read(ref _committedPatches), Interlocked.Read(ref _committedDeletes), (double[])PgBlobTelemetry.Bounds.Clone(),
			_telemetry.Snapshot(), new(_options.CacheBytes, _options.QueryWorkspaceBytes, _options.QueryMemoryBytes, _options.ConcurrentQueries, _options.WriteWorkspaceBytes, _options.StatisticsTimingSampleEvery, _options.StatisticsFlushInterval.TotalMinutes, _options.ReadOnly),
			GC.GetTotalMemory(false), GC.GetTotalAllocatedBytes(false), Environment.WorkingSet, Enumerable.Range(0, GC.MaxGeneration + 1).Select(GC.CollectionCount).ToArray());

	public async Task FlushStatisticsAsync(CancellationToken cancellationToken = default)
	{
		RequireWritable();
		await EnsureSchema(cancellationToken);
		if (!_options.CollectStatistics)
			return;
		await _statisticsGate.WaitAsync(cancellationToken);
		try
		{
			var payload = JsonSerializer.Serialize(new Dictionary<string, PgBlobTelemetrySnapshot> { [_telemetryInstance] = GetTelemetrySnapshot() });
			await using var c = await _source.OpenConnectionAsync(cancellationToken);
			// Merges stored producers with this one, with the new entry replacing its own key.
			// Entries whose SavedAt is within seven days are kept, capped at the 64 newest.
			// Without a transaction the statement commits on its own.
			await using var command = Command(c, null,
				"insert into search_engine_blob.statistics(singleton,updated_at,producers) values(true,clock_timestamp(),@payload)\n" +
				"on conflict(singleton) do update set updated_at=clock_timestamp(),producers=(" +
				"\n  select coalesce(jsonb_object_agg(key,value),'{}'::jsonb) from (" +
				"\n    select key,value from jsonb_each(search_engine_blob.statistics.producers || excluded.producers)" +
				"\n    where (value->>'SavedAt')::timestamptz >= clock_timestamp()-interval '7 days'" +
				"\n    order by value->>'SavedAt' desc,key limit 64" +
				"\n  ) retained)");
			command.Parameters.AddWithValue("payload", NpgsqlDbType.Jsonb, payload);
			await command.ExecuteNonQueryAsync(cancellationToken);
			_options.FaultPoint?.Invoke("statistics-flushed");
		}
		finally
		{
			_statisticsGate.Release();
		}
	}

	/// <summary>
	/// Flushes demand and statistics on each tick once the schema is ready. Each flush has its own
	/// handler, so one failure does not skip the other. Only shutdown cancellation ends the loop,
	/// and the log call is guarded so that it cannot end it either.
	/// </summary>
	async Task PersistStatistics()
	{
		using var timer = new PeriodicTimer(_options.StatisticsFlushInterval, _options.StatisticsTimeProvider);
		try
		{
			while (await timer.WaitForNextTickAsync(_shutdown.Token))
			{
				if (!_schemaReady)
					continue;
				try
				{
					if (_options.TrackDocumentDemand)
						await FlushDocumentDemandAsync(_shutdown.Token);
				}
				catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
				{
					return;
				}
				catch (Exception ex)
				{
					try { _options.Log?.Invoke($"PgBlob demand flush failed ({ex.GetType().Name}); retry at next interval."); } catch { }
				}
				try
				{
					if (_options.CollectStatistics && _options.PersistStatistics)
						await FlushStatisticsAsync(_shutdown.Token);
				}
				catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
				{
					return;
				}
				catch (Exception ex)
				{
					try { _options.Log?.Invoke($"PgBlob statistics flush failed ({ex.GetType().Name}); retry at next interval."); } catch { }
				}
			}
		}
		catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
		{
		}
	}

	/// <summary>
	/// A null pattern is passed on as an empty string.
	/// </summary>
	Task<Dictionary<int, Dictionary<int, int>>> BatchTermWeights(ReadSession s, IEnumerable<int> fields, string? pattern) => CountTermDocsAsync(s, pattern ?? "", fields);
	Task<Dictionary<int, int>> TermWeights(ReadSession s, int field, string? pattern) => TermWeightsAsync(s, pattern ?? "", field);
}
