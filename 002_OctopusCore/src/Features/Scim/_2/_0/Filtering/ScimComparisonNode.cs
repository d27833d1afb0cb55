/*
 * Leaf of the filter tree holding one attribute path, a comparison operator and an optional value;
 * it prints itself in filter syntax and compares by value.
 */
using System;

namespace Octopus.Core.Features.Scim._2._0.Filtering;

public class ScimComparisonNode : ScimFilterNode, IEquatable<ScimComparisonNode>
{
    public string AttributePath { get; }
    public ScimComparisonOperator Operator { get; }
    public string? Value { get; }

    public ScimComparisonNode(string attributePath, ScimComparisonOperator @operator, string? value)
    {
        AttributePath = attributePath;
        Operator = @operator;
        Value = value;
    }

    public override string ToString()
    {
        // Prints e.g. displayName eq "Ops", or title pr when there is no value.
        return $"{AttributePath} {ScimFilterOperators.GetComparisonOperator(Operator)}{(Value == null ? "" : $" \"{Value}\"")}";
    }

    public override bool Equals(ScimFilterNode? otherNode)
    {
        return Equals(otherNode as ScimComparisonNode);
    }
    public bool Equals(ScimComparisonNode? otherNode)
    {
        // Attribute paths match ignoring case, but values must match exactly, so "Ops" and "ops"
        // differ.
        return otherNode != null
               && string.Equals(AttributePath, otherNode.AttributePath, StringComparison.OrdinalIgnoreCase)
               && Operator == otherNode.Operator
               && string.Equals(Value, otherNode.Value);
    }
    public override int GetHashCode()
    {
        // Hashes the path case-insensitively to agree with Equals; a null value hashes like "".
        return HashCode.Combine(AttributePath.GetHashCode(StringComparison.OrdinalIgnoreCase), Operator.GetHashCode(), (Value ?? "").GetHashCode());
    }
}
