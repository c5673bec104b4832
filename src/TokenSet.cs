/*
 * Keeps an append-only set of integers in pages of 4096 values, keyed by the value's upper bits,
 * and tracks an estimate of the memory it uses in Bytes. Each page holds 12-bit offsets in a
 * sorted list until that list reaches 256 entries, then switches to a 4096-bit bitmap. Add must be
 * called in non-decreasing order. Values walks the pages in dictionary enumeration order. The two
 * enums alongside it name capacity reasons and query stages.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Npgsql;

namespace Cyriren.SearchEngine.PgBlob;

public enum PgBlobCapacityReason
{
    Workspace,
    PendingChanges,
}
internal enum QueryStage
{
    Queue,
    Setup,
    Profile,
    Visibility,
    Filter,
    TokenLookup,
    PostingRead,
    TokenAcl,
    Sort,
    Aggregation,
    Projection,
    CacheWait,
    Other,
    SortCatalogRead,
    SortCandidateSql,
}
internal sealed class TokenSet
{
    readonly Dictionary<int, Page> _pages = [];

    public long Bytes { get; private set; } = 128;
    public int Count { get; private set; }
    public int Min { get; private set; }
    public int Max { get; private set; }

    public void Add(int value)
    {
        // A value equal to Max passes this check, so a repeated last value is ignored without
        // being counted.
        if (Count > 0 && value < Max)
            throw new InvalidOperationException("TokenSet requires sorted input.");
        // For example, 5000 goes to page 1 at offset 904.
        int id = value >> 12;
        if (!_pages.TryGetValue(id, out var page))
        {
            page = new Page();
            _pages.Add(id, page);
            // Each new page adds 64 for its dictionary entry plus the page's own estimate.
            Bytes += 64 + page.Bytes;
        }
        long before = page.Bytes;
        if (page.Add((ushort)(value & 0xfff)))
        {
            if (Count == 0) Min = value;
            Max = value;
            Count++;
        }
        // The page is measured again because list growth or the switch to a bitmap changes its
        // size.
        Bytes += page.Bytes - before;
    }
    public bool Contains(int value) =>
        _pages.TryGetValue(value >> 12, out var page) && page.Contains((ushort)(value & 0xfff));
    public IEnumerable<int> Values()
    {
        foreach (var (id, page) in _pages)
        {
            if (page.Sparse != null)
                foreach (var offset in page.Sparse) yield return (id << 12) | offset;
            else for (int word = 0; word < 64; word++)
                    for (ulong remaining = page.Dense![word]; remaining != 0; remaining &= remaining - 1)
                        yield return (id << 12) | (word << 6) | BitOperations.TrailingZeroCount(remaining);
        }
    }

    sealed class Page
    {
        public List<ushort> Sparse = [];
        public ulong[]? Dense;

        public bool Add(ushort offset)
        {
            if (Dense != null)
            {
                ulong mask = 1UL << (offset & 63), previous = Dense[offset >>> 6];
                Dense[offset >>> 6] |= mask;
                return (previous & mask) == 0;
            }
            if (Sparse.Count > 0 && Sparse[^1] == offset) return false;
            if (Sparse.Count > 0 && Sparse[^1] > offset)
                throw new InvalidOperationException("TokenSet requires sorted input.");
            Sparse.Add(offset);
            // At 256 offsets, the list's 512 bytes of entries equal the bitmap's 64 words.
            if (Sparse.Count != 256) return true;
            Dense = new ulong[64];
            foreach (var value in Sparse) Dense[value >>> 6] |= 1UL << (value & 63);
            // Once Sparse is null, Values reads the bitmap instead of the list.
            Sparse = null!;
            return true;
        }

        public long Bytes => 96 + (Dense != null ? 64 * sizeof(ulong) : Sparse.Capacity * sizeof(ushort));

        public bool Contains(ushort offset) =>
            Dense != null ? (Dense[offset >>> 6] & (1UL << (offset & 63))) != 0 : Sparse.BinarySearch(offset) >= 0;
    }
}
