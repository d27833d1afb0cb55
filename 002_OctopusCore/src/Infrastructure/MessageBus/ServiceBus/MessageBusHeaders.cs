namespace Octopus.Core.Infrastructure.MessageBus.ServiceBus
{
    /// <summary>
    /// This value has to match the header name used by the service bus, otherwise correlation ids
    /// are lost between the two.
    /// </summary>
    public static class MessageBusHeaders
    {
        /// <summary>
        /// Consistent with <see cref="BusHeaders.CorrelationId"/>.
        /// </summary>
        public const string CorrelationId = "Octopus.CorrelationId";
    }
}
