/*
 * Publishes a project's feature toggles to the OctoToggle service whenever a feature is created,
 * modified or deleted, or the project's client identifier signing keys are rotated. Each of the
 * four handlers funnels into Upload. Upload picks the newest unexpired publishing signing key and
 * registers it once if it has no registration id. It then makes sure the project has a primary
 * client identifier key and loads every toggle of the project. Last, it posts a v3 and then a v2
 * manifest, each with retries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using Octopus.Core.Features.Licensing;
#nullable enable
using NServiceBus;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Toggles;
using CalvaDor.MessageContracts.Features.FeatureToggles.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Extensions;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Extensibility.Authentication.HostServices;
using Polly;
using Serilog;

namespace Octopus.Core.Model.Toggles.Rules.WhenAFeatureIsCreatedOrModified
{
    /// <summary>
    /// Each event carries only space and project ids, so every handler rebuilds the whole manifest
    /// from stored state rather than applying a delta; a deleted feature is published simply by its
    /// absence from the reloaded list.
    /// </summary>
    [Endpoint("MessageBusEndpoint")]
    public class UploadFeatureManifestToOctoToggle :
        IEventuallyHandleEvent<FeatureCreatedEvent>,
        IEventuallyHandleEvent<FeatureModifiedEvent>,
        IEventuallyHandleEvent<FeatureDeletedEvent>,
        IEventuallyHandleEvent<ProjectFeatureToggleClientIdentifierSigningKeysRotatedEvent>
    {
        readonly FeatureTogglesFeatureToggle featureToggle;
        readonly FeatureTogglePublishingFeatureToggle publishingFeatureToggle;
        readonly IDocumentStore<Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<FeatureToggle, FeatureToggleId> featureDocumentStore;
        /// <summary>
        /// Read and written: Upload reads the current key, and registration writes back its
        /// registration id.
        /// </summary>
        readonly IDocumentStore<FeatureTogglePublishingSigningKey, FeatureTogglePublishingSigningKeyId> signingKeyDocumentStore;
        readonly IInstallationIdProvider installationIdProvider;
        /// <summary>
        /// Supplies two kinds of client: one built from the signing key for publishing, and one
        /// without authorization for the registration call.
        /// </summary>
        readonly IOctoToggleHttpClientFactory octoToggleHttpClientFactory;
        readonly ICachedLicenseChecker cachedLicenseChecker;
        readonly ILogger logger;

        public UploadFeatureManifestToOctoToggle(
            FeatureTogglesFeatureToggle featureToggle,
            FeatureTogglePublishingFeatureToggle publishingFeatureToggle,
            IDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<FeatureToggle, FeatureToggleId> featureDocumentStore,
            IDocumentStore<FeatureTogglePublishingSigningKey, FeatureTogglePublishingSigningKeyId> signingKeyDocumentStore,
            IInstallationIdProvider installationIdProvider,
            IOctoToggleHttpClientFactory octoToggleHttpClientFactory,
            ICachedLicenseChecker cachedLicenseChecker,
            ILogger logger)
        {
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

        public async Task Handle(FeatureCreatedEvent e, CancellationToken cancellationToken) => await Upload(e.SpaceId, e.ProjectId, cancellationToken);
        public async Task Handle(FeatureModifiedEvent e, CancellationToken cancellationToken) => await Upload(e.SpaceId, e.ProjectId, cancellationToken);
        public async Task Handle(FeatureDeletedEvent e, CancellationToken cancellationToken) => await Upload(e.SpaceId, e.ProjectId, cancellationToken);
        public async Task Handle(ProjectFeatureToggleClientIdentifierSigningKeysRotatedEvent e, CancellationToken cancellationToken) => await Upload(e.SpaceId, e.ProjectId, cancellationToken);

        /// <summary>
        /// Does nothing unless both toggles are enabled. A missing signing key, failed registration
        /// or missing project ends the call with a log entry or silently, while an upload that
        /// still fails after its retries throws to the caller.
        /// </summary>
        public async Task Upload(SpaceId spaceId, ProjectId projectId, CancellationToken cancellationToken)
        {
            if (featureToggle.IsEnabled && publishingFeatureToggle.IsEnabled)
            {
                // Several unexpired keys may exist; ordering by Created descending picks the most
                // recently created one.
                var signingKey = await signingKeyDocumentStore
                    .Query()
                    .Where(x => x.Expired == null)
                    .OrderByDescending(x => x.Created)
                    .FirstOrDefaultAsync(cancellationToken);

                if (signingKey == null)
                {
                    logger.Error("No feature toggle signing key was found. Could not publish feature toggles.");
                    return;
                }
                // RecordRegistration plus the store update in TryRegisterWithOctoToggle set
                // RegistrationId, so later calls skip this branch for the same key.
                if (signingKey.RegistrationId == null)
                {
                    logger.Information("Performing one-time registration of this CalvaDor instance's FeatureTogglePublishingSigningKey with OctoToggle with Id {FeatureTogglePublishingSigningKeyId}.", signingKey.Id.Value);
                    if (await TryRegisterWithOctoToggle(signingKey, cancellationToken) is false)
                    {
                        logger.Error("One-time registration with OctoToggle failed, abandoning publishing feature toggles.");
                        return;
                    }
                }

                // A project already removed by the time the event is handled ends the upload
                // without a log entry.
                var project = await projectDocumentStore.GetOrNullAsync(projectId.Value, cancellationToken);
                if (project == null) return;

                // This must run before the payloads are built, because BuildV3ManifestPayload
                // throws when the primary key is absent; the update persists the new key so the
                // next upload reuses it.
                if (project.PrimaryFeatureToggleClientIdentifierSigningKey == null)
                {
                    logger.Information("Project {ProjectId} does not have a primary feature toggle client identifier signing key. Initializing.", project.Id);
                    project.InitializeFeatureToggleClientIdentifierSigningKey();
                    await projectDocumentStore.Update(project, cancellationToken);
                }

                // An empty result is still published, giving manifests with an empty toggle array.
                var featureToggles = await featureDocumentStore.Query().Where(x => x.SpaceId == spaceId && x.ProjectId == projectId).ToListAsync(cancellationToken);

                (string Version, MultipartFormDataContent Content)[] payload =
                [
                    ("v3", BuildV3ManifestPayload(project, featureToggles)),
                    ("v2", BuildV2ManifestPayload(project, featureToggles))
                ];

                // One client serves both uploads and is disposed when Upload returns.
                using var client = octoToggleHttpClientFactory.Create(signingKey);

                var installationId = installationIdProvider.GetInstallationId();

                // Uploads run in array order, v3 then v2; if v3 still fails after its retries the
                // exception escapes and v2 is never sent.
                foreach (var (version, content) in payload)
                {
                    // Four retries after the first try allow up to five POSTs per version; the
                    // attempt number in the warning counts retries, 1 to 4.
                    var policy = Policy
                        .Handle<Exception>()
                        .WaitAndRetryAsync(
                            4,
                            RetryPolicyHelpers.DefaultExponentialBackoffDelay,
                            (ex, _, attempt, _) => logger.Warning(ex, "Failed attempt {AttemptNumber} to upload {Version} feature toggles to OctoToggle.", attempt, version)
                        );

                    await policy.ExecuteAsync(async ct =>
                        {
                            // For a project id of Projects-1 the path becomes
                            // api/installation/{installationId}/project/Projects-1/publish;
                            // EnsureSuccessStatusCode turns a non-2xx reply into an exception so
                            // the policy retries it.
                            var response = await client.PostAsync($"api/installation/{installationId}/project/{projectId.Value}/publish", content, ct);
                            response.EnsureSuccessStatusCode();

                        },
                        cancellationToken);
                }
            }
        }

        /// <summary>
        /// Builds the richer manifest: unlike v2 it carries the project's primary signing key, an
        /// optional expiring key, each toggle's DefaultIsEnabled and each environment's
        /// MinimumVersion.
        /// </summary>
        static MultipartFormDataContent BuildV3ManifestPayload(Project project, List<FeatureToggle> featureToggles)
        {
            // Upload normally initializes the key first, so this only trips if the builder is
            // called without that step.
            if (project.PrimaryFeatureToggleClientIdentifierSigningKey == null)
            {
                throw new InvalidOperationException("Project does not have a primary feature toggle client identifier signing key initialized.");
            }
            var signingKey = new SigningKey(
                project.PrimaryFeatureToggleClientIdentifierSigningKey.PublicKey.Value,
                project.PrimaryFeatureToggleClientIdentifierSigningKey.Id.Value,
                project.PrimaryFeatureToggleClientIdentifierSigningKey.GetAlgorithm());

            // Each toggle maps to one entry, and each of its environments to one nested entry;
            // enum strategies are sent as their names through ToString.
            var manifest = new OctoToggleFeatureManifestV3(
                signingKey,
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
                        t.ToggleStrategy.ToString(),
                        t.TenantTargetingStrategy.ToString(),
                        t.MinimumVersion) {
                            RolloutPercentage = t.RolloutPercentage,
                            Tenants = t.Tenants.Select(tenant => tenant.TenantId.Value).ToArray(),
                            ExcludedTenants = t.ExcludedTenants.Select(tenant => tenant.TenantId.Value).ToArray(),
                            Segments = t.Segments.Select(segment => new KeyValuePair<string, string>(segment.Key, segment.Value)).ToArray()
                        }).ToArray()
                    )).ToArray());

            // After a key rotation the previous key is kept as expiring and sent alongside the
            // primary key; with no expiring key the property stays unset.
            if (project.ExpiringFeatureToggleClientIdentifierSigningKey != null)
            {
                manifest.ExpiringSigningKey = new SigningKey(
                    project.ExpiringFeatureToggleClientIdentifierSigningKey.PublicKey.Value,
                    project.ExpiringFeatureToggleClientIdentifierSigningKey.Id.Value,
                    project.ExpiringFeatureToggleClientIdentifierSigningKey.GetAlgorithm());
            }

            // The manifest goes as a file part named file with filename file.json, the same shape
            // the v2 builder uses.
            var content = JsonSerializer.SerializeToUtf8Bytes(manifest);

            var formData = new MultipartFormDataContent();
            formData.Add(new ByteArrayContent(content), "file", "file.json");
            return formData;
        }
        
        /// <summary>
        /// Builds the older manifest from the same toggles, without signing keys, DefaultIsEnabled
        /// or MinimumVersion, so it needs no project key and never throws for a missing one.
        /// </summary>
        static MultipartFormDataContent BuildV2ManifestPayload(Project project, List<FeatureToggle> featureToggles)
        {
            var content = JsonSerializer.SerializeToUtf8Bytes(
                new OctoToggleFeatureManifestV2(
                    project.Id,
                    featureToggles.Select(x => new OctoToggleFeatureV2(
                        x.Id.Value,
                        x.SpaceId.Value,
                        x.ProjectId.Value,
                        x.Name,
                        x.Slug,
                        x.Environments.Select(t => new OctoToggleToggleDefinitionV2(
                            t.FeatureToggleId.Value,
                            t.DeploymentEnvironmentId.Value,
                            t.IsEnabled,
                            t.ToggleStrategy.ToString(),
                            t.TenantTargetingStrategy.ToString()){
                                RolloutPercentage = t.RolloutPercentage,
                                Tenants = t.Tenants.Select(tenant => tenant.TenantId.Value).ToArray(),
                                ExcludedTenants = t.ExcludedTenants.Select(tenant => tenant.TenantId.Value).ToArray(),
                                Segments = t.Segments.Select(segment => new KeyValuePair<string, string>(segment.Key, segment.Value)).ToArray()
                            }).ToArray()
                        )).ToArray()));

            var formData = new MultipartFormDataContent();
            formData.Add(new ByteArrayContent(content), "file", "file.json");
            return formData;
        }

        /// <summary>
        /// Request and response bodies for the one-time registration call; the request sends the
        /// license serial hash with the public key, key id and algorithm.
        /// </summary>
        record OctoToggleRegistrationRequest(string LicenseSerialHash, byte[] PublicKey, string KeyId, string Alg);
        record OctoToggleRegistrationResponse(string RegistrationId);
        /// <summary>
        /// Returns false rather than throwing on a missing license hash or a non-success status,
        /// letting Upload log and stop; only on success does it store the returned registration id
        /// on the key.
        /// </summary>
        async Task<bool> TryRegisterWithOctoToggle(FeatureTogglePublishingSigningKey signingKey, CancellationToken cancellationToken)
        {
            // A null hash means the license cannot identify this installation, so registration is
            // not attempted.
            var licenseSerialHash = cachedLicenseChecker.CheckCurrentLicense().GetSerialNumberHash();

            if (licenseSerialHash is null)
            {
                logger.Error("Failed to retrieve the CalvaDor license serial number hash when attempting to register with OctoToggle. Abandoning registration attempt.");
                return false;
            }

            var request =
                new OctoToggleRegistrationRequest(
                    licenseSerialHash,
                    signingKey.PublicKey.Value,
                    signingKey.Id.Value,
                    signingKey.GetAlgorithm()
                    );

            // The key is not yet registered, so this call uses the client created without
            // authorization.
            using var client = octoToggleHttpClientFactory.CreateWithoutAuthorization();

            var installationId = installationIdProvider.GetInstallationId();
                
            // Unlike the publish POSTs, this call has no retry policy; a transport exception
            // propagates to Upload.
            var response = await client.PostAsync(
                $"api/installation/{installationId}/register",
                JsonContent.Create(request),
                cancellationToken
                );
                
            if (!response.IsSuccessStatusCode)
            {
                logger.Error("Registration with OctoToggle failed with {StatusCode}:{ReasonPhrase}", response.StatusCode, response.ReasonPhrase);
                return false;
            }
                
            var responseContent = await response.Content.ReadFromJsonAsync<OctoToggleRegistrationResponse>(cancellationToken: cancellationToken);

            // Setting the registration id and saving it on the next line is what stops Upload from
            // registering this key again.
            signingKey.RecordRegistration(responseContent.RegistrationId);
                
            await signingKeyDocumentStore.Update(signingKey, cancellationToken);

            return true;
        }
    }
}
