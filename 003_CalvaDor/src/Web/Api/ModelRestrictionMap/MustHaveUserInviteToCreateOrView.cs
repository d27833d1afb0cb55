/*
 * Requires UserInvite before a principal may view the invitation document type or create an
 * invitation, using one shared helper. GetPermissions reports that permission.
 */
using System;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class MustHaveUserInviteToCreateOrView : Restriction<Invitation>, IDocumentPermissions
    {
        public override RestrictionResult CanViewDocumentType(ISinglePartitionPrincipal principal)
        {
            return HasUserInvitePermission(principal);
        }

        public override RestrictionResult CanCreate(Invitation model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return HasUserInvitePermission(principal);
        }

        /// <summary>
        /// The check always runs against the root principal limited to the system partition. This
        /// means a grant inside the principal's current space does not count, only one that holds
        /// at system level.
        /// </summary>
        RestrictionResult HasUserInvitePermission(ISinglePartitionPrincipal principal)
        {
            return principal.GetRootPrincipal().LimitToSinglePartition(SystemPartition.Instance).HasPermission(Permission.UserInvite);
        }

        public Permission[] GetPermissions()
        {
            return new[] { Permission.UserInvite };
        }

        public Type Type => typeof(Invitation);
    }
}
