/*
 * Read model with one row per combination of tenant, project, library variable set and variable
 * template, enforced by a unique constraint. Each row also holds a set of environments. The
 * constructor copies ids from the given tenant, project and space, and stores the template id,
 * optional library variable set id and owner type as given. Environments are value-equal records
 * of this row's Id and an environment id. AddEnvironment, RemoveEnvironment and ClearEnvironments
 * change that set, and EF maps it as an owned collection in its own table. Access is declared
 * against VariableView permission scoped by projects, environments and tenants.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Infrastructure.Signing;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence.Auditing;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Tenants
{
    [Table("TenantMissingVariablesReadModel")]
    [SkipAutomaticAuditing]
    [UniqueConstraint("TenantMissingVariablesReadModelUnique", "A missing variable entry already exists for this tenant, project, library variable set, and variable template combination.", nameof(TenantId), nameof(ProjectId), nameof(LibraryVariableSetId), nameof(VariableTemplateId))]
    public class TenantMissingVariablesReadModel :
        Aggregate,
        IId<int>,
        ICanBePersisted,
        IMayHaveSpace,
        IAmExcludedFromAuditFilterDocumentTypes
    {
        /// <summary>
        /// HashSet with record value equality: adding the same Id and environment pair twice keeps
        /// one entry, and removal matches on those values rather than on object identity.
        /// </summary>
        readonly HashSet<TenantMissingVariableEnvironmentRecord> environments = [];

        public TenantMissingVariablesReadModel(
            Tenant tenant,
            Project project,
            string variableTemplateId,
            string? libraryVariableSetId,
            string ownerType,
            Space space
        )
        {
            TenantId = tenant.Id.ToTenantId();
            ProjectId = project.Id.ToProjectId();
            VariableTemplateId = variableTemplateId;
            LibraryVariableSetId = libraryVariableSetId;
            OwnerType = ownerType;
            SpaceId = space.Id.ToSpaceId();
        }

        protected TenantMissingVariablesReadModel()
        {
        }

        public int Id { get; internal set; }

        public TenantId TenantId { get; private init; } = null!;

        public ProjectId ProjectId { get; private init; } = null!;

        public string VariableTemplateId { get; private init; } = null!;

        /// <summary>
        /// Nullable, and the only id column left optional in the configuration below.
        /// </summary>
        public string? LibraryVariableSetId { get; private init; }

        public string OwnerType { get; private init; } = null!;

        public SpaceId SpaceId { get; private init; } = null!;

        /// <summary>
        /// Exposes the backing set read-only; EF maps this property as the owned collection.
        /// </summary>
        public IReadOnlySet<TenantMissingVariableEnvironmentRecord> MissingVariablesEnvironments => this.environments;

        public void AddEnvironment(DeploymentEnvironmentBase environment)
        {
            // The record takes Id as it is at call time; on an instance whose Id has not been
            // assigned yet, that is the int default 0.
            environments.Add(new TenantMissingVariableEnvironmentRecord(Id, environment.Id.ToDeploymentEnvironmentId()));
        }

        public void RemoveEnvironment(DeploymentEnvironmentBase environment)
        {
            // Builds an equal record from the current Id and environment id so the set can find
            // it; removing an environment that is absent does nothing.
            environments.Remove(new TenantMissingVariableEnvironmentRecord(Id, environment.Id.ToDeploymentEnvironmentId()));
        }

        public void ClearEnvironments()
        {
            environments.Clear();
        }
    }

    /// <summary>
    /// Owned row type whose primary key is both fields together; TenantMissingVariablesReadModelId
    /// is also the foreign key back to the owning read model.
    /// </summary>
    [Table("TenantMissingVariablesEnvironment")]
    public record TenantMissingVariableEnvironmentRecord(int TenantMissingVariablesReadModelId, DeploymentEnvironmentId EnvironmentId) { };

    public class TenantMissingVariablesReadModelEntityTypeConfiguration : IEntityTypeConfiguration<TenantMissingVariablesReadModel>
    {
        public void Configure(EntityTypeBuilder<TenantMissingVariablesReadModel> builder)
        {
            builder.HasKey(x => x.Id);
            builder.Property(x => x.TenantId)
                   .HasMaxLength(50)
                   .IsRequired();

            builder.Property(x => x.ProjectId)
                   .HasMaxLength(50)
                   .IsRequired();

            builder.Property(x => x.VariableTemplateId)
                .HasMaxLength(50)
                .IsRequired();

            builder.Property(x => x.LibraryVariableSetId)
                .HasMaxLength(50);

            // Owner type is limited to 20 characters, shorter than the 50 allowed for the ids.
            builder.Property(x => x.OwnerType)
                .HasMaxLength(20)
                .IsRequired();

            builder.Property(x => x.SpaceId)
                   .HasMaxLength(50)
                   .IsRequired();

            builder.Property(x => x.DataVersion).IsRowVersion();
            // Maps the set to the TenantMissingVariablesEnvironment table named on the record, one
            // row per environment, keyed by owner id and environment id.
            builder.OwnsMany(x => x.MissingVariablesEnvironments, envBuilder =>
            {
                envBuilder.HasKey(nameof(TenantMissingVariableEnvironmentRecord.TenantMissingVariablesReadModelId), nameof(TenantMissingVariableEnvironmentRecord.EnvironmentId));
                envBuilder.Property(x => x.TenantMissingVariablesReadModelId)
                          .IsRequired();

                envBuilder.Property(x => x.EnvironmentId)
                          .HasMaxLength(50)
                          .IsRequired();

                // Ties each record's TenantMissingVariablesReadModelId to the owner's Id, the same
                // value the record was built with in AddEnvironment.
                envBuilder.WithOwner()
                          .HasForeignKey(x => x.TenantMissingVariablesReadModelId);
            });
        }
    }

    public class TenantMissingVariablesReadModelRestrictionDefinition : SpaceDocumentRestrictionDefinition<TenantMissingVariablesReadModel, int>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<TenantMissingVariablesReadModel, int> restrictionBuilder)
        {
            // Delegates view checks to TenantMissingVariablesReadModelRestriction below.
            return restrictionBuilder.AddCustomRestriction<TenantMissingVariablesReadModelRestriction>();
        }
    }

    [ApplicableSpacePermissions(Permission.VariableView, PermissionScoping.Projects | PermissionScoping.Environments | PermissionScoping.Tenants)]
    public class TenantMissingVariablesReadModelRestriction : SpaceDocumentRestriction<TenantMissingVariablesReadModel>
    {
        public override IRestrictionFilter<TenantMissingVariablesReadModel, ISpacePartitionPrincipal> CanViewFilters
        {
            get { return new TenantMissingVariablesReadModelRestrictionFilter(); }
        }
        public override RestrictionResult CanViewDocumentType(ISpacePartitionPrincipal principal)
        {
            return RestrictionResult.Veto("Not implemented");
        }

        public class TenantMissingVariablesReadModelRestrictionFilter : ISpacePartitionRestrictionFilter<TenantMissingVariablesReadModel>
        {
            public System.Linq.Expressions.Expression<Func<TenantMissingVariablesReadModel, bool>> CreateExpressionFilterConditionFor(
                ISpacePartitionPrincipal principal,
                IQueryFactory queryFactory)
            {
                return null;
            }

            public RestrictionResult ShouldInclude(TenantMissingVariablesReadModel model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                return RestrictionResult.Veto("Not implemented");
            }
        }
    }
}
