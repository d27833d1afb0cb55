/*
 * Builds the API form of a deployment from the stored Deployment, its release summary and
 * already-built environment and task resources, with links to related API routes and the web page.
 * Required marks ReleaseId and EnvironmentId for model validation when this type is bound from a
 * request. The Environment resource is carried for server-side use but left out of JSON.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model;
using Newtonsoft.Json;

namespace Octopus.Portal.Models
{
    public class DeploymentResource : IResource
    {
        public string Id { get; set; }

        [Required]
        public string ReleaseId { get; set; }

        [Required]
        public string EnvironmentId { get; set; }
        public string ReleaseVersion { get; set; }

        public string Name { get; set; }

        public bool ForceRedeployment { get; set; }
        public bool ForcePackageDownload { get; set; }

        public DateTimeOffset Created { get; set; }

        public string Comments { get; set; }

        [JsonIgnore]
        public EnvironmentResource Environment { get; set; }

        public TaskResource Task { get; set; }

        public bool HasBookmarks { get; set; }

        public LinkCollection Links { get; set; }

        /// <summary>
        /// ReleaseId and ReleaseVersion come from the release summary, while the route links use
        /// the deployment's own ProjectId and ReleaseId, so the summary passed in must be for the
        /// deployment's release for the two to agree.
        /// </summary>
        public static DeploymentResource CreateFrom(Project project, ReleaseSummary release, Deployment deployment, EnvironmentResource environment, TaskResource task)
        {
            // HasBookmarks records only whether any bookmarks exist, so the bookmark list itself
            // is not sent; the Self link is the deployment's API route.
            var resource = new DeploymentResource
                               {
                                   Id = deployment.Id,
                                   Name = deployment.Name,
                                   Created = deployment.Created,
                                   Comments = deployment.Comments,
                                   ForceRedeployment = deployment.ForceRedeployment,
                                   ForcePackageDownload = deployment.ForcePackageDownload,
                                   EnvironmentId = deployment.EnvironmentId,
                                   Environment = environment,
                                   Task = task,
                                   HasBookmarks = deployment.Bookmarks.Count > 0,
                                   ReleaseId = release.Id,
                                   ReleaseVersion = release.Version,

                                   Links = new LinkCollection(Shared.Web.Routes.Api.Deployments.Get(deployment.ProjectId, deployment.ReleaseId, deployment.Id))
                               };
            
            resource.Links.Add("Release", Shared.Web.Routes.Api.Releases.Get(deployment.ProjectId, deployment.ReleaseId));
            resource.Links.Add("Task", Shared.Web.Routes.Api.Tasks.Get(deployment.TaskId));
            resource.Links.Add("Environment", Shared.Web.Routes.Api.Environments.Get(deployment.EnvironmentId));
            // The Web link is keyed by project slug and release version rather than ids, so
            // project must be the deployment's own project.
            resource.Links.Add("Web", Shared.Web.Routes.Web.Deployments.Show(project.Slug, release.Version, deployment.Id));
            
            return resource;
        }
    }
}
