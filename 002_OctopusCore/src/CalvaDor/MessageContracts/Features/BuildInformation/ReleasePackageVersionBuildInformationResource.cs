using CalvaDor.MessageContracts.Features.IssueTrackers;

namespace CalvaDor.MessageContracts.Features.BuildInformation;

/// <summary>
/// The build details of one package version of a release as the API returns them, with the name
/// of the issue tracker its work items came from.
/// </summary>
public class ReleasePackageVersionBuildInformationResource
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
}
