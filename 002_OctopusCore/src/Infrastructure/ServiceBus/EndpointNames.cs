namespace Octopus.Core.Infrastructure.ServiceBus
{
    /// <summary>
    /// The names of the service bus endpoints that handlers are placed on with
    /// <see cref="EndpointAttribute"/>; the same names the endpoint configuration switches on.
    /// </summary>
    public static class EndpointNames
    {
        public const string CoreEndpoint = "CoreEndpoint";
        public const string MessageBusEndpoint = "MessageBusEndpoint";
    }
}
