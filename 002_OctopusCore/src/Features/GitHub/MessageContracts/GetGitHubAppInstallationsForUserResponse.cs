/*
 * Returns a list of GitHubAppInstallation entries and defines named strings for the two account
 * types.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class GetGitHubAppInstallationsForUserResponse
{
    protected GetGitHubAppInstallationsForUserResponse()
    {
    }

    public GetGitHubAppInstallationsForUserResponse(IReadOnlyList<GitHubAppInstallation> installations)
    {
        Installations = installations;
    }

    [Required]
    public IReadOnlyList<GitHubAppInstallation> Installations { get; protected set; }
}

/// <summary>
/// Names the strings "Organization" and "User". They are static fields, not const, so they cannot
/// be used where a constant is required, such as switch case labels.
/// </summary>
public static class GitHubAppInstallationAccountType
{
    public static string Organization = "Organization";
    public static string User = "User";
}
