namespace CalvaDor.MessageContracts.Features.BuildInformation;

/// <summary>
/// The build details a build server sends with a package version: where and how it was built and
/// which commits went into it.
/// </summary>
public class OctopusBuildInformation
{
    public string? BuildEnvironment { get; set; }

    public string? BuildNumber { get; set; }

    public string? BuildUrl { get; set; }

    public string? Branch { get; set; }

    public string? VcsType { get; set; }

    public string? VcsRoot { get; set; }

    public string? VcsCommitNumber { get; set; }

    public Commit[]? Commits { get; set; }
}
