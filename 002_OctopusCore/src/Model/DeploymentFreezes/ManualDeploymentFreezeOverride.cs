/*
 * Models a manual override of deployment freezes and maps it to the database with Entity Framework
 * Core. DeploymentFreezeOverride holds the id, override type and deployment id. In its creating
 * constructor it checks the deployment, user and reason, then stores them through the abstract
 * Reason and UserId setters. ManualDeploymentFreezeOverride keeps Reason, UserId and the
 * overridden freeze ids in a nested JsonColumn object, which its entity configuration persists as
 * one Json column through an injected converter and comparer. The base configuration stores both
 * override kinds in one hierarchy told apart by FreezeOverrideType, and the two audit classes copy
 * an override's values into read-only snapshots.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Autofac;
using Autofac.Features.AttributeFilters;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.DeploymentFreezes {
    /// <summary>
    /// The ManualDeploymentFreezeOverride is used when a deployment gets overridden manually.
    /// </summary>
    

    [GenerateIAuditable]
    public partial class ManualDeploymentFreezeOverride : DeploymentFreezeOverride, IAuditable<ManualDeploymentFreezeOverrideAudit>, IAmExcludedFromAuditFilterDocumentTypes {
        /// <summary>
        /// Holds the values this override keeps outside ordinary columns; the entity configuration
        /// turns the whole object into the Json column, so a value added here travels inside that
        /// column rather than getting its own.
        /// </summary>
        protected internal class JsonColumn : IDeepCloneable<JsonColumn> {
            /// <summary>
            /// These are the freezes that were overridden.
            /// </summary>
            public ReferenceCollection<DeploymentFreezeId> FreezeIds { get; set; } = new ReferenceCollection<DeploymentFreezeId>();

            /// <summary>
            /// An override can have a reason. This is optional.
            /// </summary>
            public string? Reason { get; set; }

            /// <summary>
            /// Who created the override.
            /// Users can be deleted, so instead of using a FK we'll just store the reference internally as a string. 
            /// </summary>
            public UserId? UserId { get; set; }

            /// <summary>
            /// Builds a new JsonColumn in which FreezeIds goes through its own Clone call while
            /// Reason and UserId are assigned as they stand.
            /// </summary>
            public JsonColumn DeepClone() {
                return new JsonColumn {
                    FreezeIds = FreezeIds.Clone(),
                    Reason = Reason,
                    UserId = UserId
                };
            }
        }

        /// <summary>
        /// Backs FreezeIds, Reason and UserId. C# runs this initializer before the base
        /// constructor, so when the base constructor calls the overridden UserId and Reason
        /// setters, they find a JsonColumn to write into rather than null.
        /// </summary>
        protected JsonColumn Json { get; set; } = new();
       
        /// <summary>
        /// Used when the object is rebuilt from stored data: it takes only the values kept in their
        /// own columns, and FreezeIds, Reason and UserId are not parameters because they come from
        /// the Json property.
        /// </summary>
        [JsonConstructor]
        private ManualDeploymentFreezeOverride(DeploymentFreezeOverrideId id, DeploymentId deploymentId, DeploymentFreezeOverrideType freezeOverrideType): base(id, deploymentId, freezeOverrideType) {}

        /// <summary>
        /// Creates a new override: the base constructor checks and stores the deployment id, user
        /// id and reason, then the ids of the given freezes are added to FreezeIds; an empty
        /// freezes collection leaves FreezeIds empty.
        /// </summary>
        public ManualDeploymentFreezeOverride(DeploymentFreezeOverrideId id, Deployment deployment, IReadOnlyCollection<DeploymentFreeze> freezes, User user, string reason) : base(id, deployment, user, DeploymentFreezeOverrideType.Manual, reason) {
            FreezeIds.AddRange(freezes.Select(freeze => freeze.Id));
        }

        /// <summary>
        /// Not mapped as its own column because it reads and writes Json.FreezeIds, so it is
        /// persisted only as part of the Json column.
        /// </summary>
        [NotMapped]
        public ReferenceCollection<DeploymentFreezeId> FreezeIds {
            get => Json.FreezeIds;
            protected set => Json.FreezeIds = value;
        }

        /// <summary>
        /// Overrides the abstract base property so the reason lives in the Json column;
        /// ChangeReason in the base constructor writes through this setter.
        /// </summary>
        [NotMapped]
        public override string? Reason {
            get => Json.Reason;
            protected set => Json.Reason = value;
        }

        /// <summary>
        /// ChangeUserId in the base constructor sets the user through this setter, which routes it
        /// into the Json column instead of a mapped column.
        /// </summary>
        [NotMapped]
        public override UserId? UserId {
            get => Json.UserId;
            protected set => Json.UserId = value;
        }
        
        /// <summary>
        /// FreezeIds is copied into a new set by the audit constructor, so ids added to this
        /// override later do not show up in an audit already taken.
        /// </summary>
        public ManualDeploymentFreezeOverrideAudit Audit() {
            return new(this);
        }
    }

    /// <summary>
    /// Shared base of the manual and auto-scale overrides, stored as one hierarchy in which the
    /// FreezeOverrideType column picks the subclass. Reason and UserId are abstract, so each
    /// subclass decides where they are stored.
    /// </summary>
    public abstract class DeploymentFreezeOverride : Aggregate, IId<DeploymentFreezeOverrideId>, ICanBePersisted {
        /// <summary>
        /// Rebuilding path: assigns the given values directly, without the checks the creating
        /// constructor runs.
        /// </summary>
        [JsonConstructor]
        protected DeploymentFreezeOverride(DeploymentFreezeOverrideId id, DeploymentId deploymentId, DeploymentFreezeOverrideType freezeOverrideType) {
            Id = id;
            DeploymentId = deploymentId;
            FreezeOverrideType = freezeOverrideType;
        }

        /// <summary>
        /// Creating path. ChangeUserId and ChangeReason reach the abstract setters, so they run
        /// subclass code before the subclass constructor body; any subclass state those setters use
        /// must already exist from initializers.
        /// </summary>
        protected DeploymentFreezeOverride(DeploymentFreezeOverrideId id, Deployment deployment, User user, DeploymentFreezeOverrideType overrideType, string reason) {
            Id = id;
            ChangeDeploymentId(deployment);
            ChangeUserId(user);
            FreezeOverrideType = overrideType;
            ChangeReason(reason);
        }

        public DeploymentFreezeOverrideId Id { get; private set; }
        public DeploymentFreezeOverrideType FreezeOverrideType { get; private set; }
        public DeploymentId DeploymentId { get; private set; }
        
        [NotMapped] public abstract string? Reason { get; protected set; }
        [NotMapped] public abstract UserId? UserId { get; protected set; }

        /// <summary>
        /// MemberNotNull tells the compiler DeploymentId is set once this returns. Ensure.IdIsValid
        /// runs on the deployment's id before the assignment.
        /// </summary>
        [MemberNotNull(nameof(DeploymentId))]
        private void ChangeDeploymentId(Deployment deployment) {
            Ensure.IdIsValid(deployment.Id.Value, nameof(DeploymentId));
            DeploymentId = deployment.Id;
        }

        /// <summary>
        /// Takes only the user's id, not the User object, and assigns it through the abstract
        /// UserId setter, which the subclass routes to its own storage.
        /// </summary>
        [MemberNotNull(nameof(UserId))]
        private void ChangeUserId(User user) {
            Ensure.IdIsValid(user.Id.Value, nameof(UserId));
            UserId = user.Id;
        }
        
        /// <summary>
        /// The check runs before the value reaches the abstract Reason setter. Reason stays
        /// nullable on the property because the rebuilding constructor does not go through this
        /// method.
        /// </summary>
        [MemberNotNull(nameof(Reason))]
        private void ChangeReason(string reason) {
            Ensure.IsNotNullOrWhitespace(reason, nameof(Reason));
            Reason = reason;
        }
    }

    /// <summary>
    /// The ManualDeploymentFreezeOverrideAudit is used for audit purposes when a deployment gets overridden manually.
    /// </summary>
    public class ManualDeploymentFreezeOverrideAudit {
        /// <summary>
        /// Takes a snapshot of the override. FreezeIds is copied into a new HashSet, so repeated
        /// ids collapse: two entries of the same freeze id give a set of one. The other values are
        /// assigned as read.
        /// </summary>
        public ManualDeploymentFreezeOverrideAudit(ManualDeploymentFreezeOverride input) {
            FreezeIds = input.FreezeIds == null
                            ? null
                            : new HashSet<DeploymentFreezeId>(input.FreezeIds.Select(freeze => freeze));

            Reason = input.Reason;
            UserId = input.UserId;

            Id = input.Id;
            FreezeOverrideType = input.FreezeOverrideType;
            DeploymentId = input.DeploymentId;
        }

        /// <summary>
        /// These are the freezes that were overridden.
        /// </summary>
        public HashSet<DeploymentFreezeId> FreezeIds { get; } = new HashSet<DeploymentFreezeId>();

        /// <summary>
        /// An override can have a reason. This is optional.
        /// </summary>
        public string? Reason { get; }

        /// <summary>
        /// Who created the override.
        /// Users can be deleted, so instead of using a FK we'll just store the reference internally as a string. 
        /// </summary>
        public UserId? UserId { get; }

        public DeploymentFreezeOverrideType FreezeOverrideType { get; }

        public DeploymentFreezeOverrideId Id { get; }

        public DeploymentId DeploymentId { get; }
    }

    /// <summary>
    /// The AutoScaleDeploymentFreezeOverrideAudit is used for audit purposes when a deployment gets overridden due to auto-scaling.
    /// </summary>
    public class AutoScaleDeploymentFreezeOverrideAudit {
        /// <summary>
        /// Copies the same values as the manual audit except FreezeIds, for which this audit has no
        /// property.
        /// </summary>
        public AutoScaleDeploymentFreezeOverrideAudit(AutoScaleDeploymentFreezeOverride input) {
            Reason = input.Reason;
            UserId = input.UserId;
            Id = input.Id;
            FreezeOverrideType = input.FreezeOverrideType;
            DeploymentId = input.DeploymentId;
        }

        public string? Reason { get; }
        public UserId? UserId { get; }
        public DeploymentFreezeOverrideType FreezeOverrideType { get; }
        public DeploymentFreezeOverrideId Id { get; }
        public DeploymentId DeploymentId { get; }
    }

    /// <summary>
    /// Maps the auto-scale override's Json property by its string name to a column also called
    /// Json, converting the JsonColumn object to the stored value and back.
    /// </summary>
    internal class AutoScaleDeploymentFreezeOverrideEntityTypeConfiguration : IEntityTypeConfiguration<AutoScaleDeploymentFreezeOverride> {
        /// <summary>
        /// Injected rather than created here. The comparer lets EF Core notice changes made inside
        /// the JsonColumn object, such as an id added to a collection, which a plain reference
        /// comparison would miss.
        /// </summary>
        private JsonValueConverter<AutoScaleDeploymentFreezeOverride.JsonColumn> converter;
        private JsonValueComparer<AutoScaleDeploymentFreezeOverride.JsonColumn> jsonValueComparer;

        public AutoScaleDeploymentFreezeOverrideEntityTypeConfiguration(JsonValueConverter<AutoScaleDeploymentFreezeOverride.JsonColumn> converter,
                                                                        JsonValueComparer<AutoScaleDeploymentFreezeOverride.JsonColumn> jsonValueComparer) {
            this.converter = converter;
            this.jsonValueComparer = jsonValueComparer;
        }

        public void Configure(EntityTypeBuilder<AutoScaleDeploymentFreezeOverride> builder) {
            builder.Property("Json")
                   .HasColumnName("Json")
                   .HasConversion(converter, jsonValueComparer);
        }
    }

    /// <summary>
    /// Same mapping for the manual override: its Json property is protected, so it is named by
    /// string rather than by lambda and stored in the Json column through the injected converter
    /// and comparer.
    /// </summary>
    internal class ManualDeploymentFreezeOverrideEntityTypeConfiguration : IEntityTypeConfiguration<ManualDeploymentFreezeOverride> {
        private JsonValueConverter<ManualDeploymentFreezeOverride.JsonColumn> converter;
        private JsonValueComparer<ManualDeploymentFreezeOverride.JsonColumn> jsonValueComparer;

        public ManualDeploymentFreezeOverrideEntityTypeConfiguration(JsonValueConverter<ManualDeploymentFreezeOverride.JsonColumn> converter,
                                                                     JsonValueComparer<ManualDeploymentFreezeOverride.JsonColumn> jsonValueComparer) {
            this.converter = converter;
            this.jsonValueComparer = jsonValueComparer;
        }

        public void Configure(EntityTypeBuilder<ManualDeploymentFreezeOverride> builder) {
            builder.Property("Json")
                   .HasColumnName("Json")
                   .HasConversion(converter, jsonValueComparer);
        }
    }

    /// <summary>
    /// Configures the storage shared by all override kinds.
    /// </summary>
    public class DeploymentFreezeOverrideEntityTypeConfiguration : IEntityTypeConfiguration<DeploymentFreezeOverride> {
        public void Configure(EntityTypeBuilder<DeploymentFreezeOverride> builder) {
            // FreezeOverrideType doubles as the discriminator: AutoScale rows load as
            // AutoScaleDeploymentFreezeOverride and Manual rows as ManualDeploymentFreezeOverride.
            builder.HasDiscriminator(d => d.FreezeOverrideType)
                   .HasValue<AutoScaleDeploymentFreezeOverride>(DeploymentFreezeOverrideType.AutoScale)
                   .HasValue<ManualDeploymentFreezeOverride>(DeploymentFreezeOverrideType.Manual);

            // The enum is stored by member name, so renaming a member would stop it matching rows
            // written under the old name.
            builder.Property(d => d.FreezeOverrideType).HasConversion<string>();
            builder.Property(d => d.DeploymentId).IsRequired(true);
            // DataVersion acts as a concurrency token: an update based on a stale DataVersion
            // fails instead of overwriting a newer row.
            builder.Property(d => d.DataVersion)
                   .IsRowVersion();

            // Relates each override to one deployment, with no navigation property on either side.
            builder.HasOne<Deployment>()
                   .WithMany();
        }
    }
}
