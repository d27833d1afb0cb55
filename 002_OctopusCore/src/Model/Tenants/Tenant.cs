/*
 * Models a tenant within a space: its name, slug, description, disabled flag, logo or icon, tags,
 * and the projects it is connected to with the environments for each. The public constructor and
 * the mutators validate their input, and the name, slug, tag and deletion changes raise domain
 * events only when something actually changes. Project and environment connection changes raise no
 * events. Three other constructors rebuild a tenant from stored rows, JSON or an export model,
 * assigning values directly without validation or events. Clone builds a copy through the public
 * constructor, while Import, Export and Audit convert to and from the export and audit models.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.EntityFrameworkCore.Metadata;
using NJsonSchema.Annotations;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Model.Attachments;
using Octopus.Core.Model.CustomFields;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Icons;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants.Events;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Routes;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Core.Util;
using Octopus.Core.Validation;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;
using Newtonsoft.Json;

namespace Octopus.Core.Model.Tenants
{
    /// <summary>
    /// Name and Slug must each be unique within one SpaceId; the message text is what a clash
    /// reports.
    /// </summary>
    [UniqueConstraint("TenantNamePerSpace",
        "A tenant with this name already exists. Please choose a different name.", nameof(Name), nameof(SpaceId))]
    [UniqueConstraint("TenantSlugUniquePerSpace",
        "A tenant with this slug already exists. Please choose a different slug.", nameof(Slug), nameof(SpaceId))]
    [Table("Tenant")]
    [SplitQuery]
    public class Tenant : Aggregate, IHaveIconLogo, IHaveAttachments, ICanChangeSpace, IMayHaveSpace, ICanBeFullTableCached, IDocument, IHaveDataVersion, ICanChangeSlug, IExportable<Tenant, TenantExport>, IAuditable<TenantAudit>, ITagSetProvider
    {
        /// <summary>
        /// Mutable backing collections, changed only through the methods below and exposed to
        /// callers through read-only views.
        /// </summary>
        readonly List<TenantProjectEnvironments> projectEnvironments = new List<TenantProjectEnvironments>();
        readonly HashSet<TenantTag> tenantTags = new HashSet<TenantTag>();
        readonly List<TenantCustomFieldValue> customFields = new List<TenantCustomFieldValue>();

        /// <summary>
        /// Validates the slug before assigning it, and validates and trims the name, but raises no
        /// domain event. Description must not be null, so the default is an empty string.
        /// </summary>
        public Tenant(SpaceId spaceId, TenantId id, string name, string slug, string description = "", bool isDisabled = false, string clonedFromTenantId = null)
        {
            SpaceId = spaceId;
            Id = id.Value;

            Ensure.SlugIsValid(slug);
            Slug = slug;

            IsDisabled = isDisabled;

            ChangeNameAndValidateWithoutEvent(name);
            ChangeDescription(description);
            ChangeClonedFromTenantId(clonedFromTenantId);
        }

        /// <summary>
        /// Takes an IEntityType first, which EF Core can supply when materialising a row; it
        /// assigns values as stored, with no checks, and keeps the empty collections from the field
        /// initialisers.
        /// </summary>
        Tenant(IEntityType _, SpaceId spaceId, string id, string slug, string name, string? description, string? clonedFromTenantId)
        {
            SpaceId = spaceId;
            Id = id;
            Slug = slug;
            Name = name;
            Description = description;
            ClonedFromTenantId = clonedFromTenantId;
        }

        /// <summary>
        /// Unlike the other constructors, this one adopts the passed collection instances instead
        /// of copying them.
        /// </summary>
        [JsonConstructor]
        Tenant(SpaceId spaceId, string id, string slug, string name, string description, string? clonedFromTenantId, List<TenantProjectEnvironments> projectEnvironments, HashSet<TenantTag>? tenantTags)
        {
            SpaceId = spaceId;
            Id = id;
            Slug = slug;
            Name = name;
            Description = description;
            ClonedFromTenantId = clonedFromTenantId;
            this.projectEnvironments = projectEnvironments;
            this.tenantTags = tenantTags;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public IReadOnlyList<TenantProjectEnvironments> ProjectEnvironments => projectEnvironments;
        public IReadOnlySet<TenantTag> TenantTags => tenantTags;
        // The tenant's custom field values, stored as owned rows (see TenantEntityTypeConfiguration).
        public IReadOnlyList<TenantCustomFieldValue> CustomFields => customFields;
        public SpaceId SpaceId { get; private set; }
        public string Slug { get; private set; }
        public bool IsDisabled { get; private set; }
        public string? ClonedFromTenantId { get; private set; }
        public string? Description { get; private set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public LogoAttachmentKey LogoAttachmentKey { get; private set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public LogoAttachmentMimeType LogoAttachmentMimeType { get; private set; }

        /// <summary>
        /// Yields one reference when a logo attachment is set and none otherwise; it is neither
        /// serialised nor mapped.
        /// </summary>
        [JsonIgnore]
        [NotMapped]
        public IEnumerable<AttachmentReference> AttachmentReferences
        {
            get
            {
                if (LogoAttachmentKey != null) yield return new AttachmentReference { Key = LogoAttachmentKey.Value };
            }
        }

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        public void RemoveLogo()
        {
            LogoAttachmentKey = null;
            LogoAttachmentMimeType = null;
            Icon = null;
        }

        /// <summary>
        /// An uploaded logo and an icon are mutually exclusive: setting one clears the other, as
        /// ChangeLogo and ChangeIconLogo both do.
        /// </summary>
        public void ChangeLogo(LogoAttachmentKey key, LogoAttachmentMimeType mimeType)
        {
            LogoAttachmentKey = key;
            LogoAttachmentMimeType = mimeType;
            Icon = null;
        }

        public void ChangeIconLogo(string iconId, string color)
        {
            Ensure.IsNotNull(iconId, nameof(Id));
            Ensure.IsNotNull(iconId, "Color");
            LogoAttachmentKey = null;
            LogoAttachmentMimeType = null;
            Icon = new(iconId, color);
        }

        /// <summary>
        /// The comparison is made after trimming, so renaming "Acme" to "Acme " raises no
        /// TenantNameChangedDomainEvent.
        /// </summary>
        public void ChangeName(string name)
        {
            var originName = Name;
            ChangeNameAndValidateWithoutEvent(name);

            if (Name != originName)
            {
                DomainEvents.Raise(new TenantNameChangedDomainEvent(Id!.ToTenantId()));
            }
        }

        [MemberNotNull(nameof(Name))]
        void ChangeNameAndValidateWithoutEvent(string name)
        {
            Ensure.NameIsValid(name, nameof(Name));
            Ensure.IsAValidPathSegment(name, nameof(Name));
            Name = name.Trim();
        }

        /// <summary>
        /// ToDictionary throws if a ProjectId appears twice; ConnectProject and
        /// ChangeProjectEnvironments each keep one entry per project.
        /// </summary>
        public IReadOnlyDictionary<ProjectId, ReadOnlyReferenceCollection<DeploymentEnvironmentId>> GetProjectEnvironments()
        {
            return ProjectEnvironments.ToDictionary(tp => tp.ProjectId, tp => tp.DeploymentEnvironmentIds.ToReadOnlyReferenceCollection());
        }

        public IEnumerable<ProjectId> GetConnectedProjectIds()
        {
            return ProjectEnvironments.Select(pe => pe.ProjectId);
        }

        /// <summary>
        /// Returns an empty sequence when the project is not connected.
        /// </summary>
        public IEnumerable<DeploymentEnvironmentId> GetConnectedEnvironmentIds(ProjectId projectId)
        {
            return ProjectEnvironments.Where(pe => pe.ProjectId == projectId)
                                      .SelectMany(pe => pe.DeploymentEnvironmentIds);
        }

        /// <summary>
        /// Replaces every connection wholesale and raises no event; each id set is copied into a
        /// new entry.
        /// </summary>
        public void ChangeProjectEnvironments<TEnvironmentIds>(IReadOnlyDictionary<ProjectId, TEnvironmentIds> newProjectEnvironments)
            where TEnvironmentIds : IReadOnlySet<DeploymentEnvironmentId>
        {
            projectEnvironments.Clear();
            projectEnvironments.AddRange(newProjectEnvironments.Select(kv =>
            {
                var (projectId, environmentIds) = kv;
                return new TenantProjectEnvironments(projectId, environmentIds.ToArray());
            }));
        }

        public void DisconnectProject(ProjectId toProjectId)
        {
            projectEnvironments.RemoveWhere(x => x.ProjectId == toProjectId);
        }

        /// <summary>
        /// Does nothing if the project is not connected. Removing its last environment leaves the
        /// project connected with an empty list, so IsConnected(projectId) stays true while
        /// IsConnected(projectId, env) is false.
        /// </summary>
        public void DisconnectEnvironment(ProjectId projectId, DeploymentEnvironmentId environmentId)
        {
            var existing = projectEnvironments.FirstOrDefault(x => x.ProjectId == projectId);
            existing?.DeploymentEnvironmentIds.Remove(environmentId);
        }

        /// <summary>
        /// As with DisconnectEnvironment, projects whose lists become empty remain connected.
        /// </summary>
        public void DisconnectEnvironmentFromAllProjects(DeploymentEnvironmentId deploymentEnvironmentId)
        {
            foreach (var projectEnvironment in projectEnvironments)
            {
                projectEnvironment.DeploymentEnvironmentIds.Remove(deploymentEnvironmentId);
            }
        }

        /// <summary>
        /// Removes any existing entry first, so reconnecting a project replaces its environments
        /// and moves it to the end of the list.
        /// </summary>
        public void ConnectProject(ProjectId projectId, IEnumerable<DeploymentEnvironmentId> newEnvironments)
        {
            projectEnvironments.RemoveWhere(pe => pe.ProjectId == projectId);
            projectEnvironments.Add(new TenantProjectEnvironments(projectId, newEnvironments));
        }

        public void DisconnectAllProjects()
        {
            projectEnvironments.Clear();
        }

        public bool IsConnected(ProjectId projectId)
        {
            return ProjectEnvironments.Any(x => x.ProjectId == projectId);
        }

        public bool IsConnected(ProjectId projectId, DeploymentEnvironmentId environmentId)
        {
            return ProjectEnvironments.Any(x => x.ProjectId == projectId && x.DeploymentEnvironmentIds.Contains(environmentId));
        }

        [MemberNotNull(nameof(Description))]
        public void ChangeDescription(string description)
        {
            Ensure.IsNotNull(description);
            Description = description;
        }

        public void ChangeClonedFromTenantId(string? clonedFromTenantId)
        {
            ClonedFromTenantId = clonedFromTenantId;
        }

        public IEnumerable<string> GetTenantTags()
        {
            return TenantTags.Select(t => t.TagId);
        }

        /// <summary>
        /// Builds case-insensitive sets of old and new ids and raises a single event listing the
        /// differences. For example, changing {a, b} to {B, c} reports added [c] and removed [a].
        /// The stored TenantTag set uses record equality, which is case-sensitive.
        /// </summary>
        public void ChangeTenantTags(IEnumerable<string> newTenantTags)
        {
            var origTagsSet = tenantTags.Select(t => t.TagId)
                                   .ToHashSet(StringComparer.OrdinalIgnoreCase);

            tenantTags.Clear();
            tenantTags.AddRange(newTenantTags.Select(t => new TenantTag(t)));

            var newTagsSet = tenantTags.Select(t => t.TagId)
                                   .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var added = newTagsSet.Except(origTagsSet)
                                  .ToArray();
            var removed = origTagsSet.Except(newTagsSet)
                                     .ToArray();

            if (added.Length != 0 || removed.Length != 0)
                DomainEvents.Raise(new TenantTagsChangedDomainEvent(this, added, removed));
        }

        /// <summary>
        /// HashSet.Add returns false for a tag already present, so only new tags reach the event.
        /// The ToArray is what actually performs the adds, because Where is lazy.
        /// </summary>
        public void AddTenantTags(params IEnumerable<string> tags)
        {
            var added = tags.Where(t => tenantTags.Add(new TenantTag(t))).ToArray();

            if (added.Length != 0)
                DomainEvents.Raise(new TenantTagsChangedDomainEvent(this, added, Array.Empty<string>()));
        }

        public IEnumerable<string> GetTagIds()
        {
            return tenantTags.Select(t => t.TagId);
        }

        public string OwnerEntityName => "Tenant";

        /// <summary>
        /// A null or empty slug is ignored silently, as is an unchanged one. Otherwise the slug is
        /// validated, and an event is raised only once the tenant has an Id.
        /// </summary>
        public void ChangeSlug(string slug)
        {
            if (string.IsNullOrEmpty(slug) || Slug == slug)
                return; // No change required

            Ensure.IsNotAll(slug, nameof(Slug));
            Ensure.SlugIsValid(slug);

            Slug = slug;

            if (Id != null) DomainEvents.Raise(new TenantSlugChangedDomainEvent(Id.ToTenantId()));
        }

        /// <summary>
        /// Enable and Disable only flip the flag and raise no domain event.
        /// </summary>
        public void Enable()
        {
            IsDisabled = false;
        }

        public void Disable()
        {
            IsDisabled = true;
        }

        /// <summary>
        /// The cb value comes from CacheBuster.MakeKey applied to this tenant as an IHaveLogo.
        /// </summary>
        public string GenerateLogoUrl()
        {
            return UrlTemplate.Resolve(Route.Api.ForSpace(SpaceId).Tenants.Logo, new { id = Id, cb = CacheBuster.MakeKey((IHaveLogo)this) }, false);
        }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public Icon? Icon { get; private set; }

        /// <summary>
        /// The copy records this tenant's Id as ClonedFromTenantId and keeps the disabled state. A
        /// null description becomes empty because ChangeDescription rejects null.
        /// </summary>
        public Tenant Clone(TenantId newId, string newName, string newSlug, string? newDescription)
        {
            var tenant = new Tenant(
                                    SpaceId,
                                    newId,
                                    newName,
                                    newSlug,
                                    newDescription ?? string.Empty,
                                    IsDisabled,
                                    Id);
            // Copying the tags through ChangeTenantTags raises a TenantTagsChangedDomainEvent on
            // the new tenant whenever the source has tags. The logo, icon and custom fields are
            // not copied.
            tenant.ChangeTenantTags(TenantTags.Select(x => x.TagId));
            tenant.ChangeProjectEnvironments(GetProjectEnvironments());
            return tenant;
        }

        /// <summary>
        /// The check prevents a second TenantDeletedDomainEvent when deletion is raised more than
        /// once on the same instance.
        /// </summary>
        public override void RaiseDeleted()
        {
            if (DomainEvents.Any(e => e is TenantDeletedDomainEvent))
            {
                return;
            }

            DomainEvents.Raise(new TenantDeletedDomainEvent(this));
        }

        public TenantAudit Audit()
        {
            return new TenantAudit(this);
        }

        /// <summary>
        /// Rebuilds a tenant from an export model, including LastModified, without validation or
        /// events. Each project's environment ids become a new entry.
        /// </summary>
        private Tenant(TenantExport input)
        {
            Id = input.Id;
            Name = input.Name;
            SpaceId = input.SpaceId;
            Slug = input.Slug;
            ClonedFromTenantId = input.ClonedFromTenantId;
            Description = input.Description;
            IsDisabled = input.IsDisabled;
            LogoAttachmentKey = input.LogoAttachmentKey;
            LogoAttachmentMimeType = input.LogoAttachmentMimeType;
            Icon = input.Icon != null ? Icon.Import(input.Icon) : null;
            LastModified = input.LastModified;
            projectEnvironments = input.ProjectEnvironments
                                       .Select(kv => new TenantProjectEnvironments(kv.Key, kv.Value.ToList()))
                                       .ToList();
            tenantTags = input.TenantTags == null
                ? null
                : new HashSet<TenantTag>(input.TenantTags.Select(t => new TenantTag(t)));
        }
        /// <summary>
        /// Import and Export convert between Tenant and TenantExport through the private
        /// constructor and TenantExport's constructor.
        /// </summary>
        public static Tenant Import(TenantExport other) => new(other);
        public TenantExport Export() { return new TenantExport(this); }
    }
}
