/*
 * Builds HttpClient instances aimed at the OctoToggle service, with or without a bearer token.
 * Both paths throw unless the feature-toggles feature is enabled. The base address comes from an
 * environment variable with a fixed fallback. The authorized path adds a newly created token as a
 * default header. Each call creates a new client from the injected factory.
 */
using System;
using System.Net.Http;
using Octopus.Core.Model.FeatureToggles;
using Octopus.Core.Model.Signing;
using Octopus.Core.Http;

namespace Octopus.Core.Features.FeatureToggles.Rules.WhenAFeatureManifestIsStale;

public class OctoToggleHttpClientFactory : IOctoToggleHttpClientFactory
{
    private readonly FeatureTogglesFeatureToggle featureToggle;
    private readonly IOctoToggleAuthTokenCreator authTokenCreator;
    private readonly IOctopusHttpClientFactory httpClientFactory;

    public OctoToggleHttpClientFactory(FeatureTogglesFeatureToggle featureToggle, IOctoToggleAuthTokenCreator authTokenCreator, IOctopusHttpClientFactory httpClientFactory)
    {
        this.featureToggle = featureToggle;
        this.authTokenCreator = authTokenCreator;
        this.httpClientFactory = httpClientFactory;
    }

    public HttpClient CreateWithoutAuthorization()
    {
        if (!featureToggle.IsEnabled)
        {
            throw new InvalidOperationException("You shouldn't be in here!");
        }

        // Read on every call, so a changed variable affects clients created afterwards.
        var octoToggleUrl = Environment.GetEnvironmentVariable("Octopus__OctoToggle__Url") ?? "https://features.toggles.example";

        var client = httpClientFactory.CreateClient();
        client.BaseAddress = new Uri(octoToggleUrl);

        return client;
    }

    public HttpClient Create(FeatureTogglePublishingSigningKey signingKey)
    {
        // Reuses the unauthorized path, so the enabled check and base address apply here too.
        var client = CreateWithoutAuthorization();
        var token = authTokenCreator.CreateAuthenticationToken(signingKey);
        // The token is created once per client; a client kept past TokenExpiryMinutes still sends
        // that same token.
        client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);

        return client;
    }
}
