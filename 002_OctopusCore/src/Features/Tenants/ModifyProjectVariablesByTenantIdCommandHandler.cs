/*
 * Handles a command that replaces a tenant's project-owned variable values. It loads the tenant,
 * the tenant's existing project-owned variables and the projects the tenant is connected to. It
 * validates the submitted values against those projects' templates and the tenant's project
 * environments, then checks the concurrency token. Only after both checks pass are the variables
 * synchronized, applied through the updater and saved. The response pairs each submitted variable
 * with its connected project.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.ActionTemplates.Mappings;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Features.Tenants.Variables;
using Octopus.Core.Features.Tenants.Variables.Validation;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Tenants
{
    public class ModifyProjectVariablesByTenantIdCommandHandler : IHandleCommand<ModifyProjectVariablesByTenantIdCommand, ModifyProjectVariablesByTenantIdResponse>
    {
        private readonly IReadOnlyDocumentStore<Model.Projects.Project, string> projectDocumentStore;
        private readonly IReadOnlyDocumentStore<Model.Tenants.Tenant, string> tenantDocumentStore;
        private readonly IDocumentStore<TenantVariable, string> tenantVariableDocumentStore;
        private readonly IOctopusDbContextProvider dbContextProvider;
        private readonly ITenantProjectVariableSynchronizer variableSynchronizer;
        private readonly ITenantVariableValidator tenantVariableValidator;
        private readonly ITenantVariableUpdater variableUpdater;
        private readonly Variables.Validation.TenantVariableExceptionErrorMapper errorMapper;

        public ModifyProjectVariablesByTenantIdCommandHandler(
            IReadOnlyDocumentStore<Model.Tenants.Tenant, string> tenantDocumentStore,
            IReadOnlyDocumentStore<Model.Projects.Project, string> projectDocumentStore,
            IDocumentStore<TenantVariable, string> tenantVariableDocumentStore,
            IOctopusDbContextProvider dbContextProvider,
            ITenantProjectVariableSynchronizer variableSynchronizer,
            ITenantVariableUpdater variableUpdater,
            ITenantVariableValidator tenantVariableValidator,
            Variables.Validation.TenantVariableExceptionErrorMapper errorMapper)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.tenantVariableDocumentStore = tenantVariableDocumentStore;
            this.dbContextProvider = dbContextProvider;
            this.variableSynchronizer = variableSynchronizer;
            this.tenantVariableValidator = tenantVariableValidator;
            this.variableUpdater = variableUpdater;
            this.errorMapper = errorMapper;
        }

        public async Task<ModifyProjectVariablesByTenantIdResponse> Handle(ModifyProjectVariablesByTenantIdCommand command, CancellationToken cancellationToken)
        {
            var tenant = await tenantDocumentStore.GetAsync(command.TenantId.Value, cancellationToken);
            // Existing values are read before any write, so the validator and the concurrency
            // check both compare against the state at the start of the request.
            var existingValues = await tenantVariableDocumentStore.Query()
                .Where(t => t.TenantId == command.TenantId)
                .Where(v => v.OwnerType == TenantVariableSetOwnerType.Project)
                .ToListAsync(cancellationToken);
            // The connected projects come from the tenant's own connection list, and the same list
            // is reused for validation, synchronization and building the response.
            var connectedProjects = await projectDocumentStore.TryGetManyAsync(tenant.GetConnectedProjectIds().Select(x => x.Value).ToList(), cancellationToken);

            // Validation runs before the token check, so invalid input is reported even when the
            // token is stale. Both steps can throw, and both run before anything is written.
            await Validate(command, tenant, connectedProjects, existingValues, cancellationToken);
            VerifyConcurrencyToken(command, existingValues);

            await UpdateVariables(command, connectedProjects, tenant, cancellationToken);

            // Join is an inner join on OwnerId and project Id, so a submitted variable whose owner
            // is not among the connected projects is left out of the response. Template stays null
            // when no template on the project has the variable's TemplateId.
            return new ModifyProjectVariablesByTenantIdResponse(command.TenantId, command.Variables.Join(connectedProjects, v => v.OwnerId, p => p.Id, (v, p) =>
                new TenantProjectVariableV2(v.Id, v.OwnerId.ToProjectId()!, v.TemplateId, v.Value, (ProjectVariableScope)v.Scope)
                {
                    Template = p.Templates.FirstOrDefault(t => t.Id == v.TemplateId)?.ToActionTemplateParameterResource(),
                    ProjectName = p.Name
                }).ToArray());
        }

        private async Task Validate(ModifyProjectVariablesByTenantIdCommand command,
            Model.Tenants.Tenant tenant,
            IReadOnlyList<Model.Projects.Project> connectedProjects,
            List<TenantVariable> existingValues,
            CancellationToken ct)
        {
            // Only projects whose Id is in the tenant's connection list are kept. ToDictionary
            // throws if two of those projects share an Id.
            var connectedProjectIds = tenant.GetConnectedProjectIds().ToList();
            var projectTemplates = connectedProjects
                    .Where(p => connectedProjectIds.Contains(p.Id.ToProjectId()))
                    .ToDictionary(p => p.Id, p => (IReadOnlyList<Model.Projects.ActionTemplateParameter>)p.Templates);

            // Environment keys are converted to strings so they are looked up the same way as the
            // project-template dictionary, which is keyed by the project's string Id.
            var projectEnvironments = tenant.GetProjectEnvironments()
                .ToDictionary(pe => pe.Key.ToString(), pe => pe.Value);
            var result = tenantVariableValidator.Validate(command.Variables, existingValues, projectEnvironments, projectTemplates);
            // On failure, the validation result is turned into per-variable errors by the mapper
            // and thrown together, so no change reaches the store.
            if (!result.IsValid)
                throw new AggregateDomainException(
                    await errorMapper.Map(TenantVariableSetOwnerType.Project, result, projectTemplates, ct),
                    "Tenant variable validation failed.");
        }

        private async Task UpdateVariables(ModifyProjectVariablesByTenantIdCommand command, IReadOnlyList<Model.Projects.Project> connectedProjects, Model.Tenants.Tenant tenant,
            CancellationToken cancellationToken)
        {
            // The same tenant and project-owner filter is queried again here, so synchronization
            // works from a fresh read rather than the list passed to validation.
            var existingTenantVariables = await tenantVariableDocumentStore.Query()
                .Where(t => t.TenantId == command.TenantId)
                .Where(v => v.OwnerType == TenantVariableSetOwnerType.Project)
                .ToListAsync(cancellationToken);

            // ToList evaluates the synchronizer once, so the updater receives a fixed list of
            // maps.
            var syncMaps = variableSynchronizer.SyncVariables(connectedProjects, command.Variables, existingTenantVariables).ToList();

            await variableUpdater.Update(syncMaps, tenant, cancellationToken);
            // The context is taken from the provider and SaveChangesAsync commits its pending
            // changes only after the updater has finished.
            await (await dbContextProvider.GetAsync(cancellationToken)).SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// A null or empty token skips the check. Otherwise the token must equal the key computed
        /// from the values loaded at the start, and a mismatch throws before any update.
        /// </summary>
        static void VerifyConcurrencyToken(ModifyProjectVariablesByTenantIdCommand command, List<TenantVariable> existingValues)
        {
            if (!string.IsNullOrEmpty(command.ConcurrencyToken)
                && command.ConcurrencyToken != TenantVariableProvider.GetConcurrencyKey(existingValues))
            {
                throw new DomainException(
                    "Changes to these tenant variables could not be saved, because another user has made changes to one of the variables between when you started editing and when you saved your changes. Please reload or open a new tab to make your changes.");
            }
        }
    }
}
