/*
 * Reads a project template's deployment process at a git ref. It passes the bound request to the
 * mediator and returns only the DeploymentProcess part of the response, so callers get the process
 * resource itself rather than the mediator's response object.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProjectTemplates;

[ExperimentalApi]
public class GetProjectTemplateDeploymentProcessController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetProjectTemplateDeploymentProcessController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Shares the {gitRef}/projecttemplates/{slug} prefix with the template-by-id route and adds a
    /// deploymentprocess segment.
    /// </summary>
    [HttpGet("platformhub/{gitRef}/projecttemplates/{slug}/deploymentprocess")]
    public async Task<ProjectTemplateDeploymentProcessResource> GetProjectTemplateDeploymentProcess(GetProjectTemplateDeploymentProcessRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetProjectTemplateDeploymentProcessRequest, GetProjectTemplateDeploymentProcessResponse>(request, cancellationToken);
        return response.DeploymentProcess;
    }
}
