/*
 * Builds an application's resource by mapping each stored source in turn: for each one it decides
 * whether a Git credential applies, asks the space's selector only in that case, and converts
 * whatever the selector returns into the matched-credential form the resource carries.
 */
using System.Linq;
using Octopus.Core.Features.Kubernetes.ArgoCD.Git;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.Kubernetes.ArgoCD;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

/// <summary>
/// Maps a stored application onto the resource returned to API callers. Each source with a Git
/// repository address is paired with the most selective git credential of the space that may be
/// used for it; addresses of OCI registries take no Git credential.
/// </summary>
public static class ArgoCDApplicationResourceExtensionMethods
{
    /// <summary>
    /// The same selector is handed to every source, so one credential lookup runs for each
    /// Git-backed source, in stored source order.
    /// </summary>
    public static ArgoCDApplicationResource ToArgoCDApplicationResource(this ArgoCDApplication application, ISpaceGitCredentialSelector gitCredentialSelector)
        => new(application.Id,
            application.SpaceId,
            application.Name,
            application.KubernetesNamespace,
            application.Annotations,
            application.ArgoCDGatewayId!,
            application.ApplicationSources.Select(s => s.ToArgoCDApplicationSourceResource(gitCredentialSelector)).ToArray());

    static ArgoCDApplicationSourceResource ToArgoCDApplicationSourceResource(this ArgoCDApplicationSource source, ISpaceGitCredentialSelector gitCredentialSelector)
    {
        var requiresGitCredential = source.RepositoryUrl != null && !source.RepositoryUrl.IsPossibleArgoCDOciUrl();
        // The second element of the selector's result is discarded, and when no credential is
        // required both stay null.
        var (credential, _) = requiresGitCredential
            ? gitCredentialSelector.GetMostSelectiveMatchingCredential(source.RepositoryUrl!)
            : (null, null);

        // The flag is sent even when no credential matched, so callers can tell "needs one but
        // none found" from "none needed".
        return new ArgoCDApplicationSourceResource(
            source.Index,
            source.ProjectId!,
            source.EnvironmentId!,
            source.TenantId!,
            source.RepositoryUrl?.ToString()!,
            source.TargetRevision!,
            requiresGitCredential,
            ToMatchedGitCredential(credential),
            source.Name,
            source.Path,
            source.Ref,
            source.ValueFiles?.ToArray(),
            source.SourceType);
    }

    /// <summary>
    /// Only reference and GitHub App credentials carry across; any other credential type, or null,
    /// becomes null.
    /// </summary>
    static IMatchedGitCredential? ToMatchedGitCredential(GitRepositoryAccessCredential? credential)
        => credential switch
        {
            ReferenceGitRepositoryAccessCredential reference => ReferenceGitCredential.FromGitRepositoryAccessCredential(reference),
            GitHubAppConnectionGitRepositoryAccessCredential gitHubApp => GitHubAppCredential.FromGitRepositoryAccessCredential(gitHubApp),
            _ => null
        };
}
