/*
 * Describes a polling tentacle endpoint. Its constructor has the same shape as the listening
 * variant's and forwards every argument, including the Uri, to ExecutionsTentacleEndpoint. It adds
 * no members; the type alone marks the endpoint as polling.
 */
using System;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.ExecutionsV2.Machines.Endpoints;

public class ExecutionsPollingTentacleEndpoint : ExecutionsTentacleEndpoint
{
    /// <summary>
    /// The thumbprint passed here ends up as string.Empty on the base when it is null or blank.
    /// </summary>
    public ExecutionsPollingTentacleEndpoint(DeploymentTargetType deploymentTargetType,
        bool hasDeploymentJournal,
        bool acquiresContainerDependencies,
        bool hasExpandableCertificate,
        bool runsOnWorker,
        bool scriptConsoleSupported,
        DeploymentActionContainer deploymentActionContainer,
        string? defaultWorkerPoolId,
        string? proxyId, string? thumbPrint,
        string? accountId,
        Uri uri)
        : base(deploymentTargetType,
            hasDeploymentJournal,
            acquiresContainerDependencies,
            hasExpandableCertificate,
            runsOnWorker,
            scriptConsoleSupported,
            deploymentActionContainer,
            defaultWorkerPoolId,
            proxyId,
            thumbPrint,
            accountId, 
            uri)
    {
    }
}
