/*
 * Reports whether guest sign-in is available. The value is true when at least one enabled
 * authentication provider declares the guest identity type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.Extensibility.Authentication.Resources;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class GuestLoginEnabledCollector : ISystemTelemetryCollector
    {
        /// <summary>
        /// Lazy defers resolving the provider set until Collect first reads Value. Later calls
        /// reuse that same enumerable.
        /// </summary>
        private readonly Lazy<IEnumerable<IAuthenticationProvider>> authenticationProviders;

        public GuestLoginEnabledCollector(Lazy<IEnumerable<IAuthenticationProvider>> authenticationProviders)
        {
            this.authenticationProviders = authenticationProviders;
        }

        public string TelemetryKey => "guestloginenabled";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // Any stops at the first match. With providers [disabled guest, enabled guest] the
            // result is true. A lone disabled guest provider gives false, and so does an empty
            // set.
            var isGuestLoginEnabled = authenticationProviders.Value.Any(x => x.IsEnabled && x.GetAuthenticationProviderElement().IdentityType == IdentityType.Guest);
            return new KeyValuePair<string, object>(TelemetryKey, isGuestLoginEnabled);
        }
    }
}
