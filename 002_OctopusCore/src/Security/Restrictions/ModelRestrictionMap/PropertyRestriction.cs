/*
 * Derives from IsNotARestrictableModel for Tag, declaring no members of its own.
 */
using Octopus.Core.Features.TagSets;
using Octopus.Core.Model.TagSets;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class PropertyRestriction : IsNotARestrictableModel<Tag>
    {
    }
}
