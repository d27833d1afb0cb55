using System.Security.Authentication;
using Halibut.Transport;

namespace CalvaDor.Orchestration.Targets.Tentacles;

public class TentacleTls12OrHigherSslConfigurationProvider : ISslConfigurationProvider
{
    /// <summary>
    /// Tls12 | Tls13 combines both flags, so TLS 1.0 and 1.1 are excluded from negotiation.
    /// </summary>
    public SslProtocols SupportedProtocols =>
        // The `|` operator is a bitwise OR operation (as the enum is decorated with [Flags]), this means that we remove TLS1 and TLS1.1 and only use TLS1.2 and TLS1.3.
        // https://stackoverflow.com/questions/28240028/how-to-pick-sslprotocol-enum-in-c-sharp
        (SslProtocols.Tls12 | SslProtocols.Tls13);
}
