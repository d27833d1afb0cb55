/*
 * Answers a mediator request for deployment previews of one release: it rejects a request with no
 * previews, opens a read-committed transaction, and passes the release id, requested previews,
 * disabled-step flag and current principal to the deployment factory. The factory's result is
 * wrapped unchanged in the response.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Releases.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Releases;

public class GetReleaseDeploymentPreviewsRequestHandler : IHandleRequest<GetReleaseDeploymentPreviewsRequest, GetReleaseDeploymentPreviewsResponse>
{
    private readonly IDeploymentFactory deploymentFactory;
    private readonly IOctopusPrincipalInternal principal;
    private readonly IOctopusRelationalStore store;
    
    public GetReleaseDeploymentPreviewsRequestHandler(IOctopusRelationalStore store, IDeploymentFactory deploymentFactory, IOctopusPrincipalInternal principal)
    {
        this.deploymentFactory = deploymentFactory;
        this.principal = principal;
        this.store = store;
    }

    public async Task<GetReleaseDeploymentPreviewsResponse> Handle(GetReleaseDeploymentPreviewsRequest request, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        // An empty preview list fails as a domain error before any transaction is opened.
        if (request.DeploymentPreviews.None())
        {
            throw new DomainException("No request body was supplied.");
        }

        // The transaction is labelled with the handler's class name and disposed when the block
        // exits, after the factory call has finished.
        using (var transaction = await store.BeginTransactionAsync(GetType().Name ?? "", cancellationToken, IsolationLevel.ReadCommitted))
        {
            // The factory reads through this transaction and receives the injected principal, so
            // results depend on the calling user.
            var deploymentPreviewResponse = await deploymentFactory.CreateDeploymentPreviews(
                transaction, 
                request.ReleaseId, 
                request.DeploymentPreviews,
                request.IncludeDisabledSteps, 
                principal, 
                cancellationToken);

            return new GetReleaseDeploymentPreviewsResponse(deploymentPreviewResponse);
        }
    }
}
