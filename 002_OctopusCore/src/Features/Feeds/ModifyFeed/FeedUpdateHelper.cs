/*
 * Applies an edited feed resource onto the stored feed document and saves it. UpdateFeed loads the
 * existing Feed by the resource's Id and passes both to MapResourceToModel. That method runs a
 * per-type mapper only when the resource's runtime type and the stored model's type form a
 * matching pair. Each mapper copies fields through the model's Change methods, passes stored
 * secrets to ToSensitiveStringOrExisting as the fallback, and resolves the slug through GetSlug.
 * The mutated document is then written back through DocumentStore and converted to a resource for
 * the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Features.Feeds.MessageContracts.CreateFeed;
using Octopus.Core.Model.Artifactory;
using Octopus.Core.Model.AwsElasticContainerRegistry;
using Octopus.Core.Model.Docker;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.GcsStorage;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Model.Helm;
using Octopus.Core.Model.Maven;
using Octopus.Core.Model.Npm;
using Octopus.Core.Model.Oci;
using Octopus.Core.Model.S3;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.HostServices.Mapping;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.ModifyFeed
{
    public class FeedUpdateHelper
    {
        /// <summary>
        /// Set once in the constructor and shared by every update. The store loads and saves the
        /// document, and the slug provider supplies slugs when a resource carries none.
        /// </summary>
        protected readonly IDocumentStore<Feed, string> DocumentStore;
        protected readonly ISlugProvider<Feed, string> SlugProvider;

        public FeedUpdateHelper(IDocumentStore<Feed, string> documentStore, ISlugProvider<Feed, string> slugProvider)
        {
            DocumentStore = documentStore;
            SlugProvider = slugProvider;
        }

        /// <summary>
        /// The resource's Id only selects the document to change; its other fields overwrite the
        /// stored ones. The returned resource is built from the saved model rather than echoed from
        /// the input, so values derived during mapping, such as a generated slug, appear in the
        /// response.
        /// </summary>
        public async Task<FeedResource> UpdateFeed(FeedResource updatedFeed, CancellationToken cancellationToken)
        {
            var existingFeed = await DocumentStore.GetAsync(updatedFeed.Id, cancellationToken);
            // A missing document stops the update before any mapping or write, so nothing is
            // stored.
            if (existingFeed == null)
                throw new EntityNotFoundException($"Feed with ID '{updatedFeed.Id}' was not found.");
            
            // The default branch of MapResourceToModel throws InvalidOperationException when the
            // resource and stored feed types do not pair, for example a DockerFeedResource sent
            // for a stored HelmFeed. That exception is reported here as a DomainException, and the
            // Update call below is skipped.
            try
            {
                await MapResourceToModel(updatedFeed, existingFeed, cancellationToken);
            }
            catch (InvalidOperationException)
            {
                throw new DomainException($"Attempted to change the FeedType of feed {existingFeed.Name} from {existingFeed.FeedType} to {updatedFeed.FeedType}. " +
                                          $"One created a feed cannot change its type - please delete the feed and recreate it as the newly requested type.");
            }

            // Runs only after mapping completes. existingFeed is the same instance the mappers
            // changed in place, so saving it persists every Change call made above.
            await DocumentStore.Update(existingFeed, cancellationToken);
            return existingFeed.ToFeedResource();
        }

        /// <summary>
        /// Each case tests the resource type and, through its when guard, the stored model type. A
        /// resource whose model counterpart differs fails every guard and falls through to default,
        /// and no mapper runs in that case.
        /// </summary>
        async Task MapResourceToModel(FeedResource source, Feed target, CancellationToken cancellationToken)
        {
            switch (source)
            {
                case AwsElasticContainerRegistryFeedResource ecrFeedSource when target is AwsElasticContainerRegistryFeed ecrFeedTarget:
                    await MapAwsElasticContainerRegistryFeed(ecrFeedSource, ecrFeedTarget, cancellationToken);
                    break;
                case BuiltInFeedResource builtInFeedSource when target is Octopus.Core.Model.Feeds.BuiltInFeed builtInFeedTarget:
                    await MapBuiltInFeed(builtInFeedSource, builtInFeedTarget, cancellationToken);
                    break;
                case AzureContainerRegistryFeedResource acrFeedSource when target is AzureContainerRegistryFeed acrFeedTarget:
                    await MapAzureContainerRegistryFeed(acrFeedSource, acrFeedTarget, cancellationToken);
                    break;
                case GoogleContainerRegistryFeedResource gcrFeedSource when target is GoogleContainerRegistryFeed gcrFeedTarget:
                    await MapGoogleContainerRegistryFeed(gcrFeedSource, gcrFeedTarget, cancellationToken);
                    break;
                case DockerFeedResource dockerFeedSource when target is DockerFeed dockerFeedTarget:
                    await MapDockerFeed(dockerFeedSource, dockerFeedTarget, cancellationToken);
                    break;
                case GitHubFeedResource gitHubFeedSource when target is GitHubFeed gitHubFeedTarget:
                    await MapGitHubFeed(gitHubFeedSource, gitHubFeedTarget, cancellationToken);
                    break;
                case HelmFeedResource helmFeedSource when target is HelmFeed helmFeedTarget:
                    await MapHelmFeed(helmFeedSource, helmFeedTarget, cancellationToken);
                    break;
                case OciRegistryFeedResource ociFeedSource when target is OciRegistryFeed ociFeedTarget:
                    await MapOciRegistryFeed(ociFeedSource, ociFeedTarget, cancellationToken);
                    break;
                case MavenFeedResource mavenFeedSource when target is MavenFeed mavenFeedTarget:
                    await MapMavenFeed(mavenFeedSource, mavenFeedTarget, cancellationToken);
                    break;
                case S3FeedResource s3FeedSource when target is S3Feed s3FeedTarget:
                    await MapS3Feed(s3FeedSource, s3FeedTarget, cancellationToken);
                    break;
                case GcsStorageFeedResource gcsFeedSource when target is GcsStorageFeed gcsFeedTarget:
                    await MapGcsStorageFeed(gcsFeedSource, gcsFeedTarget, cancellationToken);
                    break;
                case OctopusProjectFeedResource octopusFeedSource when target is OctopusProjectFeed octopusFeedTarget:
                    await MapOctopusProjectFeed(octopusFeedSource, octopusFeedTarget, cancellationToken);
                    break;
                case ArtifactoryGenericFeedResource artifactoryFeedSource when target is ArtifactoryGenericFeed artifactoryFeedTarget:
                    await MapArtifactoryGenericFeed(artifactoryFeedSource, artifactoryFeedTarget, cancellationToken);
                    break;
                case NpmFeedResource npmFeedSource when target is NpmFeed npmFeedTarget:
                    await MapNpmFeed(npmFeedSource, npmFeedTarget, cancellationToken);
                    break;
                // Reached both for a mismatched pair and for a resource type with no case.
                // UpdateFeed presents either one as an attempted feed type change.
                default:
                    throw new InvalidOperationException($"Cannot map ${source.GetType()} to {target.GetType()}");
            }
        }

        /// <summary>
        /// SpaceId is never changed here, so a slug generated by GetSlug is scoped to the feed's
        /// stored space.
        /// </summary>
        async Task MapArtifactoryGenericFeed(ArtifactoryGenericFeedResource source, ArtifactoryGenericFeed target, CancellationToken cancellationToken)
        {
            target.ChangeFeedUri(source.FeedUri);
            target.ChangeName(source.Name);
            target.ChangeSlug(await GetSlug(source, target, cancellationToken));
            target.ChangeLayoutRegex(source.LayoutRegex);
            target.ChangePassword(source.Password.ToSensitiveStringOrExisting(target.Password));
            target.ChangeUsername(source.Username);
            target.ChangeRepository(source.Repository);
        }
        
        /// <summary>
        /// SpaceId is set before GetSlug, so a newly generated slug is scoped to the incoming space
        /// rather than the stored one.
        /// </summary>
        async Task MapNpmFeed(NpmFeedResource source, NpmFeed target, CancellationToken cancellationToken)
        {
            target.ChangeDownloadAttempts(source.DownloadAttempts);
            target.ChangeDownloadRetryBackoff(source.DownloadRetryBackoffSeconds);
            target.ChangeFeedUri(source.FeedUri);
            target.ChangeName(source.Name);
            target.ChangePassword(source.Password.ToSensitiveStringOrExisting(target.Password));
            target.ChangeUsername(source.Username);
            target.ChangeSpaceId(source.SpaceId);
            target.ChangeSlug(await GetSlug(source, target, cancellationToken));
        }

        /// <summary>
        /// Three authentication modes are supported. The OIDC details and access key are cleared
        /// first, and then only the fields of the mode selected below are set again, so data from a
        /// previously stored mode does not remain.
        /// </summary>
        async Task MapAwsElasticContainerRegistryFeed(AwsElasticContainerRegistryFeedResource source, AwsElasticContainerRegistryFeed target, CancellationToken cancellationToken)
        {
            target.ChangeName(source.Name);
            target.ChangeRegion(source.Region);
            target.ChangeSpaceId(source.SpaceId);
            target.ChangeSlug(await GetSlug(source, target, cancellationToken));

            target.ChangeOidcDetails(null);
            target.ChangeAccessKey(null);
            target.ChangeUseMachineCredentials(source.UseMachineCredentials);

            // With machine credentials the method ends here. The OIDC details and access key have
            // already been cleared above.
            if (source.UseMachineCredentials)
                return;

            // A non-empty access key selects key pair authentication. The secret key falls back to
            // the stored one through ToSensitiveStringOrExisting, and the access key is trimmed,
            // so " key " is stored as "key".
            if (!string.IsNullOrEmpty(source.AccessKey))
            {
                target.ChangeSecretKey(source.SecretKey.ToSensitiveStringOrExisting(target.SecretKey));
                target.ChangeAccessKey(source.AccessKey.Trim());
            }
            else
            {
                target.ChangeSecretKey(null);
                target.ChangeOidcDetails(new EcrOidcFeedAuthentication()
                    {
                        SessionDuration = source.OidcAuthentication?.SessionDuration,
                        Audience = source.OidcAuthentication?.Audience,
                        RoleArn = source.OidcAuthentication?.RoleArn ?? string.Empty,
                        SubjectKeys = source.OidcAuthentication?.SubjectKeys ?? []
                    }
                );
            }
        }

        /// <summary>
        /// Only the retention and sync settings are changed, together with the name, space and
        /// slug. The built-in feed has no URI or credentials to map.
        /// </summary>
        async Task MapBuiltInFeed(BuiltInFeedResource source, Octopus.Core.Model.Feeds.BuiltInFeed target, CancellationToken cancellationToken)
        {
            target.ChangeDeleteUnreleasedPackagesAfterDays(source.DeleteUnreleasedPackagesAfterDays);
            target.ChangeDeletePackagesAssociatedWithReleases(source.DeletePackagesAssociatedWithReleases);
            target.ChangeIsBuiltInRepoSyncEnabled(source.IsBuiltInRepoSyncEnabled);
            target.ChangeName(source.Name);
            target.ChangeSpaceId(source.SpaceId);
            target.ChangeSlug(await GetSlug(source, target, cancellationToken));
        }

        /// <summary>
        /// Slug resolution follows ChangeSpaceId, so a new slug uses the incoming space. The
        /// authentication fields are reset first, and the branch below then chooses the mode.
        /// </summary>
        async Task MapAzureContainerRegistryFeed(AzureContainerRegistryFeedResource source, AzureContainerRegistryFeed target, CancellationToken cancellationToken)
        {
            target.ChangeDownloadAttempts(source.DownloadAttempts);
            target.ChangeDownloadRetryBackoffSeconds(source.DownloadRetryBackoffSeconds);
            target.ChangeApiVersion(source.ApiVersion);
            target.ChangeFeedUri(source.FeedUri);
            target.ChangeFeedType(source.FeedType);
            target.ChangeName(source.Name);
            target.ChangeRegistryPath(source.RegistryPath);
            target.ChangeSpaceId(source.SpaceId);
            target.ChangeSlug(await GetSlug(source, target, cancellationToken));
            
            target.ChangeOidcDetails(source.OidcAuthentication);
            target.ChangeUsername(string.Empty);
            target.ChangeOidcDetails(null);
            
            // A non-empty username selects username and password authentication, and the password
            // falls back to the stored value. Because IsNullOrEmpty is the test, a username made
            // only of spaces counts as present and is stored as empty after Trim.
            if (!string.IsNullOrEmpty(source.Username))
            {
                target.ChangePassword(source.Password.ToSensitiveStringOrExisting(target.Password));
                target.ChangeUsername(source.Username.Trim());
            }
            else
            {
                target.ChangePassword(null);
                target.ChangeOidcDetails(new AcrOidcFeedAuthentication()
                {
                    Audience = source.OidcAuthentication?.Audience,
                    TenantId = source.OidcAuthentication?.TenantId ?? string.Empty,
                    ClientId = source.OidcAuthentication?.ClientId ?? string.Empty,
                    SubjectKeys = source.OidcAuthentication?.SubjectKeys ?? []
                });
            }
        }
        
        /// <summary>
        /// Username, password and OIDC details are all set more than once. The branch at the end
        /// decides which values remain on the model.
        /// </summary>
        async Task MapGoogleContainerRegistryFeed(GoogleContainerRegistryFeedResource source, GoogleContainerRegistryFeed target, CancellationToken cancellationToken)
        {
            target.ChangeDownloadAttempts(source.DownloadAttempts);
            target.ChangeDownloadRetryBackoffSeconds(source.DownloadRetryBackoffSeconds);
            target.ChangeApiVersion(source.ApiVersion);
            target.ChangeFeedUri(source.FeedUri);
            target.ChangeFeedType(source.FeedType);
            target.ChangeName(source.Name);
            target.ChangePassword(source.Password.ToSensitiveStringOrExisting(target.Password));
            target.ChangeRegistryPath(source.RegistryPath);
            target.ChangeUsername(source.Username);
            target.ChangeSpaceId(source.SpaceId);
            target.ChangeSlug(await GetSlug(source, target, cancellationToken));
            
            target.ChangeOidcDetails(source.OidcAuthentication);
            target.ChangeUsername(string.Empty);
            target.ChangeOidcDetails(null);
            
            // A password, as on create, or a non-empty username selects username and password
            // authentication. Otherwise OIDC is selected, and the stored password is cleared.
            if (source.Password is { HasValue: true } || !string.IsNullOrEmpty(source.Username))
            {
                target.ChangePassword(source.Password.ToSensitiveStringOrExisting(target.Password));
                // Username can be null on this path when only a password was sent, so it is stored
                // as an empty string.
                target.ChangeUsername(source.Username?.Trim() ?? string.Empty);
            }
            else
            {
                target.ChangePassword(null);
                // Only Audience and SubjectKeys are carried over, and both are null-safe when the
                // resource has no OIDC block.
                target.ChangeOidcDetails(new GoogleOidcFeedAuthentication()
                {
                    Audience = source.OidcAuthentication?.Audience,
                    SubjectKeys = source.OidcAuthentication?.SubjectKeys ?? []
                });
            }
        }

        /// <summary>
        /// A direct field copy with no authentication mode switch. The password falls back to the
        /// stored value, and the username is copied untrimmed.
        /// </summary>
        async Task MapDockerFeed(DockerFeedResource source, DockerFeed target, CancellationToken cancellationToken)
        {
            target.ChangeDownloadAttempts(source.DownloadAttempts);
            target.ChangeDownloadRetryBackoffSeconds(source.DownloadRetryBackoffSeconds);
            target.ChangeApiVersion(source.ApiVersion);
            target.ChangeFeedUri(source.FeedUri);
            target.ChangeFeedType(source.FeedType);
            target.ChangeName(source.Name);
            target.ChangePassword(source.Password.ToSensitiveStringOrExisting(target.Password));
            target.ChangeRegistryPath(source.RegistryPath);
            target.ChangeUsername(source.Username);
            target.ChangeSpaceId(source.SpaceId);
            target.ChangeSlug(await GetSlug(source, target, cancellationToken));
        }

        /// <summary>
        /// The same copy pattern as Maven and Npm. SpaceId is set before the slug is resolved.
        /// </summary>
        async Task MapGitHubFeed(GitHubFeedResource source, GitHubFeed target, CancellationToken cancellationToken)
        {
            target.ChangeDownloadAttempts(source.DownloadAttempts);
            target.ChangeDownloadRetryBackoff(source.DownloadRetryBackoffSeconds);
            target.ChangeFeedUri(source.FeedUri);
            target.ChangeName(source.Name);
            target.ChangePassword(source.Password.ToSensitiveStringOrExisting(target.Password));
            target.ChangeUsername(source.Username);
            target.ChangeSpaceId(source.SpaceId);
            target.ChangeSlug(await GetSlug(source, target, cancellationToken));
        }

        /// <summary>
        /// FeedUri is changed after slug resolution. GetSlug reads only the SpaceId and the feed
        /// itself, so this order does not affect the slug.
        /// </summary>
        async Task MapHelmFeed(HelmFeedResource source, HelmFeed target, CancellationToken cancellationToken)
        {
            target.ChangeName(source.Name);
            target.ChangePassword(source.Password.ToSensitiveStringOrExisting(target.Password));
            target.ChangeUsername(source.Username);
            target.ChangeSpaceId(source.SpaceId);
            target.ChangeSlug(await GetSlug(source, target, cancellationToken));
            target.ChangeFeedUri(source.FeedUri);
        }

        /// <summary>
        /// This mapper changes only the URI, name, credentials, space and slug. It has no download
        /// retry settings.
        /// </summary>
        async Task MapOciRegistryFeed(OciRegistryFeedResource source, OciRegistryFeed target, CancellationToken cancellationToken)
        {
            target.ChangeFeedUri(source.FeedUri);
            target.ChangeName(source.Name);
            target.ChangePassword(source.Password.ToSensitiveStringOrExisting(target.Password));
            target.ChangeUsername(source.Username);
            target.ChangeSpaceId(source.SpaceId);
            target.ChangeSlug(await GetSlug(source, target, cancellationToken));
        }

        /// <summary>
        /// Retry settings are copied as given, and the password falls back to the stored value.
        /// </summary>
        async Task MapMavenFeed(MavenFeedResource source, MavenFeed target, CancellationToken cancellationToken)
        {
            target.ChangeDownloadAttempts(source.DownloadAttempts);
            target.ChangeDownloadRetryBackoff(source.DownloadRetryBackoffSeconds);
            target.ChangeFeedUri(source.FeedUri);
            target.ChangeName(source.Name);
            target.ChangePassword(source.Password.ToSensitiveStringOrExisting(target.Password));
            target.ChangeUsername(source.Username);
            target.ChangeSpaceId(source.SpaceId);
            target.ChangeSlug(await GetSlug(source, target, cancellationToken));
        }

        /// <summary>
        /// The machine credentials flag, access key and secret key are passed in a single
        /// ChangeCredentials call. The stored secret key is the fallback when the resource sends no
        /// new one.
        /// </summary>
        async Task MapS3Feed(S3FeedResource source, S3Feed target, CancellationToken cancellationToken)
        {
            target.ChangeName(source.Name);
            target.ChangeSpaceId(source.SpaceId);
            target.ChangeSlug(await GetSlug(source, target, cancellationToken));
            target.ChangeCredentials(source.UseMachineCredentials, source.AccessKey, source.SecretKey.ToSensitiveStringOrExisting(target.SecretKey));
            target.ChangeRegion(source.Region);
        }

        /// <summary>
        /// Unlike the container registry mappers, this one passes the resource's OidcAuthentication
        /// to the model as-is instead of building a new object. The service account key falls back
        /// to the stored value.
        /// </summary>
        async Task MapGcsStorageFeed(GcsStorageFeedResource source, GcsStorageFeed target, CancellationToken cancellationToken)
        {
            target.ChangeName(source.Name);
            target.ChangeSpaceId(source.SpaceId);
            target.ChangeSlug(await GetSlug(source, target, cancellationToken));
            target.ChangeCredentials(source.UseServiceAccountKey, source.ServiceAccountJsonKey.ToSensitiveStringOrExisting(target.ServiceAccountJsonKey));
            target.ChangeProject(source.Project);
            target.ChangeOidcDetails(source.OidcAuthentication);
            target.ChangeDownloadAttempts(source.DownloadAttempts);
            target.ChangeDownloadRetryBackoff(source.DownloadRetryBackoffSeconds);
        }

        /// <summary>
        /// Only the name, space and slug are mapped for this feed type.
        /// </summary>
        async Task MapOctopusProjectFeed(OctopusProjectFeedResource source, OctopusProjectFeed target, CancellationToken cancellationToken)
        {
            target.ChangeName(source.Name);
            target.ChangeSpaceId(source.SpaceId);
            target.ChangeSlug(await GetSlug(source, target, cancellationToken));
        }

        /// <summary>
        /// A slug sent in the resource is used as given, and only a null slug asks the provider.
        /// The provider is scoped with target.SpaceId as it stands at call time, so a mapper that
        /// sets SpaceId first gets a slug unique within the new space.
        /// </summary>
        async Task<string> GetSlug(FeedResource source, Feed target, CancellationToken cancellationToken) =>
            source.Slug ?? await SlugProvider.GetExistingOrNewSlug(target, SlugScoping.ForSpace<Feed>(target.SpaceId), cancellationToken);
    }
}
