/*
 * Base restriction that permits everything: every check returns Allow, no view filter is supplied
 * and no unmodified data is captured. Subclasses override only the checks they need to narrow.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public abstract class Restriction<TModel> : IRestriction<TModel> where TModel : class
    {
        public virtual RestrictionResult CanViewDocumentType(ISinglePartitionPrincipal principal)
        {
            return RestrictionResult.Allow();
        }

        public virtual RestrictionResult CanDeleteDocumentType(ISinglePartitionPrincipal principal)
        {
            return RestrictionResult.Allow();
        }

        /// <summary>
        /// Returns None, so a subclass supplies a view filter only by overriding this.
        /// </summary>
        public virtual Maybe<IRestrictionFilter<TModel>> CanViewFilters => Maybe<IRestrictionFilter<TModel>>.None;

        /// <summary>
        /// The body is empty, so any state a subclass needs from the model must be captured in its
        /// override.
        /// </summary>
        public virtual void CaptureUnmodifiedData(TModel model)
        {
        }

        /// <summary>
        /// The model-level checks receive a query executor that this base class never uses; an
        /// override can use it to look up related data.
        /// </summary>
        public virtual RestrictionResult CanDelete(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return RestrictionResult.Allow();
        }

        public virtual RestrictionResult CanUpdate(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return RestrictionResult.Allow();
        }

        public virtual RestrictionResult CanCreate(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return RestrictionResult.Allow();
        }
    }
}
