/*
 * Rules for one model type and one principal. The document-type checks use only the principal,
 * while the per-document checks for view, update, create and delete also receive a query executor,
 * so they can query related data. CanViewFilters supplies view filtering. TPrincipal is
 * contravariant and must be a single-partition principal.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.Permissions
{
    public interface IRestriction<TModel, in TPrincipal>
        where TModel : class
        where TPrincipal : ISinglePartitionPrincipal
    {
        IRestrictionFilter<TModel, TPrincipal> CanViewFilters { get;  }
        RestrictionResult CanViewDocumentType(TPrincipal principal);
        RestrictionResult CanDeleteDocumentType(TPrincipal principal);
        RestrictionResult CanView(TModel model, TPrincipal principal, IOctopusQueryExecutor queryExecutor);
        RestrictionResult CanDelete(TModel model, TPrincipal principal, IOctopusQueryExecutor queryExecutor);
        RestrictionResult CanUpdate(TModel model, TPrincipal principal, IOctopusQueryExecutor queryExecutor);
        RestrictionResult CanCreate(TModel model, TPrincipal principal, IOctopusQueryExecutor queryExecutor);
    }
}
