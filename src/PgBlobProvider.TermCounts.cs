/*
 * Looks up, for each requested field, the tokens whose indexed terms match a search pattern and
 * gives each a weight. Cached fields are used as they are, and PostgreSQL is queried only for the
 * rest. The session supplies the connection, transaction, index head and cancellation, and an
 * estimated size is reserved on it for each entry. Query results are written back to the cache.
 */
using System.Linq;
using Npgsql;

namespace Cyriren.SearchEngine.PgBlob;
public sealed partial class PgBlobProvider : Api.ISearchEngine, IAsyncDisposable
{
    // batch weights return field->token->weight for the pattern, served from the cache where present. Dense fields match the whole pattern exactly instead of by prefix.
    private async Task<Dictionary<int, Dictionary<int, int>>> CountTermDocsAsync(ReadSession s, string pattern, IEnumerable<int> fields)
    {
        using var stage = s.Trace?.Measure(QueryStage.TokenLookup);
        var lower = pattern.ToLowerInvariant();
        var parts = lower.Split([' ', '\r', '\n', '\t', ',', ';'], StringSplitOptions.RemoveEmptyEntries);
        // Only multi-part patterns get exact parts, each cut to 128 chars and deduplicated: "Red,
        // car" gives ["red","car"], while "red" alone gives none.
        var exact = parts.Length < 2 ? [] : parts.Select(p => p.Length <= 128 ? p : p[..128]).Distinct().ToArray();
        var pat = lower.Length > 128 && !string.IsNullOrWhiteSpace(lower) ? lower[..128] : lower;
        var all = new Dictionary<int, Dictionary<int, int>>();
        var missing = new List<int>();
        // Every requested field gets an entry, even on a miss, so rows read later can be added
        // without checking for the key.
        foreach (var f in fields)
            if (_cache.Get<Dictionary<int, int>>(WeightsKey(f)) is { } d) { s.Reserve(128 + d.Count * 48L, "BatchTermWeights"); all[f] = d; }
            else { s.Reserve(128, "BatchTermWeights"); all[f] = []; missing.Add(f); }
        // Every field was cached, so no query runs.
        if (missing.Count == 0) return all;
        // A field counts as dense when more than 10000 terms prefix-match the pattern; the limit
        // of 10001 stops the count there. A token matching the pattern scores 100 when dense or 50
        // otherwise. Failing that, it must match every part and scores 2 per exact part and 1 per
        // prefix-only last part. For example, "red car" against terms "red" and "cart" scores 3.
        // Other tokens are dropped.
        await using var command = Command(s.Connection, s.Transaction, """
with density as materialized (
  select f.field,(select count(*)>10000 from (
    select 1 from search_engine_blob.terms t where t.index_id=@i and t.field=f.field and t.term like @pattern || '%' limit 10001
  ) x) as dense from unnest(@fields) f(field)
), candidates as materialized (
  select distinct field,token from search_engine_blob.terms where index_id=@i and field=any(@fields)
    and (term like @pattern || '%' or term=any(@parts) or (@lastlike and term like @last || '%'))
)
select c.field,c.token,w.weight from candidates c join density d using(field)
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
""",
        ("i", s.Head.Id), ("fields", missing.ToArray()), ("pattern", pat), ("parts", exact), ("lastlike", exact.Length > 0 && Array.IndexOf(parts, parts[^1]) == parts.Length - 1), ("last", exact.LastOrDefault() ?? pat));
        await using var r = await command.ExecuteReaderAsync(s.Cancellation);
        // The candidates are distinct per field and token, so Add never sees a pair twice. The 48
        // reserved per row matches the per-entry size charged for cache hits.
        while (await r.ReadAsync(s.Cancellation)) { s.Reserve(48, "BatchTermWeights"); all[r.GetInt32(0)].Add(r.GetInt32(1), r.GetInt32(2)); }
        // Empty results are cached too, so a field with no matches isn't queried again until its
        // revision changes.
        foreach (var f in missing) _cache.Set(WeightsKey(f), all[f], 128 + all[f].Count * 48L);
        return all;

        // The cache key uses the lowercased pattern before truncation, so two patterns sharing
        // their first 128 chars still get separate entries; the \0 separators keep field and
        // pattern from running together. The field revision makes a write to the field miss.
        string WeightsKey(int field) => $"weights\0{s.Head.Id}\0{FieldRevision(s, field)}\0{field}\0{lower}";
    }
}
