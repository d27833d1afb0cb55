/*
 * Base for logical nodes holding the operator; the sealed Equals routes to the logical overload,
 * so a logical node never equals a comparison node.
 */
using System;

namespace Octopus.Core.Features.Scim._2._0.Filtering;

abstract class ScimLogicalNode : ScimFilterNode, IEquatable<ScimLogicalNode>
{
    protected ScimLogicalNode(ScimLogicalOperator @operator)
    {
        Operator = @operator;
    }

    public ScimLogicalOperator Operator { get; }
    public abstract bool Equals(ScimLogicalNode? otherNode);
    public sealed override bool Equals(ScimFilterNode? otherNode)
    {
        return Equals(otherNode as ScimLogicalNode);
    }
}
