/*
 * Tells the inherited-class JSON converter which concrete identifier record to use, based on the
 * value of the identifier's Type property: Database maps to DeploymentSettingsDatabaseId and Git
 * maps to DeploymentSettingsGitId.
 */
using System.Collections.Generic;
using CalvaDor.Extensibility.JsonConverters;

namespace Octopus.Core.Model.Projects;

public class DeploymentSettingsIdentifierJsonConverter : InheritedClassConverter<DeploymentSettingsIdentifier, DeploymentSettingsIdentifierType>
{
    protected override string TypeDesignatingPropertyName { get; } = nameof(DeploymentSettingsIdentifier.Type);

    /// <summary>
    /// This static table is shared by all converter instances, so each new
    /// DeploymentSettingsIdentifierType value needs an entry here.
    /// </summary>
    private static readonly IDictionary<DeploymentSettingsIdentifierType, System.Type> GitCredentialTypeMappings = new Dictionary<DeploymentSettingsIdentifierType, System.Type>
    {
        { DeploymentSettingsIdentifierType.Database, typeof(DeploymentSettingsDatabaseId) },
        { DeploymentSettingsIdentifierType.Git, typeof(DeploymentSettingsGitId) }
    };
    protected override IDictionary<DeploymentSettingsIdentifierType, System.Type> DerivedTypeMappings => GitCredentialTypeMappings;
}
