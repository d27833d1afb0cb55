/*
 * Reports whether Insights is usable now and whether its license lapsed recently. Unlike the
 * report handlers, it never calls Check, so this request is not gated by the license. The two
 * flags come from separate services and are returned independently.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Insights.License;
using Octopus.Core.Features.Insights.License.MessageContracts;
using Octopus.Core.Features.Licensing;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Insights.Reports;

public class GetInsightsLicenseCheckRequestHandler : IHandleRequest<GetInsightsLicenseCheckRequest, GetInsightsLicenseCheckResponse>
{
    /// <summary>
    /// This limit is inclusive. A license that expired 14 days ago counts as recent, one that
    /// expired 15 days ago does not, and an unexpired license is never recent.
    /// </summary>
    private const int RecentlyExpiredDays = 14;

    private readonly ILicenseChecker licenseChecker;
    private readonly ILicenseFeatureChecker<InsightsLicenseFeature> licenseFeatureChecker;

    public GetInsightsLicenseCheckRequestHandler(ILicenseChecker licenseChecker, ILicenseFeatureChecker<InsightsLicenseFeature> licenseFeatureChecker)
    {
        this.licenseChecker = licenseChecker;
        this.licenseFeatureChecker = licenseFeatureChecker;
    }

    public async Task<GetInsightsLicenseCheckResponse> Handle(GetInsightsLicenseCheckRequest request, CancellationToken cancellationToken)
    {
        // This only satisfies the async signature, since everything below runs synchronously.
        await Task.CompletedTask;

        var licenseFeatureState = licenseChecker.GetFeatureState<InsightsLicenseFeature>();
        // Availability comes from the feature checker, while the expiry fields come from the
        // general license checker's feature state.
        var isInsightsAvailable = licenseFeatureChecker.IsAvailable();
        var isInsightsRecentlyExpired = licenseFeatureState.IsExpired && licenseFeatureState.ExpiredDaysAgo <= RecentlyExpiredDays;

        return new(isInsightsAvailable, isInsightsRecentlyExpired);
    }
}
