/*
 * Controls access to user onboarding records in the system partition. A user may view, update or
 * create only their own record. The Or alternative lets system-only conventional rules allow what
 * the owner check vetoes.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions;

public class UserOnboardingRestrictionDefinition
    : SystemDocumentRestrictionDefinition<UserOnboarding, UserOnboardingId>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<UserOnboarding, UserOnboardingId> restrictionBuilder)
    {
        // Combined with Or, either the owner check or the system-only conventional rule can grant
        // access.
        return restrictionBuilder
            .AddCustomRestriction<CanOnlyControlYourOwnOnboarding>()
            .Or(builder =>
                builder.AddConventionalRestriction(c => c
                    .OnlySystemCanView()
                    .OnlySystemCanEdit()
                    .OnlySystemCanCreate()
                    .OnlySystemCanDelete()));
    }
}

/// <summary>
/// Delete is not overridden, so it is left to the base class and the Or alternative.
/// </summary>
public class CanOnlyControlYourOwnOnboarding : SystemDocumentRestriction<UserOnboarding>
{
    public override RestrictionResult CanView(UserOnboarding model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor _)
    {
        return AllowOnlyMe(model, principal, "You cannot view other users onboarding information.");
    }

    public override RestrictionResult CanUpdate(UserOnboarding model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor _)
    {
        return AllowOnlyMe(model, principal, "You cannot update other users onboarding information.");
    }
    
    public override RestrictionResult CanCreate(UserOnboarding model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor _)
    {
        return AllowOnlyMe(model, principal, "You cannot create other users onboarding information.");
    }

    /// <summary>
    /// The principal's id is converted with ToUserId before comparison. Any mismatch vetoes with
    /// the caller's message.
    /// </summary>
    static RestrictionResult AllowOnlyMe(UserOnboarding model, ISystemPartitionPrincipal principal, string errorMessage)
    {
        if (model.UserId != principal.Id.ToUserId())
        {
            return RestrictionResult.Veto(errorMessage);
        }
        
        return RestrictionResult.Allow();
    }
}
