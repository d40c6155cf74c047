/*
 * Part of the Graph stand-in: evaluates an OData $filter on stored JSON items, in the forms that
 * OfficeEmailClient writes: "and", eq ne lt gt le ge, contains/startsWith/endsWith, quoted strings
 * with '' escapes, true/false, unquoted dates and date-times, and an any(x: ...) lambda over a
 * collection. A path that an item does not have matches nothing. A malformed filter throws
 * FormatException, which the stand-in answers with 400.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using Scope = System.Collections.Generic.Dictionary<string, System.Text.Json.Nodes.JsonNode>;

class Filter
{
    private List<string> _tokens;
    private int _at;

    public static Func<JsonNode, bool> Parse(string text)
    {
        var parser = new Filter
        {
            _tokens = Regex.Matches(text, @"'(?:[^']|'')*'|\d{4}-\d{2}-\d{2}(?:T[\d:.]+(?:Z|[+-]\d{2}:\d{2})?)?|[(),:]|[^\s(),:']+")
                .Select(m => m.Value).ToList()
        };
        var test = parser.And();
        if (parser._at != parser._tokens.Count)
            throw new FormatException($"Invalid filter clause: unexpected '{parser._tokens[parser._at]}'.");
        // The item itself is bound to the empty name; a lambda binds its range variable.
        return item => test(new Scope { [""] = item });
    }

    private string Next() =>
        _at < _tokens.Count ? _tokens[_at++] : throw new FormatException("Invalid filter clause: it ends too early.");

    private bool Peek(string token) =>
        _at < _tokens.Count && string.Equals(_tokens[_at], token, StringComparison.OrdinalIgnoreCase);

    private void Expect(string token)
    {
        if (!string.Equals(Next(), token, StringComparison.OrdinalIgnoreCase))
            throw new FormatException($"Invalid filter clause: '{token}' expected.");
    }

    private Func<Scope, bool> And()
    {
        var test = Term();
        // Only and joins terms here. An or makes Parse throw on an unexpected token, which is
        // answered with 400, whereas Graph's $filter accepts or.
        while (Peek("and"))
        {
            _at++;
            var left = test;
            var right = Term();
            test = scope => left(scope) && right(scope);
        }
        return test;
    }

    private Func<Scope, bool> Term()
    {
        var word = Next();
        if (Peek("("))
        {
            _at++;
            if (word.EndsWith("/any", StringComparison.OrdinalIgnoreCase))
            {
                var variable = Next();
                Expect(":");
                var body = And();
                Expect(")");
                return scope => Resolve(scope, word[..^4]) is JsonArray items &&
                    items.Any(item => body(new Scope(scope) { [variable] = item }));
            }
            var field = Next();
            Expect(",");
            var value = Literal() as string ?? throw new FormatException($"Invalid filter clause: {word} takes a string.");
            Func<string, bool> function = word.ToLowerInvariant() switch
            {
                "contains" => text => text.Contains(value, StringComparison.OrdinalIgnoreCase),
                "startswith" => text => text.StartsWith(value, StringComparison.OrdinalIgnoreCase),
                "endswith" => text => text.EndsWith(value, StringComparison.OrdinalIgnoreCase),
                _ => throw new FormatException($"Invalid filter clause: unknown function '{word}'.")
            };
            Expect(")");
            return scope => Resolve(scope, field) is JsonValue found && found.TryGetValue(out string text) && function(text);
        }
        Func<int, bool> holds = Next().ToLowerInvariant() switch
        {
            "eq" => c => c == 0,
            "ne" => c => c != 0,
            "lt" => c => c < 0,
            "gt" => c => c > 0,
            "le" => c => c <= 0,
            "ge" => c => c >= 0,
            var op => throw new FormatException($"Invalid filter clause: unknown operator '{op}'.")
        };
        var literal = Literal();
        return scope => Compare(Resolve(scope, word), literal) is int c && holds(c);
    }

    /// <summary>
    /// Numeric literals are refused here with a FormatException, unlike OData, which accepts
    /// numbers in $filter.
    /// </summary>
    private object Literal()
    {
        var token = Next();
        if (token.StartsWith('\''))
            return token[1..^1].Replace("''", "'");
        if (token is "true" or "false")
            return token == "true";
        if (Regex.IsMatch(token, @"^\d{4}-\d{2}-\d{2}"))
            return DateTimeOffset.Parse(token, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
        throw new FormatException($"Invalid filter clause: '{token}' is not a value.");
    }

    private static int? Compare(JsonNode node, object literal)
    {
        if (node is not JsonValue value)
            return null;
        switch (literal)
        {
            case bool flag:
                return value.TryGetValue(out bool b) ? (b == flag ? 0 : 1) : null;
            case DateTimeOffset date:
                return value.TryGetValue(out string text) && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var stored)
                    ? stored.CompareTo(date) : null;
            default:
                return value.TryGetValue(out string t) ? string.Compare(t, (string)literal, StringComparison.OrdinalIgnoreCase) : null;
        }
    }

    /// <summary>
    /// Walks a path such as from/emailAddress/address, names compared case-insensitively. A first
    /// segment that a lambda bound starts from that variable instead of the item.
    /// </summary>
    private static JsonNode Resolve(Scope scope, string path)
    {
        var parts = path.Split('/').ToList();
        var node = scope[""];
        if (scope.TryGetValue(parts[0], out var bound))
        {
            node = bound;
            parts.RemoveAt(0);
        }
        foreach (var part in parts)
            node = (node as JsonObject)?.FirstOrDefault(p => string.Equals(p.Key, part, StringComparison.OrdinalIgnoreCase)).Value;
        return node;
    }
}
