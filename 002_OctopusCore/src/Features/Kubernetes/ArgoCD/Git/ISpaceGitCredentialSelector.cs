/*
 * Picks the best-matching Git credential for a repository URL and returns its type name.
 */
using System;
using Octopus.Core.Model.GitCredentials;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Git
{
    public interface ISpaceGitCredentialSelector
    {
        (GitRepositoryAccessCredential, string credentialType) GetMostSelectiveMatchingCredential(Uri repositoryUrl);
    }
}
