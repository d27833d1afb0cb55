/*
 * Answers a mediator request with the ids of the features granted by the current license. The ids
 * come from the cached license checker and keep the order in which the check result lists its
 * features.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.Licensing.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Licensing;

public class GetCurrentLicenseFeaturesRequestHandler : IHandleRequest<GetCurrentLicenseFeaturesRequest, GetCurrentLicenseFeaturesResponse>
{
    readonly ICachedLicenseChecker cachedLicenseChecker;

    public GetCurrentLicenseFeaturesRequestHandler(ICachedLicenseChecker cachedLicenseChecker)
    {
        this.cachedLicenseChecker = cachedLicenseChecker;
    }

    public async Task<GetCurrentLicenseFeaturesResponse> Handle(GetCurrentLicenseFeaturesRequest command, CancellationToken cancellationToken)
    {
        // No real asynchronous work happens here: the license check runs synchronously, and
        // awaiting a completed task only satisfies the async signature.
        await Task.CompletedTask;

        var selectedFeatures = cachedLicenseChecker
                               .CheckCurrentLicense()
                               .Features
                               .Select(f => f.Id)
                               .ToArray();

        // Duplicate feature ids, if the result held any, would be passed through unchanged.
        return new GetCurrentLicenseFeaturesResponse(selectedFeatures);
    }
}
