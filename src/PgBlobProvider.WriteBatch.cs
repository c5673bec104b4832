/*
 * Applies one batch of whole-document puts, field-level patches or deletes to a named
 * PostgreSQL-backed index inside a single transaction. WriteAsync reads the index head and the
 * affected documents, merges each change into an in-memory WriteDocument, and assigns internal
 * document and token ids from the head's counters. It then bulk-loads tokens, documents and
 * oversized document parts into temporary tables with binary COPY, and one SQL batch upserts them
 * into the permanent tables and advances the index head. Byte budgets are checked before commit so
 * that an oversized batch rolls back whole. After commit, a flush may run in the foreground if
 * pending work has crossed its thresholds.
 */
namespace Cyriren.SearchEngine.PgBlob;

using Npgsql;
using System.Collections.Concurrent;
using System.IO.Compression;
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.Internals;

/// <summary>
/// PostgreSQL storage provider.
/// </summary>
public sealed partial class PgBlobProvider : ISearchEngine, IAsyncDisposable
{
    /// <summary>
    /// The batch kind is chosen by which of puts, patches or deletes is non-null, tested in that
    /// order; at least one must be non-null. A non-null storedTimes routes puts through
    /// StoredEntity and supplies their updated timestamps. `estimated` is subtracted from
    /// WriteWorkspaceBytes to give the budget for number-lexeme extraction.
    /// </summary>
    private async Task WriteAsync(string name, Document[]? puts, DocumentPatch[]? patches, Guid[]? deletes, IReadOnlyDictionary<Guid, DateTime>? storedTimes, long estimated, CancellationToken cancellationToken)
    {
        // The schema is ensured before the connection is opened, so every statement below can
        // assume its tables exist.
        await this.EnsureSchema(cancellationToken);
        await using var connection = await this._source.OpenConnectionAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        // A missing index aborts with ArgumentException before anything is written. The
        // transaction is then rolled back when it is disposed.
        var head = await this.Head(connection, transaction, name, true, cancellationToken) ?? throw new ArgumentException($"Index '{name}' does not exist.");
        // Internal and stored uids for the batch, taken from the first non-null input. Their count
        // also sets how far the index revision advances at the end.
        var uids = puts?.Select(d => d.Id).ToArray() ?? patches?.Select(p => p.Id).ToArray() ?? deletes!;
        var old = new Dictionary<Guid, StoredDocument>();
        var patchedWithParts = new HashSet<int>();
        long workspaceUsed = 0;
        DateTime start;
        // The first statement loads the already stored rows for these uids. Bindings are returned
        // only when patching, since puts and deletes rebuild them. The second statement takes the
        // database clock once, and that value becomes the default updated timestamp for every row
        // in the batch.
        await using (var command = this.Command(connection, transaction, "select id,uid,updated,holders,case when @patch then bindings else null end,has_parts from search_engine_blob.documents where index_id=@i and uid=any(@ids); select clock_timestamp()::timestamp",
            ("i", head.Id), ("ids", uids), ("patch", patches != null)))
        await using (var read = await command.ExecuteReaderAsync(cancellationToken))
        {
            // Each stored row is keyed by uid into `old`. Uids with no stored row are simply
            // absent and later count as new documents.
            while (await read.ReadAsync(cancellationToken))
            {
                var payload = read.IsDBNull(4) ? null : read.GetFieldValue<byte[]>(4);
                if (payload is not null)
                {
                    Interlocked.Add(ref _read, payload.Length);
                    // Workspace cost is the stored payload plus six times its decoded length. For
                    // example, a 1,000-byte payload that decodes to 4,000 bytes costs 1,000 +
                    // 24,000 = 25,000. The running total across the whole batch may use only half
                    // of WriteWorkspaceBytes.
                    workspaceUsed += payload.Length + BlobCodec.PayloadLength(payload, this._options.MaximumBlobBytes) * 6L;
                    if (workspaceUsed > this._options.WriteWorkspaceBytes / 2)
                    {
                        throw new PgBlobCapacityException("PATCH source documents exceed the write workspace; reduce the batch.", PgBlobCapacityReason.Workspace);
                    }
                }
                // Documents with no returned bindings get an empty binding array rather than null,
                // so the later merge code never has to handle null Kept lists.
                old[read.GetGuid(1)] = new StoredDocument(read.GetInt32(0), read.GetGuid(1), read.GetDateTime(2), read.GetFieldValue<Guid[]>(3), payload is null ? [] : BlobCodec.DecodeBindings(payload, this._options.MaximumBlobBytes), false);
                // Documents flagged has_parts keep their bindings in document_parts. For a patch
                // they must be reassembled from there, so their internal ids are collected.
                if (patches != null && read.GetBoolean(5))
                {
                    patchedWithParts.Add(read.GetInt32(0));
                }
            }
            // Moves to the clock_timestamp result set, which always holds exactly one row.
            await read.NextResultAsync(cancellationToken);
            await read.ReadAsync(cancellationToken);
            start = read.GetDateTime(0);
        }
        if (patchedWithParts.Count > 0)
        {
            // Builds (internal id, field index) pairs for every field that a patch replaces on a
            // stored document. Field names not yet in the head index to -1 and are dropped,
            // because no stored part can belong to them. Distinct removes duplicate pairs from the
            // same or repeated patches.
            var replacedFields = patches!
                .Where(p => old.ContainsKey(p.Id))
                .SelectMany(p => (p.Tokens ?? Array.Empty<TokenPatch>()).Select(t => (old[p.Id].Id, Array.IndexOf(head.Fields, t.Name))))
                .Where(p => p.Item2 >= 0)
                .Distinct()
                .ToArray();
            var retained = new Dictionary<int, List<TokenBinding>>();
            // Loads the stored parts of the patched documents. The anti-join against the unnest of
            // the two parallel arrays skips parts of fields about to be replaced, so only retained
            // fields are decoded and counted against the workspace. Ordering by id, field and part
            // rebuilds each document's bindings in their stored sequence.
            const string Parts = """
select p.id,p.payload from search_engine_blob.document_parts p where p.index_id=@i and p.id=any(@ids)
  and not exists(select 1 from unnest(@skipIds,@skipFields) x(id,field) where x.id=p.id and x.field=p.field)
order by p.id,p.field,p.part
""";
            await using (var command = this.Command(connection, transaction, Parts,
                ("i", head.Id), ("ids", patchedWithParts.ToArray()), ("skipIds", replacedFields.Select(x => x.Item1).ToArray()), ("skipFields", replacedFields.Select(x => x.Item2).ToArray())))
            await using (var read = await command.ExecuteReaderAsync(cancellationToken))
            {
                while (await read.ReadAsync(cancellationToken))
                {
                    var payload = read.GetFieldValue<byte[]>(1);
                    Interlocked.Add(ref _read, payload.Length);
                    workspaceUsed += payload.Length + BlobCodec.PayloadLength(payload, this._options.MaximumBlobBytes) * 6L;
                    if (workspaceUsed > this._options.WriteWorkspaceBytes / 2)
                    {
                        throw new PgBlobCapacityException("PATCH retained fields exceed the write workspace.", PgBlobCapacityReason.Workspace);
                    }
                    // Parts are grouped by internal document id, with the decoded bindings of each
                    // part appended in query order.
                    var id = read.GetInt32(0);
                    if (!retained.TryGetValue(id, out var list))
                    {
                        retained[id] = list = new List<TokenBinding>();
                    }
                    list.AddRange(BlobCodec.DecodeBindings(payload, this._options.MaximumBlobBytes));
                }
                // Iterates over a snapshot so that `old` can be reassigned inside the loop. A
                // partitioned document's Bindings are replaced by its retained part bindings. A
                // partitioned document whose every part was skipped keeps the empty array it got
                // from the first query.
                foreach (var (uid, stored) in old.ToArray())
                {
                    if (retained.TryGetValue(stored.Id, out var bindings))
                    {
                        old[uid] = stored with { Bindings = bindings.ToArray() };
                    }
                }
            }
        }
        // Working copy of the index's field list. A field's number is its position here, new names
        // are appended, and the list is saved back to the head at the end.
        var fields = head.Fields.ToList();
        // Next free internal document id. It is advanced only for uids that are neither stored nor
        // already seen in this batch.
        var nextDoc = head.NextDoc;
        var writes = new Dictionary<Guid, WriteDocument>();
        // One token entity per (field, value id) across the whole batch. A later occurrence
        // overwrites an earlier one, so the last document's values win for a shared token.
        var tokens = new Dictionary<(int, long), TokenEntity>();
        var none = Array.Empty<TokenBinding>();

        // Returns a field's position, appending an unseen name, so the numbers of existing fields
        // never change. For example, with ["title","body"], Field("tag") returns 2.
        int Field(string field)
        {
            var index = fields.IndexOf(field);
            if (index < 0)
            {
                index = fields.Count;
                fields.Add(field);
            }
            return index;
        }

        if (puts != null)
        {
            foreach (var document in puts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Without storedTimes, a put with no holders and no tokens is treated as a delete
                // of that uid.
                var deleted = storedTimes == null && document.Holders.Length == 0 && document.Tokens.Length == 0;
                // Repeated uids inside one batch reuse the id already assigned, stored documents
                // keep theirs, and only new uids take nextDoc. The checked increment throws on int
                // overflow instead of wrapping.
                var id = writes.TryGetValue(document.Id, out var pending) ? pending.Id : old.TryGetValue(document.Id, out var stored) ? stored.Id : checked(nextDoc++);
                // The API document is rebuilt with cloned holder arrays before conversion, so the
                // entity does not share the caller's Holders arrays.
                var entity = storedTimes != null ? StoredEntity(document) : PatchHelper.ConvertApiDocumentToDocumentEntity(new Document
                {
                    Id = document.Id,
                    Holders = (Guid[])document.Holders.Clone(),
                    Tokens = document.Tokens.Select(t => new Token
                    {
                        TokenName = t.TokenName,
                        ValueId = t.ValueId,
                        Holders = (Guid[])t.Holders.Clone(),
                        StringValue = t.StringValue,
                        NumberValue = t.NumberValue,
                        DecimalValue = t.DecimalValue,
                        DateTimeValue = t.DateTimeValue,
                        GuidValue = t.GuidValue,
                        TextValue = t.TextValue,
                        Terms = t.Terms
                    }).ToArray()
                });
                var newTokens = new List<(int, long, Guid[])>();
                foreach (var token in entity.Tokens)
                {
                    var field = Field(token.Name);
                    tokens[(field, token.ValueId)] = token;
                    // Each new token reference records its field, value id and the token's ACL
                    // holders. Bindings are built from these after token and holder ids are
                    // resolved.
                    newTokens.Add((field, token.ValueId, TokenAcl(token.Holders)));
                }
                // A put has no Kept bindings: the document's bindings are replaced entirely by its
                // new tokens.
                writes[document.Id] = new WriteDocument(id, document.Id, DocumentAcl(entity.Holders), newTokens, none, deleted);
            }
        }
        if (patches != null)
        {
            foreach (var patch in patches)
            {
                // A patch builds on an earlier write of the same uid in this batch, otherwise on
                // the stored document with its full bindings, otherwise on a fresh empty document
                // with a newly allocated id.
                if (!writes.TryGetValue(patch.Id, out var current))
                {
                    current = old.TryGetValue(patch.Id, out var stored)
                        ? new WriteDocument(stored.Id, stored.Uid, stored.Holders, new List<(int, long, Guid[])>(), stored.Bindings, false)
                        : new WriteDocument(checked(nextDoc++), patch.Id, Array.Empty<Guid>(), new List<(int, long, Guid[])>(), Array.Empty<TokenBinding>(), false);
                }
                // Holder set: a full replacement or the current holders, then additions, then
                // removals, deduplicated and sorted. For example, current [a,b] with added [c] and
                // removed [a] gives [b,c].
                var holders = (patch.Holders != null ? DocumentAcl(patch.Holders) : current.Holders)
                    .Concat(patch.AddedHolders ?? Array.Empty<Guid>())
                    .Except(patch.RemovedHolders ?? Array.Empty<Guid>())
                    .Distinct()
                    .Order()
                    .ToArray();
                // Every field named by a token patch is replaced as a whole. Field also registers
                // names the index has not seen before.
                var replaced = (patch.Tokens ?? Array.Empty<TokenPatch>()).Select(t => Field(t.Name)).ToHashSet();
                // Retained stored bindings and earlier new tokens of the replaced fields are
                // dropped, so a field keeps only what this patch supplies.
                var kept = current.Kept.Where(b => !replaced.Contains(b.Field)).ToArray();
                var newTokens = current.NewTokens.Where(b => !replaced.Contains(b.Item1)).ToList();
                foreach (var tokenPatch in patch.Tokens ?? Array.Empty<TokenPatch>())
                {
                    // Each token patch is converted by wrapping it in a one-token document, and
                    // the single resulting token is taken.
                    var token = PatchHelper.ConvertApiDocumentToDocumentEntity(new Document
                    {
                        Id = patch.Id,
                        Holders = Array.Empty<Guid>(),
                        Tokens =
                        [
                            new Token
                            {
                                TokenName = tokenPatch.Name,
                                ValueId = tokenPatch.ValueId,
                                Holders = (Guid[])tokenPatch.Holders.Clone(),
                                StringValue = tokenPatch.String,
                                NumberValue = tokenPatch.Number,
                                DecimalValue = tokenPatch.Decimal,
                                DateTimeValue = tokenPatch.DateTime,
                                GuidValue = tokenPatch.Guid,
                                Terms = tokenPatch.Terms,
                                TextValue = tokenPatch.Text
                            }
                        ]
                    }).Tokens.Single();
                    // Text is copied from the patch onto the converted token after conversion.
                    token.Text = tokenPatch.Text;
                    var field = Field(token.Name);
                    tokens[(field, token.ValueId)] = token;
                    newTokens.Add((field, token.ValueId, TokenAcl(token.Holders)));
                }
                writes[patch.Id] = new WriteDocument(current.Id, patch.Id, holders, newTokens, kept, false);
            }
        }
        if (deletes != null)
        {
            foreach (var uid in deletes)
            {
                // Deletes of uids with no stored row produce no write at all.
                if (old.TryGetValue(uid, out var stored))
                {
                    writes[uid] = new WriteDocument(stored.Id, uid, Array.Empty<Guid>(), new List<(int, long, Guid[])>(), none, true);
                }
            }
        }
        // When nothing resolves to a write, the transaction commits empty and the index head is
        // left unchanged.
        if (writes.Count == 0)
        {
            await transaction.CommitAsync(cancellationToken);
            return;
        }
        var tokenIds = new Dictionary<(int, long), int>();
        var termDeletes = new List<int>();
        var termWrites = new List<int>();
        // Looks up the existing ids of every (field, value id) the batch touches. When a token's
        // stored terms differ from the new terms, its term rows are deleted and rewritten; a null
        // new terms array is compared as empty.
        if (tokens.Count != 0)
        {
            await using var command = this.Command(connection, transaction, "select t.field,t.value_id,t.id,t.terms from search_engine_blob.tokens t join unnest(@fields,@values) p(field,value) on t.field=p.field and t.value_id=p.value where t.index_id=@i",
                ("fields", tokens.Keys.Select(t => t.Item1).ToArray()), ("values", tokens.Keys.Select(t => t.Item2).ToArray()), ("i", head.Id));
            await using var read = await command.ExecuteReaderAsync(cancellationToken);
            while (await read.ReadAsync(cancellationToken))
            {
                var key = (read.GetInt32(0), read.GetInt64(1));
                var id = read.GetInt32(2);
                tokenIds[key] = id;
                if (!read.GetFieldValue<string[]>(3).AsSpan().SequenceEqual(tokens[key].Terms ?? Array.Empty<string>()))
                {
                    termDeletes.Add(id);
                    termWrites.Add(id);
                }
            }
        }
        // Maps every token-level holder guid in the batch to the key that HolderSet stores.
        // Bindings are built from these keys below.
        var holderIds = await this.ResolveHolders(connection, transaction, head.Id, writes.Values.SelectMany(d => d.NewTokens.SelectMany(t => t.Item3)), cancellationToken);
        var nextToken = head.NextToken;
        // Tokens not found in the table take new ids from the head's token counter. Only those
        // with at least one term need term rows.
        foreach (var key in tokens.Keys)
        {
            if (!tokenIds.ContainsKey(key))
            {
                tokenIds[key] = checked(nextToken++);
                var terms = tokens[key].Terms;
                if (terms != null && terms.Length > 0)
                {
                    termWrites.Add(tokenIds[key]);
                }
            }
        }
        // Staging tables for this transaction only; `on commit drop` removes them at commit or
        // rollback.
        const string Tokens = """
create temp table pgblob_write_tokens(index_id bigint,id integer,field integer,value_id bigint,
    string_value text,number_value bigint,decimal_value numeric,date_value text,guid_value uuid,text_value text,terms text[],number_lexemes text[]) on commit drop;
create temp table pgblob_write_docs(id int,uid uuid,updated timestamp,holders uuid[],bindings bytea,deleted bool,estimated_bytes bigint,pending_bindings bytea,has_parts boolean) on commit drop;
create temp table pgblob_write_parts(id int,field int,part int,payload bytea) on commit drop;
""";
        await using (var command = this.Command(connection, transaction, Tokens)) await command.ExecuteNonQueryAsync(cancellationToken);
        Interlocked.Increment(ref this._sql);
        // Binary COPY needs values written in exactly the listed column order and types. Each row
        // carries the index id, the resolved token id and the (field, value id) key.
        await using (var importer = await connection.BeginBinaryImportAsync("COPY pgblob_write_tokens(index_id,id,field,value_id,string_value,number_value,decimal_value,date_value,guid_value,text_value,terms,number_lexemes) FROM STDIN (FORMAT BINARY)", cancellationToken))
        {
            foreach (var (id, token) in tokens)
            {
                await importer.StartRowAsync(cancellationToken);
                await importer.WriteAsync(head.Id, NpgsqlTypes.NpgsqlDbType.Bigint, cancellationToken);
                await importer.WriteAsync(tokenIds[id], NpgsqlTypes.NpgsqlDbType.Integer, cancellationToken);
                await importer.WriteAsync(id.Item1, NpgsqlTypes.NpgsqlDbType.Integer, cancellationToken);
                await importer.WriteAsync(id.Item2, NpgsqlTypes.NpgsqlDbType.Bigint, cancellationToken);
                await WriteNullableAsync(importer, token.String, NpgsqlTypes.NpgsqlDbType.Text, cancellationToken);
                await WriteNullableAsync(importer, token.Int, NpgsqlTypes.NpgsqlDbType.Bigint, cancellationToken);
                await WriteNullableAsync(importer, token.Money, NpgsqlTypes.NpgsqlDbType.Numeric, cancellationToken);
                // Dates travel as text with microsecond precision and the invariant culture, and
                // the final SQL casts them back to timestamp.
                await WriteNullableAsync(importer, token.DateTime?.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff", System.Globalization.CultureInfo.InvariantCulture), NpgsqlTypes.NpgsqlDbType.Text, cancellationToken);
                await WriteNullableAsync(importer, token.Guid, NpgsqlTypes.NpgsqlDbType.Uuid, cancellationToken);
                await WriteNullableAsync(importer, token.Text, NpgsqlTypes.NpgsqlDbType.Text, cancellationToken);
                await importer.WriteAsync(token.Terms ?? [], NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Text, cancellationToken);
                string[] extracted;
                try
                {
                    // Number lexemes from the token text are extracted within the workspace left
                    // over after `estimated`. A capacity failure is re-raised as a workspace
                    // capacity error, which rolls the batch back.
                    extracted = DocumentNumberSearch.Extract(token.Text, this._options.WriteWorkspaceBytes - estimated);
                }
                catch (NumberSearchCapacityException)
                {
                    throw new PgBlobCapacityException("Number lexemes exceed the write workspace.", PgBlobCapacityReason.Workspace);
                }
                await importer.WriteAsync(extracted, NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Text, cancellationToken);
            }
            _ = await importer.CompleteAsync(cancellationToken);
        }
        Interlocked.Increment(ref this._sql);
        // Collects (internal id, field, part number, encoded payload) for documents whose bindings
        // are split into parts.
        var docs = new List<(int, int, int, byte[])>();
        await using (var importer = await connection.BeginBinaryImportAsync("COPY pgblob_write_docs FROM STDIN (FORMAT BINARY)", cancellationToken))
        {
            foreach (var item in writes.Values)
            {
                var kept = item.Kept;
                // Final bindings are the kept stored bindings plus one binding per distinct
                // (field, value id) among the new tokens. The holder guids of duplicate references
                // are unioned, mapped to their resolved keys and sorted.
                var bindings = kept.Concat(item.NewTokens.GroupBy(t => (t.Item1, t.Item2)).Select(g => new TokenBinding(
                    g.Key.Item1,
                    tokenIds[g.Key],
                    new HolderSet(g.SelectMany(t => t.Item3).Distinct().Select(holder => holderIds[holder]).Order().ToArray())))).ToArray();
                // A deleted document queues an empty pending binding set, so its index entries are
                // removed when pending work is flushed.
                var pending = item.Deleted ? Array.Empty<TokenBinding>() : bindings;
                var encoded = BlobCodec.EncodeBindings(pending);
                // A document is split when its decoded size exceeds TargetDocumentBytes. Splitting
                // is done per field, SplitBindings cuts each field into chunks, and the chunks are
                // numbered from 0.
                var partitioned = !item.Deleted && BlobCodec.PayloadLength(encoded, this._options.MaximumBlobBytes) > this._options.TargetDocumentBytes;
                if (partitioned)
                {
                    foreach (var group in bindings.GroupBy(b => b.Field))
                    {
                        var part = 0;
                        foreach (var chunk in this.SplitBindings(group))
                        {
                            docs.Add((item.Id, group.Key, part++, BlobCodec.EncodeBindings(chunk)));
                        }
                    }
                }
                // The full encoding is still written to pending_bindings even when partitioned, so
                // it must fit MaximumBlobBytes either way.
                if (encoded.Length > this._options.MaximumBlobBytes)
                {
                    throw new PgBlobCapacityException("Document exceeds MaximumBlobBytes.", PgBlobCapacityReason.Workspace);
                }
                Interlocked.Add(ref this._written, encoded.Length);
                await importer.StartRowAsync(cancellationToken);
                await importer.WriteAsync(item.Id, NpgsqlTypes.NpgsqlDbType.Integer, cancellationToken);
                await importer.WriteAsync(item.Uid, NpgsqlTypes.NpgsqlDbType.Uuid, cancellationToken);
                // The stored time for this uid is used when storedTimes has one; otherwise the
                // batch's database clock value is used.
                await importer.WriteAsync(storedTimes?.GetValueOrDefault(item.Uid, start) ?? start, NpgsqlTypes.NpgsqlDbType.Timestamp, cancellationToken);
                await importer.WriteAsync(item.Holders, NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Uuid, cancellationToken);
                // A partitioned document stores an empty encoding in its row, and its bindings
                // live only in the parts table.
                await importer.WriteAsync(partitioned ? BlobCodec.EncodeBindings([]) : encoded, NpgsqlTypes.NpgsqlDbType.Bytea, cancellationToken);
                await importer.WriteAsync(item.Deleted, NpgsqlTypes.NpgsqlDbType.Boolean, cancellationToken);
                // The estimated_bytes column uses the same payload + 6 × decoded length formula as
                // the workspace checks.
                await importer.WriteAsync(encoded.Length + BlobCodec.PayloadLength(encoded, this._options.MaximumBlobBytes) * 6L, NpgsqlTypes.NpgsqlDbType.Bigint, cancellationToken);
                await importer.WriteAsync(encoded, NpgsqlTypes.NpgsqlDbType.Bytea, cancellationToken);
                await importer.WriteAsync(partitioned, NpgsqlTypes.NpgsqlDbType.Boolean, cancellationToken);
            }
            _ = await importer.CompleteAsync(cancellationToken);
        }
        Interlocked.Increment(ref this._sql);
        await using (var importer = await connection.BeginBinaryImportAsync("COPY pgblob_write_parts FROM STDIN (FORMAT BINARY)", cancellationToken))
        {
            foreach (var part in docs)
            {
                await importer.StartRowAsync(cancellationToken);
                await importer.WriteAsync(part.Item1, NpgsqlTypes.NpgsqlDbType.Integer, cancellationToken);
                await importer.WriteAsync(part.Item2, NpgsqlTypes.NpgsqlDbType.Integer, cancellationToken);
                await importer.WriteAsync(part.Item3, NpgsqlTypes.NpgsqlDbType.Integer, cancellationToken);
                await importer.WriteAsync(part.Item4, NpgsqlTypes.NpgsqlDbType.Bytea, cancellationToken);
                Interlocked.Add(ref this._written, part.Item4.LongLength);
            }
            _ = await importer.CompleteAsync(cancellationToken);
        }
        // Projected pending total: the index's existing pending bytes for documents outside this
        // batch plus the new estimates. Rows this batch will overwrite are therefore not counted
        // twice.
        const string PendingBudget = """
select (select coalesce(sum(estimated_bytes),0) from search_engine_blob.pending where index_id=@i and id not in (select id from pgblob_write_docs))+(select coalesce(sum(estimated_bytes),0) from pgblob_write_docs)
""";
        await using (var command = this.Command(connection, transaction, PendingBudget,("i", head.Id)))
        {
            if (Convert.ToDecimal(await command.ExecuteScalarAsync(cancellationToken)) > this._options.MaxPendingEstimatedBytes)
            {
                throw new PgBlobCapacityException("Pending changes reached their byte limit; flush maintenance must catch up before accepting this batch.", PgBlobCapacityReason.PendingChanges);
            }
        }
        // Statement order matters. The access_pending and visibility_changes inserts compare the
        // staged holders against the current documents rows, so they must run before documents is
        // overwritten. The tokens upsert updates only rows whose values changed or whose
        // text_search_version is below 1, and it bumps the revision of each field it actually
        // changed. Term rows are deleted before they are reinserted. A document's parts are always
        // removed and then rebuilt from the staging table. Visibility changes older than the floor
        // are pruned before the index head is advanced.
        const string Sql = """
insert into search_engine_blob.access_pending(index_id,id,old_holders,holders,estimated_bytes)
select @i,s.id,coalesce(d.holders,'{}'::uuid[]),case when s.deleted then '{}'::uuid[] else s.holders end,
  128::bigint+(coalesce(cardinality(d.holders),0)+case when s.deleted then 0 else cardinality(s.holders) end)*16::bigint
from pgblob_write_docs s left join search_engine_blob.documents d on d.index_id=@i and d.id=s.id
where @access and s.uid<>'00000000-0000-0000-0000-000000000000'::uuid and (s.deleted or d.id is null or d.holders is distinct from s.holders)
on conflict(index_id,id) do update set holders=excluded.holders,
  estimated_bytes=128::bigint+(cardinality(access_pending.old_holders)+cardinality(excluded.holders))*16::bigint;
insert into search_engine_blob.visibility_changes(index_id,id,revision,acl_revision,holders)
select @i,s.id,@revision,case when s.deleted or d.id is null or d.holders is distinct from s.holders then @revision else 0 end,
  case when s.deleted then '{}'::uuid[] else s.holders end
from pgblob_write_docs s left join search_engine_blob.documents d on d.index_id=@i and d.id=s.id
on conflict(index_id,id) do update set revision=excluded.revision,acl_revision=greatest(visibility_changes.acl_revision,excluded.acl_revision),holders=excluded.holders;
with changed as (
insert into search_engine_blob.tokens(index_id,id,field,value_id,string_value,number_value,decimal_value,date_value,guid_value,text_value,terms,text_search,text_search_version)
select index_id,id,field,value_id,string_value,number_value,decimal_value,date_value::timestamp,guid_value,text_value,terms,
  to_tsvector('russian',coalesce(text_value,'')) || array_to_tsvector(number_lexemes),1 from pgblob_write_tokens
on conflict(index_id,id) do update set string_value=excluded.string_value, number_value=excluded.number_value,
  decimal_value=excluded.decimal_value,date_value=excluded.date_value,guid_value=excluded.guid_value,text_value=excluded.text_value,terms=excluded.terms,
  text_search=excluded.text_search,text_search_version=1
where (tokens.string_value,tokens.number_value,tokens.decimal_value,tokens.date_value,tokens.guid_value,tokens.text_value,tokens.terms)
  is distinct from (excluded.string_value,excluded.number_value,excluded.decimal_value,excluded.date_value,excluded.guid_value,excluded.text_value,excluded.terms) or tokens.text_search_version<1
returning field)
insert into search_engine_blob.field_revisions(index_id,field,revision) select @i,field,@revision from changed group by field
on conflict(index_id,field) do update set revision=excluded.revision;
delete from search_engine_blob.terms where index_id=@i and token=any(@termDeletes);
insert into search_engine_blob.terms(index_id,field,term,token)
select distinct @i,s.field,term,s.id from pgblob_write_tokens s cross join lateral unnest(s.terms) term
where s.id=any(@termWrites)
on conflict do nothing;
delete from search_engine_blob.documents d using pgblob_write_docs s where d.index_id=@i and d.id=s.id and s.deleted;
insert into search_engine_blob.documents(index_id,id,uid,updated,holders,bindings,has_parts) select @i,id,uid,updated,holders,bindings,has_parts from pgblob_write_docs where not deleted
on conflict(index_id,id) do update set updated=excluded.updated,holders=excluded.holders,bindings=excluded.bindings,has_parts=excluded.has_parts;
delete from search_engine_blob.document_parts p using pgblob_write_docs d where p.index_id=@i and p.id=d.id;
insert into search_engine_blob.document_parts select @i,id,field,part,payload from pgblob_write_parts;
insert into search_engine_blob.pending(index_id,id,bindings,estimated_bytes) select @i,id,pending_bindings,estimated_bytes from pgblob_write_docs
on conflict(index_id,id) do update set bindings=excluded.bindings,estimated_bytes=excluded.estimated_bytes;
delete from search_engine_blob.visibility_changes where index_id=@i and revision<@floor;
update search_engine_blob.indexes set fields=@fields,next_doc=@doc,next_token=@token,revision=@revision,visibility_floor=@floor,
  acl_revision=case when exists(select 1 from search_engine_blob.visibility_changes where index_id=@i and acl_revision=@revision) then @revision else acl_revision end where id=@i;
""";
        // The revision advances by the number of input uids. The floor keeps at most the last
        // 10,000 revisions of visibility changes. For example, with revision 50,000 and 200 uids,
        // the new revision is 50,200 and the floor is max(old floor, 40,200).
        await using (var command = this.Command(connection, transaction, Sql,
            ("i", head.Id), ("fields", fields.ToArray()), ("doc", nextDoc), ("token", nextToken), ("revision", head.Revision + uids.Length),
            ("floor", Math.Max(head.VisibilityFloor, head.Revision + uids.Length - 10000L)),
            ("termDeletes", termDeletes.ToArray()), ("termWrites", termWrites.ToArray()), ("access", head.AccessReady)))
        {
            _ = await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // The ACL budget is checked after the inserts have run. Throwing here, before CommitAsync,
        // leaves the transaction uncommitted, and disposing it rolls back the whole batch.
        const string AccessBudget = """
select coalesce(sum(estimated_bytes),0) from search_engine_blob.access_pending where index_id=@i
""";
        await using (var command = this.Command(connection, transaction, AccessBudget, ("i", head.Id)))
        {
            if (Convert.ToDecimal(await command.ExecuteScalarAsync(cancellationToken)) > this._options.MaxPendingEstimatedBytes)
            {
                throw new PgBlobCapacityException("Pending ACL changes reached their byte limit.", PgBlobCapacityReason.PendingChanges);
            }
        }
        // Test hook invoked just before commit. A throw from it aborts the batch like any other
        // failure.
        this._options.FaultPoint?.Invoke("write-before-commit");
        await transaction.CommitAsync(cancellationToken);
        // Records the normalised index name in _active once the commit has succeeded.
        this._active[Name(name)] = 0;
        if (this._options.CollectStatistics)
        {
            // Each counter gains the number of written documents only for the operation kind that
            // was passed in.
            Interlocked.Add(ref this._committedPuts, puts == null ? 0 : writes.Count);
            Interlocked.Add(ref this._committedPatches, patches == null ? 0 : writes.Count);
            Interlocked.Add(ref this._committedDeletes, deletes == null ? 0 : writes.Count);
        }
        this._options.FaultPoint?.Invoke("write-after-commit");
        Interlocked.Add(ref this._changesSinceAnalyze, writes.Count);
        // After commit, checks whether the index's pending document count or estimated bytes, or
        // its pending ACL bytes, has reached a flush threshold. If so, it flushes immediately.
        // This query runs without a transaction.
        try
        {
            await using var command = this.Command(connection, null, "select count(*)>=@count or coalesce(sum(estimated_bytes),0)>=@bytes or (select coalesce(sum(estimated_bytes),0)>=@bytes from search_engine_blob.access_pending where index_id=@i) from search_engine_blob.pending where index_id=@i",
            ("i", head.Id), ("count", this._options.FlushDocuments), ("bytes", this._options.FlushEstimatedBytes));
            if (Convert.ToBoolean(await command.ExecuteScalarAsync(cancellationToken)))
            {
                await this.FlushAsync(name, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            // The batch is already committed; only the foreground flush is deferred.
            this._failedFlush[Name(name)] = 0;
            // Exceptions thrown by the log callback are swallowed, so a logging failure cannot
            // surface as a failed write after the commit.
            try
            {
                this._options.Log?.Invoke($"PgBlob write committed; deferred flush for {name}: {ex.Message}");
            }
            catch
            {
            }
        }
    }
}
