/*
 * Scans the assembly that contains PersistVariableSet for concrete classes that implement
 * IHandleMessages for the given command type and carry an Endpoint attribute naming CoreEndpoint,
 * and requires exactly one such handler per command.
 */
using System.Reflection;
using NServiceBus;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAnExecutionsMachineVariablesAreUpdated;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.MessageContracts.ServiceBus;

namespace Octopus.Tests.Core.ExecutionsV2;

public class ExecutionsToCoreHandlerTests
{
    [Theory]
    [InlineData(typeof(CreateManualInterventionInterruptionCommand))]
    [InlineData(typeof(PersistUpdatedExecutionMachineVariablesCommand))]
    public void The_core_endpoint_has_one_handler_for_each_command_from_an_execution(Type command)
    {
        // A class without the Endpoint attribute gives null here, so it never matches.
        var handlers = typeof(PersistVariableSet).Assembly.GetTypes()
            .Where(t => t is { IsClass: true, IsAbstract: false }
                        && typeof(IHandleMessages<>).MakeGenericType(command).IsAssignableFrom(t)
                        && t.GetCustomAttribute<EndpointAttribute>()?.EndpointName == "CoreEndpoint");

        // Fails on zero matches as well as on duplicates.
        Assert.Single(handlers);
    }
}
