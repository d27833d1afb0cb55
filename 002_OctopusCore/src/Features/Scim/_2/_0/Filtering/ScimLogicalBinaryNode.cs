/*
 * Tree node joining two subfilters with and or or. It checks its operator's arity on construction
 * and compares, hashes and prints itself recursively through its operands.
 */
using System;

namespace Octopus.Core.Features.Scim._2._0.Filtering;

class ScimLogicalBinaryNode : ScimLogicalNode, IEquatable<ScimLogicalBinaryNode>
{
    public ScimLogicalBinaryNode(ScimLogicalOperator @operator, ScimFilterNode leftOperand, ScimFilterNode rightOperand) : base(@operator)
    {
        // Guards against building a binary node from not.
        if (!ScimFilterOperators.IsBinaryOperator(@operator))
            throw new ArgumentException($"Only binary operators are supported", nameof(@operator));
        
        LeftOperand = leftOperand ?? throw new ArgumentNullException(nameof(leftOperand));
        RightOperand = rightOperand ?? throw new ArgumentNullException(nameof(rightOperand));
    }

    public ScimFilterNode LeftOperand { get; }
    public ScimFilterNode RightOperand { get; }

    public override string ToString()
    {
        // Every binary node is parenthesised, e.g. (title pr and emails pr).
        return $"({LeftOperand} {ScimFilterOperators.GetLogicalOperator(Operator)} {RightOperand})";
    }

    public override bool Equals(ScimLogicalNode? otherNode)
    {
        return Equals(otherNode as ScimLogicalBinaryNode);
    }
    public bool Equals(ScimLogicalBinaryNode? otherNode)
    {
        // The == operator on the operands calls their Equals, so two trees are equal only when
        // they are structurally identical.
        return otherNode != null
               && Operator == otherNode.Operator
               && LeftOperand == otherNode.LeftOperand
               && RightOperand == otherNode.RightOperand;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Operator.GetHashCode(), LeftOperand.GetHashCode(), RightOperand.GetHashCode());
    }
}
