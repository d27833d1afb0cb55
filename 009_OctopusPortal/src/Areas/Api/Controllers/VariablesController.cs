/*
 * Exposes a project's variables over a JSON API: listing, fetching one, listing names for pickers,
 * and adding, editing, duplicating and deleting. Every action except Names first checks the
 * caller's rights on the project through OctopusPrincipal. The write actions also check the
 * environment the variable is scoped to. Each action then loads the Project document from the
 * injected RavenDB session and works on its Variables list. Variables are found by Id with First,
 * so an unknown id throws rather than giving an empty result. Add and Delete call SaveChanges on
 * the session.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Areas.Api.Models;
using Octopus.Portal.Models;
using Octopus.Core.Model;
using Raven.Client;
using Octopus.Shared.Contracts;

namespace Octopus.Portal.Areas.Api.Controllers
{
    [JsonErrors]
    [OctopusAuthorize]
    public class VariablesController : OctopusController
    {
        /// <summary>
        /// The RavenDB session for the request; every load and save in this controller goes through
        /// it, so documents loaded here are tracked by it.
        /// </summary>
        private readonly IDocumentSession session;

        public VariablesController(IDocumentSession session)
        {
            this.session = session;
        }

        public JsonNetResult Index(string projectId)
        {
            // Only the project-level view right is checked here; per-variable environment rights
            // are applied inside VariableResource.CreateFrom, which sets IsVisible and IsEditable
            // and leaves Value null where viewing is not allowed.
            OctopusPrincipal.VerifyAuthorizedFor<VariablesViewPermission>(projectId);

            var project = session.Load<Project>(projectId);
            return JsonNet(project.Variables.Select(v => VariableResource.CreateFrom(project, v, OctopusPrincipal)));
        }

        public JsonNetResult Get(string projectId, string id)
        {
            OctopusPrincipal.VerifyAuthorizedFor<VariablesViewPermission>(projectId);

            var project = session.Load<Project>(projectId);
            // First throws InvalidOperationException when no variable in the project has this id.
            var variable = project.Variables.First(v => v.Id == id);
            return JsonNet(VariableResource.CreateFrom(project, variable, OctopusPrincipal));
        }

        [HttpGet]
        public JsonNetResult Names(string projectId)
        {
            // Unlike the other actions, this one demands no permission; a caller without view
            // rights gets only the built-in groups and not the project's own names.
            var hasVariablePermission = OctopusPrincipal.IsAuthorizedFor<VariablesViewPermission>(projectId);
            var project = session.Load<Project>(projectId);

            var groups = new List<VariableNameGroup>();
            // The project group is added only when the caller may view variables and the project
            // has at least one, so an empty project group is not sent.
            if (hasVariablePermission && project.Variables.Count > 0)
            {
                // Names are deduplicated ignoring case, keeping the first spelling seen, and then
                // sorted; for example "DbName", "dbname", "Api" become "Api", "DbName".
                var projectVariables = new VariableNameGroup
                {
                    Group = "Project variables",
                    Variables = project.Variables.Select(v => v.Name)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(o => o)
                        .Select(v =>
                            new VariableNameEntry
                            {
                                Description = null,
                                Name = v
                            }).ToList()
                };

                groups.Add(projectVariables);
            }

            // The two built-in groups are always appended after the project group when it exists,
            // so they come last in the response; every entry has a null Description.
            var builtInVariables = new VariableNameGroup
            {
                Group = "Octopus built-in variables",
                Variables = Shared.Contracts.SpecialVariables.GetAllUsableByUser().Select(v =>
                        new VariableNameEntry
                        {
                            Description = null,
                            Name = v
                        }).ToList()
            };

            groups.Add(builtInVariables);

            var legacyVariables = new VariableNameGroup
            {
                Group = "Legacy Octopus built-in variables",
                Variables = Shared.Contracts.SpecialVariables.GetAllLegacy().Select(v =>
                        new VariableNameEntry
                            {
                                Description = null,
                                Name = v
                            }).ToList()
            };

            groups.Add(legacyVariables);
            return JsonNet(groups);
        }

        [HttpPost]
        public JsonNetResult Add(VariableResource resource)
        {
            // Project edit, variable edit and variable view rights are checked, then edit and view
            // for the environment being assigned, all before the project is loaded.
            OctopusPrincipal.VerifyAuthorizedFor<ProjectEditPermission>(resource.ProjectId);
            OctopusPrincipal.VerifyAuthorizedFor<VariablesEditPermission>(resource.ProjectId);
            OctopusPrincipal.VerifyAuthorizedFor<VariablesViewPermission>(resource.ProjectId);
            OctopusPrincipal.VerifyAuthorizedFor<VariablesEditPermission>(resource.ProjectId, resource.EnvironmentId);
            OctopusPrincipal.VerifyAuthorizedFor<VariablesViewPermission>(resource.ProjectId, resource.EnvironmentId);

            var project = session.Load<Project>(resource.ProjectId);

            var variable = new Variable(resource.Name, resource.Value);

            // Scope is applied before the variable joins the project's list, so a failing
            // environment or step lookup leaves the list unchanged.
            ApplyScopeSelections(resource, variable);

            project.Variables.Add(variable);
            // Persists the modified Project document, which now holds the new variable.
            session.SaveChanges();

            return JsonNetCreated(VariableResource.CreateFrom(project, variable, OctopusPrincipal));
        }

        [HttpPut]
        public JsonNetResult Edit(string projectId, VariableResource resource)
        {
            OctopusPrincipal.VerifyAuthorizedFor<ProjectEditPermission>(resource.ProjectId);
            OctopusPrincipal.VerifyAuthorizedFor<VariablesEditPermission>(resource.ProjectId);
            OctopusPrincipal.VerifyAuthorizedFor<VariablesViewPermission>(resource.ProjectId);

            // The environment named in the request is checked here and the variable's stored
            // environment after loading, so moving a variable between environments needs edit and
            // view rights on both.
            OctopusPrincipal.VerifyAuthorizedFor<VariablesEditPermission>(resource.ProjectId, resource.EnvironmentId);
            OctopusPrincipal.VerifyAuthorizedFor<VariablesViewPermission>(resource.ProjectId, resource.EnvironmentId);

            var project = session.Load<Project>(resource.ProjectId);
            var variable = project.Variables.First(v => v.Id == resource.Id);

            OctopusPrincipal.VerifyAuthorizedFor<VariablesEditPermission>(resource.ProjectId, variable.EnvironmentId);
            OctopusPrincipal.VerifyAuthorizedFor<VariablesViewPermission>(resource.ProjectId, variable.EnvironmentId);

            // Name and Value are overwritten on the loaded Project document before scope is
            // reapplied.
            variable.Name = resource.Name;
            variable.Value = resource.Value;

            ApplyScopeSelections(resource, variable);

            return JsonNetSuccess(VariableResource.CreateFrom(project, variable, OctopusPrincipal));
        }

        [HttpPost]
        public JsonNetResult Duplicate(string projectId, string id)
        {
            OctopusPrincipal.VerifyAuthorizedFor<ProjectEditPermission>(projectId);
            OctopusPrincipal.VerifyAuthorizedFor<VariablesEditPermission>(projectId);
            OctopusPrincipal.VerifyAuthorizedFor<VariablesViewPermission>(projectId);

            var project = session.Load<Project>(projectId);
            var variable = project.Variables.First(v => v.Id == id);

            // The stored variable's own environment is checked once it is known, because the
            // request names the variable only by id.
            OctopusPrincipal.VerifyAuthorizedFor<VariablesEditPermission>(projectId, variable.EnvironmentId);
            OctopusPrincipal.VerifyAuthorizedFor<VariablesViewPermission>(projectId, variable.EnvironmentId);

            var newVariable = variable.Duplicate();
            project.Variables.Add(newVariable);

            return JsonNetCreated(VariableResource.CreateFrom(project, newVariable, OctopusPrincipal));
        }

        [HttpDelete]
        public JsonNetResult Delete(string projectId, string id)
        {
            OctopusPrincipal.VerifyAuthorizedFor<ProjectEditPermission>(projectId);
            OctopusPrincipal.VerifyAuthorizedFor<VariablesEditPermission>(projectId);
            OctopusPrincipal.VerifyAuthorizedFor<VariablesViewPermission>(projectId);

            var project = session.Load<Project>(projectId);
            var variable = project.Variables.First(v => v.Id == id);

            // The same environment-scoped check as Duplicate, done before the variable is removed.
            OctopusPrincipal.VerifyAuthorizedFor<VariablesEditPermission>(projectId, variable.EnvironmentId);
            OctopusPrincipal.VerifyAuthorizedFor<VariablesViewPermission>(projectId, variable.EnvironmentId);

            project.Variables.Remove(variable);
            session.SaveChanges();

            return JsonNetDeleted();
        }

        /// <summary>
        /// Copies environment, step and role scope from the request onto the variable. A null id
        /// clears that scope; otherwise the document is loaded and its Id is stored, so an id with
        /// no stored document makes the Id access fail before Role is set. Role is copied as given,
        /// including null.
        /// </summary>
        private void ApplyScopeSelections(VariableResource resource, Variable variable)
        { 
            variable.EnvironmentId = resource.EnvironmentId == null
                                         ? null 
                                         : session.Load<DeploymentEnvironment>(resource.EnvironmentId).Id;
            variable.StepId = resource.StepId == null
                                         ? null 
                                         : session.Load<Step>(resource.StepId).Id;
            variable.Role = resource.Role;
        }
    }
}
