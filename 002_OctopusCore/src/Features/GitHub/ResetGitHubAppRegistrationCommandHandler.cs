/*
 * A mediator command handler that removes this instance's GitHub app registration through
 * DeregisterInstance. It runs the same CanUseGitHubApp check as the other handlers and returns an
 * empty response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Features.GitHub.Settings;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub;

public class ResetGitHubAppRegistrationCommandHandler : IHandleCommand<ResetGitHubAppRegistrationCommand, ResetGitHubAppRegistrationResponse>
{
    readonly IGitHubAppRegistrationService registrationService;
    readonly IGitHubAppSettings gitHubAppSettings;

    public ResetGitHubAppRegistrationCommandHandler(IGitHubAppRegistrationService registrationService, IGitHubAppSettings gitHubAppSettings)
    {
        this.registrationService = registrationService;
        this.gitHubAppSettings = gitHubAppSettings;
    }

    public async Task<ResetGitHubAppRegistrationResponse> Handle(ResetGitHubAppRegistrationCommand command, CancellationToken cancellationToken)
    {
        // When the app cannot be used, this throws not-found, so nothing is deregistered.
        if (!(await gitHubAppSettings.CanUseGitHubApp(cancellationToken)))
        {
            throw new EntityNotFoundException();
        }

        // The response is created only after deregistration completes, and any exception from it
        // reaches the caller.
        await registrationService.DeregisterInstance(cancellationToken);

        return new ResetGitHubAppRegistrationResponse();
    }
}
