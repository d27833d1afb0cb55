/*
 * Returns a project template's sensitive variable set by sending the bound request through the
 * mediator and handing back the Variables property of its response.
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
public class GetProjectTemplateSensitiveVariableSetController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetProjectTemplateSensitiveVariableSetController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// This route has no {gitRef} segment, unlike the non-sensitive variables route, so the
    /// template is addressed by its slug alone.
    /// </summary>
    [HttpGet("platformhub/projecttemplates/{templateSlug}/variables/sensitive")]
    public async Task<ProjectTemplateVariableSetResource?> GetProjectTemplateSensitiveVariableSet(GetProjectTemplateSensitiveVariableSetRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetProjectTemplateSensitiveVariableSetRequest, GetProjectTemplateSensitiveVariableSetResponse>(request, cancellationToken);
        // A null Variables value passes straight through to the caller.
        return response.Variables;
    }
}
