/*
 * Last step of the chain. It sets the delete rule the same three ways and returns
 * IConventionalRestrictionComplete, which ends configuration.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions;

public interface IConventionalRestrictionDelete
{
    IConventionalRestrictionComplete Delete(Permission deletePermission);

    IConventionalRestrictionComplete DeleteIsUnrestricted();

    IConventionalRestrictionComplete OnlySystemCanDelete();
}
