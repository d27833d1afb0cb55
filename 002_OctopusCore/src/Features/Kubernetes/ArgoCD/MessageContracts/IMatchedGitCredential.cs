/*
 * Exposes the type name of a matched Git credential.
 */
namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;

public interface IMatchedGitCredential
{
    string CredentialType { get; }
}
