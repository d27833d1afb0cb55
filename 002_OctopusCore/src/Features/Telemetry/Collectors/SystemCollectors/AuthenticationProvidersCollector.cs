/*
 * Reports the names of the enabled identity providers as one system telemetry entry, whose value
 * is a JSON array passed through UrlEncoder.Encode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Authentication.Extensions;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors;

public class AuthenticationProvidersCollector : ISystemTelemetryCollector
{
    /// <summary>
    /// Wrapped in Lazy, so the provider set is built only when Collect first reads Value, not when
    /// this collector is constructed.
    /// </summary>
    private readonly Lazy<IEnumerable<IAuthenticationProvider>> authenticationProviders;

    public AuthenticationProvidersCollector(Lazy<IEnumerable<IAuthenticationProvider>> authenticationProviders)
    {
        this.authenticationProviders = authenticationProviders;
    }

    public string TelemetryKey => "authenticationproviders";

    public async Task<KeyValuePair<string, dynamic?>> Collect(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // Disabled providers are dropped before their names are taken. With two enabled providers
        // named A and B the JSON is ["A","B"], and with none it is an empty array.
        var enabledAuthenticationProvidersArray = authenticationProviders.Value
            .Where(x => x.IsEnabled)
            .Select(x => x.IdentityProviderName)
            .ToArray();
            
        var json = JsonConvert.SerializeObject(enabledAuthenticationProvidersArray);
        var value = UrlEncoder.Encode(json); // escape content to avoid confusing Octopus variable engine for drone builds
            
        return new KeyValuePair<string, dynamic?>(TelemetryKey, value);
    }
}
