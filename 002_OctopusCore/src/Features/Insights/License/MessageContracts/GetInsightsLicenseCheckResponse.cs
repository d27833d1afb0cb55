/*
 * Answer to the Insights license check: whether the license holds the Insights feature and whether
 * that feature has recently expired. The values are set by the public constructor, or by a
 * serializer through the protected one.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Insights.License.MessageContracts
{
    [MessageContract]
    public class GetInsightsLicenseCheckResponse
    {
        protected GetInsightsLicenseCheckResponse()
        {
            // for serialization
        }

        public GetInsightsLicenseCheckResponse(bool hasInsightsLicenseFeature, bool hasFeatureRecentlyExpired)
        {
            HasInsightsLicenseFeature = hasInsightsLicenseFeature;
            HasFeatureRecentlyExpired = hasFeatureRecentlyExpired;
        }

        [Required]
        public bool HasInsightsLicenseFeature { get; set; }

        [Required]
        public bool HasFeatureRecentlyExpired { get; set; }
    }
}
