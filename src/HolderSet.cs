/*
 * Holds one set of holder identifiers in one of two forms, either int ids or Guid values. Equality
 * compares the form and the element order, and the hash is computed once at construction, so
 * neither array may be changed afterwards.
 */
using System.Linq;

namespace Cyriren.SearchEngine.PgBlob;

internal sealed class HolderSet : IEquatable<HolderSet>
{
    public int[]? Ids { get; }
    public Guid[]? Legacy { get; }
    private readonly int _hash;
    public int Length => Ids?.Length ?? Legacy!.Length;
    /// <summary>
    /// The size estimate is a 48-byte base plus 4 bytes per int or 16 bytes per Guid. For example,
    /// 10 ids give 88 bytes.
    /// </summary>
    public long Bytes => 48 + (Ids is not null ? Ids.Length * 4L : Legacy!.Length * 16L);
    public HolderSet(int[] ids) { Ids = ids; _hash = ComputeHash(); }
    public HolderSet(Guid[] legacy) { Legacy = legacy; _hash = ComputeHash(); }
    /// <summary>
    /// An int-form set never equals a Guid-form set, even when both are empty.
    /// </summary>
    public bool Equals(HolderSet? other) => other is not null && (Ids is null
        ? other.Legacy is not null && Legacy.AsSpan().SequenceEqual(other.Legacy)
        : other.Ids is not null && Ids.AsSpan().SequenceEqual(other.Ids));
    public override bool Equals(object? other) => other is HolderSet set && Equals(set);
    public override int GetHashCode() => _hash;

    private int ComputeHash()
    {
        var hash = new HashCode();
        // Adding the form flag first keeps the int and Guid forms apart in the hash.
        hash.Add(Ids is not null);
        if (Ids is not null) foreach (var value in Ids) hash.Add(value);
        else foreach (var value in Legacy!) hash.Add(value);
        return hash.ToHashCode();
    }

    public override string ToString() => Ids is not null
        ? "i:" + string.Join(',', Ids)
        : "g:" + string.Join(',', Legacy!);
}
