/*
 * Looks up the stored sensitive-value record for one Kubernetes deployment or one runbook run,
 * through two overloads of the same store extension. Each overload narrows the store's base record
 * type to its matching derived type and filters on its own id. A missing record becomes a
 * DomainException, so callers never receive null.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Kubernetes;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.Kubernetes;

public static class SensitiveValueDocumentStoreExtensionMethods
{
    public static async Task<KubernetesDeploymentSensitiveValues> GetSensitiveValues(
        this IReadOnlyDocumentStore<KubernetesExecutionSensitiveValues,KubernetesExecutionSensitiveValuesId> sensitiveValuesDocumentStore,
        DeploymentId deploymentId,
        CancellationToken cancellationToken)
    {
        // OfType keeps only deployment records before the id filter is applied, and
        // SingleOrDefaultAsync expects at most one record per deployment.
        var sensitiveValues = await sensitiveValuesDocumentStore.Query()
            .OfType<KubernetesDeploymentSensitiveValues>()
            .SingleOrDefaultAsync(sv => sv.DeploymentId == deploymentId, cancellationToken);
    
        // With no record there is no way to tell which manifest values are secret, so the lookup
        // fails rather than letting manifests be shown unmasked.
        if (sensitiveValues == null)
        {
            throw new DomainException($"We couldn't determine if your manifests include sensitive values. To keep your data secure, we won’t display manifests for this deployment ('{deploymentId}').");
        }
        
        return sensitiveValues;
    }
    
    public static async Task<KubernetesRunbookRunSensitiveValues> GetSensitiveValues(
        this IReadOnlyDocumentStore<KubernetesExecutionSensitiveValues,KubernetesExecutionSensitiveValuesId> sensitiveValuesDocumentStore,
        RunbookRunId runbookRunId,
        CancellationToken cancellationToken)
    {
        // This is the same lookup as the deployment overload, but over runbook-run records keyed
        // by RunbookRunId.
        var sensitiveValues = await sensitiveValuesDocumentStore.Query()
            .OfType<KubernetesRunbookRunSensitiveValues>()
            .SingleOrDefaultAsync(sv => sv.RunbookRunId == runbookRunId, cancellationToken);
    
        if (sensitiveValues == null)
        {
            throw new DomainException($"We couldn't determine if your manifests include sensitive values. To keep your data secure, we won’t display manifests for this runbook run ('{runbookRunId}').");
        }
        
        return sensitiveValues;
    }
}
