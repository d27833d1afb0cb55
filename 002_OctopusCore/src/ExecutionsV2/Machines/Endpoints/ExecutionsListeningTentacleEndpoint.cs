/*
 * Describes a listening tentacle endpoint. It adds no members of its own and forwards every
 * argument, including the Uri, to ExecutionsTentacleEndpoint. The concrete type is the only thing
 * that tells it apart from the polling variant.
 */
using System;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.ExecutionsV2.Machines.Endpoints;

public class ExecutionsListeningTentacleEndpoint : ExecutionsTentacleEndpoint
{
    /// <summary>
    /// All normalisation of the optional ids happens in the base ExecutionsEndpoint constructor.
    /// </summary>
    public ExecutionsListeningTentacleEndpoint(
        DeploymentTargetType deploymentTargetType,
        bool hasDeploymentJournal,
        bool acquiresContainerDependencies,
        bool hasExpandableCertificate,
        bool runsOnWorker,
        bool scriptConsoleSupported,
        DeploymentActionContainer deploymentActionContainer,
        string? defaultWorkerPoolId,
        string? proxyId,
        string? thumbPrint,
        string? accountId,
        Uri uri)
        : base(deploymentTargetType, hasDeploymentJournal, acquiresContainerDependencies, hasExpandableCertificate, runsOnWorker, scriptConsoleSupported, deploymentActionContainer, defaultWorkerPoolId, proxyId,
            thumbPrint, accountId, uri)
    {
    }
}
