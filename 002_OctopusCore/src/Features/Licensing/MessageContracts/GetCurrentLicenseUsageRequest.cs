/*
 * A system-scoped request with no fields, answered by a response carrying the license usage
 * resource.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Licensing.MessageContracts;

[MessageContract]
public class GetCurrentLicenseUsageRequest : IRequest<GetCurrentLicenseUsageRequest, GetCurrentLicenseUsageResponse>, ISystemScoped
{
}
