/*
 * Maps an AWS Elastic Container Registry feed to its resource, carrying the region, access keys,
 * machine-credential flag and any OIDC role settings, then adds the shared feed links.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Model.AwsElasticContainerRegistry;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.HostServices.Mapping;

namespace Octopus.Core.Features.Feeds.Mapping
{
    internal static class AwsElasticContainerRegistryFeedExtensionMethods
    {
        public static AwsElasticContainerRegistryFeedResource ToAwsElasticContainerRegistryFeedResource(this AwsElasticContainerRegistryFeed source)
        {
            var metadata = source.GetMetadata();
            // Read once so the null check and the property reads below use the same details
            // object; when it is null the resource gets no OIDC authentication.
            var oidcDetails = source.OidcDetails;

            // SecretKey and AccessKey stay null when absent because of the null-conditional calls,
            // and a present AccessKey is trimmed, so "  key " becomes "key". The role ARN goes
            // through the EcrOidcFeedAuthentication constructor, while session duration, audience
            // and subject keys are set as properties.
            var target = new AwsElasticContainerRegistryFeedResource
            {
                // Resource
                Id = source.Id,

                // FeedResource

                // BuiltInFeedResource
                Name = source.Name,
                PackageAcquisitionLocationOptions = source.PackageAcquisitionLocationOptions.ToPackageAcquisitionLocationResources(),
                Slug = source.Slug,
                SpaceId = source.SpaceId,

                // AwsElasticContainerRegistryFeedResource
                Region = source.Region,
                SecretKey = source.SecretKey?.ToSensitiveValue(),
                AccessKey = source.AccessKey?.Trim(),
                UseMachineCredentials = source.UseMachineCredentials,
                OidcAuthentication = oidcDetails != null
                    ? new MessageContracts.ModifyFeed.EcrOidcFeedAuthentication(oidcDetails.RoleArn)
                    {
                        SessionDuration = oidcDetails.SessionDuration,
                        Audience = oidcDetails.Audience,
                        SubjectKeys = oidcDetails.SubjectKeys
                    }
                    : null,
                
                // Document Metadata
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
            };

            // MapLinks overwrites target.Links with the standard set built from the feed's Id and
            // SpaceId.
            FeedLinksMapper.MapLinks(source, target);

            return target;
        }
    }
}
