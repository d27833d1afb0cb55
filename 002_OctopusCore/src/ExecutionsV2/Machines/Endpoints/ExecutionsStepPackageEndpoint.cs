/*
 * Describes a step package endpoint, which carries a collection of account ids instead of the
 * single one on the base class. It adds a step package version and a deployment target type id,
 * and none of these can change after construction.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.ExecutionsV2.Machines.Endpoints;

public class ExecutionsStepPackageEndpoint : ExecutionsEndpoint
{
    public ExecutionsStepPackageEndpoint(DeploymentTargetType deploymentTargetType,
        bool hasDeploymentJournal,
        bool acquiresContainerDependencies,
        bool hasExpandableCertificate,
        bool runsOnWorker,
        bool scriptConsoleSupported,
        DeploymentActionContainer deploymentActionContainer,
        string? defaultWorkerPoolId,
        string? proxyId,
        string? thumbPrint,
        string stepPackageVersion,
        IReadOnlyCollection<string> accountIds,
        string deploymentTargetTypeId)
        : base(deploymentTargetType, hasDeploymentJournal, acquiresContainerDependencies, hasExpandableCertificate, runsOnWorker, scriptConsoleSupported, deploymentActionContainer, defaultWorkerPoolId, proxyId,
            thumbPrint, null)
    {
        StepPackageVersion = stepPackageVersion;
        AccountIds = accountIds;
        DeploymentTargetTypeId = deploymentTargetTypeId;
    }

    public string StepPackageVersion { get; }
    public IReadOnlyCollection<string> AccountIds { get; }
    public string DeploymentTargetTypeId { get; }

    /// <summary>
    /// StepPackageId is only an alias of DeploymentTargetTypeId. Json.NET skips it, so the value is
    /// written once, under DeploymentTargetTypeId.
    /// </summary>
    [JsonIgnore]
    public string StepPackageId => DeploymentTargetTypeId;
}
