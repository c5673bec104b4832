using System.Numerics;
using Cyriren.SearchEngine;

namespace Cyriren.SearchEngine.PgBlob;

/// <summary>The local document ids of one holder in one access partition.</summary>
internal sealed record AccessDocuments(int[]? Ids, ulong[]? Words)
{
    /// <summary>Number of document ids that each access partition spans.</summary>
    public const int PartitionSize = 1 << 20;
    /// <summary>
    /// Estimated size: 80 bytes of overhead plus 4 per id and 8 per bitmap word.
    /// </summary>
    public long Bytes => 80L + (Ids?.Length ?? 0) * 4L + (Words?.Length ?? 0) * 8L;

    /// <summary>Chooses the smaller exact representation for sorted, unique local ids.</summary>
    public static AccessDocuments FromSorted(int[] ids)
    {
        // Handled first because an empty array has no last element to size the bitmap.
        if (ids.Length == 0)
            return new([], null);
        // Ids must be ascending and non-negative, so the last id sets the bitmap length: highest
        // id 130 gives 130 >> 6 = 2, so 3 words.
        var wordLength = (ids[^1] >> 6) + 1;
        // A tie keeps the id list: 6 ids cost 24 bytes, the same as 3 words.
        if (ids.Length * 4L <= wordLength * 8L)
            return new(ids, null);
        var words = new ulong[wordLength];
        foreach (var id in ids)
            words[id >> 6] |= 1UL << (id & 63);
        return new(null, words);
    }

    /// <summary>Enumerates exact local ids without assuming a caller's target is empty.</summary>
    public IEnumerable<int> Values()
    {
        if (Ids is not null)
        {
            foreach (var id in Ids) yield return id;
            yield break;
        }
        // Each step clears the lowest set bit, so ids come out ascending.
        for (var word = 0; word < Words!.Length; word++)
            for (var value = Words[word]; value != 0; value &= value - 1)
                yield return (word << 6) + BitOperations.TrailingZeroCount(value);
    }

    /// <summary>Applies a global partition mask using checked global id arithmetic.</summary>
    public void Apply(DocSet documents, int partition)
    {
        // Checked so an out-of-range partition throws instead of wrapping; partition 2048 times
        // 2^20 is 2^31, which overflows int.
        var offset = checked(partition * PartitionSize);
        if (Words is not null)
        {
            documents.OrWords(offset, Words);
            return;
        }
        foreach (var local in Ids!)
            documents.Add(checked(offset + local));
    }
}

/// <summary>Token posting, using its stable top-level slot rather than holder-set identity.</summary>
internal readonly record struct Posting(int Token, int Document, int Access);

/// <summary>Binding-local posting rows plus their interned holder universe.</summary>
internal sealed record PostingBlock(Posting[] Rows, HolderSet[] Access)
{
    internal string? CacheKey { get; set; }

    /// <summary>True when rows are grouped by non-decreasing storage document id.</summary>
    public bool DocumentsOrdered { get; } = Ordered(Rows);

    private static bool Ordered(Posting[] rows)
    {
        for (var index = 1; index < rows.Length; index++)
            if (rows[index - 1].Document > rows[index].Document)
                return false;
        return true;
    }

    public long Bytes => 96L + Rows.Length * 12L + Access.Sum(a => a.Bytes);
}

/// <summary>One stored document as stable uid plus surface-label bindings.</summary>
internal sealed record StoredDocument(int Id, Guid Uid, DateTime Updated, Guid[] Holders,
    TokenBinding[] Bindings, bool Deleted = false)
{
    public long Bytes => 128L + Holders.Length * 16L + Bindings.Sum(b => 64L + b.Holders.Bytes);
}
