using Cyriren.SearchEngine.Api;

namespace Cyriren.SearchEngine.PgBlob;

public sealed partial class PgBlobProvider : ISearchEngine, IAsyncDisposable
{
}
