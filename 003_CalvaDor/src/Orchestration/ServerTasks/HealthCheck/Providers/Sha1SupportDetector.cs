/*
 * Decides whether Tentacle SHA-1 certificates are allowed, and which log level the health check
 * scripts use for them, from two feature toggles and the machines configuration store.
 */
using Octopus.Core.Features.Machines;
using CalvaDor.Orchestration.Targets.Tentacles;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;

public class Sha1SupportDetector : ISha1SupportDetector
{
    IMachinesConfigurationStore machinesConfigurationStore;
    TentacleSha1DeprecationFeatureToggle tentacleSha1DeprecationFeatureToggle;
    ForceDisableTentacleSha1SupportFeatureToggle forceDisableTentacleSha1SupportFeatureToggle;

    const string Error = "error";
    const string Warning = "warn";

    public Sha1SupportDetector(
        IMachinesConfigurationStore machinesConfigurationStore,
        TentacleSha1DeprecationFeatureToggle tentacleSha1DeprecationFeatureToggle,
        ForceDisableTentacleSha1SupportFeatureToggle forceDisableTentacleSha1SupportFeatureToggle)
    {
        this.machinesConfigurationStore = machinesConfigurationStore;
        this.tentacleSha1DeprecationFeatureToggle = tentacleSha1DeprecationFeatureToggle;
        this.forceDisableTentacleSha1SupportFeatureToggle = forceDisableTentacleSha1SupportFeatureToggle;
    }

    public async Task<bool> IsTentacleSha1Supported(CancellationToken cancellationToken)
    {
        // The force-disable toggle wins: when it is on, the answer is false and the store is not
        // read; otherwise the store's setting decides.
        return !await forceDisableTentacleSha1SupportFeatureToggle.IsEnabled(cancellationToken) && machinesConfigurationStore.GetAreSha1CertificatesAllowed();
    }

    public async Task<string> GetLogLevel(CancellationToken cancellationToken)
    {
        // If the feature toggle is disabled, we don't want to log anything.
        if (!await tentacleSha1DeprecationFeatureToggle.IsEnabled(cancellationToken))
        {
            return string.Empty;
        }

        // Example: with the deprecation toggle on, allowed SHA-1 gives "warn" and disallowed gives
        // "error". The empty string above is what the script loader inserts when the toggle is
        // off.
        return await IsTentacleSha1Supported(cancellationToken) ? Warning : Error;
    }
}
