/*
 * Computes the set of documents a holder profile may see in the session's head index, and caches
 * it under the head id plus a SHA-256 hash of the sorted holders. A cached entry whose revision
 * lies between the head's ACL revision and its current revision is reused as it is. An entry older
 * than that, but not below the visibility floor, is patched from visibility_changes rows.
 * Otherwise the set is rebuilt from scratch, and both new and patched sets are frozen and stored
 * at the head revision.
 */
using NpgsqlTypes;
using Npgsql;
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.Internals;
using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

using System.Collections.Concurrent;

namespace Cyriren.SearchEngine.PgBlob;

public sealed partial class PgBlobProvider : ISearchEngine, IAsyncDisposable
{
    async Task<DocSet> SearchVisibleSet(ReadSession s, HashSet<Guid>? profile)
    {
        using var _ = s.Trace?.Measure(QueryStage.Visibility);

        // An AccessProfile that carries DocumentHolders is replaced by that set, so matching and
        // the cache key both use those holders.
        if (profile is AccessProfile access && access.DocumentHolders is not null) {
            profile = access.DocumentHolders;
        }

        // Sorting makes the key independent of set order, and the hash covers each Guid's 16 raw
        // bytes.
        Guid[] holders = profile.Order().ToArray();
        var key = s.Head.Id + ":visible:" + Convert.ToHexString(SHA256.HashData(MemoryMarshal.AsBytes(holders.AsSpan())));
        var cached = _cache.Get<Visibility>(key);
        // Holders are compared in full because the key holds only their hash.
        if (cached is not null && cached.Holders.SequenceEqual(holders) && cached.Revision <= s.Head.Revision && cached.Revision >= s.Head.AclRevision)
        {
            s.Reserve(cached.Documents.Bytes + cached.Holders.Length * 16L, "Visible");
            // Re-storing the entry at the head revision lets later lookups match it directly.
            if (cached.Revision != s.Head.Revision) {
                _cache.SetVersioned(key, cached with {Revision = s.Head.Revision}, cached.Documents.Bytes + 80 + holders.Length * 16L, s.Head.Revision);
            }
            return cached.Documents;
        }
        if (cached is not null && cached.Holders.SequenceEqual(holders) 
            && cached.Revision <= s.Head.Revision && cached.Revision >= s.Head.VisibilityFloor)
        {
            // The cached set is copied first, so the change rows are applied to a separate
            // instance.
            var docs = cached.Documents.Copy(s.Head.NextDoc, s.ReserveCounter);
            await using var deltaCommand = Command(s.Connection, s.Transaction, "select id,holders from search_engine_blob.visibility_changes where index_id=@i and acl_revision>@r",
                ("i",s.Head.Id), ("r",cached.Revision));
            await using var delta = await deltaCommand.ExecuteReaderAsync(s.Cancellation);
            while (await delta.ReadAsync(s.Cancellation))
            {
                // A change row adds its document when any of its holders is in the profile, and
                // removes it otherwise.
                if (HasHolder(delta.GetFieldValue<Guid[]>(1), profile))
                {
                    docs.Add(delta.GetInt32(0));
                }
                else
                {
                    docs.Remove(delta.GetInt32(0));
                }
            }
            await delta.DisposeAsync();
            await using var adminCommand = Command(s.Connection, s.Transaction,
                "select id from search_engine_blob.documents where index_id=@i and uid='00000000-0000-0000-0000-000000000000'::uuid",
                ("i",s.Head.Id));
            // The document whose uid is the zero Guid is removed, as the full query below also
            // excludes it.
            if(await adminCommand.ExecuteScalarAsync(s.Cancellation) is int adminDoc)
            {
                docs.Remove(adminDoc);
            }

            docs.Freeze();
            // The stored size counts the set's bytes, plus 80, plus 16 for each holder.
            _cache.SetVersioned(key, new Visibility(holders, docs, s.Head.Revision), docs.Bytes + 80 + holders.Length * 16L, s.Head.Revision);
            return docs;
        }

        DocSet visible;
        // Without ready access data, the set is read directly as every document whose holders
        // array overlaps the profile.
        if (s.Head.AccessReady)
        {
            visible = await AccessVisibility(s, profile);
        } else {
            visible = s.Set();
            await using var command = Command(s.Connection, s.Transaction,
                "select id from search_engine_blob.documents where index_id=@i and holders && @holders and uid <> '00000000-0000-0000-0000-000000000000'::uuid",
                ("i",s.Head.Id),("holders",profile.ToArray()));
            await using var candidates = await command.ExecuteReaderAsync(s.Cancellation);
            while (await candidates.ReadAsync(s.Cancellation))
            {
                visible.Add(candidates.GetInt32(0));
            }
        }

        visible.Freeze();
        _cache.SetVersioned(key, new Visibility(holders, visible, s.Head.Revision), visible.Bytes + 80 + holders.Length * 16L, s.Head.Revision);
        return visible;
    }
}
