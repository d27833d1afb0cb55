/*
 * Third step of the fluent chain (View, Edit, Create, Delete). It sets the create rule by
 * permission, as unrestricted, or as system-only, and returns the delete step.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions;

public interface IConventionalRestrictionCreate
{
    IConventionalRestrictionDelete Create(Permission createPermission);

    IConventionalRestrictionDelete CreateIsUnrestricted();

    IConventionalRestrictionDelete OnlySystemCanCreate();
}
