/*
 * Exposes one feature toggle's state to extensions. The service holds the injected toggle and
 * forwards each query to it, so callers can read the toggle without depending on its type.
 */
using Octopus.Core.Infrastructure.FeatureToggles;
using Octopus.Kubernetes;

namespace CalvaDor.Extensibility.ApiImplementations;

public class KubernetesApiService : IKubernetesApiService, IExtensionApiImplementation
{
    private readonly NonPrimaryGitDependencySupportFeatureToggle nonPrimaryGitDependencySupportFeatureToggle;
    
    public KubernetesApiService(NonPrimaryGitDependencySupportFeatureToggle nonPrimaryGitDependencySupportFeatureToggle)
    {
        this.nonPrimaryGitDependencySupportFeatureToggle = nonPrimaryGitDependencySupportFeatureToggle;
    }
    
    /// <summary>
    /// The token is passed straight through, and the toggle's own result is returned unchanged.
    /// </summary>
    public Task<bool> IsNonPrimaryGitDependencySupportFeatureToggleEnabled(CancellationToken cancellationToken)
    {
        return nonPrimaryGitDependencySupportFeatureToggle.IsEnabled(cancellationToken);
    }
}
