using System.Linq;
using System.Linq.Expressions;

namespace Octopus.Core.Persistence.Database.Functions.Relational.Queryable;

/// <summary>
/// Extension node carrying query-wide hints. Equality compares hint lists by membership rather than
/// by order.
/// </summary>
public sealed class QueryHintsExpression : Expression, IEquatable<IReadOnlyList<QueryHint>>
{
    public QueryHintsExpression(IReadOnlyList<QueryHint> value)
    {
        Type = typeof(IReadOnlyList<QueryHint>);
        Value = value;
    }

    public override Type Type { get; }

    public override ExpressionType NodeType => ExpressionType.Extension;

    public IReadOnlyList<QueryHint> Value { get; }

    protected override Expression Accept(ExpressionVisitor visitor)
    {
        // We are the top level of the expression tree at the moment, and we don't get visited.
        // If we ever get embedded down the tree, we might need to support this.
        // For now we can return ourselves.
        return this;
    }

    public bool Equals(IReadOnlyList<QueryHint>? other)
    {
        if (other == null)
        {
            return false;
        }

        // When both sides are the same list instance, the count and membership checks are skipped.
        if (Value == other)
        {
            return true;
        }

        if (Value.Count != other.Count)
        {
            return false;
        }

        // Each list's hints must appear in the other list.
        var oneValue = Value;
        foreach (var queryHint in oneValue)
        {
            if (!other.Contains(queryHint))
            {
                return false;
            }
        }

        foreach (var queryHint in other)
        {
            if (!oneValue.Contains(queryHint))
            {
                return false;
            }
        }

        return true;
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        // Adding the type keeps this hash apart from TableHintsExpression's hash, which uses the
        // hints alone.
        hash.Add(typeof(QueryHintsExpression));

        foreach (var queryHint in Value)
        {
            hash.Add(queryHint);
        }

        return hash.ToHashCode();
    }
}
