/*
 * Selects the logical operator, And or Or, for combining restrictions.
 */
namespace Octopus.Core.Security.Restrictions
{
    public enum RestrictionCombinationOperator
    {
        And,
        Or
    }
}
