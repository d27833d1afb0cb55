/*
 * Parameterless request asking whether the Insights license feature is present and recently
 * expired.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Insights.License.MessageContracts
{
    [MessageContract]
    public class GetInsightsLicenseCheckRequest : IRequest<GetInsightsLicenseCheckRequest, GetInsightsLicenseCheckResponse>
    {
    }
}
