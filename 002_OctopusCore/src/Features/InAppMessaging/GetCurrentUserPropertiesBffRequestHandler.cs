/*
 * Builds the current user's property set by combining their stored user document, a hashed
 * end-user id, the installation id, the running version, a hash of the current license's serial
 * number and the version installed before the user was created. Handle reads the user first
 * because the creation timestamp drives the installation-history query. Every other value comes
 * from a separate injected provider, and none of them depends on the others.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.InAppMessaging.MessageContracts;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Properties;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.InAppMessaging;

public class GetCurrentUserPropertiesBffRequestHandler : IHandleRequest<GetCurrentUserPropertiesBffRequest, GetCurrentUserPropertiesBffResponse>
{
    readonly IOctopusPrincipalInternal userPrincipal;
    readonly IReadOnlyDocumentStore<User, CalvaDor.MessageContracts.Features.Users.UserId> userDocumentStore;
    readonly IReadOnlyDocumentStore<CalvaDorInstallationHistory, string> installationHistoryStore;
    readonly IInstallationIdProvider installationIdProvider;
    readonly IEndUserIdGenerator endUserIdGenerator;
    readonly ICachedLicenseChecker cachedLicenseChecker;

    public GetCurrentUserPropertiesBffRequestHandler(
        IOctopusPrincipalInternal userPrincipal,
        IReadOnlyDocumentStore<User, CalvaDor.MessageContracts.Features.Users.UserId> userDocumentStore,
        IReadOnlyDocumentStore<CalvaDorInstallationHistory, string> installationHistoryStore,
        IInstallationIdProvider installationIdProvider,
        IEndUserIdGenerator endUserIdGenerator,
        ICachedLicenseChecker cachedLicenseChecker)
    {
        this.userPrincipal = userPrincipal;
        this.userDocumentStore = userDocumentStore;
        this.installationHistoryStore = installationHistoryStore;
        this.installationIdProvider = installationIdProvider;
        this.endUserIdGenerator = endUserIdGenerator;
        this.cachedLicenseChecker = cachedLicenseChecker;
    }

    /// <summary>
    /// Works only on the signed-in principal, and the request carries no data. Any failure from the
    /// user lookup or the history query propagates to the caller.
    /// </summary>
    public async Task<GetCurrentUserPropertiesBffResponse> Handle(GetCurrentUserPropertiesBffRequest request, CancellationToken cancellationToken)
    {
        // Fetches the caller's user document by the principal's id. Its Created value is reused as
        // the cut-off for the installation-history search below.
        var user = await userDocumentStore.GetAsync(userPrincipal.Id.ToUserId(), cancellationToken);

        // Passes the whole user to the generator, so the unique id is derived from that user
        // rather than from the raw principal.
        var uniqueId = endUserIdGenerator.GenerateHashedId(user);
        var userCreatedAt = user.Created;
        var installationId = installationIdProvider.GetInstallationId();
        var version = OctopusApplication.VersionString;
        var licenseSerialNumberHash = cachedLicenseChecker.CheckCurrentLicense().GetSerialNumberHash();
        // Finds the newest installation record installed strictly before the user was created. For
        // example, if versions 1, 2 and 3 were installed at times t1 < t2 < t3 and the user was
        // created between t2 and t3, this returns the version 2 record. A record installed at
        // exactly the creation instant is excluded.
        var installationHistory = await installationHistoryStore.AsSystemRunner()
            .Query()
            .Where(installation => installation.Installed < userCreatedAt)
            .OrderByDescending(item => item.Installed)
            .FirstOrDefaultAsync(cancellationToken);

        // Stays null when no record precedes the user's creation, or when the chosen record has no
        // version.
        var startVersion = installationHistory?.Version?.ToString();

        // Display name and email fall back to empty strings so those response fields are never
        // null. The start version may still be null.
        return new GetCurrentUserPropertiesBffResponse(
            uniqueId,
            user.Username,
            user.DisplayName ?? string.Empty,
            user.EmailAddress ?? string.Empty,
            userCreatedAt,
            installationId,
            version,
            licenseSerialNumberHash,
            startVersion);
    }
}
