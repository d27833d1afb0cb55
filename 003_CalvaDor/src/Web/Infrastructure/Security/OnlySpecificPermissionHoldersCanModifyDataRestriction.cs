/*
 * Base restriction that allows creating, updating or deleting a model, or deleting the whole
 * document type, only for holders of one system-level permission. Each check ignores the model and
 * the query executor. It goes instead to the root principal narrowed to the system partition,
 * whatever space the incoming principal was limited to.
 */
using System;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Infrastructure.Security
{
    public abstract class OnlySpecificPermissionHoldersCanModifyDataRestriction<TModel> : Restriction<TModel> where TModel : class
    {
        readonly Permission permission;

        protected OnlySpecificPermissionHoldersCanModifyDataRestriction(Permission permission)
        {
            // Rejects at construction any permission that can apply at space level, so a
            // misconfigured subclass fails as soon as it is created rather than on first use.
            if (permission.CanApplyAtSpaceLevel())
                throw new Exception($"Invalid permission: {permission}. System only permissions must be used with the {nameof(OnlySpecificPermissionHoldersCanModifyDataRestriction<TModel>)} restriction");
            
            this.permission = permission;
        }
        
        public override RestrictionResult CanDelete(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return Validate(principal);
        }

        public override RestrictionResult CanDeleteDocumentType(ISinglePartitionPrincipal principal)
        {
            return Validate(principal);
        }

        public override RestrictionResult CanUpdate(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return Validate(principal);
        }

        public override RestrictionResult CanCreate(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return Validate(principal);
        }

        /// <summary>
        /// Goes back to the root principal and narrows it again to the system partition, because
        /// the principal passed in may be limited to a space while the permission is checked
        /// system-wide.
        /// </summary>
        RestrictionResult Validate(ISinglePartitionPrincipal principal)
        {
            return principal.GetRootPrincipal().LimitToSinglePartition(SystemPartition.Instance).HasPermission(permission);
        }
    }
}
