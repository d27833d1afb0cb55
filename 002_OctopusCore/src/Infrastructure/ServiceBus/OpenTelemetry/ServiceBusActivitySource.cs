/*
 * A single shared ActivitySource named "Octopus.ServiceBus" and versioned by this assembly's
 * informational version, which listeners subscribe to by that name.
 */
using System.Diagnostics;
using Octopus.Core.Versioning;

namespace Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry
{
    public static class ServiceBusActivitySource
    {
        public static readonly ActivitySource Source =
            new("Octopus.ServiceBus", typeof(ServiceBusActivitySource).Assembly.GetInformationalVersion());
    }
}
