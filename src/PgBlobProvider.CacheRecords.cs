/*
 * Declares the provider's private immutable records for visibility snapshots, query results,
 * catalog entries, cached documents, token lookups, sort windows and pending document writes.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Npgsql;
using Cyriren.SearchEngine.Api;

namespace Cyriren.SearchEngine.PgBlob;

public sealed partial class PgBlobProvider : ISearchEngine, IAsyncDisposable
{
    /// <summary>
    /// Record equality compares the array members by reference, so two instances with equal holder
    /// contents are unequal unless they share the same array.
    /// </summary>
    private sealed record Visibility(Guid[] Holders, DocSet Documents, long Revision);

    private sealed record QueryResult(Guid[] Holders, DocSet Documents, Guid[]? LegacyHolders = null);

    private sealed record CatalogValue(int Field, long Revision, TokenInfo Token);

    private sealed record CachedDocument(long Revision, StoredDocument Document)
    {
        /// <summary>
        /// Bytes is read from Document once, when the record is constructed.
        /// </summary>
        public long Bytes { get; } = Document.Bytes;
    }

    private sealed record TokenResult(string Signature, TokenInfo[] Tokens, long Bytes);

    private sealed record SortWindow(string Signature, long Revision, int[] Ids, bool Complete);

    private sealed record WriteDocument(
        int Id,
        Guid Uid,
        Guid[] Holders,
        List<(int Field, long Hash, Guid[] Holders)> NewTokens,
        TokenBinding[] Kept,
        bool Deleted);
}
