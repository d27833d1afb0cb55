/*
 * Captures a read-only snapshot of an ephemeral environment for audit records. Each value is
 * copied once in the constructor and cannot change afterwards. Tags and the parent link are not
 * part of the snapshot, and extension settings are passed through the audit converter rather than
 * taken as they are.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;

namespace Octopus.Core.Model.Environments;

public sealed class EphemeralDeploymentEnvironmentAudit
{
    public EphemeralDeploymentEnvironmentAudit(EphemeralDeploymentEnvironment input)
    {
        Type = input.Type;
        Description = input.Description;
        UseGuidedFailure = input.UseGuidedFailure;
        AllowDynamicInfrastructure = input.AllowDynamicInfrastructure;
        // Extension settings go through the audit converter, so the snapshot holds its output
        // instead of the environment's own list.
        ExtensionSettings = ExtensionSettingsValuesAuditExportConverter.Audit(input.ExtensionSettings);
        Id = input.Id;
        Name = input.Name;
        SortOrder = input.SortOrder;
        Slug = input.Slug;
        SpaceId = input.SpaceId;
    }

    public DeploymentEnvironmentType Type { get; }
    public string Id { get; }
    public string Name { get; }
    public string Description { get; }
    public int SortOrder { get; }
    public bool UseGuidedFailure { get; }
    public string Slug { get; }
    public bool AllowDynamicInfrastructure { get; }
    public SpaceId SpaceId { get; }
    public List<ExtensionSettingsValues> ExtensionSettings { get; }
}
