using System;
using System.Net.Http;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Orca;
using Octopus.FeatureToggles;
using NuGet.Protocol.Core.Types;

namespace Octopus.Core.Packages.NuGet
{
    /// <summary>
    /// Ideally we could use the injected provider without implementing our own. We would need to build a service provider
    /// and register our ResourceProviders. This service provider would then need to be used when building the factory
    /// https://learn.microsoft.com/en-us/nuget/reference/nuget-client-sdk#sourcerepository-and-resource-acquisition
    ///
    /// However we need to create the http client handler with our own settings, which is only supported by Nuget at the HttpHandlerResourceV3Provider level
    /// https://github.com/NuGet/NuGet.Client/blob/aea1053cce946230ccbbdbcd8ee3c98af0339677/src/NuGet.Core/NuGet.Protocol/Providers/HttpHandlerResourceV3.cs#L131
    /// </summary>
    internal class OrcaNuGetHttpHandlerResourceProvider : ResourceProvider
    {
        private readonly Func<bool> isOrcaEnabled;

        public OrcaNuGetHttpHandlerResourceProvider()
            : this(() => new UseOrcaProxyFeatureToggle().IsEnabled)
        {
        }

        /// <summary>
        /// The toggle check is injectable so the proxy path can be switched without the feature
        /// toggle.
        /// </summary>
        internal OrcaNuGetHttpHandlerResourceProvider(Func<bool> isOrcaEnabled)
            : base(typeof(HttpHandlerResource), "OrcaNuGetHttpHandlerResourceProvider", NuGetResourceProviderPositions.First)
        {
            this.isOrcaEnabled = isOrcaEnabled;
        }

        public override Task<Tuple<bool, INuGetResource>> TryCreate(SourceRepository source, CancellationToken token)
        {
            // The toggle is read on every call. When it is off, the false result lets NuGet's own
            // HTTP handler provider serve the source.
            if (!isOrcaEnabled())
                return Task.FromResult(new Tuple<bool, INuGetResource>(false, null));

            // Each repository gets its own handler, built when NuGet asks for the resource.
            var handler = new HttpClientHandler
            {
                // Octopus applies the system default proxy
                UseProxy = true,
                // We apply a a proxy implementation that can wrap and customize the base proxy implementation based on the request
                Proxy = new OrcaWebProxy(),
                ServerCertificateCustomValidationCallback = (message, _, _, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None || message.RequestUri != null && OrcaProxyFactory.ShouldIgnoreCertificateValidationErrors(message.RequestUri.Host),
            };

            return Task.FromResult(new Tuple<bool, INuGetResource>(true, new OrcaNuGetHttpHandlerResource(handler)));
        }
    }
    
    internal class OrcaNuGetHttpHandlerResource : HttpHandlerResource
    {
        HttpClientHandler clientHandler;

        public OrcaNuGetHttpHandlerResource(HttpClientHandler handler)
        {
            clientHandler = handler;
        }

        /// <summary>
        /// Both properties return the same handler, so NuGet's requests pass through the Orca proxy
        /// settings whichever one it uses.
        /// </summary>
        public override HttpClientHandler ClientHandler => clientHandler;
        public override HttpMessageHandler MessageHandler => clientHandler;
    }
}
