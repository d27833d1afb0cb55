/*
 * Adds SSH connection details to the common endpoint data: host, port, host-key fingerprint,
 * host-key algorithm and a .NET Core platform string. Host and Port have public setters and can
 * change after construction. The other three can only be set in the constructor. None of the
 * values is validated, so the port can hold any int.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.ExecutionsV2.Machines.Endpoints;

public class ExecutionsSshEndpoint : ExecutionsEndpoint
{
    public ExecutionsSshEndpoint(DeploymentTargetType deploymentTargetType,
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
        string host,
        int port,
        string fingerprint,
        string hostKeyAlgorithm, string dotNetCorePlatform)
        : base(deploymentTargetType, hasDeploymentJournal, acquiresContainerDependencies, hasExpandableCertificate, runsOnWorker, scriptConsoleSupported, deploymentActionContainer, defaultWorkerPoolId, proxyId,
            thumbPrint, accountId)
    {
        // The SSH values are stored exactly as given, with none of the blank-to-empty
        // normalisation the base applies to its ids.
        Host = host;
        Port = port;
        Fingerprint = fingerprint;
        HostKeyAlgorithm = hostKeyAlgorithm;
        DotNetCorePlatform = dotNetCorePlatform;
    }

    public string Host { get; set; }
    public int Port { get; set; }
    public string Fingerprint { get; private set; }
    public string HostKeyAlgorithm { get; private set; }
    public string DotNetCorePlatform { get; private set; }
}
