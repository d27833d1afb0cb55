/*
 * API form of a project variable, with the caller's view and edit rights worked out per variable.
 * The short CreateFrom overload passes null lists, which skips building the Environment and Step
 * objects. Callers that have environments, steps and feeds loaded use the long overload to get
 * those objects as well. Both objects are JsonIgnore and stay on the server side.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Model;
using Octopus.Portal.Application.Authentication;

namespace Octopus.Portal.Models
{
    public class VariableResource : IResource
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }

        public string ProjectId { get; set; }

        public string Role { get; set; }

        public string EnvironmentId { get; set; }

        public string StepId { get; set; }

        public LinkCollection Links { get; set; }

        public bool IsEditable { get; set; }

        public bool IsVisible { get; set; }

        [JsonIgnore]
        public EnvironmentResource Environment { get; set; }

        [JsonIgnore]
        public StepModel Step { get; set; }

        public static VariableResource CreateFrom(Project project, Variable variable, IOctopusPrincipal principal)
        {
            return CreateFrom(project, variable, null, null, null, principal);
        }

        public static VariableResource CreateFrom(Project project, Variable variable, IList<DeploymentEnvironment> environments, IList<Step> steps, IList<Feed> feeds, IOctopusPrincipal principal)
        {
            var resource = new VariableResource();
            resource.Id = variable.Id;
            // Rights are checked for the project together with the variable's environment, which
            // is null for a variable with no environment scope.
            resource.IsVisible = principal.IsAuthorizedFor<Core.Model.Security.VariablesViewPermission>(project.Id, variable.EnvironmentId);
            resource.IsEditable = principal.IsAuthorizedFor<Core.Model.Security.VariablesEditPermission>(project.Id, variable.EnvironmentId);
            resource.Name = variable.Name;

            // Without view rights Value stays null, while Name, scope and links are still
            // returned.
            if (resource.IsVisible)
                resource.Value = variable.Value;

            resource.ProjectId = project.Id;
            resource.Links = new LinkCollection(Shared.Web.Routes.Api.Variables.Get(project.Id, variable.Id));
            resource.Links.Add("Project", Shared.Web.Routes.Api.Projects.Get(project.Id));

            if (variable.EnvironmentId != null)
            {
                resource.EnvironmentId = variable.EnvironmentId;
                resource.Links.Add("Environment", Shared.Web.Routes.Api.Environments.Get(variable.EnvironmentId));

                // An environment id with no match in the list resolves to
                // DeploymentEnvironment.Deleted, so an environment that no longer exists still
                // yields an Environment object.
                if (environments != null)
                    resource.Environment = EnvironmentResource.CreateFrom(environments.FirstOrDefault(e => e.Id == variable.EnvironmentId) ?? DeploymentEnvironment.Deleted);
            }

            if (variable.Role != null)
            {
                resource.Role = variable.Role;
            }

            if (variable.StepId != null)
            {
                resource.StepId = variable.StepId;
                if (steps != null)
                {
                    // An unknown StepId likewise maps to Step.Deleted before StepModelBuilder
                    // builds the model from it with the given feeds and environments, either of
                    // which may be null.
                    var step = steps.FirstOrDefault(s => s.Id == variable.StepId) ?? Step.Deleted;
                    resource.Step = new StepModelBuilder().CreateFrom(step, feeds, environments);
                }
            }

            return resource;
        }
    }
}
