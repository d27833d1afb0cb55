/*
 * Maps Docker-style feeds to one of three resource types: a plain Docker registry, Azure Container
 * Registry or Google Container Registry. FeedExtensionMethods picks the method from the feed's
 * FeedType. Each method copies the same download, connection and credential fields, and the Azure
 * and Google methods add OIDC settings only when the feed object is of the matching concrete type.
 * Every method ends by attaching the standard feed links.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Model.Docker;
using Octopus.Core.Packages;
using DockerFeedResource = Octopus.Core.Resources.DockerFeedResource;
using GoogleContainerRegistryFeedResource = Octopus.Core.Resources.GoogleContainerRegistryFeedResource;
using CalvaDor.Extensibility.HostServices.Mapping;
using AzureContainerRegistryFeedResource = Octopus.Core.Resources.AzureContainerRegistryFeedResource;
using MessageContractsAcrOidcFeedAuthentication = Octopus.Core.Features.Feeds.MessageContracts.CreateFeed.AcrOidcFeedAuthentication;
using MessageContractsGoogleOidcFeedAuthentication = Octopus.Core.Features.Feeds.MessageContracts.CreateFeed.GoogleOidcFeedAuthentication;

namespace Octopus.Core.Features.Feeds.Mapping
{
    /// <summary>
    /// Provides extension methods to support the mapping of <see cref="DockerFeed"/>
    /// to and from the corresponding resource.
    /// </summary>
    /// <seealso cref="CalvaDor.MessageContracts.Features.Feeds.FeedResource"/>
    internal static class DockerFeedExtensionMethods
    {
        /// <summary>
        /// Used for any DockerFeed whose FeedType is neither AzureContainerRegistry nor
        /// GoogleContainerRegistry; it carries no OIDC settings.
        /// </summary>
        public static DockerFeedResource ToDockerFeedResource(this DockerFeed source)
        {
            var metadata = source.GetMetadata();
            
            // DownloadAttempts and DownloadRetryBackoffSeconds are copied as stored, with no
            // defaulting here; a null or empty FeedUri becomes an empty string, while RegistryPath
            // and Username pass through unchanged.
            var target = new DockerFeedResource
            {
                // Resource
                Id = source.Id,

                // FeedResource
                DownloadAttempts = source.DownloadAttempts,
                DownloadRetryBackoffSeconds = source.DownloadRetryBackoffSeconds,
              
                // DockerFeedResource
                ApiVersion = source.ApiVersion,
                FeedUri = string.IsNullOrEmpty(source.FeedUri) ? string.Empty : source.FeedUri,

                // BuiltInFeedResource
                Name = source.Name,
                PackageAcquisitionLocationOptions = source.PackageAcquisitionLocationOptions.ToPackageAcquisitionLocationResources(),
                Password = source.Password.ToSensitiveValue(),
                RegistryPath = source.RegistryPath,
                Slug = source.Slug,
                SpaceId = source.SpaceId,
                Username = source.Username,

                // Document Metadata
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn
            };

            // Runs after construction because it replaces target.Links wholesale with links built
            // from the feed's Id and SpaceId.
            FeedLinksMapper.MapLinks(source, target); 
            
            return target;
        }

        /// <summary>
        /// Takes the base DockerFeed so the dispatcher can choose it on FeedType alone; the
        /// concrete type is checked inside.
        /// </summary>
        public static AzureContainerRegistryFeedResource ToAzureContainerRegistryFeedResource(this DockerFeed source)
        {
            var metadata = source.GetMetadata();

            // The as cast yields null when the object is not an AzureContainerRegistryFeed, for
            // example a plain DockerFeed whose FeedType is AzureContainerRegistry, and the
            // resource then has no OIDC authentication.
            var oidcDetails = (source as AzureContainerRegistryFeed)?.OidcDetails;

            var target = new AzureContainerRegistryFeedResource
            {
                // Resource
                Id = source.Id,

                // FeedResource
                DownloadAttempts = source.DownloadAttempts,
                DownloadRetryBackoffSeconds = source.DownloadRetryBackoffSeconds,

                // DockerFeedResource
                ApiVersion = source.ApiVersion,
                FeedUri = string.IsNullOrEmpty(source.FeedUri) ? string.Empty : source.FeedUri,

                // BuiltInFeedResource
                Name = source.Name,
                PackageAcquisitionLocationOptions = source.PackageAcquisitionLocationOptions.ToPackageAcquisitionLocationResources(),
                Password = source.Password.ToSensitiveValue(),
                RegistryPath = source.RegistryPath,
                Slug = source.Slug,
                SpaceId = source.SpaceId,
                Username = source.Username,
                OidcAuthentication = oidcDetails != null
                    ? new MessageContractsAcrOidcFeedAuthentication
                    {
                        Audience = oidcDetails.Audience,
                        SubjectKeys = oidcDetails.SubjectKeys,
                        TenantId = oidcDetails.TenantId,
                        ClientId = oidcDetails.ClientId
                    }
                    : null,

                // Document Metadata
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn
            };

            // Same link set as the other Docker mappings; no registry-specific links are added.
            FeedLinksMapper.MapLinks(source, target); 
            
            return target;
        }

        /// <summary>
        /// Same pattern as the Azure method, with Google-specific OIDC authentication.
        /// </summary>
        public static GoogleContainerRegistryFeedResource ToGoogleContainerRegistryFeedResource(this DockerFeed source)
        {
            var metadata = source.GetMetadata();

            // Null when the object is not a GoogleContainerRegistryFeed, which leaves
            // OidcAuthentication null on the resource.
            var oidcDetails = (source as GoogleContainerRegistryFeed)?.OidcDetails;

            // Unlike the Azure mapping, the Google OIDC block carries only audience and subject
            // keys.
            var target = new GoogleContainerRegistryFeedResource
            {
                // Resource
                Id = source.Id,

                // FeedResource
                DownloadAttempts = source.DownloadAttempts,
                DownloadRetryBackoffSeconds = source.DownloadRetryBackoffSeconds,

                // DockerFeedResource
                ApiVersion = source.ApiVersion,
                FeedUri = string.IsNullOrEmpty(source.FeedUri) ? string.Empty : source.FeedUri,

                // BuiltInFeedResource
                Name = source.Name,
                PackageAcquisitionLocationOptions = source.PackageAcquisitionLocationOptions.ToPackageAcquisitionLocationResources(),
                Password = source.Password.ToSensitiveValue(),
                RegistryPath = source.RegistryPath,
                Slug = source.Slug,
                SpaceId = source.SpaceId,
                Username = source.Username,
                OidcAuthentication = oidcDetails != null
                    ? new MessageContractsGoogleOidcFeedAuthentication
                    {
                        Audience = oidcDetails.Audience,
                        SubjectKeys = oidcDetails.SubjectKeys
                    }
                    : null,

                // Document Metadata
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn
            };

            // Replaces target.Links with the standard feed links.
            FeedLinksMapper.MapLinks(source, target); 
            
            return target;
        }
    }
}
