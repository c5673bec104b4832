/*
 * Holds the per-request read state of the provider. ReadSession carries the connection,
 * transaction, index head and a memory budget. BlockAccess caches access decisions for one posting
 * block and charges that cache to the session's budget. A session built with a budget owner
 * forwards every reservation to that owner and also keeps a local tally, so Complete can return
 * exactly what it took; its counters roll up to the root through MetricsOwner. BlockAccess must be
 * disposed to return its reservations.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;
using Cyriren.SearchEngine.Api;

namespace Cyriren.SearchEngine.PgBlob
{
    public sealed partial class PgBlobProvider : ISearchEngine, IAsyncDisposable
    {
        private sealed record AccessAddress(Guid Holder, int Partition, long Version);

        private sealed class AccessDelta
        {
            public List<int> Removed { get; } = new();
            public List<int> Added { get; } = new();
        }

        /// <summary>
        /// Remembers the Allowed result for each access class index of a block. It starts with a
        /// 64-byte reservation for itself; every later growth is reserved before it happens and
        /// added to _bytes, so Dispose can return the whole amount.
        /// </summary>
        private sealed class BlockAccess : IDisposable
        {
            private readonly ReadSession _session;
            private readonly ReadSession _metrics;
            private readonly HolderSet[] _classes;
            private readonly HashSet<Guid> _profile;
            private Dictionary<int, bool>? _sparse;
            private byte[]? _dense;
            private long _bytes;

            public BlockAccess(ReadSession session, PostingBlock block, HashSet<Guid> profile)
            {
                _session = session; _metrics = session.MetricsOwner; _classes = block.Access; _profile = profile;
                session.Reserve(64); _bytes = 64; _metrics.BlockAclClasses += _classes.Length;
            }
            public bool Check(int index)
            {
                // The dense cache uses 0 for not yet evaluated, 1 for denied and 2 for allowed, so
                // any nonzero byte is a hit.
                if (_dense is not null && _dense[index] != 0) { _metrics.BlockAclCacheHits++; return _dense[index] == 2; }
                if (_sparse is not null && _sparse.TryGetValue(index, out var cached)) { _metrics.BlockAclCacheHits++; return cached; }
                _metrics.BlockAclEvaluations++;
                var allowed = Allowed(_classes[index], _profile, _session);
                // Switches to the dense array when the block has at most 128 classes, or once the
                // sparse map's estimate of 48 bytes per entry reaches the array length. For
                // example, with 1000 classes, 21 cached entries give 1008 >= 1000, so the next
                // miss converts.
                if (_dense is null && (_classes.Length <= 128 || (_sparse?.Count ?? 0) * 48L >= _classes.Length))
                {
                    // The array is reserved before it is allocated, so a workspace overflow throws
                    // before the memory is used.
                    var extra = 32L + _classes.Length; _session.Reserve(extra); _dense = new byte[_classes.Length]; _bytes += extra;
                    if (_sparse is not null)
                    {
                        // Copies the sparse results into the array before dropping the map, then
                        // releases the map's 64-byte base plus the 48 bytes it was charged per
                        // entry.
                        foreach (var item in _sparse) _dense[item.Key] = item.Value ? (byte)2 : (byte)1;
                        var old = 64L + _sparse.Count * 48L; _sparse = null; _session.Release(old); _bytes -= old;
                    }
                }
                if (_dense is not null) _dense[index] = allowed ? (byte)2 : (byte)1;
                else
                {
                    // The sparse map is created lazily with its own 64-byte charge, and each entry
                    // adds 48 bytes.
                    if (_sparse is null) { _session.Reserve(64); _bytes += 64; _sparse = new(); }
                    _session.Reserve(48); _bytes += 48; _sparse.Add(index, allowed);
                }
                return allowed;
            }
            /// <summary>
            /// Zeroing _bytes makes a second Dispose release nothing.
            /// </summary>
            public void Dispose() { _session.Release(_bytes); _bytes = 0; }
        }

        private sealed record DocumentChanges(long Revision, Dictionary<int, long> Documents)
        {
            /// <summary>
            /// Estimated footprint is a 128-byte base plus 48 bytes per document entry, so 10
            /// entries give 608.
            /// </summary>
            public long Bytes => 128 + Documents.Count * 48L;
        }

        private sealed record CachedBindings(long Revision, TokenBinding[] Bindings);

        private sealed record IndexHead(long Id, string Name, string[] Fields, long Revision, long Generation,
            int NextDoc, int NextToken, int PartitionSize, long VisibilityFloor = 0, bool TermsReady = false,
            long AclRevision = 0, long[]? FieldRevisions = null, bool AccessReady = false,
            long DocumentEpoch = 0, long SharedTokenRevision = 0);

        /// <summary>
        /// Per-request read context and memory budget. A session built with a budget owner acts as
        /// a child that charges its parent.
        /// </summary>
        private sealed class ReadSession
        {
            private readonly PgBlobProvider _owner;
            private readonly ReadSession? _budgetOwner;
            public readonly Npgsql.NpgsqlConnection Connection;
            public readonly Npgsql.NpgsqlTransaction Transaction;
            public readonly IndexHead Head;
            public readonly CancellationToken Cancellation;
            public readonly string Prefix;
            private long _reserved;
            public long SortRowsExamined;
            public readonly QueryTrace Trace;
            public long BlockAclClasses;
            public long BlockAclEvaluations;
            public long BlockAclCacheHits;
            public Dictionary<int, TokenBinding[]>? Pending;
            public DocumentChanges? Changes;
            public IEnumerable<int>? DemandDocuments;
            public bool DemandIsCount;
            /// <summary>
            /// A child reports the root's total, not its own tally.
            /// </summary>
            public long ReservedBytes => _budgetOwner?.ReservedBytes ?? _reserved;
            /// <summary>
            /// Walks up to the root, so counter increments from children accumulate in one place.
            /// </summary>
            public ReadSession MetricsOwner => _budgetOwner?.MetricsOwner ?? this;
            // Provider counters remain useful for live diagnostics/tests, while
            // the per-session value provides exact isolation for each request.
            public long Peak { get; private set; }
            public ReadSession(PgBlobProvider owner, NpgsqlConnection connection, NpgsqlTransaction tx, IndexHead head, CancellationToken ct, ReadSession? budgetOwner = null)
            {
                _owner = owner;
                _budgetOwner = budgetOwner;
                Connection = connection; Transaction = tx; Head = head; Cancellation = ct;
                // Combines index id, revision and generation, so any key built from it changes
                // whenever the revision or the generation changes.
                Prefix = $"{head.Id}:{head.Revision}:{head.Generation}:";
                Trace = _owner._trace.Value!;
            }
            /// <summary>
            /// site defaults to the calling member's name and appears in the capacity error.
            /// Negative amounts release.
            /// </summary>
            public void Reserve(long bytes, [CallerMemberName] string site = "")
            {
                if (_budgetOwner is not null)
                {
                    _budgetOwner.Reserve(bytes, site);
                    // Keep a local amount so completion can release it
                    // from the owning workspace.
                    _reserved = checked(_reserved + bytes);
                    return;
                }
                // checked makes an overflowing total throw OverflowException instead of wrapping.
                var next = checked(_reserved + bytes);
                // The limit is checked before any state changes, so a rejected reservation leaves
                // the session untouched.
                if (next > _owner._options.QueryWorkspaceBytes)
                    throw new PgBlobCapacityException($"Query workspace exceeded at {site}: reserved={_reserved}, requested={bytes}, limit={_owner._options.QueryWorkspaceBytes} bytes. Increase QueryWorkspaceBytes or narrow the request.",
                        PgBlobCapacityReason.Workspace) { WorkspaceReservedBytes = _reserved, RequestedReservationBytes = bytes, WorkspaceLimitBytes = _owner._options.QueryWorkspaceBytes, AllocationSite = site };
                // Releasing more than is currently held ends up here.
                if (next < 0)
                    throw new InvalidOperationException("Unbalanced query memory reservation.");
                _reserved = next;
                Peak = Math.Max(Peak, next);
                // Updates the provider-wide active total across sessions atomically. The loop then
                // raises the provider peak with compare-exchange, retrying only while another
                // thread changed it and this total is still higher.
                var active = Interlocked.Add(ref _owner._activeQueryBytes, bytes);
                long observed;
                do
                {
                    observed = Interlocked.Read(in _owner._peakQueryBytes);
                } while (active > observed && Interlocked.CompareExchange(ref _owner._peakQueryBytes, active, observed) != observed);
            }
            public void ReserveCounter(long bytes) => Reserve(bytes, "Document/token set");
            public void Release(long bytes) => Reserve(-bytes, "Release");
            // Pending writes live only inside the owning request. Once a call has
            // returned, this drops them and releases its reservation.
            public void Complete()
            {
                Pending = null; Changes = null;
                // A root returns its whole tally to the provider total directly. A child releases
                // it through its parent, which updates the provider total in turn.
                if (_budgetOwner is null) Interlocked.Add(ref _owner._activeQueryBytes, -_reserved);
                else _budgetOwner.Release(_reserved);
                _reserved = 0;
            }
            /// <summary>
            /// Capacity comes from the head's next document number, and the set's allocations are
            /// charged to this session through ReserveCounter.
            /// </summary>
            public DocSet Set() => new(Head.NextDoc, ReserveCounter);
        }

        private sealed record ResolvedProfile(long Revision, long Generation, Guid[] Input,
            Guid[] Documents, Guid[] Effective, int[] TokenIds)
        {
            /// <summary>
            /// Guid arrays cost 16 bytes per item and token ids 4, over a 160-byte base. For
            /// example, 2+3+5 guids and 10 tokens give 160+160+40 = 360.
            /// </summary>
            public long Bytes => 160 + (Input.Length + Documents.Length + Effective.Length) * 16L + TokenIds.Length * 4L;
        }
    }
}
