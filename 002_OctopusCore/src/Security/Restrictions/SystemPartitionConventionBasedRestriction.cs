/*
 * Checks system-partition documents against a Conventions set of permissions. View and delete are
 * checked at the document-type level, and create and update are checked per document. Conventions
 * is set either by the registration's activation hook through the public ConfigurePermissions, or
 * by a subclass calling the protected overload with a fluent definition. It must be set before any
 * check runs.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Data.Model;

namespace Octopus.Core.Security.Restrictions;

public class SystemPartitionConventionBasedRestriction<TModel, TKey> : SystemDocumentRestriction<TModel>, IConventionalSystemCustomRestriction
    where TModel : class, IId<TKey>
{
    protected Conventions Conventions;

    public override IRestrictionFilter<TModel, ISystemPartitionPrincipal>? CanViewFilters => null;

    public void ConfigurePermissions(Conventions c)
    {
        Conventions = c;
    }

    protected void ConfigurePermissions(Func<IConventionalRestrictionView, IConventionalRestrictionComplete> conventionalDefinition)
    {
        Conventions = new ConventionBuilder().Build(conventionalDefinition);
    }

    public override RestrictionResult CanDeleteDocumentType(ISystemPartitionPrincipal principal)
    {
        // Each check asks only whether the principal holds the matching permission; the model and
        // query executor are not consulted.
        return principal.HasPermission(Conventions.DeleteConvention);
    }

    public override RestrictionResult CanViewDocumentType(ISystemPartitionPrincipal principal)
    {
        return principal.HasPermission(Conventions.ViewConvention);
    }

    public override RestrictionResult CanCreate(TModel model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return principal.HasPermission(Conventions.CreateConvention);
    }

    public override RestrictionResult CanUpdate(TModel model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return principal.HasPermission(Conventions.EditConvention);
    }
}
