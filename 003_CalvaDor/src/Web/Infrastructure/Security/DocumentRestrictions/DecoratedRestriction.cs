/*
 * Provides a base restriction that forwards every check, filter and data capture to one wrapped
 * restriction of the same document type. Every member is virtual, so a subclass overrides only the
 * checks it needs to change. The members it does not override keep the pass-through behaviour.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public abstract class DecoratedRestriction<TRestriction, TModel> : IRestriction<TModel>
        where TRestriction : IRestriction<TModel>
        where TModel : class
    {
        /// <summary>
        /// The wrapped restriction; any member that is not overridden returns its answer unchanged.
        /// </summary>
        private readonly TRestriction innerRestriction;

        protected DecoratedRestriction(TRestriction innerRestriction)
        {
            this.innerRestriction = innerRestriction;
        }

        public virtual RestrictionResult CanViewDocumentType(ISinglePartitionPrincipal principal)
            => innerRestriction.CanViewDocumentType(principal);

        public virtual RestrictionResult CanDeleteDocumentType(ISinglePartitionPrincipal principal)
            => innerRestriction.CanDeleteDocumentType(principal);

        public virtual Maybe<IRestrictionFilter<TModel>> CanViewFilters => innerRestriction.CanViewFilters;
        public virtual void CaptureUnmodifiedData(TModel model) => innerRestriction.CaptureUnmodifiedData(model);

        public virtual RestrictionResult CanDelete(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            => innerRestriction.CanDelete(model, principal, queryExecutor);

        public virtual RestrictionResult CanUpdate(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            => innerRestriction.CanUpdate(model, principal, queryExecutor);

        public virtual RestrictionResult CanCreate(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            => innerRestriction.CanCreate(model, principal, queryExecutor);
    }
}
