/*
 * Converts a Project into an API resource that carries a self link and links to its releases,
 * recent deployments, variables, steps and web page. It also copies an edited name and description
 * back onto a project. CreateFrom can take user preferences to flag favorites. ApplyChanges
 * changes the given project in place and returns the same instance.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Model;

namespace Octopus.Portal.Models
{
    public class ProjectResource : ProjectSummary, IResource
    {
        public string Description { get; set; }
        public bool HasSteps { get; set; }
        public bool IsDisabled { get; set; }
        public string ProjectGroupId { get; set; }

        /// <summary>
        /// Left out of JSON output.
        /// </summary>
        [JsonIgnore]
        public bool IsFavorite { get; set; }

        public LinkCollection Links { get; set; }

        /// <summary>
        /// Same as passing null preferences, so IsFavorite stays false.
        /// </summary>
        public static ProjectResource CreateFrom(Project project)
        {
            return CreateFrom(project, null);
        }

        public static ProjectResource CreateFrom(Project project, UserPreferences preferences)
        {
            var resource = new ProjectResource
                {
                    Id = project.Id,
                    Name = project.Name,
                    Description = project.Description,
                    Slug = project.Slug,
                    HasSteps = project.Steps.Count > 0,
                    IsDisabled = project.IsDisabled,
                    ProjectGroupId = project.ProjectGroupId,
                    Links = new LinkCollection(Routes.Api.Projects.Get(project.Id))
                };

            // The releases link asks for the first page of 20.
            resource.Links.Add("Releases", Routes.Api.Releases.Index(project.Id, skip: 0, take:20));
            resource.Links.Add("RecentDeployments", Routes.Api.Deployments.GetMostRecent(project.Id, ""));
            resource.Links.Add("Variables", Routes.Api.Variables.Index(project.Id));
            resource.Links.Add("Steps", Routes.Api.Steps.Index(project.Id));
            resource.Links.Add("Web", Routes.Web.Projects.Show(project.Slug));
            // IsFavorite is true only when the project id is among the user's favorites.
            if (preferences != null)
                resource.IsFavorite = preferences.Favorites.Contains(project.Id);

            return resource;
        }

        public Project ApplyChanges(Project project)
        {
            project.Name = Name;
            // A null description is stored as an empty string, while Name is copied as is, even
            // when null.
            project.Description = Description ?? String.Empty;
            return project;
        }
    }
}
