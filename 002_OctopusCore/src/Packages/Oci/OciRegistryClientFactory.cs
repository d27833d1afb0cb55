using Octopus.Core.Orca;
using Octopus.Core.Packages.Extraction;
using Octopus.Shared.Util;
using Serilog;

namespace Octopus.Core.Packages.Oci;

/// <summary>
/// Builds a new OCI registry client on each call, with a fresh client that goes through the server's proxy.
/// </summary>
public class OciRegistryClientFactory : IOciRegistryClientFactory
{
    readonly IOctopusFileSystem fileSystem;
    readonly IGenericPackageExtractor genericPackageExtractor;
    readonly IOctopusProxyHttpClientFactory proxyHttpClientFactory;
    readonly ILogger logger;

    public OciRegistryClientFactory(
        IOctopusFileSystem fileSystem,
        IGenericPackageExtractor genericPackageExtractor,
        IOctopusProxyHttpClientFactory proxyHttpClientFactory,
        ILogger logger)
    {
        this.fileSystem = fileSystem;
        this.genericPackageExtractor = genericPackageExtractor;
        this.proxyHttpClientFactory = proxyHttpClientFactory;
        this.logger = logger;
    }

    public IOciRegistryClient Create()
    {
        return new OciRegistryClient(fileSystem, genericPackageExtractor, proxyHttpClientFactory.CreateClient(), logger);
    }
}
