/*
 * Applies a posted set of tenant variable values to the tenant's stored variables and returns the
 * resulting resource. SyncVariables loads everything up front: the tenant's existing variables,
 * the tenant, its connected projects and the library variable sets they include. It bundles these
 * into a SyncState. Project variables are synced first, one pass per project and environment, and
 * then library variable sets. In each pass, SyncTenantVariables pairs existing values with posted
 * values in SyncMap entries, and each entry's computed action drives a create, update or delete
 * against the document store. SyncState collects every pass's maps and builds the returned
 * resource from the variables that survive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Time;
using Octopus.Variables;

namespace Octopus.Core.Features.Tenants
{
    public class TenantVariableSynchronizer : ITenantVariableSynchronizer
    {
        /// <summary>
        /// Resolved only when a new variable needs its space id, in CreateTenantVariable.
        /// </summary>
        readonly Lazy<ISpecificSpacePartition> specificSpacePartition;
        readonly IReadOnlyDocumentStore<Project?, string> projectDocumentStore;
        readonly IDocumentStore<TenantVariable, string> tenantVariableDocumentStore;
        readonly IReadOnlyDocumentStore<Tenant?, string> tenantDocumentStore;
        readonly IReadOnlyDocumentStore<LibraryVariableSet?, string> libraryVariableSetDocumentStore;
        readonly IClock clock;
        readonly ITenantVariableCompatibilityValidator compatibilityValidator;

        public TenantVariableSynchronizer(
            Lazy<ISpecificSpacePartition> specificSpacePartition,
            IReadOnlyDocumentStore<Project?, string> projectDocumentStore,
            IDocumentStore<TenantVariable, string> tenantVariableDocumentStore,
            IReadOnlyDocumentStore<Tenant?, string> tenantDocumentStore,
            IReadOnlyDocumentStore<LibraryVariableSet?, string> libraryVariableSetDocumentStore,
            IClock clock,
            ITenantVariableCompatibilityValidator compatibilityValidator)
        {
            this.specificSpacePartition = specificSpacePartition;
            this.projectDocumentStore = projectDocumentStore;
            this.tenantVariableDocumentStore = tenantVariableDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
            this.clock = clock;
            this.compatibilityValidator = compatibilityValidator;
        }

        /// <summary>
        /// Every pass below works against the single existingVariables snapshot loaded here.
        /// Variables created during the run are never added to it, so later passes cannot see them.
        /// </summary>
        public async Task<TenantVariableResource> SyncVariables(TenantVariableResource resource, CancellationToken cancellationToken)
        {
            var tenantId = resource.TenantId;

            // This method needs elevated permissions to fully deploy projects and library variable sets that have included library
            // variable sets that might not be included in this tenants project or library variable sets.
            var existingVariables = (await tenantVariableDocumentStore
                .AsUserWithAllPermissions()
                .Query()
                .Where(t => t.TenantId == tenantId)
                .ToListAsync(cancellationToken)).ToList();
            
            // Validation runs on the stored variables before the concurrency check, so a failure
            // here surfaces even when the token would also have been rejected.
            compatibilityValidator.Validate(existingVariables);
            
            // An empty or missing token skips the check entirely. Otherwise the token must equal
            // the key computed from the current stored variables, so any change made since the
            // client loaded them rejects the whole save before anything is written.
            if (!string.IsNullOrEmpty(resource.ConcurrencyToken) && resource.ConcurrencyToken != TenantVariableProvider.GetConcurrencyKey(existingVariables))
            {
                throw new Model.Exceptions.DomainException("Changes to these tenant variables could not be saved, because another user has made changes to one of the variables" +
                                                           " between when you started editing and when you saved your changes. Please reload or open a new tab to make your changes.");
            }

            var tenant = await tenantDocumentStore.GetAsync(tenantId.Value, cancellationToken);

            // This method needs elevated permissions to fully deploy projects that have included library variable sets that might not be included
            // in this tenants project.
            var connectedProjects = await projectDocumentStore.AsUserWithAllPermissions().TryGetManyAsync(tenant.GetConnectedProjectIds().Select(x => x.Value).ToArray(), cancellationToken);

            // This method needs elevated permissions to fully deploy library variable sets that have included library variable sets that might
            // not be included in the set of library variable sets that the tenant is connected to through a project.
            var libraryVariableSetsFromProject = connectedProjects.SelectMany(p => p.IncludedLibraryVariableSetIds).Distinct().ToList();
            // When no connected project includes a library variable set, the store query is
            // skipped and an empty list stands in.
            var includedLibraryVariableSets = libraryVariableSetsFromProject.Any()
                ? await libraryVariableSetDocumentStore
                    .AsUserWithAllPermissions()
                    .TryGetManyAsync(libraryVariableSetsFromProject, cancellationToken)
                : new List<LibraryVariableSet>();

            var syncState = new SyncState(resource, existingVariables, tenant, connectedProjects, includedLibraryVariableSets);

            // Projects are handled before library sets. Both passes read the same
            // existing-variable snapshot, and their results are merged only in BuildResult.
            await SyncProjectVariables(syncState, cancellationToken);
            await SyncLibraryVariables(syncState, cancellationToken);

            return syncState.BuildResult();
        }

        /// <summary>
        /// Posted entries whose set id is not among the sets included by a connected project are
        /// ignored silently, so nothing is written for them and nothing appears in the result.
        /// </summary>
        async Task SyncLibraryVariables(SyncState state, CancellationToken cancellationToken)
        {
            foreach (var libraryVariables in state.DesiredState.LibraryVariables)
            {
                var libraryVariableSetId = libraryVariables.Value.LibraryVariableSetId;
                var variables = libraryVariables.Value.Variables;
                var existingLibraryVariableSet = state.IncludedLibraryVariableSets
                    .FirstOrDefault(p => p.Id == libraryVariableSetId);

                if (existingLibraryVariableSet is not null)
                {
                    // A null environment is passed because library variables are matched only
                    // against stored variables that have no environment scope.
                    var syncResults = await SyncTenantVariables(
                        variables,
                        state.ExistingVariables,
                        existingLibraryVariableSet,
                        state.Tenant,
                        null,
                        TenantVariableSetOwnerType.LibraryVariableSet,
                        cancellationToken);

                    // Stored under the set id with Dictionary.Add, so the same id arriving twice
                    // from the posted dictionary would throw.
                    state.AddLibrarySyncResult(libraryVariableSetId, syncResults);
                }
            }
        }

        /// <summary>
        /// Posted projects that are not connected to the tenant are skipped, and so is any project
        /// the elevated lookup did not return. Each remaining project is synced once per posted
        /// environment.
        /// </summary>
        async Task SyncProjectVariables(SyncState state, CancellationToken cancellationToken)
        {
            foreach (var projectVariables in state.DesiredState.ProjectVariables.Values)
            {
                var projectId = projectVariables.ProjectId;
                var project = state.ConnectedProjects.FirstOrDefault(p => p.Id == projectId.Value);

                if (project is null) continue;

                foreach (var (environmentId, variables) in projectVariables.Variables)
                {
                    var syncResults = await SyncTenantVariables(
                        variables,
                        state.ExistingVariables,
                        project,
                        state.Tenant,
                        environmentId,
                        TenantVariableSetOwnerType.Project,
                        cancellationToken);

                    // Results accumulate per project and environment, so repeated calls with the
                    // same pair append rather than replace.
                    state.AddProjectSyncResult(projectId.Value, environmentId, syncResults);
                }
            }
        }

        /// <summary>
        /// Returns one SyncMap per stored or posted template value considered for this owner and
        /// environment, after its create, update or delete has already been applied.
        /// </summary>
        async Task<SyncMap[]> SyncTenantVariables<THaveTemplates>(
            Dictionary<string, PropertyValueResource> postedVariableValues, 
            IReadOnlyCollection<TenantVariable> existingVariableValues,
            THaveTemplates templateOwner,
            Tenant tenant,
            DeploymentEnvironmentId? environmentId,
            TenantVariableSetOwnerType ownerType,
            CancellationToken cancellationToken) where THaveTemplates : IHaveTemplates, IId
        {
            // Match up the existing variables with the posted variables. 
            // This will result in a collection of variables that represent an update or delete action, 
            // as they have an existing value (and we have a template, for new projects.)
            var existingVariablesForEnv = existingVariableValues
                .Where(t => t.VariableScopes.Select(vs => vs.EnvironmentId).Count() <= 1)
                .Where(t => t.VariableScopes.Select(v => v.EnvironmentId).FirstOrDefault() == environmentId) // variables might not have an environment scope
                .Where(v => v.OwnerId == templateOwner.Id)
                .ToArray();
                
            // One map per matched stored variable, whether or not a value was posted for it. A
            // missing posted value leaves PostedVariableValue null, which DetermineAction treats
            // as a delete. If the owner no longer has the template, SingleOrDefault leaves
            // VariableTemplate null, and the map also resolves to Delete.
            var existingMap = existingVariablesForEnv
                .Select(existing =>
                {
                    postedVariableValues.TryGetValue(existing.VariableTemplateId, out var postedValue);

                    var newMap = new SyncMap(existing.VariableTemplateId)
                    {
                        VariableTemplate = templateOwner.Templates.SingleOrDefault(t => t.Id == existing.VariableTemplateId)!,
                        PostedVariableValue = postedValue,
                        ExistingVariableValue = existing
                    };

                    return newMap;
                })
                .ToList();

            // Adds maps for posted values that have no stored counterpart. Posted keys with no
            // matching template on the owner are dropped, so they can never be created.
            var postedMap = postedVariableValues
                .Where(posted => existingMap.All(x => x.VariableTemplateId != posted.Key)) // If we have not already handled the update/delete action above
                .Where(posted => templateOwner.Templates.Any(t => t.Id == posted.Key)) // If we have a template to use
                .Select(posted => new SyncMap(posted.Key)
                {
                    VariableTemplate = templateOwner.Templates.Single(t => t.Id == posted.Key),
                    PostedVariableValue = posted.Value
                });

            var fullMap = existingMap
                .Concat(postedMap)
                .ToArray();

            // Maps are processed one at a time in order, stored ones first, and each store call is
            // awaited before the next starts.
            foreach (var map in fullMap)
            {
                switch (map.Action)
                {
                    case SyncAction.NoAction:
                        continue;
                    case SyncAction.Delete:
                        await DeleteTenantVariable(map, cancellationToken);
                        continue;
                    case SyncAction.Update:
                        await UpdateTenantVariable(map, cancellationToken);
                        continue;
                    case SyncAction.Create:
                        await CreateTenantVariable(map, ownerType, templateOwner.Id, environmentId, tenant, cancellationToken);
                        break;
                    default:
                        continue;
                }
            }

            return fullMap;
        }

        /// <summary>
        /// The owner, environment and tenant come from the calling pass rather than from the map,
        /// because a map built from a posted value carries no owner information of its own.
        /// </summary>
        async Task CreateTenantVariable(SyncMap syncMap, TenantVariableSetOwnerType ownerType, string ownerId, DeploymentEnvironmentId? environmentId, Tenant tenant, CancellationToken cancellationToken)
        {
            var newValue = syncMap.PostedVariableValue!;
            var variableTemplate = syncMap.VariableTemplate;
            
            var tenantVariable = new TenantVariable(
                specificSpacePartition.Value.GetSpaceId<TenantVariable>(),
                id: await tenantVariableDocumentStore.AllocateId(cancellationToken),
                ownerType,
                ownerId)
            {
                TenantId = tenant.Id.ToTenantId(),
                VariableTemplateId = syncMap.VariableTemplateId,
                Value = newValue.ToModel()
            };

            tenantVariable.BumpLastModified(clock.GetUtcTime());
            // With no environment the variable gets an empty scope list, which is what the
            // environment filter in SyncTenantVariables expects when it matches unscoped
            // variables.
            tenantVariable.ChangeVariableScopes(environmentId is null ? [] : [environmentId]);

            // For certificate templates, the posted plain Value is also recorded as the related
            // document id.
            if (variableTemplate.IsCertificate())
            {
                tenantVariable.RelatedDocumentId = newValue.Value!;
            }

            await tenantVariableDocumentStore.Add(tenantVariable, cancellationToken);
            // Recorded on the map so that BuildResult can return the newly stored variable instead
            // of the missing existing one.
            syncMap.CreatedVariableValue = tenantVariable;
        }

        async Task UpdateTenantVariable(SyncMap syncMap, CancellationToken cancellationToken)
        {
            var existingVariable = syncMap.ExistingVariableValue!;
            // The stored variable is changed in place. Since the same instance sits in the state's
            // snapshot and on the map, BuildResult returns the updated value.
            existingVariable.ChangeValue(syncMap.PostedVariableValue!.ToModel());
            existingVariable.BumpLastModified(clock.GetUtcTime());
            await tenantVariableDocumentStore.Update(existingVariable, cancellationToken);
        }

        async Task DeleteTenantVariable(SyncMap syncMap, CancellationToken cancellationToken)
        {
            var existingVariable = syncMap.ExistingVariableValue!;
            await tenantVariableDocumentStore.Remove(existingVariable, cancellationToken, true);
        }

        class SyncState
        {
            /// <summary>
            /// Keyed by project id and then by environment id. A null environment is a valid key,
            /// so unscoped project results are kept apart from scoped ones.
            /// </summary>
            private readonly Dictionary<string, Dictionary<DeploymentEnvironmentId?, List<SyncMap>>> projectResults = new();
            private readonly Dictionary<string, IReadOnlyCollection<SyncMap>> libraryResults = new();

            public SyncState(
                TenantVariableResource desiredState,
                IReadOnlyCollection<TenantVariable> existingVariables,
                Tenant tenant,
                IReadOnlyCollection<Project> connectedProjects,
                IReadOnlyCollection<LibraryVariableSet> libraryVariableSets)
            {
                DesiredState = desiredState;
                ExistingVariables = existingVariables;
                Tenant = tenant;
                ConnectedProjects = connectedProjects;
                IncludedLibraryVariableSets = libraryVariableSets;
            }

            public TenantVariableResource DesiredState { get; }
            public IReadOnlyCollection<TenantVariable> ExistingVariables { get; }
            public Tenant Tenant { get; }
            public IReadOnlyCollection<Project> ConnectedProjects { get; }
            public IReadOnlyCollection<LibraryVariableSet> IncludedLibraryVariableSets { get; }

            /// <summary>
            /// Creates the inner dictionary and list lazily on first use for each project and
            /// environment pair.
            /// </summary>
            public void AddProjectSyncResult(string projectId, DeploymentEnvironmentId? environmentId, IReadOnlyCollection<SyncMap> results)
            {
                if (!projectResults.TryGetValue(projectId, out var environmentDictionary))
                {
                    environmentDictionary = new Dictionary<DeploymentEnvironmentId?, List<SyncMap>>();
                    projectResults[projectId] = environmentDictionary;
                }

                if (!environmentDictionary.TryGetValue(environmentId, out var syncMaps))
                {
                    syncMaps = new List<SyncMap>();
                    environmentDictionary[environmentId] = syncMaps;
                }

                syncMaps.AddRange(results);
            }

            public void AddLibrarySyncResult(string libraryVariableSetId, IReadOnlyCollection<SyncMap> results)
            {
                libraryResults.Add(libraryVariableSetId, results);
            }

            /// <summary>
            /// Keeps maps that are not deletes and that either created a variable or had a stored
            /// one. Unchanged and updated stored variables therefore appear, while deleted ones and
            /// posted values that produced no create are left out.
            /// </summary>
            public TenantVariableResource BuildResult()
            {
                var allVariables = projectResults.Values.SelectMany(v => v.SelectMany(kvp => kvp.Value))
                    .Concat(libraryResults.SelectMany(kvp => kvp.Value))
                    .Where(map => !map.ShouldDelete && (map.ShouldCreate || map.HasExistingValue))
                    .Select(map => map.ShouldCreate ? map.CreatedVariableValue! : map.ExistingVariableValue!)
                    .ToList();

                // Collects only environments that appear in project results, including null if any
                // unscoped project pass ran. Library results contribute no environments.
                var environments = projectResults.Values.SelectMany(p => p.Keys).ToHashSet();
                return TenantVariableProvider.BuildResource(Tenant, allVariables, ConnectedProjects.ToDictionary(p => p.Id.ToProjectId()), environments, IncludedLibraryVariableSets.ToDictionary(lvs => lvs.Id));
            }
        }

        enum SyncAction
        {
            NoAction,
            Create,
            Update,
            Delete
        }

        /// <summary>
        /// Pairs one template id with its template, its optional posted value, its optional stored
        /// value and any variable created from it. The action is derived from these rather than
        /// stored.
        /// </summary>
        class SyncMap
        {
            public SyncMap(string variableTemplateId)
            {
                VariableTemplateId = variableTemplateId;
            }
            public required ActionTemplateParameter VariableTemplate { get; init; }
            public string VariableTemplateId { get; init; }
            public PropertyValueResource? PostedVariableValue { get; init; }
            public TenantVariable? ExistingVariableValue { get; init; }
            public TenantVariable? CreatedVariableValue { get; set; }

            /// <summary>
            /// Recomputed on every read from the current property values. Setting
            /// CreatedVariableValue does not change it, because it is not an input.
            /// </summary>
            public SyncAction Action => DetermineAction();

            [MemberNotNullWhen(true, "ExistingVariableValue")]
            public bool ShouldDelete => Action == SyncAction.Delete;
            [MemberNotNullWhen(true,  "ExistingVariableValue", "PostedVariableValue")]
            public bool ShouldUpdate => Action == SyncAction.Update;
            [MemberNotNullWhen(false, "ExistingVariableValue")]
            [MemberNotNullWhen(true, "PostedVariableValue")]
            public bool ShouldCreate => Action == SyncAction.Create;
            [MemberNotNullWhen(true, "ExistingVariableValue")]
            public bool HasExistingValue => ExistingVariableValue != null;

            [MemberNotNullWhen(true, "PostedVariableValue")]
            bool HasPostedValue => PostedVariableValue != null;
            [MemberNotNullWhen(true, "VariableTemplate")]
            bool HasVariableTemplate => VariableTemplate != null;

            /// <summary>
            /// Worked cases. A stored value with no posted entry gives Delete. Stored "a" with
            /// posted non-sensitive "" gives Delete. Stored "a" with posted "a" gives NoAction, and
            /// with posted "b" gives Update. No stored value with posted "b" and a known template
            /// gives Create. A posted sensitive value whose SensitiveValue reports HasValue but has
            /// no NewValue gives NoAction, so the stored secret is kept.
            /// </summary>
            SyncAction DetermineAction()
            {
                // Delete takes priority, so a stored value whose template has disappeared is
                // removed whatever was posted.
                if (HasExistingValue && (!HasVariableTemplate || DoesPostedValueIndicateDelete))
                {
                    return SyncAction.Delete;
                }

                if (HasExistingValue && HasVariableTemplate && DoesPostedValueHaveValue && IsPostedValueDifferentToExisting)
                {
                    return SyncAction.Update;
                }

                if (!HasExistingValue && HasVariableTemplate && DoesPostedValueHaveValue)
                {
                    return SyncAction.Create;
                }

                return SyncAction.NoAction;
            }

            bool DoesPostedValueIndicateDelete => ShouldDeleteSensitiveValue || ShouldDeleteNonSensitiveValue;
            /// <summary>
            /// A non-sensitive posted value counts as a delete request only when its text is null
            /// or empty.
            /// </summary>
            bool ShouldDeleteNonSensitiveValue => PostedVariableValue == null || (!PostedVariableValue.IsSensitive && string.IsNullOrEmpty(PostedVariableValue.Value));
            /// <summary>
            /// A sensitive posted value counts as a delete request only when SensitiveValue reports
            /// no value. A present but empty NewValue instead falls through to NoAction.
            /// </summary>
            bool ShouldDeleteSensitiveValue => PostedVariableValue == null || (PostedVariableValue.IsSensitive && !PostedVariableValue.SensitiveValue.HasValue);
            [MemberNotNullWhen(true, "ValueForPostedValue")]
            bool DoesPostedValueHaveValue => HasPostedValue && !string.IsNullOrEmpty(ValueForPostedValue);
            /// <summary>
            /// Compares the chosen posted text with the stored value's Value by ordinal string
            /// equality. A sensitive posted value is compared through its NewValue.
            /// </summary>
            bool IsPostedValueDifferentToExisting => ValueForPostedValue != ExistingVariableValue?.Value.Value;

            /// <summary>
            /// Non-sensitive values use Value, and sensitive values use SensitiveValue.NewValue.
            /// Every null, empty and compare check above goes through this single choice.
            /// </summary>
            string? ValueForPostedValue => PostedVariableValue is { IsSensitive: false }
                ? PostedVariableValue.Value
                : PostedVariableValue?.SensitiveValue.NewValue;
        }
    }
}
