/*
 * Reports which authentication providers currently have SCIM enabled, as a nested dictionary
 * holding an array of their identity provider names. The provider set is resolved lazily, the
 * first time the collector runs. Only providers that implement the SCIM support interface are
 * asked whether SCIM is on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Features.Telemetry.Collectors.SystemCollectors;
using CalvaDor.Extensibility.Authentication.Extensions;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class ScimApiUsageCollector : ISystemTelemetryCollector
    {
        /// <summary>
        /// Lazy defers resolving the provider set until Value is first read in the helper; later
        /// reads return that same resolved sequence.
        /// </summary>
        readonly Lazy<IEnumerable<IAuthenticationProvider>> authenticationProviders;
        
        public ScimApiUsageCollector(Lazy<IEnumerable<IAuthenticationProvider>> authenticationProviders)
        {
            this.authenticationProviders = authenticationProviders;
        }

        public string TelemetryKey => "scimapiusage";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // The array sits under a named entry, so the telemetry value is an object. For
            // example, it is {"ScimEnabledProviders": []} when no provider has SCIM enabled.
            var usageData = new Dictionary<string, object>
            {
                ["ScimEnabledProviders"] = GetScimEnabledProviders()
            };

            return new KeyValuePair<string, object>(TelemetryKey, usageData);
        }

        private string[] GetScimEnabledProviders()
        {
            var scimEnabledProviders = new List<string>();
            foreach (var authenticationProvider in authenticationProviders.Value)
            {
                if (authenticationProvider is IAuthenticationProviderWithScimSupport withScimSupport)
                {
                    if(withScimSupport.GetScimEnabled())
                    {
                        scimEnabledProviders.Add(withScimSupport.IdentityProviderName);
                    }
                }
            }

            return scimEnabledProviders.ToArray();
        }
    }
}
