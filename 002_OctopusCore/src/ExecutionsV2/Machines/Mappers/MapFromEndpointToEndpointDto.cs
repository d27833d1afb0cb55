/*
 * Converts a server-side endpoint model, plus separately gathered mapping data, into the
 * message-contract DTO for that endpoint's kind. Map picks a branch by the endpoint's runtime
 * type. Each branch builds a specialised DTO with the same shared leading fields and then adds
 * fields specific to its kind; an endpoint matching no branch gets a plain EndpointDto from
 * DefaultMap. Tentacle endpoints go through a second type switch into listening or polling
 * variants. The journal and container-dependency flags come from marker interfaces on the
 * endpoint, while the certificate, worker, container, pool, proxy, thumbprint and account values
 * come from EndpointMappingData rather than the endpoint.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using Endpoint = CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints.Endpoint;

namespace Octopus.Core.ExecutionsV2.Machines.Mappers;

public static class MapFromEndpointToEndpointDto
{
    /// <summary>
    /// Switch arms are tested top to bottom, so an endpoint that matches more than one pattern
    /// takes the first matching arm. Moving the TentacleEndpoint arm above another arm could
    /// therefore change which DTO a subtype receives. A null endpoint matches no type pattern and
    /// falls to DefaultMap, which fails when it first reads endpoint.DeploymentTargetType.
    /// </summary>
    public static EndpointDto Map(Endpoint endpoint, EndpointMappingData endpointMappingData)
        => endpoint switch
        {
            Core.Model.Machines.Endpoints.StepPackageEndpoint stepPackageEndpoint => MapFromStepPackageEndpointToStepPackageEndpointArguments(stepPackageEndpoint, endpointMappingData),

            Core.Model.Machines.Endpoints.SshEndpoint sshEndpoint => MapFromSshEndpointToSshEndpointArguments(sshEndpoint, endpointMappingData),

            Core.Model.Machines.Endpoints.OfflineDropEndpoint offlineDropEndpoint => MapFromOfflineDropEndpointToOfflineDropEndpointArguments(offlineDropEndpoint, endpointMappingData),

            Core.Model.Machines.Endpoints.KubernetesTentacleEndpoint kubernetesTentacleEndpoint => MapFromKubernetesTentacleEndpointToKubernetesTentacleEndpointArguments(
                kubernetesTentacleEndpoint,
                endpointMappingData),

            Core.Model.Machines.Endpoints.TentacleEndpoint tentacleEndpoint => MapFromTentacleEndpointToTentacleEndpointArguments(tentacleEndpoint, endpointMappingData),
            _ => DefaultMap(endpoint, endpointMappingData)
        };

    /// <summary>
    /// Builds a base EndpointDto holding only the shared fields, for endpoint types with no
    /// dedicated branch. Only the first entry of AccountIds is kept. With AccountIds ["a", "b"],
    /// AccountId is "a"; with an empty collection, FirstOrDefault yields the element type's
    /// default.
    /// </summary>
    private static EndpointDto DefaultMap(Endpoint endpoint, EndpointMappingData endpointMappingData)
        => new(
            DeploymentTargetType: endpoint.DeploymentTargetType,
            HasDeploymentJournal: IsEndpointWithDeploymentJournal(endpoint),
            AcquiresContainerDependencies: EndpointAcquiresContainerDependencies(endpoint),
            HasExpandableCertificate: endpointMappingData.HasExpandableCertificate,
            RunsOnWorker: endpointMappingData.RunsOnWorker,
            ScriptConsoleSupported: endpoint.ScriptConsoleSupported,
            DeploymentActionContainer: endpointMappingData.DeploymentActionContainer,
            DefaultWorkerPoolId: endpointMappingData.DefaultWorkerPoolId,
            ProxyId: endpointMappingData.ProxyId,
            ThumbPrint: endpointMappingData.Thumbprint,
            AccountId: endpointMappingData.AccountIds.FirstOrDefault()
        );

    /// <summary>
    /// This is the only branch here that passes the whole AccountIds collection instead of a single
    /// AccountId, so a step-package target keeps every account. It also carries StepPackageVersion
    /// and DeploymentTargetTypeId from the endpoint itself.
    /// </summary>
    private static StepPackageEndpointDto MapFromStepPackageEndpointToStepPackageEndpointArguments(Core.Model.Machines.Endpoints.StepPackageEndpoint endpoint, EndpointMappingData endpointMappingData) =>
        new(
            DeploymentTargetType: endpoint.DeploymentTargetType,
            HasDeploymentJournal: IsEndpointWithDeploymentJournal(endpoint),
            AcquiresContainerDependencies: EndpointAcquiresContainerDependencies(endpoint),
            HasExpandableCertificate: endpointMappingData.HasExpandableCertificate,
            RunsOnWorker: endpointMappingData.RunsOnWorker,
            ScriptConsoleSupported: endpoint.ScriptConsoleSupported,
            DeploymentActionContainer: endpointMappingData.DeploymentActionContainer,
            DefaultWorkerPoolId: endpointMappingData.DefaultWorkerPoolId,
            ProxyId: endpointMappingData.ProxyId,
            ThumbPrint: endpointMappingData.Thumbprint,
            StepPackageVersion: endpoint.StepPackageVersion,
            AccountIds: endpointMappingData.AccountIds,
            DeploymentTargetTypeId: endpoint.DeploymentTargetTypeId
        );

    /// <summary>
    /// Adds the SSH connection details (host, port, fingerprint, host key algorithm and .NET Core
    /// platform) to the shared fields. Like most branches, it keeps only the first of AccountIds.
    /// </summary>
    private static SshEndpointDto MapFromSshEndpointToSshEndpointArguments(Core.Model.Machines.Endpoints.SshEndpoint endpoint, EndpointMappingData endpointMappingData) =>
        new(
            DeploymentTargetType: endpoint.DeploymentTargetType,
            HasDeploymentJournal: IsEndpointWithDeploymentJournal(endpoint),
            AcquiresContainerDependencies: EndpointAcquiresContainerDependencies(endpoint),
            HasExpandableCertificate: endpointMappingData.HasExpandableCertificate,
            RunsOnWorker: endpointMappingData.RunsOnWorker,
            ScriptConsoleSupported: endpoint.ScriptConsoleSupported,
            DeploymentActionContainer: endpointMappingData.DeploymentActionContainer,
            DefaultWorkerPoolId: endpointMappingData.DefaultWorkerPoolId,
            ProxyId: endpointMappingData.ProxyId,
            ThumbPrint: endpointMappingData.Thumbprint,
            AccountId: endpointMappingData.AccountIds.FirstOrDefault(),
            Host: endpoint.Host,
            Port: endpoint.Port,
            Fingerprint: endpoint.Fingerprint,
            HostKeyAlgorithm: endpoint.HostKeyAlgorithm,
            DotNetCorePlatform: endpoint.DotNetCorePlatform
        );

    /// <summary>
    /// The last four arguments are positional, so their order must follow the
    /// OfflineDropEndpointDto constructor after AccountId. The destination is converted by its own
    /// mapper before being placed in the DTO. The sensitive-variables password and the two
    /// directory paths are copied from the endpoint unchanged.
    /// </summary>
    private static OfflineDropEndpointDto MapFromOfflineDropEndpointToOfflineDropEndpointArguments(Core.Model.Machines.Endpoints.OfflineDropEndpoint endpoint, EndpointMappingData endpointMappingData) =>
        new(
            DeploymentTargetType: endpoint.DeploymentTargetType,
            HasDeploymentJournal: IsEndpointWithDeploymentJournal(endpoint),
            AcquiresContainerDependencies: EndpointAcquiresContainerDependencies(endpoint),
            HasExpandableCertificate: endpointMappingData.HasExpandableCertificate,
            RunsOnWorker: endpointMappingData.RunsOnWorker,
            ScriptConsoleSupported: endpoint.ScriptConsoleSupported,
            DeploymentActionContainer: endpointMappingData.DeploymentActionContainer,
            DefaultWorkerPoolId: endpointMappingData.DefaultWorkerPoolId,
            ProxyId: endpointMappingData.ProxyId,
            ThumbPrint: endpointMappingData.Thumbprint,
            AccountId: endpointMappingData.AccountIds.FirstOrDefault(),
            MapFromOfflineDropDestinationToOfflineDropDestinationDto.Map(endpoint.Destination),
            endpoint.SensitiveVariablesEncryptionPassword,
            endpoint.ApplicationsDirectory,
            endpoint.OctopusWorkingDirectory
        );

    /// <summary>
    /// Builds a nested TentacleEndpointConfigurationDto from the endpoint's tentacle configuration.
    /// Its communication mode is translated by a separate mapper into the executions enum. That
    /// nested thumbprint comes from the endpoint's configuration, while the top-level ThumbPrint
    /// still comes from the mapping data, so the DTO can hold two different thumbprints.
    /// </summary>
    private static KubernetesTentacleEndpointDto MapFromKubernetesTentacleEndpointToKubernetesTentacleEndpointArguments(
        Core.Model.Machines.Endpoints.KubernetesTentacleEndpoint endpoint,
        EndpointMappingData endpointMappingData
    )
        => new(
            DeploymentTargetType: endpoint.DeploymentTargetType,
            HasDeploymentJournal: IsEndpointWithDeploymentJournal(endpoint),
            AcquiresContainerDependencies: EndpointAcquiresContainerDependencies(endpoint),
            HasExpandableCertificate: endpointMappingData.HasExpandableCertificate,
            RunsOnWorker: endpointMappingData.RunsOnWorker,
            ScriptConsoleSupported: endpoint.ScriptConsoleSupported,
            DeploymentActionContainer: endpointMappingData.DeploymentActionContainer,
            DefaultWorkerPoolId: endpointMappingData.DefaultWorkerPoolId,
            ProxyId: endpointMappingData.ProxyId,
            ThumbPrint: endpointMappingData.Thumbprint,
            AccountId: endpointMappingData.AccountIds.FirstOrDefault(),
            new TentacleEndpointConfigurationDto(
                endpoint.TentacleEndpointConfiguration.Uri,
                endpoint.TentacleEndpointConfiguration.Thumbprint,
                MapFromTentacleCommunicationModeToExecutionsTentacleCommunicationMode.Map(endpoint.TentacleEndpointConfiguration.CommunicationMode)
            )
        );

    /// <summary>
    /// Map reaches this method only for TentacleEndpoint instances that no earlier arm matched. It
    /// dispatches again to the listening or polling variant. Any other tentacle subclass throws
    /// NotSupportedException naming its runtime type, instead of falling back to a base DTO as the
    /// top-level switch does.
    /// </summary>
    private static TentacleEndpointDto MapFromTentacleEndpointToTentacleEndpointArguments(Core.Model.Machines.Endpoints.TentacleEndpoint endpoint, EndpointMappingData endpointMappingData)
        => endpoint switch
        {
            Core.Model.Machines.Endpoints.ListeningTentacleEndpoint listeningTentacleEndpoint => MapFromListeningTentacleEndpointToListeningTentacleEndpointArguments(
                listeningTentacleEndpoint,
                endpointMappingData),
            Core.Model.Machines.Endpoints.PollingTentacleEndpoint pollingTentacleEndpoint => MapFromPollingTentacleEndpointToPollingTentacleEndpointArguments(pollingTentacleEndpoint, endpointMappingData),
            _ => throw new NotSupportedException($"Unknown tentacle endpoint type {endpoint.GetType()}")
        };

    /// <summary>
    /// A listening tentacle adds only its Uri to the shared fields.
    /// </summary>
    private static ListeningTentacleEndpointDto MapFromListeningTentacleEndpointToListeningTentacleEndpointArguments(
        Core.Model.Machines.Endpoints.ListeningTentacleEndpoint endpoint,
        EndpointMappingData endpointMappingData
    )
        => new(
            DeploymentTargetType: endpoint.DeploymentTargetType,
            HasDeploymentJournal: IsEndpointWithDeploymentJournal(endpoint),
            AcquiresContainerDependencies: EndpointAcquiresContainerDependencies(endpoint),
            HasExpandableCertificate: endpointMappingData.HasExpandableCertificate,
            RunsOnWorker: endpointMappingData.RunsOnWorker,
            ScriptConsoleSupported: endpoint.ScriptConsoleSupported,
            DeploymentActionContainer: endpointMappingData.DeploymentActionContainer,
            DefaultWorkerPoolId: endpointMappingData.DefaultWorkerPoolId,
            ProxyId: endpointMappingData.ProxyId,
            ThumbPrint: endpointMappingData.Thumbprint,
            AccountId: endpointMappingData.AccountIds.FirstOrDefault(),
            Uri: endpoint.Uri
        );

    /// <summary>
    /// A polling tentacle also adds only its Uri, passed here positionally after AccountId.
    /// </summary>
    private static PollingTentacleEndpointDto MapFromPollingTentacleEndpointToPollingTentacleEndpointArguments(
        Core.Model.Machines.Endpoints.PollingTentacleEndpoint endpoint,
        EndpointMappingData endpointMappingData
    )
        => new(
            DeploymentTargetType: endpoint.DeploymentTargetType,
            HasDeploymentJournal: IsEndpointWithDeploymentJournal(endpoint),
            AcquiresContainerDependencies: EndpointAcquiresContainerDependencies(endpoint),
            HasExpandableCertificate: endpointMappingData.HasExpandableCertificate,
            RunsOnWorker: endpointMappingData.RunsOnWorker,
            ScriptConsoleSupported: endpoint.ScriptConsoleSupported,
            DeploymentActionContainer: endpointMappingData.DeploymentActionContainer,
            DefaultWorkerPoolId: endpointMappingData.DefaultWorkerPoolId,
            ProxyId: endpointMappingData.ProxyId,
            ThumbPrint: endpointMappingData.Thumbprint,
            AccountId: endpointMappingData.AccountIds.FirstOrDefault(),
            endpoint.Uri
        );

    /// <summary>
    /// The default is true: an endpoint is treated as having a deployment journal unless its type
    /// implements the opt-out marker IEndpointDoesNotHaveADeploymentJournal.
    /// </summary>
    private static bool IsEndpointWithDeploymentJournal(Endpoint endpoint) => endpoint is not IEndpointDoesNotHaveADeploymentJournal;

    /// <summary>
    /// The default is false: the flag is true only when the endpoint's type implements the marker
    /// IEndpointAcquiresContainerDependencies.
    /// </summary>
    private static bool EndpointAcquiresContainerDependencies(Endpoint endpoint) => endpoint is IEndpointAcquiresContainerDependencies;
}
