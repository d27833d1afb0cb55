/*
 * Maps git dependencies between the resource form and the model form. The resource holds the
 * credential type as a string, and the model holds it as a GitCredentialType enum.
 */
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.DeploymentProcesses.Mappings;

public static class GitDependencyExtensionMethods
{
    public static GitDependency ToGitDependency(this GitDependencyResource source)
    {
        // The parse ignores case, so a differently cased enum name still matches. Null or
        // unrecognised text makes success false, and the mapping falls back to Anonymous instead
        // of failing.
        var success = System.Enum.TryParse<GitCredentialType>(source.GitCredentialType, true, out var credentialType);
        return new GitDependency(
            source.Name,
            source.RepositoryUri,
            source.DefaultBranch,
            source.FilePathFilters,
            success ? credentialType : GitCredentialType.Anonymous,
            source.GitCredentialId,
            source.GitHubConnectionId,
            source.StepPackageInputsReferenceId);
    }
    
    public static GitDependencyResource ToGitDependencyResource(this GitDependency source)
    {
        // The credential type is written back as the enum member name. The credential and
        // connection ids are unwrapped through Value, and a null id stays null.
        return new GitDependencyResource(source.Name, source.RepositoryUri, source.DefaultBranch, source.GitCredentialType.ToString())
        {
            GitCredentialId = source.GitCredentialId?.Value,
            GitHubConnectionId = source.GitHubConnectionId?.Value,
            StepPackageInputsReferenceId = source.StepPackageInputsReferenceId,
            FilePathFilters = source.FilePathFilters,
        };
    }
}
