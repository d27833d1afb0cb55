/*
 * Reports whether the GitHub App and its trusted flow can be used, reading each flag from settings
 * in turn and returning both. Nothing is thrown when the app is unavailable; that case comes back
 * as false.
 */
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Features.GitHub.Settings;

namespace Octopus.Core.Features.GitHub;

public class GetGitHubAppSettingsRequestHandler(IGitHubAppSettings gitHubAppSettings) : IHandleRequest<GetGitHubAppSettingsRequest, GetGitHubAppSettingsResponse>
{
    private readonly IGitHubAppSettings gitHubAppSettings = gitHubAppSettings;

    public async Task<GetGitHubAppSettingsResponse> Handle(GetGitHubAppSettingsRequest request, CancellationToken cancellationToken)
    {
        var canUseGitHubApp = await gitHubAppSettings.CanUseGitHubApp(cancellationToken);
        var canUseTrustedFlow = await gitHubAppSettings.CanUseTrustedFlow(cancellationToken);
        return new GetGitHubAppSettingsResponse(canUseGitHubApp, canUseTrustedFlow);
    }
}
