/*
 * Returns a JSON list of variable names: the user-visible special variables, plus, when a
 * "project" query value is given, names drawn from that project's deployment process, project
 * templates, included library variable sets and variable sets. Execute checks VariableView across
 * all environments, project groups, projects and tenants before anything else.
 * GetProjectVariableNames then checks VariableView for the resolved project before its helpers
 * read data in one transaction. The combined names are de-duplicated case-insensitively, and names
 * starting with "Octopus." sort after all others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nevermore;
using Octopus.Core;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Variables;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions
{
    public class VariableNamesListAction : CustomActionResponder<VariableNamesListAction>
    {
        readonly IOctopusRelationalStore store;
        readonly ISinglePartitionPrincipal singlePartitionPrincipal;

        public VariableNamesListAction(IOctopusRelationalStore store, ISinglePartitionPrincipal singlePartitionPrincipal)
        {
            this.store = store;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
        }

        /// <summary>
        /// No permission is demanded up front, because Execute and GetProjectVariableNames run
        /// their own VariableView checks.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;

        protected override Response Execute()
        {
            singlePartitionPrincipal.VerifyAuthorizedFor(Permission.VariableView, "environments-*", "projectgroups-*", "projects-*", "tenants-*");
            // An absent "project" value becomes an empty string, which skips the whole project
            // branch below.
            var projectId = Request.Query["project"].HasValue ? (string)Request.Query["project"].Value : string.Empty;
            // For example, "Environments-1,Environments-2" gives two ids. An absent value gives an
            // empty array, which turns off environment filtering in GetVariableSetValues.
            var projectEnvironmentsFilter = Request.Query["projectEnvironmentsFilter"].HasValue ? ((string)Request.Query["projectEnvironmentsFilter"].Value).Split(',') : new string[]{};
            var specialVariables = SpecialVariables.GetUserVisibleVariables();

            if (!String.IsNullOrWhiteSpace(projectId))
            {
                // The lazy helper sequences are enumerated by AddRange inside
                // GetProjectVariableNames, so every read happens before this transaction is
                // disposed.
                using (var transaction = store.BeginTransaction())
                {
                    specialVariables.AddRange(GetProjectVariableNames(transaction, projectId, projectEnvironmentsFilter));
                }
            }

            // For example, "Octopus.Action.Name" gets sort key 100 and "MyVar" gets 0, so MyVar
            // comes first. Ties are then ordered alphabetically, ignoring case.
            var results = specialVariables
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n.StartsWith("Octopus.") ? 100 : 0)
                .ThenBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
            
            return Response.AsOctopusJson(results);
        }

        IEnumerable<string> GetProjectVariableNames(IOctopusQueryExecutor transaction, string projectId, string[] projectEnvironmentsFilter)
        {
            var projects = store.FullTableCache.ForReadingOnly.Get<Project>(transaction);
            // A match on Id wins over a match on Slug, so callers may pass either form.
            var project = projects.FirstOrDefault(p => p.Id == projectId)
              ?? projects.FirstOrDefault(p => p.Slug == projectId);

            if (project == null)
                throw new ResourceNotFoundException(projectId);

            // The check runs against the resolved Id, even when the caller passed a slug.
            singlePartitionPrincipal.VerifyAuthorizedFor(Permission.VariableView, project.Id, "environments-*");
            // This list repeats the special variables Execute already holds, and the Distinct
            // there removes the repeats.
            var specialVariables = SpecialVariables.GetUserVisibleVariables();

            // Only library sets the project includes are read, minus the two mapping sets named
            // below.
            var librarySets = transaction
                .Query<LibraryVariableSet>()
                .Where("Id", ArraySqlOperand.In, project.IncludedLibraryVariableSetIds)
                .Where(lvs => lvs.Name != "Legacy Variable Mappings" && lvs.Name != "Octopus 1.6 Variable Mappings") // Don't include these well known libraries
                .ToList();

            var projectVariables = new List<string>();
            
            projectVariables.AddRange(GetActionVariables(specialVariables));
            projectVariables.AddRange(GetDeploymentProcessVariables(transaction, project, specialVariables));
            projectVariables.AddRange(GetLibrarySetTemplates(librarySets));
            projectVariables.AddRange(GetProjectTemplates(project));
            projectVariables.AddRange(GetVariableSetValues(transaction, projectEnvironmentsFilter, project, librarySets));

            return projectVariables;
        }

        /// <summary>
        /// These action variables are added as they stand, while GetDeploymentProcessVariables adds
        /// copies indexed by action name.
        /// </summary>
        static IEnumerable<string> GetActionVariables(List<string> specialVariables)
        {
            return specialVariables.Where(SpecialVariables.IsActionVariable);
        }

        static IEnumerable<string> GetProjectTemplates(Project project)
        {
            return project.Templates.Select(t => t.VariableName);
        }

        static IEnumerable<string> GetLibrarySetTemplates(List<LibraryVariableSet> librarySets)
        {
            return librarySets.SelectMany(ls => ls.Templates.Select(t => t.VariableName));
        }

        /// <summary>
        /// For each action in each step, the keys are taken from the action's and step's
        /// properties, plus the action and output special variables that apply to that action type.
        /// Only action or output variables are kept, and each is yielded indexed by the action's
        /// name.
        /// </summary>
        IEnumerable<string> GetDeploymentProcessVariables(IQueryExecutor transaction, Project project, List<string> specialVariables)
        {
            var variablesForAction = specialVariables
                                .Where(special => SpecialVariables.IsActionVariable(special) || SpecialVariables.IsActionOutputVariable(special))
                                .ToArray();
            var deploymentProcess = transaction.LoadRequired<DeploymentProcess>(project.DeploymentProcessId);
            foreach (var step in deploymentProcess.Steps)
            {
                foreach (var action in step.Actions)
                {
                    // A fresh set per action removes case-insensitive repeats inside one action
                    // but lets the same key appear once for each action.
                    var propertyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    propertyNames.AddRange(
                        action.Properties.Concat(step.Properties).Select(p => p.Key)
                            .Concat(variablesForAction.Where(p => SpecialVariables.AppliesToActionType(action.ActionType, p)))
                            .Where(p => SpecialVariables.IsActionVariable(p) || SpecialVariables.IsActionOutputVariable(p)));
                    foreach (var propertyName in propertyNames)
                        yield return SpecialVariables.IndexActionVariableByKey(propertyName, action.Name);
                }
            }
        }

        IEnumerable<string> GetVariableSetValues(IQueryExecutor transaction, string[] projectEnvironmentsFilter, Project project, List<LibraryVariableSet> librarySets)
        {
            var variableSets = new List<VariableSet>();
            // The project's own variable set is loaded together with the variable set of each
            // included library set.
            variableSets.AddRange(transaction.Load<VariableSet>(new[] { project.VariableSetId }.Concat(librarySets.Select(ls => ls.VariableSetId))));

            // VariableEdit on the project returns every name that passes the scope filters, with
            // no per-environment check.
            var authedForAll = singlePartitionPrincipal.IsAuthorizedFor(Permission.VariableEdit, project.Id);           

            foreach (var variableSet in variableSets)
            {
                foreach (var varDeclaration in variableSet.Variables)
                {
                    ScopeValue projectValues;
                    // A variable with no project scope is kept. One scoped only to other projects
                    // is skipped.
                    if (varDeclaration.Scope.TryGetValue(ScopeField.Project, out projectValues) && !projectValues.Contains(project.Id))
                        continue;

                    // The filter applies only when one was given and the variable has a non-empty
                    // environment scope. Variables with no environment scope always pass.
                    if (projectEnvironmentsFilter.Any() 
                        && varDeclaration.Scope.TryGetValue(ScopeField.Environment, out var environmentValues)
                        && environmentValues.Count > 0)
                    {
                        // For example, filter ["Environments-1"] and scope ["Environments-2"]
                        // share nothing, so the variable is skipped.
                        if (!environmentValues.Any(e => projectEnvironmentsFilter.Contains(e)))
                            continue;
                    }
                    
                    if (authedForAll)
                    {
                        yield return varDeclaration.Name;
                        continue;
                    }

                    // Without VariableEdit, a name is returned only if it is scoped to at least
                    // one environment the user may view. A variable with no environment scope is
                    // therefore left out here.
                    if (varDeclaration.Scope.TryGetValue(ScopeField.Environment, out var environmentScopes) 
                        && environmentScopes.Any(ve => singlePartitionPrincipal.IsAuthorizedFor(Permission.VariableView, project.Id, ve)))
                    {
                        yield return varDeclaration.Name;
                    }
                }
            }
        }
    }
}
