/*
 * Converts a GitResourceIdentity into an ExecutionsGitResourceIdentity. Only the credentials go
 * through a mapper; the repository URI, commit and glob paths are copied as they are.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromGitResourceIdentityToExecutionsGitResourceIdentity
{
    [return: NotNullIfNotNull(nameof(gitResourceIdentity))]
    public static ExecutionsGitResourceIdentity? Map(GitResourceIdentity? gitResourceIdentity)
    {
        // Null in gives null out, which matches the NotNullIfNotNull attribute on the return
        // value.
        if (gitResourceIdentity is null)
        {
            return null;
        }

        var credentials = MapFromGitRepositoryAccessCredentialToExecutionsGitRepositoryAccessCredential.Map(
            gitResourceIdentity.Credentials);

        // The commit object is passed through without conversion, unlike the DTO mapper, which
        // converts it.
        return new ExecutionsGitResourceIdentity(
            gitResourceIdentity.RepositoryUri,
            gitResourceIdentity.Commit,
            gitResourceIdentity.GlobPaths,
            credentials);
    }
}
