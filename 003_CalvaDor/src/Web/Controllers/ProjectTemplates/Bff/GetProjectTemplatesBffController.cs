/*
 * Lists the project templates on a given Git ref through a system-scoped BFF route. The bound
 * request is answered by the mediator as a query, and its whole response is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.ProjectTemplates.Bff;

public class GetProjectTemplatesBffController : SystemScopedBffController
{
    readonly IMediator mediator;

    public GetProjectTemplatesBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("{gitRef}/projecttemplates")]
    public async Task<GetProjectTemplatesBffResponse> GetProjectTemplatesBff(GetProjectTemplatesBffRequest request, CancellationToken cancellationToken)
    {
        // Unlike the by-id endpoint, this returns the full response object without unwrapping it.
        var response = await mediator.Request<GetProjectTemplatesBffRequest, GetProjectTemplatesBffResponse>(request, cancellationToken);
        return response;
    }
}
