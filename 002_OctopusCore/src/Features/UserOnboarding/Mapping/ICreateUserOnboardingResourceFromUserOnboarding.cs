/*
 * Maps a user onboarding model to its resource; the full type name avoids clashing with this
 * namespace.
 */
using Octopus.Core.Features.UserOnboarding.MessageContracts;

namespace Octopus.Core.Features.UserOnboarding.Mapping
{
    public interface ICreateUserOnboardingResourceFromUserOnboarding
    {
        UserOnboardingResource Create(Octopus.Core.Model.Users.UserOnboarding source);
    }
}
