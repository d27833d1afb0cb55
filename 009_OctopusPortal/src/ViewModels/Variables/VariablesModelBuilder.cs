/*
 * Builds the variables page model. CreateFrom copies each project variable into a row flagged with
 * the principal's edit and view rights for its environment. Rebuild then loads all environments,
 * roles in use and machines, refuses principals with view rights on no environment, and attaches
 * CanEdit, the project resource and deferred option lists. Rebuild is public and takes an existing
 * model, so it can also refill those lists on a posted model.
 */
using System.Linq;
using System.Web.Mvc;
using Octopus.Core.Indexes;
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Application.Extensions;
using Octopus.Portal.Models;
using Raven.Client;

namespace Octopus.Portal.ViewModels.Variables
{
    public class VariablesModelBuilder
    {
        private readonly IDocumentSession session;
        private readonly IOctopusPrincipal octopusPrincipal;

        public VariablesModelBuilder(IDocumentSession session, IOctopusPrincipal octopusPrincipal)
        {
            this.session = session;
            this.octopusPrincipal = octopusPrincipal;
        }

        public VariablesModel CreateFrom(Project project)
        {
            var model = new VariablesModel
            {
                Variables =
                    (from v in project.Variables
                     select new VariableViewModel
                     {
                         Name = v.Name,
                         Id = v.Id,
                         Value = v.Value,
                         EnvironmentId = v.EnvironmentId,
                         Role = v.Role,
                         MachineId = v.MachineId,
                         StepId = v.StepId,
                         IsEditable = octopusPrincipal.IsAuthorizedFor<VariablesEditPermission>(project.Id, v.EnvironmentId),
                         IsViewable = octopusPrincipal.IsAuthorizedFor<VariablesViewPermission>(project.Id, v.EnvironmentId)
                     }).ToList()
            };

            model = Rebuild(model, project);

            return model;
        }

        public VariablesModel Rebuild(VariablesModel model, Project project)
        {
            var environments = session.Query<DeploymentEnvironment>().FetchAll();

            var roles = session.Query<RolesInUse.Result, RolesInUse>().FetchAll();
            var steps = project.Steps.ToList();


            var machines = session.Query<Machine>().FetchAll();

		    // With view rights on no environment, the principal is refused through NotAllowed and
		    // null is returned, so CreateFrom returns null as well.
		    if (!environments.Any(e => octopusPrincipal.IsAuthorizedFor<VariablesViewPermission>(project.Id, e.Id)))
			{
				octopusPrincipal.NotAllowed();
                return null;
			}

            // Pairs every machine with each of its environments that still exists; unmatched
            // environment ids are dropped, and a machine in two environments yields two pairs.
            var machineEnvironments = from machine in machines
                                      from env in machine.Environments
                                      let environment = environments.FirstOrDefault(e => e.Id == env)
                                      where environment != null
                                      select new { machine, environment };

            // CanEdit is true when edit rights exist for at least one environment.
            model.CanEdit = environments.Any(e => octopusPrincipal.IsAuthorizedFor<VariablesEditPermission>(project.Id, e.Id));
            model.Project = ProjectResource.CreateFrom(project);
            model.AllEnvironments = () =>
              environments
                  .OrderBy(e => e.SortOrder)
                  .Select(e => new SelectListItem { Text = e.Name, Value = e.Id }).ToList();

            // Offers only environments where the principal can both edit and view variables,
            // ordered by SortOrder, while AllEnvironments lists every environment unfiltered.
            model.SelectableEnvironments = () =>
              environments
                  .OrderBy(e => e.SortOrder)
                  .Where(e => octopusPrincipal.IsAuthorizedFor<VariablesEditPermission>(project.Id, e.Id) && octopusPrincipal.IsAuthorizedFor<VariablesViewPermission>(project.Id, e.Id))
                  .Select(e => new SelectListItem { Text = e.Name, Value = e.Id }).ToList();

            // E.g. role "web" on 1 machine reads "web (1 machine)", and on 3 machines reads "web
            // (3 machines)".
            model.Roles = () =>
                roles.Select(r => new SelectListItem
                {
                    Value = r.Role,
                    Text = string.Format("{0} ({1} machine{2})", r.Role, r.MachinesWithRole.Length, (r.MachinesWithRole.Length == 1 ? "" : "s"))
                }).ToList();

            model.Steps = () =>
                steps.Select((s, i) => new SelectListItem { Text = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ". " + s.Name, Value = s.Id }).ToList();

            // Each machine-environment pair becomes one option grouped under the environment name,
            // so a machine can appear in several groups.
            model.Machines = () =>
                machineEnvironments.Select((s, i) => new SelectListItemGroup { Group = s.environment.Name, Value = s.machine.Id, Text = s.machine.Name }).ToList();

            return model;
        }
    }
}
