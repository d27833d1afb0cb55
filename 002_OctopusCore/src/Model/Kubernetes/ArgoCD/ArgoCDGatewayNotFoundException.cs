/*
 * A domain exception for when no Argo CD instance matches an environment, optionally narrowed by
 * tenant. The message is built once, in the base constructor call, from those ids.
 */
using Octopus.Core.Model.Exceptions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Kubernetes.ArgoCD;

public class ArgoCDGatewayNotFoundException : DomainException
{
    public ArgoCDGatewayNotFoundException(DeploymentEnvironmentId environmentId, TenantId? tenantId)
        : base(GenerateErrorMessage(environmentId, tenantId))
    {
    }

    private static string GenerateErrorMessage(DeploymentEnvironmentId environmentId, TenantId? tenantId)
    {
        // The tenant is named in the message only when one was given. For example, a null tenantId
        // yields the environment-only wording.
        if (tenantId != null)
            return $"No Argo CD instances related to environment '{environmentId}' and tenant '{tenantId}' were found, please check your Argo CD instance settings";

        return $"No Argo CD instances related to environment '{environmentId}' were found, please check your Argo CD instance settings";
    }
}
