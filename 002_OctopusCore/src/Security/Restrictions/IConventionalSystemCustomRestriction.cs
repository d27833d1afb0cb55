/*
 * System counterpart of the space version; it adjusts conventions without any document scopes.
 */
using Octopus.Core.Security.Permissions;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions;

public interface IConventionalSystemCustomRestriction
{
    void ConfigurePermissions(Conventions conventions);
}
