/*
 * Fetches a project template's variable set at a git ref by forwarding the bound request to the
 * mediator and returning the Variables property of its response.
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
public class GetProjectTemplateVariableSetController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetProjectTemplateVariableSetController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// This route carries {gitRef}, unlike the sensitive-variables route, which addresses the same
    /// template by slug alone.
    /// </summary>
    [HttpGet("platformhub/{gitRef}/projecttemplates/{templateSlug}/variables")]
    public async Task<ProjectTemplateVariableSetResource?> GetProjectTemplateVariableSet(GetProjectTemplateVariableSetRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetProjectTemplateVariableSetRequest, GetProjectTemplateVariableSetResponse>(request, cancellationToken);
        // The nullable return type allows null, and a null is returned as is.
        return response.Variables;
    }
}
