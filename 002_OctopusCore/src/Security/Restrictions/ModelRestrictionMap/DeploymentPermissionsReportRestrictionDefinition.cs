/*
 * Gives the system-level deployment permissions report a single custom restriction.
 * PlatformHubEditOnlyPermissionRestriction passes Permission.PlatformHubEdit to
 * SpecificSystemPermissionOnlyRestrictionForSystemDocument, which makes that system permission the
 * one the report's access depends on.
 */
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class DeploymentPermissionsReportRestrictionDefinition : SystemDocumentRestrictionDefinition<DeploymentPermissionsReport, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<DeploymentPermissionsReport, string> restrictionBuilder)
        {
            return restrictionBuilder
                .AddCustomRestriction<PlatformHubEditOnlyPermissionRestriction>();
        }
    }

    internal class PlatformHubEditOnlyPermissionRestriction : SpecificSystemPermissionOnlyRestrictionForSystemDocument<DeploymentPermissionsReport>
    {
        public PlatformHubEditOnlyPermissionRestriction() : base(Permission.PlatformHubEdit)
        {
        }
    }
}
