/*
 * Answers two read-path questions for the blob-backed search provider: which token ids of a field
 * match a query, and which documents make up one sorted page. MatchingTokens turns a query into a
 * SQL condition over the tokens table, optionally limited to a candidate id set, and caches the
 * resulting TokenSet under a key built from the index head and field revision. OrderedPageCore
 * reads sort-value pages in order and scans postings plus pending bindings for the tokens on each
 * page. It builds the result tie group by tie group and returns null when its row budget or
 * progress checks fail. Both charge their memory to the ReadSession through Reserve and Release.
 */
using Npgsql;
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.Queries;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using Document = Cyriren.SearchEngine.Api.Document;

namespace Cyriren.SearchEngine.PgBlob
{
    public sealed partial class PgBlobProvider : ISearchEngine, IAsyncDisposable
    {
        private async Task<TokenSet> MatchingTokens(ReadSession s, int field, Query query, int[]? candidates = null)
        {
            using var trace = s.Trace?.Measure(QueryStage.TokenLookup);
            string key = $"{s.Head.Id}:{FieldRevision(s, field)}:tokens:{query}";
            if (candidates != null)
            {
                // Sorting the caller's array in place makes the hash depend only on which ids are
                // present, not their order. The hash is taken over the raw int bytes.
                Array.Sort(candidates);
                key = key + ":scope:" + Convert.ToHexString(SHA256.HashData(MemoryMarshal.AsBytes(candidates.AsSpan())));
            }
            TokenSet? cached = _cache.Get<TokenSet>(key);
            if (cached != null)
            {
                // A cache hit still charges the set's size to this session's memory budget.
                s.Reserve(cached.Bytes, "MatchingTokens");
                return cached;
            }
            // Parameters i and f are always present. The builders below append theirs while the
            // switch runs, and ids is appended last.
            List<(string, object)> args = [("i", s.Head.Id), ("f", field)];
            string condition = query switch
            {
                HasTokensQuery => "true",
                HasTokenQuery hasToken => Equal(SearchEngine.IsValueId(hasToken.TokenId) ? "value_id" : "id", hasToken.TokenId),
                IsNullQuery => "string_value is null and number_value is null and decimal_value is null and date_value is null and guid_value is null and text_value is null",
                StringEqualsQuery stringEquals => StringEquals(stringEquals.Value),
                NumberEqualsQuery numberEquals => Equal("number_value", numberEquals.Value),
                DecimalEqualsQuery decimalEquals => Equal("decimal_value", decimalEquals.Value),
                DateTimeEqualsQuery dateEquals => Equal("date_value", dateEquals.Value),
                GuidEqualsQuery guidEquals => Equal("guid_value", guidEquals.Value),
                NumberRangeQuery numberRange => Range("number_value", numberRange.From, numberRange.To, numberRange.RangeLimitsInclusion),
                DecimalRangeQuery decimalRange => Range("decimal_value", decimalRange.From, decimalRange.To, decimalRange.RangeLimitsInclusion),
                DateTimeRangeQuery dateRange => Range("date_value", dateRange.From, dateRange.To, dateRange.RangeLimitsInclusion),
                ContainsTextQuery containsText => ContainsText(containsText.Pattern),
                _ => throw new NotSupportedException(query.GetType().Name)
            };
            TokenSet tokens = new TokenSet();
            // The empty set's size is reserved up front, and each row then reserves only the
            // growth it causes.
            s.Reserve(tokens.Bytes, "MatchingTokens");
            if (candidates != null) args.Add(("ids", candidates));
            // Ordering by id hands the ids to TokenSet in ascending order.
            await using NpgsqlCommand command = Command(s.Connection, s.Transaction,
                "select id from search_engine_blob.tokens where index_id=@i and field=@f and (" + condition + ")" + (candidates == null ? "" : " and id=any(@ids)") + " order by id",
                args.ToArray());
            await using NpgsqlDataReader reader = await command.ExecuteReaderAsync(s.Cancellation);
            while (await reader.ReadAsync(s.Cancellation))
            {
                long before = tokens.Bytes;
                tokens.Add(reader.GetInt32(0));
                s.Reserve(tokens.Bytes - before, "MatchingTokens");
            }
            // The cache entry's cost is the set's final Bytes.
            _cache.Set(key, tokens, tokens.Bytes);
            return tokens;

            // Each builder adds its values to args as parameters and returns the condition.
            string Equal(string column, object value)
            {
                args.Add(("value", value));
                return column + "=@value";
            }
            string StringEquals(string value) => Equal("string_value", value);
            string Range(string column, object? from, object? to, RangeLimitsInclusion inclusion)
            {
                // The not-null limit keeps rows without a value in this column out even when both
                // ends are open. For example, from=5, to=null with the From flag gives
                // "number_value is not null and number_value>=@from".
                var limits = new List<string> { column + " is not null" };
                if (from is not null) { args.Add(("from", from)); limits.Add(column + (inclusion.HasFlag(RangeLimitsInclusion.From) ? ">=" : ">") + "@from"); }
                if (to is not null) { args.Add(("to", to)); limits.Add(column + (inclusion.HasFlag(RangeLimitsInclusion.To) ? "<=" : "<") + "@to"); }
                return string.Join(" and ", limits);
            }
            string ContainsText(string pattern)
            {
                var parameters = new List<(string Name, object? Value)>();
                // PgBlobTextQuery.Build fills its own parameter list, which is copied into args so
                // the command binds them.
                var text = PgBlobTextQuery.Build(pattern, parameters);
                foreach (var (name, value) in parameters) args.Add((name, value!));
                return "text_search @@ " + text;
            }
        }

        private async Task<int[]> OrderedPageCore(ReadSession s, int field, int needed, int candidateCount, SearchDocumentsRequest request, DocSet docs, HashSet<Guid> profile)
        {
            Dictionary<int, TokenBinding[]> pending = await Pending(s);
            var seen = s.Set();
            List<int> ordered = new List<int>(needed);
            SortedSet<int> group = new SortedSet<int>();
            object? current = null;
            s.Reserve(needed * 64L, "OrderedPageCore");
            // Rows of the sort catalog to read, in steps of 256. For example, needed=20,
            // NextDoc=100000 and candidateCount=1000 give 20*100000/1000*2=4000, which is clamped
            // up to 4096.
            int limit = (int)Math.Clamp((long)needed * s.Head.NextDoc / candidateCount * 2, 4096L, 131072L);
            // Budget of rows examined for this call. With the numbers above, min(200000,
            // 8000)=8000 is raised to 8192.
            long bound = Math.Max(8192L, Math.Min(s.Head.NextDoc * 2L, candidateCount * 8L));
            long rowsAtStart = s.SortRowsExamined;
            for (int offset = 0; offset < limit; offset += 256)
            {
                int before = ordered.Count + group.Count;
                List<int> docIds = [];
                // Maps each token on this page to its sort value, which is used later to detect
                // where one tie group ends.
                Dictionary<int, object?> values = [];
                SortPage page = await ReadSortPageAsync(s, request.SortTokenField, field, request.SortTokenDirection, offset);
                Interlocked.Add(ref _sortCatalogValues, page.Values.Length);
                foreach (SortValue item in page.Values)
                {
                    docIds.Add(item.Token);
                    values[item.Token] = item.Value;
                }
                // An empty page ends the catalog. The open group is flushed, then unseen documents
                // from docs fill the rest in descending id order.
                if (docIds.Count == 0)
                {
                    s.Release(page.Bytes);
                    if (Finish()) return [.. ordered.Skip(request.StartIndex).Take(request.Count)];
                    foreach (int id in docs.IdsDescending()) if (!seen.Contains(id))
                        {
                            ordered.Add(id);
                            if (ordered.Count == needed) break;
                        }
                    return [.. ordered.Skip(request.StartIndex).Take(request.Count)];
                }
                // One min-heap per token, with the document id as priority, so Peek gives the
                // smallest id kept.
                Dictionary<int, PriorityQueue<int, int>> wanted = docIds.ToDictionary(t => t, _ => new PriorityQueue<int, int>());
                long reserved = docIds.Count * 160L;
                s.Reserve(reserved, "OrderedPageCore");
                try
                {
                    // Blocks span the smallest to largest token on this page. Rows are read last
                    // to first.
                    await foreach (PostingBlock block in Blocks(s, field, docIds.Min(), docIds.Max(), null, true))
                    {
                        using var access = new BlockAccess(s, block, profile);
                        for (int index = block.Rows.Length - 1; index >= 0; index--)
                        {
                            Posting posting = block.Rows[index];
                            // Exceeding the row budget gives up with null. The finally block still
                            // releases this page's reservations.
                            if (s.SortRowsExamined - rowsAtStart >= bound) return null;
                            s.SortRowsExamined++;
                            // Documents in pending are skipped here and judged only from their
                            // bindings in the next loop.
                            if (wanted.TryGetValue(posting.Token, out var heap) && (heap.Count < needed || posting.Document > heap.Peek()) && docs.Contains(posting.Document) && !seen.Contains(posting.Document) && !pending.ContainsKey(posting.Document) && access.Check(posting.Access)) Keep(heap, posting.Document);
                        }
                    }
                    foreach (var (document, bindings) in pending)
                    {
                        foreach (TokenBinding binding in bindings)
                        {
                            if (s.SortRowsExamined - rowsAtStart >= bound) return null;
                            s.SortRowsExamined++;
                            if (binding.Field == field && wanted.TryGetValue(binding.Token, out var heap) && (heap.Count < needed || document > heap.Peek()) && docs.Contains(document) && !seen.Contains(document) && Allowed(binding.Holders, profile, s)) Keep(heap, document);
                        }
                    }
                    // Tokens are visited in page order. A change of sort value closes the previous
                    // tie group. The group and current carry over between pages, so ties that
                    // cross a page boundary stay in one group.
                    foreach (int document in docIds)
                    {
                        if (current != null && !Equals(current, values[document]) && Finish())
                            return [.. ordered.Skip(request.StartIndex).Take(request.Count)];
                        current = values[document];
                        foreach (int id in wanted[document].UnorderedItems.Select(x => x.Element))
                            if (!seen.Contains(id)) { group.Add(-id); if (group.Count > needed) group.Remove(group.Max); }
                    }
                    // After the first page, a bounded sparse sort stops when this page added no
                    // document to ordered or group.
                    if (offset >= 256 && needed <= SortWindowSize && BoundedSparseSort(s, candidateCount) && ordered.Count + group.Count <= before) return null;
                    // This projects the rows needed to fill the page. For example, 3000 rows
                    // examined with 5 ordered and needed=20 projects 12000, which exceeds a bound
                    // of 8192 and returns null.
                    if (offset >= 256 && (ordered.Count == 0 || (s.SortRowsExamined - rowsAtStart) * (double)needed / ordered.Count > bound)) return null;
                }
                finally
                {
                    s.Release(reserved);
                    s.Release(page.Bytes);
                }
            }
            return null;

            // Moves the finished tie group into the page, highest document id first, as
            // CandidateSortAsync does; true once the page is full.
            bool Finish()
            {
                // Ascending order over negated ids yields the highest id first. Adding to seen
                // keeps a document with several matching tokens from being placed twice.
                foreach (int negated in group) { if (ordered.Count >= needed) break; ordered.Add(-negated); seen.Add(-negated); }
                group.Clear();
                return ordered.Count >= needed;
            }
            // Keeps the needed highest document ids of one sort value.
            void Keep(PriorityQueue<int, int> heap, int document)
            {
                heap.Enqueue(document, document);
                // Dequeue drops the lowest document id, which is the one with the smallest
                // priority.
                if (heap.Count > needed) heap.Dequeue();
            }
        }
    }
}
