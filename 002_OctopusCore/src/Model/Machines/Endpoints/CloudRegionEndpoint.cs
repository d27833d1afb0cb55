/*
 * Models a cloud region deployment target that runs its work on a worker. It reports a fixed
 * description and target type, lists the default worker pool as its only related document when one
 * is set, and contributes no variables.
 */
using System.Collections.Generic;
using Octopus.Data.Model.Cloning;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;

namespace Octopus.Core.Model.Machines.Endpoints;

[GenerateIDeepCloneable]
public partial class CloudRegionEndpoint : Endpoint, IRunsOnAWorker, IDeepCloneable<CloudRegionEndpoint>
{
    public static readonly DeploymentTargetType CloudRegionDeploymentTargetType =
        new DeploymentTargetType("CloudRegion", "Cloud Region");
    public string? DefaultWorkerPoolId { get; set; }
    public override string Description => "(cloud region)";
    /// <summary>
    /// Yields nothing when DefaultWorkerPoolId is null or empty, so callers get an empty sequence
    /// rather than an entry with a blank id.
    /// </summary>
    public override IEnumerable<(string RelatedDocumentId, DocumentType documentType)> GetRelatedDocuments()
    {
        if (!string.IsNullOrEmpty(DefaultWorkerPoolId))
        {
            yield return (DefaultWorkerPoolId, DocumentType.WorkerPool);
        }
    }

    public override IEnumerable<Variable> ContributeVariables()
    {
        yield break;
    }

    public override DeploymentTargetType DeploymentTargetType { get; } = CloudRegionDeploymentTargetType; 
}
