using System;
using CalvaDor.MessageContracts.Features.IssueTrackers;

namespace CalvaDor.MessageContracts.Features.BuildInformation;

/// <summary>
/// The stored build details of a package version as the API returns them, with commit links, the
/// issue tracker and a warning when some work items could not be read.
/// </summary>
public class OctopusPackageVersionBuildInformationMappedResource : Resource
{
    public string PackageId { get; set; } = default!;

    public string Version { get; set; } = default!;

    public string? BuildEnvironment { get; set; }

    public string? BuildNumber { get; set; }

    public string? BuildUrl { get; set; }

    public string? Branch { get; set; }

    public string? VcsType { get; set; }

    public string? VcsRoot { get; set; }

    public string? VcsCommitNumber { get; set; }

    public string? VcsCommitUrl { get; set; }

    public string? IssueTrackerName { get; set; }

    public WorkItemLink[] WorkItems { get; set; } = [];

    public CommitDetails[] Commits { get; set; } = [];

    public string? IncompleteDataWarning { get; set; }

    public DateTimeOffset? Created { get; set; }
}
