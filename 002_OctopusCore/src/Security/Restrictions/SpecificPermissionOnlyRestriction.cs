/*
 * Base restriction that grants viewing, document-type deletion, creating and updating only when a
 * principal's system-level counterpart holds one fixed permission. Subclasses decide how to obtain
 * that system principal. The per-document checks ignore the model and the query executor, so every
 * document of the type gets the same answer.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions
{
    public abstract class SpecificPermissionOnlyRestriction<TModel, TPrincipal> : Restriction<TModel, TPrincipal> 
        where TModel : class 
        where TPrincipal : ISinglePartitionPrincipal
    {
        readonly Permission permission;

        protected SpecificPermissionOnlyRestriction(Permission permission)
        {
            this.permission = permission;
        }

        /// <summary>
        /// Subclasses convert the caller's principal into the system principal on which the
        /// permission is checked.
        /// </summary>
        protected abstract ISystemPartitionPrincipal GetSystemPrincipal(TPrincipal principal);

        public override RestrictionResult CanViewDocumentType(TPrincipal principal)
        {
            return Validate(principal);
        }

        public override RestrictionResult CanDeleteDocumentType(TPrincipal principal)
        {
            return Validate(principal);
        }

        public override RestrictionResult CanUpdate(TModel model, TPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return Validate(principal);
        }

        public override RestrictionResult CanCreate(TModel model, TPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return Validate(principal);
        }

        /// <summary>
        /// Every overridden check here funnels through this method, so the permission passed to the
        /// constructor alone decides the outcome.
        /// </summary>
        RestrictionResult Validate(TPrincipal principal)
        {
            return GetSystemPrincipal(principal).HasPermission(permission);
        }
    }
}
