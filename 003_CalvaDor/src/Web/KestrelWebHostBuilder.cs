/*
 * Configures Kestrel as the web server. It applies the request body limit from node configuration
 * and listens on every interface once for each distinct prefix port. For https ports it attaches a
 * certificate, found by port in the listen-prefix configuration and loaded by thumbprint from the
 * local certificate store. Certificate lookup runs while the Kestrel options are built, so a
 * missing configuration entry or a certificate without a private key throws at that point.
 */
using System;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Octopus.Core.Certificates;
using Octopus.Core.Configuration;
using Octopus.Core.WebPortal;
using Octopus.CoreUtilities.Extensions;
using Serilog;
using IListenPrefixesCertificateConfiguration = Octopus.Core.Configuration.IListenPrefixesCertificateConfiguration;

namespace CalvaDor.Web
{
    public class KestrelWebHostBuilder : IOctopusWebHostBuilder
    {
        readonly IListenPrefixesCertificateConfiguration listenPrefixesConfiguration;
        readonly ICertificateFinder certificateFinder;
        readonly INodeWebPortalConfigurationStore nodeWebPortalConfigurationStore;
        readonly ILogger logger;

        public KestrelWebHostBuilder(IListenPrefixesCertificateConfiguration listenPrefixesCertificateConfiguration,
            ICertificateFinder certificateFinder,
            INodeWebPortalConfigurationStore nodeWebPortalConfigurationStore,
            ILogger logger)
        {
            listenPrefixesConfiguration = listenPrefixesCertificateConfiguration;
            this.certificateFinder = certificateFinder;
            this.nodeWebPortalConfigurationStore = nodeWebPortalConfigurationStore;
            this.logger = logger;
        }

        public void BuildHost(IWebHostBuilder builder, Uri[] prefixes)
        {
            builder.UseKestrel(options =>
            {
                options.Limits.MaxRequestBodySize = nodeWebPortalConfigurationStore.GetMaxRequestBodySizeInBytes();
                options.AllowSynchronousIO = true;

                // Binds each prefix by port only on all interfaces; the prefix host is ignored, so
                // prefixes sharing a port bind that port once, using the first such prefix.
                foreach (var prefix in prefixes.GroupBy(p => p.Port).Select(g => g.First()))
                    options.ListenAnyIP(prefix.Port, listenOptions =>
                    {
                        // The scheme comes from the first prefix for the port, so if an http
                        // prefix and an https prefix share a port, only the first one decides
                        // whether TLS is used.
                        if (prefix.Scheme == "https")
                            listenOptions.UseHttps(ServerCertificateSelector(prefix.Port));
                    });

                // Disable all TLS/SSL config inside Kestrel - it should be provided by IIS
                // This way, we can disable support for whichever TLS version we want
                options.ConfigureHttpsDefaults(adapterOptions =>
                {
                    // SslProtocols.None leaves the choice of protocol versions to the operating
                    // system instead of fixing a list in Kestrel.
                    adapterOptions.SslProtocols = SslProtocols.None;
                });
            });
        }

        /// <summary>
        /// Returns the certificate for an https port. It throws if no listen-prefix entry has that
        /// port or if the loaded certificate lacks a private key, because TLS cannot be served
        /// without one.
        /// </summary>
        X509Certificate2 ServerCertificateSelector(int port)
        {
            var listenPrefix = GetListenPrefixCertificateConfiguration(listenPrefixesConfiguration.ListenPrefixes, port);
            if (listenPrefix == null)
                throw new Exception("Server has been configured to use https but no matching certificates were found in the server configuration");

            var certificate = GetCertificate(listenPrefix.Thumbprint);
            if (!certificate.HasPrivateKey)
            {
                throw new Exception("Certificate with thumbprint `" + certificate.Thumbprint + "` does not include a private key");
            }

            return certificate;
        }

        ListenPrefixCertificateConfiguration? GetListenPrefixCertificateConfiguration(ListenPrefixCertificateConfiguration[] listenPrefixes, int port)
        {
            // An empty configuration gives null, the same result as a list with no matching port.
            if (!listenPrefixes.Any())
                return null;

            // Ports are compared as strings, so port 8443 matches only an entry whose Port is
            // exactly "8443".
            return listenPrefixes.FirstOrDefault(x => x.Port == port.ToString());
        }

        X509Certificate2 GetCertificate(string thumbprint)
        {
            // Windows reads the machine-wide store, and other platforms read the current user's
            // store.
            var storeLocation =
                OperatingSystem.IsWindows()
                    ? StoreLocation.LocalMachine
                    : StoreLocation.CurrentUser;
            // Used only for the log line, for example "LocalMachine.My".
            var storeName = $"{storeLocation}.{StoreName.My}";
            logger.Verbose("Trying to load certificate with thumbprint {Thumbprint} from {StoreName}", thumbprint, storeName);

            return certificateFinder.LoadCertificateByThumbprint(
                thumbprint,
                StoreName.My.ToString(),
                storeLocation,
                CertificateValidation.AllowInvalidDate);
        }
    }
}
