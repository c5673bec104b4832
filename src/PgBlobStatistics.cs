/*
 * Groups cache, SQL, query, sort, block ACL and demand counters into one immutable positional
 * record.
 */
using System.Collections.Concurrent;
namespace Cyriren.SearchEngine.PgBlob;

/// <summary>
/// Only the first eight counters are required; every later parameter defaults to zero (false for
/// IncrementalSortWindowsAvailable), so a caller may pass just those eight and the rest read as
/// zero. As a record, two instances compare equal when every value matches, and a with-expression
/// copies one while changing chosen fields. Most counters are long, but DocumentSortMilliseconds is
/// a double and DemandBufferedDocuments an int.
/// </summary>
public sealed record PgBlobStatistics(long CacheBytes, long CacheHits, long CacheMisses,
    long CacheEvictions, long SqlCommands, long BytesRead, long BytesWritten, long Flushes,
    long CachePeakBytes = 0, long Queries = 0, long FailedQueries = 0,
    long QueryWorkspacePeakBytes = 0, long ActiveQueryWorkspaceBytes = 0,
    long CanonicalProfileResolutions = 0, long ProfileInputHolders = 0,
    long ProfileEffectiveHolders = 0, long ProfileDocumentHolders = 0,
    long QueryResultCacheHits = 0, long CacheLoadWaits = 0,
    long PostingBlocksShared = 0, long PostingBlocksRead = 0,
    long TokenResultCacheHits = 0, long DocumentPageCacheHits = 0,
    long SortPageCacheHits = 0, long SelectiveDocumentSorts = 0,
    long DocumentIdentityCacheHits = 0, long DocumentSorts = 0,
    long SortCandidateDocuments = 0, long SortCatalogValues = 0,
    long SortPostingRows = 0, long SortProbeFallbacks = 0,
    long CandidateSortPlans = 0, double DocumentSortMilliseconds = 0,
    long BlockAclClasses = 0, long BlockAclEvaluations = 0, long BlockAclCacheHits = 0,
    long DemandPages = 0, long DemandCounts = 0, long DemandWideCountsSkipped = 0,
    int DemandBufferedDocuments = 0, long DemandDropped = 0, long DemandPersistedDocuments = 0,
    long SortWindowCacheHits = 0, long SortWindowRepairs = 0,
    long SortWindowRevalidations = 0, long SortWindowRepairDocuments = 0,
    long SortWindowRebuilds = 0, bool IncrementalSortWindowsAvailable = false);
