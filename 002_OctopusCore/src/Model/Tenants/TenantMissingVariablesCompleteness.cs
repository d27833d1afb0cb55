/*
 * Stores one marker row per tenant and project pair within a space. A unique constraint on
 * TenantId and ProjectId enforces that pairing. Each row holds an int key plus the three ids,
 * which the constructor takes from the supplied tenant, project and space. The EF configuration
 * limits each id to 50 characters, requires all three and uses DataVersion as a row version for
 * optimistic concurrency. The restriction definition applies no space-level restrictions to this
 * type.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Infrastructure.Signing;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Auditing;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Tenants
{
    [Table("TenantMissingVariablesCompleteness")]
    [SkipAutomaticAuditing]
    [UniqueConstraint("TenantMissingVariablesCompletenessUnique", "A missing variable completeness entry already exists for this tenant and project.", nameof(TenantId), nameof(ProjectId))]
    public class TenantMissingVariablesCompleteness :
        Aggregate,
        IId<int>,
        ICanBePersisted,
        IMayHaveSpace,
        IAmExcludedFromAuditFilterDocumentTypes
    {
        public TenantMissingVariablesCompleteness(
            Tenant tenant,
            Project project,
            Space space
        )
        {
            TenantId = tenant.Id.ToTenantId();
            ProjectId = project.Id.ToProjectId();
            SpaceId = space.Id.ToSpaceId();
        }

        /// <summary>
        /// Parameterless constructor for EF to materialise rows; it leaves the ids unset.
        /// </summary>
        protected TenantMissingVariablesCompleteness()
        {
        }

        /// <summary>
        /// Int key set as the primary key below; the internal setter lets code in this assembly
        /// assign it.
        /// </summary>
        public int Id { get; internal set; }

        public TenantId TenantId { get; private set; }

        public ProjectId ProjectId { get; private set; }

        public SpaceId SpaceId { get; private set; }
    }

    public class TenantMissingVariablesCompletenessEntityTypeConfiguration : IEntityTypeConfiguration<TenantMissingVariablesCompleteness>
    {
        public void Configure(EntityTypeBuilder<TenantMissingVariablesCompleteness> builder)
        {
            builder.HasKey(x => x.Id);
            builder.Property(x => x.TenantId)
                   .HasMaxLength(50)
                   .IsRequired();

            builder.Property(x => x.ProjectId)
                   .HasMaxLength(50)
                   .IsRequired();

            builder.Property(x => x.SpaceId)
                   .HasMaxLength(50)
                   .IsRequired();
            builder.Property(x => x.DataVersion).IsRowVersion();
        }
    }

    public class TenantMissingVariablesCompletenessRestrictionDefinition : SpaceDocumentRestrictionDefinition<TenantMissingVariablesCompleteness, int>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<TenantMissingVariablesCompleteness, int> restrictionBuilder)
        {
            return restrictionBuilder.NoRestrictions();
        }
    }
}
