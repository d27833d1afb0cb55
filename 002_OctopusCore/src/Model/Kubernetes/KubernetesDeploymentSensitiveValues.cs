/*
 * Holds the sensitive values recorded for one deployment's Kubernetes execution. The base class
 * keeps the id, space and values, and this type adds the DeploymentId for rows whose discriminator
 * is Deployment.
 */
using Octopus.Core.Features.Kubernetes;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Kubernetes;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Kubernetes;

public class KubernetesDeploymentSensitiveValues : KubernetesExecutionSensitiveValues
{
    public KubernetesDeploymentSensitiveValues(KubernetesExecutionSensitiveValuesId id,
        SpaceId spaceId,
        SensitiveStringArray sensitiveValues,
        DeploymentId deploymentId) : base(id, spaceId, sensitiveValues)
    {
        DeploymentId = deploymentId;
    }

    public DeploymentId DeploymentId { get; private set; }
}
