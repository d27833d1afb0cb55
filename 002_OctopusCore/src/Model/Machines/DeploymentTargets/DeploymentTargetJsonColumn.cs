/*
 * DeploymentTargetJsonColumn holds the deployment target fields that are stored together in one
 * JSON column and deep-copies itself through a copy constructor.
 * DeploymentTargetEntityTypeConfiguration tells EF Core how to persist DeploymentTarget. It stores
 * the protected Json property through the qso field using the injected converter and comparer,
 * stores Roles through its field, and stores Tags as owned rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.TargetTags;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Machines.DeploymentTargets
{
    [GenerateIDeepCloneable]
    public partial class DeploymentTargetJsonColumn : JsonColumn, IDeepCloneable<DeploymentTargetJsonColumn>
    {
        public bool IsDynamic { get; set; }
        public bool IsCreatedByScript { get; set; }

        /// <summary>
        /// Nullable, so an unset mode lets DeploymentTarget derive one from its tenant ids and
        /// tags.
        /// </summary>
        public TenantedDeploymentMode? TenantedDeploymentParticipation { get; set; }

        [AuditRelatedCollection]
        public ReferenceCollection<ProjectId> ProjectIds { get; } = new ReferenceCollection<ProjectId>();

        public DeploymentTargetJsonColumn()
        {
        }

        /// <summary>
        /// Used by DeepClone; base(source) copies the base column state first.
        /// </summary>
        protected DeploymentTargetJsonColumn(DeploymentTargetJsonColumn source) : base(source)
        {
            IsDynamic = source.IsDynamic;
            IsCreatedByScript = source.IsCreatedByScript;

            // Builds a new collection, so the clone does not share its project list with the
            // source.
            ProjectIds = source.ProjectIds is null ? null : new ReferenceCollection<ProjectId>(source.ProjectIds);
            TenantedDeploymentParticipation = source.TenantedDeploymentParticipation;
        }

        public override DeploymentTargetJsonColumn DeepClone()
        {
            return new DeploymentTargetJsonColumn(this);
        }
    }

    public class DeploymentTargetEntityTypeConfiguration : IEntityTypeConfiguration<DeploymentTarget>
    {
        /// <summary>
        /// The comparer decides whether the JSON object has changed for EF change tracking; the
        /// converter turns it to and from the stored column value.
        /// </summary>
        JsonValueComparer<DeploymentTargetJsonColumn> comparer;
        JsonValueConverter<DeploymentTargetJsonColumn> converter;

        public DeploymentTargetEntityTypeConfiguration(
            JsonValueComparer<DeploymentTargetJsonColumn> comparer,
            JsonValueConverter<DeploymentTargetJsonColumn> converter)
        {
            this.comparer = comparer;
            this.converter = converter;
        }

        public void Configure(EntityTypeBuilder<DeploymentTarget> builder)
        {
            // String names are needed because Json is protected and cannot be reached by a lambda
            // here; "qso" must match the field in DeploymentTarget.
            builder.Property("Json").HasField("qso").HasConversion(converter, comparer);

            // Field access makes EF bypass the private setter and use the roles field directly.
            builder.Property(x => x.Roles)
                .HasField("roles")
                .UsePropertyAccessMode(PropertyAccessMode.Field)
                .HasColumnName("Roles");

            // The composite key lets each tag appear at most once per machine, and the TagId index
            // supports lookups by tag.
            builder.OwnsMany(x => x.Tags, tag =>
            {
                tag.HasKey(nameof(TargetTag.MachineId), nameof(TargetTag.TagId));

                tag.WithOwner().HasForeignKey(nameof(TargetTag.MachineId));

                tag.HasIndex(nameof(TargetTag.TagId));
            });
        }
    }
}
