/*
 * Writes, deletes, patches and cache warmup for the PostgreSQL blob search provider, plus a
 * term-weight lookup that fills the cache. Public put, patch and delete calls cut their input into
 * chunks of WriteBatchDocuments and pass each chunk to WritePartitioned. WritePartitioned calls
 * Write, and when a capacity error is thrown it splits the chunk in half and retries each half.
 * Write holds the _writers semaphore and may call FlushAsync, which takes _maintenanceGate, so the
 * two gates are taken in that order. WarmupWorkingSet fills the cache first with access blocks and
 * then with posting blocks and documents, within percentage budgets of CacheBytes.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;
using Cyriren.SearchEngine.Api;

namespace Cyriren.SearchEngine.PgBlob;

public sealed partial class PgBlobProvider : ISearchEngine, IAsyncDisposable
{
    /// <summary>
    /// Maps each matching token to a weight and stores the map in the cache under key. The density
    /// CTE counts at most 10001 prefix matches to decide whether more than 10000 exist. A token
    /// scores 100 if it has the exact term when dense, or 50 if it has any prefix match when not
    /// dense. Otherwise, if every part matches exactly (the last part may match by prefix when
    /// lastLike), the score sums 2 per exactly matched part and 1 per other part. Example: parts
    /// ["foo","ba"] with lastLike, and a token holding "foo" and "bar", scores 2+1=3. Tokens
    /// matching neither rule are dropped.
    /// </summary>
    private async Task<Dictionary<int,int>> IndexedTermWeights(ReadSession s,int field,string pattern,string[] parts,bool lastLike,string key)
    {
        await using var c=Command(s.Connection,s.Transaction,"""
with density as materialized (
  select count(*)>10000 as dense from (
    select 1 from search_engine_blob.terms where index_id=@i and field=@f and term like @pattern || '%' limit 10001
  ) x
), candidates as materialized (
  select distinct token from search_engine_blob.terms where index_id=@i and field=@f
    and (term like @pattern || '%' or term=any(@parts) or (@lastlike and term like @last || '%'))
)
select c.token,w.weight from candidates c cross join density d
cross join lateral (select case
  when exists(select 1 from search_engine_blob.terms t where t.index_id=@i and t.token=c.token
    and ((d.dense and t.term=@pattern) or (not d.dense and t.term like @pattern || '%')))
    then case when d.dense then 100 else 50 end
  when cardinality(@parts)>0 and not exists(
    select 1 from unnest(@parts) with ordinality p(term,n) where not exists(
      select 1 from search_engine_blob.terms t where t.index_id=@i and t.token=c.token
        and (t.term=p.term or (@lastlike and p.n=cardinality(@parts) and t.term like p.term || '%'))))
    then (select sum(case when exists(select 1 from search_engine_blob.terms t where t.index_id=@i and t.token=c.token and t.term=p) then 2 else 1 end)::integer from unnest(@parts) p)
  end as weight) w where w.weight is not null
""",("i",s.Head.Id),("f",field),("pattern",pattern),("parts",parts),("lastlike",lastLike),("last",parts.LastOrDefault()??pattern));
        var result=new Dictionary<int,int>();await using var r=await c.ExecuteReaderAsync(s.Cancellation);
        // Each row reserves 48 bytes against the session budget before it is added, so an
        // oversized result fails while it is being read.
        while(await r.ReadAsync(s.Cancellation)){s.Reserve(48,nameof(IndexedTermWeights));result.Add(r.GetInt32(0),r.GetInt32(1));}
        // The cache size charge uses the same 48 bytes per entry plus 128 bytes of overhead. For
        // example, 10 entries cost 608.
        _cache.Set(key,result,128L+result.Count*48L);return result;
    }

    public async Task<WarmupWorkingSetResponse> WarmupWorkingSet(WarmupWorkingSetRequest request,CancellationToken ct=default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Bounds: Count 1–200000, BatchSize up to SortWindowSize, the access budget no larger than
        // the total cache budget, and DemandPercent 0–100.
        if(request.Count is<1 or>200000||request.BatchSize is<1 or>SortWindowSize||
            request.CacheBudgetPercent is<1 or>100||request.AccessBudgetPercent<0||request.AccessBudgetPercent>request.CacheBudgetPercent||
            request.DemandPercent is<0 or>100)throw new ArgumentException("Invalid working-set warmup limits.");
        // Example: with CacheBytes 1,000,000, CacheBudgetPercent 50 and AccessBudgetPercent 10,
        // the ceiling is 500,000 and the access budget is 100,000.
        var ceiling=(long)(_options.CacheBytes*(request.CacheBudgetPercent/100d));
        var accessBudget=(long)(_options.CacheBytes*(request.AccessBudgetPercent/100d));
        // A zero ceiling returns an empty successful response that marks only the scan as stopped,
        // and reads nothing.
        if(ceiling==0)return new(true,0,0,0,0,0,_cache.Statistics.Bytes,0,false,true,0,0,0);
        // Demanded documents first (DemandPercent of the count), then the newest.
        var selection=await Read(request.IndexName,s=>SelectWarmupCandidatesAsync(s,request.Count,request.DemandPercent),ct,nameof(WarmupWorkingSet));
        long aclBlocks=0,blocks=0,accessAdmitted=0;var aclStopped=false;
        // Access lists are warmed only when a budget was granted and the index has an access index.
        if(accessBudget>0&&selection.AccessReady)
        {
            using var admission=_cache.BeginWarmup(accessBudget,ceiling);
            Guid? lastHolder=null;var lastPart=0;
            // Partition numbers come from integer division of the document ids, and each number is
            // kept once.
            var partitions=selection.Ids.Select(id=>id/AccessDocuments.PartitionSize).Distinct().ToArray();
            // The first pass reads the blocks of the selected documents' partitions, the second the
            // rest; each pages from the beginning with its own keyset cursor.
            foreach(var pass in new[]{true,false})
            {
                // The cursor is reset for each pass. Stopped is not reset, so a budget used up in
                // the first pass also skips the second.
                lastHolder=null;lastPart=0;
                while(!admission.Stopped)
                {
                    var (loaded,nextHolder,nextPart)=await Read(request.IndexName,s=>WarmAccessBlocksAsync(s,lastHolder,lastPart,partitions,pass,admission),ct,nameof(WarmupWorkingSet));
                    aclBlocks+=loaded;lastHolder=nextHolder;lastPart=nextPart;
                    // A page shorter than SortWindowSize means the cursor has reached its end.
                    if(loaded<SortWindowSize)break;
                }
            }
            accessAdmitted=admission.AdmittedBytes;
            aclStopped=admission.Stopped;
        }
        var counters=new WarmupCounters();long scanned;bool scanStopped;
        // Scanning may use only what the access warmup left under the ceiling, so the two phases
        // together stay within it.
        using(var scanning=_cache.BeginWarmup(ceiling-accessAdmitted,ceiling))
        {
            // Sorted ids are needed for the field-order reads. Document batches below keep the
            // selection order instead.
            var sorted=selection.Ids.Order().ToArray();
            // Posting blocks of the fields are read only when some documents were selected.
            if(sorted.Length!=0)
            {
                foreach(var field in selection.Fields)
                {
                    if(scanning.Stopped)break;
                    blocks+=await Read(request.IndexName,s=>WarmFieldOrderAsync(s,field,sorted,scanning),ct,nameof(WarmupWorkingSet));
                }
            }
            // Batches follow the selection order; a batch over capacity is halved (WarmDocumentsAsync).
            foreach(var batch in selection.Ids.Chunk(request.BatchSize))
            {
                if(scanning.Stopped)break;
                await WarmDocumentsAsync(request.IndexName,batch,scanning,counters,ct);
            }
            scanned=scanning.AdmittedBytes;scanStopped=scanning.Stopped;
        }
        // The last two counts split the selection into demanded documents and the newest ones.
        return new(true,selection.Ids.Length,counters.Warmed,blocks,aclBlocks,accessAdmitted+scanned,_cache.Statistics.Bytes,ceiling,aclStopped,scanStopped,counters.Skipped,selection.DemandCount,selection.Ids.Length-selection.DemandCount);
    }
    /// <summary>
    /// Each chunk is written in turn, so an exception leaves earlier chunks written and later ones
    /// unwritten, and the metric is disposed without Complete.
    /// </summary>
    public async Task<PutDocumentsResponse> PutDocuments(PutDocumentsRequest request,CancellationToken cancellationToken=default)
    {
        using var metric=_options.CollectStatistics?_telemetry.Measure(Name(request.IndexName),nameof(PutDocuments)):null;
        RequireWritable();
        foreach(var batch in request.Documents.Chunk(_options.WriteBatchDocuments))await WritePartitioned(request.IndexName,batch,null,null,cancellationToken);
        metric?.Complete();return new(){ProcessedDocumentsCount=request.Documents.Count};
    }
    public async Task<PatchDocumentsResponse> PatchDocuments(PatchDocumentsRequest request,CancellationToken cancellationToken=default)
    {
        using var metric=_options.CollectStatistics?_telemetry.Measure(Name(request.IndexName),nameof(PatchDocuments)):null;
        RequireWritable();
        foreach(var batch in request.DocumentsPatches.Chunk(_options.WriteBatchDocuments))await WritePartitioned(request.IndexName,null,batch,null,cancellationToken);
        metric?.Complete();return new(){ProcessedDocumentsCount=request.DocumentsPatches.Count};
    }
    public Task<DeleteDocumentResponse> DeleteDocument(DeleteDocumentRequest request,CancellationToken cancellationToken=default)=>DeleteDocuments(new(){IndexName=request.IndexName,DocumentIds=[request.DocumentId]},cancellationToken);
    public async Task<DeleteDocumentResponse> DeleteDocuments(DeleteDocumentsRequest request,CancellationToken cancellationToken=default)
    {
        using var metric=_options.CollectStatistics?_telemetry.Measure(Name(request.IndexName),nameof(DeleteDocuments)):null;
        RequireWritable();
        foreach(var batch in request.DocumentIds.Chunk(_options.WriteBatchDocuments))await WritePartitioned(request.IndexName,null,null,batch,cancellationToken);
        metric?.Complete();return new();
    }
    /// <summary>
    /// Removes duplicates and sorts, so the same holders in any order give the same array.
    /// </summary>
    private static Guid[] DocumentAcl(Guid[] input)=>input.Distinct().Order().ToArray();
    /// <summary>
    /// The count comes from whichever array is not null, checking puts first, then patches, then
    /// deletes. Exactly one is expected. A capacity error on more than one item splits the batch: 5
    /// items become 2 then 3, and so on down to single items. A single item rethrows the error.
    /// </summary>
    private async Task WritePartitioned(string name,Document[]? puts,DocumentPatch[]? patches,Guid[]? deletes,CancellationToken ct,IReadOnlyDictionary<Guid,DateTime>? storedTimes=null)
    {
        var count=puts?.Length??patches?.Length??deletes!.Length;
        try{await Write(name,puts,patches,deletes,ct,storedTimes);}
        catch(PgBlobCapacityException) when(count>1)
        {
            var half=count/2;await WritePartitioned(name,puts?[..half],patches?[..half],deletes?[..half],ct,storedTimes);
            await WritePartitioned(name,puts?[half..],patches?[half..],deletes?[half..],ct,storedTimes);
        }
    }
    /// <summary>
    /// Any public holder makes the token list empty, which treats the token as unrestricted.
    /// Otherwise the list is removed of duplicates and sorted, as in DocumentAcl.
    /// </summary>
    private static Guid[] TokenAcl(Guid[] input)=>input.Contains(SearchEngine.PublicHolder)?[]:input.Distinct().Order().ToArray();
    private async Task Write(string name,Document[]? puts,DocumentPatch[]? patches,Guid[]? deletes,CancellationToken ct,IReadOnlyDictionary<Guid,DateTime>? storedTimes=null)
    {
        // The rough cost of a put is 256 bytes plus 32 per holder, plus per token 512, 32 per
        // token holder, 4 per character and 64+4 per character for each term. Example: 1 holder
        // and one token with 2 holders and a 10-character string gives 256+32+512+64+40=904.
        long estimated=0;if(puts is not null)foreach(var d in puts)estimated+=256+d.Holders.Length*32L+d.Tokens.Sum(t=>512L+t.Holders.Length*32L+(t.StringValue?.Length??0)*4L+(t.TextValue?.Length??0)*4L+(t.Terms?.Sum(v=>64L+v.Value.Length*4L)??0));
        if(patches is not null)foreach(var p in patches)estimated+=256+(p.Tokens?.Sum(t=>512L+t.Holders.Length*32L+(t.String?.Length??0)*4L+(t.Text?.Length??0)*4L+(t.Terms?.Sum(v=>64L+v.Value.Length*4L)??0))??0);
        // This is checked before taking the semaphore, so an oversized batch is split by
        // WritePartitioned without waiting for writers.
        if(estimated>_options.WriteWorkspaceBytes)throw new PgBlobCapacityException("Write batch exceeds WriteWorkspaceBytes; reduce WriteBatchDocuments or split large documents.",PgBlobCapacityReason.Workspace);
        await _writers.WaitAsync(ct);
        try
        {
            // An earlier failed flush for this index is retried before new changes are added. The
            // marker is cleared only after the flush succeeds.
            if(_failedFlush.ContainsKey(Name(name))){await FlushAsync(name,ct);_failedFlush.TryRemove(Name(name),out _);}
            try{await WriteAsync(name,puts,patches,deletes,storedTimes,estimated,ct);}
            catch(PgBlobCapacityException e) when(e.Reason==PgBlobCapacityReason.PendingChanges)
            {
                await FlushAsync(name,ct);
                await WriteAsync(name,puts,patches,deletes,storedTimes,estimated,ct);
            }
        }
        finally{_writers.Release();}
    }
    /// <summary>
    /// Writes a database NULL for a null value, and otherwise writes the value as the given Npgsql
    /// type into the current binary COPY row.
    /// </summary>
    private static async Task WriteNullableAsync<T>(NpgsqlBinaryImporter copy,T value,NpgsqlDbType type,CancellationToken ct)
    {if(value is null)await copy.WriteNullAsync(ct);else await copy.WriteAsync(value,type,ct);}
    public async Task FlushAsync(string indexName,CancellationToken cancellationToken=default)
    {
        RequireWritable();
        await _maintenanceGate.WaitAsync(cancellationToken);
        try
        {
            await Flush(indexName,cancellationToken);
            // Access flushing repeats while it reports more work, for at most 8 rounds per call,
            // so a backlog can remain after this returns.
            for(var round=0;round<8&&await FlushAccessAsync(indexName,cancellationToken);round++){}
            var changed=Interlocked.Read(ref _changesSinceAnalyze);
            if(changed>=_options.AnalyzeAfterChanges)
            {
                await AnalyzeAsync(cancellationToken);
                // The count seen before analyzing is subtracted instead of zeroing the counter, so
                // changes counted during AnalyzeAsync still add toward the next run.
                Interlocked.Add(ref _changesSinceAnalyze,-changed);
            }
            _failedFlush.TryRemove(Name(indexName),out _);
        }
        finally{_maintenanceGate.Release();}
    }
}
