/*
 * Sets the permission rules for two kinds of account. Space accounts use the Account view, edit,
 * create and delete permissions, and are scoped by the account's EnvironmentIds and TenantIds
 * lists. Platform Hub accounts are system documents: viewing needs PlatformHubView and every
 * change needs PlatformHubEdit.
 */
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccountRestrictions
{
    public class AccountRestrictionDefinition : SpaceDocumentRestrictionDefinition<SpaceAccount, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<SpaceAccount, string> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(
                convention => convention.View(Permission.AccountView).Edit(Permission.AccountEdit).Create(Permission.AccountCreate).Delete(Permission.AccountDelete),
                scoping => scoping.Environments(p => p.EnvironmentIds).Tenants(p => p.TenantIds));
        }
    }

    public class PlatformHubAccountRestrictionDefinition : SystemDocumentRestrictionDefinition<PlatformHubAccount, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(
            ISystemRestrictionBuilder<PlatformHubAccount, string> restrictionBuilder)
        {
            // Create and Delete reuse PlatformHubEdit, so any principal allowed to edit Platform
            // Hub accounts may also create and delete them, with no environment or tenant scoping.
            return restrictionBuilder.AddConventionalRestriction(
                convention => convention.View(Permission.PlatformHubView).Edit(Permission.PlatformHubEdit).Create(Permission.PlatformHubEdit).Delete(Permission.PlatformHubEdit));
        }
    }
}
