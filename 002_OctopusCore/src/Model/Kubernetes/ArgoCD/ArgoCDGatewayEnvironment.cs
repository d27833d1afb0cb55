/*
 * Value record linking a gateway to one deployment environment id.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Model.Kubernetes.ArgoCD
{
    public record ArgoCDGatewayEnvironment(
        DeploymentEnvironmentId DeploymentEnvironmentId
    );
}
