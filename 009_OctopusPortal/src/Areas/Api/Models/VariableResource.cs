/*
 * Builds the API view of a project variable. It always has the variable's id, name and value, the
 * owning project, and links to itself and that project. Environment, machine and step scopes are
 * each copied only when the variable has them, and the environment and machine scopes also add a
 * link.
 */
using System.Web.Mvc;
using Octopus.Core.Model;

namespace Octopus.Portal.Areas.Api.Models
{
    public class VariableResource : IResource
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }

        public string ProjectId { get; set; }

        public string MachineId { get; set; }

        public string EnvironmentId { get; set; }

        public string StepId { get; set; }

        public LinkCollection Links { get; set; }

        public static VariableResource CreateFrom(Project project, Variable variable, UrlHelper url)
        {
            var resource = new VariableResource();
            resource.Id = variable.Id;
            resource.Name = variable.Name;
            resource.Value = variable.Value;
            resource.ProjectId = project.Id;
            
            resource.Links = new LinkCollection(url.Action("Get", "Variables", new { projectId = project.Id, id = variable.Id }));
            resource.Links.Add("Project", url.Action("Get", "Projects", new { id = project.Id }));

            // For example, a variable scoped only to an environment gets EnvironmentId and the
            // Environment link, while MachineId and StepId stay null.
            if (variable.EnvironmentId != null)
            {
                resource.EnvironmentId = variable.EnvironmentId;
                resource.Links.Add("Environment", url.Action("Get", "Environments", new { id = variable.EnvironmentId }));
            }

            if (variable.Machine != null)
            {
                resource.MachineId = variable.Machine.MachineId;
                // The machine link needs the machine's own environment id as well as its machine
                // id.
                resource.Links.Add("Machine", url.Action("Get", "Machines", new {environmentId =  variable.Machine.EnvironmentId, id = variable.Machine.MachineId }));
            }

            if (variable.StepId != null)
            {
                resource.StepId = variable.StepId;
            }

            return resource;
        }
    }
}
