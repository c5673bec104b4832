/*
 * Scores tokens of one field against a text pattern and loads token values by id from
 * search_engine_blob.tokens, using the read session's connection and transaction. Work is charged
 * to the session with Reserve as results grow. Results are cached under keys holding the head id,
 * so entries loaded for another head are never returned. Term weights go to IndexedTermWeights
 * once the head reports terms ready, and otherwise come from one SQL scan.
 */
using Npgsql;
using Cyriren.SearchEngine.Api;
namespace Cyriren.SearchEngine.PgBlob;

public sealed partial class PgBlobProvider:ISearchEngine,IAsyncDisposable
{
 /// <summary>
 /// Example: "Red Car" gives key "red car" and parts [red, car] with last-word prefix on. A token
 /// with terms {red, cart} fails the whole-pattern test, then scores 2 for exact "red" plus 1 for
 /// "car" matching only as a prefix of "cart", for a weight of 3.
 /// </summary>
 async Task<Dictionary<int,int>> TermWeightsAsync(ReadSession s,string pattern,int field)
 {
  using var _t=s.Trace?.Measure(QueryStage.TokenLookup);
  var key=pattern.ToLowerInvariant();
  string cacheKey=$"{s.Head.Id}:{FieldRevision(s,field)}:terms:{field}:{key}";
  Dictionary<int,int>? cached=_cache.Get<Dictionary<int,int>>(cacheKey);
  // A hit charges the same 128 plus 48 bytes per entry that a fresh load charges.
  if(cached!=null){s.Reserve(128+(long)cached.Count*48,"TermWeights");return cached;}
  s.Reserve(128,"TermWeights");
  string[] rawParts=key.Split([' ','\r','\n','\t',',',';'],StringSplitOptions.RemoveEmptyEntries);
  // A single word leaves parts empty, so only the whole-pattern test applies. Words over 128 chars
  // are cut before deduplication.
  string[] parts=rawParts.Length<2?[]:[..rawParts.Select(p=>p.Length>128?p[..128]:p).Distinct()];
  // The last word may match as a prefix only when splitting produced at least two words and the
  // last one stays last after deduplication, so the positions still line up with the raw input.
  bool lastWordPrefix=parts.Length>0&&Array.IndexOf(rawParts,rawParts[^1])==rawParts.Length-1;string pat=key.Length>128&&!string.IsNullOrWhiteSpace(key)?key[..128]:key;
  if (s.Head.TermsReady) return await IndexedTermWeights(s,field,pat,parts,lastWordPrefix,cacheKey);
  // Density counts prefix matches once. Above 10000 of them, the pattern must equal a term and
  // scores 100; otherwise a prefix match scores 50. Tokens matching neither way, nor on every
  // part, get a null weight and are dropped.
  await using NpgsqlCommand c=Command(s.Connection,s.Transaction,"""
with density as materialized (
  select count(*)>10000 as dense from search_engine_blob.tokens t cross join lateral unnest(t.terms) term
  where t.index_id=@i and t.field=@f and term like @pattern || '%'
)
select t.id,w.weight from search_engine_blob.tokens t cross join density d
cross join lateral (select case
  when exists(select 1 from unnest(t.terms) term where (d.dense and term=@pattern) or (not d.dense and term like @pattern || '%'))
    then case when d.dense then 100 else 50 end
  when cardinality(@parts)>0 and not exists(
    select 1 from unnest(@parts) with ordinality p(term,n) where not exists(
      select 1 from unnest(t.terms) term where term=p.term or (@lastlike and p.n=cardinality(@parts) and term like p.term || '%')))
    then (select sum(case when p=any(t.terms) then 2 else 1 end)::integer from unnest(@parts) p)
  end as weight) w
where t.index_id=@i and t.field=@f and w.weight is not null
""",("i",s.Head.Id),("f",field),("pattern",pat),("parts",parts),("lastlike",lastWordPrefix));
  Dictionary<int,int> result=new();
  await using var r=await c.ExecuteReaderAsync(s.Cancellation);while(await r.ReadAsync(s.Cancellation)){s.Reserve(48,"TermWeights");result.Add(r.GetInt32(0),r.GetInt32(1));}
  _cache.Set(cacheKey,result,128+(long)result.Count*48);
  return result;
 }
 private async Task<int[]> SortedDocumentsAsync(ReadSession s,DocSet docs,HashSet<Guid>? profile,SearchDocumentsRequest request)
 {
  int count=docs.Count;
  // The start timestamp and row count are read first so the finally block can record elapsed ticks
  // and rows examined even when sorting throws.
  using var _scope=s.Trace?.Measure(QueryStage.Sort);long rows=s.SortRowsExamined;long time=System.Diagnostics.Stopwatch.GetTimestamp();Interlocked.Increment(ref _documentSorts);Interlocked.Add(ref _sortCandidates,count);
  // An empty DocSet returns an empty array without calling SortedDocumentsCore.
  try{return count==0?[]:await SortedDocumentsCore(s,docs,profile,request,count);}
  finally{Interlocked.Add(ref _sortTicks,System.Diagnostics.Stopwatch.GetTimestamp()-time);Interlocked.Add(ref _sortRows,s.SortRowsExamined-rows);}
 }
 private async Task<Dictionary<int,TokenInfo>> TokensAsync(ReadSession s,IEnumerable<int> ids,bool full)
 {
  using var _t=s.Trace?.Measure(QueryStage.Projection);
  // The key prefix includes full, so a value loaded without text and terms is never served to a
  // full request.
  Dictionary<int,TokenInfo> result=[];List<int> missing=[];string version=$"{s.Head.Id}:value:{full}:";
  foreach(int id in ids.Distinct())
  {
   CatalogValue? cached=_cache.Get<CatalogValue>(version+id);
   // An entry counts as missing when it is absent or when its stored revision differs from its
   // field's current revision.
   if(cached is null||cached.Revision!=FieldRevision(s,cached.Field))missing.Add(id);
   else{s.Reserve(TokenBytes(cached.Token),"TokenValues");result[id]=cached.Token;}
  }
  if(missing.Count>0)
  {
   if(full)
   {
    // Stage the variable text byte count with its own scalar before staging the values themselves.
    await using NpgsqlCommand size=Command(s.Connection,s.Transaction,"select coalesce(sum(octet_length(text_value)),0)::bigint from search_engine_blob.tokens where index_id=@i and id=any(@ids)",("i",s.Head.Id),("ids",missing.ToArray()));
    // Twice the summed text bytes are reserved up front. No matching rows give 0, and the checked
    // multiply throws rather than wrapping.
    s.Reserve(checked((long)await size.ExecuteScalarAsync(s.Cancellation)*2),"TokenValues");
   }
   // Without full, text_value comes back null and terms come back as an empty array.
   await using NpgsqlCommand c=Command(s.Connection,s.Transaction,"select id,field,value_id,string_value,number_value,decimal_value,date_value,guid_value,\n    case when @full then text_value else null end,case when @full then terms else '{}'::text[] end\nfrom search_engine_blob.tokens where index_id=@i and id=any(@ids)",("i",s.Head.Id),("ids",missing.ToArray()),("full",full));
   // Each token is cached with 64 extra bytes and tagged with its field's revision.
   await using var r=await c.ExecuteReaderAsync(s.Cancellation);while(await r.ReadAsync(s.Cancellation)){var t=new TokenInfo{Id=r.GetInt32(0),TokenName=s.Head.Fields[r.GetInt32(1)],ValueId=r.GetInt64(2),StringValue=r.IsDBNull(3)?null:r.GetString(3),NumberValue=r.IsDBNull(4)?null:r.GetInt64(4),DecimalValue=r.IsDBNull(5)?null:r.GetDecimal(5),DateTimeValue=r.IsDBNull(6)?null:r.GetDateTime(6),GuidValue=r.IsDBNull(7)?null:r.GetGuid(7),TextValue=r.IsDBNull(8)?null:r.GetString(8),Terms=r.GetFieldValue<string[]>(9)};int field=r.GetInt32(1);long revision=FieldRevision(s,field);s.Reserve(TokenBytes(t),"TokenValues");result[(int)t.Id]=t;_cache.SetVersioned(version+t.Id,new CatalogValue(field,revision,t),TokenBytes(t)+64,revision);}
  }
  return result;
 }
}
