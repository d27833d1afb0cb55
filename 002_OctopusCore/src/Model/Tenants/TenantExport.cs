/*
 * Export form of a tenant. The Tenant constructor copies the tenant's fields, turns its tags and
 * per-project environment ids into ReferenceCollections, and copies DataVersion into a new array.
 * The parameterless constructor is the one marked for JSON deserialisation. ProjectIds is not
 * stored but built from the ProjectEnvironments keys on each read.
 */
using Newtonsoft.Json;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Icons;
using Octopus.Core.Serialization.ExportModel;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Model.Tenants;

[IsExportModelFor(typeof(Tenant))]
public class TenantExport
{
    public string Id { get; set; }
    public string? Name { get; set; }
    public Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>> ProjectEnvironments { get; set; }
    public ReferenceCollection TenantTags { get; set; }
    public SpaceId SpaceId { get; set; }
    public string Slug { get; set; }
    public string? ClonedFromTenantId { get; set; }
    public string? Description { get; set; }
    public bool IsDisabled { get; set; }
    /// <summary>
    /// Builds a fresh list on each read, so changes to the list don't reach ProjectEnvironments. It
    /// needs ProjectEnvironments to be set first.
    /// </summary>
    public List<ProjectId> ProjectIds => new List<ProjectId>(ProjectEnvironments.Keys);

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public LogoAttachmentKey? LogoAttachmentKey { get; set; }

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public LogoAttachmentMimeType? LogoAttachmentMimeType { get; set; }

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public IconExport? Icon { get; set; }

    public DateTimeOffset LastModified { get; set; }
    public byte[]? DataVersion { get; set; }

    [JsonConstructor]
    public TenantExport()
    {
    }

    public TenantExport(Tenant input)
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
        Icon = input.Icon?.Export();
        LastModified = input.LastModified;
        // ToArray gives the export its own copy of the bytes, and a null DataVersion stays null.
        DataVersion = input.DataVersion?.ToArray();

        // Tag ids from GetTenantTags are added one at a time, in order, to a new collection.
        var regularTagCollection = new ReferenceCollection();
        foreach (var tagId in input.GetTenantTags())
        {
            regularTagCollection.Add(tagId);
        }

        TenantTags = regularTagCollection;
        // Two entries with the same ProjectId make ToDictionary throw. Each project's environment
        // ids become their own ReferenceCollection.
        ProjectEnvironments = input.ProjectEnvironments.ToDictionary(tp => tp.ProjectId,
            tp => tp.DeploymentEnvironmentIds.ToReferenceCollection());
    }
}
