/*
 * Request for the current user's GitHub App installations, with an optional switch to leave out
 * those already connected.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;

[MessageContract]
public class GetPlatformHubGitHubAppInstallationsForUserRequest : IRequest<GetPlatformHubGitHubAppInstallationsForUserRequest, GetPlatformHubGitHubAppInstallationsForUserResponse>
{
    [Optional] public bool? ExcludeConnected { get; set; }
}
