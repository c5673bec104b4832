/*
 * Serializes access document sets, token bindings and posting blocks into a framed binary blob and
 * reads them back with strict validation. Each encoder passes a write callback to Encode, which
 * emits a 40-byte header (marker, raw length, SHA-256 of the raw bytes) followed by the
 * Brotli-compressed payload. Each decoder passes a read callback to Decode, which checks the
 * header, decompresses exactly the declared length, verifies the hash and requires the callback to
 * consume the whole payload. Counts read from a payload go through ReadCount so arrays never
 * outgrow the bytes present.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Cyriren.SearchEngine;

namespace Cyriren.SearchEngine.PgBlob;

internal static class BlobCodec
{
    /// <summary>
    /// Blobs starting with Magic store holder sets as untagged GUID lists, while CompactMagic blobs
    /// prefix each holder set with a kind tag. Encode always writes CompactMagic, and both are
    /// accepted on read.
    /// </summary>
    private const int Magic = 0x50474231, CompactMagic = 0x50474232;

    public static byte[] EncodeAccess(AccessDocuments documents) => Encode(w =>
    {
        w.Write(documents.Ids is null ? 1 : 0);
        if (documents.Ids is { } ids)
        {
            w.Write(ids.Length);
            foreach (var id in ids) w.Write(id);
        }
        else
        {
            var words = documents.Words!;
            w.Write(words.Length);
            foreach (var word in words) w.Write(word);
        }
    });

    public static AccessDocuments DecodeAccess(byte[] payload, int maximum) => Decode(payload, maximum, r =>
    {
        var kind = r.ReadInt32();
        if (kind == 0)
        {
            var n = ReadCount(r, 4);
            var ids = new int[n];
            for (var i = 0; i < n; i++)
            {
                ids[i] = r.ReadInt32();
                // List IDs must lie in [0, PartitionSize) and be strictly increasing, so 3, 7, 7
                // fails on the second 7.
                if (ids[i] is < 0 or >= AccessDocuments.PartitionSize || i > 0 && ids[i] <= ids[i - 1])
                    throw new InvalidDataException("Invalid access document IDs.");
            }
            return new AccessDocuments(ids, null);
        }
        if (kind != 1) throw new InvalidDataException("Unknown access block kind.");
        var count = ReadCount(r, 8);
        if (count > 16384) throw new InvalidDataException("Invalid access bitmap length.");
        var words = new ulong[count];
        for (var i = 0; i < count; i++) words[i] = r.ReadUInt64();
        return new AccessDocuments(null, words);
    });

    /// <summary>
    /// Reads only the declared uncompressed size, with the same marker and limit checks as Decode
    /// but without decompressing or hashing.
    /// </summary>
    internal static int PayloadLength(byte[] blob, int maximum)
    {
        if (blob.Length < 40 || BitConverter.ToInt32(blob, 0) is not (Magic or CompactMagic))
            throw new InvalidDataException("Unknown PgBlob format.");
        var length = BitConverter.ToInt32(blob, 4);
        if (length < 0 || length > maximum)
            throw new InvalidDataException("PgBlob payload exceeds the configured limit.");
        return length;
    }

    public static byte[] EncodeBindings(TokenBinding[] bindings) => Encode(w =>
    {
        w.Write(bindings.Length);
        foreach (var b in bindings)
        {
            w.Write(b.Field);
            w.Write(b.Token);
            WriteAccess(w, b.Holders);
        }
    });

    public static TokenBinding[] DecodeBindings(byte[] blob, int maximum) => Decode(blob, maximum, r =>
    {
        const int minimum = 12;
        var count = ReadCount(r, minimum);
        // With maximum 1,048,576 this allows at most 16,384 bindings.
        if ((long)count * 64 > maximum) throw new InvalidDataException("Decoded bindings exceed the configured limit.");
        var bindings = new TokenBinding[count];
        for (var i = 0; i < bindings.Length; i++)
            bindings[i] = new(r.ReadInt32(), r.ReadInt32(), ReadAccess(r, BitConverter.ToInt32(blob) == Magic));
        return bindings;
    });

    public static byte[] EncodeBlock(PostingBlock block) => Encode(w =>
    {
        w.Write(block.Access.Length);
        foreach (var access in block.Access) WriteAccess(w, access);
        w.Write(block.Rows.Length);
        foreach (var p in block.Rows) { w.Write(p.Token); w.Write(p.Document); w.Write(p.Access); }
    });

    public static PostingBlock DecodeBlock(byte[] blob, int maximum) => Decode(blob, maximum, r =>
    {
        const int access = 4;
        var accessCount = ReadCount(r, access);
        if ((long)accessCount * access * 8 > maximum) throw new InvalidDataException("Decoded ACL exceeds the configured limit.");
        var acl = new HolderSet[accessCount];
        for (var i = 0; i < acl.Length; i++) acl[i] = ReadAccess(r, BitConverter.ToInt32(blob) == Magic);
        var n = ReadCount(r, 12);
        var postings = new Posting[n];
        for (var i = 0; i < postings.Length; i++)
        {
            postings[i] = new(r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
            // The unsigned cast makes a negative access index fail the same test as one past the
            // end. Tokens must not decrease, and document order is not checked here.
            if ((uint)postings[i].Access >= (uint)acl.Length || i > 0 && postings[i].Token < postings[i - 1].Token)
                throw new InvalidDataException("Invalid posting block.");
        }
        return new PostingBlock(postings, acl);
    });

    public static PostingBlock BuildBlock(IEnumerable<(int Token, int Document, Guid[] AccessIds)> rows) =>
        BuildBlock(rows.Select(r => (r.Token, r.Document, new HolderSet(r.AccessIds))));

    /// <summary>
    /// Equal holder sets, by HolderSet's own equality, share one index assigned in first-seen
    /// order. Postings are then sorted by token, then document. Example: rows (5,2,A), (3,1,B),
    /// (5,1,A) give access [A, B] and postings (3,1,1), (5,1,0), (5,2,0).
    /// </summary>
    public static PostingBlock BuildBlock(IEnumerable<(int Token, int Document, HolderSet HolderIds)> rows)
    {
        var index = new Dictionary<HolderSet, int>();
        var access = new List<HolderSet>();
        var postings = new List<Posting>();
        foreach (var row in rows)
        {
            var holders = row.HolderIds;
            if (!index.TryGetValue(holders, out var accessIndex))
            {
                accessIndex = index.Count;
                index[holders] = accessIndex;
                access.Add(row.HolderIds);
            }
            postings.Add(new(row.Token, row.Document, accessIndex));
        }
        postings.Sort((a, b) => a.Token == b.Token ? a.Document.CompareTo(b.Document) : a.Token.CompareTo(b.Token));
        return new PostingBlock([.. postings], [.. access]);
    }

    private static byte[] Encode(Action<BinaryWriter> write)
    {
        using var raw = new MemoryStream();
        // The writer is disposed before ToArray so its buffered output is flushed, and leaveOpen
        // keeps the stream usable.
        using (var payload = new BinaryWriter(raw, System.Text.Encoding.UTF8, true)) write(payload);
        var rawBytes = raw.ToArray();
        using var stored = new MemoryStream();
        // Brotli's minimum level is materially faster on this codec hot path.
        using (var writer = new BinaryWriter(stored, System.Text.Encoding.UTF8, true))
        {
            writer.Write(CompactMagic);
            writer.Write(rawBytes.Length);
            writer.Write(SHA256.HashData(rawBytes));
        }
        // Disposing the BrotliStream completes the compressed data, so ToArray must come after
        // this block.
        using (var brotli = new BrotliStream(stored, CompressionLevel.Fastest, true)) brotli.Write(rawBytes);
        return stored.ToArray();
    }

    private static T Decode<T>(byte[] blob, int maximum, Func<BinaryReader, T> read)
    {
        using var memory = new MemoryStream(blob, false);
        using var reader = new BinaryReader(memory);
        if (blob.Length < 40 || reader.ReadInt32() is not (Magic or CompactMagic))
            throw new InvalidDataException("Unknown PgBlob format.");
        var length = reader.ReadInt32();
        if (length < 0 || length > maximum) throw new InvalidDataException("PgBlob payload exceeds the configured limit.");
        var checksum = reader.ReadBytes(32);
        var raw = new byte[length];
        using (var brotli = new BrotliStream(memory, CompressionMode.Decompress, true))
        {
            // ReadExactly throws if the data ends early, and the extra ReadByte rejects anything
            // past the declared length.
            brotli.ReadExactly(raw);
            if (brotli.ReadByte() != -1) throw new InvalidDataException("Unexpected payload length.");
        }
        if (!CryptographicOperations.FixedTimeEquals(checksum, SHA256.HashData(raw)))
            throw new InvalidDataException("PgBlob checksum mismatch.");
        using var payload = new MemoryStream(raw, false);
        using var payloadReader = new BinaryReader(payload);
        var value = read(payloadReader);
        // A decoder that stops before the end of its payload fails here.
        if (payload.Position != payload.Length) throw new InvalidDataException("Trailing PgBlob data.");
        return value;
    }

    /// <summary>
    /// Rejects counts larger than the remaining bytes divided by the minimum item size. With 20
    /// bytes left and 4 bytes per item, at most 5 is accepted, so allocations stay bounded by the
    /// data.
    /// </summary>
    private static int ReadCount(BinaryReader r, int minimumBytes)
    {
        var n = r.ReadInt32();
        if (n < 0 || n > (r.BaseStream.Length - r.BaseStream.Position) / minimumBytes)
            throw new InvalidDataException("Invalid PgBlob count.");
        return n;
    }

    private static void WriteAccess(BinaryWriter writer, HolderSet access)
    {
        writer.Write(access.Ids is null ? 1 : 0);
        if (access.Ids is { } ids)
        {
            writer.Write(ids.Length);
            foreach (var id in ids) writer.Write(id);
        }
        else WriteGuids(writer, access.Legacy);
    }

    /// <summary>
    /// With legacy set, the holder set is always a GUID list. Otherwise, kind 1 is a GUID list and
    /// kind 0 a holder ID list, whose IDs must be positive and strictly increasing.
    /// </summary>
    private static HolderSet ReadAccess(BinaryReader reader, bool legacy)
    {
        if (legacy) return new(ReadGuids(reader));
        var kind = reader.ReadInt32();
        if (kind == 1) return new(ReadGuids(reader));
        if (kind != 0) throw new InvalidDataException("Invalid ACL format.");
        var count = ReadCount(reader, 4);
        var ids = new int[count];
        for (var i = 0; i < ids.Length; i++)
        {
            ids[i] = reader.ReadInt32();
            if (ids[i] <= 0 || i > 0 && ids[i] <= ids[i - 1]) throw new InvalidDataException("Unordered holder IDs.");
        }
        return new(ids);
    }

    private static void WriteGuids(BinaryWriter w, Guid[] ids)
    {
        w.Write(ids.Length);
        foreach (var id in ids) w.Write(id.ToByteArray());
    }

    private static Guid[] ReadGuids(BinaryReader r)
    {
        var n = ReadCount(r, 16);
        if (n == 0) return [];
        var ids = new Guid[n];
        for (var i = 0; i < ids.Length; i++) ids[i] = new(r.ReadBytes(16));
        return ids;
    }
}
