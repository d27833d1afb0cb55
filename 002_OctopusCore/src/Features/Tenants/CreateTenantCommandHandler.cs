/*
 * Creates a tenant, either as a copy of an existing one or from the command's own fields, then
 * publishes a creation domain event and maps the tenant to a response resource. A license check
 * runs first and is skipped when the command asks for a disabled tenant. Both paths allocate an
 * id, take the command's slug or generate one unique within the space, and add the tenant to the
 * store. The copy path then duplicates the source tenant's variables, while the fresh path
 * validates tag assignments and checks that the referenced projects and environments exist before
 * anything is saved.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Onboarding;
using Octopus.Core.Features.Projects;
using Octopus.Core.Features.Tenants.Mapping;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Tenants.Events;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Tenants
{
    public class CreateTenantCommandHandler : IHandleCommand<CreateTenantCommand, CreateTenantResponse>

    {
        readonly ICreateTenantResourceFromTenant tenantResourceCreator;
        private readonly IOctopusQueryExecutor queryExecutor;
        readonly IDomainEventBroker domainEventBroker;
        private readonly IDocumentStore<Tenant, string> tenantStore;
        private readonly IDocumentStore<TenantVariable, string> tenantVariableStore;
        private readonly ITagAssignmentValidator tagSetTypeValidator;
        private readonly IdExistenceChecker existenceChecker;
        private readonly ILicenseChecker licenseChecker;

        public CreateTenantCommandHandler(ICreateTenantResourceFromTenant tenantResourceCreator,
            IOctopusQueryExecutor queryExecutor,
            IDomainEventBroker domainEventBroker,
            IDocumentStore<Tenant, string> tenantStore,
            IDocumentStore<TenantVariable, string> tenantVariableStore,
            ITagAssignmentValidator tagSetTypeValidator,
            IdExistenceChecker existenceChecker,
            ILicenseChecker licenseChecker)

        {
            this.tenantResourceCreator = tenantResourceCreator;
            this.queryExecutor = queryExecutor;
            this.domainEventBroker = domainEventBroker;
            this.tenantStore = tenantStore;
            this.tenantVariableStore = tenantVariableStore;
            this.tagSetTypeValidator = tagSetTypeValidator;
            this.existenceChecker = existenceChecker;
            this.licenseChecker = licenseChecker;
        }

        public async Task<CreateTenantResponse> Handle(CreateTenantCommand command, CancellationToken cancellationToken)
        {
            var willBeDisabled = command.IsDisabled;
            // Only a tenant that will be enabled counts against the license. An enabled one asks
            // whether exactly one more tenant fits.
            if (!willBeDisabled && !licenseChecker.CanSafelyAddTenants(1))
            {
                throw new DomainException("You cannot create another tenant. This would exceed the limits of your current license. Please contact sales@vendor.example to upgrade your license.");
            }

            // A non-null Clone id selects the copy path. Otherwise the tenant is built from the
            // command's fields, project environments and tags.
            var newTenant = command.Clone != null ? await CloneExistingTenant(command, cancellationToken) : await CreateNewTenant(command, cancellationToken);

            // The event is published only after the Add calls (and, when copying, the variable
            // copies) have completed.
            await domainEventBroker.Publish(new TenantCreatedDomainEvent(newTenant), cancellationToken);

            return new CreateTenantResponse(tenantResourceCreator.Create(newTenant));
        }

        /// <summary>
        /// Name, slug and description come from the command, and the new id comes from the store.
        /// All other settings are whatever Tenant.Clone carries over from the source. The tenant is
        /// added before its variables are copied, so each copied variable points at a tenant id
        /// that was already added.
        /// </summary>
        private async Task<Tenant> CloneExistingTenant(CreateTenantCommand command, CancellationToken cancellationToken)
        {
            var tenantToClone = await tenantStore.GetAsync(command.Clone.Value, cancellationToken);
            var id = await tenantStore.AllocateId(cancellationToken);
            var slug = command.Slug ?? GenerateSlug(command);

            var newTenant = tenantToClone.Clone(id.ToTenantId(), command.Name, slug, command.Description);

            await tenantStore.Add(newTenant, cancellationToken);
            await CloneVariables(tenantToClone, newTenant, cancellationToken);

            return newTenant;
        }

        /// <summary>
        /// The source variables are read through the unrestricted store. The first loop then runs
        /// AssertCanView on every one of them before the second loop writes any copy. This means a
        /// failing check on any variable happens before a single copy is added.
        /// </summary>
        private async Task CloneVariables(Tenant originalTenant, Tenant newTenant, CancellationToken cancellationToken)
        {
            var originalTenantVariables = await tenantVariableStore.AsUserWithAllPermissions()
                .Query()
                .Where(tv => tv.TenantId == originalTenant.Id.ToTenantId())
                .ToListAsync(cancellationToken);

            foreach (var originalTenantVariable in originalTenantVariables)
            {
                queryExecutor.GetAccessChecker<TenantVariable>().AssertCanView(originalTenantVariable);
            }

            foreach (var originalTenantVariable in originalTenantVariables)
            {
                // Each copy gets its own freshly allocated id and is repointed at the new tenant.
                // The adds also go through the unrestricted store.
                var id = await tenantVariableStore.AllocateId(cancellationToken);
                var tenantVariableToAdd = originalTenantVariable.Clone(id, newTenant.Id.ToTenantId());
                await tenantVariableStore.AsUserWithAllPermissions().Add(tenantVariableToAdd, cancellationToken);
            }
        }

        /// <summary>
        /// A null description is stored as an empty string. Tag names or canonical ids from the
        /// command are validated against the Tenant tag-set scope and converted before being set.
        /// The project and environment check runs after the links are assigned, so it sees the
        /// tenant's final links. Nothing is added to the store unless both validations pass.
        /// </summary>
        private async Task<Tenant> CreateNewTenant(CreateTenantCommand command, CancellationToken cancellationToken)
        {
            var id = await tenantStore.AllocateId(cancellationToken);
            var slug = command.Slug ?? GenerateSlug(command);

            var newTenant = new Tenant(command.SpaceId, id.ToTenantId(), command.Name, slug, command.Description ?? string.Empty, command.IsDisabled);
            newTenant.ChangeProjectEnvironments(command.ProjectEnvironments);

            var validatedTagAssignments = tagSetTypeValidator
                .ValidateAndConvertTagAssignments(command.TenantTags.Select(t => t.ToTagCanonicalIdOrName()).ToList(),
                    TagSetScopes.Tenant
                );

            newTenant.ChangeTenantTags(validatedTagAssignments);

            ProjectsAndEnvironmentsMustExist(newTenant);

            await tenantStore.Add(newTenant, cancellationToken);
            return newTenant;
        }

        /// <summary>
        /// Throws a DomainException listing the missing ids, joined with "; ". Environments are
        /// checked before projects, so when both are missing, only the environments appear in the
        /// message. For example, two missing environments A and B give "...do not exist: A; B".
        /// </summary>
        private void ProjectsAndEnvironmentsMustExist(Tenant tenant)
        {
            var parameters = new ProjectEnvironmentsExistQuery.Parameters
            {
                ProjectEnvironments = tenant.GetProjectEnvironments(),
                Field = nameof(Tenant.ProjectEnvironments),
                Aggregate = tenant,
            };

            var result = new ProjectEnvironmentsExistQuery(existenceChecker).Execute(parameters);

            if (result.MissingEnvironments.Any())
            {
                throw new DomainException("One or more referenced environments do not exist: " + string.Join("; ", result.MissingEnvironments));
            }

            if (result.MissingProjects.Any())
            {
                throw new DomainException("One or more referenced projects do not exist: " + string.Join("; ", result.MissingProjects));
            }
        }

        /// <summary>
        /// The predicate reports a candidate slug as taken when any tenant in the same space
        /// already uses it. The query ignores the caller's permissions, so tenants hidden from the
        /// user still count as collisions.
        /// </summary>
        private string GenerateSlug(CreateTenantCommand command)
        {
            return SlugGenerator.GenerateSlug(command.Name, slug => tenantStore.AsUserWithAllPermissions("We consider _all_ tenants, not just those the current user can see").Query().Any(t => t.SpaceId == command.SpaceId && t.Slug == slug));
        }
    }
}
