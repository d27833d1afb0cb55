/*
 * Wraps one required onboarding resource; the protected parameterless constructor creates an
 * instance with that property still null until it is set.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.UserOnboarding.MessageContracts;

[MessageContract]
public class GetOrCreateCurrentUserOnboardingResponse
{
    protected GetOrCreateCurrentUserOnboardingResponse()
    {
    }

    public GetOrCreateCurrentUserOnboardingResponse(UserOnboardingResource userOnboardingResource)
    {
        UserOnboardingResource = userOnboardingResource;
    }

    [Required]
    public UserOnboardingResource UserOnboardingResource { get; set; }
}
