/*
 * Pairs a stored document with its last update time.
 */
using Cyriren.SearchEngine.Api;

namespace Cyriren.SearchEngine.PgBlob;

public sealed record PgBlobStoredDocument(Document Document,DateTime LastUpdateTime);
