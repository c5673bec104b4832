/*
 * Turns a caller's holder list into an access profile of internal holder ids and, once the index's
 * access data is ready, into document and effective holder sets, caching each result per index
 * revision. ResolveAccessProfile adds the public holder, looks for a cached resolution, queries
 * the holder tables on a miss, then narrows the profile through CanonicalizeProfile before caching
 * it. Memory is charged to the session through Reserve as sets grow. OrderedTokens separately
 * pages token ids in sort order, keeping only those present in a count map.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Cyriren.SearchEngine.Api;
namespace Cyriren.SearchEngine.PgBlob;
public sealed partial class PgBlobProvider:ISearchEngine,IAsyncDisposable{
    /// <summary>
    /// Reads tokens of one field in windows ordered by the sort column, with id as a tie-breaker so
    /// paging is stable. A window returning fewer than SortWindowSize rows ends the scan, and an
    /// offset overflow throws.
    /// </summary>
    async Task<int[]>OrderedTokens(TokensRequest request,ReadSession s,int field,TokenCountsMap counts){
        var orderColumn=SortColumn(request.SortField);var order=request.SortDirection==SortDirection.Ascending?"asc":"desc";var selected=new List<int>();
        // Returns as soon as Count matching ids are collected; with Count 3, two matches in the
        // first window and one in the second returns at that third match.
        for(var offset=0;selected.Count<request.Count;offset=checked(offset+SortWindowSize)){var read=0;await using(var cmd=Command(s.Connection,s.Transaction,$"select id from search_engine_blob.tokens where index_id=@i and field=@f order by {orderColumn} {order},id offset @offset limit 512",("i",s.Head.Id),("f",field),("offset",offset))){await using var r=await cmd.ExecuteReaderAsync(s.Cancellation);while(await r.ReadAsync(s.Cancellation)){read++;var i=r.GetInt32(0);if(counts.ContainsKey(i)){s.Reserve(8,"OrderedTokenValues");selected.Add(i);if(selected.Count==request.Count)return selected.ToArray();}}}
        if(read<SortWindowSize)break;}return selected.ToArray();}
    /// <summary>
    /// Narrows a resolved profile to its effective holders, the ones that hold documents or tokens
    /// of the index, so that requests differing only in other holders share cached results.
    /// </summary>
    void CanonicalizeProfile(ref AccessProfile profile){
        // Counters are bumped before the early return, so unchanged profiles are counted too.
        Interlocked.Increment(ref _canonicalProfiles);Interlocked.Add(ref _inputProfileHolders,profile.Count);
        Interlocked.Add(ref _effectiveProfileHolders,profile.EffectiveHolders?.Count??profile.Count);Interlocked.Add(ref _documentProfileHolders,profile.DocumentHolders?.Count??0);
        // Without an effective set, or when it already equals the input, the profile is kept as
        // is.
        if(profile.EffectiveHolders is null||profile.SetEquals(profile.EffectiveHolders))return;
        var canonical=new AccessProfile(profile.EffectiveHolders){AllTokens=profile.AllTokens,DocumentHolders=profile.DocumentHolders,EffectiveHolders=profile.EffectiveHolders,LegacyAclObserved=profile.LegacyAclObserved};
        // Token ids from every input holder are carried over, so narrowing the holder set never
        // drops resolved ids.
        canonical.Ids.UnionWith(profile.Ids);profile=canonical;}
    async Task<AccessProfile> ResolveAccessProfile(ReadSession s,Guid[]? holders,bool canonicalize=true){using var scope=s.Trace?.Measure(QueryStage.Profile);var profile=new AccessProfile((holders??Array.Empty<Guid>()).Append(SearchEngine.PublicHolder));
        // The cache is consulted only when access data is ready or canonicalization is off.
        s.Reserve(64L+profile.Count*48L,"Profile");Guid[]? input=null;string? resolutionKey=null;if(s.Head.AccessReady||!canonicalize){input=profile.Order().ToArray();
            s.Reserve(input.Length*16L,"Profile");
            // The key hashes the sorted GUID bytes, so the same holders in any order share one
            // entry; the stored input is still compared exactly below.
            resolutionKey=$"{s.Head.Id}:profile-resolution:{Convert.ToHexString(SHA256.HashData(MemoryMarshal.AsBytes(input.AsSpan())))}";
            var resolved=_cache.Get<ResolvedProfile>(resolutionKey);
            if(resolved!=null&&resolved.Revision==s.Head.Revision&&resolved.Generation==s.Head.Generation&&resolved.Input.AsSpan().SequenceEqual(input)){
                s.Reserve(resolved.Bytes+(resolved.TokenIds.Length+resolved.Documents.Length+resolved.Effective.Length)*48L,"Profile");
                profile.Ids.UnionWith(resolved.TokenIds);profile.DocumentHolders=new HashSet<Guid>(resolved.Documents);profile.EffectiveHolders=new HashSet<Guid>(resolved.Effective);if(canonicalize)CanonicalizeProfile(ref profile);return profile;}
            // The id-only entry is checked against the revision alone, not the generation.
            if(!canonicalize){var resolvedIds=_cache.Get<ResolvedHolderIds>($"{resolutionKey}:ids");if(resolvedIds!=null&&resolvedIds.Revision==s.Head.Revision&&resolvedIds.Input.AsSpan().SequenceEqual(input)){
                s.Reserve(resolvedIds.Bytes+resolvedIds.Ids.Length*48L,"Profile");profile.Ids.UnionWith(resolvedIds.Ids);return profile;}}}
        // When ready and canonicalizing, two extra result sets list requested holders that have
        // access blocks or appear in pending access rows.
        await using var c=Command(s.Connection,s.Transaction,"select uid,id from search_engine_blob.holders where index_id=@i and uid=any(@holders);"
            +(s.Head.AccessReady&&canonicalize?"select distinct holder from search_engine_blob.access_blocks where index_id=@i and holder=any(@holders);\nselect distinct h.uid from search_engine_blob.access_pending a\n  cross join lateral unnest(a.holders) h(uid) join unnest(@holders) wanted(uid) on wanted.uid=h.uid\n  where a.index_id=@i;":""),
            ("i",s.Head.Id),("holders",profile.ToArray()));
        // The first result set gives ids for holders known to the index; directHolders records
        // which ones matched.
        await using var r=await c.ExecuteReaderAsync(s.Cancellation);var directHolders=new HashSet<Guid>();while(await r.ReadAsync(s.Cancellation)){s.Reserve(88,"Profile");profile.Ids.Add(r.GetInt32(1));directHolders.Add(r.GetGuid(0));}
        if(!canonicalize){var values=new ResolvedHolderIds(s.Head.Revision,input!,profile.Ids.ToArray());s.Reserve(values.Bytes,"Profile");_cache.SetVersioned($"{resolutionKey}:ids",values,values.Bytes,s.Head.Revision);}
        if(s.Head.AccessReady&&canonicalize){
            profile.DocumentHolders=new HashSet<Guid>{SearchEngine.PublicHolder};s.Reserve(128,"Profile");
            while(await r.NextResultAsync(s.Cancellation))while(await r.ReadAsync(s.Cancellation))if(profile.DocumentHolders.Add(r.GetGuid(0)))s.Reserve(48,"Profile");
            // Effective holders are the document holders plus every directly known holder.
            profile.EffectiveHolders=new HashSet<Guid>(profile.DocumentHolders);profile.EffectiveHolders.UnionWith(directHolders);s.Reserve(64L+profile.EffectiveHolders.Count*48L,"Profile");CanonicalizeProfile(ref profile);
            var values=new ResolvedProfile(s.Head.Revision,s.Head.Generation,input!,[.. profile.DocumentHolders],[.. profile.EffectiveHolders],[.. profile.Ids]);s.Reserve(values.Bytes,"Profile");_cache.SetVersioned(resolutionKey!,values,values.Bytes,s.Head.Revision);}return profile;}}
