/*
 * Second step of the chain. It sets the edit rule by permission, as unrestricted, or as
 * system-only, and returns the create step.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions;

public interface IConventionalRestrictionEdit
{
    IConventionalRestrictionCreate Edit(Permission editPermission);

    IConventionalRestrictionCreate EditIsUnrestricted();

    IConventionalRestrictionCreate OnlySystemCanEdit();
}
