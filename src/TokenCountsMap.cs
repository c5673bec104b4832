/*
 * Stores int counts keyed by int in pages. The key bits above the low 12 select a page in a
 * dictionary, and the low 12 bits are an offset kept in a sorted list inside that page. An
 * optional reserve callback hears of every byte estimate before Bytes changes, starting with 128
 * bytes at construction.
 */
namespace Cyriren.SearchEngine.PgBlob;

/// <summary>Compact paged token→count map with memory accounting.</summary>
internal sealed class TokenCountsMap : IReadOnlyDictionary<int, int>
{
    private readonly Action<long>? _reserve;

    public TokenCountsMap(Action<long>? reserve = null)
    {
        _reserve = reserve;
        reserve?.Invoke(Bytes);
    }

    public int Count { get; private set; }
    public long Bytes { get; private set; } = sizeof(long) * 16;

    private void Grow(long bytes)
    {
        _reserve?.Invoke(bytes);
        Bytes += bytes;
    }

    private readonly Dictionary<int, Page> _pages = [];

    /// <summary>
    /// Each list slot is charged as 8 bytes in the capacity accounting below.
    /// </summary>
    private readonly record struct Entry(ushort Offset, int Value);

    private sealed class Page
    {
        public readonly List<Entry> Entries = [];
    }

    private static int Find(List<Entry> entries, ushort offset)
    {
        // When the target is above the last offset, it goes at the end without a search, which
        // makes ascending inserts cheap. Otherwise binary search returns the first position whose
        // offset is not below the target, where a missing offset would be inserted.
        if (entries.Count == 0 || entries[^1].Offset < offset) return entries.Count;
        var lo = 0; var hi = entries.Count;
        while (lo < hi)
        {
            var mid = lo + ((hi - lo) / 2);
            if (entries[mid].Offset < offset) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    public bool TryGetValue(int key, out int value)
    {
        value = 0;
        // Key 5000 splits into page 1 and offset 904. Negative keys get negative pages through the
        // arithmetic shift, and the enumerator rebuilds them exactly.
        if (!_pages.TryGetValue(key >> 12, out var page)) return false;
        var lowKey = (ushort)(key & 0x0FFF);
        var index = Find(page.Entries, lowKey);
        if (index == page.Entries.Count || page.Entries[index].Offset != lowKey) return false;
        value = page.Entries[index].Value;
        return true;
    }

    public int this[int key]
    {
        get => TryGetValue(key, out var value) ? value : throw new KeyNotFoundException();
        set
        {
            var high = key >> 12;
            var lowKey = (ushort)(key & 0x0FFF);
            if (!_pages.TryGetValue(high, out var page))
            {
                // Each new page is charged a fixed 128 bytes.
                Grow(128);
                page = new(); _pages.Add(high, page);
            }
            var entries = page.Entries;
            var index = Find(entries, lowKey);
            // Overwriting an existing offset leaves Count and Bytes unchanged.
            if (index < entries.Count && entries[index].Offset == lowKey)
            {
                entries[index] = new(lowKey, value); return;
            }
            // Capacity doubles from a minimum of 4. The new array is reserved before the old one
            // is released because both exist while the list copies, and if reserve throws, the
            // list is left unchanged. Growing from 4 to 8 reserves 64, releases 32 and adds 32 to
            // Bytes.
            if (entries.Count == entries.Capacity)
            {
                var capacity = Math.Max(4, entries.Capacity * 2);
                _reserve?.Invoke(capacity * sizeof(long));
                var before = entries.Capacity;
                entries.Capacity = capacity;
                _reserve?.Invoke(-before * sizeof(long));
                Bytes += (capacity - before) * sizeof(long);
            }
            entries.Insert(index, new(lowKey, value)); Count++;
        }
    }

    /// <summary>Adds one to the count of key, starting from zero.</summary>
    public void Increment(int key) => this[key] = TryGetValue(key, out var value) ? value + 1 : 1;

    public bool ContainsKey(int key) => TryGetValue(key, out _);

    public bool TryAdd(int key, int value)
    {
        if (ContainsKey(key)) return false;
        this[key] = value;
        return true;
    }

    public bool Remove(int key)
    {
        if (!_pages.TryGetValue(key >> 12, out var page)) return false;
        var lowKey = (ushort)(key & 0x0FFF);
        var index = Find(page.Entries, lowKey);
        if (index == page.Entries.Count || page.Entries[index].Offset != lowKey) return false;
        // Removal keeps the page and its list capacity, so Bytes and the reservation never shrink.
        page.Entries.RemoveAt(index);
        Count--;
        return true;
    }

    public IEnumerable<int> Keys => this.Select(pair => pair.Key);

    public IEnumerable<int> Values => this.Select(pair => pair.Value);

    public IEnumerator<KeyValuePair<int, int>> GetEnumerator()
    {
        // Offsets come out ascending within a page, but pages follow Dictionary enumeration order,
        // which is not sorted.
        foreach (var (page, pageValue) in _pages)
            foreach (var entry in pageValue.Entries)
                yield return new(page << 12 | entry.Offset, entry.Value);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
