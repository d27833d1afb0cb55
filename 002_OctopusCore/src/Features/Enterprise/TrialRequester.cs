/*
 * Sends a trial request for the signed-in user to a URI that the caller supplies. The payload is
 * JSON holding the user's display name and email, the current license serial number and the
 * installation id. The user is loaded first, then the payload is built, then a single POST is
 * made, and a non-success status surfaces as an exception.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Security;
using Octopus.Core.Http;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Enterprise;

public class TrialRequester : ITrialRequester
{
    private readonly IOctopusHttpClientFactory httpClientFactory;
    private readonly IOctopusPrincipalProvider octopusPrincipalProvider;
    private readonly IDocumentStore<User, UserId> userStore;
    private readonly ILicenseChecker licenseChecker;
    private readonly IInstallationIdProvider installationIdProvider;

    public TrialRequester(
        IOctopusHttpClientFactory httpClientFactory,
        IOctopusPrincipalProvider octopusPrincipalProvider,
        IDocumentStore<User, UserId> userStore,
        ILicenseChecker licenseChecker,
        IInstallationIdProvider installationIdProvider
    )
    {
        this.httpClientFactory = httpClientFactory;
        this.octopusPrincipalProvider = octopusPrincipalProvider;
        this.userStore = userStore;
        this.licenseChecker = licenseChecker;
        this.installationIdProvider = installationIdProvider;
    }

    public async Task RequestTrial(string requestUri, CancellationToken cancellationToken)
    {
        // If the store returns no user, the null-forgiving access below throws
        // NullReferenceException before any request is sent.
        var user = await userStore.GetAsync(octopusPrincipalProvider.UserId, cancellationToken);

        var data = new
        {
            SerialNo = licenseChecker.CheckCurrentLicense().SerialNumber,
            Name = user!.DisplayName,
            Email = user.EmailAddress,
            InstallationId = installationIdProvider.GetInstallationId()
        };

        // The client is disposed when the method returns.
        using var httpClient = httpClientFactory.CreateClient();
        var response = await httpClient.PostAsJsonAsync(requestUri, data, cancellationToken);
        // Any non-2xx status throws HttpRequestException, and the response body is not read.
        response.EnsureSuccessStatusCode();
    }
}
