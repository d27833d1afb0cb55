/*
 * Defines status values for Argo CD applications, Git sync state and the gateway. Each enum starts
 * with Unknown, so a default or unset value reads as Unknown.
 */
namespace Octopus.Core.Model.Kubernetes.ArgoCD
{
    public enum ArgoCDApplicationHealthStatus
    {
        Unknown,
        Progressing,
        Healthy,
        Suspended,
        Degraded,
        Missing,
        NotApplicable
    }

    public enum ArgoCDApplicationSyncStatus
    {
        Unknown,
        Synced,
        OutOfSync,
    }

    public enum ArgoCDGitSyncStatusCode
    {
        Unknown,
        InSync,
        GitDrift,
    }

    public enum ArgoCDGatewayHealthStatus
    {
        Unknown,
        Healthy,
        ArgoCDConnectionIssues,
        Unavailable
    }
}
