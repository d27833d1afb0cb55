// Stand-in for the Kubernetes integration's host API contract (outside code that no registry here serves): written from this program's calls.
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Kubernetes;

/// <summary>
/// What the Kubernetes integration asks of the server: the server implements it
/// (KubernetesApiService) and the integration calls it.
/// </summary>
public interface IKubernetesApiService
{
    Task<bool> IsNonPrimaryGitDependencySupportFeatureToggleEnabled(CancellationToken cancellationToken);
}
