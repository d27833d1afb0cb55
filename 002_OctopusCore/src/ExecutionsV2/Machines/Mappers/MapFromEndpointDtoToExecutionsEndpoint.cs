/*
 * Converts an endpoint DTO from the start-execution message contracts into the matching executions
 * endpoint model. Map picks a builder by the DTO's runtime type. Each builder passes the same ten
 * shared fields in the same positional order, then adds the fields for its own kind. Tentacle DTOs
 * go through a second type dispatch that separates listening from polling. The class holds no
 * state, so calls can come in any order.
 */
using System;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.Endpoints;

namespace Octopus.Core.ExecutionsV2.Machines.Mappers;

public static class MapFromEndpointDtoToExecutionsEndpoint
{
    /// <summary>
    /// Switch arms are tested top to bottom and the first match wins. If a listed DTO type derives
    /// from another listed type, it must appear above that type, or the earlier arm would capture
    /// it. A type pattern never matches null, so a null endpoint falls to the discard arm, and
    /// DefaultMap then throws NullReferenceException. Any unlisted subtype is mapped as a plain
    /// ExecutionsEndpoint rather than rejected.
    /// </summary>
    public static ExecutionsEndpoint Map(EndpointDto endpoint)
        => endpoint switch
        {
            StepPackageEndpointDto stepPackageEndpoint => MapFromStepPackageEndpointArgumentsToExecutionsStepPackageEndpoint(stepPackageEndpoint),
            SshEndpointDto sshEndpoint => MapFromSshEndpointArgumentsToExecutionsSshEndpoint(sshEndpoint),
            OfflineDropEndpointDto offlineDropEndpoint => MapFromOfflineDropEndpointArgumentsToExecutionsOfflineDropEndpoint(offlineDropEndpoint),
            KubernetesTentacleEndpointDto kubernetesTentacleEndpoint => MapFromKubernetesTentacleEndpointArgumentsToExecutionsKubernetesTentacleEndpoint(kubernetesTentacleEndpoint),
            TentacleEndpointDto tentacleEndpoint => MapFromTentacleEndpointArgumentsToExecutionsTentacleEndpoint(tentacleEndpoint),
            _ => DefaultMap(endpoint)
        };

    /// <summary>
    /// Builds the base model from the shared fields only, so any fields specific to an unlisted
    /// subtype are dropped. The constructor is positional, so the argument order must match the
    /// ExecutionsEndpoint constructor exactly.
    /// </summary>
    static ExecutionsEndpoint DefaultMap(EndpointDto endpoint)
        => new(endpoint.DeploymentTargetType,
               endpoint.HasDeploymentJournal,
               endpoint.AcquiresContainerDependencies,
               endpoint.HasExpandableCertificate,
               endpoint.RunsOnWorker,
               endpoint.ScriptConsoleSupported,
               endpoint.DeploymentActionContainer,
               endpoint.DefaultWorkerPoolId,
               endpoint.ProxyId,
               endpoint.ThumbPrint,
               endpoint.AccountId);

    /// <summary>
    /// Unlike the other builders, this passes AccountIds instead of a single AccountId. It also
    /// appends the step package version and the target type id after the shared fields.
    /// </summary>
    static ExecutionsStepPackageEndpoint MapFromStepPackageEndpointArgumentsToExecutionsStepPackageEndpoint(StepPackageEndpointDto endpoint)
        => new(endpoint.DeploymentTargetType,
               endpoint.HasDeploymentJournal,
               endpoint.AcquiresContainerDependencies,
               endpoint.HasExpandableCertificate,
               endpoint.RunsOnWorker,
               endpoint.ScriptConsoleSupported,
               endpoint.DeploymentActionContainer,
               endpoint.DefaultWorkerPoolId,
               endpoint.ProxyId,
               endpoint.ThumbPrint,
               endpoint.StepPackageVersion,
               endpoint.AccountIds,
               endpoint.DeploymentTargetTypeId);

    /// <summary>
    /// After the shared fields and AccountId, this appends the connection details: host, port,
    /// fingerprint, host key algorithm and the .NET Core platform value.
    /// </summary>
    static ExecutionsSshEndpoint MapFromSshEndpointArgumentsToExecutionsSshEndpoint(SshEndpointDto endpoint)
        => new(endpoint.DeploymentTargetType,
               endpoint.HasDeploymentJournal,
               endpoint.AcquiresContainerDependencies,
               endpoint.HasExpandableCertificate,
               endpoint.RunsOnWorker,
               endpoint.ScriptConsoleSupported,
               endpoint.DeploymentActionContainer,
               endpoint.DefaultWorkerPoolId,
               endpoint.ProxyId,
               endpoint.ThumbPrint,
               endpoint.AccountId,
               endpoint.Host,
               endpoint.Port,
               endpoint.Fingerprint,
               endpoint.HostKeyAlgorithm,
               endpoint.DotNetCorePlatform);

    /// <summary>
    /// The nested OfflineDropDestination is copied into a new ExecutionsOfflineDropDestination. If
    /// it is null, mapping throws NullReferenceException. The password, applications directory and
    /// working directory are passed through unchanged.
    /// </summary>
    static ExecutionsOfflineDropEndpoint MapFromOfflineDropEndpointArgumentsToExecutionsOfflineDropEndpoint(OfflineDropEndpointDto endpoint)
        => new(endpoint.DeploymentTargetType,
               endpoint.HasDeploymentJournal,
               endpoint.AcquiresContainerDependencies,
               endpoint.HasExpandableCertificate,
               endpoint.RunsOnWorker,
               endpoint.ScriptConsoleSupported,
               endpoint.DeploymentActionContainer,
               endpoint.DefaultWorkerPoolId,
               endpoint.ProxyId,
               endpoint.ThumbPrint,
               endpoint.AccountId,
               new ExecutionsOfflineDropDestination(endpoint.OfflineDropDestination.OfflineDropDestinationType, endpoint.OfflineDropDestination.DropFolderPath),
               endpoint.SensitiveVariablesEncryptionPassword,
               endpoint.ApplicationsDirectory,
               endpoint.OctopusWorkingDirectory);

    /// <summary>
    /// The nested TentacleEndpointConfiguration is rebuilt field by field from its URI, thumbprint
    /// and communication mode. A null configuration throws NullReferenceException.
    /// </summary>
    static ExecutionsKubernetesTentacleEndpoint MapFromKubernetesTentacleEndpointArgumentsToExecutionsKubernetesTentacleEndpoint(KubernetesTentacleEndpointDto endpoint)
        => new(endpoint.DeploymentTargetType,
               endpoint.HasDeploymentJournal,
               endpoint.AcquiresContainerDependencies,
               endpoint.HasExpandableCertificate,
               endpoint.RunsOnWorker,
               endpoint.ScriptConsoleSupported,
               endpoint.DeploymentActionContainer,
               endpoint.DefaultWorkerPoolId,
               endpoint.ProxyId,
               endpoint.ThumbPrint,
               endpoint.AccountId,
               new ExecutionsTentacleEndpointConfiguration(endpoint.TentacleEndpointConfiguration.Uri,
                                                           endpoint.TentacleEndpointConfiguration.Thumbprint,
                                                           endpoint.TentacleEndpointConfiguration.TentacleCommunicationMode));

    /// <summary>
    /// Unlike Map, this dispatch has no fallback. A tentacle DTO that is neither listening nor
    /// polling throws NotSupportedException naming its runtime type. This keeps an unknown tentacle
    /// kind from reaching execution with its URI silently lost.
    /// </summary>
    static ExecutionsTentacleEndpoint MapFromTentacleEndpointArgumentsToExecutionsTentacleEndpoint(TentacleEndpointDto endpoint)
        => endpoint switch
        {
            ListeningTentacleEndpointDto listeningTentacle => MapFromListeningTentacleEndpointArgumentsToExecutionsListeningTentacleEndpoint(listeningTentacle),
            PollingTentacleEndpointDto pollingTentacle => MapFromPollingTentacleEndpointArgumentsToExecutionsPollingTentacleEndpoint(pollingTentacle),
            _ => throw new NotSupportedException($"Unknown TentacleEndpointArguments type {endpoint.GetType()}")
        };

    /// <summary>
    /// The argument list matches the polling builder below. Only the constructed type differs, and
    /// that is what separates the two tentacle kinds downstream.
    /// </summary>
    static ExecutionsListeningTentacleEndpoint MapFromListeningTentacleEndpointArgumentsToExecutionsListeningTentacleEndpoint(ListeningTentacleEndpointDto endpoint)
        => new(endpoint.DeploymentTargetType,
               endpoint.HasDeploymentJournal,
               endpoint.AcquiresContainerDependencies,
               endpoint.HasExpandableCertificate,
               endpoint.RunsOnWorker,
               endpoint.ScriptConsoleSupported,
               endpoint.DeploymentActionContainer,
               endpoint.DefaultWorkerPoolId,
               endpoint.ProxyId,
               endpoint.ThumbPrint,
               endpoint.AccountId,
               endpoint.Uri);

    /// <summary>
    /// Appends the DTO's Uri after the shared fields and AccountId, the same as the listening
    /// builder. Any polling-specific meaning comes from the constructed type alone.
    /// </summary>
    static ExecutionsPollingTentacleEndpoint MapFromPollingTentacleEndpointArgumentsToExecutionsPollingTentacleEndpoint(PollingTentacleEndpointDto endpoint)
        => new(endpoint.DeploymentTargetType,
               endpoint.HasDeploymentJournal,
               endpoint.AcquiresContainerDependencies,
               endpoint.HasExpandableCertificate,
               endpoint.RunsOnWorker,
               endpoint.ScriptConsoleSupported,
               endpoint.DeploymentActionContainer,
               endpoint.DefaultWorkerPoolId,
               endpoint.ProxyId,
               endpoint.ThumbPrint,
               endpoint.AccountId,
               endpoint.Uri);
}
