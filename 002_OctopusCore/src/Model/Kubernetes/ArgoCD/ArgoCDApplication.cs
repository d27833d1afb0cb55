/*
 * Holds one Argo CD application as a persisted aggregate, together with its ordered list of
 * sources and its raw JSON manifest. Every Change method overwrites one value and then calls
 * RaiseModified, which adds a single modified domain event unless a modified or deleted event is
 * already pending. ChangeApplicationSources also compares the old and new sources to decide
 * whether to raise a git sync status event and a scope event. The read helpers pull values out of
 * Annotations and Manifest. ArgoCDApplicationEntityTypeConfiguration maps the aggregate for EF
 * Core and always loads its sources with it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;
using NodaTime;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.Model.Kubernetes.ArgoCD.Events;
using Octopus.Core.Persistence.Auditing;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Kubernetes.ArgoCD
{
    [SkipAutomaticAuditing]
    [AuditName("Argo CD Application")]
    [Table("ArgoCDApplication")]
    public class ArgoCDApplication : Aggregate, ICanChangeSpace, IMayHaveSpace, IDocument<ArgoCDApplicationId>, IAmExcludedFromAuditFilterDocumentTypes
    {
        /// <summary>
        /// Only ChangeApplicationSources replaces this list after construction, and it swaps the
        /// whole list rather than editing entries.
        /// </summary>
        private List<ArgoCDApplicationSource> applicationSources = [];

        /// <summary>
        /// Parameterless constructor used by JSON deserialization; the property setters fill the
        /// state.
        /// </summary>
        [JsonConstructor]
        private ArgoCDApplication()
        {
        }
        public ArgoCDApplication(
            ArgoCDApplicationId id,
            Guid uid,
            SpaceId spaceId,
            string name,
            KubernetesNamespace kubernetesNamespace,
            ReadOnlyDictionary<string, string> annotations,
            ArgoCDGateway argoCDGateway,
            ArgoCDProjectName projectName,
            ArgoCDApplicationSyncStatus syncStatusCode,
            ArgoCDApplicationHealthStatus healthStatusCode,
            Instant lastSyncTimestamp,
            string manifest,
            int imageCount)
        {
            Id = id;
            Uid = uid;
            SpaceId = spaceId;
            Name = name;
            KubernetesNamespace = kubernetesNamespace;
            Annotations = annotations;

            // Only the gateway's id is stored, so the gateway object itself is not kept by the
            // aggregate.
            ArgoCDGatewayId = argoCDGateway.Id;
            ProjectName = projectName;
            SyncStatusCode = syncStatusCode;
            HealthStatusCode = healthStatusCode;
            LastSyncTimestamp = lastSyncTimestamp;
            // A new application starts with no sources; ChangeApplicationSources must be called to
            // add them.
            applicationSources = [];
            Manifest = manifest;
            ImageCount = imageCount;
        }

        public ArgoCDApplicationId Id { get; private set; }
        public Guid Uid { get; private set; }
        public SpaceId SpaceId { get; private set; }
        public string Name { get; private set; }
        public KubernetesNamespace KubernetesNamespace { get; private set; }
        public ReadOnlyDictionary<string, string> Annotations { get; private set; }
        public ArgoCDGatewayId? ArgoCDGatewayId { get; private set; }
        public ArgoCDProjectName ProjectName { get; private set; }
        public ArgoCDApplicationSyncStatus SyncStatusCode { get; private set; }
        public ArgoCDApplicationHealthStatus HealthStatusCode { get; private set; }
        public Instant LastSyncTimestamp { get; private set; }
        public string Manifest { get; private set; }
        public int ImageCount { get; private set; }
        /// <summary>
        /// Builds a new list sorted by Index on every read, so callers see sources in index order
        /// whatever order they were stored in.
        /// </summary>
        public IReadOnlyCollection<ArgoCDApplicationSource> ApplicationSources => applicationSources.OrderBy(s => s.Index).ToList();

        [NotMapped]
        public ReadOnlyReferenceCollection<ProjectId> ProjectIds => ApplicationSources.Select(e => e.ProjectId).WhereNotNull().ToReadOnlyReferenceCollection();

        [NotMapped]
        public ReadOnlyReferenceCollection<DeploymentEnvironmentId> EnvironmentIds => ApplicationSources.Select(e => e.EnvironmentId).WhereNotNull().ToReadOnlyReferenceCollection();

        [NotMapped]
        public ReadOnlyReferenceCollection<TenantId>? TenantIds => ApplicationSources.Select(e => e.TenantId).WhereNotNull().ToReadOnlyReferenceCollection();

        /// <summary>
        /// Like every Change method here, this overwrites the value and then relies on
        /// RaiseModified to add at most one modified event.
        /// </summary>
        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
            RaiseModified();
        }

        public void ChangeKubernetesNamespace(KubernetesNamespace kubernetesNamespace)
        {
            KubernetesNamespace = kubernetesNamespace;
            RaiseModified();
        }

        public void ChangeAnnotations(Dictionary<string, string> annotations)
        {
            Annotations = annotations.AsReadOnly();
            RaiseModified();
        }

        public void ChangeSyncStatusCode(ArgoCDApplicationSyncStatus syncStatusCode)
        {
            SyncStatusCode = syncStatusCode;
            RaiseModified();
        }

        public void ChangeHealthStatusCode(ArgoCDApplicationHealthStatus healthStatusCode)
        {
            HealthStatusCode = healthStatusCode;
            RaiseModified();
        }

        public void ChangeLastSyncTimestamp(Instant lastSyncTimestamp)
        {

            LastSyncTimestamp = lastSyncTimestamp;
            RaiseModified();
        }

        public void ChangeImageCount(int imageCount)
        {
            ImageCount = imageCount;
            RaiseModified();
        }

        /// <summary>
        /// Sources are matched to the old ones by Index. For example, if index 0 had SyncRevision
        /// "a" and the new index 0 has "b", the git event is raised. A new index with a non-null
        /// revision also raises it, but dropping sources alone does not.
        /// </summary>
        public void ChangeApplicationSources(params ArgoCDApplicationSource[] newApplicationSources)
        {
            // If any of the sources SyncRevision changes, then we will need to refresh the git status of the Application Sources
            if (newApplicationSources.Any(newSource => newSource.SyncRevision != applicationSources.FirstOrDefault(existingSource => existingSource.Index == newSource.Index)?.SyncRevision))
                RaiseGitSyncStatusSourcesModified();

            // If the ScopprModifiedDomainEvent triggers, it will try and create a new environment for one of the scoping ids of the Application
            // However since this is within a modifying Application, we will get a self OCC error as the instance in memory has been modified but not saved yet.
            // To avoid this we need to raise the scope changed event after the Application sources change
            var existingScopingIds = GetApplicationScopingIds();
            // The scoping ids must be read before this assignment and again after it, because
            // GetApplicationScopingIds reads the current list.
            applicationSources = newApplicationSources.ToList();

            var currentScopingIds = GetApplicationScopingIds();
            // These are scoping ids the new sources have and the old ones lacked.
            // Removing ids only raises no scope event.
            var newScopingIds = currentScopingIds.Where(x => !existingScopingIds.Contains(x)).ToArray();

            // Both Contains and the Distinct inside GetApplicationScopingIds depend on the
            // equality of ArgoCDApplicationScopingIds.
            if (newScopingIds.Length != 0)
            {
                DomainEvents.Raise(new ArgoCDApplicationScopeModifiedDomainEvent(this, newScopingIds));
            }
            
            // Runs after the scope event, so if a modified event is already pending, only the
            // scope event is added by this call.
            RaiseModified();
        }

        public void ChangeManifest(string applicationManifest)
        {
            Manifest = applicationManifest;
            RaiseModified();
        }
        /// <summary>
        /// Raises the deleted event at most once. Once it is pending, RaiseModified adds nothing
        /// more.
        /// </summary>
        public override void RaiseDeleted()
        {
            if (DomainEvents.Any(e => e is ArgoCDApplicationDeletedDomainEvent))
                return;

            DomainEvents.Raise(
                new ArgoCDApplicationDeletedDomainEvent(this)
            );
        }

        /// <summary>
        /// A pending deleted or modified event suppresses a new one, so a run of changes produces a
        /// single modified event.
        /// </summary>
        private void RaiseModified()
        {
            if (DomainEvents.Any(e => e is ArgoCDApplicationDeletedDomainEvent or ArgoCDApplicationModifiedDomainEvent))
                return;

            DomainEvents.Raise(
                new ArgoCDApplicationModifiedDomainEvent(this)
            );
        }

        /// <summary>
        /// Deduplicated in the same way, so several source changes yield one git sync status event.
        /// </summary>
        private void RaiseGitSyncStatusSourcesModified()
        {
            if (DomainEvents.Any(e => e is ArgoCDApplicationGitSyncStatusSourcesModifiedDomainEvent))
                return;

            DomainEvents.Raise(
                new ArgoCDApplicationGitSyncStatusSourcesModifiedDomainEvent(this)
            );
        }

        /// <summary>
        /// Both the project and the environment annotation keys must be present. Having only one of
        /// them returns false.
        /// </summary>
        public bool IsOctopusManagedApplication()
        {
            return ArgoCDConstants.Annotations.ContainsOctopusProjectAnnotationKey(Annotations) && ArgoCDConstants.Annotations.ContainsOctopusEnvironmentAnnotationKey(Annotations);
        }

        /// <summary>
        /// Returns null when Annotations is null or the key is missing.
        /// </summary>
        public string? TryGetClusterDefaultContainerRegistry()
        {
            return Annotations?.TryGetValue("argo.octopus.com/default-container-registry", out var registry) == true ? registry : null;
        }

        public Dictionary<string, List<string>> GetImageUpdatePathAnnotations()
        {
            // create dict key of container name, value of json paths to update in dot notation
            // e.g. { "simple", ["spec.source.helm.slyParameter"] }
            var argoImageUpdaterAnnotationKeys = Annotations?.Keys.Where(k => k.StartsWith("argo.octopus.com/image-replace-paths")) ?? [];
            // When there are no matching keys, or Annotations is null, this stays empty.
            var containersToJsonPaths = new Dictionary<string, List<string>>();
            foreach (var key in argoImageUpdaterAnnotationKeys)
            {
                // The container name is the text after the key's last dot. For example,
                // "argo.octopus.com/image-replace-paths.web" gives "web". A key with no suffix
                // gives "com/image-replace-paths".
                var containerName = key[(key.LastIndexOf('.') + 1)..];
                // The value is split on commas without trimming, so "a.b, c.d" yields "a.b" and "
                // c.d".
                var jsonPaths = Annotations[key].Split(",").ToList();
                // Add throws if two matching keys end in the same container name.
                containersToJsonPaths.Add(containerName, jsonPaths);
            }

            return containersToJsonPaths;
        }

        /// <summary>
        /// Each source contributes its project, environment and tenant ids, and duplicate
        /// combinations collapse into one entry.
        /// </summary>
        public ArgoCDApplicationScopingIds[] GetApplicationScopingIds()
        {
            return ApplicationSources.Select(s => new ArgoCDApplicationScopingIds(s.ProjectId, s.EnvironmentId, s.TenantId)).Distinct().ToArray();
        }

        public Octopus.Core.Features.Kubernetes.ArgoCD.Domain.Application ParseApplicationManifest()
        {
            // Parsed with System.Text.Json, which throws on malformed JSON.
            var applicationManifest = System.Text.Json.JsonSerializer.Deserialize<Octopus.Core.Features.Kubernetes.ArgoCD.Domain.Application>(Manifest);
            // A manifest that deserializes to null, such as the JSON literal null, becomes an
            // InvalidOperationException.
            return applicationManifest ?? throw new InvalidOperationException("Failed to deserialize application");
        }

        public string GetManifestAsYaml()
        {
            return JsonManifestToYamlConverter.JsonToYaml(Manifest);
        }

        public string? GetManifestSpecAsYaml()
        {
            // Passes a selector so that only the manifest's spec portion is converted.
            return JsonManifestToYamlConverter.JsonToYaml(Manifest, o => o.spec);
        }
    }

    public class ArgoCDApplicationEntityTypeConfiguration(
        JsonValueConverter<ReadOnlyDictionary<string, string>> jsonConverter,
        JsonValueComparer<ReadOnlyDictionary<string, string>> jsonComparer) : IEntityTypeConfiguration<ArgoCDApplication>
    {
        public void Configure(EntityTypeBuilder<ArgoCDApplication> builder)
        {
            builder.HasKey(e => e.Id);

            // DataVersion acts as a row version, giving optimistic concurrency on saves.
            builder.Property(e => e.DataVersion).IsRowVersion();
            // Annotations are stored as JSON. The comparer lets EF Core detect changes to the
            // dictionary's contents.
            builder.Property(e => e.Annotations).HasConversion(jsonConverter, jsonComparer);

            // This is a nullable foreign key to a gateway, with no navigation property on either
            // side.
            builder.HasOne<ArgoCDGateway>()
                .WithMany()
                .HasForeignKey(e => e.ArgoCDGatewayId);

            // Each source row points back through its ArgoCDApplicationId column.
            builder.HasMany(e => e.ApplicationSources)
                .WithOne()
                .HasForeignKey(e => e.ArgoCDApplicationId);

            // Sources are loaded automatically whenever an application is queried, so
            // ApplicationSources is filled without an explicit Include.
            builder.Navigation(e => e.ApplicationSources)
                .AutoInclude();
        }
    }
}
