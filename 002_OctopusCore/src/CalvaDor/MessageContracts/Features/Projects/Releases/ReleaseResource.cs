using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.BuildInformation;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Resources;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// A release as the API returns it: its version and notes, the channel it was made in, the process
/// and variable snapshots it froze, the packages and Git resources it selected, their build
/// information, and for a project kept in Git the reference it was taken at.
/// </summary>
public class ReleaseResource : Resource<ReleaseId>
{
    public SpaceId SpaceId { get; set; } = default!;

    public ProjectId ProjectId { get; set; } = default!;

    public ChannelId ChannelId { get; set; } = default!;

    public string Version { get; set; } = default!;

    public string? ReleaseNotes { get; set; }

    public DateTimeOffset Assembled { get; set; }

    public string ProjectDeploymentProcessSnapshotId { get; set; } = default!;

    public string? ProjectVariableSetSnapshotId { get; set; }

    public List<string> LibraryVariableSetSnapshotIds { get; set; } = new();

    public List<SelectedPackage> SelectedPackages { get; set; } = new();

    public List<SelectedGitResource> SelectedGitResources { get; set; } = new();

    public List<ReleasePackageVersionBuildInformationResource> BuildInformation { get; set; } = new();

    public Dictionary<string, string> CustomFields { get; set; } = new();

    public SnapshotGitReferenceResource? VersionControlReference { get; set; }
}
