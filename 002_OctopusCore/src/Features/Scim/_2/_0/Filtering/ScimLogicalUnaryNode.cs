/*
 * Tree node applying not to one subfilter, with the same arity check and the same recursive
 * equality, hashing and printing as the binary node.
 */
using System;

namespace Octopus.Core.Features.Scim._2._0.Filtering;

class ScimLogicalUnaryNode : ScimLogicalNode, IEquatable<ScimLogicalUnaryNode>
{
    public ScimLogicalUnaryNode(ScimLogicalOperator @operator, ScimFilterNode operand) : base(@operator)
    {
        // Only not passes IsUnaryOperator; and or or throw here.
        if (!ScimFilterOperators.IsUnaryOperator(@operator))
            throw new ArgumentException($"Only unary operators are supported", nameof(@operator));

        Operand = operand ?? throw new ArgumentNullException(nameof(operand));
    }

    public ScimFilterNode Operand { get; }

    public override string ToString()
    {
        // Prints e.g. not (title pr).
        return $"{ScimFilterOperators.GetLogicalOperator(Operator)} ({Operand})";
    }
    
    public override bool Equals(ScimLogicalNode? otherNode)
    {
        return Equals(otherNode as ScimLogicalUnaryNode);
    }
    public bool Equals(ScimLogicalUnaryNode? otherNode)
    {
        // Operand equality goes through == and so compares the whole subtree.
        return otherNode != null
               && Operator == otherNode.Operator
               && Operand == otherNode.Operand;
    }
    public override int GetHashCode()
    {
        return HashCode.Combine(Operator.GetHashCode(), Operand.GetHashCode());
    }
}
