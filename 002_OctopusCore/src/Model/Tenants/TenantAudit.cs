/*
 * Builds an immutable snapshot of a tenant for audit output. The constructor copies the scalar
 * fields and turns each collection into a new list or dictionary, so later changes to the tenant's
 * collections don't reach the snapshot. Json.NET leaves out the logo and icon properties when they
 * hold their default value, so they are omitted when null.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Icons;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Tenants;

public class TenantAudit
{
    public TenantAudit(Tenant input)
    {
        Id = input.Id;
        Name = input.Name;
        SpaceId = input.SpaceId;
        Slug = input.Slug;
        ClonedFromTenantId = input.ClonedFromTenantId;
        Description = input.Description;
        IsDisabled = input.IsDisabled;
        LogoAttachmentKey = input.LogoAttachmentKey;
        LogoAttachmentMimeType = input.LogoAttachmentMimeType;
        // Icon stays null when the tenant has none; otherwise the icon's own Audit form is used.
        Icon = input.Icon?.Audit();
        // ProjectIds comes from GetConnectedProjectIds and not from the ProjectEnvironments keys,
        // so the two can differ.
        ProjectIds = input.GetConnectedProjectIds().ToList();
        // ToDictionary throws if two entries share a ProjectId. Each environment list is a fresh
        // copy.
        ProjectEnvironments = input.ProjectEnvironments.ToDictionary(tp => tp.ProjectId,
            tp => tp.DeploymentEnvironmentIds.ToList());
        TenantTags = input.TenantTags.Select(x => x.TagId).ToList();
    }

    public string Id { get; }
    public string Name { get; }
    public Dictionary<ProjectId, List<DeploymentEnvironmentId>> ProjectEnvironments { get; }
    public List<string> TenantTags { get; }
    public SpaceId SpaceId { get; }
    public string Slug { get; }
    public string? ClonedFromTenantId { get; }
    public string? Description { get; }
    public bool IsDisabled { get; }
    public List<ProjectId> ProjectIds { get; }

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public LogoAttachmentKey? LogoAttachmentKey { get; }

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public LogoAttachmentMimeType? LogoAttachmentMimeType { get; }

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public IconAudit? Icon { get; }
}
