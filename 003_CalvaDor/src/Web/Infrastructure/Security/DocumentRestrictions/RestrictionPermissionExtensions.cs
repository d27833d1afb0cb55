/*
 * Turns a principal's permission check into a RestrictionResult: an unauthorized
 * AuthorizationResult becomes a veto carrying the permission and the check's help text, and
 * anything else becomes Allow.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public static class RestrictionPermissionExtensions
    {
        public static RestrictionResult HasPermission(this ISinglePartitionPrincipal principal, Permission permission)
        {
            return ToRestrictionResult(principal.HasPermission(permission), permission);
        }
     
        /// <summary>
        /// Only IsAuthorized decides the outcome; HelpText is passed on only along the veto path.
        /// </summary>
        static RestrictionResult ToRestrictionResult(AuthorizationResult result, Permission permission)
        {
            if (!result.IsAuthorized)
                return RestrictionResult.Veto(permission, result.HelpText);

            return RestrictionResult.Allow();
        }
    }
}
