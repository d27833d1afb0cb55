/*
 * Captures a read-only snapshot of a static environment for audit records. The properties match
 * the ephemeral and parent snapshots, and each is copied once in the constructor. Tags are not
 * captured, and extension settings pass through the audit converter. Later changes to the
 * environment are not reflected in a snapshot that already exists.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.Environments;

public sealed class StaticDeploymentEnvironmentAudit
{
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

    public StaticDeploymentEnvironmentAudit(StaticDeploymentEnvironment input)
    {
        Type = input.Type;
        Description = input.Description;
        UseGuidedFailure = input.UseGuidedFailure;
        AllowDynamicInfrastructure = input.AllowDynamicInfrastructure;
        // The audit converter decides how each extension setting appears in the snapshot; this
        // list is its output, not the environment's own list.
        ExtensionSettings = ExtensionSettingsValuesAuditExportConverter.Audit(input.ExtensionSettings);
        Id = input.Id;
        Name = input.Name;
        SortOrder = input.SortOrder;
        Slug = input.Slug;
        SpaceId = input.SpaceId;
    }
}
