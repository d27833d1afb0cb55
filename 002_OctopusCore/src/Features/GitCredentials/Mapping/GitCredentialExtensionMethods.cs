/*
 * Maps the two stored git credential models, space-scoped and platform hub, to the same
 * GitCredentialResource API shape. Both overloads share MapDetails, which turns username/password
 * details into their outbound form and throws NotSupportedException for any other detail type. The
 * space overload copies the stored allow list and HTTPS flag and adds Self and Usage links built
 * from the space's route templates. The platform hub overload fills those fields with fixed
 * disabled or empty values and returns no links.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.PlatformHub;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.GitCredentials.Mapping
{
    public static class GitCredentialExtensionMethods
    {
        public static GitCredentialResource ToGitCredentialResource(this GitCredential source)
        {
            // Route templates are resolved for the credential's own space, so the Self and Usage
            // links both point under that space.
            var routes = Route.Api.ForSpace(source.SpaceId).GitCredentials;
            var metadata = source.GetMetadata();

            return new GitCredentialResource
            {
                Id = source.Id.ToGitCredentialId(),
                SpaceId = source.SpaceId,
                Name = source.Name,
                Description = source.Description,
                Details = MapDetails(source.Details),
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
                UrlAllowListSettings = new GitCredentialAllowListSettingsResource
                {
                    Enabled = source.UrlAllowListSettings.Enabled,
                    UrlAllowList = source.UrlAllowListSettings.UrlAllowList
                },
                EnforceHttps = source.EnforceHttps,
                Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Get, new { id = source.Id }))
                    .Add("Usage", UrlTemplate.Resolve(routes.Usage, new { id = source.Id }))
            };
        }

        public static GitCredentialResource ToGitCredentialResource(this PlatformHubGitCredential source)
        {
            var metadata = source.GetMetadata();

            return new GitCredentialResource
            {
                Id = source.Id.ToGitCredentialId(),
                SpaceId = "system".ToSpaceId(),
                Name = source.Name,
                Description = source.Description,
                Details = MapDetails(source.Details),
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
                UrlAllowListSettings = new GitCredentialAllowListSettingsResource
                {
                    Enabled = false,
                    UrlAllowList = Array.Empty<string>()
                },
                EnforceHttps = false,
                Links = new LinkCollection()
            };
        }

        private static GitCredentialDetailsResource MapDetails(GitCredentialDetails details)
        {
            switch (details)
            {
                case UsernamePasswordGitCredentialDetails source:
                    return new UsernamePasswordGitCredentialDetailsResource
                    {
                        Username = source.Username,
                        Password = SensitiveValue.ForOutbound(source.Password.Value)
                    };
                default:
                    // Only username/password details have a mapping, so any other subtype fails
                    // here whichever overload is called.
                    throw new NotSupportedException($"Can not map {details.GetType()} to {nameof(GitCredentialResource)}.{nameof(GitCredentialResource.Details)}. No mapping is defined.");
            }
        }
    }
}
