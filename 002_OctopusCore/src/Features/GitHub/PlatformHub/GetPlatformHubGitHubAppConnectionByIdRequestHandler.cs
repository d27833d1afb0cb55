/*
 * Handles a get-by-id request for one PlatformHub GitHub App connection. It runs the
 * process-templates license check, then the feature toggle, then asks the shared connection
 * service for the record and copies its fields into the response contract. A disabled toggle
 * surfaces as EntityNotFoundException, the same error a missing entity gives.
 */
using Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub.PlatformHub;

public class GetPlatformHubGitHubAppConnectionByIdRequestHandler(
    IGetGitHubAppConnectionByIdService<Model.GitHub.PlatformHub.PlatformHubGitHubAppConnection> service,
    PlatformHubGitHubConnectionsFeatureToggle platformHubGitHubConnectionsFeatureToggle,
    ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
    : IHandleRequest<GetPlatformHubGitHubAppConnectionByIdRequest, GetPlatformHubGitHubAppConnectionByIdResponse>
{
    public async Task<GetPlatformHubGitHubAppConnectionByIdResponse> Handle(
        GetPlatformHubGitHubAppConnectionByIdRequest request, CancellationToken cancellationToken)
    {
        processTemplatesLicenseChecker.CheckProcessTemplates();
        if (!await platformHubGitHubConnectionsFeatureToggle.IsEnabled(cancellationToken))
        {
            throw new EntityNotFoundException();
        }

        var result = await service.GetConnectionById(request.Id, cancellationToken);
        // Id, repositories, unknown repositories and status go through the constructor.
        // Installation and the service's UserMessage, renamed StatusUserMessage, are optional and
        // set by initializer.
        return new GetPlatformHubGitHubAppConnectionByIdResponse(
            result.Id,
            result.Repositories,
            result.UnknownRepositories,
            result.Status)
        {
            Installation = result.Installation,
            StatusUserMessage = result.UserMessage
        };

    }
}
