/*
 * Holds one user's dashboard filter settings within a space: which projects, environments,
 * tenants, tags, releases and project groups to include, plus an optional project limit. Release
 * ids, project group ids and the limit live in a nested JsonColumn object, which Entity Framework
 * stores as a single column named Json, and the public properties forward to it. Instances come
 * from the JSON constructor, the public constructor or Import from an export model. Export and
 * Audit turn them back into those models.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Features.DashboardConfiguration.MessageContracts;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Dashboards
{
    [GenerateIExportable]
    [GenerateIAuditable]
    public partial class DashboardConfiguration : IDocument, ICanChangeSpace, IExportable<DashboardConfiguration, DashboardConfigurationExport>, IAuditable<DashboardConfigurationAudit>
    {
        [GenerateIDeepCloneable]
        [GenerateIEquatable]
        internal partial class JsonColumn : IDeepCloneable<JsonColumn>, IEquatable<JsonColumn>
        {
            /// <summary>
            /// Both id collections start empty, so a new column never returns null for them, while
            /// ProjectLimit starts as null.
            /// </summary>
            public ReferenceCollection<ReleaseId> IncludedReleaseIds { get; set; } = new();
            public int? ProjectLimit { get; set; }
            public ReferenceCollection IncludedProjectGroupIds { get; set; } = new();

            public JsonColumn()
            {
            }

            /// <summary>
            /// Copy constructor behind DeepClone: each collection is rebuilt from the source's
            /// items, so adding or removing ids on the clone leaves the source unchanged, and a
            /// null collection stays null.
            /// </summary>
            protected JsonColumn(JsonColumn source)
            {
                IncludedProjectGroupIds = source.IncludedProjectGroupIds is null ? null : new ReferenceCollection(source.IncludedProjectGroupIds.Select(item => item));
                IncludedReleaseIds = source.IncludedReleaseIds is null ? null : new ReferenceCollection<ReleaseId>(source.IncludedReleaseIds.Select(item => item));
                ProjectLimit = source.ProjectLimit;
            }

            public virtual JsonColumn DeepClone() => new JsonColumn(this);

            /// <summary>
            /// Equal only when both id collections pass EquatableHelpers.ReadOnlySetsEqual and the
            /// limits match, with two null limits counting as a match; a null argument gives false.
            /// </summary>
            public virtual bool Equals(JsonColumn other)
            {
                if (other is null)
                    return false;
                if (ReferenceEquals(this, other))
                    return true;
                if (!EquatableHelpers.ReadOnlySetsEqual<string>(IncludedProjectGroupIds, other.IncludedProjectGroupIds))
                    return false;
                if (!EquatableHelpers.ReadOnlySetsEqual<ReleaseId>(IncludedReleaseIds, other.IncludedReleaseIds))
                    return false;
                return ProjectLimit == other.ProjectLimit;
            }

            /// <summary>
            /// An argument that is not a JsonColumn becomes null through the as cast and so
            /// compares unequal.
            /// </summary>
            public override bool Equals(object obj) => Equals(obj as JsonColumn);

            /// <summary>
            /// Adds project group ids, then release ids, then the limit, skipping null collections,
            /// null elements and an unset limit; for example, empty collections with a limit of 5
            /// feed only the value 5 into the hash.
            /// </summary>
            public override int GetHashCode()
            {
                var hash = new HashCode();
                if (IncludedProjectGroupIds is not null)
                {
                    foreach (var projectGroupId in IncludedProjectGroupIds)
                    {
                        if (projectGroupId is not null)
                            hash.Add(projectGroupId);
                    }
                }
                if (IncludedReleaseIds is not null)
                {
                    foreach (var releaseId in IncludedReleaseIds)
                    {
                        if (releaseId is not null)
                            hash.Add(releaseId);
                    }
                }
                if (ProjectLimit.HasValue)
                    hash.Add(ProjectLimit.Value);
                return hash.ToHashCode();
            }
        }
        /// <summary>
        /// Private backing object for the three NotMapped properties below. Its initializer runs
        /// before any constructor body, so the forwarding setters used by the import constructor
        /// always find an object to write into.
        /// </summary>
        JsonColumn Json { get; set; } = new();

        /// <summary>
        /// Used by JSON deserialization with a raw string id. It starts every plain filter
        /// collection empty, while the Json column keeps the defaults from its own initializers.
        /// </summary>
        [JsonConstructor]
        DashboardConfiguration(SpaceId spaceId, string id, string userId)
        {
            SpaceId = spaceId;
            Id = id;
            UserId = userId;
            IncludedEnvironmentIds = new ReferenceCollection<DeploymentEnvironmentId>();
            IncludedProjectIds = new ReferenceCollection<ProjectId>();
            IncludedTenantIds = new ReferenceCollection<TenantId>();
            IncludedTenantTags = new ReferenceCollection();
            IncludedProjectTags = new ReferenceCollection();
            IncludedEnvironmentTags = new ReferenceCollection();
        }

        /// <summary>
        /// Takes a typed id and unwraps its Value for the private constructor.
        /// </summary>
        public DashboardConfiguration(SpaceId spaceId, DashboardConfigurationId id, string userId) : this(spaceId, id.Value, userId)
        {
        }

        public string Id { get; private set; }
        public SpaceId SpaceId { get; private set; }
        public string UserId { get; private set; }

        /// <summary>
        /// The id doubles as the name INamed requires.
        /// </summary>
        string INamed.Name => Id;

        public ReferenceCollection<ProjectId> IncludedProjectIds { get; private set; }
        public ReferenceCollection<DeploymentEnvironmentId> IncludedEnvironmentIds { get; private set; }

        /// <summary>
        /// NotMapped keeps Entity Framework from giving these forwarding properties their own
        /// columns, so their values reach the database only through the Json property.
        /// </summary>
        [NotMapped]
        public ReferenceCollection<ReleaseId> IncludedReleaseIds
        {
            get => Json.IncludedReleaseIds;
            private set => Json.IncludedReleaseIds = value;
        }
        [NotMapped]
        public int? ProjectLimit
        {
            get => Json.ProjectLimit;
            private set => Json.ProjectLimit = value;
        }
        [NotMapped]
        public ReferenceCollection IncludedProjectGroupIds
        {
            get => Json.IncludedProjectGroupIds;
            private set => Json.IncludedProjectGroupIds = value;
        }

        public ReferenceCollection<TenantId> IncludedTenantIds { get; private set; }

        public ReferenceCollection IncludedTenantTags { get; private set; }
        public ReferenceCollection IncludedProjectTags { get; private set; }
        public ReferenceCollection IncludedEnvironmentTags { get; private set; }

        /// <summary>
        /// Alias returning the same collection as IncludedTenantTags; JsonIgnore keeps it from
        /// being serialized a second time.
        /// </summary>
        [JsonIgnore]
        public ReferenceCollection TenantTags => IncludedTenantTags;

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        /// <summary>
        /// Writes through to the Json column; passing null removes the limit.
        /// </summary>
        public void ChangeProjectLimit(int? newLimit)
        {
            ProjectLimit = newLimit;
        }

        public DashboardConfigurationAudit Audit()
        {
            return new DashboardConfigurationAudit(this);
        }

        /// <summary>
        /// Rebuilds an entity from its export model, copying every collection so later edits to the
        /// export don't reach the entity. A null collection in the export stays null here, unlike
        /// the JSON constructor, which always creates empty ones.
        /// </summary>
        DashboardConfiguration(DashboardConfigurationExport input)
        {
            Id = input.Id;
            SpaceId = input.SpaceId;
            UserId = input.UserId;
            IncludedProjectGroupIds = input.IncludedProjectGroupIds is null ? null : new ReferenceCollection(input.IncludedProjectGroupIds.Select(item => item));
            IncludedProjectIds = input.IncludedProjectIds is null ? null : new ReferenceCollection<ProjectId>(input.IncludedProjectIds.Select(item => item));
            IncludedEnvironmentIds = input.IncludedEnvironmentIds is null ? null : new ReferenceCollection<DeploymentEnvironmentId>(input.IncludedEnvironmentIds.Select(item => item));
            IncludedReleaseIds = input.IncludedReleaseIds is null ? null : new ReferenceCollection<ReleaseId>(input.IncludedReleaseIds.Select(item => item));
            ProjectLimit = input.ProjectLimit;
            IncludedTenantIds = input.IncludedTenantIds is null ? null : new ReferenceCollection<TenantId>(input.IncludedTenantIds.Select(item => item));
            IncludedTenantTags = input.IncludedTenantTags is null ? null : new ReferenceCollection(input.IncludedTenantTags.Select(item => item));
            IncludedProjectTags = input.IncludedProjectTags is null ? null : new ReferenceCollection(input.IncludedProjectTags.Select(item => item));
            IncludedEnvironmentTags = input.IncludedEnvironmentTags is null ? null : new ReferenceCollection(input.IncludedEnvironmentTags.Select(item => item));
        }

        public static DashboardConfiguration Import(DashboardConfigurationExport other) => new DashboardConfiguration(other);

        public DashboardConfigurationExport Export() => new DashboardConfigurationExport(this);
    }
}
