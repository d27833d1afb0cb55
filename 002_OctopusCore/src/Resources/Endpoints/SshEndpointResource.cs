using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Resources.Endpoints
{
    /// <summary>
    /// An SSH target reached at Host:Port, checked against Fingerprint, signed in with AccountId
    /// and optionally through the proxy ProxyId.
    /// </summary>
    public class SshEndpointResource : EndpointResource
    {
        public override CommunicationStyle CommunicationStyle => CommunicationStyle.Ssh;

        public string Host { get; set; } = null!;
        public int Port { get; set; }
        public string Fingerprint { get; set; } = null!;
        public string? HostKeyAlgorithm { get; set; }
        public string? AccountId { get; set; }
        public string? ProxyId { get; set; }
        public string? DotNetCorePlatform { get; set; }
    }
}
