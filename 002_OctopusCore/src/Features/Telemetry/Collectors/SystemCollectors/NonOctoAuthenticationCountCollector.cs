/*
 * Counts enabled authentication providers whose assembly declares a company other than the vendor
 * named in the check. Each provider's type is traced to its defining assembly, and that assembly's
 * company attribute decides the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Authentication.Extensions;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class NonOctoAuthenticationCountCollector : ISystemTelemetryCollector
    {
        private readonly Lazy<IEnumerable<IAuthenticationProvider>> authenticationProviders;

        public NonOctoAuthenticationCountCollector(Lazy<IEnumerable<IAuthenticationProvider>> authenticationProviders)
        {
            this.authenticationProviders = authenticationProviders;
        }

        public string TelemetryKey => "nonoctoauth";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // Count applies the predicate to every provider. The provider set itself is only
            // resolved from the Lazy on the first Value read.
            var nonOctoProviderCount = authenticationProviders.Value.Count(IsNonOctoAuthentication);
            return new KeyValuePair<string, object>(TelemetryKey, nonOctoProviderCount);
        }

        static bool IsNonOctoAuthentication(IAuthenticationProvider provider)
        {
            // SingleOrDefault gives null when the assembly has no company attribute. The as cast
            // then leaves null, and such providers are not counted.
            var companyAttribute = Assembly.GetAssembly(provider.GetType()).GetCustomAttributes(typeof(AssemblyCompanyAttribute)).SingleOrDefault() as AssemblyCompanyAttribute;
            // Contains is an ordinal, case-sensitive substring test, so a company string with the
            // vendor name anywhere in it is treated as the vendor's. Disabled providers are never
            // counted.
            return provider.IsEnabled && companyAttribute != null && !companyAttribute.Company.Contains("Octopus Deploy");
        }
    }
}
