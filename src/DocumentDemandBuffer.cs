/*
 * Keeps a bounded, least-recently-touched list of per-document demand records, keyed by index,
 * epoch and document number, with one lock around every operation. Record stamps a page-view or
 * count time on each document and moves it to the front, evicting the oldest entry when full and
 * counting each eviction. Snapshot copies the entries oldest first. Acknowledge then removes only
 * the entries that have not changed since that copy. Recent answers per-index queries without
 * removing anything.
 */
using System.Collections.Concurrent;
using System.Linq;

namespace Cyriren.SearchEngine.PgBlob;

internal sealed class DocumentDemandBuffer
{
    /// <summary>
    /// Each document's linked-list node is indexed here, so a lookup and a move to the front avoid
    /// scanning the list.
    /// </summary>
    private readonly Dictionary<Key, LinkedListNode<Entry>> _entries = [];
    private readonly LinkedList<Entry> _lru = [];
    private readonly object _gate = new();
    private int _capacity;
    private long _dropped;

    public DocumentDemandBuffer(int capacity)
    {
        _capacity = capacity;
    }

    internal readonly record struct Key(long Index, long Epoch, int Document);
    internal readonly record struct Entry(Key Key, DateTime PageSeen, DateTime CountSeen)
    {
        /// <summary>
        /// The later of the two stamps. Recent filters and sorts on this value.
        /// </summary>
        public DateTime LastSeen => PageSeen > CountSeen ? PageSeen : CountSeen;
    }

    internal (int Current, long Dropped) Statistics
    {
        get { lock (_gate) return (_entries.Count, _dropped); }
    }

    internal void Record(long index, long epoch, IEnumerable<int> documents, bool count, DateTime now)
    {
        lock (_gate)
        {
            foreach (var document in documents)
            {
                var key = new Key(index, epoch, document);
                var node = _entries.GetValueOrDefault(key);
                // A new entry starts both stamps at the Unix epoch, so the first real time always
                // replaces them.
                var current = node?.Value ?? new(key, DateTime.UnixEpoch, DateTime.UnixEpoch);
                // Stamps only move forward, so an older now leaves the stored time unchanged. The
                // entry is still moved to the front.
                current = count
                    ? current with { CountSeen = now > current.CountSeen ? now : current.CountSeen }
                    : current with { PageSeen = now > current.PageSeen ? now : current.PageSeen };
                if (node is not null)
                {
                    node.Value = current;
                    _lru.Remove(node);
                    _lru.AddFirst(node);
                }
                else
                {
                    // Eviction happens only when the count equals capacity exactly. With capacity
                    // 2 holding A and B, a new C drops the tail A and increments the drop counter.
                    if (_entries.Count == _capacity && _lru.Last is { } tail)
                    {
                        _entries.Remove(tail.Value.Key);
                        _lru.RemoveLast();
                        _dropped++;
                    }
                    _entries.Add(key, _lru.AddFirst(current));
                }
            }
        }
    }

    internal Entry[] Snapshot()
    {
        // Reversing the list puts the least recently touched entries first.
        lock (_gate) return [.. _lru.Reverse()];
    }

    internal void Acknowledge(IEnumerable<Entry> batch)
    {
        // Value equality of the record struct means a document recorded again after the snapshot
        // no longer matches, so it stays pending for a later batch.
        lock (_gate)
            foreach (var item in batch)
                if (_entries.TryGetValue(item.Key, out var node) && node.Value == item)
                {
                    _entries.Remove(item.Key);
                    _lru.Remove(node);
                }
    }

    /// <summary>
    /// Matches are newest first, and ties go to the higher document number. At most take entries
    /// are returned.
    /// </summary>
    internal Entry[] Recent(long index, long epoch, DateTime cutoff, int take)
    {
        lock (_gate)
            return _entries.Values
                .Select(n => n.Value)
                .Where(e => e.Key.Index == index && e.Key.Epoch == epoch && e.LastSeen >= cutoff)
                .OrderByDescending(e => e.LastSeen)
                .ThenByDescending(e => e.Key.Document)
                .Take(take)
                .ToArray();
    }
}
