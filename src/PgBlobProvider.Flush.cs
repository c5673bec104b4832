/*
 * Moves a bounded batch of pending documents for one index into per-field, per-partition blocks
 * within one transaction. Pending rows are read in id order until their estimated cost nears the
 * workspace budget, then grouped by partition. For each field, existing blocks holding a flushed
 * document are rewritten under new chunk numbers only when a row differs. Unmatched bindings
 * become new blocks, and the pending rows are deleted in the same commit.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Npgsql;
using Cyriren.SearchEngine;
using Cyriren.SearchEngine.Api;
namespace Cyriren.SearchEngine.PgBlob;
public sealed partial class PgBlobProvider:ISearchEngine,IAsyncDisposable{
/// <summary>
/// If Head returns null, the method returns without committing, so nothing changes.
/// </summary>
async ValueTask Flush(string indexName,CancellationToken ct){await EnsureSchema(ct);await using var cn=await _source.OpenConnectionAsync(ct);await using var tx=await cn.BeginTransactionAsync(ct);var h=await Head(cn,tx,indexName,true,ct);if(h==null)return;
var buffer=new Dictionary<int,TokenBinding[]>();long pending=0;
// Each row costs its compressed size plus six times its decoded payload length.
await using(var cmd=Command(cn,tx,"select id,bindings from search_engine_blob.pending where index_id=@i order by id limit @limit",("i",h.Id),("limit",Math.Max(_options.FlushDocuments,_options.WriteBatchDocuments)))){await using var r=await cmd.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct)){var compressed=r.GetFieldValue<byte[]>(1);long add=compressed.Length+BlobCodec.PayloadLength(compressed,_options.MaximumBlobBytes)*6L;
// The first row is always taken. Later rows stop at half the workspace: with 1000 bytes, a row of
// 100 compressed and 50 payload bytes costs 400, and a next row costing 200 reaches 600, over 500,
// so reading stops.
if(buffer.Count>0&&pending+add>_options.WriteWorkspaceBytes/2)break;pending+=add;if(pending>_options.WriteWorkspaceBytes)throw new PgBlobCapacityException("One pending document exceeds WriteWorkspaceBytes.",PgBlobCapacityReason.Workspace);
buffer.Add(r.GetInt32(0),BlobCodec.DecodeBindings(compressed,_options.MaximumBlobBytes));}}
if(buffer.Count==0){await tx.CommitAsync(ct);return;}
foreach(var part in buffer.GroupBy(p=>BucketOf(p.Key,h.PartitionSize))){var replaced=part.Select(p=>p.Key).ToHashSet();var existing=new List<(int Field,int Chunk,int Min,int Max)>();
await using(var cmd=Command(cn,tx,"select field,chunk,min_doc,max_doc from search_engine_blob.blocks where index_id=@i and partition=@p order by field,chunk",("i",h.Id),("p",part.Key)))await using(var r=await cmd.ExecuteReaderAsync(ct))while(await r.ReadAsync(ct))existing.Add((r.GetInt32(0),r.GetInt32(1),r.GetInt32(2),r.GetInt32(3)));
// memory maps each (document, token) of this field to its holders. Entries left after the block
// pass become new blocks.
foreach(var field in part.SelectMany(p=>p.Value.Select(b=>b.Field)).Concat(existing.Select(a=>a.Field)).Distinct()){var memory=part.SelectMany(x=>x.Value.Where(b=>b.Field==field).Select(b=>((Doc:x.Key,b.Token),b.Holders))).ToDictionary(x=>x.Item1,x=>x.Item2);
if(pending+memory.Count*80L>_options.WriteWorkspaceBytes)throw new PgBlobCapacityException("Flush field exceeds WriteWorkspaceBytes.",PgBlobCapacityReason.Workspace);
// New chunks are numbered after the current maximum, so they never collide with a chunk being
// replaced.
var ids=existing.Where(a=>a.Field==field).Select(a=>a.Chunk).ToArray();int next=ids.Length==0?0:checked(ids.Max()+1);
foreach(var chunk in existing.Where(a=>a.Field==field).Select(a=>a.Chunk)){byte[] bytes;await using(var cmd=Command(cn,tx,"select payload from search_engine_blob.blocks where index_id=@i and field=@f and partition=@p and chunk=@chunk",("i",h.Id),("f",field),("p",part.Key),("chunk",chunk)))bytes=(byte[])await cmd.ExecuteScalarAsync(ct);
if(pending+memory.Count*80L+bytes.Length+BlobCodec.PayloadLength(bytes,_options.MaximumBlobBytes)*10L>_options.WriteWorkspaceBytes)throw new PgBlobCapacityException("A legacy block exceeds the flush workspace; increase the budget for its first rewrite.",PgBlobCapacityReason.Workspace);
var decoded=BlobCodec.DecodeBlock(bytes,_options.MaximumBlobBytes);
if(!decoded.Rows.Any(p=>replaced.Contains(p.Document)))continue;var rows=new List<(int Token,int Doc,HolderSet Access)>();bool rewrite=false;
foreach(var old in decoded.Rows){var access=decoded.Access[old.Access];if(!replaced.Contains(old.Document)){rows.Add((old.Token,old.Document,access));continue;}
// A replaced document's row survives only if the new bindings carry the same token with equal
// holders, and the match leaves memory so it is not written twice. Any other row is dropped and
// forces a rewrite.
if(memory.TryGetValue((old.Document,old.Token),out var stored)&&stored.Equals(access)){memory.Remove((old.Document,old.Token));rows.Add((old.Token,old.Document,access));}else rewrite=true;}
// Rewritten rows are saved as new chunks before the old chunk is deleted.
if(!rewrite)continue;foreach(var replacement in SplitBlocks(rows))await SaveBlock(cn,tx,h,field,part.Key,next++,replacement,ct);
await using var del=Command(cn,tx,"delete from search_engine_blob.blocks where index_id=@i and field=@f and partition=@p and chunk=@chunk",("i",h.Id),("f",field),("p",part.Key),("chunk",chunk));await del.ExecuteNonQueryAsync(ct);}
foreach(var replacement in SplitBlocks(memory.Select(x=>(x.Key.Token,x.Key.Doc,x.Value))))await SaveBlock(cn,tx,h,field,part.Key,next++,replacement,ct);}}
// The generation is bumped together with the pending deletion.
await using(var cmd=Command(cn,tx,"delete from search_engine_blob.pending where index_id=@i and id=any(@ids); update search_engine_blob.indexes set generation=generation+1 where id=@i",("i",h.Id),("ids",buffer.Keys.ToArray())))await cmd.ExecuteNonQueryAsync(ct);
_options.FaultPoint?.Invoke("flush-before-commit");await tx.CommitAsync(ct);Interlocked.Increment(ref _flushes);}}
