/*
 * Looks up git refs for a project: the bound GetMatchingRefsRequestV1 goes to the mediator, and
 * its GetMatchingRefsResponseV1 is returned unchanged. The binder attribute is pointed at the
 * Patterns property through nameof, so the name it receives is checked against the request type at
 * compile time.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Spaces;

public class GetMatchingRefsController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetMatchingRefsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("projects/{projectId}/git/refs")]
    public async Task<GetMatchingRefsResponseV1> GetMatchingRefs([StringDelimitedByCommaSupportEnabled(nameof(GetMatchingRefsRequestV1.Patterns))] GetMatchingRefsRequestV1 request, CancellationToken cancellationToken)
    {
        return await mediator.Request(request, cancellationToken);
    }
}
