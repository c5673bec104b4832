namespace Cyriren.SearchEngine.PgBlob;

/// <summary>
/// Serializes work by string key and removes one-use lanes after the final participant has
/// left. This prevents high-cardinality token labels from committing the process to one
/// permanent wait lane for every field/token ever queried.
/// </summary>
internal sealed class AsyncKeyedGate
{
    private readonly object _sync = new();
    private readonly Dictionary<string, Entry> _entries = [];

    /// <summary>Number of resident lanes; useful in diagnostics and leak tests.</summary>
    internal int Count
    {
        get { lock (_sync) return _entries.Count; }
    }

    /// <summary>Enters the lane for <paramref name="key"/>, waiting only behind admitted waiters.</summary>
    public async ValueTask<Lease> Enter(string key, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Entry entry;
        lock (_sync)
        {
            if (!_entries.TryGetValue(key, out entry!))
                _entries[key] = entry = new Entry();
            // The reference is counted under the lock before waiting, so the lane cannot be
            // removed while this caller is still pending.
            entry.References++;
        }

        var waited = false;
        try
        {
            // A zero-timeout probe takes a free lane without queuing; Waited is true only when the
            // caller had to queue behind another holder.
            waited = !entry.Semaphore.Wait(0, ct);
            if (waited)
                await entry.Semaphore.WaitAsync(ct);
            return new(this, key, entry, waited);
        }
        catch
        {
            // Undo the reference taken above if waiting is cancelled or fails, otherwise the lane
            // would never be removed.
            ReleaseReference(key, entry);
            throw;
        }
    }

    private void ReleaseReference(string key, Entry entry)
    {
        lock (_sync)
        {
            if (--entry.References == 0)
            {
                _entries.Remove(key);
                // No waiter holds references once the count reaches zero.
                entry.Semaphore.Dispose();
            }
        }
    }

    internal sealed class Entry
    {
        public int References;
        public readonly SemaphoreSlim Semaphore = new(1);
    }

    internal sealed class Lease(AsyncKeyedGate owner, string key, Entry entry, bool waited) : IDisposable
    {
        private int _disposed;
        public bool Waited => waited;

        public bool HasWaiters
        {
            get
            {
                // A count above one means another caller has entered or is waiting for this lane.
                lock (owner._sync)
                    return entry.References > 1;
            }
        }

        public void Dispose()
        {
            // A second Dispose would release the semaphore twice and let two holders into the lane
            // at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            // Release comes before dropping the reference, so the semaphore is disposed only after
            // its last release.
            entry.Semaphore.Release();
            owner.ReleaseReference(key, entry);
        }
    }
}
