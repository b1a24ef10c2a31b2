using HL7Insight.Core.Parsing;

namespace HL7Insight.Core.Search;

/// <summary>
/// A node in a parsed free-form query: a comparison, or a boolean combination of
/// other nodes. Built by <see cref="QueryParser"/> and walked by <see cref="QueryEvaluator"/>.
/// </summary>
public abstract record QueryNode;

/// <summary>A single <c>PATH OP value</c> test.</summary>
public sealed record ComparisonNode(FieldPath Path, ComparisonOp Op, string Value) : QueryNode;

/// <summary>Logical conjunction - true when every child is true.</summary>
public sealed record AndNode(IReadOnlyList<QueryNode> Children) : QueryNode;

/// <summary>Logical disjunction - true when any child is true.</summary>
public sealed record OrNode(IReadOnlyList<QueryNode> Children) : QueryNode;

/// <summary>Logical negation.</summary>
public sealed record NotNode(QueryNode Child) : QueryNode;

/// <summary>Raised when a query string is not valid query syntax.</summary>
public sealed class QuerySyntaxException : FormatException
{
    public QuerySyntaxException(string message, int position) : base(message) { Position = position; }

    /// <summary>Character offset within the expression where the error was found.</summary>
    public int Position { get; }
}
