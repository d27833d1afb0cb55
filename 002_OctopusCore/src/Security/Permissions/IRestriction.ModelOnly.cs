/*
 * Per-model permission checks. Type-level checks on viewing and deleting take only the principal.
 * Create, update and delete checks on a single model also take a query executor. CanViewFilters is
 * a Maybe, so a restriction may provide no view filter at all.
 */
using Octopus.CoreUtilities;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.Permissions
{
    public interface IRestriction<TModel> where TModel : class
    {
        RestrictionResult CanViewDocumentType(ISinglePartitionPrincipal principal);
        RestrictionResult CanDeleteDocumentType(ISinglePartitionPrincipal principal);
        Maybe<IRestrictionFilter<TModel>> CanViewFilters { get; }
        /// <summary>
        /// Takes the model before any check runs, and returns nothing.
        /// </summary>
        void CaptureUnmodifiedData(TModel model);
        RestrictionResult CanDelete(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor);
        RestrictionResult CanUpdate(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor);
        RestrictionResult CanCreate(TModel model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor);
    }
}
