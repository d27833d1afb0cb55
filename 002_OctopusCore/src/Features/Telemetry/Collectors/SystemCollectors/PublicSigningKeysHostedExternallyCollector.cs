/*
 * Reports, as a boolean, whether the public signing key is configured to be hosted externally. The
 * configuration store is read synchronously; the awaited completed task only satisfies the
 * asynchronous interface.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Features.Signing;
using Octopus.Core.Features.Telemetry.Collectors.SystemCollectors;
using Octopus.Core.Model.Signing;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors;

public class PublicSigningKeysHostedExternallyCollector : ISystemTelemetryCollector
{
    ISigningKeyConfigurationStore signingKeyConfigurationStore;

    public PublicSigningKeysHostedExternallyCollector(ISigningKeyConfigurationStore signingKeyConfigurationStore)
    {
        this.signingKeyConfigurationStore = signingKeyConfigurationStore;
    }

    public string TelemetryKey => "publicsigningkeyshostedexternally";

    public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // Only the External location reports true; every other hosting location reports false.
        var isHostedExternally = signingKeyConfigurationStore.GetPublicKeyHostingLocation() == PublicKeyHostingLocation.External;

        return new KeyValuePair<string, object>(TelemetryKey, isHostedExternally);
    }
}
