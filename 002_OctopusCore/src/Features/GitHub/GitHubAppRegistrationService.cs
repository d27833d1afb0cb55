/*
 * Manages this instance's registration with the GitHub App service. GetOrRegisterInstance returns
 * the stored registration ID, or registers by posting a freshly generated registration token and
 * saving the client ID from the response. DeregisterInstance checks that clearing is allowed,
 * posts a deregistration, then clears the stored ID. In both paths the remote call comes before
 * the local write, and the write runs in its own unit of work.
 */
using Octopus.Core.Features.GitHub.AppClientContracts;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Features.GitHub.Routes;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.GitHub;

namespace Octopus.Core.Features.GitHub;

public class GitHubAppRegistrationService : IGitHubAppRegistrationService
{
    readonly IGitHubAppAuthTokenGenerator tokenGenerator;
    readonly IGitHubAppHttp http;
    readonly IGitHubAppConfigurationRepository configurationRepository;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public GitHubAppRegistrationService(IGitHubAppAuthTokenGenerator tokenGenerator,
        IGitHubAppHttp http, IGitHubAppConfigurationRepository configurationRepository,
        IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.tokenGenerator = tokenGenerator;
        this.http = http;
        this.configurationRepository = configurationRepository;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public async Task<GitHubAppRegistrationId> GetOrRegisterInstance(CancellationToken cancellationToken)
    {
        var registrationId = await configurationRepository.GetRegistrationId(cancellationToken);
        // Once an ID is stored, later calls return it without generating a token or contacting the
        // remote service.
        if (registrationId != null) return registrationId;

        return await RegisterInstance(cancellationToken);
    }

    public async Task DeregisterInstance(CancellationToken cancellationToken)
    {
        // This check runs before any remote call. If it throws, both the remote registration and
        // the stored ID stay as they were.
        await configurationRepository.AssertCanClearRegistration(cancellationToken);

        var registrationToken = await tokenGenerator.GenerateRegistrationToken(cancellationToken);
        var request = new DeregisterInstanceRequest(registrationToken);
        // No bearer token is passed, and the registration token travels in the request body
        // instead.
        await http.Post(GitHubAppRoutes.DeregisterInstance(), token: null, payload: request,
            cancellationToken: cancellationToken);

        // The stored ID is cleared only after the post returns. If the post throws, the ID is
        // kept.
        await unitOfWorkExecutor.Execute<IGitHubAppConfigurationRepository>(async (config, ct) =>
                await config.ClearRegistrationId(ct),
            cancellationToken,
            nameof(DeregisterInstance));
    }

    private async Task<GitHubAppRegistrationId> RegisterInstance(CancellationToken cancellationToken)
    {
        var registrationToken = await tokenGenerator.GenerateRegistrationToken(cancellationToken);
        var request = new RegisterInstanceRequest(registrationToken);
        var response = await http.Post<RegisterInstanceResponse>(GitHubAppRoutes.RegisterInstance(), token: null, payload: request,
            cancellationToken: cancellationToken);
        // The ClientId from the response becomes the registration ID that later
        // GetOrRegisterInstance calls read back from the repository.
        var registrationId = response.ClientId.ToGitHubAppRegistrationId();

        // The new ID is saved in a separate unit of work, labelled with this method's name, only
        // after the remote registration has succeeded.
        await unitOfWorkExecutor.Execute<IGitHubAppConfigurationRepository>(async (config, ct) =>
                await config.ChangeRegistrationId(registrationId, ct),
            cancellationToken,
            nameof(RegisterInstance));

        return registrationId;
    }
}
