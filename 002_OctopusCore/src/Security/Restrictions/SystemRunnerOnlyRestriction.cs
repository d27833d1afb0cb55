/*
 * Allows every operation on a document type to the system runner alone and vetoes everyone else
 * with the same message. Each of the six checks ignores the model and delegates to Validate. These
 * are type-level view and delete, plus per-document view, update, create and delete.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions;

public class SystemRunnerOnlyRestriction<TModel> : Restriction<TModel, ISystemPartitionPrincipal> where TModel : class
{
    public override RestrictionResult CanViewDocumentType(ISystemPartitionPrincipal principal)
    {
        return Validate(principal);
    }

    public override RestrictionResult CanDeleteDocumentType(ISystemPartitionPrincipal principal)
    {
        return Validate(principal);
    }

    public override RestrictionResult CanView(TModel model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return Validate(principal);
    }

    public override RestrictionResult CanUpdate(TModel model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return Validate(principal);
    }

    public override RestrictionResult CanCreate(TModel model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return Validate(principal);
    }

    public override RestrictionResult CanDelete(TModel model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return Validate(principal);
    }

    private RestrictionResult Validate(ISystemPartitionPrincipal principal)
    {
        // The runner check is made on the principal's system form rather than on the principal as
        // passed in.
        return principal.SwitchToSystemPrincipal().IsSystemRunner().IsAuthorized
            ? RestrictionResult.Allow()
            : RestrictionResult.Veto("This action requires system level permissions");
    }
}
