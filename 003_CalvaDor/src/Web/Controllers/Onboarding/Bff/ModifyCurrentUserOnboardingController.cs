/*
 * Exposes PUT onboarding/{id} for changing the current user's onboarding. It dispatches the
 * command through the mediator and returns its response unchanged. The extra segment keeps it
 * apart from the PUT "onboarding" route.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.UserOnboarding.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Onboarding.Bff;

public class ModifyCurrentUserOnboardingController(IMediator mediator) : SystemScopedBffController
{
    [HttpPut("onboarding/{id}")]
    public async Task<ModifyCurrentUserOnboardingResponse> ModifyCurrentUserOnboarding(ModifyCurrentUserOnboardingCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do<ModifyCurrentUserOnboardingCommand, ModifyCurrentUserOnboardingResponse>(command, cancellationToken);
    }
}
