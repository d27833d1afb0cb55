/*
 * Gives a team's restricted grants for a single Permission, as a sequence.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Teams;
using System.Collections.Generic;

namespace Octopus.Core.Security.Permissions;

public interface ITeamPermission
{
    IEnumerable<RestrictedGrant> GrantForPermission(Permission permission);
}
