/*
 * Answers a request that carries no data with the properties describing the calling user and their
 * installation. The user comes from the injected principal, not from the request. The handler
 * loads that user's document and turns it into a hashed end-user id. It adds the installation id
 * and facts taken from one cached license check, then packs all of them into the response.
 */
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Adora.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Adora;

public class GetAdoraUserPropertiesBffRequestHandler : IHandleRequest<GetAdoraUserPropertiesBffRequest, GetAdoraUserPropertiesBffResponse>
{
    readonly IOctopusPrincipalInternal userPrincipal;
    readonly IReadOnlyDocumentStore<User, UserId> userDocumentStore;
    readonly IInstallationIdProvider installationIdProvider;
    readonly IEndUserIdGenerator endUserIdGenerator;
    readonly ICachedLicenseChecker cachedLicenseChecker;

    public GetAdoraUserPropertiesBffRequestHandler(IOctopusPrincipalInternal userPrincipal, IReadOnlyDocumentStore<User, UserId> userDocumentStore, IInstallationIdProvider installationIdProvider, IEndUserIdGenerator endUserIdGenerator, ICachedLicenseChecker cachedLicenseChecker)
    {
        this.userPrincipal = userPrincipal;
        this.userDocumentStore = userDocumentStore;
        this.installationIdProvider = installationIdProvider;
        this.endUserIdGenerator = endUserIdGenerator;
        this.cachedLicenseChecker = cachedLicenseChecker;
    }

    public async Task<GetAdoraUserPropertiesBffResponse> Handle(GetAdoraUserPropertiesBffRequest request, CancellationToken cancellationToken)
    {
        // The principal's id is converted to a UserId so the read-only store can look up the
        // caller's User document.
        var user = await userDocumentStore.GetAsync(userPrincipal.Id.ToUserId(), cancellationToken);
        var endUserId = endUserIdGenerator.GenerateHashedId(user);
        var installationId = installationIdProvider.GetInstallationId().ToString();
        
        // The license is checked once, and that single result feeds the trial flag, the serial
        // number, its hash and the hosting value. All four therefore describe the same license
        // snapshot.
        var licenseCheckResult = cachedLicenseChecker.CheckCurrentLicense();
        var isTrial = licenseCheckResult.EffectiveLicenseKey.IsTrial();
        var licenseSerialNumberHash = licenseCheckResult.GetSerialNumberHash();
        var hostEnvironment = licenseCheckResult.EffectiveLicenseKey.Hosting.ToString();
        
        // The constructor's licenseId parameter receives the raw SerialNumber, while
        // licenseSerialNumberHash receives the hashed form of that serial.
        return new GetAdoraUserPropertiesBffResponse(endUserId, installationId, isTrial, licenseCheckResult.SerialNumber, hostEnvironment, licenseSerialNumberHash);
    }
}
