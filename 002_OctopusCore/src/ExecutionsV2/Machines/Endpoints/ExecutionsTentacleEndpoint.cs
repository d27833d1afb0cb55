/*
 * Abstract base for tentacle endpoints that adds a Uri to the common endpoint data and implements
 * IExecutionsTentacleEndpoint. The polling and listening types derive from it and add nothing.
 */
using System;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.ExecutionsV2.Machines.Endpoints;

public abstract class ExecutionsTentacleEndpoint : ExecutionsEndpoint, IExecutionsTentacleEndpoint
{
    protected ExecutionsTentacleEndpoint(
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
            thumbPrint, accountId)
    {
        Uri = uri;
    }

    /// <summary>
    /// This explicit implementation maps the interface's Thumbprint onto ThumbPrint. Through the
    /// interface, a missing thumbprint therefore reads as string.Empty, not null.
    /// </summary>
    string? IExecutionsTentacleEndpoint.Thumbprint => ThumbPrint;
    public Uri Uri { get; private set; }
}
