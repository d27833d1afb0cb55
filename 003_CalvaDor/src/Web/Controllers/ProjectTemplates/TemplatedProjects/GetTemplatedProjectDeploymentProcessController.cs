/*
 * Reads the deployment process of a templated project, keyed by project id under the space-scoped
 * base. The bound request goes to the mediator, and the DeploymentProcess from its response is
 * returned as a TemplatedProjectDeploymentProcessResource rather than the template's own process
 * resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTemplates.TemplatedProjects.MessageContracts;
using Octopus.Core.Resources.ProjectTemplates.TemplatedProjects;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProjectTemplates.TemplatedProjects;

[ExperimentalApi]
public class GetTemplatedProjectDeploymentProcessController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetTemplatedProjectDeploymentProcessController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// This route is keyed by {projectId}; the template's own process is served by the platformhub
    /// deploymentprocess route instead.
    /// </summary>
    [HttpGet("projects/{projectId}/template/deploymentprocess")]
    public async Task<TemplatedProjectDeploymentProcessResource?> GetTemplatedProjectDeploymentProcess(GetTemplatedProjectDeploymentProcessRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetTemplatedProjectDeploymentProcessRequest, GetTemplatedProjectDeploymentProcessResponse>(request, cancellationToken);
        // A null DeploymentProcess is returned unchanged.
        return response.DeploymentProcess;
    }
}
