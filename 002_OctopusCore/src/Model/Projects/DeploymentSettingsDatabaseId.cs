using System;
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects;

/// <summary>
/// A typed ID for a database storage record. TinyType is used here to get easy equality and prevent people from
/// constructing DeploymentSettingsId objects without using one of the generators.
/// </summary> 
public record DeploymentSettingsDatabaseId : DeploymentSettingsIdentifier, IDatabaseId
{
    // This variable name is required by TinyType and will be present in the JSON serialization,
    // even though we have a custom serializer, because we use the TinyType serializer for the String to/from JSON.
    // If we didn't do this, the Value would be present in both a children "Value" property and a parent "<property name>": "Value".
    [SuppressMessage("Usage", "TinyTypes0003:TinyType constructor parameter name and exposed property name have to match.")]
    public DeploymentSettingsDatabaseId(string Value)
    {
        this.Value = Value;
    }

    public string Value { get; init; }
    
    /// <summary>
    /// The discriminator written next to the value, which lets
    /// DeploymentSettingsIdentifierJsonConverter pick this record type when reading JSON back.
    /// </summary>
    public override DeploymentSettingsIdentifierType Type => DeploymentSettingsIdentifierType.Database;

    /// <summary>
    /// Null sorts before every ID; comparing against a git-backed ID or any other type throws
    /// rather than ordering across kinds.
    /// </summary>
    public override int CompareTo(object? obj)
    {
        if (obj is null) return 1;

        if (obj is not DeploymentSettingsDatabaseId settingsDatabaseId)
            throw new ArgumentException($"Object is not a {nameof(DeploymentSettingsDatabaseId)}");

        // Ordinal comparison, so the order is byte-wise and does not vary with the current
        // culture.
        return string.Compare(this.Value, settingsDatabaseId.Value, StringComparison.Ordinal);
    }
    
    public override string ToLegacyStringId() => Value;

    public override string ToString() => ToLegacyStringId();

    /// <summary>
    /// The database ID is derived from the owning project, so one project maps to exactly one
    /// database settings record.
    /// </summary>
    public static DeploymentSettingsDatabaseId DeriveFromProjectId(ProjectId projectId) => new(DeploymentSettings.GetIdStringForOwner(projectId));
}
