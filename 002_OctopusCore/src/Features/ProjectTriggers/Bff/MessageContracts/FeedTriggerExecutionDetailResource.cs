/*
 * Defines the feed-trigger variant of the execution detail resource, holding the package versions
 * the trigger discovered and, optionally, the release it last created. Type is fixed to
 * FeedTrigger so readers can tell the variants apart.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.ProjectTriggers.Bff.MessageContracts;

public record PackageVersion(string PackageId, string Version);

public class FeedTriggerExecutionDetailResource : ProjectTriggerExecutionDetailResource
{
    public FeedTriggerExecutionDetailResource(PackageVersion[] discoveredPackages)
    {
        DiscoveredPackages = discoveredPackages;
    }

    [Required]
    public override ProjectTriggerExecutionDetailResourceType Type => ProjectTriggerExecutionDetailResourceType.FeedTrigger;

    [Required]
    public PackageVersion[] DiscoveredPackages { get; set; }

    [Optional]
    public ReleaseId? LastCreatedReleaseId { get; set; }
}
