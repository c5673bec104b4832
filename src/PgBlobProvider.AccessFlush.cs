/*
 * Applies a batch of queued ACL changes for one index to its per-holder access partitions inside a
 * single transaction. Pending rows are read in id order under a byte budget, and each row's old
 * and new holder lists are merged into added and removed local ids per holder and partition.
 * Current partition payloads are read on a second connection, the changes are applied, and the
 * rebuilt payloads are bulk-copied into a temp table. One final batch then writes those
 * partitions, drops the processed pending rows, advances the index generation and reports whether
 * pending rows remain.
 */
using Npgsql;
using NpgsqlTypes;
using Cyriren.SearchEngine.Api;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyriren.SearchEngine.PgBlob;

public sealed partial class PgBlobProvider : ISearchEngine, IAsyncDisposable
{
    /// <summary>One access flush: its estimated bytes and, per holder and access partition, the local ids added and removed.</summary>
    private struct AccessWork
    {
        public long bytes;
        /// <summary>
        /// Keyed by holder and partition number; the sets hold offsets within the partition, not
        /// global document ids.
        /// </summary>
        public Dictionary<(Guid, int), AccessDelta> deltas;
    }

    /// <summary>
    /// With partition size P, document 2P+5 is recorded under partition 2 as offset 5, in Added or
    /// Removed depending on the flag.
    /// </summary>
    private static void TrackAccessChange(Guid holder, int document, bool added, ref AccessWork work)
    {
        var key = (holder, document / AccessDocuments.PartitionSize);
        if (!work.deltas.TryGetValue(key, out var delta)) work.deltas[key] = delta = new AccessDelta();
        (added ? delta.Added : delta.Removed).Add(document % AccessDocuments.PartitionSize);
    }

    private async Task<bool> FlushAccessAsync(string indexName, CancellationToken ct)
    {
        AccessWork work = default;
        await using var connection = await _source.OpenConnectionAsync(ct);
        await using var transaction = await connection.BeginTransactionAsync(ct);

        // A missing or not-ready index returns false, and disposing the transaction uncommitted
        // discards it.
        var head = await Head(connection, transaction, indexName, true, ct);
        if (head == null || !head.AccessReady)
        {
            return false;
        }

        var pending = new List<(int Id, Guid[] OldHolders, Guid[] Holders)>();
        work.bytes = 0L;
        await using (var command = Command(connection, transaction,
            "select id,old_holders,holders,estimated_bytes from search_engine_blob.access_pending where index_id=@i order by id limit @limit",
            ("i", head.Id), ("limit", _options.FlushDocuments)))
        {
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var estimated = reader.GetInt64(3);
                // The first row is always taken, so a batch is never empty. Later rows stop the
                // batch once the total would pass 1/32 of the workspace. With a 3200-byte
                // workspace the budget is 100, so rows of 60 and 50 bytes end the batch after the
                // first row.
                if (pending.Count > 0 && work.bytes + estimated > _options.WriteWorkspaceBytes / 32L)
                {
                    break;
                }
                // This runs after the budget check, so an oversized row that is not first is
                // deferred. It throws only when it heads a later batch.
                if (estimated > _options.WriteWorkspaceBytes / 4L)
                {
                    throw new PgBlobCapacityException("An ACL update exceeds the maintenance workspace.", PgBlobCapacityReason.Workspace);
                }
                work.bytes += estimated;
                pending.Add((reader.GetInt32(0), reader.GetFieldValue<Guid[]>(1), reader.GetFieldValue<Guid[]>(2)));
            }
        }

        if (pending.Count == 0)
        {
            return false;
        }

        work.deltas = new Dictionary<(Guid, int), AccessDelta>();
        foreach (var entry in pending)
        {
            int oldIndex = 0;
            int newIndex = 0;
            // A merge walk that relies on both arrays being sorted by Guid.CompareTo. With old
            // [A,B] and new [B,C], A is removed, B is skipped and C is added.
            while (oldIndex < entry.OldHolders.Length || newIndex < entry.Holders.Length)
            {
                if (oldIndex == entry.OldHolders.Length)
                {
                    TrackAccessChange(entry.Holders[newIndex++], entry.Id, true, ref work);
                }
                else if (newIndex == entry.Holders.Length)
                {
                    TrackAccessChange(entry.OldHolders[oldIndex++], entry.Id, false, ref work);
                }
                else
                {
                    int order = entry.OldHolders[oldIndex].CompareTo(entry.Holders[newIndex]);
                    if (order < 0)
                    {
                        TrackAccessChange(entry.OldHolders[oldIndex++], entry.Id, false, ref work);
                    }
                    else if (order > 0)
                    {
                        TrackAccessChange(entry.Holders[newIndex++], entry.Id, true, ref work);
                    }
                    else
                    {
                        oldIndex++;
                        newIndex++;
                    }
                }
            }
        }

        // Dropped at commit. It is created even when there are no deltas because the final batch
        // joins against it.
        await using (var command = Command(connection, transaction,
            "create temp table pgblob_access_updates(holder uuid,partition integer,version bigint,payload bytea,deleted boolean) on commit drop"))
        {
            await command.ExecuteNonQueryAsync(ct);
        }

        // Deltas can be empty when every pending row kept the same holders. Then only the pending
        // rows are removed and the generation advances.
        if (work.deltas.Count > 0)
        {
            var keys = work.deltas.Keys.ToArray();
            await using var readConnection = await _source.OpenConnectionAsync(ct);
            // A separate connection is needed because the main connection is occupied by the
            // binary COPY while this reader is still open.
            await using var readTransaction = await readConnection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
            // The left join returns every requested key, with a null payload for partitions that
            // do not exist yet.
            await using var command = Command(readConnection, readTransaction,
                "select p.holder,p.partition,b.payload from unnest(@holders,@parts) p(holder,partition)\nleft join search_engine_blob.access_blocks b on b.index_id=@i and b.holder=p.holder and b.partition=p.partition",
                ("i", head.Id), ("holders", keys.Select(k => k.Item1).ToArray()), ("parts", keys.Select(k => k.Item2).ToArray()));
            await using var reader = await command.ExecuteReaderAsync(ct);
            Interlocked.Increment(ref _sql);
            await using var importer = await connection.BeginBinaryImportAsync("COPY pgblob_access_updates FROM STDIN (FORMAT BINARY)", ct);
            while (await reader.ReadAsync(ct))
            {
                var key = (reader.GetGuid(0), reader.GetInt32(1));
                var delta = work.deltas[key];
                var documents = new DocSet(AccessDocuments.PartitionSize, null);
                if (!reader.IsDBNull(2))
                {
                    BlobCodec.DecodeAccess(reader.GetFieldValue<byte[]>(2), _options.MaximumBlobBytes).Apply(documents, 0);
                }
                // Removals are applied before additions, so an offset present in both sets ends up
                // present.
                foreach (var removed in delta.Removed)
                {
                    documents.Remove(removed);
                }
                foreach (var added in delta.Added)
                {
                    documents.Add(added);
                }
                // An emptied partition is flagged for deletion instead of being stored with an
                // empty payload.
                var deleted = documents.Count == 0;
                var payload = deleted ? Array.Empty<byte>() : BlobCodec.EncodeAccess(AccessDocuments.FromSorted(documents.Ids().ToArray()));
                Interlocked.Add(ref _written, payload.Length);
                await importer.StartRowAsync(ct);
                await importer.WriteAsync(key.Item1, NpgsqlDbType.Uuid, ct);
                await importer.WriteAsync(key.Item2, NpgsqlDbType.Integer, ct);
                // The version matches the generation the final batch sets on the index.
                await importer.WriteAsync(head.Generation + 1L, NpgsqlDbType.Bigint, ct);
                await importer.WriteAsync(payload, NpgsqlDbType.Bytea, ct);
                await importer.WriteAsync(deleted, NpgsqlDbType.Boolean, ct);
            }
            await importer.CompleteAsync(ct);
        }

        // Statement order matters. Emptied partitions are deleted, the rest are upserted, the
        // handled pending ids are removed, the generation is bumped, and then the remaining queue
        // is checked.
        await using (var command = Command(connection, transaction,
            "delete from search_engine_blob.access_blocks b using pgblob_access_updates u where b.index_id=@i and b.holder=u.holder and b.partition=u.partition and u.deleted;\ninsert into search_engine_blob.access_blocks(index_id,holder,partition,version,payload)\n  select @i,holder,partition,version,payload from pgblob_access_updates where not deleted\non conflict(index_id,holder,partition) do update set version=excluded.version,payload=excluded.payload;\ndelete from search_engine_blob.access_pending where index_id=@i and id=any(@ids);\nupdate search_engine_blob.indexes set generation=generation+1 where id=@i;\nselect exists(select 1 from search_engine_blob.access_pending where index_id=@i)",
            ("i", head.Id), ("ids", pending.Select(r => r.Id).ToArray())))
        {
            // The fault hook runs after all writes and before commit, so a failure here leaves
            // nothing applied.
            var more = (bool)await command.ExecuteScalarAsync(ct);
            _options.FaultPoint?.Invoke("access-before-commit");
            await transaction.CommitAsync(ct);
            return more;
        }
    }
}
