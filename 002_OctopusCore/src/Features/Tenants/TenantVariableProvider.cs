/*
 * Assembles tenant variable resources for a set of tenants, each holding the tenant's stored
 * values grouped by connected project and by included library variable set, along with links and a
 * concurrency token. The public entry points all funnel into BuildResources. It loads four lookups
 * (variables per tenant, connected projects, static environment ids, library variable sets), and
 * the library set lookup is derived from the loaded projects. BuildResourcesFromLookups then turns
 * each tenant into a resource through BuildResource. Library set values are mapped through
 * CreateTemplateValueDictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ActionTemplates.Mappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Tenants
{
    public partial class TenantVariableProvider
    {
        /// <summary>
        /// Read-only stores supplied through the constructor; only BuildResources and the
        /// project-based GetResources query them, while the static builders below work purely from
        /// lookups passed in.
        /// </summary>
        private readonly IReadOnlyDocumentStore<Tenant, string> tenantStore;
        private readonly IReadOnlyDocumentStore<TenantVariable, string> tenantVariableStore;
        private readonly IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetStore;
        private readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentStore;
        private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

        public TenantVariableProvider(
            IReadOnlyDocumentStore<Tenant, string> tenantStore,
            IReadOnlyDocumentStore<TenantVariable, string> tenantVariableStore,
            IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetStore,
            IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore)
        {
            this.tenantStore = tenantStore;
            this.tenantVariableStore = tenantVariableStore;
            this.libraryVariableSetStore = libraryVariableSetStore;
            this.deploymentEnvironmentStore = deploymentEnvironmentStore;
            this.projectDocumentStore = projectDocumentStore;
        }

        /// <summary>
        /// The key is the variable count joined to the ticks of the newest LastModified, so adding
        /// or removing a value changes the count and saving one changes the ticks; for example
        /// three variables whose newest has 500 ticks give "3-500". The Any check returns "0" for
        /// an empty collection because Max over an empty sequence of non-nullable values throws.
        /// </summary>
        public static string GetConcurrencyKey(IReadOnlyCollection<TenantVariable> tenantVariables)
        {
            return tenantVariables.Any()
                ? $"{tenantVariables.Count}-{tenantVariables.Max(m => m.LastModified).Ticks}"
                : "0";
        }

        /// <summary>
        /// First cannot fail here because BuildResourcesFromLookups returns exactly one resource
        /// per input tenant, in input order.
        /// </summary>
        public async Task<TenantVariableResource> GetResource(Tenant tenant, CancellationToken cancellationToken)
        {
            return (await BuildResources([tenant], cancellationToken)).First();
        }

        /// <summary>
        /// Keyed by TenantId through ToDictionary, so passing the same tenant twice yields two
        /// resources with one key and throws an ArgumentException.
        /// </summary>
        public async Task<IDictionary<TenantId, TenantVariableResource>> GetResources(IReadOnlyList<Tenant> tenants, CancellationToken cancellationToken)
        {
            return (await BuildResources(tenants, cancellationToken)).ToDictionary(k => k.TenantId);
        }

        /// <summary>
        /// Selects tenants whose ProjectEnvironments include the project. With no matches the
        /// result is empty, though the environment query in BuildResources still runs.
        /// </summary>
        public async Task<IReadOnlyList<TenantVariableResource>> GetResources(ProjectId projectId, CancellationToken cancellationToken)
        {
            var tenants = await tenantStore.Query()
                                           .Where(row => row.ProjectEnvironments.Any(pe => pe.ProjectId == projectId))
                                           .ToListAsync(cancellationToken);
            return await BuildResources(tenants, cancellationToken);
        }

        /// <summary>
        /// The library variable set lookup must be loaded after the project lookup, since its ids
        /// come from the projects' IncludedLibraryVariableSetIds; the other three loads are
        /// independent and are simply awaited one after another.
        /// </summary>
        public async Task<TenantVariableResource[]> BuildResources(IReadOnlyCollection<Tenant> tenants, CancellationToken cancellationToken)
        {
            var tenantVariableLookup = await GetTenantVariablesPerTenant(tenantVariableStore, tenants, cancellationToken);
            var projectLookup = await GetProjectsPerProjectId(projectDocumentStore, tenants, cancellationToken);
            var accessibleEnvironmentIds = await GetAccessibleEnvironmentIds(deploymentEnvironmentStore, cancellationToken);
            var libraryVariableSetsLookup = await GetLibraryVariableSetsPerId(libraryVariableSetStore, projectLookup, cancellationToken);
            return BuildResourcesFromLookups(tenants, tenantVariableLookup, projectLookup, accessibleEnvironmentIds, libraryVariableSetsLookup);
        }

        /// <summary>
        /// Ids are gathered from every loaded project and deduplicated, so a set included by many
        /// projects is requested once; when no project includes any set, the store call is skipped
        /// and an empty lookup is returned.
        /// </summary>
        static async Task<Dictionary<string, LibraryVariableSet>> GetLibraryVariableSetsPerId(IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetStore, Dictionary<ProjectId, Project> projectLookup, CancellationToken cancellationToken)
        {
            var libraryVariableSetIds = projectLookup.Values.SelectMany(p => p.IncludedLibraryVariableSetIds).Distinct().ToList();

            var libraryVariableSets = libraryVariableSetIds.Any()
                ? await libraryVariableSetStore.TryGetManyAsync(libraryVariableSetIds, cancellationToken)
                : [];

            var libraryVariableSetsLookup = libraryVariableSets.ToDictionary(
                k => k.Id,
                v => v);
            return libraryVariableSetsLookup;
        }

        /// <summary>
        /// Only environments of type Static are selected, and the query goes through
        /// ApplyChecksToResultsOnly before it runs. The ids are converted to
        /// DeploymentEnvironmentId and held in a HashSet so per-environment membership tests during
        /// resource building are constant time.
        /// </summary>
        static async Task<HashSet<DeploymentEnvironmentId>> GetAccessibleEnvironmentIds(IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentStore, CancellationToken cancellationToken)
        {
            var accessibleEnvironments = await deploymentEnvironmentStore.ApplyChecksToResultsOnly()
                                                                         .Query()
                                                                         .Where(d => d.Type == DeploymentEnvironmentType.Static)
                                                                         .Select(d => d.Id)
                                                                         .ToListAsync(cancellationToken);
            var accessibleEnvironmentIds = accessibleEnvironments
               .Select(s => s.ToDeploymentEnvironmentId())
               .ToHashSet();
            return accessibleEnvironmentIds;
        }

        /// <summary>
        /// Connected project ids from all tenants are deduplicated before batching, so a project
        /// shared by many tenants is fetched once. Ids the store does not return simply get no
        /// entry, and BuildResource skips them.
        /// </summary>
        static async Task<Dictionary<ProjectId, Project>> GetProjectsPerProjectId(IReadOnlyDocumentStore<Project, string> projectDocumentStore, IReadOnlyCollection<Tenant> tenants, CancellationToken cancellationToken)
        {
            var projectIdBatches = tenants.SelectMany(t => t.GetConnectedProjectIds()).Distinct().ToList().BatchWithBlockSize(500);

            var projectLookup = new Dictionary<ProjectId, Project>();

            foreach (var projectIdBatch in projectIdBatches)
            {
                var projects = await projectDocumentStore.TryGetManyAsync(projectIdBatch.Select(x => x.Value).ToList(),
                                                                          cancellationToken);
                projectLookup.AddRange(projects.Select(p => new KeyValuePair<ProjectId, Project>(p.Id.ToProjectId(), p)));
            }

            return projectLookup;
        }

        /// <summary>
        /// Variables for all input tenants are loaded in batches of tenant ids, through
        /// AsUserWithAllPermissions. A tenant with no stored variables gets no entry here;
        /// BuildResourcesFromLookups substitutes an empty list for it.
        /// </summary>
        static async Task<Dictionary<TenantId, List<TenantVariable>>> GetTenantVariablesPerTenant(IReadOnlyDocumentStore<TenantVariable, string> tenantVariableStore, IReadOnlyCollection<Tenant> tenants, CancellationToken cancellationToken)
        {
            var tenantIdBatches =
                tenants.Select(t => t.Id.ToTenantId())
                       .BatchWithBlockSize(500);

            var tenantVariableLookup = new Dictionary<TenantId, List<TenantVariable>>(tenants.Count);

            foreach (var tenantIdBatch in tenantIdBatches)
            {
                var tenantVariables = await tenantVariableStore.AsUserWithAllPermissions()
                                                               .Query()
                                                               .Where(tv => tenantIdBatch.Contains(tv.TenantId))
                                                               .ToListAsync(cancellationToken);

                // Each batch's rows are grouped by TenantId so the lookup holds one list per
                // tenant.
                tenantVariableLookup.AddRange(
                    tenantVariables.GroupBy(tv => tv.TenantId)
                                   .Select(tv => new KeyValuePair<TenantId, List<TenantVariable>>(tv.Key,
                                                                                                  tv.ToList())));
            }

            return tenantVariableLookup;
        }

        /// <summary>
        /// Produces one resource per tenant in the input order, which GetResource relies on when it
        /// takes the first element.
        /// </summary>
        [UsedImplicitly]
        internal static TenantVariableResource[] BuildResourcesFromLookups(IReadOnlyCollection<Tenant> tenants,
                                                                           Dictionary<TenantId, List<TenantVariable>> tenantVariableLookup,
                                                                           Dictionary<ProjectId, Project> projectLookup,
                                                                           HashSet<DeploymentEnvironmentId> accessibleEnvironmentIds,
                                                                           Dictionary<string, LibraryVariableSet> libraryVariableSetsLookup)
        {
            var result = new List<TenantVariableResource>(tenants.Count);

            foreach (var tenant in tenants)
            {
                // The fallback list is created on every iteration even when the tenant has an
                // entry, because the argument is evaluated before the lookup.
                var tenantVariables = tenantVariableLookup.GetValueOrDefault(tenant.Id.ToTenantId(), new());

                var tenantResource = BuildResource(tenant, tenantVariables, projectLookup, accessibleEnvironmentIds, libraryVariableSetsLookup);
                result.Add(tenantResource);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Public and static so a caller that already holds the lookups can build a single resource
        /// without touching the stores. Connected projects missing from projectLookup are left out
        /// of ProjectVariables, and their library sets are not collected. Library sets missing from
        /// libraryVariableSetsLookup are likewise omitted. The concurrency token still covers every
        /// variable passed in for the tenant.
        /// </summary>
        public static TenantVariableResource BuildResource(Tenant tenant, IReadOnlyCollection<TenantVariable> tenantVariables, IReadOnlyDictionary<ProjectId,
                                                               Project> projectLookup, IReadOnlySet<DeploymentEnvironmentId> accessibleEnvironmentIds, IReadOnlyDictionary<string, LibraryVariableSet> libraryVariableSetsLookup)
        {
            var spaceApiRoutes = Route.Api.ForSpace(tenant.SpaceId);
            var tenantId = tenant.Id.ToTenantId();

            var resource = new TenantVariableResource { TenantId = tenantId, TenantName = tenant.Name };

            // The self link points at the tenant's variables route and a second link points at the
            // tenant itself, both resolved within the tenant's space.
            resource.Links = LinkCollection
                            .Self(UrlTemplate.Resolve(spaceApiRoutes.Tenants.Variables, new { tenantId = tenant.Id }, false))
                            .Add("Tenant", UrlTemplate.Resolve(spaceApiRoutes.Tenants.Get, new { tenantId = tenant.Id }, false));

            var result = resource;

            // A set keeps library variable sets shared between projects from being built twice; if
            // projects A and B both include set L, L is processed once.
            var libraryVariableSetIds = new HashSet<string>();

            foreach (var projectId in tenant.GetConnectedProjectIds())
            {
                if (projectLookup.TryGetValue(projectId, out var project))
                {
                    var projectResource = GetProjectVariableResource(tenant, tenantVariables, project, accessibleEnvironmentIds);
                    result.ProjectVariables.Add(projectId, projectResource);

                    libraryVariableSetIds.AddRange(project.IncludedLibraryVariableSetIds);
                }
            }

            foreach (var libraryVariableSetId in libraryVariableSetIds)
            {
                if (libraryVariableSetsLookup.TryGetValue(libraryVariableSetId, out var libraryVariableSet))
                {
                    var libraryVariableSetResource = GetLibraryVariableSetVariableResource(tenantVariables, libraryVariableSet);
                    // Assigned through the indexer rather than Add, so writing the same id again
                    // overwrites instead of throwing.
                    result.LibraryVariables[libraryVariableSet.Id] = libraryVariableSetResource;
                }
            }

            // Computed from the full list of the tenant's variables, so a change to any stored
            // value alters the token even if it belongs to a project or set not shown in this
            // resource.
            result.ConcurrencyToken = GetConcurrencyKey(tenantVariables);
            return result;
        }

        static TenantVariableResource.Library GetLibraryVariableSetVariableResource(
            IReadOnlyCollection<TenantVariable> existingValues,
            LibraryVariableSet libraryVariableSet)
        {
            // find existing values
            var currentProjectValues = existingValues.Where(ev => ev.OwnerId == libraryVariableSet.Id).ToList();

            // generate action templates resources
            var templateResources = libraryVariableSet.Templates.Select(t => t.ToActionTemplateParameterResource()).ToList();

            // perform the mapping
            var values = CreateTemplateValueDictionary(libraryVariableSet.Templates, currentProjectValues, null);

            // Routes are resolved in the library set's own space, not the tenant's.
            var spaceApiRoutes = Route.Api.ForSpace(libraryVariableSet.SpaceId);

            return new TenantVariableResource.Library(libraryVariableSet.Id)
            {
                LibraryVariableSetName = libraryVariableSet.Name,
                Templates = templateResources,
                Variables = values,
                Links = new LinkCollection()
                       .Add("LibraryVariableSet", UrlTemplate.Resolve(spaceApiRoutes.LibraryVariableSets.Get, new { id = libraryVariableSet.Id }, false))
            };
        }

        /// <summary>
        /// For each template the first variable with that template id and a matching environment is
        /// chosen, where only the first scope's environment is compared, and its value is mapped
        /// through PropertyValueMapping.ToResource. Entries whose mapped value is null are dropped,
        /// so a template can be absent from the dictionary. For example, with templates T1 and T2
        /// and a single stored value "a" for T1 in the requested environment, T1 maps to the
        /// resource for "a", and T2 appears only if mapping a null value gives a non-null result.
        /// If two variables match, the earlier one in the list wins. Template ids must be unique,
        /// since ToDictionary throws on a repeated key.
        /// </summary>
        static Dictionary<string, PropertyValueResource> CreateTemplateValueDictionary(
            IEnumerable<ActionTemplateParameter> templates,
            IList<TenantVariable> variables,
            DeploymentEnvironmentId? environmentId)
        {
            return templates
                  .Select(template => new
                  {
                      templateId = template.Id,
                      templateValue = PropertyValueMapping
                                   .ToResource(
                                        variables
                                           .FirstOrDefault(cpv =>
                                                cpv.VariableTemplateId == template.Id &&
                                                cpv.VariableScopes.Select(vs => vs.EnvironmentId).FirstOrDefault() == environmentId)
                                           ?.Value
                                    )
                  })
                  .Where(p => p.templateValue is not null)
                  .ToDictionary(template => template.templateId, template => template.templateValue);
        }
    }
}
