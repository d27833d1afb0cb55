/*
 * Request with no data for the deprecation list and usage counts.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Deprecations.MessageContracts;

[MessageContract]
public class GetDeprecationsRequest : IRequest<GetDeprecationsRequest, GetDeprecationsResponse>
{
}
