/*
 * Builds links into an ArgoCD web UI. Trailing slashes are trimmed from the base address so that
 * no double slash appears where paths are appended.
 */
namespace Octopus.Core.Features.Kubernetes.ArgoCD;

public class ArgoCDInstanceLinks
{
    readonly string webUiUri;

    public ArgoCDInstanceLinks(string webUiUri)
    {
        this.webUiUri = webUiUri.TrimEnd('/');
    }

    public string ApplicationDetails(string name, string kubernetesNamespace) =>
        $"{webUiUri}/applications/{kubernetesNamespace}/{name}";
}
