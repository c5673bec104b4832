/*
 * Provides an LRU cache bounded by a byte total and a document ID set with two storage forms.
 * BoundedCache maps keys to linked-list nodes under one lock. A hit moves an entry to the front,
 * and a store evicts from the tail until it fits. While a WarmupAdmission is current in the
 * calling async flow, stores are also metered against its budget and ceiling. DocSet starts as a
 * hash set and becomes a bitmap past a size threshold, reporting memory changes through an
 * optional reserve callback.
 */
namespace Cyriren.SearchEngine.PgBlob;

internal sealed class BoundedCache(long limit)
{
    /// <summary>
    /// Entries stored with Set get version long.MinValue, so any versioned store may replace them.
    /// </summary>
    private sealed record Entry(string Key, object Value, long Bytes, long Version);
    private readonly object _gate = new();
    private readonly Dictionary<string, LinkedListNode<Entry>> _entries = [];
    private readonly LinkedList<Entry> _lru = new();
    private readonly AsyncLocal<WarmupAdmission?> _warmup = new();
    private long _bytes, _hits, _misses, _evictions, _peak;

    /// <summary>
    /// Clamps both budget and ceiling to [0, limit], with the ceiling defaulting to the limit. With
    /// limit 100 MB and budget 150 MB, both become 100 MB. The new admission keeps the previous one
    /// as its parent.
    /// </summary>
    public WarmupAdmission BeginWarmup(long budget, long? maxCacheBytes = null)
    {
        var admitted = Math.Max(0, Math.Min(budget, limit));
        var ceiling = Math.Clamp(maxCacheBytes ?? limit, 0, limit);
        var admission = new WarmupAdmission(this, admitted, ceiling, _warmup.Value);
        _warmup.Value = admission;
        return admission;
    }

    public T? Get<T>(string key) where T : class
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out var node)) { _misses++; return null; }
            _hits++;
            _lru.Remove(node);
            _lru.AddFirst(node);
            // The cast throws if the stored value is not a T.
            return (T)node.Value.Value;
        }
    }

    public void Set(string key, object value, long bytes) => SetCore(key, value, bytes, null);
    public void SetVersioned(string key, object value, long bytes, long version) => SetCore(key, value, bytes, version);

    private void SetCore(string key, object value, long bytes, long? version)
    {
        // Each entry is charged 256 bytes plus two per key character, so a 1,000-byte value under
        // a 5-character key costs 1,266. checked makes overflow throw.
        bytes = checked(bytes + 256 + key.Length * 2L);
        lock (_gate)
        {
            // A versioned store is dropped only when the present entry has a strictly higher
            // version, so an equal version replaces it.
            if (version is { } requested && _entries.TryGetValue(key, out var existing)
                && existing.Value.Version > requested)
                return;
            var warmup = _warmup.Value;
            if (warmup is not null)
            {
                var existingBytes = _entries.TryGetValue(key, out var current) ? current.Value.Bytes : 0;
                // An entry is refused if the admission has already stopped, if the entry exceeds
                // the limit or the remaining budget, or if the total with it (minus any replaced
                // entry) would pass the ceiling. A refusal sets Stopped, so every later store in
                // this scope is refused as well.
                if (warmup.Stopped || bytes > limit || bytes > warmup.Budget - warmup.AdmittedBytes
                    || _bytes - existingBytes + bytes > warmup.Ceiling)
                {
                    warmup.Stopped = true;
                    return;
                }
                warmup.AdmittedBytes += bytes;
                warmup.Entries++;
            }
            // The old entry is removed before the size check, so an oversized replacement leaves
            // the key absent.
            if (_entries.Remove(key, out var old)) { _lru.Remove(old); _bytes -= old.Value.Bytes; }
            if (bytes > limit) return;
            // The earlier bytes > limit check guarantees that this loop ends with room for the new
            // entry.
            while (_bytes + bytes > limit && _lru.Last is { } evict)
            {
                _entries.Remove(evict.Value.Key);
                _lru.RemoveLast();
                _bytes -= evict.Value.Bytes;
                _evictions++;
            }
            _entries[key] = _lru.AddFirst(new Entry(key, value, bytes, version ?? long.MinValue));
            _bytes += bytes;
            _peak = Math.Max(_peak, _bytes);
        }
    }

    public void Clear()
    {
        // Hit, miss, eviction and peak counters are not reset.
        lock (_gate) { _entries.Clear(); _lru.Clear(); _bytes = 0; }
    }

    public void RemovePrefix(string prefix)
    {
        lock (_gate)
        {
            for (var node = _lru.First; node is not null;)
            {
                // Next is captured before the node is detached. Removals here are not counted as
                // evictions.
                var next = node.Next;
                if (node.Value.Key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    _entries.Remove(node.Value.Key);
                    _lru.Remove(node);
                    _bytes -= node.Value.Bytes;
                }
                node = next;
            }
        }
    }

    public (long Bytes, long Hits, long Misses, long Evictions, long Peak) Statistics
    {
        get { lock (_gate) return (_bytes, _hits, _misses, _evictions, _peak); }
    }

    internal sealed class WarmupAdmission(BoundedCache owner, long budget, long ceiling, WarmupAdmission? parent)
        : IDisposable
    {
        public long Budget { get; } = budget;
        public long Ceiling { get; } = ceiling;
        public long AdmittedBytes { get; internal set; }
        public long Entries { get; internal set; }
        /// <summary>
        /// An admission with a zero budget, or one created when the cache already holds its
        /// ceiling, admits nothing.
        /// </summary>
        public bool Stopped { get; internal set; } = budget == 0 || owner.Statistics.Bytes >= ceiling;
        public void Dispose()
        {
            // The parent is restored only while this admission is still current, so disposing an
            // outer scope leaves a current inner one in place.
            if (ReferenceEquals(owner._warmup.Value, this)) owner._warmup.Value = parent;
        }
    }
}

/// <summary>Document ID set that stays sparse while small and switches to a bitmap as it grows.</summary>
internal sealed class DocSet
{
    private readonly int _capacity;
    private ulong[]? _words;
    private Action<long>? _reserve;
    private long _storage;
    /// <summary>
    /// The largest sparse count already charged, so re-adding IDs after a Remove charges nothing
    /// more.
    /// </summary>
    private int _sparsePeak;
    private bool _frozen;
    private HashSet<int>? _sparse = [];

    public DocSet(int capacity, Action<long>? reserve = null)
    {
        _capacity = capacity;
        _reserve = reserve;
        reserve?.Invoke(128);
    }

    public long Bytes => 128 + _storage;
    public int Count => _sparse?.Count ?? _words!.Sum(w => System.Numerics.BitOperations.PopCount(w));

    /// <summary>
    /// Dropping the callback means a frozen set reports no further changes, and every mutator
    /// throws through Mutable.
    /// </summary>
    public void Freeze() { _reserve = null; _frozen = true; }
    private void Mutable() { if (_frozen) throw new InvalidOperationException("Cached document masks are immutable."); }

    /// <summary>
    /// Capacity 100,000 needs 1,563 words, charged as 12,504 bytes. The new size is reserved before
    /// the sparse charge is released.
    /// </summary>
    private void Dense()
    {
        if (_words is not null) return;
        var bytes = (_capacity + 63L) / 64 * 8;
        _reserve?.Invoke(bytes);
        var words = new ulong[(_capacity + 63) / 64];
        foreach (var id in _sparse!) words[id >> 6] |= 1UL << (id & 63);
        _words = words; _sparse = null; _reserve?.Invoke(-_storage); _storage = bytes;
    }

    public void Add(int id)
    {
        Mutable();
        if ((uint)id >= _capacity) throw new ArgumentOutOfRangeException(nameof(id));
        if (_words is not null) { _words[id >> 6] |= 1UL << (id & 63); return; }
        if (_sparse!.Contains(id)) return;
        // The set goes dense once it would exceed max(8, capacity / 512) IDs. With capacity
        // 100,000 the threshold is 195, so the 196th distinct ID converts it.
        if (_sparse.Count + 1 > Math.Max(8, _capacity / 512)) { Dense(); _words![id >> 6] |= 1UL << (id & 63); return; }
        if (_sparse.Count + 1 > _sparsePeak) { _reserve?.Invoke(48); _storage += 48; _sparsePeak++; }
        _sparse.Add(id);
    }

    public bool Contains(int id) => (uint)id < _capacity && (_sparse?.Contains(id) ?? (_words![id >> 6] & (1UL << (id & 63))) != 0);
    public void Remove(int id)
    {
        Mutable();
        // Removal never releases charged storage and never turns a bitmap back into sparse form.
        if (_sparse is not null) _sparse.Remove(id);
        else if ((uint)id < _capacity) _words![id >> 6] &= ~(1UL << (id & 63));
    }

    /// <summary>
    /// Bitmap words are truncated to the new length, and bits past the new capacity are cleared, so
    /// for capacity 100 only the low 36 bits of word 1 survive. Sparse IDs at or past the new
    /// capacity are dropped.
    /// </summary>
    public DocSet Copy(int capacity, Action<long>? reserve = null)
    {
        var copy = new DocSet(capacity, reserve);
        if (_words is not null)
        {
            copy.Dense();
            Array.Copy(_words, copy._words!, Math.Min(_words.Length, copy._words!.Length));
            if ((uint)capacity % 64 != 0) copy._words![^1] &= (1UL << (capacity & 63)) - 1;
        }
        else foreach (var id in _sparse!)
            if (id < capacity) copy.Add(id);
        return copy;
    }

    public void And(DocSet other)
    {
        Mutable();
        // A bitmap self with a sparse other becomes sparse, holding the common IDs and charged 48
        // bytes per ID of the other set. Bitmap words past the other's length are zeroed.
        if (_sparse is not null)
        {
            _sparse.RemoveWhere(id => !other.Contains(id));
        }
        else if (other._words is not null)
            for (var i = 0; i < _words!.Length; i++)
                _words[i] &= i < other._words.Length ? other._words[i] : 0UL;
        else
        {
            var words = other._sparse!.Count * 48L;
            _reserve?.Invoke(words);
            var sparse = other._sparse.Where(Contains).ToHashSet();
            _words = null;
            _sparse = sparse;
            _sparsePeak = other._sparse.Count;
            _reserve?.Invoke(-_storage);
            _storage = words;
        }
    }

    public void Or(DocSet other)
    {
        Mutable();
        if (other._words is null)
        {
            // Add may convert this set to a bitmap and throws for IDs at or past this capacity.
            foreach (var id in other._sparse!) Add(id);
            return;
        }
        Dense();
        for (var i = 0; i < Math.Min(_words!.Length, other._words.Length); i++) _words[i] |= other._words[i];
        // A larger other set may hold IDs past this capacity in the last shared word; they are cleared.
        if (_capacity % 64 != 0 && _words.Length != 0) _words[^1] &= (1UL << (_capacity & 63)) - 1;
    }

    public void OrWords(int offset, ulong[] words)
    {
        Mutable();
        // Offsets must be word-aligned; decline rather than shifting input into place.
        if (offset < 0 || offset % 64 != 0)
            throw new ArgumentOutOfRangeException(nameof(offset));
        Dense();
        // Input word i lands on word offset/64 + i, so offset 128 starts at word 2. Words past
        // this set's length are ignored.
        for (var i = offset / 64; i < offset / 64 + words.Length && i < _words!.Length; i++)
            _words[i] |= words[i - offset / 64];
        if (_capacity % 64 != 0 && _words!.Length != 0) _words![^1] &= (1UL << (_capacity & 63)) - 1;
    }

    public void Except(DocSet other)
    {
        Mutable();
        if (_sparse is not null) _sparse.RemoveWhere(other.Contains);
        else if (other._words is not null)
            for (var i = 0; i < Math.Min(_words!.Length, other._words.Length); i++) _words[i] &= ~other._words[i];
        else foreach (var id in other._sparse!) Remove(id);
    }

    public IEnumerable<int> Ids()
    {
        // Sparse IDs are sorted on each enumeration so both forms yield ascending order.
        if (_sparse is not null) { foreach (var id in _sparse.Order()) yield return id; yield break; }
        for (var i = 0; i < _words!.Length; i++)
            for (var w = _words[i]; w != 0; w &= w - 1) yield return (i << 6) + System.Numerics.BitOperations.TrailingZeroCount(w);
    }

    public IEnumerable<int> IdsDescending()
    {
        if (_sparse is not null) { foreach (var id in _sparse.OrderDescending()) yield return id; yield break; }
        for (var i = _words!.Length - 1; i >= 0; i--)
        {
            var word = _words[i];
            while (word != 0)
            {
                // The highest set bit is 63 minus the leading zero count. Clearing it moves the
                // loop to the next lower ID.
                var bit = 63 - System.Numerics.BitOperations.LeadingZeroCount(word);
                yield return (i << 6) + bit;
                word &= ~(1UL << bit);
            }
        }
    }
}
