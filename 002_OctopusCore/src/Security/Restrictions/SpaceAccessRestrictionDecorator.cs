using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions;

// Automatically used by the SpaceAccessRestrictionRegistration to ensure all Scoped documents are
// restricted to the users authenticated spaces
public class SpaceAccessRestrictionDecorator<TModel> : ISpaceDocumentRestriction<TModel> where TModel : class
{
    private readonly IRestriction<TModel, ISpacePartitionPrincipal> inner;

    public SpaceAccessRestrictionDecorator(IRestriction<TModel, ISpacePartitionPrincipal> inner)
    {
        this.inner = inner;
    }

    public IRestrictionFilter<TModel, ISpacePartitionPrincipal>? CanViewFilters => inner.CanViewFilters;

    /// <summary>
    /// Viewing the document type also requires access to the space; the space check runs only as
    /// the And continuation of the inner result.
    /// </summary>
    public RestrictionResult CanViewDocumentType(ISpacePartitionPrincipal principal) => inner.CanViewDocumentType(principal).And(() => CanAccessSpace(principal));

    /// <summary>
    /// Deletes, views, updates of single documents pass straight through with no extra space
    /// check; the delete-type check also requires access to the space.
    /// </summary>
    public RestrictionResult CanDeleteDocumentType(ISpacePartitionPrincipal principal) => inner.CanDeleteDocumentType(principal).And(() => CanAccessSpace(principal));

    public RestrictionResult CanView(TModel model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor) => inner.CanView(model, principal, queryExecutor);

    public RestrictionResult CanDelete(TModel model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor) => inner.CanDelete(model, principal, queryExecutor);

    public RestrictionResult CanUpdate(TModel model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor) => inner.CanUpdate(model, principal, queryExecutor);

    /// <summary>
    /// Creating a document requires space access in addition to whatever the inner restriction
    /// decides.
    /// </summary>
    public RestrictionResult CanCreate(TModel model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor) => inner.CanCreate(model, principal, queryExecutor).And(() => CanAccessSpace(principal));

    /// <summary>
    /// Any permission at all in the partition counts as access to the space.
    /// </summary>
    private RestrictionResult CanAccessSpace(ISpacePartitionPrincipal principal) => principal.HasAnyPermissions() ? RestrictionResult.Allow() : RestrictionResult.Veto("User does not have access to space.");
}
