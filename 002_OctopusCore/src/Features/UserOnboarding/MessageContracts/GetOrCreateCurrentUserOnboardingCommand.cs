/*
 * An empty message contract whose type alone selects this request and its response type.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.UserOnboarding.MessageContracts;

[MessageContract]
public class GetOrCreateCurrentUserOnboardingCommand : ICommand<GetOrCreateCurrentUserOnboardingCommand, GetOrCreateCurrentUserOnboardingResponse>
{
}
