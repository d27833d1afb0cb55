/*
 * Loads the stored current-license document and parses it into a license key using every injected
 * feature parser. The key is then returned to the mediator caller as an API resource.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.Licensing.MessageContracts;
using Octopus.Core.Mapping.Mappings.LicenseMappings;
using Octopus.Core.Model.Installation;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Licensing;

public class GetCurrentLicenseRequestHandler : IHandleRequest<GetCurrentLicenseRequest, GetCurrentLicenseResponse>
{
    readonly ILicenseFeatureParser[] licenseFeatureParsers;
    /// <summary>
    /// Read-only store keyed by string; only the document stored under License.CurrentId is ever
    /// requested.
    /// </summary>
    readonly IReadOnlyDocumentStore<License, string> licenseStore;

    public GetCurrentLicenseRequestHandler(ILicenseFeatureParser[] licenseFeatureParsers, IReadOnlyDocumentStore<License, string> licenseStore)
    {
        this.licenseFeatureParsers = licenseFeatureParsers;
        this.licenseStore = licenseStore;
    }

    public async Task<GetCurrentLicenseResponse> Handle(GetCurrentLicenseRequest request, CancellationToken cancellationToken)
    {
        var resource = await GetCurrentLicenseResource(cancellationToken);
        return new GetCurrentLicenseResponse(resource);
    }

    async Task<LicenseResource> GetCurrentLicenseResource(CancellationToken cancellationToken)
    {
        // A missing document comes back as null and is passed to the parser unchanged.
        var licenseKeyData = await licenseStore.GetOrNullAsync(License.CurrentId, cancellationToken);

        // All injected feature parsers are handed to TryParse so the feature entries inside the
        // key can be read; a failed parse yields an error text.
        if (!LicenseKey.TryParse(licenseKeyData, out var licenseKey, out var error, licenseFeatureParsers))
        {
            // A failed parse is reported through the should-never-happen helper, with the license
            // id and the parser's error text in the message.
            ShouldNeverHappen.ThisShouldNeverHappen.Since("2022-10-14").But($"The license key with id '{License.CurrentId}' was not able to be parsed: {error}");
        }

        return licenseKey.ToLicenseResource();
    }
}
