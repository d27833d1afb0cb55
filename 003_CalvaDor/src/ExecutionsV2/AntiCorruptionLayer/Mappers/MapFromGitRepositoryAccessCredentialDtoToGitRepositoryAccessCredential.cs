/*
 * Dispatches a git repository access credential DTO to the matching per-type mapper and returns
 * the domain credential. Null input gives null, which matches the return attribute. The switch
 * covers anonymous, username-password, reference, GitHub App connection and platform hub reference
 * DTOs.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.GitCredentials;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromGitRepositoryAccessCredentialDtoToGitRepositoryAccessCredential
    {
        [return: NotNullIfNotNull(nameof(dto))]
        public static GitRepositoryAccessCredential? Map(GitRepositoryAccessCredentialDto? dto)
        {
            if (dto == null)
                return null;

            // Arms are matched by runtime type in the listed order. A DTO subtype without its own
            // arm falls to the default and throws NotSupportedException naming the type, so adding
            // a credential kind means adding an arm here.
            return dto switch
            {
                AnonymousGitRepositoryAccessCredentialDto anonymous => MapFromAnonymousGitRepositoryAccessCredentialDtoToAnonymousGitRepositoryAccessCredential.Map(anonymous),
                UsernamePasswordGitRepositoryAccessCredentialDto usernamePassword => MapFromUsernamePasswordGitRepositoryAccessCredentialDtoToUsernamePasswordGitRepositoryAccessCredential.Map(usernamePassword),
                ReferenceGitRepositoryAccessCredentialDto reference => MapFromReferenceGitRepositoryAccessCredentialDtoToReferenceGitRepositoryAccessCredential.Map(reference),
                GitHubAppConnectionGitRepositoryAccessCredentialDto gitHub => MapFromGitHubAppConnectionGitRepositoryAccessCredentialDtoToGitHubAppConnectionGitRepositoryAccessCredential.Map(gitHub),
                PlatformHubReferenceGitRepositoryAccessCredentialDto platformHubReference => MapFromPlatformHubReferenceGitRepositoryAccessCredentialDtoToPlatformHubReferenceGitRepositoryAccessCredential.Map(platformHubReference),
                _ => throw new NotSupportedException($"Unsupported GitRepositoryAccessCredentialDto type: {dto.GetType().Name}")
            };
        }
    }
}
