/*
 * Builds the response to a scripts request from two sources. The configured scripts come from the
 * scripts configuration store. The rest is identifying data about this server: the installation
 * id, a URL-escaped hash of the current license's serial number, the application's informational
 * version and ApiConstants.SupportedApiSchemaVersionMin. GetInstanceHash is the only helper, and
 * each request asks the license checker for the current license again.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.DynamicExtensions;
using Octopus.Core.Features.DynamicExtensions.MessageContracts;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Properties;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.DynamicExtensions;

public class GetDynamicExtensionsScriptsRequestHandler :
    IHandleRequest<GetDynamicExtensionsScriptsRequest, GetDynamicExtensionsScriptsResponse>
{
    readonly IDynamicExtensionsScriptsConfigurationStore store;
    readonly ILicenseChecker licenseChecker;
    readonly IInstallationIdProvider installationIdProvider;

    public GetDynamicExtensionsScriptsRequestHandler(IDynamicExtensionsScriptsConfigurationStore store, ILicenseChecker licenseChecker, IInstallationIdProvider installationIdProvider)
    {
        this.store = store;
        this.licenseChecker = licenseChecker;
        this.installationIdProvider = installationIdProvider;
    }

    public async Task<GetDynamicExtensionsScriptsResponse> Handle(GetDynamicExtensionsScriptsRequest request, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        // The settings are read once per request, and only their Scripts are used.
        var settings = store.GetSettings();

        return new GetDynamicExtensionsScriptsResponse(new DynamicExtensionsScriptsResource
        {
            Scripts = settings.Scripts.ToArray(),
            InstallationId = installationIdProvider.GetInstallationId().ToString(),
            SerialHash = GetInstanceHash(),
            ServerVersion = OctopusApplication.InformationalVersion,
            ServerApiVersion = ApiConstants.SupportedApiSchemaVersionMin
        });
    }

    /// <summary>
    /// Returns the serial-number hash escaped as a URI data string, for example a '+' in the hash
    /// becomes '%2B' and a '/' becomes '%2F'. A null, empty or whitespace-only hash returns an
    /// empty string, so Uri.EscapeDataString, which rejects null, is never called with one.
    /// </summary>
    private string GetInstanceHash()
    {
        var hash = licenseChecker.CheckCurrentLicense().GetSerialNumberHash();
        if (string.IsNullOrWhiteSpace(hash))
        {
            return string.Empty;
        }
        return Uri.EscapeDataString(hash);
    }
}
