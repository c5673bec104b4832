/*
 * Preloads index data into the bounded cache before queries need it. It decodes access blocks one
 * page at a time, warms batches of documents, and walks a field's blocks to compute their document
 * order. Each step reserves working-set bytes on the read session around its work. Each step also
 * checks the warmup admission, so it halts once admission has stopped.
 */
using Npgsql;

namespace Cyriren.SearchEngine.PgBlob;

public sealed partial class PgBlobProvider
{
    /// <summary>
    /// The recursive halving in WarmDocumentsAsync passes one instance through every split, so all
    /// the halves add to the same pair of totals.
    /// </summary>
    private sealed class WarmupCounters
    {
        public int Warmed;
        public int Skipped;
    }

    /// <summary>
    /// Reads one page of at most SortWindowSize rows in (holder, partition) order and returns the
    /// last key it saw, so the caller can pass that key back as lastHolder and lastPart to resume.
    /// A null lastHolder starts from the beginning. When priority is true it selects rows whose
    /// partition is in partitions; when false, rows outside it.
    /// </summary>
    private async Task<(int Count, Guid? LastHolder, int LastPart)> WarmAccessBlocksAsync(
        ReadSession s, Guid? lastHolder, int lastPart, int[] partitions, bool priority, BoundedCache.WarmupAdmission admission)
    {
        int count = 0;
        Guid? holder = lastHolder;
        int part = lastPart;
        await using NpgsqlCommand command = Command(s.Connection, s.Transaction,
            "select holder,partition,version,payload from search_engine_blob.access_blocks where index_id=@i and (partition=any(@partitions))=@priority"
            + (lastHolder.HasValue ? " and (holder,partition)>(@holder,@part)" : "")
            + " order by holder,partition limit @take",
            [
                ("i", s.Head.Id),
                ("holder", lastHolder ?? Guid.Empty),
                ("part", lastPart),
                ("take", SortWindowSize),
                ("partitions", partitions),
                ("priority", priority)
            ]);
        await using var reader = await command.ExecuteReaderAsync(s.Cancellation);
        while (!admission.Stopped && await reader.ReadAsync(s.Cancellation))
        {
            holder = reader.GetGuid(0);
            part = reader.GetInt32(1);
            count++;
            // The version is part of the key, so a block with a new version gets a separate cache
            // entry.
            string key = $"{s.Head.Id}:access:{holder.Value:N}:{part}:{reader.GetInt64(2)}";
            if (_cache.Get<AccessDocuments>(key) is not null) continue;
            byte[] payload = reader.GetFieldValue<byte[]>(3);
            Interlocked.Add(ref _read, payload.Length);
            // Reserves the raw payload plus four bytes per element reported by PayloadLength. For
            // example, a 1,000-byte payload with 500 elements reserves 3,000 bytes, and the
            // finally block releases them even if decoding throws.
            long bytes = payload.Length + BlobCodec.PayloadLength(payload, _options.MaximumBlobBytes) * 4L;
            s.Reserve(bytes, "WarmupWorkingSet");
            try
            {
                var documents = BlobCodec.DecodeAccess(payload, _options.MaximumBlobBytes);
                _cache.Set(key, documents, documents.Bytes);
            }
            finally { s.Release(bytes); }
        }
        return (count, holder, part);
    }

    private async Task WarmDocumentsAsync(string indexName, int[] ids, BoundedCache.WarmupAdmission admission, WarmupCounters counters, CancellationToken ct)
    {
        if (admission.Stopped) return;
        bool overCapacity = false;
        try
        {
            counters.Warmed += await Read(indexName, s => WarmupWorkingSet(s, ids, admission), ct, "WarmupWorkingSet");
        }
        catch (PgBlobCapacityException) { overCapacity = true; }
        // On a capacity failure the batch is split in halves and retried. For example, 5 ids
        // become 2 and 3, and the halves keep splitting until a single id that still fails is
        // counted as skipped.
        if (!overCapacity) return;
        if (ids.Length == 1)
        {
            counters.Skipped++;
            return;
        }
        int half = ids.Length / 2;
        await WarmDocumentsAsync(indexName, ids[..half], admission, counters, ct);
        await WarmDocumentsAsync(indexName, ids[half..], admission, counters, ct);
    }

    private async Task<long> WarmFieldOrderAsync(ReadSession s, string fieldName, int[] sorted, BoundedCache.WarmupAdmission admission)
    {
        s.Reserve(sorted.Length * 4L, "WarmupWorkingSet");
        int field = Array.IndexOf(s.Head.Fields, fieldName);
        long blocks = 0;
        if (field < 0) return blocks;
        await foreach (var block in Blocks(s, field, int.MinValue, int.MaxValue, sorted, false))
        {
            if (admission.Stopped) break;
            int[]? order = DocumentOrder(s, block);
            // Releases 32 bytes plus four per entry for each non-null order. The method returns
            // the number of blocks visited before admission stopped.
            if (order is not null) s.Release(32L + order.Length * 4L);
            blocks++;
        }
        return blocks;
    }
}
