/*
 * Reports the status of a project template, identified by slug at a git reference, by delegating
 * to the mediator and returning its response. Unlike the onboarding status action, it sits on a
 * system-scoped base controller.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.UserOnboarding.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.UserOnboarding;

[ExperimentalApi]
public class GetProjectTemplateStatusController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetProjectTemplateStatusController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Here gitRef is a required segment, not optional as in the onboarding route.
    /// </summary>
    [HttpGet("platformhub/{gitRef}/projecttemplates/{slug}/status")]
    public async Task<GetProjectTemplateStatusResponse> GetProjectTemplateStatus(GetProjectTemplateStatusRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request(request, cancellationToken);
    }
}
