using System;
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.Git;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Model.Projects;

/// <summary>
/// A typed ID for a deployment settings source that resides in git. We link it to the project and the git ref it derives from because
/// projects will have a 1:m relationship with git refs. C# complains if we don't call the properties "Value" so we have to suppress.
/// </summary>
public record DeploymentSettingsGitId : DeploymentSettingsIdentifier, IProjectGitId
{
    // This variable name is required by TinyType and will be present in the JSON serialization,
    // even though we have a custom serializer, because we use the TinyType serializer for the String to/from JSON.
    // If we didn't do this, the Value would be present in both a children "Value" property and a parent "<property name>": "Value".
    [SuppressMessage("Usage", "TinyTypes0003:TinyType constructor parameter name and exposed property name have to match.")]
    public DeploymentSettingsGitId(ProjectId ProjectId, GitRef GitRef)
    {
        this.ProjectId = ProjectId;
        this.GitRef = GitRef;
    }

    public ProjectId ProjectId { get; init; }

    public GitRef GitRef { get; init; }
    
    public override DeploymentSettingsIdentifierType Type => DeploymentSettingsIdentifierType.Git;

    /// <summary>
    /// Orders by project first and only falls back to the git ref when both IDs belong to the same
    /// project.
    /// </summary>
    public override int CompareTo(object? obj)
    {
        if (obj is null) return 1;

        // Mixing with a database-backed ID throws instead of giving an order across storage kinds.
        if (obj is not DeploymentSettingsGitId settingsGitId)
            throw new ArgumentException($"Object is not a {nameof(DeploymentSettingsGitId)}");

        var comparison = ProjectId.CompareTo(settingsGitId.ProjectId);
        return comparison == 0 ? GitRef.CompareTo(settingsGitId.GitRef) : comparison;
    }

    /// <summary>
    /// Drops the git ref, so every branch of a project yields the same legacy string as
    /// DeploymentSettingsDatabaseId.DeriveFromProjectId for that project.
    /// </summary>
    public override string ToLegacyStringId() => DeploymentSettings.GetIdStringForOwner(ProjectId);

    /// <summary>
    /// Two IDs that differ only by git ref print the same text, so ToString cannot be used to tell
    /// branches apart.
    /// </summary>
    public override string ToString() => ToLegacyStringId();
}
