/*
 * A system-scoped request with no data, paired with the response that lists enabled license
 * feature ids.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Licensing.MessageContracts;

[MessageContract]
public class GetCurrentLicenseFeaturesRequest : IRequest<GetCurrentLicenseFeaturesRequest, GetCurrentLicenseFeaturesResponse>, ISystemScoped
{
}
