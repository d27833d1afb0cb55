/*
 * Fetches a project template's parameter set at a git ref: the mediator answers the bound request,
 * and the Parameters property of its response is returned.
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
public class GetProjectTemplateParameterSetController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetProjectTemplateParameterSetController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// This route names its slug segment templateSlug, not slug as the template-by-id route does.
    /// </summary>
    [HttpGet("platformhub/{gitRef}/projecttemplates/{templateSlug}/parameters")]
    public async Task<ProjectTemplateParameterSetResource?> GetProjectTemplateParameterSet(GetProjectTemplateParameterSetRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetProjectTemplateParameterSetRequest, GetProjectTemplateParameterSetResponse>(request, cancellationToken);
        // Parameters may be null, and a null is returned unchanged rather than turned into an
        // error here.
        return response.Parameters;
    }
}
