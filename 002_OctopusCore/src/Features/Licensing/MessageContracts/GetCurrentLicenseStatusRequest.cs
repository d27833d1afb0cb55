/*
 * A system-scoped request with no fields, answered by a response carrying the license status
 * resource.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Licensing.MessageContracts;

[MessageContract]
public class GetCurrentLicenseStatusRequest : IRequest<GetCurrentLicenseStatusRequest, GetCurrentLicenseStatusResponse>, ISystemScoped
{
}
