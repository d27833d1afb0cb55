/*
 * NServiceBus feature that replaces the built-in LoadHandlersConnector pipeline step with
 * UnitOfWorkPerHandlerStageConnector. The new connector is built from the container's
 * MessageHandlerRegistry and a logger tagged with the connector's type.
 */
using Microsoft.Extensions.DependencyInjection;
using NServiceBus.Features;
using NServiceBus.Persistence;
using NServiceBus.Pipeline;
using NServiceBus.Unicast;
using Serilog;

namespace Octopus.Core.Infrastructure.MessageBus.ServiceBus;

public class UnitOfWorkPerHandler : Feature
{
    protected override void Setup(FeatureConfigurationContext context)
    {
        // The factory runs against the endpoint's service provider, so MessageHandlerRegistry and
        // ILogger must both be resolvable there, or the step cannot be built.
        context.Pipeline.Replace<UnitOfWorkPerHandlerStageConnector>("LoadHandlersConnector",
                                                                     sp => new UnitOfWorkPerHandlerStageConnector(
                                                                         sp.GetRequiredService<MessageHandlerRegistry>(),
                                                                         sp.GetRequiredService<ILogger>()
                                                                           .ForContext<UnitOfWorkPerHandlerStageConnector>()));
    }
}
