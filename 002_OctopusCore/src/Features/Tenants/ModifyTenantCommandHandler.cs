/*
 * Applies an edit to an existing tenant. Handle loads the stored tenant, blocks a re-enable the
 * license cannot cover and removes tenant variables against the incoming project-environment
 * links. MapToExisting then overwrites the description, name, slug, links and tags, checks that
 * the linked projects and environments exist, and flips the disabled state. The changed tenant is
 * saved, a modification event carrying the previously connected project ids is published, and the
 * response is built from the saved tenant. A disabled-state change publishes its own event through
 * the mediator inside MapToExisting, which runs before the save.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Projects;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Features.Tenants.Mapping;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Tenants.Events;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Model.Users;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using Serilog;

namespace Octopus.Core.Features.Tenants
{
    public class ModifyTenantCommandHandler : IHandleCommand<ModifyTenantCommand, ModifyTenantResponse>
    {
        private readonly ICreateTenantResourceFromTenant tenantResourceCreator;
        private readonly IDomainEventBroker domainEventBroker;
        private readonly IDocumentStore<Model.Tenants.Tenant, string> tenantStore;
        private readonly ITenantVariableRemover tenantVariableRemover;
        private readonly ITagAssignmentValidator tagSetTypeValidator;
        private readonly IdExistenceChecker existenceChecker;
        private readonly ILicenseChecker licenseChecker;
        private readonly IMediator mediator;
        private readonly IOctopusPrincipalInternal octopusPrincipal;
        private readonly ILogger logger;

        public ModifyTenantCommandHandler(ICreateTenantResourceFromTenant tenantResourceCreator,
            IDomainEventBroker domainEventBroker,
            IDocumentStore<Model.Tenants.Tenant, string> tenantStore,
            ITenantVariableRemover tenantVariableRemover,
            ITagAssignmentValidator tagSetTypeValidator,
            IdExistenceChecker existenceChecker,
            ILicenseChecker licenseChecker,
            IMediator mediator,
            IOctopusPrincipalInternal octopusPrincipal,
            ILogger logger)
        {
            this.tenantResourceCreator = tenantResourceCreator;
            this.domainEventBroker = domainEventBroker;
            this.tenantStore = tenantStore;
            this.tenantVariableRemover = tenantVariableRemover;
            this.tagSetTypeValidator = tagSetTypeValidator;
            this.existenceChecker = existenceChecker;
            this.licenseChecker = licenseChecker;
            this.mediator = mediator;
            this.octopusPrincipal = octopusPrincipal;
            this.logger = logger;
        }

        public async Task<ModifyTenantResponse> Handle(ModifyTenantCommand command, CancellationToken cancellationToken)
        {
            // Loads the tenant by the command's id; every step below mutates this one instance,
            // which Update then writes back whole.
            var existingTenant = await tenantStore.GetAsync(command.Id.Value, cancellationToken);
            // Snapshot taken before any change, so the event published after saving carries the
            // old project set alongside the tenant that holds the new one.
            var beforeModifyConnectedProjectIds = existingTenant.GetConnectedProjectIds().ToReferenceCollection();

            // Only the disabled-to-enabled transition consults the license; disabling or leaving
            // the state unchanged never does. The check runs before anything is touched, so a
            // rejection leaves the tenant as stored.
            if (existingTenant.IsDisabled && !command.IsDisabled && !licenseChecker.CanSafelyEnableTenant())
                throw new DomainException(
                    "You cannot enable this tenant. This would exceed the limits of your current license. Please contact sales@example.com to upgrade your license.");

            // Runs while the tenant still holds its old links and receives the new ones as an
            // argument, so it sees both sides of the change; after MapToExisting the tenant would
            // already hold the new links.
            await tenantVariableRemover.RemoveTenantVariablesForTenant(existingTenant, command.ProjectEnvironments, cancellationToken);
            await MapToExisting(command, existingTenant, cancellationToken);

            // Reached only when every validation in MapToExisting has passed; a DomainException
            // there means Update is never called.
            await tenantStore.Update(existingTenant, cancellationToken);

            await domainEventBroker.Publish(new TenantModifiedDomainEvent(existingTenant, beforeModifyConnectedProjectIds.ToArray()), cancellationToken);

            return new ModifyTenantResponse(tenantResourceCreator.Create(existingTenant));
        }

        private async Task MapToExisting(ModifyTenantCommand command, Model.Tenants.Tenant existingTenant, CancellationToken cancellationToken)
        {
            // A null result from the trim-and-length step becomes an empty description rather than
            // being stored as null.
            existingTenant.ChangeDescription(command.Description.TrimAndVerifyLengthLessThan(10240) ?? string.Empty);
            // Null or empty becomes empty and anything else is trimmed, so "  Blue  " is stored as
            // "Blue"; the slug below follows the same rule.
            existingTenant.ChangeName(!string.IsNullOrEmpty(command.Name) ? command.Name.Trim() : string.Empty);
            existingTenant.ChangeSlug(!string.IsNullOrEmpty(command.Slug) ? command.Slug.Trim() : string.Empty);
            existingTenant.ChangeProjectEnvironments(command.ProjectEnvironments);

            // Each incoming tag is reduced to its canonical id or name and validated for the
            // tenant scope; the converted list replaces the tenant's tags wholesale.
            var tenantTags = tagSetTypeValidator.ValidateAndConvertTagAssignments(command.TenantTags.Select(t => t.ToTagCanonicalIdOrName()).ToList(), CalvaDor.MessageContracts.Features.TagSets.TagSetScopes.Tenant);
            existingTenant.ChangeTenantTags(tenantTags);

            // Checked after ChangeProjectEnvironments so the new links are the ones validated, and
            // before the disabled-changed event so a rejected edit publishes nothing; missing
            // environments are reported before missing projects.
            ProjectsAndEnvironmentsMustExist(existingTenant);

            // Acts only on a real change of state; a command matching the current state publishes
            // and logs nothing. Each branch flips the flag, publishes a change event naming the
            // acting user and the space, and then logs.
            if (!existingTenant.IsDisabled && command.IsDisabled)
            {
                existingTenant.Disable();
                await mediator.Publish(new TenantIsDisabledChangedEvent(existingTenant.Id.ToTenantId(), true, octopusPrincipal.Id.ToUserId(), existingTenant.SpaceId), cancellationToken);
                logger.Information("Tenant {TenantId} has been disabled", existingTenant.Id);
            }
            else if (existingTenant.IsDisabled && !command.IsDisabled)
            {
                existingTenant.Enable();
                await mediator.Publish(new TenantIsDisabledChangedEvent(existingTenant.Id.ToTenantId(), false, octopusPrincipal.Id.ToUserId(), existingTenant.SpaceId), cancellationToken);
                logger.Information("Tenant {TenantId} has been enabled", existingTenant.Id);
            }
        }

        /// <summary>
        /// Queries existence for the tenant's current project-environment links, passing the field
        /// name and the tenant as the aggregate, and throws a DomainException listing the missing
        /// ids joined by "; ".
        /// </summary>
        void ProjectsAndEnvironmentsMustExist(Model.Tenants.Tenant tenant)
        {
            var query = new ProjectEnvironmentsExistQuery.Parameters
            {
                ProjectEnvironments = tenant.GetProjectEnvironments(),
                Field = "ProjectEnvironments",
                Aggregate = tenant
            };
            var response = new ProjectEnvironmentsExistQuery(existenceChecker).Execute(query);

            if (response.MissingEnvironments.Any())
                throw new DomainException("One or more referenced environments do not exist: " + string.Join("; ", response.MissingEnvironments));

            if (response.MissingProjects.Any())
                throw new DomainException("One or more referenced projects do not exist: " + string.Join("; ", response.MissingProjects));
        }
    }
}
