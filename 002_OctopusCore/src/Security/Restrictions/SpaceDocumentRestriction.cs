/*
 * Provides a default restriction that allows every check, plus two abstract bases that fix the
 * principal to a space or a system partition principal. Subclasses override only the checks they
 * need to restrict; anything not overridden returns Allow, and CanViewFilters defaults to null.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions;

public abstract class SpaceDocumentRestriction<TModel> : Restriction<TModel, ISpacePartitionPrincipal>, ISpaceDocumentRestriction<TModel> where TModel : class;

public abstract class SystemDocumentRestriction<TModel> : Restriction<TModel, ISystemPartitionPrincipal>, ISystemDocumentRestriction<TModel> where TModel : class;

public abstract class Restriction<TModel, TPrincipal> : IRestriction<TModel, TPrincipal> where TModel : class where TPrincipal : ISinglePartitionPrincipal
{
    public virtual IRestrictionFilter<TModel, TPrincipal>? CanViewFilters => null;

    public virtual RestrictionResult CanViewDocumentType(TPrincipal principal) => RestrictionResult.Allow();

    public virtual RestrictionResult CanDeleteDocumentType(TPrincipal principal) => RestrictionResult.Allow();

    /// <summary>
    /// Per-document checks receive the model, the principal and a query executor; these defaults
    /// use none of them and allow.
    /// </summary>
    public virtual RestrictionResult CanView(TModel model, TPrincipal principal, IOctopusQueryExecutor queryExecutor) => RestrictionResult.Allow();

    public virtual RestrictionResult CanDelete(TModel model, TPrincipal principal, IOctopusQueryExecutor queryExecutor) => RestrictionResult.Allow();

    public virtual RestrictionResult CanUpdate(TModel model, TPrincipal principal, IOctopusQueryExecutor queryExecutor) => RestrictionResult.Allow();

    public virtual RestrictionResult CanCreate(TModel model, TPrincipal principal, IOctopusQueryExecutor queryExecutor) => RestrictionResult.Allow();
}
