/*
 * Converts a Machine domain object into API-facing values: a coarse health summary, a detailed
 * status covering disabled, pending, offline and upgrade states, and an endpoint resource chosen
 * by the endpoint's concrete type. Both status methods test the machine's flags in a fixed order
 * and return at the first hit, so earlier conditions override later health data. Endpoint mapping
 * copies fields for each endpoint kind. Tentacle endpoints also get version details taken from the
 * machine's health.
 */
using System;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Environments.Endpoints;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Endpoints;

namespace CalvaDor.Web
{
    public static class MachineMapping
    {
        /// <summary>
        /// Disabled outranks everything, and in-process machines count as healthy without any
        /// health record. A missing Health record maps to Unavailable, and any status outside the
        /// four listed throws. Example: a disabled machine whose health says Healthy still returns
        /// Unavailable.
        /// </summary>
        public static MachineModelHealthStatus GetMachineStatusSummary(Machine machine)
        {
            if (machine.IsDisabled)
                return MachineModelHealthStatus.Unavailable;

            if (machine.IsInProcess)
                return MachineModelHealthStatus.Healthy;

            if (machine.Health == null)
                return MachineModelHealthStatus.Unavailable;

            switch (machine.Health.Status)
            {
                case MachineStatus.Healthy:
                    return MachineModelHealthStatus.Healthy;
                case MachineStatus.HasWarnings:
                    return MachineModelHealthStatus.HasWarnings;
                case MachineStatus.HasErrors:
                    return MachineModelHealthStatus.HasErrors;
                case MachineStatus.Unhealthy:
                    return MachineModelHealthStatus.Unhealthy;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        
        /// <summary>
        /// Each check returns early, so order decides the result. For example, an Unhealthy machine
        /// reports Offline even if an upgrade is suggested, and a Healthy one with a suggested
        /// upgrade reports UpgradeRequired rather than Online.
        /// </summary>
        public static MachineModelStatus GetMachineStatus(Machine machine)
        {
            if (machine.IsDisabled)
                return MachineModelStatus.Disabled;

            if (machine.IsInProcess)
                return MachineModelStatus.Online;// We only get here when the machine state is not known during create wizard

            // A missing health record is reported as pending here, while GetMachineStatusSummary
            // reports the same case as Unavailable.
            if (machine.Health == null)
                return MachineModelStatus.HealthCheckPending;

            if (machine.Health.Status == MachineStatus.Unhealthy)
                return MachineModelStatus.Offline;

            // Only Tentacle endpoints carry an upgrade lock; any other endpoint type, or a null
            // endpoint, counts as unlocked. Example: a suggested upgrade on a locked Tentacle
            // skips UpgradeRequired and falls through to the Calamari and health checks.
            var hasUpdateLocked = (machine.Endpoint as TentacleEndpoint)?.UpgradeLocked ?? false;

            if (machine.UpgradeSuggested && !hasUpdateLocked)
                return MachineModelStatus.UpgradeRequired;

            if (!machine.HasLatestCalamari)
                return MachineModelStatus.CalamariUpdateRequired;

            if (machine.Health.Status == MachineStatus.Healthy ||
                machine.Health.Status == MachineStatus.HasWarnings ||
                machine.Health.Status == MachineStatus.HasErrors
            )
            {
                return MachineModelStatus.Online;
            }

            // Reached only for a status outside the four known values, since Unhealthy already
            // returned Offline above.
            throw new ArgumentOutOfRangeException($"Could not map {machine.Health.Status} to a MachineStatus");
        }

        /// <summary>
        /// Used by both Tentacle cases. The version is null when the machine has no health record
        /// or no recorded version.
        /// </summary>
        private static void MapTentacleDetails(TentacleEndpointResource resource, TentacleEndpoint endpoint, Machine machine)
        {
            resource.TentacleVersionDetails = new TentacleDetailsResource()
            {
                UpgradeSuggested = machine.UpgradeSuggested,
                UpgradeLocked = endpoint.UpgradeLocked,
                UpgradeRequired = machine.UpgradeRequired,
                Version = machine.Health?.Version?.ToString()
            };
        }

        /// <summary>
        /// The first case whose type matches wins, and each case builds a new resource of the
        /// corresponding type. An unrecognised endpoint type, or a null endpoint (which matches no
        /// type pattern), falls to the default and throws NotImplementedException.
        /// </summary>
        public static EndpointResource MapMachineEndpoint(Endpoint endpoint, Machine machine)
        {
            switch (endpoint)
            {
                case ListeningTentacleEndpoint tentacleBase:
                {
                    var resource = new ListeningTentacleEndpointResource();
                    resource.Thumbprint = tentacleBase.Thumbprint;
                    // The signature algorithm comes from the machine's health rather than the
                    // endpoint, so it is null when no health record exists.
                    resource.CertificateSignatureAlgorithm = machine.Health?.CertificateSignatureAlgorithm;
                    resource.Uri = tentacleBase.Uri.ToString();
                    resource.ProxyId = tentacleBase.ProxyId;
                    MapTentacleDetails(resource, tentacleBase, machine);

                    return resource;
                }
                case PollingTentacleEndpoint tentacleBase:
                {
                    // Mirrors the listening case, except that no ProxyId is copied.
                    var resource = new PollingTentacleEndpointResource();
                    resource.Thumbprint = tentacleBase.Thumbprint;
                    resource.CertificateSignatureAlgorithm = machine.Health?.CertificateSignatureAlgorithm;
                    resource.Uri = tentacleBase.Uri.ToString();
                    MapTentacleDetails(resource, tentacleBase, machine);

                    return resource;
                }
                case SshEndpoint sshEndpoint:
                {
                    var resource = new SshEndpointResource
                    {
                        Host = sshEndpoint.Host,
                        Port = sshEndpoint.Port,
                        AccountId = sshEndpoint.AccountId,
                        Fingerprint = sshEndpoint.Fingerprint,
                        ProxyId = sshEndpoint.ProxyId,
                    };
                    return resource;
                }
                case OfflineDropEndpoint offlineDropEndpoint:
                {
                    var resource = new OfflineDropEndpointResource
                    {
                        DropFolderPath = offlineDropEndpoint.DropFolderPath,
                        ApplicationsDirectory = offlineDropEndpoint.ApplicationsDirectory,
                        OctopusWorkingDirectory = offlineDropEndpoint.OctopusWorkingDirectory,
                        SensitiveVariablesEncryptionPassword = offlineDropEndpoint.SensitiveVariablesEncryptionPassword
                    };
                    return resource;
                }
                case AzureCloudServiceEndpoint azureCloudServiceEndpoint:
                {
                    var resource = new CloudServiceEndpointResource
                    {
                        AccountId = azureCloudServiceEndpoint.AccountId,
                        CloudServiceName = azureCloudServiceEndpoint.CloudServiceName,
                        StorageAccountName = azureCloudServiceEndpoint.StorageAccountName,
                        Slot = azureCloudServiceEndpoint.Slot,
                        SwapIfPossible = azureCloudServiceEndpoint.SwapIfPossible,
                        UseCurrentInstanceCount = azureCloudServiceEndpoint.UseCurrentInstanceCount
                    };
                    return resource;
                }
                case AzureWebAppEndpoint azureWebAppEndpoint:
                {
                    var resource = new AzureWebAppEndpointResource
                    {
                        AccountId = azureWebAppEndpoint.AccountId,
                        WebSpaceName = azureWebAppEndpoint.WebSpaceName,
                        WebAppName = azureWebAppEndpoint.WebAppName,
                    };
                    return resource;
                }
                case CloudRegionEndpoint cloudRegionEndpoint:
                {
                    // Cloud region endpoints map to an empty resource; none of the endpoint's
                    // fields are copied.
                    var resource = new CloudRegionEndpointResource();
                    return resource;
                }
                default:
                    throw new NotImplementedException($"The endpoint {endpoint} is not available through the API");
            }
        }
    }
}
