/*
 * Reports a PgBlob schema whose version differs from the required one, keeping the found version,
 * null when absent, and the reason.
 */
using Cyriren.SearchEngine.Api;

namespace Cyriren.SearchEngine.PgBlob;

public sealed class PgBlobSchemaMismatchException(int? actualVersion,int expectedVersion,string reason):InvalidOperationException($"Схема PgBlob v{actualVersion?.ToString()??"отсутствует"}, требуется v{expectedVersion}. {reason}")
{
    public int? ActualVersion=>actualVersion;

    public int ExpectedVersion=>expectedVersion;
}
