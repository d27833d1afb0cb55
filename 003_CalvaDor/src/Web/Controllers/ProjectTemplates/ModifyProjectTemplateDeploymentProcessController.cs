/*
 * Replaces a project template's deployment process at a git ref with a PUT. It runs the bound
 * command through the mediator's Do and returns the DeploymentProcess from the response.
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
public class ModifyProjectTemplateDeploymentProcessController : SystemScopedApiController
{
    readonly IMediator mediator;

    public ModifyProjectTemplateDeploymentProcessController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// This is the same path as the deployment-process GET route; only the HTTP method tells the
    /// two controllers apart.
    /// </summary>
    [HttpPut("platformhub/{gitRef}/projecttemplates/{slug}/deploymentprocess")]
    public async Task<ProjectTemplateDeploymentProcessResource> ModifyProjectTemplateDeploymentProcess(ModifyProjectTemplateDeploymentProcessCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<ModifyProjectTemplateDeploymentProcessCommand, ModifyProjectTemplateDeploymentProcessResponse>(command, cancellationToken);
        return response.DeploymentProcess;
    }
}
