using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.NuGet;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

/// <summary>
/// Where artifacts are stored is a system document that only system administrators may access.
/// </summary>
public class ArtifactStorageConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<ArtifactStorageConfiguration, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<ArtifactStorageConfiguration, string> restrictionBuilder)
    {
        return restrictionBuilder.SystemAdministratorsOnly();
    }
}

/// <summary>
/// Where task logs are stored is a system document that only system administrators may access.
/// </summary>
public class ActivityLogStorageConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<ActivityLogStorageConfiguration, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<ActivityLogStorageConfiguration, string> restrictionBuilder)
    {
        return restrictionBuilder.SystemAdministratorsOnly();
    }
}

/// <summary>
/// Where the built-in repository keeps its packages: only system configurators may modify it.
/// </summary>
public class BuiltInRepositoryConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<BuiltInRepositoryConfiguration, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<BuiltInRepositoryConfiguration, string> restrictionBuilder)
    {
        return restrictionBuilder.SystemConfiguratorsCanModifyOnly();
    }
}
