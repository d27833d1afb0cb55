/*
 * Scans the assembly that holds CancelScriptSideEffectHandler for concrete classes that handle a
 * given side-effect message and carry an Endpoint attribute naming a given endpoint. It asserts
 * that exactly one class matches each pair.
 */
using System.Reflection;
using CalvaDor.ExecutionsV2.Integrations.Tentacle;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartScript;
using NServiceBus;
using Octopus.Core.Infrastructure.ServiceBus;

namespace Octopus.Tests.Server;

public class TentacleSideEffectHandlerTests
{
    [Theory]
    [InlineData(typeof(CancelScriptSideEffect), "LowDbUsageExecutionsEndpoint")]
    [InlineData(typeof(StartScriptAtMostOnceSideEffect), "AtMostOnceExecutionsEndpoint")]
    public void Each_tentacle_side_effect_has_one_handler_on_its_endpoint(Type sideEffect, string endpoint)
    {
        // MakeGenericType builds IHandleMessages for the side-effect type, and IsAssignableFrom
        // tests each class against it. A class without the attribute yields null and is excluded.
        var handlers = typeof(CancelScriptSideEffectHandler).Assembly.GetTypes()
            .Where(t => t is { IsClass: true, IsAbstract: false }
                        && typeof(IHandleMessages<>).MakeGenericType(sideEffect).IsAssignableFrom(t)
                        && t.GetCustomAttribute<EndpointAttribute>()?.EndpointName == endpoint);

        Assert.Single(handlers);
    }
}
