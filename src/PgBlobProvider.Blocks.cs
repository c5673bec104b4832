/*
 * Streams a field's posting blocks to a query while keeping memory within the read session's
 * budget. A per-field block directory is loaded once per index head and generation, then cached.
 * Each block that passes the token and candidate filters is taken from the cache, or fetched in
 * batches from the blocks table, decoded and cached. Cache loads go through per-key gates and
 * re-check the cache, so concurrent readers share one load. Every yielded block is reserved
 * against the session only while the consumer holds it.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Npgsql;
using Cyriren.SearchEngine;
using Cyriren.SearchEngine.Api;
namespace Cyriren.SearchEngine.PgBlob;

public sealed partial class PgBlobProvider : ISearchEngine, IAsyncDisposable
{
    /// <summary>
    /// Streams one field's posting blocks whose token range meets [min, max] and, when candidate
    /// document ids (ascending) are given, whose document range holds one of them; optionally in
    /// reverse order. Each yielded block's bytes stay reserved against the session budget only
    /// until the consumer moves on.
    /// </summary>
    private async IAsyncEnumerable<PostingBlock> Blocks(ReadSession s, int field, int min = int.MinValue, int max = int.MaxValue,int[]? candidates = null, bool newestFirst = false)
    {
        // The key includes the head's generation, so a new generation never sees an older
        // directory.
        var key=$"{s.Head.Id}:{s.Head.Generation}:directory:{field}";var directory=_cache.Get<BlockAddress[]>(key);
        // Double-checked load: after entering the gate the cache is read again, so only one caller
        // queries. Each row reserves 64 bytes as it is read, which matches the Length*64 charge
        // other paths make and the final release. Sorting by partition then chunk fixes the
        // forward order.
        if(directory is null){using(var loaded=await EnterCacheLoadAsync(key,s.Cancellation)){directory=_cache.Get<BlockAddress[]>(key);if(directory is null){using(var d=s.Trace?.Measure(QueryStage.PostingRead)){var rows=new List<BlockAddress>();await using var dc=Command(s.Connection,s.Transaction,"select field,partition,version,min_token,max_token,chunk,min_doc,max_doc from search_engine_blob.blocks where index_id=@i and field=@f",("i",s.Head.Id),("f",field));await using var r=await dc.ExecuteReaderAsync(s.Cancellation);while(await r.ReadAsync(s.Cancellation)){s.Reserve(64,"Blocks");rows.Add(new BlockAddress(r.GetInt32(0),r.GetInt32(1),r.GetInt64(2),r.GetInt32(3),r.GetInt32(4),r.GetInt32(5),r.GetInt32(6),r.GetInt32(7)));}directory=rows.ToArray();Array.Sort(directory,(a,b)=>a.Partition.CompareTo(b.Partition)==0?a.Chunk.CompareTo(b.Chunk):a.Partition.CompareTo(b.Partition));_cache.Set(key,directory,directory.Length*64L);}}else s.Reserve(directory.Length*64L,"Blocks");}}
        else s.Reserve(directory.Length*64L,"Blocks");
        // Reversing the partition and chunk order gives newest-first.
        IEnumerable<BlockAddress> Ordered()=>newestFirst?Enumerable.Reverse(directory):directory;
        try{
        // Addresses are handled in batches of 64. Cached blocks are yielded at once, and the
        // finally releases their bytes when the consumer advances or stops.
        foreach(var chunk in Ordered().Where(b=>BlockInRange(b,field,min,max,candidates)).Chunk(64)){var missing=new List<BlockAddress>();foreach(var a in chunk){s.Cancellation.ThrowIfCancellationRequested();var hit=_cache.Get<PostingBlock>(BlockCacheKey(s,a));if(hit is null)missing.Add(a);else{s.Reserve(hit.Bytes,"Blocks");try{yield return hit;}finally{s.Release(hit.Bytes);}}}
        if(missing.Count==0)continue;
        // A second cache check inside the payload gate catches blocks another reader loaded while
        // this one waited. These are counted as shared.
        _options.FaultPoint?.Invoke("posting-cache-miss");using var load=await EnterCacheLoadAsync($"{key}:payload",s.Cancellation);var payloads=new List<BlockAddress>();foreach(var a in missing){var hit=_cache.Get<PostingBlock>(BlockCacheKey(s,a));if(hit is null)payloads.Add(a);else{Interlocked.Increment(ref _postingBlocksShared);s.Reserve(hit.Bytes,"Blocks");try{yield return hit;}finally{s.Release(hit.Bytes);}}}
        if(payloads.Count==0)continue;
        // One query fetches every missing payload in the batch by joining on the unnested
        // partition and chunk arrays.
        await using var c=Command(s.Connection,s.Transaction,"select b.field,b.partition,b.version,b.min_token,b.max_token,b.payload,b.chunk from search_engine_blob.blocks b join unnest(@parts,@chunks) p(partition,chunk) using(partition,chunk) where b.index_id=@i and b.field=@f",("i",s.Head.Id),("f",field),("parts",payloads.Select(b=>b.Partition).ToArray()),("chunks",payloads.Select(b=>b.Chunk).ToArray()));
        NpgsqlDataReader reader;using(var m=s.Trace?.Measure(QueryStage.PostingRead))reader=await c.ExecuteReaderAsync(s.Cancellation);
        // Decoding reserves the payload length plus ten times the decoded length, and releases it
        // once the block is built. The address behind the cache key spans doc range 0 to
        // int.MaxValue, because that range is not read here.
        await using(reader){while(true){PostingBlock block;using(var m=s.Trace?.Measure(QueryStage.PostingRead)){if(!await reader.ReadAsync(s.Cancellation))break;var payload=reader.GetFieldValue<byte[]>(5);Interlocked.Add(ref _read,payload.Length);Interlocked.Increment(ref _postingBlocksRead);var decodeCost=payload.Length+BlobCodec.PayloadLength(payload,_options.MaximumBlobBytes)*10L;s.Reserve(decodeCost,"Blocks");try{block=BlobCodec.DecodeBlock(payload,_options.MaximumBlobBytes);}finally{s.Release(decodeCost);}block.CacheKey=BlockCacheKey(s,new(reader.GetInt32(0),reader.GetInt32(1),reader.GetInt64(2),reader.GetInt32(3),reader.GetInt32(4),reader.GetInt32(6),0,int.MaxValue));s.Reserve(block.Bytes,"Blocks");_cache.Set(block.CacheKey,block,block.Bytes);}try{yield return block;}finally{s.Release(block.Bytes);}}}
        }}
        finally{s.Release(directory.Length*64L);}
    }
}
