/*
 * Maps a domain git repository access credential to its service bus DTO by dispatching on the
 * runtime type to the per-type DTO mappers, the inverse of the DTO-to-credential mapper. Null
 * passes through as null, as the NotNullIfNotNull attribute declares.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.PlatformHub;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromGitRepositoryAccessCredentialToGitRepositoryAccessCredentialDto
    {
        [return: NotNullIfNotNull(nameof(credential))]
        public static GitRepositoryAccessCredentialDto? Map(GitRepositoryAccessCredential? credential)
        {
            // The null check has to come before the switch, because type patterns never match null
            // and the default arm would then call GetType on a null reference.
            if (credential == null)
                return null;

            // Five credential kinds are handled, and any other subtype throws
            // NotSupportedException with its type name, so a new kind needs arms both here and in
            // the reverse mapper to round-trip.
            return credential switch
            {
                AnonymousGitRepositoryAccessCredential anonymous => MapFromAnonymousGitRepositoryAccessCredentialToAnonymousGitRepositoryAccessCredentialDto.Map(anonymous),
                UsernamePasswordGitRepositoryAccessCredential usernamePassword => MapFromUsernamePasswordGitRepositoryAccessCredentialToUsernamePasswordGitRepositoryAccessCredentialDto.Map(usernamePassword),
                ReferenceGitRepositoryAccessCredential reference => MapFromReferenceGitRepositoryAccessCredentialToReferenceGitRepositoryAccessCredentialDto.Map(reference),
                GitHubAppConnectionGitRepositoryAccessCredential gitHub => MapFromGitHubAppConnectionGitRepositoryAccessCredentialToGitHubAppConnectionGitRepositoryAccessCredentialDto.Map(gitHub),
                PlatformHubReferenceGitRepositoryAccessCredential platformHubReference => MapFromPlatformHubReferenceGitRepositoryAccessCredentialToPlatformHubReferenceGitRepositoryAccessCredentialDto.Map(platformHubReference),
                _ => throw new NotSupportedException($"Unsupported GitRepositoryAccessCredential type: {credential.GetType().Name}")
            };
        }
    }
}
