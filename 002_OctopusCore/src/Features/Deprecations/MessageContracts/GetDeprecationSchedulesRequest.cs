/*
 * Empty system-scoped request for the deprecation removal schedules.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Deprecations.MessageContracts;

[MessageContract]
public class GetDeprecationSchedulesRequest : IRequest<GetDeprecationSchedulesRequest, GetDeprecationSchedulesResponse>, ISystemScoped
{
}
