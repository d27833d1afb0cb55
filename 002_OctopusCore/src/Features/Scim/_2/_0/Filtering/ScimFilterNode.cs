using System;

namespace Octopus.Core.Features.Scim._2._0.Filtering;

/// <summary>
/// The root of the parsed filter tree. Equality is structural, and == is overloaded to use it
/// instead of reference identity.
/// </summary>
public abstract class ScimFilterNode : IEquatable<ScimFilterNode>
{
    /// <summary>
    /// If this node represents a comparison node, then we'll check if it is a comparison on the specified attribute for equality
    /// and if it is, return true and the value in the out parameter
    /// </summary>
    public bool IsAttributeEqualityComparison(string attributePath, out string? attributeValue)
    {
        // Only a top-level "eq" node matches. An equality nested inside and, or, or not returns
        // false.
        if (this is ScimComparisonNode { Operator: ScimComparisonOperator.EqualTo } node
            && string.Equals(node.AttributePath, attributePath, StringComparison.OrdinalIgnoreCase))
        {
            attributeValue = node.Value;
            return true;
        }

        attributeValue = null;
        return false;
    }

    public static ScimFilterNode? Parse(string filter)
    {
        // An empty or whitespace filter means no filtering, and gives null instead of an error.
        if (string.IsNullOrWhiteSpace(filter))
            return null;

        try
        {
            var parser = new ScimFilterParser(filter);
            return parser.Parse();
        }
        catch (Exception e)
        {
            // Every parser failure, including the length limit, surfaces as a single
            // invalid-filter error that wraps the cause.
            throw new InvalidScimFilterException($"The filter '{filter}' is not supported.", e);
        }
    }

    public abstract bool Equals(ScimFilterNode? otherNode);
    public abstract override int GetHashCode();

    /// <summary>
    /// Sealed so that object.Equals always routes to the typed abstract Equals in subclasses.
    /// </summary>
    public sealed override bool Equals(object? obj)
    {
        return Equals(obj as ScimFilterNode);
    }

    public static bool operator ==(ScimFilterNode? left, ScimFilterNode? right)
    {
        // This also covers both sides being null, which counts as equal.
        if (ReferenceEquals(left, right))
        {
            return true;
        }
        if (left is null || right is null)
        {
            return false;
        }

        return left.Equals(right);
    }

    public static bool operator !=(ScimFilterNode? left, ScimFilterNode? right)
    {
        return !(left == right);
    }
}
