using System.Collections.Generic;
using System.Security.Authentication;
using Halibut.Transport.Observability;
using Octopus.Core.Infrastructure.Logging;
using Serilog;

namespace CalvaDor.Orchestration.Targets.Tentacles.Observability;

/// <summary>
/// When a secure Halibut connection is established, this observer will make available the TLS protocol used.
/// It does not look at the encryption used as .NET abstracts that away.
/// </summary>
public class TentacleSecureConnectionObserver : ISecureConnectionObserver
{
    private readonly ILogger logger;
        
    public TentacleSecureConnectionObserver(ILogger logger)
    {
        this.logger = logger.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.TlsProtocolVersionInfo);
    }

    public void SecureConnectionEstablished(SecureConnectionInfo secureConnectionInfo)
    {
        // The flags can hold several protocols, so one log line is written for each, numbered only
        // when there is more than one.
        var protocolVersionDescriptions = GetProtocolVersionDescriptions(secureConnectionInfo.SslProtocols);
        
        var count = 0;
        var numProtocolVersionDescriptions = protocolVersionDescriptions.Count;
            
        foreach (var protocolVersionDescription in protocolVersionDescriptions)
        {
            count++;
            
            if (numProtocolVersionDescriptions > 1)
                logger.Information("A secure {Direction} connection was established using TLS protocol version {TlsProtocolVersion} [{ProtocolNumber}/{NumProtocols}], Thumbprint: {Thumbprint}",
                    secureConnectionInfo.ConnectionDirection, protocolVersionDescription, count, protocolVersionDescriptions.Count, secureConnectionInfo.Thumbprint);
            else
                logger.Information("A secure {Direction} connection was established using TLS protocol version {TlsProtocolVersion}, Thumbprint: {Thumbprint}",
                    secureConnectionInfo.ConnectionDirection, protocolVersionDescription, secureConnectionInfo.Thumbprint);
        }
    }

    /// <summary>
    /// .NET abstracts the encryption and maps TLS protocols to a specific setting. For example, TLS1.2 is used to
    /// establish a connection which we opt to have 256bit encryption vs the default of 128bit encryption.
    /// To keep this simple we just map the encryption to TLS.
    /// </summary>
    static List<string> GetProtocolVersionDescriptions(SslProtocols sslProtocols)
    {
        var results = new List<string>();
        if (sslProtocols.HasFlag(SslProtocols.Tls))
            results.Add("TLS 1.0");
        if (sslProtocols.HasFlag(SslProtocols.Tls11))
            results.Add("TLS 1.1");
        if (sslProtocols.HasFlag(SslProtocols.Tls12))
            results.Add("TLS 1.2");
        if (sslProtocols.HasFlag(SslProtocols.Tls13))
            results.Add("TLS 1.3");

        // Values outside the four known flags fall back to the enum's own string, so the list is
        // never empty.
        if (results.Count == 0)
            results.Add(sslProtocols.ToString());
        
        return results;
    }
}
