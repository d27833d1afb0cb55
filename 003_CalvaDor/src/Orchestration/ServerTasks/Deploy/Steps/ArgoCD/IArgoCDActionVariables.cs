/*
 * Read-only values for an ArgoCD step: project, environment and tenant slugs, a Git commit message
 * and a pull-request choice.
 */
using Octopus.Core.Features.Kubernetes.ArgoCD.Git;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD
{
    public interface IArgoCDActionVariables
    {
        string ProjectSlug { get; }
        string EnvironmentSlug { get; }
        string TenantSlug { get; }
        GitCommitMessage CommitMessage { get; }
        bool CreatePullRequest { get; }
    }
}
