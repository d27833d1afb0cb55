/*
 * Builds the HAL link collection for a Git-backed project at a given git reference. It combines
 * the project id and the ref into a project path. It then asks the space's project-scoped routes
 * for channel, process, settings, release template and runbook links. A Variables link is added
 * only when variables are stored in Git.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Routes.Api
{
    public static class GitLinksHelper
    {
        public static LinkCollection GetLinks(Model.Projects.Project project, GitRef gitRef)
        {
            // The tuple of project id and gitRef becomes the path that scopes every link below to
            // that ref.
            var projectPath = (project.Id.ToProjectId(), gitRef).ToProjectPath();
            var routes = Route.Api.ForSpace(project.SpaceId).ForProject(projectPath);
            // ListRunbooks and Runbook both point at Runbooks.Index.
            var links = new LinkCollection()
                .Add("Channels", routes.Channels.Index)
                .Add("DeploymentProcess", routes.DeploymentProcess.Get)
                .Add("DeploymentSettings", routes.DeploymentSettings.Get)
                .Add("ReleaseTemplate", routes.DeploymentProcess.GetTemplate)
                .Add("ListRunbooks", routes.Runbooks.Index)
                .Add("Runbook", routes.Runbooks.Index);

            // Projects not using Git persistence, or whose variables are not yet converted, get no
            // Variables link.
            if (project.PersistenceSettings is GitPersistenceSettings settings && settings.ConversionState.VariablesAreInGit)
            {
                links.Add("Variables", routes.Variables.Get);
            }

            return links;
        }
    }
}
