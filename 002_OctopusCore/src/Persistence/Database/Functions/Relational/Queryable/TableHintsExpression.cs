using System.Linq.Expressions;

namespace Octopus.Core.Persistence.Database.Functions.Relational.Queryable;

/// <summary>
/// Extension node carrying table hints. Equality compares hint lists by membership rather than by
/// order.
/// </summary>
public sealed class TableHintsExpression : Expression, IEquatable<IReadOnlyList<TableHint>>
{
    public override Type Type { get; } = typeof(IReadOnlyList<TableHint>);

    public TableHintsExpression(IReadOnlyList<TableHint> value)
    {
        Value = value;
    }

    public override ExpressionType NodeType => ExpressionType.Extension;

    public IReadOnlyList<TableHint> Value { get; }

    protected override Expression Accept(ExpressionVisitor visitor)
    {
        // We are the top level of the expression tree at the moment, and we don't get visited.
        // If we ever get embedded down the tree, we might need to support this.
        // For now, we can return ourselves.
        return this;
    }

    public bool Equals(IReadOnlyList<TableHint>? otherTableHints)
    {
        if (otherTableHints == null)
        {
            return false;
        }

        // When both sides are the same list instance, the remaining checks are skipped.
        if (Value == otherTableHints)
        {
            return true;
        }

        if (Value.Count != otherTableHints.Count)
        {
            return false;
        }

        // Each list's hints must appear in the other list.
        foreach (var tableHint in Value)
        {
            if (!otherTableHints.Contains(tableHint))
            {
                return false;
            }
        }

        foreach (var tableHint in otherTableHints)
        {
            if (!Value.Contains(tableHint))
            {
                return false;
            }
        }

        return true;
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();

        // Unlike QueryHintsExpression, no type is added, so the hash depends only on the hints.
        foreach (var tableHint in Value)
        {
            hash.Add(tableHint);
        }

        return hash.ToHashCode();
    }
}
