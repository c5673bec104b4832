/*
 * Orders candidate documents by the sort value of the tokens they hold in one field, and
 * serializes cache loads per key. CandidateSortAsync first maps tokens to candidate documents,
 * then reads those tokens from the tokens table in sort order and emits documents in tie groups
 * until the page end. Documents with no value fill the remainder by descending id.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Numerics;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;
using Cyriren.SearchEngine.Api;
namespace Cyriren.SearchEngine.PgBlob;
public sealed partial class PgBlobProvider : ISearchEngine,IAsyncDisposable{
/// <summary>
/// Times the wait under CacheWait when tracing is on, and counts entries that had to wait for
/// another holder of the same key.
/// </summary>
async ValueTask<AsyncKeyedGate.Lease> EnterCacheLoadAsync(string key,CancellationToken ct){
using var wait=_trace.Value?.Measure(QueryStage.CacheWait);
var lease=await _cacheLoads.Enter(key,ct);
if(lease.Waited)Interlocked.Increment(ref _cacheLoadWaits);
return lease;
}
/// <summary>
/// Yields only rows whose document is in ids; ids must be ascending, as must the rows when read
/// through order. Ids below the block's first document are skipped by binary search, and the walk
/// stops past its last. Each remaining id is located by a lower-bound search, and all its rows are
/// yielded. Documents in found are skipped.
/// </summary>
static IEnumerable<Posting> CandidateRows(PostingBlock block,int[] ids,int[]? order,DocSet? found){Posting Row(int i)=>order is null?block.Rows[i]:block.Rows[order[i]];if(block.Rows.Length==0)yield break;var start=Array.BinarySearch(ids,Row(0).Document);if(start<0)start=~start;var last=Row(block.Rows.Length-1).Document;for(int i=start;i<ids.Length&&ids[i]<=last;i++){var document=ids[i];if(found?.Contains(document)??false)continue;int lo=0,hi=block.Rows.Length;while(lo<hi){var mid=lo+(hi-lo)/2;if(Row(mid).Document<document)lo=mid+1;else hi=mid;}for(var j=lo;j<block.Rows.Length&&Row(j).Document==document;j++){yield return Row(j);if(found?.Contains(document)??false)break;}}}
/// <summary>
/// Up to 2048 candidates, each document's hits are read directly; larger sets scan the field's
/// posting blocks instead.
/// </summary>
async Task<int[]> CandidateSortAsync(ReadSession s,int field,int candidateCount,DocSet docs,bool incremental,HashSet<Guid> profile,Dictionary<int,TokenBinding[]> pending,SearchDocumentsRequest request){if(!incremental)Interlocked.Increment(ref _candidateSortPlans);var byToken=new Dictionary<int,List<int>>();if(field>=0){if(candidateCount<=2048){Interlocked.Increment(ref _selectiveSorts);await foreach(var (docId,hits) in ReadMany(s,docs.Ids(),new HashSet<int>{field}))foreach(var h in hits){s.SortRowsExamined++;if(h.Field==field&&Allowed(h.Holders,profile,s))Add(h.Token,docId);}}else{
// The sorted id array is kept only when candidates are under a quarter of all documents and fit a
// sixteenth of the workspace. A block is probed by id when (ids in its range) × (1 + log2 of its
// size) is below its row count. With 1024 rows, each probe costs 11, so up to 93 ids probe.
// Pending documents are skipped in the scan and added afterwards from their own bindings.
int[]? okIds=null;if(candidateCount<s.Head.NextDoc/4&&candidateCount*4L+32<=_options.QueryWorkspaceBytes/16){s.Reserve(candidateCount*4L+32,"CandidateSortedDocuments");okIds=docs.Ids().ToArray();}await foreach(var block in Blocks(s,field,int.MinValue,int.MaxValue,okIds,false)){var order=okIds is null?null:DocumentOrder(s,block);try{using var access=new BlockAccess(s,block,profile);IEnumerable<Posting> rows=block.Rows;if(okIds is not null&&block.Rows.Length!=0){var min=block.Rows[order?[0]??0].Document;var max=block.Rows[order?[^1]??block.Rows.Length-1].Document;var ix=Array.BinarySearch(okIds,min);if(ix<0)ix=~ix;var iy=Array.BinarySearch(okIds,max);iy=iy<0?~iy:iy+1;if((long)(iy-ix)*(1+System.Numerics.BitOperations.Log2((uint)block.Rows.Length))<block.Rows.Length)rows=CandidateRows(block,okIds,order,null);}foreach(var p in rows){s.SortRowsExamined++;if(docs.Contains(p.Document)&&!pending.ContainsKey(p.Document)&&access.Check(p.Access))Add(p.Token,p.Document);}}finally{if(order is not null)s.Release(32+order.Length*4L);}}if(okIds is not null)s.Release(32+okIds.Length*4L);foreach(var (d,hits)in pending)if(docs.Contains(d))foreach(var h in hits){s.SortRowsExamined++;if(h.Field==field&&Allowed(h.Holders,profile,s))Add(h.Token,d);}}}
// needed is the page end; checked makes an overflowing sum throw. Documents sharing a value gather
// in group, trimmed to the needed largest ids. For example, with needed 2, adding 9 and 4 and then
// 7 keeps 9 and 7. A value change flushes the group, returning once the page is full. Because seen
// filters later values, each document keeps only its first.
var seen=s.Set();var ordered=new List<int>();int needed=checked(request.StartIndex+request.Count);var group=new SortedSet<int>();object? previous=null;s.Reserve(Math.Min(needed,candidateCount)*64L,"CandidateSortedDocuments");var sortColumn=SortColumn(request.SortTokenField);var direction=request.SortTokenDirection==SortDirection.Ascending?"asc":"desc";if(byToken.Count>0){using(s.Trace?.Measure(QueryStage.SortCandidateSql)){await using var c=Command(s.Connection,s.Transaction,$"select id,{sortColumn} from search_engine_blob.tokens where index_id=@i and field=@field and id=any(@ids) and {sortColumn} is not null order by {sortColumn} {direction},id",("i",s.Head.Id),("field",field),("ids",byToken.Keys.ToArray()));await using var r=await c.ExecuteReaderAsync(s.Cancellation);while(await r.ReadAsync(s.Cancellation)){var value=r.GetValue(1);if(previous is not null&&!Equals(previous,value)&&Done())return ordered.Skip(request.StartIndex).Take(request.Count).ToArray();previous=value;foreach(var document in byToken[r.GetInt32(0)])if(!seen.Contains(document)){group.Add(-document);if(group.Count>needed)group.Remove(group.Max);}}if(Done())return ordered.Skip(request.StartIndex).Take(request.Count).ToArray();}}foreach(var document in docs.IdsDescending()){if(!seen.Contains(document)){ordered.Add(document);if(ordered.Count==needed)break;}}return ordered.Skip(request.StartIndex).Take(request.Count).ToArray();
// Appends the document to the token's list, creating the list on first use.
void Add(int token,int document){if(!byToken.TryGetValue(token,out var documents))byToken[token]=documents=new List<int>();documents.Add(document);}
// Flushes the current tie group into the output in descending document id order, since the set
// holds negated ids and the smallest negation is the largest id, e.g. {-9,-4} adds 9 then 4. It
// stops once the page end is reached.
bool Done(){foreach(var negated in group){if(ordered.Count>=needed)break;ordered.Add(-negated);seen.Add(-negated);}group.Clear();return ordered.Count>=needed;}}
}
