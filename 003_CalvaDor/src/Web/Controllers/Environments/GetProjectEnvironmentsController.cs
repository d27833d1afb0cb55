/*
 * Lists the environments of one project, identified by the projectId route segment, as a paginated
 * collection of BaseEnvironmentV2Resource by handing the bound request to the mediator.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Environments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace CalvaDor.Web.Controllers.Environments;

public class GetProjectEnvironmentsController : SpaceScopedApiController
{
    private readonly IMediator mediator;

    public GetProjectEnvironmentsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("projects/{projectId}/environments")]
    public Task<PaginatedCollection<BaseEnvironmentV2Resource>> GetProjectEnvironments(GetProjectEnvironmentsRequest request, CancellationToken cancellationToken)
    {
        // The task is returned without await, so the handler's collection passes through
        // unchanged.
        return mediator.Request<GetProjectEnvironmentsRequest, PaginatedCollection<BaseEnvironmentV2Resource>>(request, cancellationToken);
    }
}
