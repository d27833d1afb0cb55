/*
 * Configures command routing on NServiceBus RoutingSettings.
 */
using NServiceBus;

namespace Octopus.Core.Infrastructure.ServiceBus
{
    public interface ICommandRoutingConfigurator
    {
        void ConfigureCommandRouting(RoutingSettings endpointRouteBuilder);
    }
}
