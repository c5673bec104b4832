// Stand-in for the outside framework Cyriren.SearchEngine: the query base class and the parser of the
// textual query language (see README, "Query syntax").
using System.Globalization;
using System.Text;
using Cyriren.SearchEngine.Queries;

namespace Cyriren.SearchEngine;

public abstract class Query
{
    private static readonly HashSet<string> Keywords = ["all", "and", "or", "not", "has", "any", "is", "null", "in", "contains"];

    public static AllwaysQuery AllwaysQuery { get; } = new();

    /// <summary>Parses a query expression; null or blank gives null, a malformed one throws ArgumentException.</summary>
    public static Query? Parse(string? expression)
    {
        if (string.IsNullOrWhiteSpace(expression)) return null;
        var parser = new Parser(expression);
        var query = parser.Or();
        if (!parser.End) throw parser.Error("unexpected text");
        return query;
    }

    public override bool Equals(object? obj) => obj is Query other && other.GetType() == GetType() && other.ToString() == ToString();
    public override int GetHashCode() => (ToString() ?? "").GetHashCode();

    protected static string Field(string name) =>
        name.Length > 0 && (char.IsLetter(name[0]) || name[0] == '_') && name.All(IsNameChar) && !Keywords.Contains(name.ToLowerInvariant())
            ? name : "`" + name.Replace("`", "``") + "`";

    protected static string Quote(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    private static bool IsNameChar(char c) => char.IsLetterOrDigit(c) || c is '_' or '.' or '-';

    private sealed class Parser(string text)
    {
        private int _at;

        public bool End { get { Skip(); return _at == text.Length; } }

        public ArgumentException Error(string message) => new($"Invalid query at {_at}: {message}.");

        public Query Or()
        {
            var left = And();
            while (Keyword("or")) left = new OrQuery(left, And());
            return left;
        }

        private Query And()
        {
            var left = Unary();
            while (Keyword("and")) left = new AndQuery(left, Unary());
            return left;
        }

        private Query Unary()
        {
            if (Keyword("not")) return new NotQuery(Unary());
            if (Symbol("("))
            {
                var inner = Or();
                Expect(")");
                return inner;
            }
            if (Keyword("all")) return AllwaysQuery;
            var name = Name();
            if (Keyword("has")) return Keyword("any") ? new HasTokensQuery(name) : new HasTokenQuery(name, long.Parse(Number(), CultureInfo.InvariantCulture));
            if (Keyword("is")) return Keyword("null") ? new IsNullQuery(name) : throw Error("'null' expected");
            if (Keyword("contains")) return new ContainsTextQuery(name, String());
            if (Keyword("in")) return Range(name);
            Expect("=");
            Skip();
            if (Peek('"')) return new StringEqualsQuery(name, String());
            if (Keyword("date")) return new DateTimeEqualsQuery(name, Date(String()));
            if (Keyword("guid")) return new GuidEqualsQuery(name, Guid.TryParse(String(), out var guid) ? guid : throw Error("bad guid"));
            var number = Number();
            if (Symbol("m")) return new DecimalEqualsQuery(name, decimal.Parse(number, NumberStyles.Number, CultureInfo.InvariantCulture));
            return new NumberEqualsQuery(name, long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) ? value : throw Error("bad number"));
        }

        private Query Range(string name)
        {
            var kind = Word();
            Skip();
            var from = Peek('[') ? RangeLimitsInclusion.From : Peek('(') ? RangeLimitsInclusion.None : throw Error("'[' or '(' expected");
            _at++;
            var close = text.IndexOfAny([']', ')'], _at);
            var limits = close < 0 ? throw Error("']' or ')' expected") : text[_at..close].Split("..");
            if (limits.Length != 2) throw Error("'..' expected");
            var inclusion = from | (text[close] == ']' ? RangeLimitsInclusion.To : RangeLimitsInclusion.None);
            _at = close + 1;
            var (low, high) = (limits[0].Trim(), limits[1].Trim());
            return kind switch
            {
                "number" => new NumberRangeQuery(name, Limit(low, Integer), Limit(high, Integer), inclusion),
                "decimal" => new DecimalRangeQuery(name, Limit(low, s => decimal.Parse(s, NumberStyles.Number, CultureInfo.InvariantCulture)), Limit(high, s => decimal.Parse(s, NumberStyles.Number, CultureInfo.InvariantCulture)), inclusion),
                "date" => new DateTimeRangeQuery(name, Limit(low, Date), Limit(high, Date), inclusion),
                _ => throw Error("range kind must be number, decimal or date")
            };
        }

        private T? Limit<T>(string value, Func<string, T> parse) where T : struct
        {
            if (value.Length == 0) return null;
            try { return parse(value); }
            catch (FormatException) { throw Error($"bad limit '{value}'"); }
            catch (OverflowException) { throw Error($"bad limit '{value}'"); }
        }

        private static long Integer(string value) => long.Parse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);

        private DateTime Date(string value) =>
            DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date) ? date : throw Error("bad date");

        private string Name()
        {
            Skip();
            if (!Symbol("`")) return Word() is { Length: > 0 } word && (char.IsLetter(word[0]) || word[0] == '_') ? word : throw Error("token name expected");
            var name = new StringBuilder();
            while (true)
            {
                if (_at == text.Length) throw Error("unterminated name");
                if (text[_at] == '`' && (_at + 1 == text.Length || text[_at + 1] != '`')) { _at++; return name.ToString(); }
                if (text[_at] == '`') _at++;
                name.Append(text[_at++]);
            }
        }

        private string Word()
        {
            Skip();
            var start = _at;
            while (_at < text.Length && IsNameChar(text[_at])) _at++;
            return text[start.._at];
        }

        private string Number()
        {
            Skip();
            var start = _at;
            if (_at < text.Length && text[_at] == '-') _at++;
            while (_at < text.Length && (char.IsDigit(text[_at]) || text[_at] == '.')) _at++;
            return _at > start ? text[start.._at] : throw Error("number expected");
        }

        private string String()
        {
            Skip();
            if (!Peek('"')) throw Error("string expected");
            _at++;
            var value = new StringBuilder();
            while (true)
            {
                if (_at == text.Length) throw Error("unterminated string");
                var c = text[_at++];
                if (c == '"') return value.ToString();
                if (c == '\\')
                {
                    if (_at == text.Length) throw Error("unterminated string");
                    c = text[_at++];
                }
                value.Append(c);
            }
        }

        private bool Keyword(string word)
        {
            Skip();
            var end = _at + word.Length;
            if (end > text.Length || string.Compare(text, _at, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) != 0
                || end < text.Length && IsNameChar(text[end])) return false;
            _at = end;
            return true;
        }

        private bool Symbol(string symbol)
        {
            Skip();
            if (string.CompareOrdinal(text, _at, symbol, 0, symbol.Length) != 0) return false;
            _at += symbol.Length;
            return true;
        }

        private void Expect(string symbol)
        {
            if (!Symbol(symbol)) throw Error($"'{symbol}' expected");
        }

        private bool Peek(char c) => _at < text.Length && text[_at] == c;

        private void Skip()
        {
            while (_at < text.Length && char.IsWhiteSpace(text[_at])) _at++;
        }
    }
}
