/*
 * Base for system-level restrictions that allow create, update, delete and document-type delete
 * only for a principal holding one fixed permission. Each override ignores the model and the query
 * executor and returns the result of principal.HasPermission for that permission. The constructor
 * throws for any permission that CanApplyAtSpaceLevel reports as applicable at space level.
 */
using System;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions
{
    public abstract class OnlySpecificPermissionHoldersCanModifyDataRestriction<TModel> : SystemDocumentRestriction<TModel> where TModel : class
    {
        private readonly Permission permission;

        protected OnlySpecificPermissionHoldersCanModifyDataRestriction(Permission permission)
        {
            // Throwing in the constructor makes a subclass given the wrong permission fail when it
            // is created, not at its first check.
            if (permission.CanApplyAtSpaceLevel())
                throw new Exception($"Invalid permission: {permission}. System only permissions must be used with the {nameof(OnlySpecificPermissionHoldersCanModifyDataRestriction<TModel>)} restriction");
            this.permission = permission;
        }

        public override RestrictionResult CanDelete(TModel model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return Validate(principal);
        }

        public override RestrictionResult CanDeleteDocumentType(ISystemPartitionPrincipal principal)
        {
            return Validate(principal);
        }

        public override RestrictionResult CanUpdate(TModel model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return Validate(principal);
        }

        public override RestrictionResult CanCreate(TModel model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return Validate(principal);
        }

        /// <summary>
        /// The result depends only on the principal, so every modify operation gets the same answer
        /// for the same principal.
        /// </summary>
        private RestrictionResult Validate(ISystemPartitionPrincipal principal)
        {
            return principal.HasPermission(permission);
        }
    }
}
