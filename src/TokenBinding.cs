using System.Text.Json;
using Cyriren.SearchEngine;

namespace Cyriren.SearchEngine.PgBlob;

/// <summary>A binding's nearly-always single holder, represented without a collection allocation.</summary>
internal sealed record TokenBinding(int Field, int Token, HolderSet Holders)
{
    /// <summary>
    /// Wraps a raw holder array in a HolderSet.
    /// </summary>
    public TokenBinding(int field, int token, Guid[] holders) : this(field, token, new HolderSet(holders)) { }
}
