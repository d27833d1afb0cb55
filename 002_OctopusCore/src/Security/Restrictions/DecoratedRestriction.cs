/*
 * Base for restrictions that wrap another restriction and forward every check to it unchanged, so
 * a derived class overrides only the checks it wants to alter. CanView is the only member not
 * marked virtual, so every decorator forwards per-document view checks to the inner restriction as
 * they are.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions;

public abstract class DecoratedRestriction<TRestriction, TModel, TPrincipal> : IRestriction<TModel, TPrincipal> 
    where TRestriction : IRestriction<TModel, TPrincipal>
    where TModel : class
    where TPrincipal : ISinglePartitionPrincipal
{
    /// <summary>
    /// Set once in the constructor; every forwarding member calls through it.
    /// </summary>
    readonly TRestriction innerRestriction;

    protected DecoratedRestriction(TRestriction innerRestriction)
    {
        this.innerRestriction = innerRestriction;
    }

    /// <summary>
    /// Overriding CanViewFilters without CanViewDocumentType, or the reverse, lets the two
    /// disagree. The composite OR restriction consults the type check before it uses the filter.
    /// </summary>
    public virtual IRestrictionFilter<TModel, TPrincipal>? CanViewFilters => innerRestriction.CanViewFilters;
    public virtual RestrictionResult CanViewDocumentType(TPrincipal principal) => innerRestriction.CanViewDocumentType(principal);
    public virtual RestrictionResult CanDeleteDocumentType(TPrincipal principal) => innerRestriction.CanDeleteDocumentType(principal);
    public RestrictionResult CanView(TModel model, TPrincipal principal, IOctopusQueryExecutor queryExecutor) => innerRestriction.CanView(model, principal, queryExecutor);
    public virtual RestrictionResult CanDelete(TModel model, TPrincipal principal, IOctopusQueryExecutor queryExecutor) => innerRestriction.CanDelete(model, principal, queryExecutor);
    public virtual RestrictionResult CanUpdate(TModel model, TPrincipal principal, IOctopusQueryExecutor queryExecutor) => innerRestriction.CanUpdate(model, principal, queryExecutor);
    public virtual RestrictionResult CanCreate(TModel model, TPrincipal principal, IOctopusQueryExecutor queryExecutor) => innerRestriction.CanCreate(model, principal, queryExecutor);
}
