/*
 * Declares Tag through the IsNotARestrictableModel base and adds no rules of its own.
 */
using Octopus.Core.Model.TagSets;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class TagRestriction : IsNotARestrictableModel<Tag>
    {
    }
}
