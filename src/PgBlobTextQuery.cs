/*
 * Builds the PostgreSQL tsquery text for a search pattern and appends the parameters it binds. The
 * pattern goes through websearch_to_tsquery with the russian configuration. Words made only of
 * letters also get prefix matching, and a document-number lexeme, when one is derived, is OR-ed
 * in.
 */
using Cyriren.SearchEngine.Internals;

namespace Cyriren.SearchEngine.PgBlob;

internal static class PgBlobTextQuery
{
    /// <summary>Builds the tsquery expression for a pattern and adds its parameters.</summary>
    internal static string Build(string pattern, List<(string Name, object? Value)> parameters)
    {
        parameters.Add(("pattern", pattern));
        var query = "websearch_to_tsquery('russian',@pattern)";
        var words = PrefixWords(pattern);
        // With one word, its normalized form is OR-ed with a prefix match on the lowercased word.
        if (words is { Length: 1 } singlePrefixWords)
        {
            parameters.Add(("prefixWord", singlePrefixWords[0]));
            query = "(" + query + " || (quote_literal(lower(@prefixWord)) || ':*')::tsquery)";
        }
        else if (words is { Length: > 1 } prefixWords)
        {
            // With several words, the base query is replaced. Each word becomes its normalized
            // form OR its prefix, and the parts are AND-ed. Words that normalize to nothing are
            // dropped, and if every word is dropped the result is an empty tsquery.
            parameters.Add(("prefixWords", prefixWords));
            query = "(select coalesce(string_agg('(' || (q || (quote_literal(lower(word)) || ':*')::tsquery)::text || ')',' & '),'')::tsquery\n" +
                    " from unnest(@prefixWords) words(word)\n" +
                    " cross join lateral (select websearch_to_tsquery('russian',word) q) normalized\n" +
                    " where numnode(q)>0)";
        }
        if (DocumentNumberSearch.QueryLexeme(pattern) is { } lexeme)
        {
            parameters.Add(("numberLexeme", lexeme));
            query = "(" + query + " || quote_literal(@numberLexeme)::tsquery)";
        }
        return query;
    }

    /// <summary>
    /// Returns null, which turns prefix matching off, when the pattern has anything but letters and
    /// whitespace. It also returns null for the word "or", which websearch_to_tsquery reads as an
    /// operator, and for a word over 512 characters. An empty or blank pattern yields an empty
    /// array and no prefix clause.
    /// </summary>
    private static string[]? PrefixWords(string pattern)
    {
        foreach (var c in pattern)
            if (!char.IsLetter(c) && !char.IsWhiteSpace(c)) return null;
        var words = pattern.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return words.Any(w => w.Equals("or", StringComparison.OrdinalIgnoreCase) || w.Length > 512) ? null : words;
    }
}
