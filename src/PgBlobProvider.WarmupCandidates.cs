/*
 * Chooses which document ids a read session should warm up. A share of the request, set by a
 * percentage, goes to recently demanded live documents, merging an in-memory demand tracker with
 * the stored demand table. The rest of the request is filled with the highest-id live documents.
 * Working-set memory is reserved on the session before each growth step, and the head's metadata
 * is returned with the ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyriren.SearchEngine.Api;

namespace Cyriren.SearchEngine.PgBlob;

public sealed partial class PgBlobProvider : ISearchEngine, IAsyncDisposable
{
    // Warm-up candidates: recently demanded live documents first (bounded by the demand share of the request),
    // then the newest live documents until the requested count is reached.
    async Task<(int[] Ids, string[] Fields, bool AccessReady, int DemandCount, int PartitionSize)> SelectWarmupCandidatesAsync(
        ReadSession s, int requestCount, int demandPercent)
    {
        // Reserves 24 bytes per requested id plus 64 before any list is filled.
        s.Reserve(requestCount * 24L + 64L, "WarmupWorkingSet");
        var ordered = new List<int>();
        var seen = new HashSet<int>();
        // Long arithmetic avoids overflow, and the result truncates: 50 requested at 30 percent
        // gives 15, while 3 at 30 percent gives 0 and skips demand entirely.
        int demandTake = (int)((long)requestCount * demandPercent / 100L);
        if (demandTake > 0)
        {
            DateTime cutoff = _options.StatisticsTimeProvider.GetUtcNow().UtcDateTime - _options.DemandRetention;
            var lastSeen = new Dictionary<int, DateTime>();
            // In-memory recent demand for this head and document epoch since the cutoff, at most
            // demandTake entries.
            var recent = _demand.Recent(s.Head.Id, s.Head.DocumentEpoch, cutoff, demandTake);
            s.Reserve(recent.Length * 128L, "WarmupWorkingSet");
            if (recent.Length != 0)
            {
                // Keeps only the tracked documents that are still live in the store, carrying over
                // their tracked timestamps.
                await using var liveCommand = Command(s.Connection, s.Transaction,
                    "select id from search_engine_blob.documents where index_id=@i and id=any(@ids) and uid<>'00000000-0000-0000-0000-000000000000'::uuid",
                    new (string, object)[] { ("i", s.Head.Id), ("ids", recent.Select(e => e.Key.Document).ToArray()) });
                var recentSeen = recent.ToDictionary(e => e.Key.Document, e => e.LastSeen);
                await using var liveReader = await liveCommand.ExecuteReaderAsync(s.Cancellation);
                while (await liveReader.ReadAsync(s.Cancellation))
                    lastSeen[liveReader.GetInt32(0)] = recentSeen[liveReader.GetInt32(0)];
            }

            // Stored demand since the cutoff, newest first with uid as the tie-break, capped at
            // demandTake rows.
            await using (var demandCommand = Command(s.Connection, s.Transaction,
                "select d.id,h.last_seen from search_engine_blob.document_demand h\n" +
                "join search_engine_blob.documents d on d.index_id=h.index_id and d.uid=h.uid\n" +
                "where h.index_id=@i and h.last_seen>=@cutoff and d.uid<>'00000000-0000-0000-0000-000000000000'::uuid\n" +
                "order by h.last_seen desc,h.uid limit @take",
                new (string, object)[] { ("i", s.Head.Id), ("cutoff", cutoff), ("take", demandTake) }))
            {
                await using var demandReader = await demandCommand.ExecuteReaderAsync(s.Cancellation);
                while (await demandReader.ReadAsync(s.Cancellation))
                {
                    int id = demandReader.GetInt32(0);
                    DateTime seenAt = demandReader.GetDateTime(1);
                    // A new id costs another 80-byte reservation, and an id already known keeps
                    // the later of its two timestamps.
                    if (!lastSeen.TryGetValue(id, out var prior))
                    {
                        s.Reserve(80L, "WarmupWorkingSet");
                        lastSeen[id] = seenAt;
                    }
                    else if (seenAt > prior)
                    {
                        lastSeen[id] = seenAt;
                    }
                }
            }

            // Both sources may together exceed demandTake, so the merged set is cut back to the
            // newest demandTake, with the higher id winning ties.
            foreach (int id in lastSeen.OrderByDescending(p => p.Value).ThenByDescending(p => p.Key).Take(demandTake).Select(p => p.Key))
            {
                if (seen.Add(id)) ordered.Add(id);
            }
        }

        // Counts the demand-sourced ids before the newest-document fill is added.
        int demandCount = ordered.Count;
        await using (var newestCommand = Command(s.Connection, s.Transaction,
            "select id from search_engine_blob.documents where index_id=@i and uid<>'00000000-0000-0000-0000-000000000000'::uuid order by id desc limit @take",
            new (string, object)[] { ("i", s.Head.Id), ("take", requestCount) }))
        {
            await using var newestReader = await newestCommand.ExecuteReaderAsync(s.Cancellation);
            // Ids already taken from demand are skipped. The result is shorter than requestCount
            // only when the index has fewer live documents than that.
            while (ordered.Count < requestCount && await newestReader.ReadAsync(s.Cancellation))
            {
                if (seen.Add(newestReader.GetInt32(0))) ordered.Add(newestReader.GetInt32(0));
            }
        }

        return (ordered.ToArray(), s.Head.Fields, s.Head.AccessReady, demandCount, s.Head.PartitionSize);
    }
}
