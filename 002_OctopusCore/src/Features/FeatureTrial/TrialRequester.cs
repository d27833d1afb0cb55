/*
 * Sends a trial request to an HTTP endpoint on behalf of the current user. Both methods load the
 * user record by the principal's id. They build an anonymous JSON body from the license serial
 * number, the user's display name and email address, and the installation id. They then POST that
 * body and throw if the response status is not a success. RequestTrial posts to a URI supplied by
 * the caller. RequestTrialV2 posts to a fixed URI and adds the feature type to the body.
 */
using System;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Persistence;
using Octopus.Core.Security;
using Octopus.Core.Http;

namespace Octopus.Core.Features.FeatureTrial;

public class TrialRequester : ITrialRequester
{
    readonly IOctopusHttpClientFactory httpClientFactory;
    readonly IOctopusPrincipalProvider octopusPrincipalProvider;
    readonly IDocumentStore<Model.Users.User, CalvaDor.MessageContracts.Features.Users.UserId> userStore;
    readonly ILicenseChecker licenseChecker;
    readonly IInstallationIdProvider installationIdProvider;

    public TrialRequester(IOctopusHttpClientFactory httpClientFactory, IOctopusPrincipalProvider octopusPrincipalProvider, IDocumentStore<Model.Users.User, CalvaDor.MessageContracts.Features.Users.UserId> userStore, ILicenseChecker licenseChecker, IInstallationIdProvider installationIdProvider)
    {
        this.httpClientFactory = httpClientFactory;
        this.octopusPrincipalProvider = octopusPrincipalProvider;
        this.userStore = userStore;
        this.licenseChecker = licenseChecker;
        this.installationIdProvider = installationIdProvider;
    }

    public async Task RequestTrial(string requestUri, string typeOfFeature, CancellationToken cancellationToken)
    {
        // The user is looked up by the id of the current principal, so this needs an authenticated
        // caller whose record exists.
        var user = await userStore.GetAsync(octopusPrincipalProvider.UserId, cancellationToken);
        var request = new
        {
            Serial = licenseChecker.CheckCurrentLicense().SerialNumber,
            Name = user.DisplayName,
            Email = user.EmailAddress,
            installationId = installationIdProvider.GetInstallationId(),
        };

        // The client is disposed when the method returns.
        using var httpClient = httpClientFactory.CreateClient();
        var response = await httpClient.PostAsJsonAsync(requestUri, request, cancellationToken);
        // A non-success status throws HttpRequestException to the caller.
        response.EnsureSuccessStatusCode();
    }

    public async Task RequestTrialV2(string typeOfFeature, CancellationToken cancellationToken)
    {
        var user = await userStore.GetAsync(octopusPrincipalProvider.UserId, cancellationToken);
        // This is the same body as RequestTrial, plus a type field that carries the requested
        // feature.
        var request = new
        {
            Serial = licenseChecker.CheckCurrentLicense().SerialNumber,
            Name = user.DisplayName,
            Email = user.EmailAddress,
            installationId = installationIdProvider.GetInstallationId(),
            type = typeOfFeature
        };

        using var httpClient = httpClientFactory.CreateClient();
        var response = await httpClient.PostAsJsonAsync(GetRequestUri(), request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Unlike RequestTrial, the V2 endpoint is fixed here rather than passed in by the caller.
    /// </summary>
    static string GetRequestUri()
    {
        return "https://trials.example/RequestEnterpriseFeatureTrial";
    }
}
