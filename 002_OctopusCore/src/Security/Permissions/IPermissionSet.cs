using Octopus.Core.Resources;
using CalvaDor.Extensibility.Authentication.HostServices;
using Octopus.Time;
using System.Collections.Generic;

namespace Octopus.Core.Security.Permissions
{
    public interface IPermissionSet
    {
        /// <summary>
        /// Checks the permission set has permissions to access
        /// the specified document.
        /// </summary>
        /// <param name="permission">The type of permission needed to access the document</param>
        /// <param name="documentIds">An array of related document IDs. If the caller can access two
        /// documents, and this permission allows both access, the call is authorized. 
        /// For example, deployment allows access to the project, the environment, the tenant
        /// and there might be many machine roles.</param>
        AuthorizationResult CheckAuthorized(Permission permission, string[] documentIds);

        /// <summary>
        /// Restrictions are returned per permission, so different permissions can be restricted
        /// differently.
        /// </summary>
        IEnumerable<RestrictedGrant> GetRestrictionsFor(Permission permission);

        /// <summary>
        /// Takes no permission argument, unlike the other checks here.
        /// </summary>
        bool HasAnyPermissions();

        /// <summary>
        /// Takes a role id as a plain string.
        /// </summary>
        bool IsInRole(string roleId);
    }
}
