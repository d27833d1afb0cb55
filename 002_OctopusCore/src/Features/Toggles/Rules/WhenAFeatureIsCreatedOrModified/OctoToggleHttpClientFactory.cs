/*
 * Builds HttpClient instances for calling the toggle service, and refuses to do so while the
 * feature toggle is disabled. CreateWithoutAuthorization gets a client from the injected factory
 * and sets its base address. Create builds on that client and adds a bearer token made from the
 * given signing key.
 */
using System;
using Octopus.Core.Http;
using Octopus.Core.Model.FeatureToggles;
using Octopus.Core.Model.Toggles;
using Octopus.Core.Model.Toggles.Rules.WhenAFeatureIsCreatedOrModified;

namespace Octopus.Core.Features.Toggles.Rules.WhenAFeatureIsCreatedOrModified
{
    public class OctoToggleHttpClientFactory : IOctoToggleHttpClientFactory
    {
        readonly FeatureTogglesFeatureToggle featureToggle;
        readonly IOctoToggleAuthTokenCreator authTokenCreator;
        readonly IOctopusHttpClientFactory httpClientFactory;

        public OctoToggleHttpClientFactory(FeatureTogglesFeatureToggle featureToggle,
            IOctoToggleAuthTokenCreator authTokenCreator,
            IOctopusHttpClientFactory httpClientFactory)
        {
            this.featureToggle = featureToggle;
            this.authTokenCreator = authTokenCreator;
            this.httpClientFactory = httpClientFactory;
        }
        
        public System.Net.Http.HttpClient CreateWithoutAuthorization()
        {
            // This guard also runs inside Create, so a disabled toggle throws before any token is
            // made.
            if (!this.featureToggle.IsEnabled)
            {
                throw new InvalidOperationException("You shouldn't be in here!");
            }

            // The environment variable is read on every call, and the built-in address is used
            // only when it is unset; a value that is not an absolute URI makes new Uri throw.
            var url = Environment.GetEnvironmentVariable("Octopus__OctoToggle__Url") ?? "https://toggles.example";
            
            var httpClient = httpClientFactory.CreateClient();
            httpClient.BaseAddress = new Uri(url);
            
            return httpClient;
        }
        
        public System.Net.Http.HttpClient Create(FeatureTogglePublishingSigningKey signingKey)
        {
            var httpClient = CreateWithoutAuthorization();
            
            var token = authTokenCreator.CreateAuthenticationToken(signingKey);
            // Default headers go on every request this client sends.
            httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
        
            return httpClient;
        }
    }
}
