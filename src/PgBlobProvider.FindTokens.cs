/*
 * Builds token facets for a search. It resolves the caller's access profile and visible set, then
 * evaluates the filter into a document set. For each distinct requested field it counts tokens,
 * optionally narrowed by a pattern's term weights, orders them and keeps the top entries with
 * their counts. Memory is accounted through paired Reserve and Release calls on the session.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.Queries;
namespace Cyriren.SearchEngine.PgBlob;
public sealed partial class PgBlobProvider:ISearchEngine,IAsyncDisposable{
 private async Task<TokenInfo[]> FindTokensCore(ReadSession s,Guid[] holders,string? filter,string? pattern,TokensRequest[] requests){
  using var trace=s.Trace?.Measure(QueryStage.Aggregation);
  if(requests.Length==0)return Array.Empty<TokenInfo>();
  var profile=await ResolveAccessProfile(s,holders,true);
  var visible=await SearchVisibleSet(s,profile);
  var query=Query.Parse(filter);
  var docs=await EvaluateCore(s,query,profile,visible,0);
  // Indexes of the requested fields that exist in the head; unknown names are dropped here and
  // skipped again later.
  var fields=requests.Select(r=>Array.IndexOf(s.Head.Fields,Name(r.TokenName))).Where(f=>f>=0).ToHashSet();
  var bindings=Array.Empty<TokenBinding>();
  // Only a match-all query loads stored bindings, so their tokens can appear with a count of zero
  // even without matching documents.
  if(query is null or AllwaysQuery){
   await using var cmd=Command(s.Connection,s.Transaction,"select id from search_engine_blob.documents where index_id=@i and uid='00000000-0000-0000-0000-000000000000'::uuid and holders && @holders",new (string,object)[]{("i",s.Head.Id),("holders",profile.ToArray())});
   if(await cmd.ExecuteScalarAsync(s.Cancellation) is int id){
    await foreach(var entry in ReadMany(s,[id],fields)){
     var found=entry.Item2;
     s.Reserve(BindingsBytes(found),nameof(FindTokensCore));
     bindings=found;
    }
   }
  }
  var result=new List<(int Token,int Count)>();
  var batchWeights=pattern!=null&&s.Head.TermsReady?await CountTermDocsAsync(s,pattern,fields):null;
  // Counts for all fields are gathered in one pass only when at most 2048 documents match;
  // otherwise each field is counted separately below.
  var counts=docs.Count<=2048?await CountsFromDocuments(s,docs,profile,fields,batchWeights):null;
  // Duplicate names keep their first request, and ordinal ordering makes the output order stable.
  foreach(var request in requests.GroupBy(r=>Name(r.TokenName)).Select(g=>g.First()).OrderBy(r=>Name(r.TokenName),StringComparer.Ordinal)){
   if(request.Count<=0)continue;
   var field=Array.IndexOf(s.Head.Fields,Name(request.TokenName));
   if(field<0)continue;
   Dictionary<int,int>? weights=pattern==null?null:(batchWeights?.GetValueOrDefault(field)??await TermWeightsAsync(s,pattern,field));
   // An empty weight map means the pattern matched nothing in this field; the 128 bytes reserved
   // by the per-field lookup are given back.
   if(weights!=null&&weights.Count==0){
    if(batchWeights==null)s.Release(128L);
    continue;
   }
   var tokenCounts=counts==null?await TokenCounts(s,field,docs,profile,weights):counts.GetValueOrDefault(field)??new TokenCountsMap(s.ReserveCounter);
   // Batch counts ignore the pattern when weights came from the per-field lookup, so unmatched
   // tokens are pruned here.
   if(counts!=null&&weights!=null&&batchWeights==null){
    foreach(var token in tokenCounts.Keys.ToArray()){
     if(!weights.ContainsKey(token))tokenCounts.Remove(token);
    }
   }
   foreach(var binding in bindings){
    if(binding.Field==field&&(weights==null||weights.ContainsKey(binding.Token))&&Allowed(binding.Holders,profile,s))
     tokenCounts.TryAdd(binding.Token,0);
   }
   int[] ordered;
   if(request.SortField==TokenSortField.Best){
    ordered=BestStatistics(s,tokenCounts,weights,request);
   }else if(weights==null&&tokenCounts.Count>Math.Max(131072,s.Head.NextDoc/4)){
    ordered=await OrderedTokens(request,s,field,tokenCounts);
   }else{
    var found=new List<int>();
    var column=SortColumn(request.SortField);
    var direction=request.SortDirection==SortDirection.Ascending?"asc":"desc";
    // Four bytes per id in the array sent to the query, released after reading.
    s.Reserve(tokenCounts.Count*4L,nameof(FindTokensCore));
    var ids=tokenCounts.Keys.ToArray();
    var sql=weights==null
     ?$"select id from search_engine_blob.tokens where index_id=@i and id=any(@ids) order by {column} {direction},id limit @limit"
     :$"select t.id from search_engine_blob.tokens t join unnest(@ids,@weights) w(id,weight) on t.id=w.id where t.index_id=@i order by w.weight desc,t.{column} {direction},t.id limit @limit";
    await using var cmd=Command(s.Connection,s.Transaction,sql,new (string,object)[]{("i",s.Head.Id),("ids",ids),("limit",request.Count)});
    // The weights array follows the order of ids so that unnest pairs each id with its own weight.
    if(weights!=null)cmd.Parameters.AddWithValue("weights",ids.Select(id=>weights[id]).ToArray());
    await using var reader=await cmd.ExecuteReaderAsync(s.Cancellation);
    while(await reader.ReadAsync(s.Cancellation))found.Add(reader.GetInt32(0));
    ordered=found.ToArray();
    s.Release(ids.Length*4L);
   }
   foreach(var token in ordered){
    s.Reserve(32L,nameof(FindTokensCore));
    result.Add((token,tokenCounts[token]));
   }
   // Only per-field counts are owned by this loop; batch counts are not released here.
   if(counts==null)s.Release(tokenCounts.Bytes);
   if(weights!=null&&batchWeights==null)s.Release(128L+weights.Count*48L);
  }
  var values=await TokensAsync(s,result.Select(t=>t.Token),false);
  return result.Select(t=>CopyDepthToken(values,t)).ToArray();
 }
}
