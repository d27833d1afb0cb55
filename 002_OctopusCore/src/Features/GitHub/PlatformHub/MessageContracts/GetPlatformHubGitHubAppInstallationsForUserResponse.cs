/*
 * Response listing GitHub App installations in the shape produced by ToResponseInstallation in the
 * installations handler.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;

[MessageContract]
public class GetPlatformHubGitHubAppInstallationsForUserResponse(
    IReadOnlyList<GitHubAppInstallation> installations)
{
    /// <summary>
    /// Leaves Installations null until it is set.
    /// </summary>
    protected GetPlatformHubGitHubAppInstallationsForUserResponse() : this(default!)
    {
    }

    [Required] public IReadOnlyList<GitHubAppInstallation> Installations { get; protected set; } = installations;
}
