/*
 * Holds an endpoint's name and whether it is running; both are set by the constructor and remain
 * writable afterwards.
 */
namespace Octopus.Core.Infrastructure.ServiceBus
{
    public class EndpointStatus
    {
        public EndpointStatus(string endpointName, bool isRunning)
        {
            EndpointName = endpointName;
            IsRunning = isRunning;
        }
        public string EndpointName { get; set; }
        public bool IsRunning { get; set; }
    }
}
