using System.Text;
using HL7Insight.Core.Parsing;

namespace HL7Insight.Core.Search;

/// <summary>
/// Parses the free-form search language shared by the CLI <c>--query</c> flag and the
/// desktop's empty-state query box, so a search means the same thing everywhere.
/// </summary>
/// <remarks>
/// <code>
/// PID-5.1 = "SMITH"                 quoted strings use double quotes; "" escapes a quote
/// MSH-9.1 ~ ORU                     quotes are optional for simple values
/// MSH-9.1 = ORU AND PID-8 = F       AND, OR, NOT (also &amp;&amp;, ||)
/// NOT (PID-8 = F)                   parentheses group
/// </code>
/// <para>
/// Operators: <c>=</c> or <c>==</c>, <c>!=</c> or <c>&lt;&gt;</c>, <c>&gt;</c>, <c>&lt;</c>,
/// <c>&gt;=</c>, <c>&lt;=</c>, <c>~</c> (contains) and <c>!~</c> (does not contain).
/// </para>
/// </remarks>
public static class QueryParser
{
    private enum TokenKind { FieldPath, Op, Value, And, Or, Not, LParen, RParen }
    private sealed record Token(TokenKind Kind, string Text, int Position);

    public static QueryNode Parse(string expression)
    {
        var tokens = Tokenize(expression);
        var position = 0;
        var node = ParseOr(tokens, ref position);
        if (position < tokens.Count)
            throw new QuerySyntaxException($"Unexpected '{tokens[position].Text}'", tokens[position].Position);
        return node;
    }

    private static QueryNode ParseOr(List<Token> tokens, ref int pos)
    {
        var children = new List<QueryNode> { ParseAnd(tokens, ref pos) };
        while (pos < tokens.Count && tokens[pos].Kind == TokenKind.Or)
        {
            pos++;
            children.Add(ParseAnd(tokens, ref pos));
        }
        return children.Count == 1 ? children[0] : new OrNode(children);
    }

    private static QueryNode ParseAnd(List<Token> tokens, ref int pos)
    {
        var children = new List<QueryNode> { ParseUnary(tokens, ref pos) };
        while (pos < tokens.Count && tokens[pos].Kind == TokenKind.And)
        {
            pos++;
            children.Add(ParseUnary(tokens, ref pos));
        }
        return children.Count == 1 ? children[0] : new AndNode(children);
    }

    private static QueryNode ParseUnary(List<Token> tokens, ref int pos)
    {
        if (pos < tokens.Count && tokens[pos].Kind == TokenKind.Not)
        {
            pos++;
            return new NotNode(ParseUnary(tokens, ref pos));
        }
        return ParsePrimary(tokens, ref pos);
    }

    private static QueryNode ParsePrimary(List<Token> tokens, ref int pos)
    {
        if (pos >= tokens.Count)
            throw new QuerySyntaxException("Expression ended unexpectedly", tokens.Count == 0 ? 0 : tokens[^1].Position);

        if (tokens[pos].Kind == TokenKind.LParen)
        {
            var open = tokens[pos];
            pos++;
            var inner = ParseOr(tokens, ref pos);
            if (pos >= tokens.Count || tokens[pos].Kind != TokenKind.RParen)
                throw new QuerySyntaxException("Missing closing parenthesis", open.Position);
            pos++;
            return inner;
        }

        if (tokens[pos].Kind != TokenKind.FieldPath)
            throw new QuerySyntaxException($"Expected a field path (like PID-5) but found '{tokens[pos].Text}'", tokens[pos].Position);

        var pathToken = tokens[pos++];
        if (!FieldPath.TryParse(pathToken.Text, out var path))
            throw new QuerySyntaxException($"Invalid field path '{pathToken.Text}'", pathToken.Position);

        if (pos >= tokens.Count || tokens[pos].Kind != TokenKind.Op)
            throw new QuerySyntaxException($"Expected an operator after {pathToken.Text}", pathToken.Position);
        var opToken = tokens[pos++];

        var op = opToken.Text switch
        {
            "==" or "=" => ComparisonOp.Equals,
            "!=" or "<>" => ComparisonOp.NotEquals,
            ">" => ComparisonOp.GreaterThan,
            "<" => ComparisonOp.LessThan,
            ">=" => ComparisonOp.GreaterOrEqual,
            "<=" => ComparisonOp.LessOrEqual,
            "~" => ComparisonOp.Contains,
            "!~" => ComparisonOp.NotContains,
            _ => throw new QuerySyntaxException($"Unknown operator '{opToken.Text}'", tokens[pos - 1].Position)
        };

        // The right-hand side is a quoted string or, for convenience, a bare run of
        // characters up to whitespace or a paren.
        if (pos >= tokens.Count || (tokens[pos].Kind != TokenKind.Value && tokens[pos].Kind != TokenKind.FieldPath))
            throw new QuerySyntaxException("Expected a value after the operator", pathToken.Position);
        var value = tokens[pos++].Text;

        return new ComparisonNode(path, op, value);
    }

    private static List<Token> Tokenize(string text)
    {
        var tokens = new List<Token>();
        var i = 0;
        var valueContext = false; // the token after an operator is a literal value

        while (i < text.Length)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }

            if (c == '(') { tokens.Add(new Token(TokenKind.LParen, "(", i++)); continue; }
            if (c == ')') { tokens.Add(new Token(TokenKind.RParen, ")", i++)); continue; }

            if (c == '"')
            {
                var sb = new StringBuilder();
                var start = i++;
                while (i < text.Length)
                {
                    if (text[i] == '"')
                    {
                        if (i + 1 < text.Length && text[i + 1] == '"') { sb.Append('"'); i += 2; continue; }
                        i++;
                        break;
                    }
                    sb.Append(text[i++]);
                }
                tokens.Add(new Token(TokenKind.Value, sb.ToString(), start));
                valueContext = false;
                continue;
            }

            // Recognise a multi-character operator before consuming the next word.
            if (!valueContext && (c == '=' || c == '!' || c == '<' || c == '>' || c == '~'))
            {
                var start = i;
                var two = i + 1 < text.Length ? text.Substring(i, 2) : "";
                var opText = two is "==" or "!=" or "<>" or ">=" or "<=" or "!~" ? two : c.ToString();
                i += opText.Length;
                tokens.Add(new Token(TokenKind.Op, opText, start));
                valueContext = true;
                continue;
            }

            // A bare word: operator keyword, field path, or an unquoted value.
            var wordStart = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '(' && text[i] != ')')
            {
                if (!valueContext && (text[i] is '=' or '!' or '<' or '>' or '~'))
                    break;
                i++;
            }
            var word = text[wordStart..i];

            if (valueContext)
            {
                tokens.Add(new Token(TokenKind.Value, word, wordStart));
                valueContext = false;
                continue;
            }

            var kind = word.ToUpperInvariant() switch
            {
                "AND" or "&&" => TokenKind.And,
                "OR" or "||" => TokenKind.Or,
                "NOT" => TokenKind.Not,
                _ => TokenKind.FieldPath
            };
            tokens.Add(new Token(kind, word, wordStart));
        }
        return tokens;
    }
}
