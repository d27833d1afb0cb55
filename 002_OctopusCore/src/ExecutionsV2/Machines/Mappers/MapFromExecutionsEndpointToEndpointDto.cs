/*
 * Converts an ExecutionsEndpoint into the message-contract EndpointDto, following the same
 * type-based dispatch as the server-endpoint mapper. Here every shared field, including the
 * journal and container-dependency flags and the single AccountId, is copied directly from the
 * ExecutionsEndpoint; nothing is recomputed from marker interfaces or read from separate mapping
 * data. Map selects a specialised DTO builder by runtime type and uses DefaultMap for unmatched
 * types. Tentacle endpoints are split again into listening and polling, and any other subtype
 * throws. The worker mapper in this document uses this class to produce a worker's endpoint DTO.
 */
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.Endpoints;

namespace Octopus.Core.ExecutionsV2.Machines.Mappers;

public class MapFromExecutionsEndpointToEndpointDto
{
    /// <summary>
    /// Arms are evaluated in order, so a value matching several patterns uses the first one. A null
    /// endpoint matches no type pattern and goes to DefaultMap, which fails on its first property
    /// read.
    /// </summary>
    public static EndpointDto Map(ExecutionsEndpoint executionsEndpoint)
        => executionsEndpoint switch
        {
            ExecutionsStepPackageEndpoint stepPackageEndpointArguments => MapFromStepPackageEndpointArgumentsToExecutionsStepPackageEndpoint(stepPackageEndpointArguments),

            ExecutionsSshEndpoint sshEndpointArguments => MapFromSshEndpointArgumentsToExecutionsSshEndpoint(sshEndpointArguments),

            ExecutionsOfflineDropEndpoint offlineDropEndpointArguments => MapFromOfflineDropEndpointArgumentsToExecutionsOfflineDropEndpoint(offlineDropEndpointArguments),

            ExecutionsKubernetesTentacleEndpoint kubernetesTentacleEndpoint => MapFromKubernetesTentacleEndpointArgumentsToExecutionsKubernetesTentacleEndpoint(
                kubernetesTentacleEndpoint
            ),

            ExecutionsTentacleEndpoint tentacleEndpointArguments => MapFromTentacleEndpointArgumentsToExecutionsTentacleEndpoint(tentacleEndpointArguments),
            _ => DefaultMap(executionsEndpoint)
        };

    /// <summary>
    /// Produces a base EndpointDto with only the shared fields. It is used for ExecutionsEndpoint
    /// types that have no dedicated arm, so any extra data those types hold is not carried over.
    /// </summary>
    private static EndpointDto DefaultMap(ExecutionsEndpoint endpoint)
        => new(
            DeploymentTargetType: endpoint.DeploymentTargetType,
            HasDeploymentJournal: endpoint.HasDeploymentJournal,
            AcquiresContainerDependencies: endpoint.AcquiresContainerDependencies,
            HasExpandableCertificate: endpoint.HasExpandableCertificate,
            RunsOnWorker: endpoint.RunsOnWorker,
            ScriptConsoleSupported: endpoint.ScriptConsoleSupported,
            DeploymentActionContainer: endpoint.DeploymentActionContainer,
            DefaultWorkerPoolId: endpoint.DefaultWorkerPoolId,
            ProxyId: endpoint.ProxyId,
            ThumbPrint: endpoint.ThumbPrint,
            AccountId: endpoint.AccountId
        );

    /// <summary>
    /// This is the only branch that copies a whole AccountIds collection, matching the step-package
    /// DTO's shape. Every other branch carries one AccountId. StepPackageVersion and
    /// DeploymentTargetTypeId are copied unchanged.
    /// </summary>
    private static StepPackageEndpointDto MapFromStepPackageEndpointArgumentsToExecutionsStepPackageEndpoint(ExecutionsStepPackageEndpoint endpoint) =>
        new(
            DeploymentTargetType: endpoint.DeploymentTargetType,
            HasDeploymentJournal: endpoint.HasDeploymentJournal,
            AcquiresContainerDependencies: endpoint.AcquiresContainerDependencies,
            HasExpandableCertificate: endpoint.HasExpandableCertificate,
            RunsOnWorker: endpoint.RunsOnWorker,
            ScriptConsoleSupported: endpoint.ScriptConsoleSupported,
            DeploymentActionContainer: endpoint.DeploymentActionContainer,
            DefaultWorkerPoolId: endpoint.DefaultWorkerPoolId,
            ProxyId: endpoint.ProxyId,
            ThumbPrint: endpoint.ThumbPrint,
            StepPackageVersion: endpoint.StepPackageVersion,
            AccountIds: endpoint.AccountIds,
            DeploymentTargetTypeId: endpoint.DeploymentTargetTypeId
        );

    /// <summary>
    /// Copies the SSH host, port, fingerprint, host key algorithm and platform on top of the shared
    /// fields.
    /// </summary>
    private static SshEndpointDto MapFromSshEndpointArgumentsToExecutionsSshEndpoint(ExecutionsSshEndpoint endpoint) =>
        new(
            DeploymentTargetType: endpoint.DeploymentTargetType,
            HasDeploymentJournal: endpoint.HasDeploymentJournal,
            AcquiresContainerDependencies: endpoint.AcquiresContainerDependencies,
            HasExpandableCertificate: endpoint.HasExpandableCertificate,
            RunsOnWorker: endpoint.RunsOnWorker,
            ScriptConsoleSupported: endpoint.ScriptConsoleSupported,
            DeploymentActionContainer: endpoint.DeploymentActionContainer,
            DefaultWorkerPoolId: endpoint.DefaultWorkerPoolId,
            ProxyId: endpoint.ProxyId,
            ThumbPrint: endpoint.ThumbPrint,
            AccountId: endpoint.AccountId,
            Host: endpoint.Host,
            Port: endpoint.Port,
            Fingerprint: endpoint.Fingerprint,
            HostKeyAlgorithm: endpoint.HostKeyAlgorithm,
            DotNetCorePlatform: endpoint.DotNetCorePlatform
        );

    /// <summary>
    /// The destination DTO is built inline from the destination's type and drop folder path,
    /// instead of through a dedicated mapper. The trailing arguments are positional, so their order
    /// must match the OfflineDropEndpointDto constructor.
    /// </summary>
    private static OfflineDropEndpointDto MapFromOfflineDropEndpointArgumentsToExecutionsOfflineDropEndpoint(ExecutionsOfflineDropEndpoint endpoint) =>
        new(
            DeploymentTargetType: endpoint.DeploymentTargetType,
            HasDeploymentJournal: endpoint.HasDeploymentJournal,
            AcquiresContainerDependencies: endpoint.AcquiresContainerDependencies,
            HasExpandableCertificate: endpoint.HasExpandableCertificate,
            RunsOnWorker: endpoint.RunsOnWorker,
            ScriptConsoleSupported: endpoint.ScriptConsoleSupported,
            DeploymentActionContainer: endpoint.DeploymentActionContainer,
            DefaultWorkerPoolId: endpoint.DefaultWorkerPoolId,
            ProxyId: endpoint.ProxyId,
            ThumbPrint: endpoint.ThumbPrint,
            AccountId: endpoint.AccountId,
            new OfflineDropDestinationDto(
                OfflineDropDestinationType: endpoint.ExecutionsOfflineDropDestination.OfflineDropDestinationType,
                endpoint.ExecutionsOfflineDropDestination.DropFolderPath
            ),
            endpoint.SensitiveVariablesEncryptionPassword,
            endpoint.ApplicationsDirectory,
            endpoint.OctopusWorkingDirectory
        );

    /// <summary>
    /// The communication mode is passed into TentacleEndpointConfigurationDto without conversion.
    /// The server-side mapper, by contrast, translates the model's mode with a separate mapper
    /// before building the same DTO.
    /// </summary>
    private static KubernetesTentacleEndpointDto MapFromKubernetesTentacleEndpointArgumentsToExecutionsKubernetesTentacleEndpoint(
        ExecutionsKubernetesTentacleEndpoint endpoint
    )
        => new(
            DeploymentTargetType: endpoint.DeploymentTargetType,
            HasDeploymentJournal: endpoint.HasDeploymentJournal,
            AcquiresContainerDependencies: endpoint.AcquiresContainerDependencies,
            HasExpandableCertificate: endpoint.HasExpandableCertificate,
            RunsOnWorker: endpoint.RunsOnWorker,
            ScriptConsoleSupported: endpoint.ScriptConsoleSupported,
            DeploymentActionContainer: endpoint.DeploymentActionContainer,
            DefaultWorkerPoolId: endpoint.DefaultWorkerPoolId,
            ProxyId: endpoint.ProxyId,
            ThumbPrint: endpoint.ThumbPrint,
            AccountId: endpoint.AccountId,
            new TentacleEndpointConfigurationDto(
                endpoint.TentacleEndpointConfiguration.Uri,
                endpoint.TentacleEndpointConfiguration.Thumbprint,
                endpoint.TentacleEndpointConfiguration.TentacleCommunicationMode
            )
        );

    /// <summary>
    /// A second dispatch for tentacle endpoints. An ExecutionsTentacleEndpoint that is neither
    /// listening nor polling throws NotSupportedException naming its runtime type, rather than
    /// receiving a base DTO.
    /// </summary>
    private static TentacleEndpointDto MapFromTentacleEndpointArgumentsToExecutionsTentacleEndpoint(ExecutionsTentacleEndpoint endpoint)
        => endpoint switch
        {
            ExecutionsListeningTentacleEndpoint listeningTentacleEndpoint => MapFromListeningTentacleEndpointArgumentsToExecutionsListeningTentacleEndpoint(
                listeningTentacleEndpoint
            ),
            ExecutionsPollingTentacleEndpoint pollingTentacleEndpoint => MapFromPollingTentacleEndpointArgumentsToExecutionsPollingTentacleEndpoint(pollingTentacleEndpoint),
            _ => throw new NotSupportedException($"Unknown TentacleEndpointArguments type {endpoint.GetType()}")
        };

    /// <summary>
    /// Adds the listening tentacle's Uri to the shared fields.
    /// </summary>
    private static ListeningTentacleEndpointDto MapFromListeningTentacleEndpointArgumentsToExecutionsListeningTentacleEndpoint(ExecutionsListeningTentacleEndpoint endpoint) =>
        new(
            DeploymentTargetType: endpoint.DeploymentTargetType,
            HasDeploymentJournal: endpoint.HasDeploymentJournal,
            AcquiresContainerDependencies: endpoint.AcquiresContainerDependencies,
            HasExpandableCertificate: endpoint.HasExpandableCertificate,
            RunsOnWorker: endpoint.RunsOnWorker,
            ScriptConsoleSupported: endpoint.ScriptConsoleSupported,
            DeploymentActionContainer: endpoint.DeploymentActionContainer,
            DefaultWorkerPoolId: endpoint.DefaultWorkerPoolId,
            ProxyId: endpoint.ProxyId,
            ThumbPrint: endpoint.ThumbPrint,
            AccountId: endpoint.AccountId,
            Uri: endpoint.Uri
        );

    /// <summary>
    /// Adds the polling tentacle's Uri to the shared fields.
    /// </summary>
    private static PollingTentacleEndpointDto MapFromPollingTentacleEndpointArgumentsToExecutionsPollingTentacleEndpoint(ExecutionsPollingTentacleEndpoint endpoint) =>
        new(
            DeploymentTargetType: endpoint.DeploymentTargetType,
            HasDeploymentJournal: endpoint.HasDeploymentJournal,
            AcquiresContainerDependencies: endpoint.AcquiresContainerDependencies,
            HasExpandableCertificate: endpoint.HasExpandableCertificate,
            RunsOnWorker: endpoint.RunsOnWorker,
            ScriptConsoleSupported: endpoint.ScriptConsoleSupported,
            DeploymentActionContainer: endpoint.DeploymentActionContainer,
            DefaultWorkerPoolId: endpoint.DefaultWorkerPoolId,
            ProxyId: endpoint.ProxyId,
            ThumbPrint: endpoint.ThumbPrint,
            AccountId: endpoint.AccountId,
            Uri: endpoint.Uri
        );
}
