using Octopus.Core.Model.Toggles;
using CalvaDor.MessageContracts.Features.Toggles;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

// Restrictions of the documents that the Nevermore stores still load and save beside the current
// configuration documents of the same names; each follows the rule of its current namesake.

/// <summary>
/// Upgrade check settings (the stored document of the upgrade configuration store): only system
/// administrators may modify them.
/// </summary>
public class UpgradeConfigurationDocumentRestrictionDefinition : SystemDocumentRestrictionDefinition<Octopus.Core.Model.Upgrades.UpgradeConfiguration, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<Octopus.Core.Model.Upgrades.UpgradeConfiguration, string> restrictionBuilder)
    {
        return restrictionBuilder.SystemAdministratorsOnlyCanModify();
    }
}

/// <summary>
/// Server configuration is a system document, and only system administrators may access it.
/// </summary>
public class ServerConfigurationDocumentRestrictionDefinition : SystemDocumentRestrictionDefinition<Octopus.Core.Model.Server.ServerConfiguration, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<Octopus.Core.Model.Server.ServerConfiguration, string> restrictionBuilder)
    {
        return restrictionBuilder.SystemAdministratorsOnly();
    }
}

/// <summary>
/// Performance settings: only system configurators may modify them.
/// </summary>
public class PerformanceConfigurationDocumentRestrictionDefinition : SystemDocumentRestrictionDefinition<Octopus.Core.Model.Configuration.PerformanceConfiguration, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<Octopus.Core.Model.Configuration.PerformanceConfiguration, string> restrictionBuilder)
    {
        return restrictionBuilder.SystemConfiguratorsCanModifyOnly();
    }
}

/// <summary>
/// The signing key stored by the feature toggle uploads: only system configurators, like the other
/// signing keys.
/// </summary>
public class FeatureTogglePublishingSigningKeyDocumentRestrictionDefinition : SystemDocumentRestrictionDefinition<FeatureTogglePublishingSigningKey, FeatureTogglePublishingSigningKeyId>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<FeatureTogglePublishingSigningKey, FeatureTogglePublishingSigningKeyId> restrictionBuilder)
    {
        return restrictionBuilder.SystemConfiguratorsOnly();
    }
}

/// <summary>
/// The environment document that the Nevermore transactions load has a string space id, so the
/// space restrictions cannot reach it; any restricted read or write of it throws rather than being
/// let through unscoped (StaticDeploymentEnvironment holds the scoped environment rules).
/// </summary>
public class DeploymentEnvironmentDocumentRestrictionDefinition : SystemDocumentRestrictionDefinition<Octopus.Core.Model.Environments.DeploymentEnvironment, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<Octopus.Core.Model.Environments.DeploymentEnvironment, string> restrictionBuilder)
    {
        return restrictionBuilder.AddCustomRestriction<ThrowingSystemDocumentRestriction<Octopus.Core.Model.Environments.DeploymentEnvironment>>();
    }
}
