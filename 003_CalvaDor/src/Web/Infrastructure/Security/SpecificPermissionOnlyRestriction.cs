/*
 * Base for restrictions that make viewing and deleting a document type, and updating or creating
 * any document of it, depend on one permission supplied by the subclass. Each of these checks
 * returns the principal's HasPermission result for that permission and ignores the model and query
 * executor. Checks not overridden here keep the behaviour of Restriction.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Infrastructure.Security
{
    public abstract class SpecificPermissionOnlyRestriction<TModel> : Restriction<TModel> where TModel : class
    {
        private readonly Permission permission;

        protected SpecificPermissionOnlyRestriction(Permission permission)
        {
            this.permission = permission;
        }

        public override RestrictionResult CanViewDocumentType(ISinglePartitionPrincipal principal)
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
        /// The shared check for all four overrides, so they always agree for a given principal.
        /// </summary>
        private RestrictionResult Validate(ISinglePartitionPrincipal principal)
        {
            return principal.HasPermission(permission);
        }
    }
}
