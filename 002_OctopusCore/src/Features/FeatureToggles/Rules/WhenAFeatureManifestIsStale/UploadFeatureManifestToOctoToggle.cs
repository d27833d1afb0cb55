/*
 * Publishes a project's feature toggles to OctoToggle when a stale-manifest event arrives. Handle
 * passes the event's space and project ids to Upload. Upload returns early unless both feature
 * toggles are enabled. It then picks the newest unexpired publishing signing key and registers
 * that key once if it has no registration id yet. Next it loads the project, gives it a client
 * identifier signing key if it lacks one, and builds a v3 manifest from the project's toggles. The
 * manifest is posted with retries. The key initialization has to come before
 * BuildV3ManifestPayload, which throws when the project has no primary key.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.FeatureToggles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Signing;
using Octopus.Core.Model.Signing.MessageContracts;
using Octopus.Core.Persistence;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using CalvaDor.MessageContracts.Features.FeatureToggles.Events;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Features.Licensing;
using Polly;
using Serilog;
using FeatureTogglePublishingFeatureToggle = Octopus.Core.Model.Toggles.FeatureTogglePublishingFeatureToggle;

namespace Octopus.Core.Features.FeatureToggles.Rules.WhenAFeatureManifestIsStale
{
    [Endpoint("MessageBusEndpoint")]
    public class UploadFeatureManifestToOctoToggle : IEventuallyHandleEvent<FeatureToggleManifestStaleEvent>
    {
        /// <summary>
        /// Builds the tenant tag groups that BuildV3ManifestPayload places in the manifest,
        /// computed from the same toggle list.
        /// </summary>
        private IOctoToggleTenantTagGroupsCreator tenantTagGroupsCreator;
        /// <summary>
        /// Upload does nothing unless both this toggle and publishingFeatureToggle are enabled.
        /// </summary>
        private readonly FeatureTogglesFeatureToggle featureToggle;
        private readonly FeatureTogglePublishingFeatureToggle publishingFeatureToggle;
        private readonly IDocumentStore<Project, string> projectDocumentStore;
        private readonly IReadOnlyDocumentStore<FeatureToggle, FeatureToggleId> featureDocumentStore;
        /// <summary>
        /// Upload reads the newest unexpired key from this store, and TryRegisterWithOctoToggle
        /// writes the key back here once it has a registration id.
        /// </summary>
        private readonly IDocumentStore<FeatureTogglePublishingSigningKey, RegisteredSigningKeyId> signingKeyDocumentStore;
        private readonly IInstallationIdProvider installationIdProvider;
        private readonly IOctoToggleHttpClientFactory octoToggleHttpClientFactory;
        private readonly ICachedLicenseChecker cachedLicenseChecker;
        private readonly ILogger logger;

        public UploadFeatureManifestToOctoToggle(FeatureTogglesFeatureToggle featureToggle, 
                                                FeatureTogglePublishingFeatureToggle publishingFeatureToggle,
                                                IDocumentStore<Project, string> projectDocumentStore, 
                                                IReadOnlyDocumentStore<FeatureToggle, FeatureToggleId> featureDocumentStore,
                                                IDocumentStore<FeatureTogglePublishingSigningKey, RegisteredSigningKeyId> signingKeyDocumentStore,
                                                IInstallationIdProvider installationIdProvider, 
                                                IOctoToggleHttpClientFactory octoToggleHttpClientFactory,
                                                ICachedLicenseChecker cachedLicenseChecker,
                                                IOctoToggleTenantTagGroupsCreator tenantTagGroupsCreator,
                                                ILogger logger)
        {
            this.tenantTagGroupsCreator = tenantTagGroupsCreator;
            this.featureToggle = featureToggle;
            this.publishingFeatureToggle = publishingFeatureToggle;
            this.projectDocumentStore = projectDocumentStore;
            this.featureDocumentStore = featureDocumentStore;
            this.signingKeyDocumentStore = signingKeyDocumentStore;
            this.installationIdProvider = installationIdProvider;
            this.octoToggleHttpClientFactory = octoToggleHttpClientFactory;
            this.cachedLicenseChecker = cachedLicenseChecker;
            this.logger = logger;
        }

        public async Task Handle(FeatureToggleManifestStaleEvent e, CancellationToken cancellationToken)
        {
            await Upload(e.SpaceId, e.ProjectId, cancellationToken);
        }

        /// <summary>
        /// Returns quietly when a toggle is off, no key exists, registration fails or the project
        /// is missing. It throws only when the payload cannot be built or when every upload retry
        /// has failed.
        /// </summary>
        public async Task Upload(SpaceId spaceId, ProjectId projectId, CancellationToken cancellationToken)
        {
            if (!featureToggle.IsEnabled || !publishingFeatureToggle.IsEnabled)
            {
                return;
            }
            
            // Only keys with no Expired value count, and the one with the latest Created wins.
            // Given two unexpired keys, the later-created one is used even if the older one is
            // already registered.
            var signingKey = await signingKeyDocumentStore.Query()
                .Where(x => x.Expired == null)
                .OrderByDescending(x => x.Created)
                .FirstOrDefaultAsync(cancellationToken);

            if (signingKey == null)
            {
                logger.Error("No feature toggle signing key was found. Could not publish feature toggles.");
                return;
            }

            // A null RegistrationId means the key has not been registered. A successful
            // registration stores the id and saves the key, so later uploads skip this step.
            if (signingKey.RegistrationId == null)
            {
                logger.Information("Performing one-time registration of this CalvaDor instance's FeatureTogglePublishingSigningKey with OctoToggle with Id {FeatureTogglePublishingSigningKeyId}.", signingKey.Id.Value);
                
                if (!await TryRegisterWithOctoToggle(signingKey, cancellationToken))
                {
                    logger.Error("One-time registration with OctoToggle failed, abandoning publishing feature toggles.");
                    return;
                }
            }
            
            // A project that no longer exists ends the upload without a log entry.
            var project = await projectDocumentStore.GetOrNullAsync(projectId.Value, cancellationToken);
            if (project == null)
            {
                return;
            }
            
            // Saving the project here means the key is created once rather than on every upload.
            // Without this step BuildV3ManifestPayload would throw InvalidOperationException.
            if (project.PrimaryFeatureToggleClientIdentifierSigningKey == null)
            {
                logger.Information("Project {ProjectId} does not have a primary feature toggle client identifier signing key. Initializing.", project.Id);
                project.InitializeFeatureToggleClientIdentifierSigningKey();
                await projectDocumentStore.Update(project, cancellationToken);
            }
 
            // Both the space and the project must match, so toggles from another space that share
            // the project id are left out.
            var featureToggles = await featureDocumentStore.Query()
                .Where(x => x.SpaceId == spaceId && x.ProjectId == projectId)
                .ToListAsync(cancellationToken);
            
            // Each entry pairs a version label with its content. The label only appears in the
            // retry warning, and right now there is one "v3" entry.
            var payloads = new[]
            {
                ("v3", await BuildV3ManifestPayload(project, featureToggles, cancellationToken))
            };

            // Unlike the registration call, this client is created from the signing key. It is
            // disposed when Upload returns, after all payloads have been posted.
            using var client = octoToggleHttpClientFactory.Create(signingKey);
            var installationId = installationIdProvider.GetInstallationId();
            foreach (var payload in payloads)
            {
                // WaitAndRetryAsync(4, ...) allows up to five attempts: the first try plus four
                // retries with exponential backoff. EnsureSuccessStatusCode turns any non-success
                // response into an exception, so error statuses are retried like network failures.
                // When the last attempt fails, the exception propagates out of Upload and Handle.
                await Policy
                    .Handle<Exception>()
                    .WaitAndRetryAsync(4, RetryPolicyHelpers.DefaultExponentialBackoffDelay, (ex, a, attempt, _) => logger.Warning(ex, "Failed attempt {AttemptNumber} to upload {Version} feature toggles to OctoToggle.", attempt, payload.Item1))
                    .ExecuteAsync(async ct => (await client.PostAsync($"api/installation/{installationId}/project/{projectId.Value}/publish", payload.Item2, ct)).EnsureSuccessStatusCode(), cancellationToken);
            }
        }

        /// <summary>
        /// Converts each toggle and each of its environments into V3 types. Tenant and tag
        /// references are reduced to their id strings, and segments become key/value pairs. The
        /// result is serialized into a single-part multipart form.
        /// </summary>
        async Task<MultipartFormDataContent> BuildV3ManifestPayload(Project project, List<FeatureToggle> featureToggles, CancellationToken cancellationToken)
        {
            if (project.PrimaryFeatureToggleClientIdentifierSigningKey == null)
            {
                throw new InvalidOperationException("Project does not have a primary feature toggle client identifier signing key initialized.");
            }

            // This runs before the manifest is constructed because the groups are passed into its
            // constructor.
            var tenantTagGroups = await tenantTagGroupsCreator.CreateTenantTagGroups(featureToggles, cancellationToken);
            
            var v3ManifestBuilder = new OctoToggleFeatureManifestV3(
                new SigningKey(
                    project.PrimaryFeatureToggleClientIdentifierSigningKey.PublicKey.Value,
                    project.PrimaryFeatureToggleClientIdentifierSigningKey.Id.Value,
                    project.PrimaryFeatureToggleClientIdentifierSigningKey.GetAlgorithm()
                ),
                project.Id,
                featureToggles.Select(x => new OctoToggleFeatureToggleV3(
                                          x.Id.Value,
                                          x.SpaceId.Value,
                                          x.ProjectId.Value,
                                          x.Name,
                                          x.Slug,
                                          x.DefaultIsEnabled,
                                          x.Environments.Select(t => new OctoToggleFeatureToggleEnvironmentV3(
                                                                    t.FeatureToggleId.Value,
                                                                    t.DeploymentEnvironmentId.Value,
                                                                    t.IsEnabled,
                                                                    t.RolloutPercentage,
                                                                    t.MinimumVersion)
                                                                {
                                        Tenants = t.Tenants.Select(tenant => tenant.TenantId.Value).ToArray(), 
                                        ExcludedTenants = t.ExcludedTenants.Select(tenant => tenant.TenantId.Value).ToArray(),
                                        Segments = t.Segments.Select(segment => new KeyValuePair<string, string>(segment.Key, segment.Value)).ToArray(),
                                        TenantTags = t.TenantTags.Select(tag => tag.TagCanonicalId.Value).ToArray(),
                                        ExcludedTenantTags = t.ExcludedTenantTags.Select(tag => tag.TagCanonicalId.Value).ToArray()
                                    })
                                    .ToArray()
                              )
                          )
                          .ToArray(),
                new OctoToggleGroupsV3(tenantTagGroups));

            // The expiring key is assigned only when the project has one. Otherwise the manifest
            // carries just the primary key.
            if (project.ExpiringFeatureToggleClientIdentifierSigningKey != null)
            {
                v3ManifestBuilder.ExpiringSigningKey = new SigningKey(
                    project.ExpiringFeatureToggleClientIdentifierSigningKey.PublicKey.Value,
                    project.ExpiringFeatureToggleClientIdentifierSigningKey.Id.Value,
                    project.ExpiringFeatureToggleClientIdentifierSigningKey.GetAlgorithm());
            }

            // No options are passed, so System.Text.Json's defaults apply and properties keep
            // their declared names rather than being camel-cased.
            var v3ManifestJson = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(v3ManifestBuilder);
            
            // The manifest goes out as a single form part named "file" with the file name
            // "file.json".
            return new MultipartFormDataContent
            {
                { new ByteArrayContent(v3ManifestJson), "file", "file.json" }
            };
        }

        /// <summary>
        /// Returns false when the license serial number hash is missing or the server responds with
        /// a non-success status. On success it records the returned registration id on the key and
        /// saves it. This call is made once, with no retry policy, so a thrown network exception
        /// propagates instead of producing false.
        /// </summary>
        private async Task<bool> TryRegisterWithOctoToggle(FeatureTogglePublishingSigningKey signingKey,
            CancellationToken cancellationToken)
        {
            var serialNumberHash = cachedLicenseChecker
                .CheckCurrentLicense()
                .GetSerialNumberHash();

            // A false result here makes Upload log the failure and abandon publishing.
            if (serialNumberHash == null)
            {
                logger.Error("Failed to retrieve the CalvaDor license serial number hash when attempting to register with OctoToggle. Abandoning registration attempt.");
                return false;
            }
            
            var requestBody = new OctoToggleRegistrationRequest(
                serialNumberHash,
                signingKey.PublicKey.Value, 
                signingKey.Id.Value,
                signingKey.GetAlgorithm());
            
            // This request is sent through a client created without authorization, whereas the
            // publish request uses a client built from the signing key.
            using var client = octoToggleHttpClientFactory.CreateWithoutAuthorization();
            
            var installationId = installationIdProvider.GetInstallationId();
            var response = await client.PostAsync(
                $"api/installation/{installationId}/register", 
                JsonContent.Create(requestBody), 
                cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                logger.Error("Registration with OctoToggle failed with {StatusCode}:{ReasonPhrase}",
                    response.StatusCode, response.ReasonPhrase);
                return false;
            }

            var registrationResponse = await response.Content
                .ReadFromJsonAsync<OctoToggleRegistrationResponse>(cancellationToken);
            
            // The registration id is recorded and then persisted. Only after the save does a later
            // Upload treat this key as registered.
            signingKey.RecordRegistration(registrationResponse.RegistrationId);

            await signingKeyDocumentStore.Update(signingKey, cancellationToken);

            return true;
        }
        
        /// <summary>
        /// JsonContent.Create uses System.Text.Json's web defaults, so these properties are sent
        /// camel-cased and PublicKey is written as a base64 string.
        /// </summary>
        private record OctoToggleRegistrationRequest(
            string LicenseSerialHash,
            byte[] PublicKey,
            string KeyId,
            string Alg
        );
        
        /// <summary>
        /// ReadFromJsonAsync also uses the web defaults, so the response's property name is matched
        /// case-insensitively against RegistrationId.
        /// </summary>
        private record OctoToggleRegistrationResponse(
            string RegistrationId
        );
    }
}
