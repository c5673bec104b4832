/*
 * Reports the index version and document count for the read session's index, and in full mode also
 * per-field token totals built from the document ids. Results are cached per head id, revision and
 * mode, and both the cached and fresh paths return through CloneState. The full path collects the
 * ids, asks TokenCounts about each field with an all-tokens profile, then releases that field's
 * posting buffer.
 */
using Npgsql;
using Cyriren.SearchEngine.Api;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Cyriren.SearchEngine.PgBlob;

public sealed partial class PgBlobProvider : ISearchEngine, IAsyncDisposable
{
    async Task<IndexVersionState> StateAsync(ReadSession s, bool full)
    {
        // Because Revision is in the key, a new index revision never reuses an entry cached for an
        // older one, and full and summary states are cached separately.
        var key = $"{s.Head.Id}:{s.Head.Revision}:state:{full}";
        if (_cache.Get<IndexVersionState>(key) is { } cached)
            return CloneState(cached);
        var version = IndexVersion(s.Head.Name).Item2;
        IndexVersionState state = new() { Version = version, TasksInProcessingQueue = 0 };
        if (!full)
        {
            await using var count = Command(s.Connection, s.Transaction, "select count(*)::integer from search_engine_blob.documents where index_id=@i and uid <> '00000000-0000-0000-0000-000000000000'::uuid", ("i", s.Head.Id));
            state.TotalDocuments = (int)(await count.ExecuteScalarAsync(s.Cancellation))!;
        }
        else
        {
            var docs = s.Set();
            var profile = new AccessProfile([]) { AllTokens = true };
            await using (var ids = Command(s.Connection, s.Transaction, "select id from search_engine_blob.documents where index_id=@i and uid <> '00000000-0000-0000-0000-000000000000'::uuid", ("i", s.Head.Id)))
            {
                await using var r = await ids.ExecuteReaderAsync(s.Cancellation);
                while (await r.ReadAsync(s.Cancellation)) docs.Add(r.GetInt32(0));
            }
            var list = new List<IndexTokenState>();
            for (var i = 0; i < s.Head.Fields.Length; i++)
            {
                var posting = await TokenCounts(s, i, docs, profile, null);
                list.Add(new IndexTokenState
                {
                    TokenName = s.Head.Fields[i],
                    TotalCount = posting.Count,
                    TotalLinks = posting.Values.Sum()
                });
                // The buffer is handed back only after Count and Values.Sum have been read from
                // the posting.
                s.Release(posting.Bytes);
            }
            state.TotalDocuments = docs.Count;
            // Ordinal sorting makes token order independent of field declaration order and of
            // culture.
            state.Tokens = list.OrderBy(t => t.TokenName, StringComparer.Ordinal).ToArray();
        }
        // Cache cost is estimated as 128 plus 64 per token plus two bytes per name character, so
        // tokens "title" and "body" give 128+74+72=274.
        _cache.Set(key, state, 128L + state.Tokens.Sum(t => 64L + t.TokenName.Length * 2L));
        return CloneState(state);
    }
}
