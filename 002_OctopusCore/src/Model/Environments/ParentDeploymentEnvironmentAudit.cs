/*
 * Captures a read-only snapshot of a parent environment for audit records, using the same fields
 * as the ephemeral and static snapshots. All values are copied in the constructor and exposed
 * through getters only, so the snapshot does not follow later edits to the environment. Tags are
 * not included.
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


namespace Octopus.Core.Model.Environments;

public sealed class ParentDeploymentEnvironmentAudit
{
    public ParentDeploymentEnvironmentAudit(ParentDeploymentEnvironment input)
    {
        Type = input.Type;
        Description = input.Description;
        UseGuidedFailure = input.UseGuidedFailure;
        AllowDynamicInfrastructure = input.AllowDynamicInfrastructure;
        // The snapshot stores the audit converter's result rather than the live settings list, and
        // takes it once at construction.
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
