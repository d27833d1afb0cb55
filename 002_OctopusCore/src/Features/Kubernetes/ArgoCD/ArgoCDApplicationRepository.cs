/*
 * Stores the Argo CD application documents reported by a gateway and finds which applications a
 * deployment of a given project, environment and tenant affects. Create and update both resolve
 * each source of the incoming application to project, environment and tenant entities, using slugs
 * read from annotations and searched in the gateway's space, and then save and re-read the
 * document. Reads and writes of applications go through the application store wrapped as a system
 * runner. The deployment lookup joins applications with their gateways and matches sources on all
 * three ids. It then splits the results by whether the gateway's environment list admits the
 * environment, using an ephemeral environment's parent in its place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Features.Kubernetes.ArgoCD.Domain;
using Octopus.Core.Features.Kubernetes.ArgoCD.Mapping;
using Octopus.Core.Features.Kubernetes.ArgoCD.Models;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using Serilog;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

public class ArgoCDApplicationRepository : IArgoCDApplicationRepository
{
    readonly IDocumentStore<ArgoCDApplication, ArgoCDApplicationId> applicationStore;
    readonly IReadOnlyDocumentStore<Project, string> projectStore;
    readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentStore;
    readonly IReadOnlyDocumentStore<Tenant, string> tenantStore;
    readonly IReadOnlyDocumentStore<ArgoCDGateway, ArgoCDGatewayId> gatewayStore;
    readonly ILogger logger;

    public ArgoCDApplicationRepository(
        IDocumentStore<ArgoCDApplication, ArgoCDApplicationId> applicationStore,
        IReadOnlyDocumentStore<Project, string> projectStore,
        IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentStore,
        IReadOnlyDocumentStore<Tenant, string> tenantStore,
        ILogger logger,
        IReadOnlyDocumentStore<ArgoCDGateway, ArgoCDGatewayId> gatewayStore)
    {
        // Every application query, add, update and remove in this class goes through this
        // system-runner wrapper of the injected store; the project, environment, tenant and
        // gateway stores are kept exactly as injected.
        this.applicationStore = applicationStore.AsSystemRunner("ArgoCD applications can only be modified by the system");
        this.projectStore = projectStore;
        this.environmentStore = environmentStore;
        this.tenantStore = tenantStore;
        this.gatewayStore = gatewayStore;
        this.logger = logger;
    }

    public async Task<ArgoCDApplication> CreateApplication(ArgoCDGateway gateway, Domain.Application application, string applicationManifest, CancellationToken cancellationToken)
    {
        // The id is allocated before the document is built. When Argo CD has reported no reconcile
        // time, the earliest DateTimeOffset value is stored, so the timestamp always holds a
        // value. The image count is taken from the status summary.
        var newApplication = new ArgoCDApplication(
            await applicationStore.AllocateId(cancellationToken),
            application.Metadata.Uid,
            gateway.SpaceId,
            application.Metadata.Name,
            new KubernetesNamespace(application.Metadata.Namespace),
            application.Metadata.Annotations.AsReadOnly(),
            gateway,
            application.Spec.Project.ToArgoCDProjectName(),
            application.Status.Sync.Status,
            application.Status.Health.Status,
            application.Status.ReconciledAt ?? Instant.FromDateTimeOffset(DateTimeOffset.MinValue),
            applicationManifest,
            application.Status.Summary.Images.Count
        );

        // The async sequence is drained into an array first because each source may run up to
        // three sequential lookups, and the application must hold the complete source list before
        // it is added.
        var applicationSources = await MapApplicationSources(gateway, application, cancellationToken).ToArrayAsync(cancellationToken);
        newApplication.ChangeApplicationSources(applicationSources);

        await applicationStore.Add(newApplication, cancellationToken);

        // Returns the document as re-read from the store by its new id, not the in-memory object
        // built above.
        return await applicationStore.GetAsync(newApplication.Id, cancellationToken);
    }

    public async Task<ArgoCDApplication> UpdateApplication(ArgoCDGateway gateway, ArgoCDApplication existingApplication, Domain.Application application, string applicationManifest, CancellationToken cancellationToken)
    {
        // Sources are rebuilt from the incoming application and replace the stored list as a
        // whole, so a source that Argo CD no longer reports is dropped.
        var applicationSources = await MapApplicationSources(gateway, application, cancellationToken).ToArrayAsync(cancellationToken);
        existingApplication.ChangeApplicationSources(applicationSources);

        // The space id is reset from the gateway on every update, so the document follows the
        // gateway if its space differs from the one stored.
        existingApplication.ChangeSpaceId(gateway.SpaceId);
        existingApplication.ChangeKubernetesNamespace(new KubernetesNamespace(application.Metadata.Namespace));
        existingApplication.ChangeAnnotations(application.Metadata.Annotations);
        existingApplication.ChangeHealthStatusCode(application.Status.Health.Status);
        existingApplication.ChangeSyncStatusCode(application.Status.Sync.Status);
        existingApplication.ChangeLastSyncTimestamp(application.Status.ReconciledAt ?? Instant.FromDateTimeOffset(DateTimeOffset.MinValue));
        existingApplication.ChangeManifest(applicationManifest);
        existingApplication.ChangeImageCount(application.Status.Summary.Images.Count);

        await applicationStore.Update(existingApplication, cancellationToken);

        return await applicationStore.GetAsync(existingApplication.Id, cancellationToken);
    }

    public async Task DeleteApplication(ArgoCDApplication existingApplication, CancellationToken cancellationToken)
    {
        await applicationStore.Remove(existingApplication, cancellationToken, true);
    }

    public async Task<ArgoCDApplicationsForDeploymentResult> GetApplicationsForDeployment(ProjectId projectId, DeploymentEnvironmentId environmentId, TenantId tenantId, CancellationToken cancellationToken)
    {
        // Starts as the requested environment and is swapped below for the parent when the
        // requested environment is ephemeral.
        var gatewayMustSupportEnv = environmentId;

        // Pairs each application with its gateway by gateway id and keeps pairs where at least one
        // source matches all three ids exactly, including the tenant id. The match uses the
        // requested environment id, not the parent. Distinct removes repeated pairs.
        var applicationsForDeployment = await applicationStore.Query()
            .Join(gatewayStore.Query(),
                app => app.ArgoCDGatewayId,
                gateway => gateway.Id,
                (app, gateway) => new { app, gateway })
            .Where(appGateway =>
                appGateway.app.ApplicationSources.Any(
                    s => s.ProjectId == projectId &&
                         s.EnvironmentId == environmentId &&
                         s.TenantId == tenantId))
            .Select(appGateway => new {appGateway.app, appGateway.gateway})
            .Distinct()
            .ToListAsync(cancellationToken);

        // This environment is loaded only to detect whether it is ephemeral; it takes no part in
        // the query above.
        var environment = await environmentStore.GetAsync(environmentId.Value, cancellationToken);

        if (environment is EphemeralDeploymentEnvironment ephemeralEnv)
        {
            // Filtering on ephemeral env directly doesn't work so instead
            // if an ephemeral env is given, we want applications that can deploy to the ephemeral env's parent
            gatewayMustSupportEnv = ephemeralEnv.ParentEnvironmentId.ToDeploymentEnvironmentId();
        }

        // Splits pairs by gateway support. For example, when ephemeral E has parent A, a gateway
        // listing [A, B] goes under true, one listing [B] goes under false, and one with an empty
        // list goes under true.
        var grouped = applicationsForDeployment
            .GroupBy(app => GatewayCanDeployToEnv(app.gateway, gatewayMustSupportEnv))
            .ToDictionary(g => g.Key, g => g.ToList());

        // The first list holds applications whose gateway can deploy to the environment and the
        // second holds those it cannot; a group with no members yields an empty list rather than a
        // missing entry.
        return new ArgoCDApplicationsForDeploymentResult(
            grouped.GetValueOrDefault(true, [])
                .Select(app => (app: app.app, gateway: app.gateway))
                .ToList(),
            grouped.GetValueOrDefault(false, [])
                .Select(app => (app: app.app, gateway: app.gateway))
                .ToList()
        );
    }

    /// <summary>
    /// The environment passed here is already the parent when the deployment targets an ephemeral
    /// environment.
    /// </summary>
    static bool GatewayCanDeployToEnv(ArgoCDGateway gateway, DeploymentEnvironmentId env) =>
        // If the gateway has no environments, it can deploy to any environment
        gateway.EnvironmentIds.Count == 0 || gateway.EnvironmentIds.Contains(env);

    public async Task<ArgoCDApplication> GetByUid(Guid applicationUid, ArgoCDGatewayId gatewayId, CancellationToken cancellationToken)
    {
        var queryResult = await TryGetByUid(applicationUid, gatewayId, cancellationToken);
        // Unlike TryGetByUid, a missing application is an error; the exception carries both the
        // uid and the gateway id.
        return queryResult ?? throw new EntityNotFoundException().WithEntityType<ArgoCDApplication>().WithData("ApplicationUid", applicationUid).WithData("GatewayId", gatewayId);
    }

    public async Task<ArgoCDApplication?> TryGetByUid(Guid applicationUid, ArgoCDGatewayId gatewayId, CancellationToken cancellationToken)
    {
        // The uid is matched together with the gateway id, and at most one document is expected to
        // match that pair.
        var queryResult = await applicationStore.Query()
            .Where(app => app.Uid == applicationUid && app.ArgoCDGatewayId == gatewayId)
            .SingleOrDefaultAsync(cancellationToken);

        return queryResult;
    }

    public async Task<ArgoCDApplication?> GetByNameAndGatewayId(string applicationName, ArgoCDGatewayId gatewayId, CancellationToken cancellationToken)
    {
        // Names are matched only within one gateway; null is returned when there is no match.
        var application = await applicationStore.Query()
            .Where(app => app.Name == applicationName && app.ArgoCDGatewayId == gatewayId)
            .SingleOrDefaultAsync(cancellationToken);
        return application;
    }

    public async Task<ArgoCDApplication?> Get(ArgoCDApplicationId id, CancellationToken cancellationToken)
    {
        return await applicationStore.GetAsync(id, cancellationToken);
    }

    async IAsyncEnumerable<ArgoCDApplicationSource> MapApplicationSources(ArgoCDGateway gateway, Domain.Application application, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Sources are produced lazily, one at a time, so each source's entity lookups run only
        // when the caller enumerates it.
        foreach (var sourceForApplication in application.GetSourcesWithMetadata())
        {
            var source = sourceForApplication.Source;
            
            // The flag tells the reader whether the spec lists more than one source; it is true
            // only when the count is above one.
            var (projectSlug, environmentSlug, tenantSlug) = ScopingAnnotationReader.GetScopeForApplicationSource(source.Name.ToApplicationSourceName(), application.Metadata.Annotations, application.Spec.Sources.Count > 1);

            // No priming of entities into the context as the mapper using in such a way would make each application source entity incorrectly associated with each other
            // resulting in some rather wonky updates.
            var project = await TryGetProjectForApplicationSource(gateway, projectSlug, cancellationToken);
            var environment = await TryGetEnvironmentForApplicationSource(gateway, environmentSlug, cancellationToken);
            var tenant = await TryGetTenantForApplicationSource(gateway, tenantSlug, cancellationToken);

            // The sync revision, index and source type come from the metadata pairing rather than
            // from the source itself.
            yield return MapApplicationSource(gateway, source, project, environment, tenant, sourceForApplication.SyncRevision, sourceForApplication.Index, sourceForApplication.SourceType);
        }
    }

    static ArgoCDApplicationSource MapApplicationSource(ArgoCDGateway gateway, ApplicationSource applicationSource, Project? project, DeploymentEnvironmentBase? environment, Tenant? tenant, string? syncRevision, int index, MessageContracts.SourceType? sourceType)
    {
        // Any entity that could not be resolved reaches the mapper as null, and the gateway's
        // space id is stamped on the source.
        return ArgoCDSourceMapper.MapSource(gateway.SpaceId, applicationSource, project, environment, tenant, syncRevision, index, sourceType);
    }

    async Task<Project?> TryGetProjectForApplicationSource(ArgoCDGateway gateway, ProjectSlug projectSlug, CancellationToken cancellationToken)
    {
        // A missing slug means the source has no project scope, so no query is made.
        if (projectSlug == null)
        {
            return null;
        }
        
        // The slug is searched only within the gateway's space, so a project with the same slug in
        // another space is never matched.
        return await projectStore.ForSpace(gateway.SpaceId, "gRPC webhost is configured to use all spaces partition").Query()
            .SingleOrDefaultAsync(p => p.Slug == projectSlug.Value, cancellationToken);
    }
    
    async Task<DeploymentEnvironmentBase?> TryGetEnvironmentForApplicationSource(ArgoCDGateway gateway, EnvironmentSlug environmentSlug, CancellationToken cancellationToken)
    {
        if (environmentSlug == null)
        {
            return null;
        }
        
        var environment = await environmentStore.ForSpace(gateway.SpaceId, "gRPC webhost is configured to use all spaces partition").Query()
            .SingleOrDefaultAsync(e => e.Slug == environmentSlug.Value, cancellationToken);
        
        // A parent environment is logged at verbose level and treated as unresolved, so the source
        // is mapped with no environment.
        if (environment is ParentDeploymentEnvironment)
        {
            logger.Verbose("Skipping ArgoCD application source for parent environment {EnvironmentSlug} in gateway {GatewayId}", environmentSlug, gateway.Id);
            return null;
        }

        return environment;
    }
    
    async Task<Tenant?> TryGetTenantForApplicationSource(ArgoCDGateway gateway, TenantSlug tenantSlug, CancellationToken cancellationToken)
    {
        if (tenantSlug == null)
        {
            return null;
        }
        
        // As with projects and environments, the tenant is looked up by slug only within the
        // gateway's space, and a missing match yields null.
        return await tenantStore.ForSpace(gateway.SpaceId, "gRPC webhost is configured to use all spaces partition").Query()
            .SingleOrDefaultAsync(t => t.Slug == tenantSlug.Value, cancellationToken);
    }
}
