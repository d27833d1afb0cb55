/*
 * Builds authorization requests for a permission and a team, with explicit document ids.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace CalvaDor.Permissions
{
    public interface IAuthorizationRequestProvider
    {
        IEnumerable<AuthorizationRequest> GetForPermission(Permission permission, Team team, string[] explicitDocumentIds);
    }
}
