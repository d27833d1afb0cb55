/*
 * First step of the fluent chain: it sets the view rule by permission, as unrestricted, or as
 * system-only, and then leads to the edit step.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions;

public interface IConventionalRestrictionView
{
    IConventionalRestrictionEdit View(Permission viewPermission);

    IConventionalRestrictionEdit ViewIsUnrestricted();

    IConventionalRestrictionEdit OnlySystemCanView();
}
