/*
 * Counts, for one environment id, the variables scoped to that environment alone, grouped by owner
 * type and owner name. It first checks that the caller may view the environment. It then queries
 * variable sets whose related document ids include the environment and keeps the sets holding at
 * least one such variable. The owner ids of those sets are loaded both as projects and as library
 * variable sets. Owners the caller lacks the required view and edit permissions for are left out
 * of the counts, and two flags report whether any loaded owner was left out.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class VariablesScopedToEnvironmentResponder : CustomActionWithIdResponder<VariablesScopedToEnvironmentResponder>
    {
        static readonly OctopusJsonRegistration<VariablesScopedToEnvironmentResponse> variableRegistration =
            RegisterReturnedResponse<VariablesScopedToEnvironmentResponse>(Nancy.HttpStatusCode.OK);
        public VariablesScopedToEnvironmentResponder(IRelationalTransaction transaction, ISinglePartitionPrincipal singlePartitionPrincipal) 
        { 
            this.transaction = transaction;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
        } 
 
        /// <summary>
        /// No permission is demanded at the action level; the check that applies is made in
        /// ExecuteRegistered against the requested environment id.
        /// </summary>
        protected override Permission ActionLevelPermission { get { return Permission.None; } } 
 
        protected override IResponseProvider ExecuteRegistered(string environmentId) 
        {
            singlePartitionPrincipal.VerifyAuthorizedFor(Permission.EnvironmentView, environmentId);

            // The SQL filter keeps rows whose IsFrozen matches 0 and whose piped related ids match
            // the environment. The first ToList runs the query, so the single-environment scope
            // test runs in memory on the loaded variables.
            var variableSets = transaction.Query<VariableSet>()
                                            .Where("IsFrozen", UnarySqlOperand.Like, "0")
                                            .Where("RelatedDocumentIds like @envId")
                                            .LikePipedParameter("envId", environmentId)
                                            .ToList()
                                            .Where(vs => vs.Variables.Any(v => VariableSinglyScopedToEnvironment(environmentId, v)))
                                            .ToList();

            var ownerIds = variableSets.Select(vs => vs.OwnerId).Distinct().ToList();

            // Every owner id is loaded as both kinds; the owner type below is decided by which
            // list contains the id.
            var projects = transaction.Load<Project>(ownerIds);
            var libraryVariableSets = transaction.Load<LibraryVariableSet>(ownerIds);

            // A project counts as accessible only with ProjectView across tenants and project
            // groups and VariableEdit across environments and tenants.
            var accessibleProjectIdNameMap = projects
                .Where(project => singlePartitionPrincipal.IsAuthorizedFor(Permission.ProjectView, project.Id, "tenants-*", "projectgroups-*") && singlePartitionPrincipal.IsAuthorizedFor(Permission.VariableEdit, project.Id, "environments-*", "tenants-*"))
                .ToDictionary(project => project.Id, project => project.Name);

            var accessibleLibraryVariableSetIdNameMap = libraryVariableSets
                .Where(libraryVariableSet => singlePartitionPrincipal.IsAuthorizedFor(Permission.LibraryVariableSetView, libraryVariableSet.Id) && 
                                             singlePartitionPrincipal.IsAuthorizedFor(Permission.LibraryVariableSetEdit, libraryVariableSet.Id))
                .ToDictionary(libraryVariableSet => libraryVariableSet.Id, libraryVariableSet => libraryVariableSet.Name);

            // Each loaded owner owns a matching set, so a true flag means some matching variables
            // are hidden from the caller.
            var hasUnauthorizedProjectVariable = projects.Select(p => p.Id).Except(accessibleProjectIdNameMap.Keys).Any();
            var hasUnauthorizedLibraryVariableSetVariable = libraryVariableSets.Select(lvs => lvs.Id).Except(accessibleLibraryVariableSetIdNameMap.Keys).Any();

            var variableMap = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>>();

            foreach (var variableSet in variableSets)
            {
                // Skips owners that failed the permission checks, and ids that loaded as neither
                // kind.
                if (!accessibleProjectIdNameMap.ContainsKey(variableSet.OwnerId) && !accessibleLibraryVariableSetIdNameMap.ContainsKey(variableSet.OwnerId))
                    continue;

                var matchingVariables = variableSet.Variables.Where(v => VariableSinglyScopedToEnvironment(environmentId, v)).ToList();

                if (!matchingVariables.Any())
                    continue;

                var isProject = projects.Any(p => p.Id == variableSet.OwnerId);
                var ownerType = isProject ? "Project" : "Library Variable Set";
                var ownerName = isProject ? accessibleProjectIdNameMap[variableSet.OwnerId] : accessibleLibraryVariableSetIdNameMap[variableSet.OwnerId];

                if (!variableMap.ContainsKey(ownerType))
                    variableMap.Add(ownerType, new System.Collections.Generic.Dictionary<string, int>());

                if (!variableMap[ownerType].ContainsKey(ownerName))
                    variableMap[ownerType].Add(ownerName, 0);

                // Counts are summed per owner name. For example, two sets owned by project "Web"
                // with 3 and 2 matching variables give {"Project": {"Web": 5}}. Different owners
                // sharing a name would share one count.
                variableMap[ownerType][ownerName] += matchingVariables.Count;
            }

            var response = new VariablesScopedToEnvironmentResponse
            {
                HasUnauthorizedLibraryVariableSetVariables = hasUnauthorizedLibraryVariableSetVariable,
                HasUnauthorizedProjectVariables = hasUnauthorizedProjectVariable,
                VariableMap = variableMap,
            };

            return variableRegistration.ReturnOctopusJson(this, response);
        }

        /// <summary>
        /// True only when the environment scope lists exactly one value and it equals
        /// environmentId. A variable scoped to this environment and another one returns false, as
        /// does one with no environment scope.
        /// </summary>
        private bool VariableSinglyScopedToEnvironment(string environmentId, VariableDeclaration variableDeclaration)
        {
            return variableDeclaration.Scope.ContainsKey(ScopeField.Environment) && variableDeclaration.Scope[ScopeField.Environment].Count == 1 && variableDeclaration.Scope[ScopeField.Environment].Contains(environmentId);
        }
        private readonly IRelationalTransaction transaction;
        private readonly ISinglePartitionPrincipal singlePartitionPrincipal;
    }

    internal class VariablesScopedToEnvironmentResponse
    {
        public bool HasUnauthorizedProjectVariables { get; set; }
        public bool HasUnauthorizedLibraryVariableSetVariables { get; set; }
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>> VariableMap { get; set; }
    }
}
