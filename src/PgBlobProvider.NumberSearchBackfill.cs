/*
 * Backfills number-search lexemes for the text tokens of one index, one batch per loop pass. Each
 * pass opens its own connection and transaction and reads up to batchSize tokens with
 * text_search_version below 1, in id order. Rows are kept only while their estimated size fits
 * half of the write workspace. Their number parts are bulk-copied into a temp table, then
 * text_search is rebuilt, the version is set to 1, field and index revisions move to
 * head.Revision+1, and the pass commits. The loop ends when a pass finds no pending rows,
 * returning the total committed.
 */
using Npgsql;
using NpgsqlTypes;
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.Internals;
#pragma warning disable CA2100,CA2215
namespace Cyriren.SearchEngine.PgBlob;
public sealed partial class PgBlobProvider:ISearchEngine,IAsyncDisposable{
async Task<long> BackfillNumberSearchCore(string indexName,int batchSize,CancellationToken cancellationToken){
if(batchSize<1||batchSize>4096)throw new ArgumentOutOfRangeException(nameof(batchSize));
RequireWritable();await EnsureSchema(cancellationToken);long processed=0;
while(true){cancellationToken.ThrowIfCancellationRequested();await using NpgsqlConnection cx=await _source.OpenConnectionAsync(cancellationToken);await using NpgsqlTransaction tx=await cx.BeginTransactionAsync(cancellationToken);
IndexHead head=await Head(cx,tx,indexName,true,cancellationToken)??throw new ArgumentException("Index does not exist.");
List<(int Doc,int Field,string[] Parts)> rows=[];long partsBytes=0;
await using(NpgsqlCommand read=Command(cx,tx,"select id,field,text_value from search_engine_blob.tokens\nwhere index_id=@i and text_value is not null and text_search_version<1 order by id limit @take",("i",head.Id),("take",batchSize))){
await using NpgsqlDataReader reader=await read.ExecuteReaderAsync(cancellationToken);
while(await reader.ReadAsync(cancellationToken)){string text=reader.GetString(2);
// Text costs two bytes per char, so a single text that cannot fit half the workspace alone throws
// instead of looping forever. With a workspace of 1,000,000, any text over 250,000 chars fails.
if(text.Length*2L>_options.WriteWorkspaceBytes/2)throw new PgBlobCapacityException("Text exceeds number-search maintenance workspace.",PgBlobCapacityReason.Workspace);
string[] parts;
// Extract gets only the budget left after earlier rows and this text. If the budget runs out once
// a row is already held, the batch stops here, and later rows stay below version 1 for the next
// pass.
try{parts=DocumentNumberSearch.Extract(text,_options.WriteWorkspaceBytes/2-partsBytes-(long)text.Length*2);}catch(NumberSearchCapacityException) when(rows.Count>0){break;}
catch(NumberSearchCapacityException){throw new PgBlobCapacityException("Number lexemes exceed maintenance workspace.",PgBlobCapacityReason.Workspace);}
// Estimate is 128 per row, plus 48 per part and 2 per char. For the parts "12" and "345" that is
// 128+52+54=234.
long bytes=128+parts.Sum(static p=>48+(long)p.Length*2);if(bytes+(long)text.Length*2>_options.WriteWorkspaceBytes/2)throw new PgBlobCapacityException("Number lexemes exceed maintenance workspace.",PgBlobCapacityReason.Workspace);
// The first row is always kept because it was checked alone above. Later rows end the batch once
// the running total would pass the limit.
if(rows.Count>0&&partsBytes+bytes+(long)text.Length*2>_options.WriteWorkspaceBytes/2)break;
rows.Add((reader.GetInt32(0),reader.GetInt32(1),parts));partsBytes+=bytes;}}
// Ending only on an empty read keeps a pass that finds nothing from leaving work behind.
if(rows.Count==0){await tx.CommitAsync(cancellationToken);return processed;}
// The table drops with the transaction, so each pass can create it again.
await using(NpgsqlCommand create=Command(cx,tx,"create temp table pgblob_number_parts(id int,parts text[]) on commit drop"))await create.ExecuteNonQueryAsync(cancellationToken);
Interlocked.Increment(ref _sql);
await using(NpgsqlBinaryImporter copy=await cx.BeginBinaryImportAsync("copy pgblob_number_parts from stdin(format binary)",cancellationToken)){
foreach((int documentId,int field,string[] parts) in rows){await copy.StartRowAsync(cancellationToken);await copy.WriteAsync(documentId,NpgsqlDbType.Integer,cancellationToken);await copy.WriteAsync(parts,NpgsqlDbType.Array|NpgsqlDbType.Text,cancellationToken);}await copy.CompleteAsync(cancellationToken);}
// The field is not copied. Distinct fields are passed here instead, so each touched field gets the
// new revision.
await using(NpgsqlCommand update=Command(cx,tx,"update search_engine_blob.tokens t set text_search=to_tsvector('russian',coalesce(t.text_value,'')) || array_to_tsvector(p.parts),text_search_version=1\nfrom pgblob_number_parts p where t.index_id=@i and t.id=p.id;\ninsert into search_engine_blob.field_revisions(index_id,field,revision) select @i,f,@revision from unnest(@fields) f\non conflict(index_id,field) do update set revision=excluded.revision;\nupdate search_engine_blob.indexes set revision=@revision where id=@i;",("i",head.Id),("revision",head.Revision+1),("fields",rows.Select(static r=>r.Field).Distinct().ToArray()))){
// processed grows only after commit, so the result never counts rolled-back rows.
await update.ExecuteNonQueryAsync(cancellationToken);}await tx.CommitAsync(cancellationToken);processed+=rows.Count;_options.FaultPoint?.Invoke("number-search-batch-committed");
}}
}
