/*
 * Carries only the identifiers, version string, git reference and links that the releases overview
 * needs.
 */
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Releases.Bff.MessageContracts;

/// <summary>
/// Lightweight minimal model for the releases overview page.
/// </summary>
public class OverviewReleaseBff
{
    /// <summary>
    /// The reference properties start as null! only to satisfy nullable checks, so each one must be
    /// assigned before it is read.
    /// </summary>
    public ReleaseId Id { get; set; } = null!;
    public SpaceId SpaceId { get; set; } = null!;
    public ProjectId ProjectId { get; set; } = null!;
    public ChannelId ChannelId { get; set; } = null!;
    public string Version { get; set; } = null!;
    public GitReference VersionControlReference { get; set; } = null!;
    public LinkCollection Links { get; set; } = null!;
}
