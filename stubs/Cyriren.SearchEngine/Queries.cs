// Stand-in for the outside framework Cyriren.SearchEngine: the query types. Each prints itself in the
// query language that Query.Parse reads, so Parse(q.ToString()) gives back an equal query.
using System.Globalization;

namespace Cyriren.SearchEngine.Queries;

[Flags]
public enum RangeLimitsInclusion { None = 0, From = 1, To = 2, Both = From | To }

public sealed class AllwaysQuery : Query
{
    public override string ToString() => "all";
}

public sealed class HasTokenQuery(string tokenName, long tokenId) : Query
{
    public string TokenName => tokenName;
    public long TokenId => tokenId;
    public override string ToString() => $"{Field(TokenName)} has {TokenId}";
}

public sealed class HasTokensQuery(string tokenName) : Query
{
    public string TokenName => tokenName;
    public override string ToString() => $"{Field(TokenName)} has any";
}

public sealed class IsNullQuery(string tokenName) : Query
{
    public string TokenName => tokenName;
    public override string ToString() => $"{Field(TokenName)} is null";
}

public sealed class StringEqualsQuery(string tokenName, string value) : Query
{
    public string TokenName => tokenName;
    public string Value => value;
    public override string ToString() => $"{Field(TokenName)} = {Quote(Value)}";
}

public sealed class NumberEqualsQuery(string tokenName, long value) : Query
{
    public string TokenName => tokenName;
    public long Value => value;
    public override string ToString() => $"{Field(TokenName)} = {Value.ToString(CultureInfo.InvariantCulture)}";
}

public sealed class DecimalEqualsQuery(string tokenName, decimal value) : Query
{
    public string TokenName => tokenName;
    public decimal Value => value;
    public override string ToString() => $"{Field(TokenName)} = {Value.ToString(CultureInfo.InvariantCulture)}m";
}

public sealed class DateTimeEqualsQuery(string tokenName, DateTime value) : Query
{
    public string TokenName => tokenName;
    public DateTime Value => value;
    public override string ToString() => $"{Field(TokenName)} = date{Quote(Value.ToString("o", CultureInfo.InvariantCulture))}";
}

public sealed class GuidEqualsQuery(string tokenName, Guid value) : Query
{
    public string TokenName => tokenName;
    public Guid Value => value;
    public override string ToString() => $"{Field(TokenName)} = guid{Quote(Value.ToString("D"))}";
}

/// <summary>A range over one kind of value; a null limit is open.</summary>
public abstract class RangeQuery<T>(string tokenName, T? from, T? to, RangeLimitsInclusion inclusion, string kind) : Query
    where T : struct, IFormattable
{
    public string TokenName => tokenName;
    public T? From => from;
    public T? To => to;
    public RangeLimitsInclusion RangeLimitsInclusion => inclusion;

    public override string ToString() =>
        $"{Field(TokenName)} in {kind}{(inclusion.HasFlag(RangeLimitsInclusion.From) ? '[' : '(')}{Limit(From)}..{Limit(To)}{(inclusion.HasFlag(RangeLimitsInclusion.To) ? ']' : ')')}";

    private static string Limit(T? value) => value?.ToString(typeof(T) == typeof(DateTime) ? "o" : null, CultureInfo.InvariantCulture) ?? "";
}

public sealed class NumberRangeQuery(string tokenName, long? from, long? to, RangeLimitsInclusion inclusion = RangeLimitsInclusion.Both)
    : RangeQuery<long>(tokenName, from, to, inclusion, "number");

public sealed class DecimalRangeQuery(string tokenName, decimal? from, decimal? to, RangeLimitsInclusion inclusion = RangeLimitsInclusion.Both)
    : RangeQuery<decimal>(tokenName, from, to, inclusion, "decimal");

public sealed class DateTimeRangeQuery(string tokenName, DateTime? from, DateTime? to, RangeLimitsInclusion inclusion = RangeLimitsInclusion.Both)
    : RangeQuery<DateTime>(tokenName, from, to, inclusion, "date");

public sealed class ContainsTextQuery(string tokenName, string pattern) : Query
{
    public string TokenName => tokenName;
    public string Pattern => pattern;
    public override string ToString() => $"{Field(TokenName)} contains {Quote(Pattern)}";
}

public sealed class AndQuery(Query left, Query right) : Query
{
    public IEnumerable<Query> Queries { get; } = [left, right];
    public override string ToString() => $"({left} and {right})";
}

public sealed class OrQuery(Query left, Query right) : Query
{
    public IEnumerable<Query> Queries { get; } = [left, right];
    public override string ToString() => $"({left} or {right})";
}

public sealed class NotQuery(Query query) : Query
{
    public Query Query => query;
    public override string ToString() => $"not {Query}";
}
