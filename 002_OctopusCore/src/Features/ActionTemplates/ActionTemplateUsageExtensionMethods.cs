/*
 * Turns an action template usage record into its API resource, copying every field across. It
 * builds links to the project, its deployment process, the specific deployment or runbook process,
 * and the project's web page, all scoped to the record's space.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ActionTemplates
{
    public static class ActionTemplateUsageExtensionMethods
    {
        public static ActionTemplateUsageResource ToActionTemplateUsageResource(this ActionTemplateUsage source)
        {
            // A non-blank Branch is appended to the project id, so ProjectId Projects-1 with
            // Branch main gives the path Projects-1/main; otherwise the id alone is used.
            var projectPath =
                string.IsNullOrWhiteSpace(source.Branch)
                    ? source.ProjectId.ToProjectPath()
                    : $"{source.ProjectId}/{source.Branch}".ToProjectPath();
            
            var projectRoutes = Route.Api.ForSpace(source.Space.Id.ToSpaceId()).ForProject(projectPath);
            // ProcessType is stored as an int, so it is compared with the enum's integer value;
            // any other value picks the runbook process route.
            var processPath = source.ProcessType == (int)ProcessType.Deployment
                ? projectRoutes.DeploymentProcess.GetTemplate
                : projectRoutes.RunbookProcesses.Get;

            // The Web link is resolved with the plain project id, so it carries no branch, unlike
            // the API links built from projectPath; the DeploymentProcess link is added even for
            // runbook usages.
            var result = new ActionTemplateUsageResource()
            {
                ActionTemplateId = source.ActionTemplateId,
                ProcessId = source.ProcessId,
                ProcessType = source.ProcessType,
                ProjectId = source.ProjectId,
                ProjectSlug = source.ProjectSlug,
                ProjectName = source.ProjectName,
                RunbookId = source.RunbookId,
                RunbookName = source.RunbookName,
                Branch = source.Branch,
                Release = source.Release,
                Version = source.Version,
                StepId = source.StepId,
                StepName = source.StepName,
                ActionId = source.ActionId,
                ActionName = source.ActionName,
                DeploymentProcessId = source.DeploymentProcessId,
                Links = new LinkCollection()
                        .Add("Project", projectRoutes.Get)
                        .Add("DeploymentProcess", projectRoutes.DeploymentProcess.Get)
                        .Add("Process", UrlTemplate.Resolve(processPath, new { id = source.ProcessId }))
                        .Add("Web", UrlTemplate.Resolve(Route.Web.ForSpace(source.Space.Id.ToSpaceId()).Projects.Show, new { id = source.ProjectId }))
            };
           
            return result;
        }
    }
}
