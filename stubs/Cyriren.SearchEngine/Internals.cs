// Stand-in for the outside framework Cyriren.SearchEngine: the internal helpers that storage providers use.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Cyriren.SearchEngine.Api;
using Cyriren.SearchEngine.Queries;

namespace Cyriren.SearchEngine.Internals;

public sealed class TokenEntity
{
    public string Name { get; set; } = "";
    public long ValueId { get; set; }
    public Guid[] Holders { get; set; } = [];
    public string? String { get; set; }
    public long? Int { get; set; }
    public decimal? Money { get; set; }
    public DateTime? DateTime { get; set; }
    public Guid? Guid { get; set; }
    public string[]? Terms { get; set; }
    public string? Text { get; set; }
}

public sealed class DocumentEntity
{
    public Guid Id { get; set; }
    public Guid[] Holders { get; set; } = [];
    public TokenEntity[] Tokens { get; set; } = [];
}

public static class PatchHelper
{
    /// <summary>
    /// Converts an API document to the stored form: names in lower case, terms distinct and ordered,
    /// and a value id derived from the value where the caller gave none.
    /// </summary>
    public static DocumentEntity ConvertApiDocumentToDocumentEntity(Document document) => new()
    {
        Id = document.Id,
        Holders = [.. document.Holders],
        Tokens = [.. document.Tokens.Select(t => new TokenEntity
        {
            Name = t.TokenName.ToLowerInvariant(),
            ValueId = t.ValueId != 0 ? t.ValueId : ValueId(t),
            Holders = [.. t.Holders],
            String = t.StringValue,
            Int = t.NumberValue,
            Money = t.DecimalValue,
            DateTime = t.DateTimeValue,
            Guid = t.GuidValue,
            Text = t.TextValue,
            Terms = t.Terms?.Select(v => v.Value).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray()
        })]
    };

    /// <summary>A stable 64-bit hash of the typed value, always above the int range (see SearchEngine.IsValueId).</summary>
    private static long ValueId(Token t)
    {
        var value = string.Join('\u001f', "s" + t.StringValue, "n" + t.NumberValue?.ToString(CultureInfo.InvariantCulture),
            "d" + t.DecimalValue?.ToString(CultureInfo.InvariantCulture), "t" + t.DateTimeValue?.ToString("o", CultureInfo.InvariantCulture),
            "g" + t.GuidValue, "x" + t.TextValue);
        var hash = BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
        return (long)(hash >> 2) | (1L << 32);
    }
}

public static class ScalarStorage
{
    /// <summary>
    /// Brings a query's values to the stored form: date values are kept as wall-clock time without a
    /// kind, as they are stored.
    /// </summary>
    public static Query Normalize(Query query) => query switch
    {
        DateTimeEqualsQuery q => new DateTimeEqualsQuery(q.TokenName, Unspecified(q.Value)),
        DateTimeRangeQuery q => new DateTimeRangeQuery(q.TokenName, q.From is { } from ? Unspecified(from) : null, q.To is { } to ? Unspecified(to) : null, q.RangeLimitsInclusion),
        _ => query
    };

    private static DateTime Unspecified(DateTime value) => DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
}

public sealed class NumberSearchCapacityException(string message) : InvalidOperationException(message);

/// <summary>
/// Number lexemes let a text search find a number however it was written ("1 500,50", "1500.5"): each
/// number of a text becomes one lexeme "n" + its invariant value without trailing zeros.
/// </summary>
public static partial class DocumentNumberSearch
{
    [GeneratedRegex(@"(?<![\d.,])\d{1,3}(?:[ \u00a0]\d{3})+(?:[.,]\d+)?(?![\d])|\d+(?:[.,]\d+)?")]
    private static partial Regex NumberPattern();

    /// <summary>The distinct number lexemes of a text, ordered; throws past budgetBytes (48 bytes plus two a char each).</summary>
    public static string[] Extract(string? text, long budgetBytes)
    {
        if (string.IsNullOrEmpty(text)) return [];
        var lexemes = new SortedSet<string>(StringComparer.Ordinal);
        long bytes = 0;
        foreach (Match match in NumberPattern().Matches(text))
            if (Lexeme(match.Value) is { } lexeme && lexemes.Add(lexeme))
            {
                bytes += 48 + lexeme.Length * 2L;
                if (bytes > budgetBytes) throw new NumberSearchCapacityException("Number lexemes exceed the budget.");
            }
        return [.. lexemes];
    }

    /// <summary>The lexeme of a pattern that is one number, else null.</summary>
    public static string? QueryLexeme(string pattern)
    {
        var trimmed = pattern.Trim();
        var match = NumberPattern().Match(trimmed);
        return match.Success && match.Length == trimmed.Length ? Lexeme(trimmed) : null;
    }

    private static string? Lexeme(string number)
    {
        var plain = number.Replace(" ", "").Replace("\u00a0", "").Replace(',', '.');
        return decimal.TryParse(plain, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)
            ? "n" + (value / 1.000000000000000000000000000000000m).ToString(CultureInfo.InvariantCulture)
            : null;
    }
}
