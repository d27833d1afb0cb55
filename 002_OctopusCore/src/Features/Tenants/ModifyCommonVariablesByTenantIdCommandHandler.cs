/*
 * Saves a tenant's common variable values, meaning the tenant variables owned by library variable
 * sets, and returns them in response form. Handle loads the tenant and its existing
 * library-set-owned variables, checks the caller's concurrency token against those rows, validates
 * the submitted values, and then synchronizes and saves. Validation uses the templates and
 * environments of the library variable sets included by the tenant's connected projects. Both the
 * token check and validation throw before UpdateVariables runs, so a rejected command reaches
 * neither the updater nor SaveChangesAsync. The response is built from the submitted variables,
 * not re-read from storage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ActionTemplates.Mappings;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Features.Tenants.Variables;
using Octopus.Core.Features.Tenants.Variables.Validation;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;


namespace Octopus.Core.Features.Tenants
{
    public class ModifyCommonVariablesByTenantIdCommandHandler : IHandleCommand<ModifyCommonVariablesByTenantIdCommand, ModifyCommonVariablesByTenantIdResponse>
    {
        private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        private readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
        private readonly IReadOnlyDocumentStore<TenantVariable, string> tenantVariableDocumentStore;
        private readonly IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore;
        /// <summary>
        /// Applies the change list produced by variableSynchronizer to the tenant; its writes are
        /// committed by the SaveChangesAsync call at the end of UpdateVariables.
        /// </summary>
        private readonly ITenantVariableUpdater tenantCommonVariableUpdater;
        private readonly IOctopusDbContextProvider dbContextProvider;
        private readonly ITenantCommonVariableSynchronizer variableSynchronizer;
        private readonly ITenantVariableValidator tenantVariableValidator;
        private readonly TenantVariableExceptionErrorMapper errorMapper;

        public ModifyCommonVariablesByTenantIdCommandHandler(
            IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<TenantVariable, string> tenantVariableDocumentStore,
            IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
            ITenantVariableUpdater tenantCommonVariableUpdater,
            IOctopusDbContextProvider dbContextProvider,
            ITenantCommonVariableSynchronizer variableSynchronizer,
            ITenantVariableValidator tenantVariableValidator,
            TenantVariableExceptionErrorMapper errorMapper)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.tenantVariableDocumentStore = tenantVariableDocumentStore;
            this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
            this.tenantCommonVariableUpdater = tenantCommonVariableUpdater;
            this.dbContextProvider = dbContextProvider;
            this.variableSynchronizer = variableSynchronizer;
            this.tenantVariableValidator = tenantVariableValidator;
            this.errorMapper = errorMapper;
        }

        public async Task<ModifyCommonVariablesByTenantIdResponse> Handle(ModifyCommonVariablesByTenantIdCommand command, CancellationToken ct)
        {
            // Reads the tenant through the all-permissions view of the store, so the read itself
            // is not narrowed by the current user's permissions.
            var tenant = await tenantDocumentStore.AsUserWithAllPermissions()
                .GetAsync(command.TenantId.ToString(), ct);

            // Only rows with OwnerType LibraryVariableSet are loaded, so project-owned tenant
            // variables take no part in the concurrency key or in validation.
            var existingValues = (await tenantVariableDocumentStore.Query().
                Where(t => t.TenantId == tenant.Id.ToTenantId()
                           && t.OwnerType == TenantVariableSetOwnerType.LibraryVariableSet)
                .ToListAsync(ct));

            // Runs before validation and the update, so an edit started from stale data fails with
            // a DomainException before anything is written.
            VerifyConcurrencyToken(command, existingValues);

            await Validate(command, tenant, existingValues, ct);

            await UpdateVariables(command, tenant, ct);

            // The lookup ids are the distinct owner ids of the submitted variables; for example,
            // three variables owned by two sets need only two lookups.
            var libraryVariableSets = await libraryVariableSetDocumentStore.TryGetManyAsync(
                command.Variables.Select(v => v.OwnerId).Distinct().ToList(), ct);

            // Join is an inner join: a submitted variable whose OwnerId matches no returned
            // library variable set is left out of the response. Template stays null when the set
            // has no template with the variable's TemplateId.
            var variables = command.Variables
                .Join(libraryVariableSets,
                    v => v.OwnerId,
                    lvs => lvs.Id,
                    (v, lvs) => new TenantCommonVariableV2(v.Id, v.OwnerId.ToLibraryVariableSetId(), v.TemplateId, v.Value, (CommonVariableScope)v.Scope)
                    {
                        Template = lvs.Templates.FirstOrDefault(t => t.Id == v.TemplateId)?.ToActionTemplateParameterResource(),
                        LibraryVariableSetName = lvs.Name
                    })
                .ToArray();

            return new ModifyCommonVariablesByTenantIdResponse(command.TenantId, variables);
        }

        /// <summary>
        /// Reloads the existing library-set-owned rows instead of reusing the ones Handle read. The
        /// synchronizer compares the connected sets, the submitted values and those rows, the
        /// updater applies the resulting changes, and the database context then saves.
        /// </summary>
        async Task UpdateVariables(ModifyCommonVariablesByTenantIdCommand command, Tenant tenant, CancellationToken ct)
        {
            // Connected projects here come from GetConnectedProjectIds, whereas Validate takes
            // them from the keys of GetProjectEnvironments.
            var ids = tenant.GetConnectedProjectIds().Select(x => x.Value).ToArray();
            var connectedProjects = await projectDocumentStore.AsUserWithAllPermissions().TryGetManyAsync(ids, ct);

            var allLibraryVariableSetIds = connectedProjects.SelectMany(p => p.IncludedLibraryVariableSetIds).Distinct().ToList();
            // When no connected project includes a library variable set, the store is not queried
            // and the synchronizer receives an empty list.
            var connectedVariableSets = allLibraryVariableSetIds.Any()
                ? await libraryVariableSetDocumentStore.TryGetManyAsync(allLibraryVariableSetIds, ct)
                : new List<LibraryVariableSet>();

            var existingValues = (await tenantVariableDocumentStore.Query().
                Where(t => t.TenantId == tenant.Id.ToTenantId()
                           && t.OwnerType == TenantVariableSetOwnerType.LibraryVariableSet)
                .ToListAsync(ct));

            var changes = variableSynchronizer.SyncVariables(connectedVariableSets, command.Variables, existingValues).ToList();

            await tenantCommonVariableUpdater.Update(changes, tenant, ct);

            // SaveChangesAsync is the only commit in this handler, and it is reached only after
            // validation has passed.
            var dbContext = await dbContextProvider.GetAsync(ct);

            await dbContext.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Collects the templates and the per-set environments for the tenant's connected projects
        /// and hands them, with the submitted and existing values, to the validator. On failure,
        /// errorMapper turns the result into the errors of one AggregateDomainException.
        /// </summary>
        private async Task Validate(ModifyCommonVariablesByTenantIdCommand command, Tenant tenant, IReadOnlyList<TenantVariable> existingValues, CancellationToken ct)
        {
            var projectEnvironments = tenant.GetProjectEnvironments();

            var connectedProjects = await projectDocumentStore.AsUserWithAllPermissions()
                .TryGetManyAsync(new ReadOnlyCollection<string>(projectEnvironments.Keys.Select(pid => pid.Value).ToList()), ct);

            var templates = await GetConnectedTemplates(connectedProjects, ct);

            var connectedVariableSetEnvironments = GetConnectedVariableSetEnvironments(projectEnvironments, connectedProjects);

            var validationResult = tenantVariableValidator.Validate(command.Variables, existingValues, connectedVariableSetEnvironments, templates);

            if (validationResult.IsValid) return;

            throw new AggregateDomainException(await errorMapper.Map(TenantVariableSetOwnerType.LibraryVariableSet, validationResult, templates, ct), "Tenant variable validation failed.");
        }

        /// <summary>
        /// Maps each library variable set id to the union of the environments of every connected
        /// project that includes it. For example, if P1 includes LVS-1 with {E1, E2} and P2
        /// includes LVS-1 with {E2, E3}, LVS-1 maps to {E1, E2, E3}.
        /// </summary>
        Dictionary<string, ReadOnlyReferenceCollection<DeploymentEnvironmentId>> GetConnectedVariableSetEnvironments(IReadOnlyDictionary<ProjectId, ReadOnlyReferenceCollection<DeploymentEnvironmentId>> projectEnvironments, IReadOnlyList<Project> connectedProjects)
        {
            var mapped = connectedProjects
                .SelectMany(p => (p.IncludedLibraryVariableSetIds ?? new ReferenceCollection())
                    .Select(libraryVariableSetId => new
                    {
                        LibraryVariableSetId = libraryVariableSetId,
                        Environments = projectEnvironments.TryGetValue(p.Id.ToProjectId(), out var env)
                            ? env
                            : []
                    }))
                .ToList();

            var connectedVariableSetEnvironments = new Dictionary<string, ReadOnlyReferenceCollection<DeploymentEnvironmentId>>();
            foreach (var connection in mapped)
            {
                if (connectedVariableSetEnvironments.TryGetValue(connection.LibraryVariableSetId, out var value))
                {
                    // Union keeps each environment only once, so a set included by several
                    // projects does not list a shared environment twice.
                    connectedVariableSetEnvironments[connection.LibraryVariableSetId] = value.Union(connection.Environments)
                        .ToReadOnlyReferenceCollection();
                }
                else
                {
                    connectedVariableSetEnvironments.Add(connection.LibraryVariableSetId, connection.Environments);
                }
            }

            return connectedVariableSetEnvironments;
        }


        /// <summary>
        /// Keys each connected library variable set by its Id and maps it to its template
        /// parameters. Ids are de-duplicated first, so a set shared by several projects is
        /// requested only once.
        /// </summary>
        private async Task<Dictionary<string, IReadOnlyList<ActionTemplateParameter>>> GetConnectedTemplates(IReadOnlyList<Project> connectedProjects,
            CancellationToken ct)
        {
            return (await libraryVariableSetDocumentStore.AsUserWithAllPermissions().TryGetManyAsync(
                connectedProjects.SelectMany(p => p.IncludedLibraryVariableSetIds).Distinct().ToList(), ct)).ToDictionary(vs => vs.Id,
                vs => vs.Templates);
        }


        /// <summary>
        /// Compares the caller's token with the key computed from the current rows. An empty or
        /// null command token is replaced by that same key, so the comparison passes and no check
        /// takes place. For example, a token of "k1" when the rows now give "k2" throws a
        /// DomainException.
        /// </summary>
        private static void VerifyConcurrencyToken(ModifyCommonVariablesByTenantIdCommand command, List<TenantVariable> existingValues)
        {
            var concurrencyToken = String.IsNullOrEmpty(command.ConcurrencyToken)
                ? TenantVariableProvider.GetConcurrencyKey(existingValues)
                : command.ConcurrencyToken;

            if (!String.IsNullOrEmpty(concurrencyToken) &&
                concurrencyToken != TenantVariableProvider.GetConcurrencyKey(existingValues))
            {
                throw new DomainException(
                    "Changes to these tenant variables could not be saved, because another user has made changes to one of the variables between when you started editing and when you saved your changes. Please reload or open a new tab to make your changes.");
            }
        }
    }
}
