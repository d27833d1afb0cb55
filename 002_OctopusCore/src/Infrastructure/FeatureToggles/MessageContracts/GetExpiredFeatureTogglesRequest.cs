/*
 * System-scoped message contract with no fields, answered by GetExpiredFeatureTogglesResponse.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Infrastructure.FeatureToggles.MessageContracts;

[MessageContract]
public class GetExpiredFeatureTogglesRequest : IRequest<GetExpiredFeatureTogglesRequest, GetExpiredFeatureTogglesResponse>,
    ISystemScoped
{
}
