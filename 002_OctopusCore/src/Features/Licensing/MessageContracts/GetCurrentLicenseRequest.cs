/*
 * A system-scoped request with no fields, answered by a response carrying the current license
 * resource.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Licensing.MessageContracts;

[MessageContract]
public class GetCurrentLicenseRequest : IRequest<GetCurrentLicenseRequest, GetCurrentLicenseResponse>, ISystemScoped
{
}
