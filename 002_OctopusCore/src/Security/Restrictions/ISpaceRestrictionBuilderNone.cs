/*
 * Offers the single terminal choice for a space-level document: no restrictions, which completes
 * configuration.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Security.Permissions;
using Octopus.Data.Model;

namespace Octopus.Core.Security.Restrictions
{
    public interface ISpaceRestrictionBuilderNone
    {
        IConfigurationComplete NoRestrictions();
    }
}
