/*
 * Serves GET onboarding/projects within a space. The bound request goes to the mediator as a read,
 * and the whole response object, not an inner property, becomes the body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Onboarding.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Onboarding.Bff;

public class GetProjectsOnboardingBffController(IMediator mediator) : SpaceScopedBffController
{
    [HttpGet("onboarding/projects")]
    public async Task<GetProjectsOnboardingBffResponse> GetProjectsOnboardingBff(GetProjectsOnboardingBffRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetProjectsOnboardingBffRequest, GetProjectsOnboardingBffResponse>(request, cancellationToken);
    }
}
