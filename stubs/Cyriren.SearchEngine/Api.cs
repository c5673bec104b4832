// Stand-in for the outside framework Cyriren.SearchEngine: the engine contract and its messages.
namespace Cyriren.SearchEngine.Api;

public interface ISearchEngine
{
    Task<CreateIndexResponse> CreateIndex(CreateIndexRequest request, CancellationToken cancellationToken = default);
    Task<DropIndexResponse> DropIndex(DropIndexRequest request, CancellationToken cancellationToken = default);
    Task<GetIndexStateResponse> GetIndexState(GetIndexStateRequest request, CancellationToken cancellationToken = default);
    Task<PutDocumentsResponse> PutDocuments(PutDocumentsRequest request, CancellationToken cancellationToken = default);
    Task<PatchDocumentsResponse> PatchDocuments(PatchDocumentsRequest request, CancellationToken cancellationToken = default);
    Task<DeleteDocumentResponse> DeleteDocument(DeleteDocumentRequest request, CancellationToken cancellationToken = default);
    Task<DeleteDocumentResponse> DeleteDocuments(DeleteDocumentsRequest request, CancellationToken cancellationToken = default);
    Task<LoadDocumentsResponse> LoadDocuments(LoadDocumentsRequest request, CancellationToken cancellationToken = default);
    Task<SearchDocumentsResponse> SearchDocuments(SearchDocumentsRequest request, CancellationToken cancellationToken = default);
    Task<CountDocumentsResponse> CountDocuments(CountDocumentsRequest request, CancellationToken cancellationToken = default);
    Task<RankedSearchDocumentsResponse> RankedSearchDocuments(RankedSearchDocumentsRequest request, CancellationToken cancellationToken = default);
    Task<TokensByNamesResponse> TokensByNames(TokensByNamesRequest request, CancellationToken cancellationToken = default);
    Task<SearchTokensResponse> SearchTokens(SearchTokensRequest request, CancellationToken cancellationToken = default);
    Task<MaintainResponse> Maintain(MaintainRequest request, CancellationToken cancellationToken = default);
    Task<WarmupWorkingSetResponse> WarmupWorkingSet(WarmupWorkingSetRequest request, CancellationToken cancellationToken = default);
}

public sealed class TokenTerm
{
    public string Value { get; init; } = "";
}

public sealed class Token
{
    public string TokenName { get; init; } = "";
    /// <summary>0 lets the framework derive the id from the value.</summary>
    public long ValueId { get; init; }
    public Guid[] Holders { get; init; } = [];
    public string? StringValue { get; init; }
    public long? NumberValue { get; init; }
    public decimal? DecimalValue { get; init; }
    public DateTime? DateTimeValue { get; init; }
    public Guid? GuidValue { get; init; }
    public string? TextValue { get; init; }
    public TokenTerm[]? Terms { get; init; }
}

public sealed class Document
{
    public Guid Id { get; init; }
    public Guid[] Holders { get; init; } = [];
    public Token[] Tokens { get; init; } = [];
}

public sealed class TokenPatch
{
    public string Name { get; init; } = "";
    public long ValueId { get; init; }
    public Guid[] Holders { get; init; } = [];
    public string? String { get; init; }
    public long? Number { get; init; }
    public decimal? Decimal { get; init; }
    public DateTime? DateTime { get; init; }
    public Guid? Guid { get; init; }
    public string? Text { get; init; }
    public TokenTerm[]? Terms { get; init; }
}

public sealed class DocumentPatch
{
    public Guid Id { get; init; }
    public Guid[]? Holders { get; init; }
    public Guid[]? AddedHolders { get; init; }
    public Guid[]? RemovedHolders { get; init; }
    public TokenPatch[]? Tokens { get; init; }
}

public sealed class TokenInfo
{
    public long Id { get; init; }
    public long ValueId { get; init; }
    public string TokenName { get; init; } = "";
    public string? StringValue { get; init; }
    public long? NumberValue { get; init; }
    public decimal? DecimalValue { get; init; }
    public DateTime? DateTimeValue { get; init; }
    public Guid? GuidValue { get; init; }
    public string? TextValue { get; init; }
    public string[]? Terms { get; init; }
    /// <summary>Number of documents that carry the token.</summary>
    public int Statistics { get; init; }
}

public sealed class DocumentInfo
{
    public Guid Id { get; init; }
    public DateTime LastUpdateTime { get; init; }
    public int? SourceOrder { get; init; }
    public TokenInfo[] Tokens { get; init; } = [];
}

public enum TokenSortField { String, Number, Decimal, DateTime, Best, SerializedValue, NumericValue }

public enum SortDirection { Ascending, Descending }

public sealed class TokensRequest
{
    public string TokenName { get; init; } = "";
    public int Count { get; init; }
    public TokenSortField SortField { get; init; }
    public SortDirection SortDirection { get; init; }
}

public sealed class CreateIndexRequest
{
    public string IndexName { get; init; } = "";
    public IEnumerable<string> TokenNames { get; init; } = [];
}

public sealed class CreateIndexResponse;

public sealed class DropIndexRequest
{
    public string IndexName { get; init; } = "";
    public TimeSpan? Timeout { get; init; }
}

public sealed class DropIndexResponse;

public sealed class GetIndexStateRequest
{
    public string IndexName { get; init; } = "";
    public bool FullState { get; init; }
}

public sealed class GetIndexStateResponse
{
    public string IndexName { get; init; } = "";
    public int IndexVersion { get; init; }
    public string[] TokenNames { get; init; } = [];
    public IndexVersionState[] Versions { get; init; } = [];
}

public sealed class IndexVersionState
{
    public int Version { get; set; }
    public int TotalDocuments { get; set; }
    public int TasksInProcessingQueue { get; set; }
    public IndexTokenState[] Tokens { get; set; } = [];
}

public sealed class IndexTokenState
{
    public string TokenName { get; set; } = "";
    public int TotalCount { get; set; }
    public int TotalLinks { get; set; }
}

public sealed class PutDocumentsRequest
{
    public string IndexName { get; init; } = "";
    public IReadOnlyList<Document> Documents { get; init; } = [];
}

public sealed class PutDocumentsResponse
{
    public int ProcessedDocumentsCount { get; init; }
}

public sealed class PatchDocumentsRequest
{
    public string IndexName { get; init; } = "";
    public IReadOnlyList<DocumentPatch> DocumentsPatches { get; init; } = [];
}

public sealed class PatchDocumentsResponse
{
    public int ProcessedDocumentsCount { get; init; }
}

public sealed class DeleteDocumentRequest
{
    public string IndexName { get; init; } = "";
    public Guid DocumentId { get; init; }
}

public sealed class DeleteDocumentsRequest
{
    public string IndexName { get; init; } = "";
    public IReadOnlyList<Guid> DocumentIds { get; init; } = [];
}

public sealed class DeleteDocumentResponse;

public sealed class LoadDocumentsRequest
{
    public string IndexName { get; init; } = "";
    public Guid[] DocumentsIds { get; init; } = [];
    public Guid[]? Holders { get; init; }
    /// <summary>Names of the token fields to return.</summary>
    public string[]? TokensToReturn { get; init; }
    public bool WithTerms { get; init; }
}

public sealed class LoadDocumentsResponse
{
    public DocumentInfo[] Documents { get; init; } = [];
}

public sealed class SearchDocumentsRequest
{
    public string IndexName { get; init; } = "";
    public Guid[]? Holders { get; init; }
    public string? QueryExpression { get; init; }
    public string? SortTokenName { get; init; }
    public TokenSortField SortTokenField { get; init; }
    public SortDirection SortTokenDirection { get; init; }
    public int StartIndex { get; init; }
    public int Count { get; init; }
    public string[]? TokensToReturn { get; init; }
}

public sealed class SearchDocumentsResponse
{
    public DocumentInfo[] Documents { get; init; } = [];
}

public sealed class CountDocumentsRequest
{
    public string IndexName { get; init; } = "";
    public Guid[]? Holders { get; init; }
    public string? QueryExpression { get; init; }
}

public sealed class CountDocumentsResponse
{
    public int DocumentsCount { get; init; }
}

public sealed class RankedQueryExpression
{
    public string? QueryExpression { get; init; }
}

public sealed class RankedQueryExpressionGroup
{
    public RankedQueryExpression[] RankedQueryExpressions { get; init; } = [];
}

public sealed class RankedSearchDocumentsRequest
{
    public string IndexName { get; init; } = "";
    public Guid[]? Holders { get; init; }
    public RankedQueryExpressionGroup[] RankedQueryExpressionGroups { get; init; } = [];
    public string? SortTokenName { get; init; }
    public TokenSortField SortTokenField { get; init; }
    public SortDirection SortTokenDirection { get; init; }
    public int StartIndex { get; init; }
    public int Count { get; init; }
    public string[]? TokensToReturn { get; init; }
}

public sealed class RankedSearchDocumentsResponse
{
    public DocumentInfo[] Documents { get; init; } = [];
}

public sealed class TokensByNamesRequest
{
    public string IndexName { get; init; } = "";
    public Guid[] Holders { get; init; } = [];
    public string? DocumentsFilter { get; init; }
    public TokensRequest[] TokensRequests { get; init; } = [];
}

public sealed class TokensByNamesResponse
{
    public TokenInfo[] Tokens { get; init; } = [];
}

public sealed class SearchTokensRequest
{
    public string IndexName { get; init; } = "";
    public Guid[] Holders { get; init; } = [];
    public string? DocumentsFilter { get; init; }
    public TokensRequest[] TokensRequests { get; init; } = [];
    public string? Pattern { get; init; }
}

public sealed class SearchTokensResponse
{
    public TokenInfo[] Tokens { get; init; } = [];
}

public sealed class MaintainOptions
{
    public int MaxFlushPasses { get; init; }
    public Action<string>? Progress { get; init; }
    public bool RepackDocumentIds { get; init; }
    public bool CompactUnusedTokens { get; init; }
}

public sealed class MaintainRequest
{
    public string IndexName { get; init; } = "";
    public MaintainOptions Options { get; init; } = null!;
}

public sealed record MaintenanceState(long Documents, long LastDocumentId, long PendingDocuments, long PendingBytes,
    long PendingAccessDocuments, long PendingAccessBytes, bool TermsReady, bool AccessReady);

public sealed record MaintainResponse(bool Success, string IndexName, MaintenanceState Before, MaintenanceState After,
    long RemovedTokens, bool RepackedDocumentIds, double Seconds);

public sealed class WarmupWorkingSetRequest
{
    public string IndexName { get; init; } = "";
    public int Count { get; init; }
    public int BatchSize { get; init; }
    public int CacheBudgetPercent { get; init; }
    public int AccessBudgetPercent { get; init; }
    public int DemandPercent { get; init; } = 50;
}

public sealed record WarmupWorkingSetResponse(bool Supported, int SelectedDocuments, int DocumentsWarmed, long SortBlocks,
    long AccessBlocks, long AdmittedBytes, long CacheBytes, long CeilingBytes, bool AccessBudgetReached,
    bool DataBudgetReached, int SkippedDocuments, int DemandDocumentsSelected, int RecentDocumentsSelected);
