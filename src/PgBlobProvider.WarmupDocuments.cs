/*
 * Loads documents for the given ids in one read session, adds their bindings, caches each under
 * the head revision, then warms the tokens the bindings use. Memory is charged to the session
 * through Reserve as data arrives, and admission.Stopped is checked between phases.
 */
namespace Cyriren.SearchEngine.PgBlob;
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Npgsql;
using Cyriren.SearchEngine.Api;
public sealed partial class PgBlobProvider : ISearchEngine, IAsyncDisposable
{
    /// <summary>
    /// Returns the number of documents cached, or 0 once admission stops, even if some entries were
    /// already cached.
    /// </summary>
    async Task<int> WarmupWorkingSet(ReadSession s, int[] ids, BoundedCache.WarmupAdmission admission)
    {
        var old = new Dictionary<int, StoredDocument>();
#pragma warning disable CA2100
        await using(var c = Command(s.Connection, s.Transaction,"select id,uid,updated,holders from search_engine_blob.documents where index_id=@i and id=any(@ids) and uid<>'00000000-0000-0000-0000-000000000000'::uuid",("i",s.Head.Id),("ids",ids)))
#pragma warning restore CA2100
        {
            await using var r = await c.ExecuteReaderAsync(s.Cancellation);
            // Documents start with empty bindings, so this reservation covers only the row;
            // bindings are reserved separately once read.
            while(await r.ReadAsync(s.Cancellation)){var d=new StoredDocument(r.GetInt32(0),r.GetGuid(1),r.GetDateTime(2),r.GetFieldValue<Guid[]>(3),[],false);s.Reserve(d.Bytes+64,nameof(WarmupWorkingSet));old.Add(d.Id,d);}
        }
        await using(var rows=ReadMany(s,old.Keys,null).GetAsyncEnumerator(s.Cancellation))
            while (await rows.MoveNextAsync())
            {
                var (id,b)=rows.Current;
                if (admission.Stopped) return 0;
                s.Reserve(BindingsBytes(b),nameof(WarmupWorkingSet)); old[id]=old[id] with{ Bindings=b };
            }
        foreach(var d in old.Values){var cached=new CachedDocument(s.Head.Revision,d);_cache.SetVersioned($"{s.Head.Id}:document:*:{d.Id}",cached,cached.Bytes+64,s.Head.Revision);}
        if (admission.Stopped) return 0;
        // Passes every binding token, duplicates included, to TokensAsync.
        await TokensAsync(s,old.Values.SelectMany(d=>d.Bindings.Select(b=>b.Token)),false);
        return admission.Stopped?0:old.Count;
    }
}
