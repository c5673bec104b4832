/*
 * Moves pending work to the database: one routine streams a set of live token ids into a staging
 * table by binary COPY and merges them into the live-token table, and the other runs repeated
 * flush passes until nothing is pending or a pass makes no progress. Both rely on other members of
 * the provider.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Npgsql;
using NpgsqlTypes;
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.Internals;

namespace Cyriren.SearchEngine.PgBlob;

public sealed partial class PgBlobProvider : ISearchEngine, IAsyncDisposable
{
	/// <summary>
	/// Does nothing for an empty set; otherwise writes every id and then empties the caller's set.
	/// </summary>
	private async Task RepublishLiveAsync(NpgsqlConnection c, NpgsqlTransaction tx, HashSet<int> live, CancellationToken cancellationToken)
	{
		if (live.Count > 0)
		{
			Interlocked.Increment(ref _sql);
			// Each id becomes one integer row in the staging table.
			await using (NpgsqlBinaryImporter writer = await c.BeginBinaryImportAsync("COPY pgblob_live_batch FROM STDIN (FORMAT BINARY)", cancellationToken))
			{
				foreach (int token in live)
				{
					await writer.StartRowAsync(cancellationToken);
					await writer.WriteAsync(token, NpgsqlDbType.Integer, cancellationToken);
				}
				await writer.CompleteAsync(cancellationToken);
			}
			// The conflict clause skips ids already live, and the truncate leaves the staging
			// table empty for the next call.
			await using NpgsqlCommand command = Command(c, tx, "insert into pgblob_live_tokens select id from pgblob_live_batch on conflict do nothing; truncate pgblob_live_batch");
			await command.ExecuteNonQueryAsync(cancellationToken);
			live.Clear();
		}
	}
    public async Task MaintainAsync(string name,MaintainOptions options,CancellationToken ct)
    {
        var state=await MaintenanceState(name,ct,false);
        // At most MaxFlushPasses flushes run, and none when the pending document counts already
        // total zero.
        for(int pass=0;pass<options.MaxFlushPasses&&state.PendingDocuments+state.PendingAccessDocuments>0;pass++)
        {
            ct.ThrowIfCancellationRequested();
            await FlushAsync(name,ct);
            var next=await MaintenanceState(name,ct,false);
            // Stops when neither the counts nor the bytes fell; for example, going from 10
            // documents and 500 bytes to 10 documents and 400 bytes continues.
            if(next.PendingDocuments+next.PendingAccessDocuments>=state.PendingDocuments+state.PendingAccessDocuments&&next.PendingBytes+next.PendingAccessBytes>=state.PendingBytes+state.PendingAccessBytes)break;
            state=next;
        }
    }
}
