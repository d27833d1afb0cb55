/*
 * Exposes PUT "onboarding", which sends the bound command for the current user's onboarding
 * through the mediator's Do path and returns the response as-is. The controller is system scoped,
 * not space scoped.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.UserOnboarding.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Onboarding.Bff;

public class GetOrCreateCurrentUserOnboardingController(IMediator mediator) : SystemScopedBffController
{
    [HttpPut("onboarding")]
    public async Task<GetOrCreateCurrentUserOnboardingResponse> GetOrCreateCurrentUserOnboarding(GetOrCreateCurrentUserOnboardingCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do<GetOrCreateCurrentUserOnboardingCommand, GetOrCreateCurrentUserOnboardingResponse>(command, cancellationToken);
    }
}
