/*
 * Declares the private nested records and classes that PgBlobProvider uses for resolved holder
 * ids, access sets, document and sort pages, and block addresses.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Npgsql;
using Cyriren.SearchEngine.Api;

namespace Cyriren.SearchEngine.PgBlob;

public sealed partial class PgBlobProvider : ISearchEngine, IAsyncDisposable
{
    private sealed record ResolvedHolderIds(long Revision, Guid[] Input, int[] Ids)
    {
        /// <summary>
        /// Size estimate: a fixed 64, plus 16 per input Guid and 4 per id, computed as long; two
        /// Guids and three ids give 64+32+12=108.
        /// </summary>
        public long Bytes => 64 + Input.Length * 16L + Ids.Length * 4L;
    }
    /// <summary>
    /// The profile is itself the set of holder Guids passed at construction, with integer ids and
    /// optional holder sets kept beside it.
    /// </summary>
    private sealed class AccessProfile(IEnumerable<Guid> holders) : HashSet<Guid>(holders)
    {
        public HashSet<int> Ids { get; } = [];
        public bool AllTokens { get; init; }
        public HashSet<Guid>? DocumentHolders { get; set; }
        public HashSet<Guid>? EffectiveHolders { get; set; }
        public bool LegacyAclObserved { get; set; }
    }
    private sealed record DocumentIdentity(long Revision, int? Id);
    private sealed record DocumentPage(string Signature, int[] Ids);
    private sealed record SortValue(int Token, object? Value);
    private sealed record SortPage(SortValue[] Values, long Bytes);
    private sealed record ProjectedDocument(Guid Uid, DateTime Updated, int[] Tokens);
    /// <summary>
    /// Unless given, Chunk is 0 and the document range spans 0 to int.MaxValue.
    /// </summary>
    private sealed record BlockAddress(
        int Field,
        int Partition,
        long Version,
        int Min,
        int Max,
        int Chunk = 0,
        int MinDocument = 0,
        int MaxDocument = int.MaxValue);
}
