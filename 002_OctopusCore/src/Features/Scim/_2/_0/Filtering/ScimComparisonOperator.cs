/*
 * Comparison operators for SCIM filters: equality, substring matches, ordering, and Present.
 */
namespace Octopus.Core.Features.Scim._2._0.Filtering;

public enum ScimComparisonOperator
{
    EqualTo,
    NotEqualTo,
    Contains,
    StartsWith,
    EndsWith,
    GreaterThan,
    GreaterThanOrEqualTo,
    LessThan,
    LessThanOrEqualTo,
    Present
}
