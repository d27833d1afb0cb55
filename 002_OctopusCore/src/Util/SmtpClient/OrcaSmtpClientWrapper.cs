/*
 * Extends the base SMTP wrapper with two overrides. Before connecting, it routes the MailKit
 * client through a proxy that the proxy factory finds for the SMTP host. During certificate
 * validation, it can accept certificates that have errors when the factory says so. Both overrides
 * fall back to the base class behaviour.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using MailKit.Net.Proxy;
using MailKit.Net.Smtp;
using Octopus.Core.Orca;
using Serilog;
using SmtpConfiguration = Octopus.Core.Model.Smtp.SmtpConfiguration;

namespace Octopus.Core.Util.SmtpClient;

public class OrcaSmtpClientWrapper : SmtpClientWrapper
{
    public OrcaSmtpClientWrapper(ILogger logger, OAuthTokenGeneratorFactory oAuthTokenGeneratorFactory) : base(logger, oAuthTokenGeneratorFactory)
    {
    }

    protected override void ConfigureClient(MailKit.Net.Smtp.SmtpClient client, SmtpConfiguration configuration)
    {
        // When the factory returns null, no proxy client is set and MailKit connects directly.
        var proxy = OrcaProxyFactory.FindProxy(configuration.SmtpHost);

        if (proxy != null)
        {
            var credentials = OrcaProxyFactory.GetNetworkCredential(proxy);

            // Only the exact, case-sensitive schemes "socks5" and "http" match. Any other scheme
            // throws here, before connecting, so the send fails instead of bypassing the proxy.
            client.ProxyClient = proxy.Scheme switch
            {
                "socks5" => new Socks5Client(proxy.Host, proxy.Port, credentials),
                "http" => new HttpProxyClient(proxy.Host, proxy.Port, credentials),
                _ => throw new Exception("SMTP proxy is configured with an invalid URI scheme: " + proxy.Scheme)
            };
        }

        // The proxy is assigned before the base hook runs, so it is already in place when the
        // connection is opened.
        base.ConfigureClient(client, configuration);
    }

    protected override bool ServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
    {
        if (errors == System.Net.Security.SslPolicyErrors.None)
        {
            return true;
        }

        // Reached only when the policy reports errors. The sender is cast to string, and that
        // value is passed to the factory to decide whether the errors are ignored.
        if (OrcaProxyFactory.ShouldIgnoreCertificateValidationErrors((string)sender))
        {
            return true;
        }

        return base.ServerCertificateValidationCallback(sender, certificate, chain, errors);
    }
}
