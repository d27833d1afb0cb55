/*
 * Declares environment tags as a model with no access restrictions.
 */
using Octopus.Core.Model.EnvironmentTags;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class EnvironmentTagRestrictionDefinition : IsNotARestrictableModel<EnvironmentTag>
    {
    }
}
