/*
 * Logical operators that combine or negate SCIM filter expressions.
 */
namespace Octopus.Core.Features.Scim._2._0.Filtering;

public enum ScimLogicalOperator
{
    And,
    Or,
    Not
}
