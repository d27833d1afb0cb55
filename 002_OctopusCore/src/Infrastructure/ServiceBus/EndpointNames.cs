namespace Octopus.Core.Infrastructure.ServiceBus
{
    /// <summary>
    /// The names of the service bus endpoints, as the Endpoint attribute takes them.
    /// </summary>
    public static class EndpointNames
    {
        public const string CoreEndpoint = "CoreEndpoint";
        public const string MessageBusEndpoint = "MessageBusEndpoint";
    }
}
