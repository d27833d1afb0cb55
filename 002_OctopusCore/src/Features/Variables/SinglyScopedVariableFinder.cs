/*
 * Finds variables whose scope on one field names only the given document id, and summarises where
 * they live. Find loads unfrozen variable sets with full permissions, keeps those holding a
 * matching variable, then resolves each set's owner as a project or a library variable set. Access
 * checkers then decide which owners the caller may view and which sets they may update. The result
 * holds two flags for project and library sets the caller cannot fully edit, plus counts of
 * matching variables per owner type and owner name, for viewable owners only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Security.Permissions;
using Octopus.Variables;

namespace Octopus.Core.Features.Variables
{
    public class SinglyScopedVariableFinder : ISinglyScopedVariableFinder
    {
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;
        readonly IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore;
        readonly IAccessChecker<VariableSet> variableSetAccessChecker;
        readonly IAccessChecker<LibraryVariableSet> libraryVariableSetAccessChecker;
        readonly IAccessChecker<Project> projectAccessChecker;

        public SinglyScopedVariableFinder(
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
            IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
            IAccessChecker<VariableSet> variableSetAccessChecker,
            IAccessChecker<LibraryVariableSet> libraryVariableSetAccessChecker,
            IAccessChecker<Project> projectAccessChecker)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.variableSetDocumentStore = variableSetDocumentStore;
            this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
            this.variableSetAccessChecker = variableSetAccessChecker;
            this.libraryVariableSetAccessChecker = libraryVariableSetAccessChecker;
            this.projectAccessChecker = projectAccessChecker;
        }

        public async Task<VariablesScopedToDocumentResource> Find(string documentId, ScopeField scopeField, CancellationToken cancellationToken)
        {
            // The store filters on frozen state and related ids, and the in-memory step keeps only
            // sets with at least one singly scoped match. Sets not related to the id never reach
            // the scope check.
            var allVariableSets = (await variableSetDocumentStore
                .AsUserWithAllPermissions()
                .Query()
                .Where(vs => vs.IsFrozen == false && vs.RelatedDocumentIds.Contains(documentId))
                .ToListAsync(cancellationToken))
                .Where(vs => vs.Variables.Any(v => VariableSinglyScopedToId(documentId, scopeField, v))).ToList();
            // An owner id may belong to either a project or a library variable set, so the same
            // list goes to both loaders and each loader keeps what it finds.
            var projectOwnerIdsToCheck = allVariableSets.Select(vs => vs.OwnerId).Distinct().ToList();

            var (allProjectIds, viewableProjects) = LoadProjectOwners(projectOwnerIdsToCheck);
            var (allLibraryVariableSetIds, viewableLibraryVariableSets) = LoadLibraryVariableSetOwners(projectOwnerIdsToCheck);

            // Editability is judged per variable set, separately from whether its owner can be
            // viewed; both feed the two flags below.
            var editableVariableSetIds = allVariableSets.Where(vs => variableSetAccessChecker.CanUpdate(vs).IsAllowed).Select(vs => vs.Id).ToHashSet();

            // A set counts as uneditable when the caller cannot update it or cannot view its
            // owner. A set whose owner is neither a found project nor a found library set raises
            // neither flag.
            var hasUneditableProjectVariableSets = allVariableSets.Where(vs => allProjectIds.Contains(vs.OwnerId)).Any(vs => !editableVariableSetIds.Contains(vs.Id) || !viewableProjects.ContainsKey(vs.OwnerId));
            var hasUneditableLibraryVariableSets = allVariableSets.Where(vs => allLibraryVariableSetIds.Contains(vs.OwnerId)).Any(vs => !editableVariableSetIds.Contains(vs.Id) || !viewableLibraryVariableSets.ContainsKey(vs.OwnerId));

            var variablesCountPerUsageType = new Dictionary<string, Dictionary<string, int>>();

            foreach (var vs in allVariableSets)
            {
                // Sets with a hidden owner add nothing to the counts but may still have raised a
                // flag above.
                if (viewableProjects.ContainsKey(vs.OwnerId) || viewableLibraryVariableSets.ContainsKey(vs.OwnerId))
                {
                    var variables = vs.Variables.Where(v => VariableSinglyScopedToId(documentId, scopeField, v)).ToList();
                    if (variables.Any())
                    {
                        // If an id were in both dictionaries, the project branch wins.
                        var isProjectVariable = viewableProjects.ContainsKey(vs.OwnerId);
                        var usageType = isProjectVariable ? "Project" : "Library Variable Set";
                        // Counts are keyed by owner name, not id, so owners sharing a name merge.
                        // For example, two projects named "Web" with 2 and 3 matches give
                        // {"Project": {"Web": 5}}.
                        var usageName = isProjectVariable ? viewableProjects[vs.OwnerId].Name : viewableLibraryVariableSets[vs.OwnerId].Name;
                        if (!variablesCountPerUsageType.ContainsKey(usageType))
                        {
                            variablesCountPerUsageType.Add(usageType, new Dictionary<string, int>());
                        }

                        if (!variablesCountPerUsageType[usageType].ContainsKey(usageName))
                        {
                            variablesCountPerUsageType[usageType].Add(usageName, 0);
                        }

                        variablesCountPerUsageType[usageType][usageName] += variables.Count();
                    }
                }
            }

            return new VariablesScopedToDocumentResource(
                hasUneditableProjectVariableSets,
                hasUneditableLibraryVariableSets,
                variablesCountPerUsageType);
        }

        /// <summary>
        /// True only when the field's scope holds exactly one value and that value is id. For
        /// example, an Environment scope of [Env-1] matches Env-1, while [Env-1, Env-2] does not,
        /// and a variable with no entry for the field never matches.
        /// </summary>
        bool VariableSinglyScopedToId(string id, ScopeField scopeField, VariableDeclaration variableDeclaration)
        {
            return variableDeclaration.Scope.ContainsKey(scopeField) && variableDeclaration.Scope[scopeField].Count == 1 &&
                   variableDeclaration.Scope[scopeField].Contains(id);
        }

        (HashSet<string> allProjectIds, IReadOnlyDictionary<string, Project>
            viewableProjects) LoadProjectOwners(IReadOnlyCollection<string> ownerIds)
        {
            // Loaded with full permissions so every owner can be classified; visibility is applied
            // afterwards through the access checker.
            var projects = projectDocumentStore.AsUserWithAllPermissions().TryGetMany(ownerIds);
            // Holds every found project id regardless of view rights, so Find can flag hidden
            // project-owned sets as uneditable.
            var allProjectIds = projects.Select(p => p.Id).WhereNotNull().ToHashSet();
            var viewableProjects = projects.Where(p => projectAccessChecker.CanView(p).IsAllowed)
                .ToDictionary(project => project.Id, project => project);
            return (allProjectIds, viewableProjects);
        }

        (HashSet<string> allLibraryVariableSetIds, IReadOnlyDictionary<string, LibraryVariableSet>
            viewableVariableSets) LoadLibraryVariableSetOwners(IEnumerable<string> ownerIds)
        {
            var variableSets =
                libraryVariableSetDocumentStore.AsUserWithAllPermissions().TryGetMany(ownerIds.ToArray());
            var allLibraryVariableSetIds = variableSets.Select(lvs => lvs.Id).WhereNotNull().ToHashSet();
            // Only viewable library sets go into the dictionary, which supplies both the name used
            // in counts and the viewability test in Find.
            var viewableVariableSets = variableSets.Where(lvs => libraryVariableSetAccessChecker.CanView(lvs).IsAllowed)
                .ToDictionary(libraryVariableSet => libraryVariableSet.Id, libraryVariableSet => libraryVariableSet);
            return (allLibraryVariableSetIds, viewableVariableSets);
        }
    }
}
